/*
 * Settings that the PuttTrackerClient constructor reads once; unset values stay empty, Unknown or
 * null.
 */
namespace CydaRia.PuttTracker.Sdk;

public sealed class PuttTrackerClientOptions
{
    public string HostName { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public PuttTrackerConnectionType PreferredConnectionType { get; set; } = PuttTrackerConnectionType.Unknown;

    public bool? GameMode { get; set; }
}
