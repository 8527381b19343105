/*
 * Probes a mount over TCP by reading its firmware version, and pushes GPS-derived UTC,
 * latitude/longitude and elevation to it. Both paths parse a "host:port" id, take the sync gate
 * and get a transport from the shared connection. Transport-level errors call Invalidate on that
 * connection. SyncAsync checks all GPS input before it waits on the gate, then runs the time,
 * location and elevation steps in that order. Later steps still run after an earlier one fails,
 * and their errors are joined into one message. Time sync sends a UTC value advanced by the
 * monotonic time elapsed since the reference, then hands off to TimeSyncAlgorithm.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;

namespace SkySwitchPro.Services;

/// <summary>
/// TCP implementation of IMountSyncService.
/// </summary>
public sealed class TcpMountSyncService : IMountSyncService
{
    /// <summary>Max UTC age (s) for mount clock sync.</summary>
    private const int MaxUtcAgeSeconds = 3;
    /// <summary>
    /// Accepted site elevation window in meters. A GPS elevation outside it is dropped without
    /// failing the sync, so elevation is then neither sent nor counted as requested.
    /// </summary>
    private const double MinSiteElevationMeters = -500.0;
    private const double MaxSiteElevationMeters = 9000.0;
    private const int MaxCorrectionMs = 30000;
    /// <summary>
    /// Pairs the J2000 epoch instant with its Julian date so JulianDateToUtc can offset from it: jd
    /// 2451546.5 is 1.5 days later, giving 2000-01-03 00:00 UTC.
    /// </summary>
    private static readonly DateTime J2000Epoch = new(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private const double J2000JulianDate = 2451545.0;

    /// <summary>
    /// Dependencies are injected and checked for null in the constructor. _connection is shared by
    /// probe and sync, and each caught transport failure invalidates it.
    /// </summary>
    private readonly ILogger<TcpMountSyncService> _logger;
    private readonly IMonotonicClock _monotonicClock;
    private readonly IMountSyncGate _syncGate;
    private readonly IMountConnection _connection;

    public TcpMountSyncService(
        ILogger<TcpMountSyncService> logger,
        IMonotonicClock monotonicClock,
        IMountSyncGate syncGate,
        IMountConnection connection)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _monotonicClock = monotonicClock ?? throw new ArgumentNullException(nameof(monotonicClock));
        _syncGate = syncGate ?? throw new ArgumentNullException(nameof(syncGate));
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    /// <summary>
    /// Returns true only when a transport is obtained and the firmware read succeeds. Every failure
    /// path caught here, including cancellation, becomes false rather than an exception.
    /// </summary>
    public async Task<bool> ProbeAsync(string mountConnectionId, CancellationToken cancellationToken = default)
    {
        if (!TryParseConnectionId(mountConnectionId, out var host, out var port))
        {
            _logger.LogWarning("TcpMountSyncService.ProbeAsync: invalid connection id '{Id}'", mountConnectionId);
            return false;
        }

        // TryAcquire does not wait: a null lease means the gate is held, so the probe is skipped.
        // A non-null lease is released when the method exits.
        using var gate = _syncGate.TryAcquire();
        if (gate is null)
        {
            _logger.LogDebug("TcpMountSyncService.ProbeAsync: sync gate busy, skipping probe (Busy).");
            return false;
        }

        ITenMicronTransport transport;
        try
        {
            transport = await _connection
                .GetConnectedAsync(host, port, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns false without invalidating the connection, unlike the other
            // connect failures below.
            return false;
        }
        catch (Exception ex)
        {
            _connection.Invalidate();
            _logger.LogWarning(ex, "TCP probe: connect failed for {Host}:{Port}", host, port);
            return false;
        }

        try
        {
            // The stopwatch times only the firmware round trip, for the log line.
            var sw = Stopwatch.StartNew();
            var firmware = await transport.GetFirmwareVersionAsync(cancellationToken).ConfigureAwait(false);
            sw.Stop();
            _logger.LogInformation("[TCP] :GVN# probe OK -> {Host}:{Port} firmware={Fw}, elapsed={Ms}ms",
                host, port, firmware, sw.ElapsedMilliseconds);
            return true;
        }
        catch (TenMicronProtocolException ex)
        {
            _connection.Invalidate();
            _logger.LogWarning(ex, "TCP probe failed for {Host}:{Port}", host, port);
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            _connection.Invalidate();
            _logger.LogWarning(ex, "TCP probe threw unexpectedly for {Host}:{Port}", host, port);
            return false;
        }
    }

    /// <summary>
    /// Returns a failed result for bad input without touching the gate or the network. Otherwise it
    /// returns per-step flags, time-sync metrics and all collected errors. Cancellation during the
    /// time step or while connecting returns "Cancelled".
    /// </summary>
    public async Task<MountSyncResult> SyncAsync(
        string           mountConnectionId,
        GpsData          gps,
        MountSyncOptions options,
        CancellationToken cancellationToken = default)
    {
        // ── Parse connection string ────────────────────────────────────────────
        if (!TryParseConnectionId(mountConnectionId, out var host, out var port))
            return MountSyncResult.Fail($"Invalid TCP connection id '{mountConnectionId}'. Expected format: host:port");

        // ── Validate input data ────────────────────────────────────────────────
        if (gps is null)
            return MountSyncResult.Fail("No GPS data");

        // Nothing to do when no sync flag is set, so this fails before any gate or connection
        // work.
        if (!options.Any)
            return MountSyncResult.Fail("No sync parameters selected");

        // Stays default when SyncTime is off; it is only read when time was synced.
        DateTime utcDateTime = default;
        // The monotonic tick at which the GPS time is taken, before any gate wait or connect.
        var utcTakenTicks = _monotonicClock.GetTimestamp();
        if (options.SyncTime)
        {
            if (!gps.UtcOk || !gps.UtcDateOk)
                return MountSyncResult.Fail("GPS UTC not ready");

            // A missing age becomes int.MaxValue, so unknown age counts as too old.
            if ((gps.UtcAgeSeconds ?? int.MaxValue) > MaxUtcAgeSeconds)
                return MountSyncResult.Fail($"GPS UTC too old ({gps.UtcAgeSeconds}s)");

            // A date of 0 is treated the same as no date.
            if (gps.UtcDate is null or 0)
                return MountSyncResult.Fail("GPS UTC date missing (RMC not received)");

            if (gps.UtcHms is null)
                return MountSyncResult.Fail("GPS UTC time missing");

            var datePacked = gps.UtcDate.Value;
            var timePacked = gps.UtcHms.Value;

            // UtcDate is packed as yymmdd: 250315 gives year 2025, month 3, day 15. Years are
            // assumed to be 2000-based.
            int year = 2000 + (int)(datePacked / 10000);
            // Date and time are split with divisions and remainders. UtcHms is packed as hhmmss
            // the same way: 123045 gives 12:30:45.
            int month = (int)(datePacked / 100 % 100);
            int day   = (int)(datePacked % 100);
            int hour  = (int)(timePacked / 10000);
            int min   = (int)(timePacked / 100 % 100);
            int sec   = (int)(timePacked % 100);

            // Plausibility check.
            if (year < 2020 || year > 2100 || month < 1 || month > 12 || day < 1 ||
                day > 31 || hour > 23 || min > 59 || sec > 59)
            {
                return MountSyncResult.Fail($"Invalid UTC: {year:D4}-{month:D2}-{day:D2} {hour:D2}:{min:D2}:{sec:D2}");
            }

            // The range check above still admits impossible dates such as day 31 in April. The
            // DateTime constructor rejects those, and that case is returned as a failure.
            try
            {
                utcDateTime = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                return MountSyncResult.Fail($"Invalid UTC components: {ex.Message}");
            }
        }

        // Missing coordinates default to 0.0. They are only rejected below when SyncLocation is
        // set.
        double latitude  = gps.Latitude  ?? 0.0;
        double longitude = gps.Longitude ?? 0.0;

        if (options.SyncLocation)
        {
            if (!gps.Latitude.HasValue || !gps.Longitude.HasValue)
                return MountSyncResult.Fail("GPS position missing");

            if (latitude < -90.0 || latitude > 90.0 || longitude < -180.0 || longitude > 180.0)
                return MountSyncResult.Fail($"Coordinates out of range: lat={latitude}, lon={longitude}");
        }

        // Stays null when elevation sync is off, the GPS has no elevation, or the value is outside
        // the allowed window.
        double? elevationMeters = null;
        if (options.SyncElevation && gps.Elevation.HasValue &&
            gps.Elevation.Value >= MinSiteElevationMeters && gps.Elevation.Value <= MaxSiteElevationMeters)
        {
            elevationMeters = gps.Elevation.Value;
        }
        // ──────────────────────────────────────────────────────────────────────

        IDisposable gateLease;
        try
        {
            // Unlike the probe, sync waits for the gate. Only cancellation of that wait is turned
            // into a result.
            gateLease = await _syncGate.AcquireAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return MountSyncResult.Fail("Cancelled");
        }

        // The lease is held through every mount command and released when the method returns.
        using var gate = gateLease;

        ITenMicronTransport transport;
        try
        {
            // Only protocol exceptions and cancellation are caught here; any other exception type
            // propagates to the caller.
            transport = await _connection
                .GetConnectedAsync(host, port, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TenMicronProtocolException ex)
        {
            _connection.Invalidate();
            return MountSyncResult.Fail($"Cannot connect to mount at {host}:{port}: {ex.Message}");
        }
        catch (OperationCanceledException)
        {
            return MountSyncResult.Fail("Cancelled");
        }

        _logger.LogInformation(
            "[TIME_SYNC] Sync started -> {Host}:{Port} (time={Time}, location={Loc}, elevation={Elev})",
            host, port, options.SyncTime, options.SyncLocation, options.SyncElevation);

        // ── Sync time ─────────────────────────────────────────────────────────
        bool timeSynced = false;
        // Per-step outcomes and time metrics. The metrics stay null or false unless the time-sync
        // algorithm ran.
        bool locationSynced = false;
        bool elevationSynced = false;
        string? errors = null;
        int? requestedCorrectionMs = null;
        int? appliedCorrectionMs = null;
        double? residualOffsetMs = null;
        bool verificationSucceeded = false;
        double? medianRttMs = null;
        int? validSampleCount = null;

        if (options.SyncTime)
        {
            try
            {
                // A caller-supplied reference pairs a UTC instant with the monotonic tick at which
                // it was taken; without one, the parsed GPS time is paired with the tick taken
                // when the sync began.
                var reference = options.TimeReference
                    ?? new GpsTimeReference(utcDateTime, utcTakenTicks);
                // Without a caller-supplied reference, this is the parsed GPS time paired with the
                // tick taken before the gate wait and connect.
                var referenceUtc = reference.ReferenceUtc;
                // Converts monotonic ticks since the reference into milliseconds. With a frequency
                // of 1,000,000 ticks/s and a difference of 250,000 ticks, this gives 250 ms, so
                // freshUtc is the reference time plus 250 ms.
                var elapsedMs =
                    (_monotonicClock.GetTimestamp() - reference.ReferenceMonotonicTicks) * 1000.0 /
                    _monotonicClock.Frequency;
                var freshUtc = referenceUtc.AddMilliseconds(elapsedMs);

                // The algorithm runs only if the mount accepts this UTC. A rejection records an
                // error and moves on to location.
                bool utcSet = await transport.SetUtcAsync(freshUtc, cancellationToken).ConfigureAwait(false);
                if (utcSet)
                {
                    // The algorithm gets the same reference pair that was used to compute
                    // freshUtc.
                    var algorithm = new TimeSyncAlgorithm(_monotonicClock, _logger);
                    TimeSyncResult result = await algorithm
                        .RunAsync(transport, reference, cancellationToken)
                        .ConfigureAwait(false);

                    requestedCorrectionMs = result.RequestedCorrectionMs;
                    appliedCorrectionMs = result.AppliedCorrectionMs;
                    residualOffsetMs = result.ResidualOffsetMs;
                    verificationSucceeded = result.VerificationSucceeded;
                    medianRttMs = result.MedianRttMs;
                    validSampleCount = result.ValidSampleCount;
                    // timeSynced follows the algorithm's Success, not merely whether the mount
                    // accepted the UTC.
                    timeSynced = result.Success;

                    if (!result.Success && result.ErrorMessage is not null)
                    {
                        errors = AppendError(errors, result.ErrorMessage);
                        _logger.LogWarning("TCP sync: time sync failed: {Msg}", result.ErrorMessage);
                    }
                }
                else
                {
                    errors = AppendError(errors, "Mount rejected UTC");
                    _logger.LogWarning("TCP sync: mount rejected :SUDT");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation in the time step ends the whole sync, so location and elevation are
                // not attempted. The later steps do not catch cancellation, so there it propagates
                // as an exception.
                return MountSyncResult.Fail("Cancelled");
            }
            catch (TenMicronProtocolException ex)
            {
                // A protocol error marks the connection invalid but does not stop the location and
                // elevation steps.
                _connection.Invalidate();
                errors = AppendError(errors, $"UTC sync error: {ex.Message}");
                _logger.LogWarning(ex, "TCP sync: UTC/JD transport error");
            }
        }
        // ──────────────────────────────────────────────────────────────────────

        // ── Sync location ─────────────────────────────────────────────────────
        if (options.SyncLocation)
        {
            try
            {
                // Longitude is sent even if latitude was rejected. Location counts as synced only
                // when both are accepted.
                bool latOk = await transport.SetLatitudeAsync(latitude, cancellationToken).ConfigureAwait(false);
                bool lonOk = await transport.SetLongitudeAsync(longitude, cancellationToken).ConfigureAwait(false);
                if (latOk && lonOk)
                {
                    locationSynced = true;
                    _logger.LogDebug("[LOCATION] location sent lat={Lat}, lon={Lon}", latitude, longitude);
                }
                else
                {
                    errors = AppendError(errors, "Mount rejected latitude or longitude");
                    _logger.LogWarning("TCP sync: mount rejected lat/lon (lat={LatOk}, lon={LonOk})", latOk, lonOk);
                }
            }
            catch (TenMicronProtocolException ex)
            {
                _connection.Invalidate();
                errors = AppendError(errors, $"Location sync error: {ex.Message}");
                _logger.LogWarning(ex, "TCP sync: location transport error");
            }
        }
        // ──────────────────────────────────────────────────────────────────────

        // ── Sync elevation ────────────────────────────────────────────────────
        if (options.SyncElevation && elevationMeters.HasValue)
        {
            try
            {
                bool elevOk = await transport.SetElevationAsync(elevationMeters.Value, cancellationToken).ConfigureAwait(false);
                if (elevOk)
                {
                    elevationSynced = true;
                    _logger.LogDebug("[LOCATION] elevation sent {Elev}m", elevationMeters.Value);
                }
                else
                {
                    errors = AppendError(errors, "Mount rejected elevation");
                    _logger.LogWarning("TCP sync: mount rejected elevation command");
                }
            }
            catch (TenMicronProtocolException ex)
            {
                _connection.Invalidate();
                errors = AppendError(errors, $"Elevation sync error: {ex.Message}");
                _logger.LogWarning(ex, "TCP sync: elevation transport error");
            }
        }
        // ──────────────────────────────────────────────────────────────────────

        bool requestedAny = options.SyncTime || options.SyncLocation ||
                            (options.SyncElevation && elevationMeters.HasValue);
        // Each requested step must have succeeded, and elevation counts as requested only when a
        // valid value existed. Example: time and elevation are requested with a GPS elevation of
        // 9500 m. requestedAny is true, elevation is ignored, and success rests on time alone.
        bool allSucceeded = (!options.SyncTime || timeSynced)
                         && (!options.SyncLocation || locationSynced)
                         && (!(options.SyncElevation && elevationMeters.HasValue) || elevationSynced);

        if (locationSynced)
        {
            if (elevationSynced)
                _logger.LogInformation("[LOCATION] Location and elevation synchronized");
            else
                _logger.LogInformation("[LOCATION] Location synchronized");
        }

        _logger.LogInformation("[TIME_SYNC] Sync complete -> {Host}:{Port} (success={Success}, time={Time}, location={Loc}, elevation={Elev})",
            host, port, requestedAny && allSucceeded, timeSynced, locationSynced, elevationSynced);

        // UtcSent reports the parsed GPS time rather than freshUtc. ClockCorrectionAppliedMs and
        // AppliedCorrectionMs both carry the same value.
        return new MountSyncResult
        {
            Success        = requestedAny && allSucceeded,
            TimeSynced     = timeSynced,
            LocationSynced = locationSynced,
            ElevationSynced = elevationSynced,
            UtcSent        = timeSynced ? utcDateTime : null,
            ClockCorrectionAppliedMs = appliedCorrectionMs,
            RequestedCorrectionMs = requestedCorrectionMs,
            AppliedCorrectionMs = appliedCorrectionMs,
            ResidualOffsetMs = residualOffsetMs,
            VerificationSucceeded = verificationSucceeded,
            MedianRttMs = medianRttMs,
            ValidSampleCount = validSampleCount,
            ErrorMessage   = errors,
        };
    }

    // =========================================================================

    internal static DateTime JulianDateToUtc(double jd) =>
        J2000Epoch + TimeSpan.FromDays(jd - J2000JulianDate);

    /// <summary>
    /// Splits at the last colon: "mount.local:3491" gives host "mount.local" and port 3491. If the
    /// colon is first or the text after it is not an integer, the whole id becomes the host with
    /// port 3490. "mount:0" fails the port range check.
    /// </summary>
    private static bool TryParseConnectionId(string id, out string host, out int port)
    {
        host = string.Empty;
        port = 3490; // 10Micron default
        if (string.IsNullOrWhiteSpace(id))
            return false;

        int colon = id.LastIndexOf(':');
        if (colon > 0 && int.TryParse(id[(colon + 1)..], out var p))
        {
            host = id[..colon];
            port = p;
        }
        else
        {
            host = id;
        }

        return !string.IsNullOrWhiteSpace(host) && port is > 0 and <= 65535;
    }

    /// <summary>
    /// Joins errors with "; ", e.g. "Mount rejected UTC; Mount rejected elevation". Null means no
    /// error so far.
    /// </summary>
    private static string? AppendError(string? existing, string message) =>
        existing is null ? message : $"{existing}; {message}";
}
