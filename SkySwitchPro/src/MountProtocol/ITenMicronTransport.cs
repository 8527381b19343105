using System;
using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro.Protocol;

namespace SkySwitchPro.MountProtocol;

/// <summary>
/// Single transport interface for transaction-oriented 10Micron TCP communication.
///
/// Implements <see cref="IAsyncDisposable"/> so consumers can write
/// "await using" and have the transport disposed automatically at the end.
///
/// Command surface:
/// - no generic ExecuteAsync/SendRawAsync method is exposed;
/// all network operations are done through typed mount commands.
/// </summary>
public interface ITenMicronTransport : IAsyncDisposable
{
    /// <summary>
    /// Reflects the transport's own view of the link; a dropped peer may go unnoticed until the
    /// next command.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Every other member assumes ConnectAsync has completed.
    /// </summary>
    Task ConnectAsync(CancellationToken ct = default);
    Task<string> GetFirmwareVersionAsync(CancellationToken ct = default);
    Task<double> GetJulianDateAsync(CancellationToken ct = default);
    /// <summary>
    /// The bool reports whether the mount accepted the value, not whether the network call
    /// succeeded.
    /// </summary>
    Task<bool> SetUtcAsync(DateTime utc, CancellationToken ct = default);
    /// <summary>
    /// A signed millisecond offset applied to the mount clock.
    /// </summary>
    Task<bool> ApplyClockCorrectionAsync(int milliseconds, CancellationToken ct = default);
    Task<bool> SetLatitudeAsync(double latitude, CancellationToken ct = default);
    /// <summary>
    /// The parameter uses the GPS sign convention; any conversion to the mount's convention happens
    /// inside the implementation.
    /// </summary>
    Task<bool> SetLongitudeAsync(double longitudeGps, CancellationToken ct = default);
    /// <summary>
    /// Elevation is in metres.
    /// </summary>
    Task<bool> SetElevationAsync(double elevation, CancellationToken ct = default);
    Task<bool> SetTemperatureAsync(double temperature, CancellationToken ct = default);
    /// <summary>
    /// Pressure is in hPa, as used by the barometric advisor.
    /// </summary>
    Task<bool> SetPressureAsync(double pressure, CancellationToken ct = default);
}
