namespace SkySwitchPro.Models
{
    /// <summary>
    /// Which values an ASCOM sync writes.
    /// </summary>
    public sealed class AscomSyncOptions
    {
        public bool SyncTime { get; init; }
        public bool SyncLocation { get; init; }
        public bool SyncElevation { get; init; }
        public bool Any => SyncTime || SyncLocation || SyncElevation;
    }
}
