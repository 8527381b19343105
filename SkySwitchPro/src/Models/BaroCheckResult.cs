/*
 * Immutable result of a barometric plausibility check. Bypassed is one shared instance reporting
 * plausible, no sensor available, and null deviation and altitude.
 */
namespace SkySwitchPro.Models
{
    public sealed record BaroCheckResult
    {
        public bool IsPlausible { get; init; }
        public double? DeviationMeters { get; init; }
        public double? EstimatedAltitudeMeters { get; init; }
        public bool SensorAvailable { get; init; }

        public static BaroCheckResult Bypassed { get; } = new()
        {
            IsPlausible = true,
            SensorAvailable = false,
            DeviationMeters = null,
            EstimatedAltitudeMeters = null,
        };
    }
}
