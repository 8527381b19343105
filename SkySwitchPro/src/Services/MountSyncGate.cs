/*
 * Lets one caller at a time hold the mount: AcquireAsync waits for the single slot, TryAcquire
 * takes it only if it is free, and the caller owns a lease whose disposal frees the slot for the
 * next holder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SkySwitchPro.Services;

/// <summary>
/// <see cref="IMountSyncGate"/> on a SemaphoreSlim(1,1); the lease releases it once on Dispose.
/// </summary>
public sealed class MountSyncGate : IMountSyncGate
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Lease(_semaphore);
    }

    public IDisposable? TryAcquire() => _semaphore.Wait(0) ? new Lease(_semaphore) : null;

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public Lease(SemaphoreSlim semaphore) => _semaphore = semaphore;

        /// <summary>
        /// The field is swapped to null before Release, so a second Dispose finds null and releases
        /// nothing, and the count never rises above one.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
    }
}
