/*
 * Holds a success flag, an optional port name and a message.
 */
namespace SkySwitchPro.Models
{
    public sealed class AutoDetectResult
    {
        public bool Success { get; init; }
        public string? PortName { get; init; }
        public string? Message { get; init; }
    }
}
