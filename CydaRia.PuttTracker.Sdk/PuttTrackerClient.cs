/*
 * Wraps a ManagedPuttTrackerDevice behind an SDK-facing API. The constructor builds the device
 * from PuttTrackerClientOptions and hooks its three callbacks to private handlers. Those handlers
 * convert device data into SDK types and re-raise it as the PuttReceived, ConnectionStatusChanged
 * and StatusMessageReceived events. The async methods forward to device operations, translating
 * handedness and game mode on the way in and putt data on the way out. Members that reach the
 * device throw ObjectDisposedException after Dispose, while Disconnect and a repeated Dispose
 * return quietly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CydaRia.Core;
using CydaRia.Device;

namespace CydaRia.PuttTracker.Sdk;

public sealed class PuttTrackerClient : IDisposable
{
    private readonly ManagedPuttTrackerDevice _device;
    /// <summary>
    /// Set once by Dispose and never cleared; read by throwIfDisposed and by Disconnect.
    /// </summary>
    private bool _disposed;

    public event EventHandler<PuttTrackerPuttReceivedEventArgs>? PuttReceived;
    public event EventHandler<PuttTrackerConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
    public event EventHandler<PuttTrackerStatusMessageEventArgs>? StatusMessageReceived;

    public string Name
    {
        get
        {
            throwIfDisposed();
            return _device.Name;
        }
    }

    public bool IsConnected
    {
        get
        {
            throwIfDisposed();
            // True only for CONNECTED, so CONNECTING and LOSING_CONNECTION both read as false.
            return _device.ManagedStatus == ManagedDeviceStatus.CONNECTED;
        }
    }

    public PuttTrackerConnectionStatus Status
    {
        get
        {
            throwIfDisposed();
            return mapStatus(_device.ManagedStatus);
        }
    }

    public PuttTrackerHandedness Handedness
    {
        get
        {
            throwIfDisposed();
            // Any device direction other than LEFT reports Right.
            return mapHandedness(_device.PuttHandedness);
        }
    }

    public PuttTrackerClient(PuttTrackerClientOptions client_options)
    {
        // Null options throw before any device object is created.
        if (client_options is null)
        {
            throw new ArgumentNullException(nameof(client_options));
        }

        // An Unknown connection type reaches the device constructor as an empty string, while Wifi
        // and Usb reach it as "WIFI" and "USB".
        _device = new ManagedPuttTrackerDevice(
            client_options.HostName,
            client_options.IpAddress,
            toPreferredConnectionTypeString(client_options.PreferredConnectionType));

        // updatePreferredConnectionType is only called for Wifi or Usb, so Unknown never reaches
        // the device as UNKNOWN.
        if (client_options.PreferredConnectionType != PuttTrackerConnectionType.Unknown)
        {
            _device.updatePreferredConnectionType(toDeviceConnectionType(client_options.PreferredConnectionType));
        }

        // The SDK events are raised only from these handlers, so this wiring is what connects
        // device activity to subscribers.
        _device.NewPuttReceived = handleDevicePuttReceived;
        _device.ConnectionStatusChanged = handleDeviceConnectionStatusChanged;
        _device.SetREAppStatus = handleDeviceStatusMessage;

        // Copied once, so later changes to the options object do not affect this client.
        DefaultGameMode = client_options.GameMode;
    }

    /// <summary>
    /// Sent with ConnectAsync, and with SetReadyAsync when that call is given no game mode; null is
    /// passed to the device as is.
    /// </summary>
    public bool? DefaultGameMode { get; }

    public async Task<bool> ConnectAsync(
        PuttTrackerHandedness handedness,
        CancellationToken cancellation_token = default)
    {
        throwIfDisposed();
        // Checking first means an already-cancelled token throws before the device operation
        // starts.
        cancellation_token.ThrowIfCancellationRequested();

        // WaitAsync ends this await with OperationCanceledException when the token is cancelled,
        // but the device task itself keeps running.
        return await _device
            .EstablishConnection(toSwingDirection(handedness), DefaultGameMode)
            .WaitAsync(cancellation_token);
    }

    public async Task<bool> SetReadyAsync(
        PuttTrackerHandedness handedness,
        bool? game_mode = null,
        CancellationToken cancellation_token = default)
    {
        throwIfDisposed();
        cancellation_token.ThrowIfCancellationRequested();

        // A null game_mode falls back to DefaultGameMode: null with a default of true sends true,
        // while false sends false even when the default is true.
        return await _device
            .resetReadyPutt(toSwingDirection(handedness), game_mode ?? DefaultGameMode)
            .WaitAsync(cancellation_token);
    }

    public async Task<PuttTrackerPuttData> CheckForNewPuttAsync(
        CancellationToken cancellation_token = default)
    {
        throwIfDisposed();
        cancellation_token.ThrowIfCancellationRequested();

        // Cancellation behaves as in ConnectAsync; the device result is then converted into the
        // SDK putt type.
        CydaRiaPuttData putt_data = await _device.checkForNewPutt().WaitAsync(cancellation_token);
        return PuttTrackerPuttData.FromDevicePuttData(putt_data);
    }

    public void ResetConnectionFailover()
    {
        throwIfDisposed();
        _device.ResetFailover();
    }

    public void Disconnect()
    {
        // After Dispose this is a no-op rather than an exception, so cleanup code may call it
        // freely.
        if (_disposed)
        {
            return;
        }

        _device.CloseConnection();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before the close calls, so if either throws, a later Dispose returns
        // early and does not retry them.
        _disposed = true;
        _device.CloseConnection();
        _device.CloseConnections();
    }

    private void handleDevicePuttReceived(CydaRiaPuttData putt_data)
    {
        PuttTrackerPuttData sdk_putt_data = PuttTrackerPuttData.FromDevicePuttData(putt_data);
        // The conversion runs even with no subscribers; in that case the putt is simply dropped.
        PuttReceived?.Invoke(this, new PuttTrackerPuttReceivedEventArgs(sdk_putt_data));
    }

    private void handleDeviceConnectionStatusChanged(ManagedDeviceStatus status)
    {
        ConnectionStatusChanged?.Invoke(this, new PuttTrackerConnectionStatusChangedEventArgs(mapStatus(status)));
    }

    private void handleDeviceStatusMessage(string status_text, AppStatusColor? color)
    {
        // Blank text with a null color raises nothing, while blank text with GREEN still raises an
        // event with an empty message and Success.
        if (string.IsNullOrWhiteSpace(status_text) && color is null)
        {
            return;
        }

        // Null text becomes an empty string and a missing color becomes Info, so subscribers never
        // see a null message.
        StatusMessageReceived?.Invoke(
            this,
            new PuttTrackerStatusMessageEventArgs(
                status_text ?? string.Empty,
                color is null ? PuttTrackerStatusSeverity.Info : mapSeverity(color.Value)));
    }

    private void throwIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PuttTrackerClient));
        }
    }

    /// <summary>
    /// Every value other than Left, including undefined numeric values, becomes RIGHT.
    /// </summary>
    private static SwingDirection toSwingDirection(PuttTrackerHandedness handedness)
    {
        return handedness switch
        {
            PuttTrackerHandedness.Left => SwingDirection.LEFT,
            _ => SwingDirection.RIGHT,
        };
    }

    private static PuttTrackerHandedness mapHandedness(SwingDirection handedness)
    {
        return handedness switch
        {
            SwingDirection.LEFT => PuttTrackerHandedness.Left,
            _ => PuttTrackerHandedness.Right,
        };
    }

    /// <summary>
    /// Unknown, and any undefined value, gives an empty string.
    /// </summary>
    private static string toPreferredConnectionTypeString(PuttTrackerConnectionType connection_type)
    {
        return connection_type switch
        {
            PuttTrackerConnectionType.Wifi => "WIFI",
            PuttTrackerConnectionType.Usb => "USB",
            _ => string.Empty,
        };
    }

    private static ConnectionType toDeviceConnectionType(PuttTrackerConnectionType connection_type)
    {
        return connection_type switch
        {
            PuttTrackerConnectionType.Usb => ConnectionType.USB,
            PuttTrackerConnectionType.Wifi => ConnectionType.WIFI,
            _ => ConnectionType.UNKNOWN,
        };
    }

    /// <summary>
    /// Device states not listed here become Unknown.
    /// </summary>
    private static PuttTrackerConnectionStatus mapStatus(ManagedDeviceStatus status)
    {
        return status switch
        {
            ManagedDeviceStatus.CONNECTING => PuttTrackerConnectionStatus.Connecting,
            ManagedDeviceStatus.CONNECTED => PuttTrackerConnectionStatus.Connected,
            ManagedDeviceStatus.LOSING_CONNECTION => PuttTrackerConnectionStatus.LosingConnection,
            ManagedDeviceStatus.DISCONNECTED => PuttTrackerConnectionStatus.Disconnected,
            ManagedDeviceStatus.FAILED => PuttTrackerConnectionStatus.Failed,
            _ => PuttTrackerConnectionStatus.Unknown,
        };
    }

    /// <summary>
    /// GREY and a missing color both end up as Info; unlisted colors become Unknown.
    /// </summary>
    private static PuttTrackerStatusSeverity mapSeverity(AppStatusColor color)
    {
        return color switch
        {
            AppStatusColor.GREY => PuttTrackerStatusSeverity.Info,
            AppStatusColor.GREEN => PuttTrackerStatusSeverity.Success,
            AppStatusColor.YELLOW => PuttTrackerStatusSeverity.Warning,
            AppStatusColor.RED => PuttTrackerStatusSeverity.Error,
            _ => PuttTrackerStatusSeverity.Unknown,
        };
    }
}
