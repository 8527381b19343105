/*
 * Declares the serial command channel: listing ports, connecting, disconnecting, sending a command
 * that returns a reply string, and sending one without returning a reply.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SkySwitchPro.Communication;

public interface IDeviceCommandChannel
{
    string[] GetAvailablePorts();
    Task ConnectAsync(string portName, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// DeviceCommandQueue passes the command's first word plus a colon as expectedPrefix.
    /// </summary>
    Task<string> SendCommandAsync(string command, string? expectedPrefix = null, CancellationToken cancellationToken = default);
    Task SendAsync(string command, CancellationToken cancellationToken = default);
}
