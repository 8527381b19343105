/*
 * Declares asynchronous loading and saving of AppSettings, exposing the Current settings and a
 * SettingsChanged event that carries no arguments.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;

namespace SkySwitchPro.Settings;

public interface ISettingsService
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
    AppSettings Current { get; }
    event Action? SettingsChanged;
}
