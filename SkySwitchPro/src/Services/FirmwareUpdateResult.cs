namespace SkySwitchPro.Services;

/// <summary>
/// One step of a firmware update; Percent is set where the stage knows it.
/// </summary>
public sealed record FirmwareUpdateProgress(FirmwareUpdateStage Stage, string Message, int? Percent = null);

/// <summary>
/// Outcome of a firmware update; FirmwareVersion is the package manifest's version.
/// </summary>
public sealed class FirmwareUpdateResult
{
    public bool Success { get; init; }
    public string? FirmwareVersion { get; init; }
    public string? ErrorMessage { get; init; }

    public static FirmwareUpdateResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}
