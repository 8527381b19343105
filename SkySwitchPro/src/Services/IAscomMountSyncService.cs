using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services
{
    /// <summary>
    /// ASCOM telescope sync - pushes a GPS fix to a mount via the ASCOM
    /// Telescope driver identified by its ProgID.
    /// </summary>
    public interface IAscomMountSyncService
    {
        /// <summary>
        /// Push the current GPS fix to the target ASCOM telescope. Returns a
        /// summary the caller can log and surface.
        /// </summary>
        Task<AscomSyncResult> SyncAsync(
            string ascomProgId,
            GpsData gps,
            AscomSyncOptions options,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Capability probe - checks whether the target is usable as a telescope.
        /// </summary>
        Task<bool> ProbeAsync(string ascomProgId, CancellationToken cancellationToken = default);
    }
}
