/*
 * Runs one background loop per Start. Every Interval, the loop asks the device for its full status
 * while the device reports connected, and otherwise it only waits. Results go out through
 * StatusUpdated and LastStatus, and failures through PollingError. A run of failures flips a
 * stable/unstable state reported through CommunicationUnstable. Hosted-service start and stop map
 * onto Start and Stop, and cancelling the token source is what ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Services;

/// <summary>
/// Reads the device's full status every <see cref="Interval"/> while the device is connected.
/// </summary>
public sealed class StatusPollingService : IStatusPollingService, IHostedService, IDisposable
{
    /// <summary>
    /// Example: the first and second failures in a row raise only PollingError; the third also
    /// raises CommunicationUnstable(true).
    /// </summary>
    private const int UnstableAfterFailures = 3;

    private readonly IDeviceService _deviceService;
    private readonly IDeviceEvents _deviceEvents;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<StatusPollingService> _logger;
    private CancellationTokenSource? _cts;
    private int _consecutiveFailures;
    private bool _unstable;

    public StatusPollingService(IDeviceService deviceService, IDeviceEvents deviceEvents, ISettingsService settingsService, ILogger<StatusPollingService> logger)
    {
        _deviceService = deviceService;
        _deviceEvents = deviceEvents;
        _settingsService = settingsService;
        _logger = logger;
    }

    public event EventHandler<FullDeviceStatus>? StatusUpdated;
    public event EventHandler<Exception>? PollingError;
    public event EventHandler<bool>? CommunicationUnstable;

    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(2);
    public bool IsRunning => _cts is not null;
    public FullDeviceStatus? LastStatus { get; private set; }

    public void Start()
    {
        // A second Start while running is ignored, so one loop runs at a time.
        if (_cts is not null)
            return;
        // Each Start resets Interval from settings, replacing any value set earlier.
        Interval = TimeSpan.FromMilliseconds(_settingsService.Current.Device.PollingIntervalMs);
        _cts = new CancellationTokenSource();
        _ = PollLoopAsync(_cts.Token);
    }

    public void Stop()
    {
        // Exchange lets only one caller cancel and dispose a given token source.
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        cts?.Dispose();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Stop();
        return Task.CompletedTask;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_deviceEvents.IsConnected)
                await PollOnceAsync(ct).ConfigureAwait(false);

            try
            {
                // Interval is read again on each pass, so a changed value applies from the next
                // wait.
                await Task.Delay(Interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        try
        {
            var status = await _deviceService.GetFullStatusAsync(ct).ConfigureAwait(false);
            LastStatus = status;
            // A success resets the count and raises CommunicationUnstable(false) only when leaving
            // the unstable state.
            _consecutiveFailures = 0;
            if (_unstable)
            {
                _unstable = false;
                CommunicationUnstable?.Invoke(this, false);
            }
            StatusUpdated?.Invoke(this, status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellations not caused by this loop's own token land here and count as failures.
            _logger.LogWarning(ex, "Status poll failed");
            PollingError?.Invoke(this, ex);
            // The event fires once on entering the unstable state, not on each further failure.
            if (++_consecutiveFailures >= UnstableAfterFailures && !_unstable)
            {
                _unstable = true;
                CommunicationUnstable?.Invoke(this, true);
            }
        }
    }

    public void Dispose() => Stop();
}
