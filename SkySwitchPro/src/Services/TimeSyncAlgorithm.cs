/*
 * Syncs the mount clock in stages. RunAsync measures the median offset; inside the acceptance
 * threshold it stops with no change, and inside the :NUtim range it moves on. Otherwise it resets
 * the mount's UTC outright and measures again, up to MaxCoarseRetries times. It then sends the
 * rounded negative offset as a correction and measures once more to verify. MeasureAsync times
 * each Julian date query on the monotonic clock and compares the answer with the GPS reference
 * projected to the middle of the round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;

namespace SkySwitchPro.Services;

/// <summary>
/// Measures the mount clock against a GPS time reference with several :GJD1# samples and
/// corrects it with :NUtim, following <see cref="TimeSyncSettings"/>.
/// </summary>
public sealed class TimeSyncAlgorithm
{
    /// <summary>
    /// On a fast link the round trips differ by scheduling noise alone, which is small against
    /// the acceptance threshold; so the relative RTT rule measures from at least this much.
    /// </summary>
    private const double MinimumTypicalRttMs = 10.0;

    private readonly IMonotonicClock _clock;
    private readonly ILogger _logger;

    public TimeSyncAlgorithm(IMonotonicClock clock, ILogger logger)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<TimeSyncResult> RunAsync(ITenMicronTransport transport, GpsTimeReference reference, CancellationToken ct = default)
    {
        Measurement measurement;
        // coarse counts completed UTC resets, so the loop measures at most MaxCoarseRetries + 1
        // times before it fails.
        for (int coarse = 0; ; coarse++)
        {
            var measured = await MeasureAsync(transport, reference, TimeSyncSettings.SampleCount, TimeSyncSettings.MinValidSamples, ct).ConfigureAwait(false);
            if (measured.Error is not null)
                return TimeSyncResult.Fail(measured.Error, measured.MedianRttMs, measured.ValidSamples);
            measurement = measured;

            var offset = measurement.MedianOffsetMs;
            _logger.LogInformation("[TIME_SYNC] mount offset {Offset:F1} ms (median RTT {Rtt:F1} ms, {Valid} samples)",
                offset, measurement.MedianRttMs, measurement.ValidSamples);

            // Already inside the threshold, so the method reports success with zero correction and
            // the measured offset as the residual.
            if (Math.Abs(offset) <= TimeSyncSettings.AcceptanceThresholdMs)
            {
                return new TimeSyncResult
                {
                    Success = true,
                    VerificationSucceeded = true,
                    RequestedCorrectionMs = 0,
                    AppliedCorrectionMs = 0,
                    ResidualOffsetMs = offset,
                    MedianRttMs = measurement.MedianRttMs,
                    ValidSampleCount = measurement.ValidSamples
                };
            }

            if (Math.Abs(offset) <= TimeSyncSettings.NUtimRangeMs)
                break;

            if (coarse >= TimeSyncSettings.MaxCoarseRetries)
                return TimeSyncResult.Fail($"Mount clock offset {offset:F0} ms stays beyond the correction range",
                    measurement.MedianRttMs, measurement.ValidSamples);

            // Too far off for :NUtim: set the whole time again from the reference and measure anew.
            if (!await transport.SetUtcAsync(ReferenceUtcAt(reference, _clock.GetTimestamp()), ct).ConfigureAwait(false))
                return TimeSyncResult.Fail("Mount rejected UTC", measurement.MedianRttMs, measurement.ValidSamples);
        }

        // The offset is mount minus reference, so the correction has the opposite sign; for
        // example, a mount 237.6 ms ahead gives -238.
        var correction = (int)Math.Round(-measurement.MedianOffsetMs);
        if (!await transport.ApplyClockCorrectionAsync(correction, ct).ConfigureAwait(false))
            return TimeSyncResult.Fail("Mount rejected clock correction", measurement.MedianRttMs, measurement.ValidSamples);

        // Verification accepts a single usable sample.
        var verification = await MeasureAsync(transport, reference, TimeSyncSettings.VerificationSampleCount, 1, ct).ConfigureAwait(false);
        var verified = verification.Error is null
                       && Math.Abs(verification.MedianOffsetMs) <= TimeSyncSettings.AcceptanceThresholdMs;

        // The RTT and sample count come from the last measurement before the correction, not from
        // verification. ResidualOffsetMs is null when verification itself failed.
        return new TimeSyncResult
        {
            Success = verified,
            VerificationSucceeded = verified,
            RequestedCorrectionMs = correction,
            AppliedCorrectionMs = correction,
            ResidualOffsetMs = verification.Error is null ? verification.MedianOffsetMs : null,
            MedianRttMs = measurement.MedianRttMs,
            ValidSampleCount = measurement.ValidSamples,
            ErrorMessage = verified ? null : verification.Error ?? $"Residual offset {verification.MedianOffsetMs:F0} ms after correction"
        };
    }

    private async Task<Measurement> MeasureAsync(ITenMicronTransport transport, GpsTimeReference reference, int count, int minValid, CancellationToken ct)
    {
        var samples = new List<(double OffsetMs, double RttMs)>(count);
        for (int i = 0; i < count; i++)
        {
            var t0 = _clock.GetTimestamp();
            var jd = await transport.GetJulianDateAsync(ct).ConfigureAwait(false);
            var t1 = _clock.GetTimestamp();

            // Ticks to milliseconds: 300000 ticks at a Frequency of 10000000 is 30 ms.
            var rttMs = (t1 - t0) * 1000.0 / _clock.Frequency;
            var mountUtc = TcpMountSyncService.JulianDateToUtc(jd);
            // The mount answered somewhere in the round trip; its midpoint is the best guess.
            var referenceAtMidpoint = ReferenceUtcAt(reference, t0 + (t1 - t0) / 2);
            // A positive offset means the mount reads later than the reference.
            samples.Add(((mountUtc - referenceAtMidpoint).TotalMilliseconds, rttMs));
        }

        // The median RTT is taken over all samples, outliers included, and sets the scale for the
        // relative filter.
        var medianRtt = Median(samples.Select(s => s.RttMs));
        // A sample is kept only if it is under both the absolute limit and the factor times the
        // median RTT, with the median raised to at least 10 ms. For example, a 4 ms median is
        // judged as 10 ms.
        var valid = samples
            .Where(s => s.RttMs <= TimeSyncSettings.MaxAcceptableRttMs
                        && s.RttMs <= TimeSyncSettings.RelativeRttThresholdFactor * Math.Max(medianRtt, MinimumTypicalRttMs))
            .ToList();

        // Callers check Error first and read no offset from a failed measurement.
        if (valid.Count < minValid)
            return new Measurement(0, medianRtt, valid.Count,
                $"Only {valid.Count} of {count} time samples were usable (need {minValid})");

        return new Measurement(Median(valid.Select(s => s.OffsetMs)), medianRtt, valid.Count, null);
    }

    /// <summary>
    /// Projects the GPS reference forward by the monotonic time elapsed since it was taken; ticks
    /// from before the reference give an earlier time.
    /// </summary>
    private DateTime ReferenceUtcAt(GpsTimeReference reference, long ticks) =>
        reference.ReferenceUtc.AddMilliseconds((ticks - reference.ReferenceMonotonicTicks) * 1000.0 / _clock.Frequency);

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        // An empty set gives 0.
        if (sorted.Length == 0)
            return 0;
        var mid = sorted.Length / 2;
        // An even count averages the two middle values: 1, 3, 5, 9 gives 4.
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    private sealed record Measurement(double MedianOffsetMs, double MedianRttMs, int ValidSamples, string? Error);
}
