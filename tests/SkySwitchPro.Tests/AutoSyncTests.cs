/*
 * Tests auto-sync end to end and then its parts one by one: the fix evaluator, elevation
 * stability, the barometric check, UTC correction, the syncing state, the pulse cooldown and dark
 * mode. The end-to-end test wires the polling service's StatusUpdated event to the coordinator by
 * hand. It then checks the mount's clock, position and elevation and the saved settings.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SkySwitchPro.Models;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using Xunit;

namespace SkySwitchPro.Tests;

public class AutoSyncTests
{
    [Fact]
    public async Task CoordinatorSyncsTheMountOnceTheDevicesFixHolds()
    {
        using var device = new DeviceStandIn();
        using var mount = new MountStandIn();
        await using var provider = TestHost.Build(s =>
        {
            s.Device.PollingIntervalMs = 250;
            s.AutoSync.Enabled = true;
            s.MountConnection.TcpHost = "127.0.0.1";
            s.MountConnection.TcpPort = mount.Port;
        });
        await provider.Get<IDeviceService>().ConnectAsync(device.PortPath);
        var coordinator = provider.Get<IAutoSyncCoordinator>();
        var evaluator = provider.Get<IGpsFixEvaluator>();
        var kinds = new List<MountSyncStatusKind>();
        coordinator.StateChanged += (_, d) => { lock (kinds) kinds.Add(d.Kind); };
        var polling = provider.Get<IStatusPollingService>();
        // Each polled status is evaluated and handed to the coordinator along with the mount's
        // power state and the weather; the null-forgiving reads assume the device fills every
        // section.
        polling.StatusUpdated += (_, s) => coordinator.OnGpsEvaluation(evaluator.Evaluate(s.Gps!), s.Gps!, s.Mount!.PowerState, s.Weather!);
        polling.Start();

        // Waits until the coordinator settles in either outcome, with a longer limit than the
        // default, because the fix must first pass validation and the sync must finish.
        await TestHost.WaitUntilAsync(() => coordinator.Current.Kind is MountSyncStatusKind.Synchronized or MountSyncStatusKind.Failed, 40);
        polling.Stop();

        Assert.True(coordinator.Current.Kind == MountSyncStatusKind.Synchronized, coordinator.Current.Text);
        Assert.Contains(MountSyncStatusKind.FixValidating, kinds);
        Assert.InRange(await mount.ClockOffsetMsAsync(), -TimeSyncSettings.AcceptanceThresholdMs, TimeSyncSettings.AcceptanceThresholdMs);
        await using var client = await mount.ConnectAsync();
        // Position is compared to three decimals and elevation to one, against the values the
        // device reports.
        Assert.Equal(48.137154, await client.GetLatitudeAsync(), 3);
        Assert.Equal(11.576124, await client.GetLongitudeAsync(), 3);
        Assert.Equal(519.6, await client.GetElevationAsync(), 1);
        // A fresh settings service reads the file, which proves the sync time was saved to disk
        // and not only kept in memory.
        Assert.NotNull((await new JsonSettingsService(NullLogger<JsonSettingsService>.Instance).LoadAsync()).AutoSync.LastTimeSyncUtc);

        coordinator.OnDisconnected();
        Assert.Equal(MountSyncStatusKind.NotSynchronized, coordinator.Current.Kind);
        Assert.False(provider.Get<IAutoSyncStateService>().IsSynced);
    }

    [Fact]
    public async Task AWeakFixOrAnUnpoweredMountDoesNotStartASync()
    {
        await using var provider = TestHost.Build(s =>
        {
            s.AutoSync.Enabled = true;
            s.MountConnection.TcpHost = "127.0.0.1";
        });
        var coordinator = provider.Get<IAutoSyncCoordinator>();
        var state = provider.Get<IAutoSyncStateService>();
        var gps = GoodGps();

        // A weak fix leaves the coordinator at ReadyToSync instead of starting validation.
        coordinator.OnGpsEvaluation(new GpsFixEvaluationResult(GpsFixQuality.Weak, "HDOP"), gps, MountPowerState.On, new WeatherData());
        Assert.Equal(MountSyncStatusKind.ReadyToSync, coordinator.Current.Kind);
        // A good fix with the mount off falls back to NotSynchronized, with no good-fix timer and
        // no sync started.
        coordinator.OnGpsEvaluation(new GpsFixEvaluationResult(GpsFixQuality.Good, "3D fix"), gps, MountPowerState.Off, new WeatherData());
        Assert.Equal(MountSyncStatusKind.NotSynchronized, coordinator.Current.Kind);
        Assert.Null(state.GoodFixStartedAtUtc);
        Assert.False(state.IsSyncing);
    }

    [Fact]
    public void FixQualityNeedsA3DFixEnoughSatellitesAndALowHdop()
    {
        var evaluator = new GpsFixEvaluator();
        // GoodGps sits exactly on MinSatellites and MaxHdop, so a Good result here shows both
        // limits are inclusive.
        Assert.Equal(GpsFixQuality.Good, evaluator.Evaluate(GoodGps()).Quality);

        var fewSatellites = GoodGps(); fewSatellites.Satellites = GpsFixEvaluator.MinSatellites - 1;
        var highHdop = GoodGps(); highHdop.Hdop = GpsFixEvaluator.MaxHdop + 0.1;
        var flat = GoodGps(); flat.Fix3D = false;
        var noFix = GoodGps(); noFix.GpsValid = false;
        var noPosition = GoodGps(); noPosition.Longitude = null;
        // One satellite too few, HDOP 0.1 over the limit, or no 3D fix gives Weak; no valid fix,
        // no longitude or an empty GpsData gives Bad.
        Assert.All(new[] { fewSatellites, highHdop, flat }, g => Assert.Equal(GpsFixQuality.Weak, evaluator.Evaluate(g).Quality));
        Assert.All(new[] { noFix, noPosition, new GpsData() }, g => Assert.Equal(GpsFixQuality.Bad, evaluator.Evaluate(g).Quality));
    }

    [Fact]
    public void ElevationIsStableOnlyWhenCloseSamplesSpanTheWindow()
    {
        var tracker = new ElevationStabilityTracker();
        var start = new DateTime(2026, 12, 14, 20, 0, 0, DateTimeKind.Utc);
        for (int i = 0; i <= 10; i++)
        {
            // Heights alternate between 500 and 501 m once a second over 10 s, with a null between
            // each pair; the nulls do not disturb the result, so the spread is 1.
            tracker.Add(500 + i % 2, start.AddSeconds(i));
            tracker.Add(null, start.AddSeconds(i + 0.5));
        }
        Assert.True(tracker.IsStable(out var spread));
        Assert.Equal(1, spread);

        tracker.RequestExtendedWindow();
        Assert.False(tracker.IsStable(out _));

        tracker.Reset();
        // After Reset only the new samples count: 500 to 510 m over 10 s gives a spread of 10,
        // which is too wide to be stable.
        for (int i = 0; i <= 10; i++)
            tracker.Add(500 + i, start.AddSeconds(i));
        Assert.False(tracker.IsStable(out spread));
        Assert.Equal(10, spread);
    }

    [Fact]
    public void BarometerChecksTheGpsElevationWhenThereIsPressure()
    {
        var advisor = new BarometricElevationAdvisor();

        Assert.Same(BaroCheckResult.Bypassed, advisor.Check(519.6, null, 11.5));
        var near = advisor.Check(519.6, 954.2, 11.5);
        Assert.True(near.IsPlausible);
        // At 954.2 hPa and 11.5 °C the pressure height lands between 480 and 530 m, so 519.6 m
        // agrees; 1500 m fails even with no temperature given.
        Assert.InRange(near.EstimatedAltitudeMeters!.Value, 480, 530);
        Assert.False(advisor.Check(1500, 954.2, null).IsPlausible);
    }

    [Fact]
    public void UtcCorrectionAddsTheUtcAgeAndHalfTheRoundTrip()
    {
        var service = new UtcCorrectionService();
        var received = new DateTime(2026, 12, 14, 20, 30, 15, 500, DateTimeKind.Utc);
        var status = new FullDeviceStatus
        {
            Gps = new GpsData { UtcOk = true, UtcHms = 203015, UtcDate = 261214, UtcAgeMilliseconds = 240 },
            ReceivedAtUtc = received,
            RoundTripMs = 20
        };

        // The packed second 20:30:15 plus the 240 ms UTC age plus half the 20 ms round trip gives
        // 20:30:15.250. That is 250 ms before the local receive time of 20:30:15.500, hence an
        // offset of -250.
        var result = service.Compute(status);
        Assert.True(result.IsValid);
        Assert.Equal(received.AddMilliseconds(-250), result.GpsUtcAtReceipt);
        Assert.Equal(-250, result.OffsetMs!.Value, 3);

        // Without a round-trip time, or with UtcOk false, no valid result comes back.
        status.RoundTripMs = null;
        Assert.False(service.Compute(status).IsValid);
        Assert.False(service.Compute(new FullDeviceStatus { Gps = new GpsData { UtcOk = false } }).IsValid);
    }

    [Fact]
    public void OnlyOneSyncCanBeginAtATime()
    {
        var state = new AutoSyncStateService();
        Assert.True(state.TryBeginSyncing());
        Assert.False(state.TryBeginSyncing());
        state.MarkSynced();
        Assert.True(state.IsSynced);
        Assert.True(state.TryBeginSyncing());
    }

    [Fact]
    public async Task PulseCooldownCountsDownAndStops()
    {
        await using var provider = TestHost.Build(s => s.Device.PulseCooldownSeconds = 2);
        var cooldown = provider.Get<IPulseCooldownService>();
        var steps = new List<int>();
        // Records Remaining at each Changed event; a 2 s cooldown reports 2, then 1, then 0.
        cooldown.Changed += (_, _) => { lock (steps) steps.Add(cooldown.Remaining); };

        cooldown.Start();
        await TestHost.WaitUntilAsync(() => !cooldown.IsCoolingDown, 5);
        Assert.Equal([2, 1, 0], steps);

        cooldown.Start();
        cooldown.Stop();
        Assert.Equal(0, cooldown.Remaining);
    }

    [Fact]
    public async Task DarkModeAnswersFalseWhenTheDeviceFails()
    {
        await using var provider = TestHost.Build();
        // No device is connected here, so applying dark mode fails and the controller answers
        // false instead of throwing.
        Assert.False(await provider.Get<IDarkModeController>().ApplyAsync(true));
    }

    private static GpsData GoodGps() => new()
    {
        GpsOk = true, GpsValid = true, Fix3D = true, Satellites = GpsFixEvaluator.MinSatellites,
        Hdop = GpsFixEvaluator.MaxHdop, Latitude = 48.1, Longitude = 11.5, Elevation = 519.6
    };
}
