using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

/// <summary>
/// Good: a 3D fix with enough satellites and a low HDOP. Bad: no communication, no valid fix or
/// no position. Anything between is Weak.
/// </summary>
public sealed class GpsFixEvaluator : IGpsFixEvaluator
{
    public const int MinSatellites = 6;
    public const double MaxHdop = 2.0;

    public GpsFixEvaluationResult Evaluate(GpsData gps)
    {
        if (!gps.GpsOk)
            return new(GpsFixQuality.Bad, "No GPS communication");
        if (!gps.GpsValid)
            return new(GpsFixQuality.Bad, "No valid fix");
        if (gps.Latitude is null || gps.Longitude is null)
            return new(GpsFixQuality.Bad, "No position");
        if (!gps.Fix3D)
            return new(GpsFixQuality.Weak, "No 3D fix");
        if ((gps.Satellites ?? 0) < MinSatellites)
            return new(GpsFixQuality.Weak, $"Only {gps.Satellites ?? 0} satellites (need {MinSatellites})");
        if (gps.Hdop is not { } hdop || hdop > MaxHdop)
            return new(GpsFixQuality.Weak, $"HDOP {gps.HdopText} above {MaxHdop:F1}");
        return new(GpsFixQuality.Good, "3D fix");
    }
}
