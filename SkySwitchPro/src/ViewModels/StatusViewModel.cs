/*
 * Copies the polling service's latest FullDeviceStatus and the auto-sync coordinator's display
 * text into bindable properties. The constructor subscribes to both services' events. Each handler
 * posts its update through the UI dispatcher instead of setting properties on the raising thread.
 * Dispose detaches both handlers.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SkySwitchPro.Models;
using SkySwitchPro.Services;

namespace SkySwitchPro.ViewModels;

/// <summary>
/// The latest polled status and the auto-sync state, for StatusView to show.
/// </summary>
public partial class StatusViewModel : BaseViewModel, IDisposable
{
    private readonly IStatusPollingService _polling;
    private readonly IAutoSyncCoordinator _coordinator;
    private readonly IUiDispatcher _uiDispatcher;

    [ObservableProperty]
    private GpsData? _gps;

    [ObservableProperty]
    private WeatherData? _weather;

    [ObservableProperty]
    private string _mountPowerText = "-";

    [ObservableProperty]
    private string _syncText;

    public StatusViewModel(IStatusPollingService polling, IAutoSyncCoordinator coordinator, IUiDispatcher uiDispatcher)
    {
        _polling = polling;
        _coordinator = coordinator;
        _uiDispatcher = uiDispatcher;
        _syncText = coordinator.Current.Text;

        _polling.StatusUpdated += OnStatusUpdated;
        _coordinator.StateChanged += OnSyncStateChanged;
        // Shows the status polled before this view model existed, so the view need not wait for
        // the next poll.
        if (_polling.LastStatus is { } last)
            Show(last);
    }

    private void OnStatusUpdated(object? sender, FullDeviceStatus status) => _uiDispatcher.Post(() => Show(status));

    private void OnSyncStateChanged(object? sender, MountSyncDisplay display) => _uiDispatcher.Post(() => SyncText = display.Text);

    private void Show(FullDeviceStatus status)
    {
        Gps = status.Gps;
        Weather = status.Weather;
        // A null Mount, or any power state other than On and Off, reads as "-".
        MountPowerText = status.Mount?.PowerState switch
        {
            MountPowerState.On => "On",
            MountPowerState.Off => "Off",
            _ => "-"
        };
    }

    /// <summary>
    /// Detaches the handlers, because otherwise the services keep referencing this instance through
    /// their events.
    /// </summary>
    public void Dispose()
    {
        _polling.StatusUpdated -= OnStatusUpdated;
        _coordinator.StateChanged -= OnSyncStateChanged;
    }
}
