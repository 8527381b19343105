/*
 * Declares the device-facing service: listing ports, connecting and disconnecting, typed queries
 * for system, mount, weather, GPS, full status and device info, pulse and dark mode commands,
 * firmware update, hardware model and serial number reads, and resynchronisation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;
using SkySwitchPro.Protocol;

namespace SkySwitchPro.Services;

public interface IDeviceService
{
    /// <summary>
    /// MainWindowViewModel handles this event by telling the mount network monitor whether the
    /// model string contains V2.
    /// </summary>
    event EventHandler<string>? HardwareModelIdentified;

    /// <summary>
    /// The property is nullable, so callers must handle the case where no model is known.
    /// </summary>
    string? ConnectedHardwareModel { get; }

    string[] GetAvailablePorts();
    Task ConnectAsync(string portName, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<ConnectionStatus> GetConnectionStatusAsync(CancellationToken cancellationToken = default);
    Task<SystemStatus> GetSystemStatusAsync(CancellationToken cancellationToken = default);
    Task<MountStatus> GetMountStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The duration is in milliseconds and defaults to 2000 when omitted.
    /// </summary>
    Task SendPulseCommandAsync(int pulseDurationMs = 2000, CancellationToken cancellationToken = default);
    Task<WeatherData> GetWeatherDataAsync(CancellationToken cancellationToken = default);
    Task<GpsData> GetGpsDataAsync(CancellationToken cancellationToken = default);
    Task<FullDeviceStatus> GetFullStatusAsync(CancellationToken cancellationToken = default);
    Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The progress reporter is optional and may be left null.
    /// </summary>
    Task<FirmwareUpdateResult> UpdateFirmwareAsync(string packagePath, IProgress<FirmwareUpdateProgress>? progress = null, CancellationToken cancellationToken = default);
    Task SetDarkModeAsync(bool enabled, CancellationToken cancellationToken = default);
    Task<string> GetHardwareModelAsync(CancellationToken cancellationToken = default);
    Task<string> GetSerialNumberAsync(CancellationToken cancellationToken = default);
    Task<bool> TryResynchronizeAsync(CancellationToken cancellationToken = default);
}
