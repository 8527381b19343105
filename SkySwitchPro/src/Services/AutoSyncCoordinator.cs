/*
 * Decides on each GPS evaluation whether to start the one-time mount sync, and publishes a display
 * state naming what it waits for. Checks run in a fixed order: already synced or syncing,
 * configuration, mount power, fix quality, hold time, elevation stability, then barometric
 * plausibility. Failures up to fix quality reset validation; later ones do not. Shared progress
 * lives in IAutoSyncStateService, and the sync runs as a detached task that reports back to that
 * state and to the display.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Services;

/// <summary>
/// Syncs the mount once from the GPS: with AutoSync enabled, a mount host set and mount power
/// on, a good fix held for <see cref="ValidationPeriod"/> (and, for elevation, a stable and
/// barometrically plausible elevation) starts one sync through <see cref="IMountSyncService"/>.
/// </summary>
public sealed class AutoSyncCoordinator : IAutoSyncCoordinator
{
    public static readonly TimeSpan ValidationPeriod = TimeSpan.FromSeconds(5);

    private readonly IAutoSyncStateService _state;
    private readonly IElevationStabilityTracker _elevationTracker;
    private readonly IBarometricElevationAdvisor _barometricAdvisor;
    private readonly IUtcCorrectionService _utcCorrection;
    private readonly IStatusPollingService _polling;
    private readonly IMountSyncService _mountSync;
    private readonly ISettingsService _settingsService;
    private readonly IMonotonicClock _clock;
    private readonly ILogger<AutoSyncCoordinator> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Read and replaced only under _sync.
    /// </summary>
    private MountSyncDisplay _current = new(MountSyncStatusKind.NotSynchronized, "Not synchronized");

    public AutoSyncCoordinator(
        IAutoSyncStateService state,
        IElevationStabilityTracker elevationTracker,
        IBarometricElevationAdvisor barometricAdvisor,
        IUtcCorrectionService utcCorrection,
        IStatusPollingService polling,
        IMountSyncService mountSync,
        ISettingsService settingsService,
        IMonotonicClock clock,
        ILogger<AutoSyncCoordinator> logger)
    {
        _state = state;
        _elevationTracker = elevationTracker;
        _barometricAdvisor = barometricAdvisor;
        _utcCorrection = utcCorrection;
        _polling = polling;
        _mountSync = mountSync;
        _settingsService = settingsService;
        _clock = clock;
        _logger = logger;
    }

    public MountSyncDisplay Current { get { lock (_sync) return _current; } }

    public event EventHandler<MountSyncDisplay>? StateChanged;

    public void OnGpsEvaluation(GpsFixEvaluationResult result, GpsData gps, MountPowerState mountPower, WeatherData weather)
    {
        // Once synced, nothing changes until a disconnect or a failed sync clears the state;
        // evaluations that arrive while a sync runs are ignored.
        if (_state.IsSynced || _state.IsSyncing)
            return;

        var settings = _settingsService.Current;
        if (!settings.AutoSync.Enabled || string.IsNullOrWhiteSpace(settings.MountConnection.TcpHost))
        {
            ResetValidation();
            SetCurrent(MountSyncStatusKind.NotSynchronized, "Auto-sync is off or the mount is not configured");
            return;
        }

        if (mountPower != MountPowerState.On)
        {
            ResetValidation();
            SetCurrent(MountSyncStatusKind.NotSynchronized, "Mount power is off");
            return;
        }

        if (result.Quality != GpsFixQuality.Good)
        {
            ResetValidation();
            SetCurrent(MountSyncStatusKind.ReadyToSync, $"Waiting for a good GPS fix: {result.Reason}");
            return;
        }

        // The hold time uses the wall clock and only advances as evaluations arrive.
        var now = DateTime.UtcNow;
        // Keeps the first time of an unbroken run of good fixes; each good evaluation also adds
        // its elevation sample, including during the hold period.
        _state.BeginValidationIfNeeded(now);
        _elevationTracker.Add(gps.Elevation, now);

        // With a good fix since 12:00:00 and an evaluation at 12:00:03, held is 3 s and shown as
        // "3 of 5 s"; at 12:00:05 the checks go on. A null start gives zero.
        var held = now - (_state.GoodFixStartedAtUtc ?? now);
        if (held < ValidationPeriod)
        {
            SetCurrent(MountSyncStatusKind.FixValidating, $"Validating GPS fix ({held.TotalSeconds:F0} of {ValidationPeriod.TotalSeconds:F0} s)");
            return;
        }

        // Elevation checks apply only when elevation sync is on and the fix has an elevation;
        // otherwise a held fix goes straight to syncing.
        if (settings.AutoSync.SyncElevation && gps.Elevation is { } elevation)
        {
            if (!_elevationTracker.IsStable(out var spread))
            {
                SetCurrent(MountSyncStatusKind.StabilizingElevation, $"Waiting for a stable elevation (spread {spread:F1} m)");
                return;
            }

            var baro = _barometricAdvisor.Check(elevation, weather.Pressure, weather.Temperature);
            if (!baro.IsPlausible)
            {
                // An implausible elevation keeps the hold timer running and calls
                // RequestExtendedWindow before waiting for further evaluations.
                _elevationTracker.RequestExtendedWindow();
                SetCurrent(MountSyncStatusKind.StabilizingElevation,
                    $"GPS elevation {elevation:F0} m differs from the barometric {baro.EstimatedAltitudeMeters:F0} m");
                return;
            }
        }

        // Claims the sync slot atomically, so two evaluations that arrive together start at most
        // one sync.
        if (!_state.TryBeginSyncing())
            return;

        SetCurrent(MountSyncStatusKind.Synchronizing, "Synchronizing mount...");
        // Not awaited: the caller returns at once, and SyncAsync catches sync and save failures
        // itself.
        _ = SyncAsync(gps, settings);
    }

    /// <summary>
    /// MarkSyncFailed also clears IsSynced, so after the next connection the mount is synced again
    /// once a good fix is held.
    /// </summary>
    public void OnDisconnected()
    {
        ResetValidation();
        _state.MarkSyncFailed();
        SetCurrent(MountSyncStatusKind.NotSynchronized, "Not synchronized");
    }

    /// <summary>
    /// The settings object is the one read when the sync began; sync times are written into it and
    /// saved.
    /// </summary>
    private async Task SyncAsync(GpsData gps, AppSettings settings)
    {
        var connection = settings.MountConnection;
        var options = new MountSyncOptions
        {
            SyncTime = settings.AutoSync.SyncTime,
            SyncLocation = settings.AutoSync.SyncLocation,
            SyncElevation = settings.AutoSync.SyncElevation,
            TimeReference = TimeReferenceFromLastStatus()
        };

        MountSyncResult result;
        try
        {
            // The mount address is passed as "host:port" text built from the connection settings.
            result = await _mountSync.SyncAsync($"{connection.TcpHost}:{connection.TcpPort}", gps, options).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            result = MountSyncResult.Fail(ex.Message);
        }

        // A failure resets validation and frees the sync slot, so a retry needs a good fix held
        // for the full period again.
        if (!result.Success)
        {
            _logger.LogWarning("Auto-sync failed: {Error}", result.ErrorMessage);
            ResetValidation();
            _state.MarkSyncFailed();
            SetCurrent(MountSyncStatusKind.Failed, $"Sync failed: {result.ErrorMessage}");
            return;
        }

        _state.MarkSynced();
        var now = DateTime.UtcNow;
        // Only the values reported as synced get a new timestamp.
        if (result.TimeSynced) settings.AutoSync.LastTimeSyncUtc = now;
        if (result.LocationSynced) settings.AutoSync.LastLocationSyncUtc = now;
        if (result.ElevationSynced) settings.AutoSync.LastElevationSyncUtc = now;
        // A save failure is only logged; the sync still counts as done.
        try
        {
            await _settingsService.SaveAsync(settings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving the sync times failed");
        }

        SetCurrent(MountSyncStatusKind.Synchronized, $"Synchronized at {now:HH:mm:ss} UTC");
    }

    /// <summary>
    /// The GPS time now, from the last polled status's UTC correction; null falls back to the
    /// GPS time in the fix.
    /// </summary>
    private GpsTimeReference? TimeReferenceFromLastStatus()
    {
        // With an offset of +250 ms, the reference is local now plus 250 ms, paired with the
        // monotonic tick taken just after.
        if (_polling.LastStatus is not { } status || _utcCorrection.Compute(status) is not { IsValid: true, OffsetMs: { } offsetMs })
            return null;
        return new GpsTimeReference(DateTime.UtcNow.AddMilliseconds(offsetMs), _clock.GetTimestamp());
    }

    private void ResetValidation()
    {
        _state.ResetValidation();
        _elevationTracker.Reset();
    }

    private void SetCurrent(MountSyncStatusKind kind, string text)
    {
        var display = new MountSyncDisplay(kind, text);
        lock (_sync)
        {
            // Record equality compares kind and text, so repeating the same state raises no event;
            // the event is raised outside the lock.
            if (_current == display)
                return;
            _current = display;
        }
        StateChanged?.Invoke(this, display);
    }
}
