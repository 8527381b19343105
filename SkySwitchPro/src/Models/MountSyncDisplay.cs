namespace SkySwitchPro.Models;

/// <summary>
/// What the status screen shows of the auto-sync state.
/// </summary>
public sealed record MountSyncDisplay(MountSyncStatusKind Kind, string Text);
