namespace SkySwitchPro.Models;

/// <summary>
/// GPS UTC at the moment a status was received, and its offset from the local clock then.
/// </summary>
public sealed class UtcCorrectionResult
{
    public bool IsValid { get; init; }
    public DateTime? GpsUtcAtReceipt { get; init; }
    /// <summary>GPS UTC minus local UTC at receipt, in milliseconds.</summary>
    public double? OffsetMs { get; init; }
    public string? Reason { get; init; }

    public static UtcCorrectionResult Invalid(string reason) => new() { IsValid = false, Reason = reason };
}
