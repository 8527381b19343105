namespace SkySwitchPro.Services;

/// <summary>
/// Monotonic clock abstraction.
/// </summary>
public interface IMonotonicClock
{
    /// <summary>
    /// Returns the current monotonic timestamp counted in ticks of
    /// <see cref="Frequency"/>.
    /// </summary>
    long GetTimestamp();

    /// <summary>Tick frequency in ticks per second.</summary>
    long Frequency { get; }
}
