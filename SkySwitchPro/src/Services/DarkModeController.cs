/*
 * Sends the dark-mode setting to the device and turns any failure other than cancellation into a
 * logged false; cancellation still throws. _applying counts calls in progress, so IsApplying stays
 * true while any overlapping call runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SkySwitchPro.Services;

/// <summary>
/// Switches the device display's dark mode; answers false when the device fails.
/// </summary>
public sealed class DarkModeController : IDarkModeController
{
    private readonly IDeviceService _deviceService;
    private readonly ILogger<DarkModeController> _logger;
    private int _applying;

    public DarkModeController(IDeviceService deviceService, ILogger<DarkModeController> logger)
    {
        _deviceService = deviceService;
        _logger = logger;
    }

    public bool IsApplying => Volatile.Read(ref _applying) > 0;

    public async Task<bool> ApplyAsync(bool darkMode, CancellationToken cancellationToken = default)
    {
        // A counter rather than a flag, so the first of two overlapping calls to finish doesn't
        // clear IsApplying early.
        Interlocked.Increment(ref _applying);
        try
        {
            await _deviceService.SetDarkModeAsync(darkMode, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Setting dark mode {DarkMode} on the device failed", darkMode);
            return false;
        }
        finally
        {
            Interlocked.Decrement(ref _applying);
        }
    }
}
