/*
 * Runs the USB tests against one TrackerStandIn reached over serial, shared through UsbFixture by
 * every test in UsbTests. The fixture also starts a second pty pair, COM8, that never answers, and
 * stores COM8 as the last serial port. Connecting therefore has to try that port and then find
 * COM7 from StandInRig. The tests drive PuttTrackerDevice's USB_ methods and PuttTrackerClient,
 * then check both the results and what the tracker recorded, such as direction, game mode, green
 * speed and request count. All tests share one connection and one tracker, so a test sets what it
 * depends on, such as an empty SSID, before checking it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CydaRia.Core;
using CydaRia.Device;
using CydaRia.PuttTracker.Sdk;
using CydaRia.Storage;
using PuttTrackerStandIn;
using Xunit;

namespace CydaRia.Tests;

/// <summary>One stand-in on serial, and one device connected to it over USB, shared by the USB tests.</summary>
public sealed class UsbFixture : IDisposable
{
    public UsbFixture()
    {
        Rig = new StandInRig(true);
        // A silent serial device on COM8, the port that the settings keep from an earlier session.
        _silentDevice = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM8 pty,raw,echo=0,link=silent.tty"))!;
        // This socat gets no working directory, so COM8 appears in the current directory, which
        // StandInRig has just made its temporary folder next to COM7.
        StandInRig.WaitFor(() => File.Exists("COM8"), 5000);
        // Resolves COM8 to the pty device it links to, so a test can look for that device among
        // the process's open file descriptors.
        SilentPort = new FileInfo("COM8").ResolveLinkTarget(true)!.FullName;
        // With COM8 stored as the last serial port, connecting starts with a port that never
        // replies.
        RESettings.Update(settings => settings.lastSerialPortId = "COM8");
        // The device has an empty name and address and USB as its connection type. The fixture
        // connects it once here, and every test uses that connection.
        Device = new PuttTrackerDevice("", "", "USB");
        // .Result blocks here because a fixture constructor cannot await, and tests start only
        // after connecting has finished.
        Connected = Device.USB_Connect().Result;
    }

    public StandInRig Rig { get; }

    public PuttTrackerDevice Device { get; }

    public bool Connected { get; }

    public string SilentPort { get; }

    private readonly Process _silentDevice;

    public void Dispose()
    {
        // The device closes its connections before socat and the rig take its ports away.
        Device.CloseConnections();
        _silentDevice.Kill();
        _silentDevice.WaitForExit();
        Rig.Dispose();
    }
}

public class UsbTests : IClassFixture<UsbFixture>
{
    private readonly UsbFixture _usb;
    private readonly PuttTrackerDevice _device;
    private readonly TrackerStandIn _tracker;

    public UsbTests(UsbFixture usb)
    {
        _usb = usb;
        _device = usb.Device;
        _tracker = usb.Rig.Tracker;
    }

    [Fact]
    public async Task UsbConnectFindsTheTrackerAndKeepsItsPort()
    {
        // Connecting is expected to replace the stored COM8 with the port that answered.
        Assert.True(_usb.Connected);
        Assert.True(await _device.USB_IsConnected());
        Assert.Equal("COM7", RESettings.CurrentAppSettings.lastSerialPortId);
        Assert.Equal("COM7", _device.USB_CommDesc());
        // The silent port, tried first, is not left open once another port is tried.
        Assert.DoesNotContain(_usb.SilentPort, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
    }

    [Fact]
    public async Task EstablishConnectionOverUsbArmsAndReadsTheLastPutt()
    {
        // LEFT is expected to reach the tracker as the text LEFT, and true is expected to turn
        // game mode on.
        Assert.True(await _device.establishConnection(SwingDirection.LEFT, true));
        Assert.Equal("LEFT", _tracker.Direction);
        Assert.True(_tracker.GameMode);
        Assert.Equal(SwingDirection.LEFT, _device.PuttHandedness);

        // RollPutt takes four space-separated numbers. The asserts read 77, the first, as speed
        // and 15, the third, as dist2, and expect a nonzero putt id.
        _tracker.RollPutt("77 10 15 3");
        CydaRiaPuttData putt = await _device.checkForNewPutt();
        Assert.True(putt.success);
        Assert.NotEqual(0, putt.puttId);
        Assert.Equal(77, putt.speed);
        Assert.Equal(15, putt.dist2);

        // A refused arm ends at the device's NAK and keeps its message.
        SerialInterfaceResponse refused = await _device.USB_PuttReset("UP");
        Assert.False(refused.success);
        Assert.Equal("Unknown direction", refused.responseMsg);
    }

    [Fact]
    public async Task DeviceInfoIsReadAndRecordedAsAKnownDevice()
    {
        // Clearing the SSID here makes the result independent of test order, so the info read
        // reports [Not Set].
        Assert.True(_device.USB_SetSSID(""));
        // Arming with LEFT first sets the default putt direction the info read is expected to
        // report.
        Assert.True((await _device.USB_PuttReset("LEFT")).success);

        CydaRiaDeviceInfo info = await _device.USB_GetDeviceInfo();

        Assert.True(info.success);
        Assert.Equal(TrackerStandIn.NAME, info.name);
        Assert.Equal(TrackerStandIn.SERIAL_NUMBER, info.serialNumber);
        Assert.Equal(TrackerStandIn.MODEL_NUMBER, info.modelNumber);
        Assert.Equal(TrackerStandIn.FIRMWARE_VERSION, info.firmwareVersion);
        Assert.Equal("[Not Set]", info.wifiSSID);
        Assert.Equal("LEFT", info.defaultPuttDir);
        // Reading device info is expected to add the tracker to the known-devices file as well.
        Assert.Contains(TrackerStandIn.SERIAL_NUMBER, System.IO.File.ReadAllText(REPaths.KnownDevicesFile));
        // A new device with only that name is expected to know the model number that this test has
        // just recorded.
        Assert.Equal(ModelNumber.REPT2501, new PuttTrackerDevice(TrackerStandIn.NAME, "", "USB").ModelNum);
    }

    [Fact]
    public async Task WifiIsSetUpOverUsb()
    {
        Assert.True(_device.USB_SetSSID(""));
        // With no SSID set, a Wi-Fi connect request is expected to be refused with the device's
        // own message.
        SerialInterfaceResponse refused = await _device.USB_SendWifiConnectRequest();
        Assert.False(refused.success);
        Assert.Equal("No Wi-Fi SSID set", refused.responseMsg);

        // Once credentials are set, the tracker is expected to report Wi-Fi as connected and to
        // give the rig's HTTP address as its IP.
        Assert.True(await _device.USB_SetWifiCredentials("GreenRoom", "putt4par"));
        Assert.Equal("GreenRoom", (await _device.USB_GetSSID()).responseValue);
        Assert.True(_device.USB_SetPassword("birdie3"));
        Assert.Equal("birdie3", (await _device.USB_GetPassword()).responseValue);
        USBRequestBooleanValueResult wifi = await _device.USB_GetIsWifiConnected();
        Assert.True(wifi.success && wifi.responseValue);
        Assert.Equal(_usb.Rig.IpAddress, (await _device.USB_GetIP()).responseValue);

        // Reading device info again is expected to record that IP address, which the catalog then
        // shows for the profile with the tracker's name.
        Assert.True((await _device.USB_GetDeviceInfo()).success);
        PuttTrackerDeviceProfile profile = PuttTrackerDeviceCatalog.LoadFromInstalledApp().Devices.Single(d => d.HostName == TrackerStandIn.NAME);
        Assert.Equal(_usb.Rig.IpAddress, profile.IpAddress);
    }

    [Fact]
    public async Task GreenSpeedIsSentOnlyInRange()
    {
        // The value goes out with a dot whatever the culture.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The culture is restored in finally, so a failed assert cannot leave later tests running
        // under German formatting.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.True(await _device.USB_SetPuttSurfaceStimp(10.5));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("10.5", _tracker.Stimp);

        // A stimp of 4 is out of range, so the method is expected to return false before sending
        // anything, leaving RequestCount where it was.
        int requests = _tracker.RequestCount;
        Assert.False(await _device.USB_SetPuttSurfaceStimp(4));
        Assert.Equal(requests, _tracker.RequestCount);
    }

    [Fact]
    public async Task CalibrationAndFirmwareRequestsAreAcknowledged()
    {
        Assert.True((await _device.USB_SendCalibrationRequest()).success);
        Assert.True((await _device.USB_SendCalibrationClearRequest()).success);
        Assert.True((await _device.USB_SendFirmwareUpdateRequest("fw-1.5.0.bin")).success);
    }

    [Fact]
    public async Task ClientPreferringUsbConnectsInGameModeAndReceivesPutts()
    {
        using PuttTrackerClient client = new PuttTrackerClient(new PuttTrackerClientOptions
        {
            PreferredConnectionType = PuttTrackerConnectionType.Usb,
            GameMode = true,
        });
        // ClientTests.Recorder is used for its Putts and Messages collections, which fill from the
        // client's events.
        ClientTests.Recorder recorder = new ClientTests.Recorder(client);

        // With no host name or address set, the client is expected to connect over USB through the
        // fixture's port, and Right handedness reaches the tracker as RIGHT.
        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Right));
        Assert.Equal("RIGHT", _tracker.Direction);
        Assert.True(_tracker.GameMode);

        // The client is expected to report this putt on its own, so the test waits up to 8 seconds
        // for it and reads 101 as the speed in inches per second.
        _tracker.RollPutt("101 11 22 -0.5");
        Assert.True(StandInRig.WaitFor(() => !recorder.Putts.IsEmpty, 8000));
        Assert.Equal(101, recorder.Putts.Single().SpeedInchesPerSecond);
    }

    [Fact]
    public async Task WifiFailuresFallBackToUsb()
    {
        using PuttTrackerClient client = new PuttTrackerClient(new PuttTrackerClientOptions
        {
            HostName = "no-such-tracker-" + Guid.NewGuid().ToString("N"),
            IpAddress = "127.0.0.1:" + SdkTests.freeLoopbackPort(),
        });
        ClientTests.Recorder recorder = new ClientTests.Recorder(client);
        // The putt is rolled before connecting, and CheckForNewPuttAsync is still expected to
        // succeed after the fallback.
        _tracker.RollPutt("60 5 5 0");

        // Neither the unique unknown host name nor the free port answers, so connecting is
        // expected to fall back to USB and say so in a status message.
        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Left));
        Assert.Contains(recorder.Messages, m => m.EndsWith("Trying USB/Direct connection..."));
        Assert.Equal("LEFT", _tracker.Direction);
        Assert.True((await client.CheckForNewPuttAsync()).Success);
    }
}
