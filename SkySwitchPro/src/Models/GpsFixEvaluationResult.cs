/*
 * Pairs a fix quality with the reason text shown while waiting.
 */
namespace SkySwitchPro.Models;

public sealed record GpsFixEvaluationResult(GpsFixQuality Quality, string Reason);
