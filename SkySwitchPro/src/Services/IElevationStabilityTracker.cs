using System;

namespace SkySwitchPro.Services;

public interface IElevationStabilityTracker
{
    /// <summary>
    /// Adds a sample; <paramref name="timestampUtc"/> is a UTC timestamp.
    /// </summary>
    void Add(double? elevationMeters, DateTime timestampUtc);

    /// <summary>
    /// True when the recent elevation samples are stable. <paramref name="spreadMeters"/>
    /// is the current spread of the samples.
    /// </summary>
    bool IsStable(out double spreadMeters);

    /// <summary>
    /// Clears all samples, so stability must be rebuilt from scratch.
    /// </summary>
    void Reset();

    /// <summary>
    /// Requests a wider sample window.
    /// </summary>
    void RequestExtendedWindow();
}
