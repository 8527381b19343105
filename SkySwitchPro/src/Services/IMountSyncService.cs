using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;

namespace SkySwitchPro.Services;

public interface IMountSyncService
{
    /// <summary>
    /// Writes the time, coordinates and weather data from <paramref name="gps"/> to the mount.
    /// </summary>
    Task<MountSyncResult> SyncAsync(string mountConnectionId, GpsData gps, MountSyncOptions options, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns whether the mount answered, without writing anything.
    /// </summary>
    Task<bool> ProbeAsync(string mountConnectionId, CancellationToken cancellationToken = default);
}
