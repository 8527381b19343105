/*
 * Reports transitions of the mount network's reachability, found by pinging the configured address
 * from a background loop that StartAsync starts. Each pass reads Mode once: Idle forces Unknown,
 * otherwise a single ping sets Reachable or Unreachable. The next pass follows after 5 s in Normal
 * mode and after 1 s otherwise. Settings are read fresh on each pass, so changes apply on the next
 * iteration.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Services;

/// <summary>
/// Carries both states of a change; SetStatus raises it only when they differ.
/// </summary>
public sealed class MountNetworkStatusChangedEventArgs : EventArgs
{
    public MountNetworkStatusChangedEventArgs(MountNetworkStatus previousStatus, MountNetworkStatus newStatus)
    {
        PreviousStatus = previousStatus;
        NewStatus = newStatus;
    }

    public MountNetworkStatus PreviousStatus { get; }
    public MountNetworkStatus NewStatus { get; }
}

/// <summary>
/// Pings MountNetwork.Address while monitoring is enabled for a v2 board: often for a while
/// after a pulse, at the normal pace otherwise.
/// </summary>
public sealed class MountNetworkMonitorService : IMountNetworkMonitorService, IHostedService, IDisposable
{
    private static readonly TimeSpan FastInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan NormalInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// NotifyPulse keeps the fast pace for this long after the latest pulse; each new pulse
    /// restarts the period.
    /// </summary>
    private static readonly TimeSpan FastPeriodAfterPulse = TimeSpan.FromSeconds(60);
    /// <summary>
    /// With FastInterval this makes a fast pass that times out last about two seconds.
    /// </summary>
    private const int PingTimeoutMs = 1000;

    private readonly ISettingsService _settingsService;
    private readonly ILogger<MountNetworkMonitorService> _logger;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written by SetDeviceIsV2 and read by the loop, which runs on another thread after its first
    /// await.
    /// </summary>
    private volatile bool _deviceIsV2;
    /// <summary>
    /// MinValue means no pulse yet, so Mode starts as Normal or Idle.
    /// </summary>
    private DateTime _fastUntilUtc = DateTime.MinValue;
    private MountNetworkStatus _currentStatus = MountNetworkStatus.Unknown;

    public MountNetworkMonitorService(ISettingsService settingsService, ILogger<MountNetworkMonitorService> logger)
    {
        _settingsService = settingsService;
        _logger = logger;
    }

    public event EventHandler<MountNetworkStatusChangedEventArgs>? StatusChanged;

    public MountNetworkStatus CurrentStatus => _currentStatus;
    public bool IsRunning => _cts is not null;

    /// <summary>
    /// Needs a started monitor, a v2 device, monitoring enabled and a non-blank address; if any is
    /// missing, Mode is Idle.
    /// </summary>
    public bool IsActive =>
        IsRunning && _deviceIsV2
        && _settingsService.Current.MountNetwork is { MonitorEnabled: true } network
        && !string.IsNullOrWhiteSpace(network.Address);

    public MonitorMode Mode => !IsActive ? MonitorMode.Idle
        : DateTime.UtcNow < _fastUntilUtc ? MonitorMode.Fast
        : MonitorMode.Normal;

    public void SetDeviceIsV2(bool isV2Device) => _deviceIsV2 = isV2Device;

    public void NotifyPulse() => _fastUntilUtc = DateTime.UtcNow + FastPeriodAfterPulse;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts ??= new CancellationTokenSource();
        _ = MonitorLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Exchange clears _cts first so IsRunning turns false; cancelling ends the loop's delay,
        // and the reset to Unknown raises StatusChanged if the status was known.
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        cts?.Dispose();
        SetStatus(MountNetworkStatus.Unknown);
        return Task.CompletedTask;
    }

    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        using var ping = new Ping();
        while (!ct.IsCancellationRequested)
        {
            // Read once so the status and the delay of this pass agree.
            var mode = Mode;
            if (mode == MonitorMode.Idle)
                SetStatus(MountNetworkStatus.Unknown);
            else
                SetStatus(await ProbeAsync(ping, _settingsService.Current.MountNetwork.Address).ConfigureAwait(false));

            try
            {
                // Only Normal waits 5 s; Fast and Idle both wait 1 s, so newly enabled monitoring
                // is picked up within about a second.
                await Task.Delay(mode == MonitorMode.Normal ? NormalInterval : FastInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task<MountNetworkStatus> ProbeAsync(Ping ping, string address)
    {
        try
        {
            var reply = await ping.SendPingAsync(address, PingTimeoutMs).ConfigureAwait(false);
            // Any reply other than Success, a timeout included, counts as Unreachable.
            return reply.Status == IPStatus.Success ? MountNetworkStatus.Reachable : MountNetworkStatus.Unreachable;
        }
        catch (Exception ex) when (ex is PingException or ArgumentException)
        {
            _logger.LogDebug(ex, "Ping to {Address} failed", address);
            return MountNetworkStatus.Unreachable;
        }
    }

    private void SetStatus(MountNetworkStatus status)
    {
        var previous = _currentStatus;
        // An unchanged status raises nothing, so repeated Idle passes don't repeat Unknown events.
        if (previous == status)
            return;
        _currentStatus = status;
        _logger.LogInformation("Mount network {Previous} -> {Status}", previous, status);
        StatusChanged?.Invoke(this, new MountNetworkStatusChangedEventArgs(previous, status));
    }

    public void Dispose() => _cts?.Dispose();
}
