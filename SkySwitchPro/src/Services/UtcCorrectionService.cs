/*
 * Turns one status into the offset between GPS time and the local clock. At the first missing or
 * malformed field it returns an Invalid result with a reason instead of throwing.
 */
using System;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

/// <summary>
/// GPS UTC when a status arrived = date + HMS + UtcAgeMilliseconds + half the round trip; the
/// result is its offset from the local clock at that moment.
/// </summary>
public sealed class UtcCorrectionService : IUtcCorrectionService
{
    public UtcCorrectionResult Compute(FullDeviceStatus status)
    {
        if (status.Gps is not { } gps)
            return UtcCorrectionResult.Invalid("No GPS data");
        if (!gps.UtcOk || gps.UtcHms is not { } hms || gps.UtcDate is not { } date || date == 0 || gps.UtcAgeMilliseconds is not { } ageMs)
            return UtcCorrectionResult.Invalid("GPS UTC not available");
        if (status.ReceivedAtUtc is not { } receivedAtUtc || status.RoundTripMs is not { } roundTripMs)
            return UtcCorrectionResult.Invalid("Status timing missing");

        DateTime gpsSecond;
        try
        {
            // The date is packed as YYMMDD with years counted from 2000, and the time as HHMMSS;
            // for example, hms 123456 is 12:34:56. A field out of range, such as month 13, throws
            // and becomes Invalid below.
            gpsSecond = new DateTime(2000 + (int)(date / 10000), (int)(date / 100 % 100), (int)(date % 100),
                (int)(hms / 10000), (int)(hms / 100 % 100), (int)(hms % 100), DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return UtcCorrectionResult.Invalid($"Invalid GPS UTC {date:D6} {hms:D6}");
        }

        // For example, an age of 250 ms and a round trip of 40 ms move the GPS second forward by
        // 270 ms.
        var gpsUtcAtReceipt = gpsSecond.AddMilliseconds(ageMs + roundTripMs / 2.0);
        // A positive OffsetMs means the local clock is behind GPS time.
        return new UtcCorrectionResult
        {
            IsValid = true,
            GpsUtcAtReceipt = gpsUtcAtReceipt,
            OffsetMs = (gpsUtcAtReceipt - receivedAtUtc).TotalMilliseconds
        };
    }
}
