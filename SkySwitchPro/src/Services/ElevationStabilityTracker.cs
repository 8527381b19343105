using System;
using System.Collections.Generic;
using System.Linq;

namespace SkySwitchPro.Services;

/// <summary>
/// Keeps the GPS elevations of a time window; they are stable when enough of them span the
/// window and lie close together.
/// </summary>
public sealed class ElevationStabilityTracker : IElevationStabilityTracker
{
    public static readonly TimeSpan NormalWindow = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ExtendedWindow = TimeSpan.FromSeconds(30);
    public const int MinSamples = 5;
    public const double MaxSpreadMeters = 3.0;
    /// <summary>Samples arrive at the polling pace, so the oldest may sit this much inside the window.</summary>
    private const double RequiredWindowCoverage = 0.8;

    private readonly object _sync = new();
    private readonly List<(DateTime TimestampUtc, double Elevation)> _samples = new();
    private TimeSpan _window = NormalWindow;

    public void Add(double? elevationMeters, DateTime timestampUtc)
    {
        if (elevationMeters is not { } elevation)
            return;
        lock (_sync)
        {
            _samples.Add((timestampUtc, elevation));
            _samples.RemoveAll(s => s.TimestampUtc < timestampUtc - _window);
        }
    }

    public bool IsStable(out double spreadMeters)
    {
        lock (_sync)
        {
            if (_samples.Count == 0)
            {
                spreadMeters = 0;
                return false;
            }

            spreadMeters = _samples.Max(s => s.Elevation) - _samples.Min(s => s.Elevation);
            var span = _samples[^1].TimestampUtc - _samples[0].TimestampUtc;
            return _samples.Count >= MinSamples
                   && span >= _window * RequiredWindowCoverage
                   && spreadMeters <= MaxSpreadMeters;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _samples.Clear();
            _window = NormalWindow;
        }
    }

    public void RequestExtendedWindow()
    {
        lock (_sync)
            _window = ExtendedWindow;
    }
}
