/*
 * Holds every user-configurable setting as a tree of plain mutable classes with built-in defaults,
 * grouped into one section class per area. AppSettings is the root, and each section is a separate
 * class with its own defaults. Nothing here validates values, so ranges and units are up to the
 * code that reads them.
 */
namespace SkySwitchPro.Models
{
    /// <summary>
    /// Every section property is initialized with a new instance, so a freshly constructed
    /// AppSettings never has a null section.
    /// </summary>
    public class AppSettings
    {
        public SerialPortSettings SerialPort { get; set; } = new();
        public DeviceSettings Device { get; set; } = new();
        public UiSettings UI { get; set; } = new();
        public OffsetsSettings Offsets { get; set; } = new();
        public WeatherIntegrationSettings WeatherIntegration { get; set; } = new();
        public BoltwoodSettings Boltwood { get; set; } = new();
        public WeatherStatsSettings WeatherStats { get; set; } = new();
        public AutoSyncSettings AutoSync { get; set; } = new();
        public MountNetworkSettings MountNetwork { get; set; } = new();
        public MountConnectionSettings MountConnection { get; set; } = new();
        public LogSettings Log { get; set; } = new();
    }

    public class SerialPortSettings
    {
        public string? LastPortName { get; set; }
        /// <summary>
        /// Default serial link is 115200 baud with 8 data bits; Parity and StopBits are stored as
        /// strings ("None", "One"), not enum values.
        /// </summary>
        public int BaudRate { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "One";
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
    }

    public class DeviceSettings
    {
        public bool AutoConnect { get; set; }
        /// <summary>
        /// 2000 ms means the device is polled every 2 seconds by default.
        /// </summary>
        public int PollingIntervalMs { get; set; } = 2000;
        public int PulseCooldownSeconds { get; set; } = 30;
    }

    public class UiSettings
    {
        public string? LastActiveView { get; set; }
        public bool DarkMode { get; set; }
        public double WindowWidth { get; set; } = 800;
        public double WindowHeight { get; set; } = 600;
    }

    public class OffsetsSettings
    {
        /// <summary>
        /// Off by default, and every offset starts at 0.0, so enabling it without setting values
        /// changes nothing.
        /// </summary>
        public bool Enabled { get; set; }
        public double TemperatureOffset { get; set; }
        public double PressureOffset { get; set; }
        public double HumidityOffset { get; set; }
        public double RaOffsetArcSeconds { get; set; }
        public double DecOffsetArcSeconds { get; set; }
    }

    public class WeatherIntegrationSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, so callers can test it with
        /// string.IsNullOrWhiteSpace without a null check.
        /// </summary>
        public string Address { get; set; } = string.Empty;
        public int PollingIntervalSeconds { get; set; } = 60;
    }

    public class BoltwoodSettings
    {
        public bool Enabled { get; set; }
        public string FilePath { get; set; } = string.Empty;
    }

    public class WeatherStatsSettings
    {
        public bool Enabled { get; set; }
        public string FilePath { get; set; } = string.Empty;
    }

    public class AutoSyncSettings
    {
        public bool Enabled { get; set; }
        public bool SyncTime { get; set; } = true;
        public bool SyncLocation { get; set; } = true;
        public bool SyncElevation { get; set; } = true;
        /// <summary>
        /// These timestamps stay null until a sync time is assigned.
        /// </summary>
        public DateTime? LastTimeSyncUtc { get; set; }
        public DateTime? LastLocationSyncUtc { get; set; }
        public DateTime? LastElevationSyncUtc { get; set; }
    }

    public class MountNetworkSettings
    {
        public bool MonitorEnabled { get; set; }
        public string Address { get; set; } = string.Empty;
    }

    public class MountConnectionSettings
    {
        /// <summary>
        /// TenMicronTcpClient's constructor rejects an empty or whitespace host, so this default
        /// must be replaced before it is passed there; the 3490 port default matches that client's
        /// default command port.
        /// </summary>
        public string TcpHost { get; set; } = string.Empty;
        public int TcpPort { get; set; } = 3490;
    }

    public class LogSettings
    {
        public string LogDirectory { get; set; } = string.Empty;
    }
}
