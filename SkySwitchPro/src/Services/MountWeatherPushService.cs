/*
 * Forwards weather from each polled status to the mount. The handler subscribed in StartAsync
 * filters every status, then starts a push without awaiting it. The push opens or reuses the
 * shared mount connection, sends whichever of temperature and pressure is present, and records the
 * time of success. The _pushing flag is set in the handler and cleared when the push ends, so
 * pushes never overlap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Services;

/// <summary>
/// Pushes the device's temperature and pressure to the mount's refraction model, at most once
/// every WeatherIntegration.PollingIntervalSeconds, while WeatherIntegration is enabled and a
/// mount host is set.
/// </summary>
public sealed class MountWeatherPushService : IHostedService
{
    private readonly IStatusPollingService _polling;
    private readonly IMountConnection _mountConnection;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<MountWeatherPushService> _logger;
    /// <summary>
    /// MinValue makes the first qualifying status push at once.
    /// </summary>
    private DateTime _lastPushUtc = DateTime.MinValue;
    /// <summary>
    /// 1 while a push is running and 0 otherwise; it is changed only through Interlocked.
    /// </summary>
    private int _pushing;

    public MountWeatherPushService(IStatusPollingService polling, IMountConnection mountConnection, ISettingsService settingsService, ILogger<MountWeatherPushService> logger)
    {
        _polling = polling;
        _mountConnection = mountConnection;
        _settingsService = settingsService;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _polling.StatusUpdated += OnStatusUpdated;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _polling.StatusUpdated -= OnStatusUpdated;
        return Task.CompletedTask;
    }

    private void OnStatusUpdated(object? sender, FullDeviceStatus status)
    {
        var settings = _settingsService.Current;
        // The checks run in order, so the flag is claimed last: a status rejected by an earlier
        // check never sets _pushing. The Exchange tests and claims the flag in one step, so two
        // concurrent statuses cannot both start a push.
        if (!settings.WeatherIntegration.Enabled
            || string.IsNullOrWhiteSpace(settings.MountConnection.TcpHost)
            || status.Weather is not { } weather
            || DateTime.UtcNow - _lastPushUtc < TimeSpan.FromSeconds(settings.WeatherIntegration.PollingIntervalSeconds)
            || Interlocked.Exchange(ref _pushing, 1) == 1)
            return;

        _ = PushAsync(settings.MountConnection, weather);
    }

    private async Task PushAsync(MountConnectionSettings connection, WeatherData weather)
    {
        try
        {
            var transport = await _mountConnection.GetConnectedAsync(connection.TcpHost, connection.TcpPort).ConfigureAwait(false);
            if (weather.Temperature is { } temperature)
                await transport.SetTemperatureAsync(temperature).ConfigureAwait(false);
            if (weather.Pressure is { } pressure)
                await transport.SetPressureAsync(pressure).ConfigureAwait(false);
            // Set only after success, so a failed push leaves the interval open and the next
            // status retries.
            _lastPushUtc = DateTime.UtcNow;
            _logger.LogDebug("Weather pushed to mount: {Temperature} °C, {Pressure} hPa", weather.Temperature, weather.Pressure);
        }
        catch (TenMicronProtocolException ex)
        {
            // Marks the connection stale so that the next GetConnectedAsync opens a fresh client.
            _mountConnection.Invalidate();
            _logger.LogWarning(ex, "Weather push to the mount failed");
        }
        finally
        {
            Interlocked.Exchange(ref _pushing, 0);
        }
    }
}
