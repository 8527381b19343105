/*
 * Declares a weather logging service that exposes only whether it is running.
 */
namespace SkySwitchPro.Services;

public interface IWeatherLoggingService
{
    bool IsRunning { get; }
}
