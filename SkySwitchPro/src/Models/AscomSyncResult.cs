using System;

namespace SkySwitchPro.Models
{
    /// <summary>
    /// Summary of a single ASCOM telescope sync pass.
    /// </summary>
    public sealed class AscomSyncResult
    {
        /// <summary>
        /// Set on its own, separately from the per-item flags below.
        /// </summary>
        public bool Success { get; init; }

        /// <summary>Were the site latitude and longitude set?</summary>
        public bool LocationSynced { get; init; }

        /// <summary>Was the site elevation set?</summary>
        public bool ElevationSynced { get; init; }

        /// <summary>Was the UTC time pushed?</summary>
        public bool TimeSynced { get; init; }

        /// <summary>The UTC time that was sent, for logging/diagnostics.</summary>
        public DateTime? UtcSent { get; init; }

        /// <summary>
        /// Fail always fills this in.
        /// </summary>
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Builds a failed result; the synced flags stay false and UtcSent stays null, so nothing
        /// reads as written.
        /// </summary>
        public static AscomSyncResult Fail(string message) => new()
        {
            Success = false,
            ErrorMessage = message
        };
    }
}
