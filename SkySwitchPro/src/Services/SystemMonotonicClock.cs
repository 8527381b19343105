using System.Diagnostics;

namespace SkySwitchPro.Services;

/// <summary>
/// <see cref="IMonotonicClock"/> on <see cref="Stopwatch"/>.
/// </summary>
public sealed class SystemMonotonicClock : IMonotonicClock
{
    public long GetTimestamp() => Stopwatch.GetTimestamp();
    public long Frequency => Stopwatch.Frequency;
}
