/*
 * Immutable description of one tracker, built by the catalog through the internal constructor.
 * ToClientOptions turns it into settings for PuttTrackerClient, and WithDefaultConnection yields a
 * copy marked as the default.
 */
namespace CydaRia.PuttTracker.Sdk;

public sealed class PuttTrackerDeviceProfile
{
    internal PuttTrackerDeviceProfile(
        string display_name,
        string host_name,
        string ip_address,
        string nickname,
        string serial_number,
        string model_number,
        PuttTrackerConnectionType preferred_connection_type,
        bool is_default,
        bool is_from_app_settings,
        bool is_from_known_devices)
    {
        DisplayName = display_name;
        HostName = host_name;
        IpAddress = ip_address;
        Nickname = nickname;
        SerialNumber = serial_number;
        ModelNumber = model_number;
        PreferredConnectionType = preferred_connection_type;
        IsDefault = is_default;
        IsFromAppSettings = is_from_app_settings;
        IsFromKnownDevices = is_from_known_devices;
    }

    public string DisplayName { get; }

    public string HostName { get; }

    public string IpAddress { get; }

    public string Nickname { get; }

    public string SerialNumber { get; }

    public string ModelNumber { get; }

    public PuttTrackerConnectionType PreferredConnectionType { get; }

    public bool IsDefault { get; }

    public bool IsFromAppSettings { get; }

    public bool IsFromKnownDevices { get; }

    /// <summary>
    /// Uses the stored connection type. For a known device this is Wifi unless the device was
    /// matched as the default.
    /// </summary>
    public PuttTrackerClientOptions ToClientOptions()
    {
        return ToClientOptions(PreferredConnectionType);
    }

    /// <summary>
    /// Copies only host, IP and the chosen connection type. GameMode stays null, so the client's
    /// DefaultGameMode is null unless the caller sets it on the returned options.
    /// </summary>
    public PuttTrackerClientOptions ToClientOptions(PuttTrackerConnectionType preferred_connection_type_override)
    {
        return new PuttTrackerClientOptions
        {
            HostName = HostName,
            IpAddress = IpAddress,
            PreferredConnectionType = preferred_connection_type_override,
        };
    }

    /// <summary>
    /// Returns a new profile rather than changing this one. A matched known device therefore ends
    /// with IsDefault, IsFromAppSettings and IsFromKnownDevices all true.
    /// </summary>
    internal PuttTrackerDeviceProfile WithDefaultConnection(
        PuttTrackerConnectionType preferred_connection_type)
    {
        return new PuttTrackerDeviceProfile(
            DisplayName,
            HostName,
            IpAddress,
            Nickname,
            SerialNumber,
            ModelNumber,
            preferred_connection_type,
            true,
            true,
            IsFromKnownDevices);
    }

    public override string ToString()
    {
        // Falls back to HostName only when DisplayName is blank; HostName may itself be empty.
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            return HostName;
        }

        return DisplayName;
    }
}
