/*
 * Validates GPS data and writes it to an ASCOM telescope driver as site latitude, longitude,
 * elevation and UTC date, and can also test whether a driver's mount answers a connect. SyncAsync
 * does all checks and date arithmetic on the calling thread, then starts a background STA thread
 * that runs RunSync. RunSync creates the driver from its ProgID, connects, sets the chosen
 * properties, disconnects and releases it. ProbeAsync starts its own STA thread for RunProbe in
 * the same way. In both, cancelling only completes the returned task early; the COM thread keeps
 * running.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

/// <summary>
/// GPS→ASCOM mount sync of site location, elevation and UTC time.
///
/// Concurrency: all COM property sets happen on a dedicated STA thread.
/// </summary>
public sealed class AscomMountSyncService : IAscomMountSyncService
{
    /// <summary>
    /// A null UtcAgeSeconds counts as int.MaxValue, so a fix with no known age always fails. An age
    /// of 3 passes and an age of 4 fails.
    /// </summary>
    private const int MaxUtcAgeSeconds = 3;
    /// <summary>
    /// An elevation outside -500..9000 m does not fail the sync. It is just left out, so
    /// ElevationSynced comes back false.
    /// </summary>
    private const double MinSiteElevationMeters = -500;
    private const double MaxSiteElevationMeters = 9000;
    private readonly ILogger<AscomMountSyncService> _logger;

    public AscomMountSyncService(ILogger<AscomMountSyncService> logger)
        => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Every validation problem returns a failed result instead of throwing. The checks run in
    /// order: driver, GPS, options, time, then location. The task is completed by whichever comes
    /// first, the STA thread or the token.
    /// </summary>
    public Task<AscomSyncResult> SyncAsync(
        string ascomProgId,
        GpsData? gps,
        AscomSyncOptions options,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ascomProgId))
            return Task.FromResult(AscomSyncResult.Fail("No ASCOM driver configured"));
        if (gps is null)
            return Task.FromResult(AscomSyncResult.Fail("No GPS data"));
        if (!options.Any)
            return Task.FromResult(AscomSyncResult.Fail("No sync parameters selected"));

        if (options.SyncTime)
        {
            if (!gps.UtcOk || !gps.UtcDateOk)
                return Task.FromResult(AscomSyncResult.Fail("GPS UTC not ready"));
            if ((gps.UtcAgeSeconds ?? int.MaxValue) > MaxUtcAgeSeconds)
                return Task.FromResult(AscomSyncResult.Fail($"GPS UTC too old ({gps.UtcAgeSeconds}s)"));
            // A date of 0 must be rejected here, because it would otherwise decode to 2000-00-00
            // and only fail the later range check.
            if (gps.UtcDate is null or 0)
                return Task.FromResult(AscomSyncResult.Fail("GPS UTC date missing (RMC not received)"));
            if (gps.UtcHms is null)
                return Task.FromResult(AscomSyncResult.Fail("GPS UTC time missing"));
        }

        if (options.SyncLocation)
        {
            if (gps.Latitude is null || gps.Longitude is null)
                return Task.FromResult(AscomSyncResult.Fail("GPS position missing"));
        }

        // Compose all validated values up here (any thread can do arithmetic — no COM)
        DateTime utcDateTime = default;
        if (options.SyncTime)
        {
            var date = gps.UtcDate!.Value;
            var time = gps.UtcHms!.Value;
            // UtcDate is packed as yymmdd and UtcHms as hhmmss, so e.g. date 240315 gives yr 2024,
            // mo 3, dy 15 and time 203015 gives 20:30:15. The two-digit year is taken as 20xx.
            int yr   = 2000 + (int)(date / 10000);
            int mo   =        (int)(date / 100 % 100);
            int dy   =        (int)(date % 100);
            int hr   = (int)(time / 10000);
            int min  = (int)(time / 100 % 100);
            int sec  = (int)(time % 100);
            // These bounds catch values like month 13 or second 60. A date such as 240231 passes
            // them, so the DateTime constructor below rejects it with ArgumentOutOfRangeException.
            if (yr < 2020 || yr > 2100 || mo < 1 || mo > 12 || dy < 1 || dy > 31 ||
                hr > 23 || min > 59 || sec > 59)
                return Task.FromResult(AscomSyncResult.Fail(
                    $"Invalid UTC: {yr:D4}-{mo:D2}-{dy:D2} {hr:D2}:{min:D2}:{sec:D2}"));
            try
            {
                utcDateTime = new DateTime(yr, mo, dy, hr, min, sec, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                return Task.FromResult(AscomSyncResult.Fail($"Invalid UTC components: {ex.Message}"));
            }
        }

        // When location is not synced these become 0. They are still passed to RunSync, which
        // ignores them because syncLocation is false.
        var lat = gps.Latitude.GetValueOrDefault();
        var lon = gps.Longitude.GetValueOrDefault();
        if (options.SyncLocation && (lat < -90 || lat > 90 || lon < -180 || lon > 180))
            return Task.FromResult(AscomSyncResult.Fail($"Coordinates out of range: lat={lat}, lon={lon}"));

        // Elevation does not depend on SyncLocation. A null here makes RunSync skip SiteElevation
        // altogether.
        double? elevation = null;
        if (options.SyncElevation && gps.Elevation is { } elevM
            && elevM >= MinSiteElevationMeters && elevM <= MaxSiteElevationMeters)
        {
            elevation = elevM;
        }

        // Marshal the actual COM work to a dedicated STA thread.
        var tcs = new TaskCompletionSource<AscomSyncResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                tcs.TrySetResult(RunSync(ascomProgId, utcDateTime, lat, lon, elevation,
                    options.SyncTime, options.SyncLocation));
            }
            catch (Exception ex)
            {
                // TrySetResult, as cancellation uses, so a task that cancellation already
                // completed keeps that result.
                tcs.TrySetResult(AscomSyncResult.Fail("ASCOM sync failed: " + ex.Message));
            }
        })
        { IsBackground = true };
        // The apartment state must be set before Start. IsBackground keeps a hung COM call from
        // keeping the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Cancellation only completes the returned task with "Cancelled"; the STA thread keeps
        // running the COM calls to completion. The registration is disposed once the task
        // completes.
        var registration = cancellationToken.Register(() => tcs.TrySetResult(AscomSyncResult.Fail("Cancelled")));
        // The registration lives until the task completes by either path, so a later cancel has no
        // effect.
        tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return tcs.Task;
    }

    public async Task<bool> ProbeAsync(string ascomProgId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ascomProgId))
            return false;

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try   { tcs.TrySetResult(RunProbe(ascomProgId)); }
            catch (Exception ex)
            {
                // RunProbe handles its own expected failures, so anything reaching this point is
                // unexpected. The probe still ends with false.
                _logger.LogWarning(ex, "ASCOM probe threw unexpectedly for {ProgId}", ascomProgId);
                tcs.TrySetResult(false);
            }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // This awaits inside the using block, so cancellation stays registered until the task
        // completes. Cancelling yields false but does not stop the probe thread.
        using (cancellationToken.Register(() => tcs.TrySetResult(false)))
            return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// "Is the driver alive?" probe: set Connected=true, then disconnect and
    /// release the driver. Success means the mount responded.
    /// </summary>
    private bool RunProbe(string progId)
    {
        Type? com;
        // This overload returns null for a ProgID that is not registered. The catch covers any
        // other failure during lookup.
        try   { com = Type.GetTypeFromProgID(progId); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ASCOM probe – GetTypeFromProgID failed for {ProgId}", progId);
            return false;
        }
        if (com == null)
        {
            _logger.LogWarning("ASCOM probe – driver not registered: {ProgId}", progId);
            return false;
        }

        object? driver = null;
        try   { driver = Activator.CreateInstance(com); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ASCOM probe – failed to create driver instance: {ProgId}", progId);
            return false;
        }
        if (driver is null)
        {
            _logger.LogWarning("ASCOM probe – driver instance is null: {ProgId}", progId);
            return false;
        }

        // Property sets go through DLR late binding on the COM object, so a member the driver
        // lacks only fails at run time.
        dynamic dyn = driver;
        try
        {
            var sw = Stopwatch.StartNew();
            // Success means only that setting Connected returned without throwing. The elapsed
            // time is logged to show how slow the mount was to answer.
            dyn.Connected = true;
            sw.Stop();
            _logger.LogInformation(
                "ASCOM probe – mount responded: {ProgId} (Connected=true took {ElapsedMs} ms)",
                progId, sw.ElapsedMilliseconds);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "ASCOM probe – mount did not respond: {ProgId}", progId);
            return false;
        }
        finally
        {
            // This runs after either return value. It tries to disconnect even if the connect
            // failed, and it releases the COM object in every case once an instance exists.
            try   { dyn.Connected = false; }
            catch { }
            try   { Marshal.ReleaseComObject(driver); }
            catch { }
        }
    }

    /// <summary>
    /// Each property set has its own try. A failed location or elevation set is only logged and
    /// recorded as a false flag. A failed UTC set makes the whole result fail.
    /// </summary>
    private AscomSyncResult RunSync(
        string progId,
        DateTime utcDateTime,
        double lat,
        double lon,
        double? elevation,
        bool syncTime,
        bool syncLocation)
    {
        Type? com;
        try   { com = Type.GetTypeFromProgID(progId); }
        catch (Exception e)
        {
            _logger.LogError(e, "GetTypeFromProgID failed for {ProgId}", progId);
            return AscomSyncResult.Fail($"Unknown ASCOM driver: {progId}");
        }
        if (com is null)
        {
            return AscomSyncResult.Fail($"ASCOM driver not registered: {progId}");
        }

        object? driver = null;
        try   { driver = Activator.CreateInstance(com); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create ASCOM telescope instance: {ProgId}", progId);
            return AscomSyncResult.Fail($"Failed to create ASCOM driver: {ex.Message}");
        }
        if (driver is null)
        {
            return AscomSyncResult.Fail("ASCOM driver instance is null");
        }

        // DLR dynamic dispatch on this STA thread.
        dynamic dyn = driver;
        bool locationSynced = false, elevationSynced = false, timeSynced = false;
        string? errorMessage = null;

        try
        {
            // If connecting throws, control jumps to the outer catch with no flags set. Its
            // message only shows up in the result if time sync was requested.
            dyn.Connected = true;

            if (syncLocation)
            {
                try
                {
                    // Both coordinates share one flag. If SiteLongitude throws after SiteLatitude
                    // was accepted, locationSynced stays false.
                    dyn.SiteLatitude  = lat;
                    dyn.SiteLongitude = lon;
                    locationSynced = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ASCOM SiteLatitude/SiteLongitude not supported by driver");
                }
            }

            if (elevation is { } elev)
            {
                try
                {
                    dyn.SiteElevation = elev;
                    elevationSynced = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "ASCOM SiteElevation not supported by driver");
                }
            }

            if (syncTime)
            {
                try
                {
                    dyn.UTCDate = utcDateTime;
                    timeSynced = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "ASCOM UTCDate set failed");
                    errorMessage = $"UTC sync failed: {ex.Message}";
                }
            }

            // Disconnecting on the normal path happens here. The finally block checks Connected
            // again to cover paths that left through an exception.
            try   { dyn.Connected = false; }
            catch { }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ASCOM sync top-level failure");
            errorMessage ??= ex.Message;
        }
        finally
        {
            // Reading Connected can itself throw on a broken driver, so the read is also
            // swallowed.
            try { if (dyn.Connected) dyn.Connected = false; } catch { }
            try   { Marshal.ReleaseComObject(driver); }
            catch { }
        }

        // Time is the only part whose failure fails the sync. With syncTime off, even a failed
        // connect reaches the success result below.
        if (syncTime && !timeSynced)
        {
            return AscomSyncResult.Fail(errorMessage ?? "UTC sync failed");
        }

        // Success is true even when location or elevation were not written. For example, with
        // location and time requested, a driver that rejects SiteLatitude but accepts UTCDate
        // gives TimeSynced true, LocationSynced false and the unsupported-coordinates note.
        return new AscomSyncResult
        {
            Success         = true,
            LocationSynced  = locationSynced,
            ElevationSynced = elevationSynced,
            TimeSynced      = timeSynced,
            UtcSent         = syncTime ? utcDateTime : null,
            ErrorMessage    = syncLocation && !locationSynced
                ? "Driver does not support SiteLatitude/SiteLongitude"
                : null,
        };
    }
}
