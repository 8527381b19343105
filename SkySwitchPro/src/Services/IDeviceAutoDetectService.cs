using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Protocol;

namespace SkySwitchPro.Services;

/// <summary>
/// Orchestrates device auto-detection and connection.
/// </summary>
public interface IDeviceAutoDetectService
{
    /// <summary>
    /// True while a detection is in progress.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Verifies that <paramref name="lastPortName"/> still has a device attached and
    /// falls back to a full detection if it does not.
    /// </summary>
    Task<AutoDetectResult> TryVerifyOrDetectAsync(string? lastPortName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Full discovery of an attached device.
    /// </summary>
    Task<AutoDetectResult> DetectAsync(CancellationToken cancellationToken = default);
}
