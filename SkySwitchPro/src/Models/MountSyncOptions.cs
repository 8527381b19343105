namespace SkySwitchPro.Models
{
    /// <summary>
    /// Which values a mount sync writes.
    /// </summary>
    public sealed class MountSyncOptions
    {
        public bool SyncTime { get; init; }
        public bool SyncLocation { get; init; }
        public bool SyncElevation { get; init; }
        public bool Any => SyncTime || SyncLocation || SyncElevation;

        /// <summary>
        /// A UTC instant paired with the monotonic tick it was taken at; null uses the GPS time.
        /// </summary>
        public GpsTimeReference? TimeReference { get; init; }
    }

    /// <summary>
    /// A UTC instant and the <see cref="SkySwitchPro.Services.IMonotonicClock"/> tick at which it held.
    /// </summary>
    public sealed record GpsTimeReference(DateTime ReferenceUtc, long ReferenceMonotonicTicks);
}
