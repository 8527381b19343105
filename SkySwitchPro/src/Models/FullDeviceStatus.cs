namespace SkySwitchPro.Models
{
    public class FullDeviceStatus
    {
        public SystemStatus? System { get; set; }
        public MountStatus? Mount { get; set; }
        public WeatherData? Weather { get; set; }
        public GpsData? Gps { get; set; }
        /// <summary>
        /// Taken from local time when the object is built, unlike the UTC fields below it.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>
        /// UTC timestamp recorded before the status query this snapshot was built from was sent.
        /// </summary>
        public DateTime? SentAtUtc { get; set; }

        /// <summary>
        /// UTC timestamp recorded after the status response was received.
        /// </summary>
        public DateTime? ReceivedAtUtc { get; set; }

        /// <summary>Elapsed time from SentAtUtc to ReceivedAtUtc in milliseconds.</summary>
        public double? RoundTripMs { get; set; }
    }
}
