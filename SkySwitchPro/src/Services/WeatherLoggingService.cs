/*
 * Writes weather to a CSV file from the polling events. StartAsync subscribes and sets _started,
 * and every status then passes IsRunning. IsRunning rereads the settings each time, so enabling
 * logging or changing the file takes effect without a restart. Each line opens, appends to and
 * closes the file under a lock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.Settings;

namespace SkySwitchPro.Services;

/// <summary>
/// Appends one CSV line per polled status that carries weather, while WeatherStats is enabled
/// and has a file path.
/// </summary>
public sealed class WeatherLoggingService : IWeatherLoggingService, IHostedService
{
    private const string Header = "TimestampUtc,TemperatureC,PressureHpa,HumidityPercent";

    private readonly IStatusPollingService _polling;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<WeatherLoggingService> _logger;
    private readonly object _fileLock = new();
    private bool _started;

    public WeatherLoggingService(IStatusPollingService polling, ISettingsService settingsService, ILogger<WeatherLoggingService> logger)
    {
        _polling = polling;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// True only between StartAsync and StopAsync, and only while the current settings enable
    /// logging with a non-blank path.
    /// </summary>
    public bool IsRunning =>
        _started && _settingsService.Current.WeatherStats is { Enabled: true } stats && !string.IsNullOrWhiteSpace(stats.FilePath);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _started = true;
        _polling.StatusUpdated += OnStatusUpdated;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _polling.StatusUpdated -= OnStatusUpdated;
        _started = false;
        return Task.CompletedTask;
    }

    private void OnStatusUpdated(object? sender, FullDeviceStatus status)
    {
        if (!IsRunning || status.Weather is not { } weather)
            return;

        var path = _settingsService.Current.WeatherStats.FilePath;
        // Falls back to the current time when the status has no receive time; timestamps are UTC
        // with millisecond precision.
        var line = string.Join(',',
            (status.ReceivedAtUtc ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            Format(weather.Temperature), Format(weather.Pressure), Format(weather.Humidity));
        try
        {
            // The lock keeps overlapping handler calls from interleaving lines or writing the
            // header twice.
            lock (_fileLock)
            {
                // The header is written only when the file did not exist before this append.
                var isNew = !File.Exists(path);
                using var writer = new StreamWriter(path, append: true);
                if (isNew)
                    writer.WriteLine(Header);
                writer.WriteLine(line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are caught and logged; that line is not written, and
            // the next status tries again.
            _logger.LogWarning(ex, "Weather log {Path} could not be written", path);
        }
    }

    /// <summary>
    /// Invariant culture keeps a decimal point that cannot clash with the comma separator, and a
    /// missing value leaves an empty field.
    /// </summary>
    private static string Format(double? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
