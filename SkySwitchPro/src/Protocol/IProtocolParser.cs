/*
 * Turns raw device response strings into typed models for system, mount, weather, GPS, device info
 * and full status, and into hardware model and serial number strings.
 */
namespace SkySwitchPro.Protocol;

public interface IProtocolParser
{
    SkySwitchPro.Models.SystemStatus ParseSystemStatus(string response);
    SkySwitchPro.Models.MountStatus ParseMountStatus(string response);
    SkySwitchPro.Models.WeatherData ParseWeatherData(string response);
    SkySwitchPro.Models.GpsData ParseGpsData(string response);
    SkySwitchPro.Models.DeviceInfo ParseDeviceInfo(string response);
    string ParseHardwareModel(string response);
    string ParseSerialNumber(string response);
    SkySwitchPro.Models.FullDeviceStatus ParseFullStatus(string response);
}
