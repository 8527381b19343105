/*
 * Holds the settings in Current. LoadAsync fills Current from the JSON file, and SaveAsync writes
 * the file, then swaps Current and raises SettingsChanged. Both finish their work synchronously
 * and return completed tasks.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;

namespace SkySwitchPro.Settings;

/// <summary>
/// Settings in settings.json under ApplicationData\SkySwitchPro, beside the Logs folder. A
/// missing or unreadable file gives the defaults.
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ILogger<JsonSettingsService> _logger;
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SkySwitchPro", "settings.json");

    public JsonSettingsService(ILogger<JsonSettingsService> logger) => _logger = logger;

    public AppSettings Current { get; private set; } = new();

    public event Action? SettingsChanged;

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Current = File.Exists(_filePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), JsonOptions) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors fall back to the defaults; any other exception
            // propagates.
            _logger.LogWarning(ex, "Settings file {Path} could not be read; using defaults", _filePath);
            Current = new AppSettings();
        }
        return Task.FromResult(Current);
    }

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // Creates the folder on the first save; an existing folder is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(settings, JsonOptions));
        // Current and SettingsChanged change only after the write succeeds, so a failed save
        // leaves the old settings in place.
        Current = settings;
        SettingsChanged?.Invoke();
        return Task.CompletedTask;
    }
}
