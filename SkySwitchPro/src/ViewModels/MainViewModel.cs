/*
 * Defines UI state enums for the mount TCP link and pulse direction, and a view model whose
 * constructor attaches three handlers to service events that forward data to the auto-sync
 * coordinator and the mount network monitor; Dispose removes the same three.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;
using SkySwitchPro.Protocol;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using AppMessageBox = SkySwitchPro.Services.AppMessageBox;

namespace SkySwitchPro.ViewModels;

public enum MountTcpUiState
{
    NotConfigured,
    NotTested,
    Connecting,
    Connected,
    NotReachable
}

internal enum PulseDirection { None, TurningOn, TurningOff, Switching }

/// <summary>
/// Joins the app-wide services for the main window's lifetime: every polled GPS status is judged
/// and handed to the auto-sync coordinator, a disconnect resets it, and the identified hardware
/// model tells the mount network monitor whether the board is a v2.
/// </summary>
public sealed class MainWindowViewModel : BaseViewModel, IDisposable
{
    private readonly IStatusPollingService _polling;
    private readonly IGpsFixEvaluator _fixEvaluator;
    private readonly IAutoSyncCoordinator _coordinator;
    private readonly IDeviceEvents _deviceEvents;
    private readonly IDeviceService _deviceService;
    private readonly IMountNetworkMonitorService _networkMonitor;

    public MainWindowViewModel(
        IStatusPollingService polling,
        IGpsFixEvaluator fixEvaluator,
        IAutoSyncCoordinator coordinator,
        IDeviceEvents deviceEvents,
        IDeviceService deviceService,
        IMountNetworkMonitorService networkMonitor)
    {
        _polling = polling;
        _fixEvaluator = fixEvaluator;
        _coordinator = coordinator;
        _deviceEvents = deviceEvents;
        _deviceService = deviceService;
        _networkMonitor = networkMonitor;

        _polling.StatusUpdated += OnStatusUpdated;
        _deviceEvents.ConnectionStatusChanged += OnConnectionStatusChanged;
        _deviceService.HardwareModelIdentified += OnHardwareModelIdentified;
    }

    /// <summary>
    /// A status with no GPS block is ignored; otherwise the GPS data is evaluated and passed on,
    /// with mount power falling back to Unknown and weather to an empty WeatherData when those
    /// blocks are null.
    /// </summary>
    private void OnStatusUpdated(object? sender, FullDeviceStatus status)
    {
        if (status.Gps is not { } gps)
            return;
        _coordinator.OnGpsEvaluation(_fixEvaluator.Evaluate(gps), gps,
            status.Mount?.PowerState ?? MountPowerState.Unknown, status.Weather ?? new WeatherData());
    }

    /// <summary>
    /// Only a disconnect is forwarded; a true value leaves the coordinator untouched.
    /// </summary>
    private void OnConnectionStatusChanged(object? sender, bool isConnected)
    {
        if (!isConnected)
            _coordinator.OnDisconnected();
    }

    /// <summary>
    /// The substring test is case-insensitive, so a model such as "Board-v2" sets v2 to true, and
    /// one without "V2" sets it to false.
    /// </summary>
    private void OnHardwareModelIdentified(object? sender, string model) =>
        _networkMonitor.SetDeviceIsV2(model.Contains("V2", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The services hold delegates to this instance, so without these removals they would keep it
    /// alive and keep calling it after disposal.
    /// </summary>
    public void Dispose()
    {
        _polling.StatusUpdated -= OnStatusUpdated;
        _deviceEvents.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _deviceService.HardwareModelIdentified -= OnHardwareModelIdentified;
    }
}
