/*
 * Holds the user's persisted settings as flat public properties that RESettings serializes to and
 * from JSON. A property missing from the file keeps its initializer, so these defaults also fill
 * in partial files.
 */
namespace CydaRia.Storage;

/// <summary>
/// Small application/user settings POCO persisted as JSON in
/// <see cref="REPaths.AppSettingsFile"/>.
/// </summary>
public class AppSettings
{
    public string newInstall { get; set; } = "TRUE";

    public string defaultDeviceName { get; set; } = string.Empty;
    public string defaultDeviceHostIP { get; set; } = string.Empty;
    public string defaultDeviceHostname { get; set; } = string.Empty;
    public string preferredConnectionType { get; set; } = string.Empty;
    public string lastSerialPortId { get; set; } = string.Empty;

    public string mockMode { get; set; } = "FALSE";
    public string demoMode { get; set; } = "FALSE";

    public float defaultGreenSpeed { get; set; } = 9.5f;
    public int defaultTargetDistanceFromCup { get; set; } = 16;

    public bool storePuttData { get; set; } = true;
    public bool showSurfaceGrid { get; set; } = true;
    public bool showDynamicSlopeArrows { get; set; } = true;
    public bool tpModeActive { get; set; }

    public string defaultBackground { get; set; } = string.Empty;

    public string reAccountEmail { get; set; } = string.Empty;
    /// <summary>
    /// When set through RESettings, this holds the DPAPI-protected password encoded as Base64, not
    /// the plain text.
    /// </summary>
    public string reAccountPassword { get; set; } = string.Empty;

    /// <summary>
    /// RESettings reads this case-insensitively: the default "p" maps to Production, "s" to
    /// Staging, and anything else to Development.
    /// </summary>
    public string ce { get; set; } = "p";
    public bool keepLoginAlive { get; set; }

    public long skipNotifyVersion { get; set; }
}
