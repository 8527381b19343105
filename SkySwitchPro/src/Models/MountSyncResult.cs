/*
 * Immutable summary of one sync attempt. The per-value flags tell callers which values were
 * written; AutoSyncCoordinator records a time only for those that are set.
 */
namespace SkySwitchPro.Models
{
    /// <summary>
    /// Summary of a single TCP mount sync pass.
    /// </summary>
    public sealed class MountSyncResult
    {
        public bool Success { get; init; }
        public bool TimeSynced { get; init; }
        public bool LocationSynced { get; init; }
        public bool ElevationSynced { get; init; }
        public DateTime? UtcSent { get; init; }
        public int? ClockCorrectionAppliedMs { get; init; }
        public int? RequestedCorrectionMs { get; init; }
        public int? AppliedCorrectionMs { get; init; }
        public double? ResidualOffsetMs { get; init; }
        public bool VerificationSucceeded { get; init; }
        public double? MedianRttMs { get; init; }
        public int? ValidSampleCount { get; init; }
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Carries only the message: every flag stays false and every measurement stays null.
        /// </summary>
        public static MountSyncResult Fail(string message) => new()
        {
            Success = false,
            ErrorMessage = message
        };
    }
}
