/*
 * Builds a list of putt tracker profiles from two JSON files of the installed CydaRia app: a
 * known-devices list, and an app settings file naming a default device and connection type. Each
 * file is read on its own, and a missing or unreadable file adds a text warning and contributes
 * nothing instead of throwing. Known devices become Wifi profiles. The settings' default is then
 * matched against them by name, host or IP. Either the matching profile is swapped for a
 * default-flagged copy, or, when none matches, a profile built from the settings alone is put
 * first. The catalog keeps the list, the default and the warnings as read-only values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaRia.Storage;

namespace CydaRia.PuttTracker.Sdk;

public sealed class PuttTrackerDeviceCatalog
{
    /// <summary>
    /// Shared by both reads. Case-insensitive matching lets JSON keys differ in case from the
    /// JsonPropertyName names, so "IPAddress" still fills IpAddress.
    /// </summary>
    private static readonly JsonSerializerOptions JSON_SERIALIZER_OPTIONS = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private PuttTrackerDeviceCatalog(
        string app_data_folder,
        string app_settings_file,
        string known_devices_file,
        IReadOnlyList<PuttTrackerDeviceProfile> devices,
        PuttTrackerDeviceProfile? default_device,
        IReadOnlyList<string> warnings)
    {
        AppDataFolder = app_data_folder;
        AppSettingsFile = app_settings_file;
        KnownDevicesFile = known_devices_file;
        Devices = devices;
        DefaultDevice = default_device;
        Warnings = warnings;
    }

    public string AppDataFolder { get; }

    public string AppSettingsFile { get; }

    public string KnownDevicesFile { get; }

    public IReadOnlyList<PuttTrackerDeviceProfile> Devices { get; }

    public PuttTrackerDeviceProfile? DefaultDevice { get; }

    public IReadOnlyList<string> Warnings { get; }

    public bool HasDevices => Devices.Count > 0;

    /// <summary>
    /// Missing files and bad JSON do not throw here; they end up as entries in Warnings, and the
    /// catalog may then be empty.
    /// </summary>
    public static PuttTrackerDeviceCatalog LoadFromInstalledApp()
    {
        return loadFromFiles(
            REPaths.AppDataFolder,
            REPaths.AppSettingsFile,
            REPaths.KnownDevicesFile);
    }

    private static PuttTrackerDeviceCatalog loadFromFiles(
        string app_data_folder,
        string app_settings_file,
        string known_devices_file)
    {
        List<string> warnings = new();
        // Settings are read before devices, so settings warnings come first in Warnings.
        AppSettingsSnapshot? app_settings = readAppSettings(app_settings_file, warnings);
        List<KnownDeviceSnapshot> known_devices = readKnownDevices(known_devices_file, warnings);

        // A missing or unreadable settings file gives a null snapshot, and therefore Unknown.
        PuttTrackerConnectionType default_connection_type = parseConnectionType(app_settings?.PreferredConnectionType);
        List<PuttTrackerDeviceProfile> device_profiles = new();

        foreach (KnownDeviceSnapshot known_device in known_devices)
        {
            // Entries with neither a host name nor an IP give null and are skipped.
            PuttTrackerDeviceProfile? profile = createKnownDeviceProfile(known_device);
            if (profile is not null)
            {
                device_profiles.Add(profile);
            }
        }

        // Index of the first profile, in file order, that matches the settings by name, host name
        // or IP; -1 when none matches or the settings are absent.
        int default_device_index = findDefaultDeviceIndex(device_profiles, app_settings);
        PuttTrackerDeviceProfile? default_device = null;

        if (default_device_index >= 0)
        {
            // The matched profile keeps its list position but is swapped for a copy flagged as
            // default and from app settings. That copy uses the settings' connection type in place
            // of Wifi, even when that type is Unknown.
            default_device = device_profiles[default_device_index]
                .WithDefaultConnection(default_connection_type);
            device_profiles[default_device_index] = default_device;
        }
        else
        {
            // With no match, a profile built from the settings alone goes to the front. For a
            // known-devices list of two, the default becomes index 0 and the others shift to 1 and
            // 2.
            default_device = createAppSettingsDeviceProfile(app_settings, default_connection_type);
            if (default_device is not null)
            {
                device_profiles.Insert(0, default_device);
            }
        }

        // Reached when both files are missing or unusable, or neither holds an entry with a host
        // name or IP; Warnings then also holds any per-file messages.
        if (device_profiles.Count < 1)
        {
            warnings.Add("No usable CydaRia Putt Tracker device configuration was found.");
        }

        return new PuttTrackerDeviceCatalog(
            app_data_folder,
            app_settings_file,
            known_devices_file,
            new ReadOnlyCollection<PuttTrackerDeviceProfile>(device_profiles),
            default_device,
            new ReadOnlyCollection<string>(warnings));
    }

    private static AppSettingsSnapshot? readAppSettings(
        string app_settings_file,
        List<string> warnings)
    {
        // The existence check and the read are separate steps, so a file removed in between is
        // caught below as an IOException.
        if (!File.Exists(app_settings_file))
        {
            warnings.Add($"CydaRia app settings file was not found: {app_settings_file}");
            return null;
        }

        try
        {
            string json_text = File.ReadAllText(app_settings_file);
            // A file holding only JSON null deserializes to null, which callers treat like missing
            // settings but without a warning.
            return JsonSerializer.Deserialize<AppSettingsSnapshot>(json_text, JSON_SERIALIZER_OPTIONS);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only IO, access and JSON errors become a warning; any other exception propagates to
            // the caller of LoadFromInstalledApp.
            warnings.Add($"CydaRia app settings file could not be read: {app_settings_file}");
            return null;
        }
    }

    private static List<KnownDeviceSnapshot> readKnownDevices(
        string known_devices_file,
        List<string> warnings)
    {
        if (!File.Exists(known_devices_file))
        {
            warnings.Add($"CydaRia known devices file was not found: {known_devices_file}");
            return new List<KnownDeviceSnapshot>();
        }

        try
        {
            string json_text = File.ReadAllText(known_devices_file);
            List<KnownDeviceSnapshot>? known_devices =
                JsonSerializer.Deserialize<List<KnownDeviceSnapshot>>(json_text, JSON_SERIALIZER_OPTIONS);

            // A JSON null document gives null, which is replaced by an empty list so the caller
            // can always iterate.
            return known_devices ?? new List<KnownDeviceSnapshot>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            warnings.Add($"CydaRia known devices file could not be read: {known_devices_file}");
            return new List<KnownDeviceSnapshot>();
        }
    }

    private static PuttTrackerDeviceProfile? createKnownDeviceProfile(KnownDeviceSnapshot known_device)
    {
        // The entry's name field is used as the host name.
        string host_name = sanitize(known_device.Name);
        string ip_address = sanitize(known_device.IpAddress);

        // Keeping an entry needs only one of the two. An entry with just an IP and no nickname
        // gets that IP as its display name.
        if (string.IsNullOrWhiteSpace(host_name) && string.IsNullOrWhiteSpace(ip_address))
        {
            return null;
        }

        string nickname = sanitize(known_device.Nickname);
        string display_name = bestDisplayName(nickname, host_name, ip_address);

        // Known-device profiles start as Wifi and not default; only a match in
        // findDefaultDeviceIndex changes that.
        return new PuttTrackerDeviceProfile(
            display_name,
            host_name,
            ip_address,
            nickname,
            sanitize(known_device.SerialNumber),
            sanitize(known_device.ModelNumber),
            PuttTrackerConnectionType.Wifi,
            false,
            false,
            true);
    }

    private static PuttTrackerDeviceProfile? createAppSettingsDeviceProfile(
        AppSettingsSnapshot? app_settings,
        PuttTrackerConnectionType preferred_connection_type)
    {
        if (app_settings is null)
        {
            return null;
        }

        string host_name = sanitize(app_settings.DefaultDeviceHostname);
        string ip_address = sanitize(app_settings.DefaultDeviceHostIP);
        // The settings' default device name serves as the nickname, which bestDisplayName prefers.
        string nickname = sanitize(app_settings.DefaultDeviceName);

        if (string.IsNullOrWhiteSpace(host_name) && string.IsNullOrWhiteSpace(ip_address))
        {
            return null;
        }

        string display_name = bestDisplayName(nickname, host_name, ip_address);

        // Settings carry no serial or model number, so both stay empty. The profile is flagged as
        // default and from app settings, but not as a known device.
        return new PuttTrackerDeviceProfile(
            display_name,
            host_name,
            ip_address,
            nickname,
            string.Empty,
            string.Empty,
            preferred_connection_type,
            true,
            true,
            false);
    }

    private static int findDefaultDeviceIndex(
        List<PuttTrackerDeviceProfile> devices,
        AppSettingsSnapshot? app_settings)
    {
        if (app_settings is null)
        {
            return -1;
        }

        // Trimmed, so " desk " in the settings still matches a device named "desk".
        string default_name = sanitize(app_settings.DefaultDeviceName);
        string default_host_name = sanitize(app_settings.DefaultDeviceHostname);
        string default_ip_address = sanitize(app_settings.DefaultDeviceHostIP);

        for (int i = 0; i < devices.Count; i++)
        {
            PuttTrackerDeviceProfile device = devices[i];

            // The default name is tried against host name, nickname and display name. The default
            // host name is tried against host name, and the IP against IP. For example, a settings
            // name "DESK" picks the first device whose nickname is "desk".
            if (matches(device.HostName, default_name) ||
                matches(device.Nickname, default_name) ||
                matches(device.DisplayName, default_name) ||
                matches(device.HostName, default_host_name) ||
                matches(device.IpAddress, default_ip_address))
            {
                return i;
            }
        }

        return -1;
    }

    private static bool matches(string left, string right)
    {
        // Blank never matches, so empty settings fields cannot select a device whose field is also
        // empty.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        return left.Equals(right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Inputs are already trimmed. With a blank nickname and host "pt-host", the result is
    /// "pt-host"; with both blank, it is the IP, which may itself be empty.
    /// </summary>
    private static string bestDisplayName(string nickname, string host_name, string ip_address)
    {
        if (!string.IsNullOrWhiteSpace(nickname))
        {
            return nickname;
        }

        if (!string.IsNullOrWhiteSpace(host_name))
        {
            return host_name;
        }

        return ip_address;
    }

    /// <summary>
    /// Case-insensitive, and both "WIFI" and "WI-FI" are accepted. The value is compared as stored,
    /// without trimming, so anything else, including null, gives Unknown.
    /// </summary>
    private static PuttTrackerConnectionType parseConnectionType(string? connection_type)
    {
        if (connection_type?.Equals("USB", StringComparison.OrdinalIgnoreCase) == true)
        {
            return PuttTrackerConnectionType.Usb;
        }

        if (connection_type?.Equals("WIFI", StringComparison.OrdinalIgnoreCase) == true ||
            connection_type?.Equals("WI-FI", StringComparison.OrdinalIgnoreCase) == true)
        {
            return PuttTrackerConnectionType.Wifi;
        }

        return PuttTrackerConnectionType.Unknown;
    }

    private static string sanitize(string? value)
    {
        // Accepts null because an explicit JSON null overrides the empty-string initializers on
        // the snapshot properties.
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Mirrors the app settings JSON keys; keys absent from the file keep their empty-string
    /// defaults.
    /// </summary>
    private sealed class AppSettingsSnapshot
    {
        [JsonPropertyName("defaultDeviceName")]
        public string DefaultDeviceName { get; set; } = string.Empty;

        [JsonPropertyName("defaultDeviceHostIP")]
        public string DefaultDeviceHostIP { get; set; } = string.Empty;

        [JsonPropertyName("defaultDeviceHostname")]
        public string DefaultDeviceHostname { get; set; } = string.Empty;

        [JsonPropertyName("preferredConnectionType")]
        public string PreferredConnectionType { get; set; } = string.Empty;
    }

    /// <summary>
    /// One element of the known-devices JSON array; absent keys stay empty strings.
    /// </summary>
    private sealed class KnownDeviceSnapshot
    {
        [JsonPropertyName("nickname")]
        public string Nickname { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("ipAddress")]
        public string IpAddress { get; set; } = string.Empty;

        [JsonPropertyName("serialNum")]
        public string SerialNumber { get; set; } = string.Empty;

        [JsonPropertyName("modelNum")]
        public string ModelNumber { get; set; } = string.Empty;
    }
}
