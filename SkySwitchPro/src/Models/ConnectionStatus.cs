/*
 * Mutable connection state holder; LastConnected stays null until it is assigned.
 */
namespace SkySwitchPro.Models
{
    public class ConnectionStatus
    {
        public bool IsConnected { get; set; }
        public string? PortName { get; set; }
        public int BaudRate { get; set; }
        public DateTime? LastConnected { get; set; }
    }
}
