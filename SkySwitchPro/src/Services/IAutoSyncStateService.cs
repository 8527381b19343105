/*
 * Declares auto-sync state: the start of good-fix validation, syncing and synced flags, and the
 * begin, reset, success and failure transitions.
 */
using System;

namespace SkySwitchPro.Services;

public interface IAutoSyncStateService
{
    bool IsSynced { get; }
    bool IsSyncing { get; }
    DateTime? GoodFixStartedAtUtc { get; }

    void BeginValidationIfNeeded(DateTime utcNow);
    void ResetValidation();
    bool TryBeginSyncing();
    void MarkSynced();
    void MarkSyncFailed();
}
