/*
 * Runs a TrackerStandIn for tests that need a device to talk to, always over HTTP and, when asked,
 * over serial as well. Dispose undoes the constructor's steps in reverse order: it restores the
 * directory, then ends socat, then stops the tracker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using PuttTrackerStandIn;

namespace CydaRia.Tests;

/// <summary>
/// The device stand-in on HTTP and, when asked, on serial: socat joins COM7, in a folder of its own
/// that is the current directory meanwhile, to the stand-in's end of a pty pair.
/// </summary>
public sealed class StandInRig : IDisposable
{
    private readonly Process? _socat;
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();

    public StandInRig(bool with_serial)
    {
        // A free loopback port keeps the HTTP server clear of other listeners. IpAddress turns the
        // same port into the host:port text the SDK expects.
        HttpPort = SdkTests.freeLoopbackPort();
        Tracker = new TrackerStandIn();
        Tracker.StartHttp(HttpPort);
        if (!with_serial)
        {
            return;
        }

        string folder = Directory.CreateTempSubdirectory("cydaria-serial-").FullName;
        _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM7 pty,raw,echo=0,link=tracker.tty")
        {
            WorkingDirectory = folder,
        })!;
        // socat creates both links in the background, and the tracker cannot open tracker.tty
        // until it exists. The wait gives up after 5 seconds.
        WaitFor(() => File.Exists(Path.Combine(folder, "COM7")) && File.Exists(Path.Combine(folder, "tracker.tty")), 5000);
        Tracker.StartSerial(Path.Combine(folder, "tracker.tty"));
        // The directory changes only after the tracker has its full path, so code elsewhere can
        // open COM7 by that bare relative name.
        Directory.SetCurrentDirectory(folder);
    }

    public TrackerStandIn Tracker { get; }

    public int HttpPort { get; }

    public string IpAddress => "127.0.0.1:" + HttpPort;

    /// <summary>
    /// Checks the condition every 50 ms, blocking the calling thread. It returns true as soon as
    /// the condition holds, or false once more than timeout_ms has passed with it still false.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int timeout_ms)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeout_ms)
            {
                return false;
            }
            Task.Delay(50).Wait();
        }
        return true;
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousDirectory);
        if (_socat is not null)
        {
            _socat.Kill();
            _socat.WaitForExit();
        }
        Tracker.Stop();
    }
}
