using System;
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
        RESettings.Update(settings => settings.lastSerialPortId = string.Empty);
        Device = new PuttTrackerDevice("", "", "USB");
        Connected = Device.USB_Connect().Result;
    }

    public StandInRig Rig { get; }

    public PuttTrackerDevice Device { get; }

    public bool Connected { get; }

    public void Dispose()
    {
        Device.CloseConnections();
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
        Assert.True(_usb.Connected);
        Assert.True(await _device.USB_IsConnected());
        Assert.Equal("COM7", RESettings.CurrentAppSettings.lastSerialPortId);
        Assert.Equal("COM7", _device.USB_CommDesc());
    }

    [Fact]
    public async Task EstablishConnectionOverUsbArmsAndReadsTheLastPutt()
    {
        Assert.True(await _device.establishConnection(SwingDirection.LEFT, true));
        Assert.Equal("LEFT", _tracker.Direction);
        Assert.True(_tracker.GameMode);
        Assert.Equal(SwingDirection.LEFT, _device.PuttHandedness);

        _tracker.RollPutt("77 10 15 3");
        CydaRiaPuttData putt = await _device.checkForNewPutt();
        Assert.True(putt.success);
        Assert.NotEqual(0, putt.puttId);
        Assert.Equal(77, putt.speed);
        Assert.Equal(15, putt.dist2);
    }

    [Fact]
    public async Task DeviceInfoIsReadAndRecordedAsAKnownDevice()
    {
        Assert.True(_device.USB_SetSSID(""));
        Assert.True((await _device.USB_PuttReset("LEFT")).success);

        CydaRiaDeviceInfo info = await _device.USB_GetDeviceInfo();

        Assert.True(info.success);
        Assert.Equal(TrackerStandIn.NAME, info.name);
        Assert.Equal(TrackerStandIn.SERIAL_NUMBER, info.serialNumber);
        Assert.Equal(TrackerStandIn.MODEL_NUMBER, info.modelNumber);
        Assert.Equal(TrackerStandIn.FIRMWARE_VERSION, info.firmwareVersion);
        Assert.Equal("[Not Set]", info.wifiSSID);
        Assert.Equal("LEFT", info.defaultPuttDir);
        Assert.Contains(TrackerStandIn.SERIAL_NUMBER, System.IO.File.ReadAllText(REPaths.KnownDevicesFile));
        Assert.Equal(ModelNumber.REPT2501, new PuttTrackerDevice(TrackerStandIn.NAME, "", "USB").ModelNum);
    }

    [Fact]
    public async Task WifiIsSetUpOverUsb()
    {
        Assert.True(_device.USB_SetSSID(""));
        SerialInterfaceResponse refused = await _device.USB_SendWifiConnectRequest();
        Assert.False(refused.success);
        Assert.Equal("No Wi-Fi SSID set", refused.responseMsg);

        Assert.True(await _device.USB_SetWifiCredentials("GreenRoom", "putt4par"));
        Assert.Equal("GreenRoom", (await _device.USB_GetSSID()).responseValue);
        Assert.True(_device.USB_SetPassword("birdie3"));
        Assert.Equal("birdie3", (await _device.USB_GetPassword()).responseValue);
        USBRequestBooleanValueResult wifi = await _device.USB_GetIsWifiConnected();
        Assert.True(wifi.success && wifi.responseValue);
        Assert.Equal(_usb.Rig.IpAddress, (await _device.USB_GetIP()).responseValue);

        Assert.True((await _device.USB_GetDeviceInfo()).success);
        PuttTrackerDeviceProfile profile = PuttTrackerDeviceCatalog.LoadFromInstalledApp().Devices.Single(d => d.HostName == TrackerStandIn.NAME);
        Assert.Equal(_usb.Rig.IpAddress, profile.IpAddress);
    }

    [Fact]
    public async Task GreenSpeedIsSentOnlyInRange()
    {
        Assert.True(await _device.USB_SetPuttSurfaceStimp(10.5));
        Assert.Equal((10.5).ToString("0.#"), _tracker.Stimp);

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
        ClientTests.Recorder recorder = new ClientTests.Recorder(client);

        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Right));
        Assert.Equal("RIGHT", _tracker.Direction);
        Assert.True(_tracker.GameMode);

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
        _tracker.RollPutt("60 5 5 0");

        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Left));
        Assert.Contains(recorder.Messages, m => m.EndsWith("Trying USB/Direct connection..."));
        Assert.Equal("LEFT", _tracker.Direction);
        Assert.True((await client.CheckForNewPuttAsync()).Success);
    }
}
