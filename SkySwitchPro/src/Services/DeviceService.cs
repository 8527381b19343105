/*
 * Turns each device operation into a text command queued at high priority, checks the result with
 * EnsureSuccess and hands the response to the parser. Connecting also reads the hardware model,
 * which sets ConnectedHardwareModel and raises HardwareModelIdentified. Disconnecting aborts
 * queued commands first, then clears the model. Firmware updates give the port to the update
 * service and reconnect afterwards, and TryResynchronizeAsync realigns a command stream that has
 * lost step.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Protocol;

namespace SkySwitchPro.Services;

/// <summary>
/// The device's commands, sent through <see cref="IDeviceCommandQueue"/> and parsed by
/// <see cref="IProtocolParser"/>. A failed command throws InvalidOperationException with its error.
/// </summary>
public sealed class DeviceService : IDeviceService
{
    private readonly IDeviceCommandQueue _queue;
    private readonly IDeviceCommandChannel _channel;
    private readonly IDeviceEvents _events;
    private readonly IProtocolParser _parser;
    private readonly IFirmwareUpdateService _firmwareUpdateService;
    private readonly ILogger<DeviceService> _logger;
    /// <summary>
    /// Set on each successful channel connect and kept through disconnects, so status can still
    /// show the last connection time.
    /// </summary>
    private DateTime? _lastConnected;

    public DeviceService(
        IDeviceCommandQueue queue,
        IDeviceCommandChannel channel,
        IDeviceEvents events,
        IProtocolParser parser,
        IFirmwareUpdateService firmwareUpdateService,
        ILogger<DeviceService> logger)
    {
        _queue = queue;
        _channel = channel;
        _events = events;
        _parser = parser;
        _firmwareUpdateService = firmwareUpdateService;
        _logger = logger;
    }

    public event EventHandler<string>? HardwareModelIdentified;

    public string? ConnectedHardwareModel { get; private set; }

    public string[] GetAvailablePorts() => _channel.GetAvailablePorts();

    public async Task ConnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        await _channel.ConnectAsync(portName, cancellationToken).ConfigureAwait(false);
        _lastConnected = DateTime.UtcNow;
        try
        {
            // A failed model read doesn't undo the connection; the port stays open and only a
            // warning is logged.
            await GetHardwareModelAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Connected to {Port} but the hardware model could not be read", portName);
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Aborted first so pending callers fail with this reason instead of waiting on a closed
        // port.
        _queue.AbortPending("Disconnecting");
        await _channel.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        ConnectedHardwareModel = null;
    }

    /// <summary>
    /// Answered from the event source without a device round trip; the token is not used.
    /// </summary>
    public Task<ConnectionStatus> GetConnectionStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new ConnectionStatus
        {
            IsConnected = _events.IsConnected,
            PortName = _events.PortName,
            BaudRate = _events.BaudRate,
            LastConnected = _lastConnected
        });

    public async Task<SystemStatus> GetSystemStatusAsync(CancellationToken cancellationToken = default) =>
        _parser.ParseSystemStatus(await SendAsync("SYS", cancellationToken).ConfigureAwait(false));

    public async Task<MountStatus> GetMountStatusAsync(CancellationToken cancellationToken = default) =>
        _parser.ParseMountStatus(await SendAsync("MNT", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Invariant formatting keeps culture separators out of the number: 2000 is always sent as
    /// "PULSE 2000".
    /// </summary>
    public async Task SendPulseCommandAsync(int pulseDurationMs = 2000, CancellationToken cancellationToken = default) =>
        await SendAsync(FormattableString.Invariant($"PULSE {pulseDurationMs}"), cancellationToken).ConfigureAwait(false);

    public async Task<WeatherData> GetWeatherDataAsync(CancellationToken cancellationToken = default) =>
        _parser.ParseWeatherData(await SendAsync("WX", cancellationToken).ConfigureAwait(false));

    public async Task<GpsData> GetGpsDataAsync(CancellationToken cancellationToken = default) =>
        _parser.ParseGpsData(await SendAsync("GPS", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Uses the queue's poll path instead of the high-priority one and stamps the parsed status
    /// with the send and receive times. The measured round trip includes any time the command spent
    /// queued.
    /// </summary>
    public async Task<FullDeviceStatus> GetFullStatusAsync(CancellationToken cancellationToken = default)
    {
        var sentAtUtc = DateTime.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        var result = await _queue.EnqueuePollAsync("ALL", cancellationToken).ConfigureAwait(false);
        stopwatch.Stop();
        var receivedAtUtc = DateTime.UtcNow;

        var status = _parser.ParseFullStatus(EnsureSuccess("ALL", result));
        status.SentAtUtc = sentAtUtc;
        status.ReceivedAtUtc = receivedAtUtc;
        status.RoundTripMs = stopwatch.Elapsed.TotalMilliseconds;
        return status;
    }

    public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default) =>
        _parser.ParseDeviceInfo(await SendAsync("INFO", cancellationToken).ConfigureAwait(false));

    public async Task<FirmwareUpdateResult> UpdateFirmwareAsync(string packagePath, IProgress<FirmwareUpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Refuses before touching the port and returns a failed result instead of throwing.
        if (!_events.IsConnected)
            return FirmwareUpdateResult.Fail("Device is not connected");

        // avrdude needs the port to itself; the device is reconnected on the same port afterwards.
        var portName = _events.PortName;
        // Aborts pending commands and closes the port so avrdude can open it.
        await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await _firmwareUpdateService.UpdateAsync(packagePath, portName, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                // Reconnects in finally without a token, so a cancelled or failed update still
                // tries to restore the link; a reconnect failure is only logged and doesn't
                // replace the update's result or exception.
                await ConnectAsync(portName, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Reconnecting to {Port} after the firmware update failed", portName);
            }
        }
    }

    public async Task SetDarkModeAsync(bool enabled, CancellationToken cancellationToken = default) =>
        await SendAsync(enabled ? "DARK 1" : "DARK 0", cancellationToken).ConfigureAwait(false);

    public async Task<string> GetHardwareModelAsync(CancellationToken cancellationToken = default)
    {
        var model = _parser.ParseHardwareModel(await SendAsync("HW", cancellationToken).ConfigureAwait(false));
        ConnectedHardwareModel = model;
        HardwareModelIdentified?.Invoke(this, model);
        return model;
    }

    public async Task<string> GetSerialNumberAsync(CancellationToken cancellationToken = default) =>
        _parser.ParseSerialNumber(await SendAsync("SN", cancellationToken).ConfigureAwait(false));

    public async Task<bool> TryResynchronizeAsync(CancellationToken cancellationToken = default)
    {
        // Pending commands are dropped because their replies may no longer line up with them.
        _queue.AbortPending("Resynchronizing");
        try
        {
            // A bare CR ends whatever partial command the device holds.
            await _channel.SendAsync(string.Empty, cancellationToken).ConfigureAwait(false);
            // A successful INFO round trip is taken as proof that commands and replies line up
            // again.
            await GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Resynchronizing with the device failed");
            return false;
        }
    }

    /// <summary>
    /// Every single command goes in at CommandPriority.High.
    /// </summary>
    private async Task<string> SendAsync(string command, CancellationToken cancellationToken) =>
        EnsureSuccess(command, await _queue.EnqueueAsync(command, CommandPriority.High, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// A success without a response also counts as failure; the message names the command, e.g.
    /// "SYS failed: " followed by the result's error.
    /// </summary>
    private static string EnsureSuccess(string command, CommandResult result) =>
        result.Success && result.Response is not null
            ? result.Response
            : throw new InvalidOperationException($"{command} failed: {result.Error}");
}
