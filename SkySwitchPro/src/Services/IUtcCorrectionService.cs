/*
 * Declares computing a UTC correction result from a full device status.
 */
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

public interface IUtcCorrectionService
{
    UtcCorrectionResult Compute(FullDeviceStatus status);
}
