// A plain stand-in for the CydaRia putt tracker device, which is hardware. It speaks the device's two
// protocols as the project's code uses them: the Wi-Fi HTTP API (/puttreset, /lastputt) and the USB
// serial protocol (one "\n" ended line per request and per answer). It has a fixed identity of its own,
// and each putt rolled over its sensors becomes the latest putt.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PuttTrackerStandIn;

public sealed class TrackerStandIn
{
    public const string NAME = "Tracker-0102345678";
    public const string SERIAL_NUMBER = "RE0102345678";
    public const string MODEL_NUMBER = "REPT2501";
    public const string FIRMWARE_VERSION = "1.4.0";

    private readonly object _stateLock = new();
    private readonly Action<string> _print;
    private HttpListener? _httpListener;
    private FileStream? _serialStream;
    private int _httpPort;

    private int _puttId;
    private double _speedIps;
    private int _dist1Mm;
    private int _dist2Mm;
    private double _degOffCenter;
    private int _sensorReads;

    public TrackerStandIn(string ssid = "", Action<string>? print = null)
    {
        _print = print ?? Console.WriteLine;
        Ssid = ssid;
        WifiConnected = ssid != string.Empty;
    }

    public string Direction { get; private set; } = "RIGHT";
    public bool GameMode { get; private set; }
    public string Ssid { get; private set; }
    public string Password { get; private set; } = string.Empty;
    public bool WifiConnected { get; private set; }
    public string Stimp { get; private set; } = string.Empty;
    public int RequestCount { get; private set; }

    public string LanIp => WifiConnected && _httpPort > 0 ? "127.0.0.1:" + _httpPort : string.Empty;

    /// <summary>Serves the Wi-Fi API on http://127.0.0.1:port/.</summary>
    public void StartHttp(int port)
    {
        _httpPort = port;
        _httpListener = new HttpListener();
        _httpListener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        _httpListener.Start();
        _print("Wi-Fi API on http://127.0.0.1:" + port + "/");
        Task.Run(serveHttp);
    }

    /// <summary>Opens the device's end of the USB link, such as the second link of a socat pty pair.</summary>
    public void StartSerial(string path)
    {
        _serialStream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        _print("USB serial on " + path);
        new Thread(serveSerial) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        _httpListener?.Close();
        _serialStream?.Dispose();
    }

    /// <summary>One putt rolled over the sensors: "speed_ips dist1_mm dist2_mm degOffCenter".</summary>
    public bool RollPutt(string line)
    {
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double speed_ips) ||
            !int.TryParse(parts[1], out int dist1_mm) ||
            !int.TryParse(parts[2], out int dist2_mm) ||
            !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double deg_off_center))
        {
            _print("A putt is: <speed_ips> <dist1_mm> <dist2_mm> <degOffCenter>, such as 88 12 30 1.5");
            return false;
        }

        lock (_stateLock)
        {
            _puttId++;
            _speedIps = speed_ips;
            _dist1Mm = dist1_mm;
            _dist2Mm = dist2_mm;
            _degOffCenter = deg_off_center;
            _sensorReads = 2;
            _print("Putt " + _puttId + " rolled");
        }
        return true;
    }

    private string lastPuttJson()
    {
        lock (_stateLock)
        {
            return JsonSerializer.Serialize(new
            {
                id = _puttId,
                speed_ips = _speedIps,
                dist1_mm = _dist1Mm,
                dist2_mm = _dist2Mm,
                degOffCenter = _degOffCenter,
                sensor1_reads = _sensorReads,
                sensor2_reads = _sensorReads,
                wifi_conn_status = WifiConnected,
                wifi_signal_strength = WifiConnected ? -55 : -90,
                battery_charge_pct = 80,
            });
        }
    }

    private void arm(string direction, bool game_mode)
    {
        Direction = direction.Equals("LEFT", StringComparison.OrdinalIgnoreCase) ? "LEFT" : "RIGHT";
        GameMode = game_mode;
    }

    private async Task serveHttp()
    {
        while (_httpListener!.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _httpListener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            RequestCount++;
            string request = context.Request.Url!.PathAndQuery;
            int status = 200;
            string body = "OK";
            switch (context.Request.Url.AbsolutePath)
            {
                case "/puttreset":
                    arm(context.Request.QueryString["dir"] ?? "RIGHT", context.Request.QueryString["game_mode"] == "true");
                    break;
                case "/lastputt":
                    body = lastPuttJson();
                    break;
                default:
                    status = 404;
                    body = "Not found";
                    break;
            }

            _print("HTTP " + request + " -> " + status + " " + body);
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = status == 200 && body.StartsWith("{") ? "application/json" : "text/plain";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private void serveSerial()
    {
        try
        {
            using StreamReader reader = new StreamReader(_serialStream!, Encoding.ASCII, false, 1, true);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == string.Empty)
                {
                    continue;
                }

                RequestCount++;
                string answer = answerSerial(line);
                _print("USB " + line + " -> " + answer);
                byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
                _serialStream!.Write(bytes);
                _serialStream.Flush();
            }
        }
        catch (Exception)
        {
            // The link closed.
        }
    }

    private string answerSerial(string request)
    {
        int colon = request.IndexOf(':');
        string key = colon < 0 ? request : request.Substring(0, colon);
        string value = colon < 0 ? string.Empty : request.Substring(colon + 1);

        switch (key)
        {
            case "GET/IS_RE_DEVICE":
                return "TRUE";
            case "GET/LASTPUTT":
                return lastPuttJson();
            case "GET/DEVICE_INFO":
                return JsonSerializer.Serialize(new
                {
                    sn = SERIAL_NUMBER,
                    mn = MODEL_NUMBER,
                    firmware_version = FIRMWARE_VERSION,
                    name = NAME,
                    wifi_ssid = Ssid,
                    wifi_password = Password,
                    wifi_connected = WifiConnected ? "TRUE" : "FALSE",
                    wifi_signalstrength = WifiConnected ? -55 : -90,
                    lan_ip = LanIp,
                    default_puttdir = Direction == "LEFT" ? 1 : 0,
                });
            case "GET/IS_WIFICONNECTED":
                return WifiConnected ? "TRUE" : "FALSE";
            case "GET/WIFISSID":
                return Ssid;
            case "GET/WIFIPW":
                return Password;
            case "GET/IP":
                return LanIp;
            case "SET/WIFICREDS":
                int bar = value.IndexOf('|');
                Ssid = bar < 0 ? value : value.Substring(0, bar);
                Password = bar < 0 ? string.Empty : value.Substring(bar + 1);
                return "ACK";
            case "SET/WIFISSID":
                Ssid = value;
                return "ACK";
            case "SET/WIFIPW":
                Password = value;
                return "ACK";
            case "SET/PUTT_SURFACE_STIMP":
                Stimp = value;
                return "ACK";
            case "CMD/PUTTRESET":
                if (value != string.Empty && value != "GAMEMODE" && !value.StartsWith("LEFT") && !value.StartsWith("RIGHT"))
                {
                    return "NAK:Unknown direction";
                }
                arm(value.StartsWith("LEFT") ? "LEFT" : "RIGHT", value.EndsWith("GAMEMODE"));
                return "ACK";
            case "CMD/WIFICONNECT":
                if (Ssid == string.Empty)
                {
                    return "NAK:No Wi-Fi SSID set";
                }
                WifiConnected = true;
                return "ACK";
            case "CMD/CALIBRATE":
            case "CMD/FLASHUPDATE":
                return "ACK";
            default:
                return "NAK:Unknown command";
        }
    }
}
