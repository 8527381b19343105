namespace SkySwitchPro.Models
{
    /// <summary>
    /// Answer to SYS: uptime and supply voltage.
    /// </summary>
    public class SystemStatus
    {
        public long? UptimeSeconds { get; set; }
        public double? SupplyVoltage { get; set; }
    }
}
