/*
 * Holds the auto-sync progress flags behind one lock; each getter and each transition is atomic on
 * its own.
 */
using System;

namespace SkySwitchPro.Services;

/// <summary>
/// Thread-safe auto-sync state: when a good fix began, and whether a sync runs or has succeeded.
/// </summary>
public sealed class AutoSyncStateService : IAutoSyncStateService
{
    private readonly object _sync = new();
    private bool _isSynced;
    private bool _isSyncing;
    private DateTime? _goodFixStartedAtUtc;

    public bool IsSynced { get { lock (_sync) return _isSynced; } }
    public bool IsSyncing { get { lock (_sync) return _isSyncing; } }
    public DateTime? GoodFixStartedAtUtc { get { lock (_sync) return _goodFixStartedAtUtc; } }

    /// <summary>
    /// Only the first call of a good-fix run sets the start; later calls keep it until
    /// ResetValidation.
    /// </summary>
    public void BeginValidationIfNeeded(DateTime utcNow)
    {
        lock (_sync)
            _goodFixStartedAtUtc ??= utcNow;
    }

    public void ResetValidation()
    {
        lock (_sync)
            _goodFixStartedAtUtc = null;
    }

    /// <summary>
    /// Test-and-set under the lock: the first caller wins, and others get false until MarkSynced or
    /// MarkSyncFailed clears the flag. IsSynced is not consulted here.
    /// </summary>
    public bool TryBeginSyncing()
    {
        lock (_sync)
        {
            if (_isSyncing)
                return false;
            _isSyncing = true;
            return true;
        }
    }

    public void MarkSynced()
    {
        lock (_sync)
        {
            _isSyncing = false;
            _isSynced = true;
        }
    }

    /// <summary>
    /// Clears both flags; the coordinator also calls this on disconnect to force a fresh sync.
    /// </summary>
    public void MarkSyncFailed()
    {
        lock (_sync)
        {
            _isSyncing = false;
            _isSynced = false;
        }
    }
}
