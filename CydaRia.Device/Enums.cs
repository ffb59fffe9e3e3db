namespace CydaRia.Device;

public enum ModelNumber
{
    UNKNOWN = 0,
    REPT2401,
    REPT2501
}

public enum ConnectionType
{
    UNKNOWN = 0,
    WIFI,
    USB
}

public enum ManagedDeviceStatus
{
    /// <summary>
    /// UNKNOWN takes the implicit value 0, so it is the default of an unset status; the later
    /// members number on from 1 in declaration order.
    /// </summary>
    UNKNOWN,

    /// <summary>
    /// Device is currently initializing.
    /// </summary>
    CONNECTING,

    /// <summary>
    /// Device is currently connected.
    /// </summary>
    CONNECTED,

    /// <summary>
    /// Device lost connection temporarily.
    /// </summary>
    LOSING_CONNECTION,

    /// <summary>
    /// Device lost connection, meaning that connection reestablishment has failed.
    /// </summary>
    DISCONNECTED,

    FAILED
}

public enum ConnectionMethod
{
    UNKNOWN = 0,
    /// <summary>
    /// Explicit values keep each method's number fixed if members are reordered or inserted.
    /// </summary>
    HTTP_HOSTNAME = 1,
    HTTP_IP = 2,
    SERIAL = 3
}
