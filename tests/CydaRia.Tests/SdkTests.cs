/*
 * Tests the SDK's device catalog and client against app files that each test writes for itself.
 * The catalog tests call writeAppFiles to replace the settings and known-devices files under
 * REPaths, load PuttTrackerDeviceCatalog from them, and check device order, the default flag, the
 * warnings and the client options each profile produces. Dispose runs after every test here: it
 * deletes the settings file and reloads RESettings, so settings written here do not reach later
 * tests. freeLoopbackPort is shared with StandInRig and the USB tests to get a port number that
 * nothing is listening on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CydaRia.PuttTracker.Sdk;
using CydaRia.Storage;
using Xunit;

namespace CydaRia.Tests;

public class SdkTests : IDisposable
{
    /// <summary>
    /// The catalog tests expect the third entry, which has no name, address or serial, to be left
    /// out of Devices. The first two entries are kept.
    /// </summary>
    private const string KNOWN_DEVICES_JSON = """
        [
          { "nickname": "Garage", "name": "Tracker-0102345678", "ipAddress": "127.0.0.1:8080", "serialNum": "RE0102345678", "modelNum": "REPT2501" },
          { "nickname": "", "name": "Tracker-0101111111", "ipAddress": "", "serialNum": "RE0101111111", "modelNum": "REPT2401" },
          { "nickname": "No address", "name": "", "ipAddress": "", "serialNum": "", "modelNum": "" }
        ]
        """;

    /// <summary>The catalog tests write the app's files directly; later tests get fresh defaults.</summary>
    public void Dispose()
    {
        File.Delete(REPaths.AppSettingsFile);
        // Reloading after the delete matters because, as StorageTests shows, Reload recreates a
        // missing settings file with default values.
        RESettings.Reload();
    }

    /// <summary>
    /// Both files are deleted before writing, so a null argument leaves that file absent instead of
    /// left over from an earlier test. CreateDirectory is needed because the app-data folder under
    /// the temporary config home may not exist yet.
    /// </summary>
    private static void writeAppFiles(string? app_settings_json, string? known_devices_json)
    {
        Directory.CreateDirectory(REPaths.AppDataFolder);
        File.Delete(REPaths.AppSettingsFile);
        File.Delete(REPaths.KnownDevicesFile);
        if (app_settings_json is not null)
        {
            File.WriteAllText(REPaths.AppSettingsFile, app_settings_json);
        }
        if (known_devices_json is not null)
        {
            File.WriteAllText(REPaths.KnownDevicesFile, known_devices_json);
        }
    }

    /// <summary>
    /// Binding port 0 lets the operating system pick an unused loopback port. The listener is
    /// stopped at once, so callers get a port number with nothing listening on it, which suits both
    /// a connect that must fail and the HTTP server in StandInRig.
    /// </summary>
    internal static int freeLoopbackPort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void CatalogListsKnownDevicesAndMarksTheDefault()
    {
        // The default name is written in lower case while the known device's name is not, so the
        // catalog is expected to match names regardless of case. The USB preference is expected to
        // become Usb in the options.
        writeAppFiles("""{ "defaultDeviceName": "tracker-0101111111", "preferredConnectionType": "USB" }""", KNOWN_DEVICES_JSON);

        PuttTrackerDeviceCatalog catalog = PuttTrackerDeviceCatalog.LoadFromInstalledApp();

        Assert.Empty(catalog.Warnings);
        // DisplayName falls back to the device name when the nickname is empty, as the second
        // entry shows.
        Assert.Equal(new[] { "Garage", "Tracker-0101111111" }, catalog.Devices.Select(d => d.DisplayName));
        PuttTrackerDeviceProfile default_device = catalog.DefaultDevice!;
        Assert.Same(catalog.Devices[1], default_device);
        // The settings entry and the matching known-devices entry are expected to merge into one
        // profile, so both source flags are set on it.
        Assert.True(default_device.IsDefault && default_device.IsFromAppSettings && default_device.IsFromKnownDevices);
        Assert.False(catalog.Devices[0].IsDefault);

        PuttTrackerClientOptions options = default_device.ToClientOptions();
        Assert.Equal("Tracker-0101111111", options.HostName);
        Assert.Equal(PuttTrackerConnectionType.Usb, options.PreferredConnectionType);
        Assert.Equal("127.0.0.1:8080", catalog.Devices[0].ToClientOptions().IpAddress);
        // The USB preference from settings is expected to reach only the default device. The first
        // device has an address and no setting of its own, so it is expected to prefer Wi-Fi.
        Assert.Equal(PuttTrackerConnectionType.Wifi, catalog.Devices[0].PreferredConnectionType);
    }

    [Fact]
    public void CatalogPutsADefaultFoundOnlyInSettingsFirst()
    {
        // Desk matches no known device, so the catalog is expected to add it from the settings
        // alone and list it first. The spelling wi-fi is expected to parse as Wifi.
        writeAppFiles("""{ "defaultDeviceName": "Desk", "defaultDeviceHostIP": "127.0.0.1:8081", "preferredConnectionType": "wi-fi" }""", KNOWN_DEVICES_JSON);

        PuttTrackerDeviceCatalog catalog = PuttTrackerDeviceCatalog.LoadFromInstalledApp();

        Assert.Equal(3, catalog.Devices.Count);
        PuttTrackerDeviceProfile first = catalog.Devices[0];
        Assert.Same(catalog.DefaultDevice, first);
        Assert.Equal("Desk", first.DisplayName);
        Assert.True(first.IsFromAppSettings);
        Assert.False(first.IsFromKnownDevices);
        Assert.Equal(PuttTrackerConnectionType.Wifi, first.ToClientOptions().PreferredConnectionType);
    }

    [Fact]
    public void CatalogCollectsWarningsForMissingOrUnreadableFiles()
    {
        // With both files absent, the catalog is expected to hold no devices and to give one
        // warning per missing file plus a summary warning.
        writeAppFiles(null, null);
        PuttTrackerDeviceCatalog missing = PuttTrackerDeviceCatalog.LoadFromInstalledApp();
        Assert.False(missing.HasDevices);
        Assert.Null(missing.DefaultDevice);
        Assert.Contains(missing.Warnings, w => w.StartsWith("CydaRia app settings file was not found"));
        Assert.Contains(missing.Warnings, w => w.StartsWith("CydaRia known devices file was not found"));
        Assert.Contains("No usable CydaRia Putt Tracker device configuration was found.", missing.Warnings);

        // Malformed JSON in both files is expected to give a could-not-be-read warning for each
        // file rather than an exception from LoadFromInstalledApp.
        writeAppFiles("{ broken", "[ broken");
        PuttTrackerDeviceCatalog unreadable = PuttTrackerDeviceCatalog.LoadFromInstalledApp();
        Assert.Contains(unreadable.Warnings, w => w.StartsWith("CydaRia app settings file could not be read"));
        Assert.Contains(unreadable.Warnings, w => w.StartsWith("CydaRia known devices file could not be read"));
    }

    [Fact]
    public async Task ConnectFailsAfterThreeAttemptsAndThenRefuses()
    {
        using PuttTrackerClient client = new PuttTrackerClient(new PuttTrackerClientOptions
        {
            IpAddress = "127.0.0.1:" + freeLoopbackPort(),
            PreferredConnectionType = PuttTrackerConnectionType.Wifi,
        });
        List<PuttTrackerConnectionStatus> statuses = new();
        List<string> messages = new();
        client.ConnectionStatusChanged += (s, e) => statuses.Add(e.Status);
        client.StatusMessageReceived += (s, e) => messages.Add(e.Message);

        // Nothing listens on the free port, so all three attempts are expected to fail. Only a
        // single Failed status is raised, not one per attempt.
        Assert.False(await client.ConnectAsync(PuttTrackerHandedness.Right));
        Assert.Equal(new[] { PuttTrackerConnectionStatus.Failed }, statuses);
        Assert.Equal(PuttTrackerConnectionStatus.Failed, client.Status);
        Assert.Contains(messages, m => m.StartsWith("Connection attempt 3 of 3 failed."));

        // Clearing the list first means the next asserts see only the messages from the second
        // call.
        messages.Clear();
        // Once the status is Failed, a second ConnectAsync is expected to return false at once,
        // with an unable-to-connect message and no confirming step.
        Assert.False(await client.ConnectAsync(PuttTrackerHandedness.Right));
        Assert.Contains(messages, m => m.StartsWith("Unable to connect to device"));
        Assert.DoesNotContain(messages, m => m.StartsWith("Confirming"));
    }
}
