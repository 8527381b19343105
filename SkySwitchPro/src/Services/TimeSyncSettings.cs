/*
 * Holds time synchronisation tuning constants: sample counts, RTT limits in milliseconds, an
 * acceptance threshold, a coarse retry count and a verification sample count.
 */
namespace SkySwitchPro.Services;

public static class TimeSyncSettings
{
    public const int SampleCount = 7;
    public const int MinValidSamples = 5;
    public const double MaxAcceptableRttMs = 500d;
    public const double RelativeRttThresholdFactor = 2.5;
    public const double AcceptanceThresholdMs = 50d;
    public const int MaxCoarseRetries = 2;
    public const int NUtimRangeMs = 999;
    public const int VerificationSampleCount = 3;
}
