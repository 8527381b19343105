using System;
using System.Threading;
using System.Threading.Tasks;

namespace SkySwitchPro.Services;

/// <summary>
/// Process-wide mutex that serializes mount sync attempts.
/// </summary>
public interface IMountSyncGate
{
    /// <summary>
    /// Acquires exclusive sync ownership, waiting while another holder has it.
    /// Dispose the returned object to release it.
    /// </summary>
    /// <param name="cancellationToken">Cancels the wait without acquiring.</param>
    Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Non-blocking acquire. Returns null immediately if the gate is already held.
    /// </summary>
    IDisposable? TryAcquire();
}
