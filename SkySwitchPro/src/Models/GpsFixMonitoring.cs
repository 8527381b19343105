/*
 * Enumerates which NMEA sentence supplied UTC, and the stages of mount synchronisation.
 */
namespace SkySwitchPro.Models;

public enum UtcSource { None, RMC, GGA }

public enum MountSyncStatusKind
{
    NotSynchronized,
    ReadyToSync,
    FixValidating,
    Synchronizing,
    Synchronized,
    Failed,
    StabilizingElevation
}
