/*
 * Shares one mount TCP client among callers. Under a single semaphore, GetConnectedAsync returns
 * the cached client when it is still connected, not invalidated and aimed at the same host and
 * port. Otherwise it disposes the old client and connects a new one. Invalidate only sets a flag,
 * so the replacement happens on the next GetConnectedAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.MountProtocol;

namespace SkySwitchPro.Services;

/// <summary>
/// Keeps one <see cref="TenMicronTcpClient"/> for the process and hands it out while it is
/// connected to the requested endpoint and not invalidated; otherwise it is replaced. Calls are
/// serialized.
/// </summary>
public sealed class PersistentMountConnection : IMountConnection
{
    private readonly ILogger<PersistentMountConnection> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private TenMicronTcpClient? _client;
    private string? _host;
    private int _port;
    private volatile bool _invalidated;

    public PersistentMountConnection(ILogger<PersistentMountConnection> logger)
        => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// An invalidated client counts as disconnected even while its socket is still open.
    /// </summary>
    public bool IsConnected => !_invalidated && _client?.IsConnected == true;

    public async Task<ITenMicronTransport> GetConnectedAsync(string host, int port, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_client is not null && !_invalidated && _client.IsConnected
                && string.Equals(_host, host, StringComparison.OrdinalIgnoreCase) && _port == port)
                return _client;

            // The old client is closed before the new connect, so a failed connect leaves _client
            // null and the next call tries again.
            await CloseCoreAsync().ConfigureAwait(false);

            var client = new TenMicronTcpClient(host, port);
            try
            {
                await client.ConnectAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // A client that never connected is disposed here because it is never stored.
                await client.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            _logger.LogInformation("Mount connection opened to {Host}:{Port}", host, port);
            _client = client;
            _host = host;
            _port = port;
            // Only a successful connect clears the invalidated flag.
            _invalidated = false;
            return client;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Invalidate() => _invalidated = true;

    public async Task CloseAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await CloseCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task CloseCoreAsync()
    {
        if (_client is null)
            return;
        await _client.DisposeAsync().ConfigureAwait(false);
        _client = null;
    }

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}
