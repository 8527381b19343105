using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

public enum MonitorMode { Idle, Normal, Fast }

public interface IBarometricElevationAdvisor
{
    /// <summary>
    /// Pressure and temperature may be null when no weather sensor data is available.
    /// </summary>
    BaroCheckResult Check(double gpsElevationMeters, double? pressureHpa, double? temperatureCelsius);
}
