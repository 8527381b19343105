/*
 * Check inverts the standard-atmosphere pressure formula to estimate altitude and marks the GPS
 * elevation plausible when it lies within ToleranceMeters of that estimate; a missing or
 * non-positive pressure bypasses the check.
 */
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

public enum MonitorMode { Idle, Normal, Fast }

public interface IBarometricElevationAdvisor
{
    BaroCheckResult Check(double gpsElevationMeters, double? pressureHpa, double? temperatureCelsius);
}

/// <summary>
/// Checks the GPS elevation against the altitude that the station pressure implies in the
/// standard atmosphere (with the measured temperature when there is one).
/// </summary>
public sealed class BarometricElevationAdvisor : IBarometricElevationAdvisor
{
    public const double ToleranceMeters = 250.0;
    private const double SeaLevelPressureHpa = 1013.25;
    private const double LapseRateKPerM = 0.0065;
    private const double StandardSeaLevelTemperatureK = 288.15;
    /// <summary>R·L/(g·M) of the standard atmosphere.</summary>
    private const double PressureExponent = 0.190263;

    public BaroCheckResult Check(double gpsElevationMeters, double? pressureHpa, double? temperatureCelsius)
    {
        if (pressureHpa is not { } pressure || pressure <= 0)
            return BaroCheckResult.Bypassed;

        var pressureTerm = Math.Pow(SeaLevelPressureHpa / pressure, PressureExponent) - 1.0;
        // With a temperature, the measured Kelvin value replaces the standard one; without it, 900
        // hPa gives (1 − (900/1013.25)^0.190263) · 288.15 / 0.0065 ≈ 988 m, and 1013.25 hPa gives
        // 0 m in both branches.
        var estimated = temperatureCelsius is { } t
            ? pressureTerm * (t + 273.15) / LapseRateKPerM
            : (1.0 - Math.Pow(pressure / SeaLevelPressureHpa, PressureExponent)) * StandardSeaLevelTemperatureK / LapseRateKPerM;
        // A positive deviation means GPS is higher than the estimate; for example, GPS 1200 m
        // against 988 m gives +212 m, which is within 250 m and therefore plausible.
        var deviation = gpsElevationMeters - estimated;

        return new BaroCheckResult
        {
            IsPlausible = Math.Abs(deviation) <= ToleranceMeters,
            DeviationMeters = deviation,
            EstimatedAltitudeMeters = estimated,
            SensorAvailable = true
        };
    }
}
