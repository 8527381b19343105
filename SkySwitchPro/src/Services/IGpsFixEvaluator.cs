using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

/// <summary>
/// Classifies a <see cref="GpsData"/> snapshot into a <see cref="GpsFixEvaluationResult"/>.
/// </summary>
public interface IGpsFixEvaluator
{
    /// <summary>
    /// Pure classification of one snapshot; results are not tracked across calls.
    /// </summary>
    GpsFixEvaluationResult Evaluate(GpsData gps);
}
