/*
 * Immutable event payloads that PuttTrackerClient raises: a converted putt, a mapped connection
 * status, and a status message with its severity.
 */
using System;

namespace CydaRia.PuttTracker.Sdk;

public sealed class PuttTrackerPuttReceivedEventArgs : EventArgs
{
    public PuttTrackerPuttReceivedEventArgs(PuttTrackerPuttData putt_data)
    {
        PuttData = putt_data;
    }

    public PuttTrackerPuttData PuttData { get; }
}

public sealed class PuttTrackerConnectionStatusChangedEventArgs : EventArgs
{
    public PuttTrackerConnectionStatusChangedEventArgs(PuttTrackerConnectionStatus status)
    {
        Status = status;
    }

    public PuttTrackerConnectionStatus Status { get; }
}

public sealed class PuttTrackerStatusMessageEventArgs : EventArgs
{
    /// <summary>
    /// When raised by PuttTrackerClient, the message is never null, because an empty string
    /// replaces missing text.
    /// </summary>
    public PuttTrackerStatusMessageEventArgs(string message, PuttTrackerStatusSeverity severity)
    {
        Message = message;
        Severity = severity;
    }

    public string Message { get; }

    public PuttTrackerStatusSeverity Severity { get; }
}
