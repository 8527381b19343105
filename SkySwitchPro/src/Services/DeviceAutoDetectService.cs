/*
 * Probes ports by connecting through the device service and asking for INFO, keeping the
 * connection only when the model matches; every other port is disconnected again. A SemaphoreSlim
 * with one slot serializes both public entry points, so a second caller waits instead of probing
 * ports at the same time, and IsRunning reports whether a probe holds the slot.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

/// <summary>
/// Finds the device: the last port first, then every port with CH340 adapters ahead of the
/// rest. It stays connected to the first port whose device answers INFO as a SKYSWITCH.
/// </summary>
public sealed class DeviceAutoDetectService : IDeviceAutoDetectService
{
    private const string ExpectedModel = "SKYSWITCH";

    private readonly IDeviceService _deviceService;
    private readonly ISerialPortInfoProvider _portInfoProvider;
    private readonly ILogger<DeviceAutoDetectService> _logger;
    private readonly SemaphoreSlim _running = new(1, 1);

    public DeviceAutoDetectService(IDeviceService deviceService, ISerialPortInfoProvider portInfoProvider, ILogger<DeviceAutoDetectService> logger)
    {
        _deviceService = deviceService;
        _portInfoProvider = portInfoProvider;
        _logger = logger;
    }

    /// <summary>
    /// CurrentCount is 0 only while the slot is held.
    /// </summary>
    public bool IsRunning => _running.CurrentCount == 0;

    public async Task<AutoDetectResult> TryVerifyOrDetectAsync(string? lastPortName, CancellationToken cancellationToken = default)
    {
        // Waited before the try, so a caller cancelled while waiting leaves without a slot and
        // never releases one it didn't take.
        await _running.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If the last port answers, no scan runs; otherwise the full scan tries that port
            // again in its turn.
            if (!string.IsNullOrWhiteSpace(lastPortName) && await TryPortAsync(lastPortName, cancellationToken).ConfigureAwait(false))
                return Found(lastPortName);

            return await DetectCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _running.Release();
        }
    }

    public async Task<AutoDetectResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        await _running.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await DetectCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _running.Release();
        }
    }

    private async Task<AutoDetectResult> DetectCoreAsync(CancellationToken cancellationToken)
    {
        var ch340 = _portInfoProvider.GetCh340PortNames();
        // Sorting on the bool puts CH340 ports first; OrderByDescending is stable, so each group
        // keeps its order: [COM1, COM5] with CH340 on COM5 becomes [COM5, COM1].
        var ports = _deviceService.GetAvailablePorts()
            .OrderByDescending(p => ch340.Contains(p, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        foreach (var port in ports)
        {
            if (await TryPortAsync(port, cancellationToken).ConfigureAwait(false))
                return Found(port);
        }

        // The message counts the ports tried, so no ports at all gives "on 0 port(s)".
        return new AutoDetectResult { Success = false, Message = $"No {ExpectedModel} device answered on {ports.Length} port(s)" };
    }

    private async Task<bool> TryPortAsync(string portName, CancellationToken cancellationToken)
    {
        try
        {
            // A connect that works but an INFO that fails or names another model falls through to
            // the disconnect below.
            await _deviceService.ConnectAsync(portName, cancellationToken).ConfigureAwait(false);
            var info = await _deviceService.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            if (string.Equals(info.Model, ExpectedModel, StringComparison.OrdinalIgnoreCase))
                return true;
            _logger.LogInformation("Port {Port} answered as {Model}, not {Expected}", portName, info.Model, ExpectedModel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "No device on {Port}", portName);
        }

        // Disconnect errors are only logged so one bad port doesn't end the scan; cancellation
        // still propagates.
        try
        {
            await _deviceService.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Disconnecting {Port} failed", portName);
        }
        return false;
    }

    private AutoDetectResult Found(string portName)
    {
        _logger.LogInformation("Device found on {Port}", portName);
        return new AutoDetectResult { Success = true, PortName = portName, Message = $"Connected on {portName}" };
    }
}
