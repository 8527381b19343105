using System;
using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro.MountProtocol;

namespace SkySwitchPro.Services;

/// <summary>
/// Owns the 10Micron TCP transport for the process.
/// <para>
/// Consumers call <see cref="GetConnectedAsync"/> to obtain the connected transport;
/// <see cref="Invalidate"/> marks it as no longer usable.
/// </para>
/// </summary>
public interface IMountConnection : IAsyncDisposable
{
    /// <summary>True when the current transport reports itself connected.</summary>
    bool IsConnected { get; }

    /// <summary>
    /// Returns the connected transport for the requested endpoint.
    /// </summary>
    /// <param name="host">IP address or hostname of the mount.</param>
    /// <param name="port">TCP port of the mount.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The connected transport.</returns>
    Task<ITenMicronTransport> GetConnectedAsync(string host, int port, CancellationToken ct = default);

    /// <summary>Marks the connection dead.</summary>
    void Invalidate();

    /// <summary>Closes the current transport, if any.</summary>
    Task CloseAsync();
}
