/*
 * Device identity fields. Model defaults to "SKYSWITCH", while the version, serial and hardware
 * fields start null until they are filled in.
 */
namespace SkySwitchPro.Models
{
    public class DeviceInfo
    {
        public string Model { get; set; } = "SKYSWITCH";
        public string? ProtocolVersion { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? SerialNumber { get; set; }
        public string? HardwareModel { get; set; }
    }
}
