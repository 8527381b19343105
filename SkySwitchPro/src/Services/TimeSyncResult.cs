/*
 * Carries the outcome of one clock-sync run from TimeSyncAlgorithm.RunAsync back to
 * TcpMountSyncService, which copies each field into its MountSyncResult.
 */
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;

namespace SkySwitchPro.Services;

/// <summary>Result of a mount clock synchronization transaction.</summary>
public sealed class TimeSyncResult
{
    public bool Success { get; init; }
    public bool VerificationSucceeded { get; init; }
    public int? RequestedCorrectionMs { get; init; }
    public int? AppliedCorrectionMs { get; init; }
    public double? ResidualOffsetMs { get; init; }
    public double? MedianRttMs { get; init; }
    public int? ValidSampleCount { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Sets Success false and the message, keeping any round-trip statistics already measured.
    /// Correction, residual and verification fields stay unset.
    /// </summary>
    public static TimeSyncResult Fail(
        string message,
        double? medianRttMs = null,
        int? validSamples = null) =>
        new()
        {
            Success = false,
            ErrorMessage = message,
            MedianRttMs = medianRttMs,
            ValidSampleCount = validSamples
        };
}
