namespace SkySwitchPro.Communication;

/// <summary>
/// Outcome of one queued device command: the answer line, or why there is none.
/// </summary>
public sealed class CommandResult
{
    public bool Success { get; init; }
    public string? Response { get; init; }
    public string? Error { get; init; }

    public static CommandResult Ok(string response) => new() { Success = true, Response = response };
    public static CommandResult Fail(string error, string? response = null) => new() { Success = false, Error = error, Response = response };
}
