/*
 * Listens to device events once started. A lost connection starts a reconnect loop on the port in
 * use, and a critical error count first tries an in-place resynchronize, falling back to
 * disconnect and reconnect. Both handlers start their tasks without awaiting them, so their
 * exceptions never reach the event raiser. The _recovering flag lets one reconnect loop run at a
 * time, and the token made in StartAsync ends a running loop once StopAsync cancels it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;

namespace SkySwitchPro.Services;

/// <summary>
/// Brings the device link back: after a lost connection it retries auto-detection on the lost
/// port every few seconds; after too many failed commands it first tries to resynchronize.
/// </summary>
public sealed class ConnectionRecoveryService : IHostedService, IDisposable
{
    /// <summary>
    /// Waited before each attempt, the first included, so the device has time to come back after
    /// the loss.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly IDeviceEvents _deviceEvents;
    private readonly IDeviceService _deviceService;
    private readonly IDeviceAutoDetectService _autoDetect;
    private readonly ILogger<ConnectionRecoveryService> _logger;
    /// <summary>
    /// Null until StartAsync; ReconnectAsync then falls back to CancellationToken.None.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// 0 or 1, swapped atomically; 1 while a reconnect loop runs.
    /// </summary>
    private int _recovering;

    public ConnectionRecoveryService(IDeviceEvents deviceEvents, IDeviceService deviceService, IDeviceAutoDetectService autoDetect, ILogger<ConnectionRecoveryService> logger)
    {
        _deviceEvents = deviceEvents;
        _deviceService = deviceService;
        _autoDetect = autoDetect;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = new CancellationTokenSource();
        _deviceEvents.ConnectionLost += OnConnectionLost;
        _deviceEvents.CriticalErrorThresholdReached += OnCriticalErrorThresholdReached;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _deviceEvents.ConnectionLost -= OnConnectionLost;
        _deviceEvents.CriticalErrorThresholdReached -= OnCriticalErrorThresholdReached;
        _cts?.Cancel();
        return Task.CompletedTask;
    }

    private void OnConnectionLost(object? sender, string reason)
    {
        _logger.LogWarning("Device connection lost ({Reason}); reconnecting", reason);
        // The port name is read when the event fires; the returned task is deliberately not
        // awaited.
        _ = ReconnectAsync(_deviceEvents.PortName);
    }

    private void OnCriticalErrorThresholdReached(object? sender, EventArgs e) => _ = ResynchronizeAsync();

    private async Task ResynchronizeAsync()
    {
        // Captured before the disconnect so the reconnect targets the port that was in use.
        var portName = _deviceEvents.PortName;
        if (await _deviceService.TryResynchronizeAsync().ConfigureAwait(false))
        {
            _logger.LogInformation("Device stream resynchronized");
            return;
        }

        _logger.LogWarning("Resynchronizing failed; reconnecting {Port}", portName);
        // Disconnecting first lets auto-detection's connect start from a closed port.
        await _deviceService.DisconnectAsync().ConfigureAwait(false);
        await ReconnectAsync(portName).ConfigureAwait(false);
    }

    private async Task ReconnectAsync(string portName)
    {
        var ct = _cts?.Token ?? CancellationToken.None;
        // A call made while a loop runs returns at once, even for another port; the running loop
        // keeps its own port.
        if (Interlocked.Exchange(ref _recovering, 1) == 1)
            return;
        try
        {
            // The loop also ends when another caller has already brought the connection back.
            while (!ct.IsCancellationRequested && !_deviceEvents.IsConnected)
            {
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
                // Tries the lost port first, then scans all ports, so the device may return on
                // another port, which is what gets logged.
                var result = await _autoDetect.TryVerifyOrDetectAsync(portName, ct).ConfigureAwait(false);
                if (result.Success)
                {
                    _logger.LogInformation("Device reconnected on {Port}", result.PortName);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reconnecting the device failed");
        }
        finally
        {
            // Cleared on every exit path, cancellation and errors included, so a later loss can
            // start a new loop.
            Interlocked.Exchange(ref _recovering, 0);
        }
    }

    public void Dispose() => _cts?.Dispose();
}
