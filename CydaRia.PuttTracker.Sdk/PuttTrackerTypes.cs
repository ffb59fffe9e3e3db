/*
 * Public SDK enums. Handedness uses zero for Right, and the other three use zero for Unknown, so
 * unset values read as Right or Unknown.
 */
namespace CydaRia.PuttTracker.Sdk;

public enum PuttTrackerHandedness
{
    Right = 0,
    Left = 1,
}

public enum PuttTrackerConnectionStatus
{
    Unknown = 0,
    Connecting,
    Connected,
    LosingConnection,
    Disconnected,
    Failed,
}

public enum PuttTrackerConnectionType
{
    Unknown = 0,
    Wifi,
    Usb,
}

public enum PuttTrackerStatusSeverity
{
    Unknown = 0,
    Info,
    Success,
    Warning,
    Error,
}
