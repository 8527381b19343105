namespace SkySwitchPro.Models
{
    /// <summary>
    /// Answer to WX: temperature in °C, pressure in hPa, humidity in %.
    /// </summary>
    public class WeatherData
    {
        public double? Temperature { get; set; }
        public double? Pressure { get; set; }
        public double? Humidity { get; set; }
    }
}
