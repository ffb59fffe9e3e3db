// Starts the putt tracker device stand-in. Each line typed on its console rolls one putt:
// "<speed_ips> <dist1_mm> <dist2_mm> <degOffCenter>", such as "88 12 30 1.5".
using System;
using PuttTrackerStandIn;

int http_port = 0;
string serial_path = string.Empty;
string ssid = string.Empty;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--http":
            http_port = int.Parse(args[i + 1]);
            break;
        case "--serial":
            serial_path = args[i + 1];
            break;
        case "--ssid":
            ssid = args[i + 1];
            break;
    }
}

if (http_port == 0 && serial_path == string.Empty)
{
    Console.WriteLine("Usage: PuttTrackerStandIn [--http <port>] [--serial <path>] [--ssid <name>]");
    return 1;
}

TrackerStandIn tracker = new TrackerStandIn(ssid);
if (http_port != 0)
{
    tracker.StartHttp(http_port);
}
if (serial_path != string.Empty)
{
    tracker.StartSerial(serial_path);
}

Console.WriteLine(TrackerStandIn.NAME + " (" + TrackerStandIn.SERIAL_NUMBER + ", " + TrackerStandIn.MODEL_NUMBER + ") is ready. Type a putt: <speed_ips> <dist1_mm> <dist2_mm> <degOffCenter>");
string? line;
while ((line = Console.ReadLine()) != null)
{
    tracker.RollPutt(line);
}

tracker.Stop();
return 0;
