using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CydaRia.Core;
using CydaRia.Device;
using CydaRia.PuttTracker.Sdk;
using PuttTrackerStandIn;
using Xunit;

namespace CydaRia.Tests;

/// <summary>PuttTrackerClient over Wi-Fi, against the device stand-in on loopback.</summary>
public class ClientTests
{
    /// <summary>
    /// Keeps every event in arrival order in concurrent queues, so the test thread can read them
    /// while the handlers add to them. It must be made before ConnectAsync, or the Connected status
    /// and the connection messages raised during the connect are not recorded.
    /// </summary>
    internal sealed class Recorder
    {
        public readonly ConcurrentQueue<PuttTrackerPuttData> Putts = new();
        public readonly ConcurrentQueue<PuttTrackerConnectionStatus> Statuses = new();
        public readonly ConcurrentQueue<string> Messages = new();

        public Recorder(PuttTrackerClient client)
        {
            client.PuttReceived += (s, e) => Putts.Enqueue(e.PuttData);
            client.ConnectionStatusChanged += (s, e) => Statuses.Enqueue(e.Status);
            client.StatusMessageReceived += (s, e) => Messages.Enqueue(e.Message);
        }
    }

    private static PuttTrackerClient wifiClient(string ip_address, string host_name = "")
    {
        return new PuttTrackerClient(new PuttTrackerClientOptions
        {
            HostName = host_name,
            IpAddress = ip_address,
            PreferredConnectionType = PuttTrackerConnectionType.Wifi,
        });
    }

    [Fact]
    public async Task ConnectArmsTheTrackerAndEachPuttArrivesOnce()
    {
        using StandInRig rig = new StandInRig(false);
        using PuttTrackerClient client = wifiClient(rig.IpAddress);
        Recorder recorder = new Recorder(client);

        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Right));
        Assert.Equal(PuttTrackerConnectionStatus.Connected, client.Status);
        Assert.Contains(PuttTrackerConnectionStatus.Connected, recorder.Statuses);
        Assert.Contains(recorder.Messages, m => m.StartsWith("Successfully established connection to device"));
        Assert.Equal("RIGHT", rig.Tracker.Direction);
        Assert.False(rig.Tracker.GameMode);

        rig.Tracker.RollPutt("88 12 30 1.5");
        Assert.True(StandInRig.WaitFor(() => recorder.Putts.Count == 1, 8000));
        rig.Tracker.RollPutt("120 20 25 -2.25");
        Assert.True(StandInRig.WaitFor(() => recorder.Putts.Count == 2, 15000));

        // Polls of the same putt raise nothing more.
        int requests = rig.Tracker.RequestCount;
        // Two more requests after the second putt mean the client has polled again while putt 2
        // was still the latest, so the count staying at 2 shows a repeated putt is not raised
        // twice.
        Assert.True(StandInRig.WaitFor(() => rig.Tracker.RequestCount >= requests + 2, 15000));
        Assert.Equal(2, recorder.Putts.Count);

        PuttTrackerPuttData[] putts = recorder.Putts.ToArray();
        Assert.Equal(new[] { 1, 2 }, putts.Select(p => p.PuttId));
        Assert.True(putts.All(p => p.Success));
        Assert.Equal(88, putts[0].SpeedInchesPerSecond);
        // 88 in/s × 3600 / 63360 inches per mile = 5.0 mph.
        Assert.Equal(5.0, putts[0].SpeedMilesPerHour, 3);
        Assert.Equal(12, putts[0].DistanceSensor1Millimeters);
        Assert.Equal(30, putts[0].DistanceSensor2Millimeters);
        Assert.Equal(2, putts[0].Sensor1BallReads);
        Assert.Equal(1.5, putts[0].DegreesOffCenter);
        Assert.Equal(-2.25, putts[1].DegreesOffCenter);
    }

    [Fact]
    public async Task SetReadyRearmsAndCheckForNewPuttReadsTheLatest()
    {
        using StandInRig rig = new StandInRig(false);
        using PuttTrackerClient client = wifiClient(rig.IpAddress);
        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Right));

        Assert.True(await client.SetReadyAsync(PuttTrackerHandedness.Left, true));
        Assert.Equal("LEFT", rig.Tracker.Direction);
        Assert.True(rig.Tracker.GameMode);
        Assert.Equal(PuttTrackerHandedness.Left, client.Handedness);

        rig.Tracker.RollPutt("95.5 14 28 0.5");
        PuttTrackerPuttData putt = await client.CheckForNewPuttAsync();
        Assert.True(putt.Success);
        Assert.Equal(1, putt.PuttId);
        Assert.Equal(95.5, putt.SpeedInchesPerSecond);
    }

    [Fact]
    public async Task AnUnresolvedHostNameSwapsToTheIpAddress()
    {
        using StandInRig rig = new StandInRig(false);
        using PuttTrackerClient client = wifiClient(rig.IpAddress, "no-such-tracker-" + Guid.NewGuid().ToString("N"));
        Recorder recorder = new Recorder(client);

        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Right));
        Assert.Contains("Connection attempt 1 of 3 failed. Will retry...", recorder.Messages);
        Assert.Contains(recorder.Messages, m => m.EndsWith("Trying http://" + rig.IpAddress));
        Assert.Equal(1, rig.Tracker.RequestCount);
    }

    [Fact]
    public async Task ANewIpAddressIsUsedByTheNextConnect()
    {
        using StandInRig rig = new StandInRig(false);
        // Nothing listens on the freshly found port, so the device starts with an address that
        // cannot answer until updateDeviceHostIP swaps in the rig's.
        PuttTrackerDevice device = new PuttTrackerDevice("", "127.0.0.1:" + SdkTests.freeLoopbackPort(), "WIFI");
        string error_message = string.Empty;
        Assert.True(device.updateDeviceHostIP(rig.IpAddress, ref error_message));

        Assert.True(await device.establishConnection(SwingDirection.LEFT));
        Assert.Equal("LEFT", rig.Tracker.Direction);
    }

    [Fact]
    public async Task PollsReportLosingConnectionOnceTheTrackerStops()
    {
        // No using here, since the rig is disposed part-way through to stop it answering.
        StandInRig rig = new StandInRig(false);
        using PuttTrackerClient client = wifiClient(rig.IpAddress);
        Recorder recorder = new Recorder(client);
        Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Right));

        rig.Dispose();

        // Failed polls move the client to LosingConnection rather than Disconnected; only
        // Disconnect gives Disconnected.
        Assert.True(StandInRig.WaitFor(() => recorder.Statuses.Contains(PuttTrackerConnectionStatus.LosingConnection), 8000));
        Assert.Equal(PuttTrackerConnectionStatus.LosingConnection, client.Status);
        client.Disconnect();
        Assert.Equal(PuttTrackerConnectionStatus.Disconnected, client.Status);
    }

    [Fact]
    public async Task LockedOutUntilResetThenUsbIsTriedBeforeHttp()
    {
        int port = SdkTests.freeLoopbackPort();
        // Disposed by hand below to check that a disposed client throws; the finally covers an
        // assertion that fails early.
        PuttTrackerClient client = wifiClient("127.0.0.1:" + port);
        Recorder recorder = new Recorder(client);
        Assert.False(await client.ConnectAsync(PuttTrackerHandedness.Right));

        TrackerStandIn tracker = new TrackerStandIn();
        tracker.StartHttp(port);
        try
        {
            Assert.False(await client.ConnectAsync(PuttTrackerHandedness.Right));
            Assert.Equal(0, tracker.RequestCount);

            client.ResetConnectionFailover();
            recorder.Messages.Clear();
            Assert.True(await client.ConnectAsync(PuttTrackerHandedness.Left));
            Assert.Equal("LEFT", tracker.Direction);
            string[] messages = recorder.Messages.ToArray();
            // After the reset, the USB check is announced before the HTTP success message, so USB
            // is tried first.
            int usb = Array.IndexOf(messages, "Confirming direct/USB connection to CydaRia device...");
            int http = Array.FindIndex(messages, m => m.StartsWith("Successfully established connection to device (http://127.0.0.1:" + port));
            Assert.True(usb >= 0 && http > usb);

            client.Dispose();
            Assert.Throws<ObjectDisposedException>(() => client.Status);
        }
        finally
        {
            // On the success path this is the client's second Dispose.
            client.Dispose();
            tracker.Stop();
        }
    }
}
