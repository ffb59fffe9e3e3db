// The SDK's short example: connect to a putt tracker and print what it reports until Enter.
// With one argument, that is the device's IP address (it may carry a port, such as 127.0.0.1:8080)
// over Wi-Fi. With none, the installed app's default device, or else its first one, is used.
using System;
using CydaRia.PuttTracker.Sdk;

PuttTrackerClientOptions options;
if (args.Length == 1)
{
    options = new PuttTrackerClientOptions
    {
        IpAddress = args[0],
        PreferredConnectionType = PuttTrackerConnectionType.Wifi,
    };
}
else
{
    PuttTrackerDeviceCatalog catalog = PuttTrackerDeviceCatalog.LoadFromInstalledApp();
    if (!catalog.HasDevices)
    {
        foreach (string warning in catalog.Warnings)
        {
            Console.WriteLine("Warning: " + warning);
        }
        return 1;
    }

    PuttTrackerDeviceProfile device = catalog.DefaultDevice ?? catalog.Devices[0];
    Console.WriteLine("Using " + device);
    options = device.ToClientOptions();
}

using PuttTrackerClient client = new PuttTrackerClient(options);
client.StatusMessageReceived += (sender, e) => Console.WriteLine("[" + e.Severity + "] " + e.Message);
client.ConnectionStatusChanged += (sender, e) => Console.WriteLine("Connection: " + e.Status);
client.PuttReceived += (sender, e) => Console.WriteLine(
    "Putt " + e.PuttData.PuttId + ": " + e.PuttData.SpeedInchesPerSecond + " in/s (" +
    e.PuttData.SpeedMilesPerHour.ToString("0.0") + " mph), " + e.PuttData.DegreesOffCenter + " degrees off centre");

bool connected = await client.ConnectAsync(PuttTrackerHandedness.Right);
Console.WriteLine(connected ? "Connected. Press Enter to stop." : "Could not connect. Press Enter to stop.");
Console.ReadLine();
return 0;
