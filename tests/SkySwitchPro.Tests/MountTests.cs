/*
 * Exercises the mount side of the app against a real TCP mount process on loopback and against
 * scripted fakes. The sync tests resolve IMountSyncService from a fresh TestHost provider and read
 * the result back from the mount, either through its own TenMicronTcpClient or through
 * MountStandIn.ClockOffsetMsAsync. The client test uses a bare TcpListener and a paused mount
 * process to check how TenMicronTcpClient behaves when a reply is missing or late. The DMS test
 * checks formatting and parsing on their own. The algorithm test feeds TimeSyncAlgorithm a
 * stepping clock and a transport with no network, so each round trip is set by the script.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using SkySwitchPro.Models;
using SkySwitchPro.MountProtocol;
using SkySwitchPro.Services;
using Xunit;

namespace SkySwitchPro.Tests;

public class MountTests
{
    /// <summary>
    /// The mount process lives only inside the using block. The second probe targets port 1 on
    /// loopback and must return false rather than throw.
    /// </summary>
    [Fact]
    public async Task ProbeAnswersWhetherAMountListens()
    {
        await using var provider = TestHost.Build();
        var sync = provider.Get<IMountSyncService>();
        using (var mount = new MountStandIn())
            Assert.True(await sync.ProbeAsync(mount.ConnectionId));

        Assert.False(await sync.ProbeAsync("127.0.0.1:1"));
    }

    [Fact]
    public async Task SyncSetsTheMountClockAndSiteFromTheGps()
    {
        using var mount = new MountStandIn();
        await using var provider = TestHost.Build();
        var now = DateTime.UtcNow;
        // The GPS time keeps whole seconds only, as HHmmss and yyMMdd integers. For example,
        // 21:05:09 becomes 210509. The Ok flags and an age of 0 mark the fix as fresh.
        var gps = new GpsData
        {
            UtcOk = true, UtcDateOk = true, UtcAgeSeconds = 0,
            UtcHms = uint.Parse(now.ToString("HHmmss")), UtcDate = uint.Parse(now.ToString("yyMMdd")),
            Latitude = 48.137154, Longitude = 11.576124, Elevation = 519.6
        };
        // The reference pairs a UTC instant with the Stopwatch timestamp read at nearly the same
        // moment.
        var options = new MountSyncOptions
        {
            SyncTime = true, SyncLocation = true, SyncElevation = true,
            TimeReference = new GpsTimeReference(DateTime.UtcNow, Stopwatch.GetTimestamp())
        };

        var result = await provider.Get<IMountSyncService>().SyncAsync(mount.ConnectionId, gps, options);

        Assert.True(result.Success, result.ErrorMessage);
        // The offset comes from the fastest of five Julian-date reads, which keeps network delay
        // out of the threshold check.
        Assert.InRange(await mount.ClockOffsetMsAsync(), -TimeSyncSettings.AcceptanceThresholdMs, TimeSyncSettings.AcceptanceThresholdMs);
        await using var client = await mount.ConnectAsync();
        // The DMS text keeps whole arc seconds (1/3600 ≈ 0.00028°), so latitude and longitude are
        // compared to three decimals and elevation to one.
        Assert.Equal(48.137154, await client.GetLatitudeAsync(), 3);
        Assert.Equal(11.576124, await client.GetLongitudeAsync(), 3);
        Assert.Equal(519.6, await client.GetElevationAsync(), 1);

        // With no time reference the GPS time counts from when the sync was asked for, so the
        // wait for another sync's gate is not lost; the GPS time drops the milliseconds.
        now = DateTime.UtcNow;
        gps.UtcHms = uint.Parse(now.ToString("HHmmss"));
        gps.UtcDate = uint.Parse(now.ToString("yyMMdd"));
        Task<MountSyncResult> waiting;
        // While this test holds the gate, the second sync has to wait. The 1.5 s delay is that
        // wait, and the gate is released when the using block ends.
        using (await provider.Get<IMountSyncGate>().AcquireAsync())
        {
            waiting = provider.Get<IMountSyncService>().SyncAsync(mount.ConnectionId, gps, new MountSyncOptions { SyncTime = true });
            await Task.Delay(1500);
        }
        var waited = await waiting;
        Assert.True(waited.Success, waited.ErrorMessage);
        // The GPS time was truncated to the second, so the mount is set about now.Millisecond
        // behind. For example, at :09.700 the GPS says :09, the offset is about −700, and adding
        // 700 brings it back near 0. If the 1.5 s wait were counted against the GPS time, the
        // offset would be about 1500 ms off.
        Assert.InRange(await mount.ClockOffsetMsAsync() + now.Millisecond, -TimeSyncSettings.AcceptanceThresholdMs, TimeSyncSettings.AcceptanceThresholdMs);
    }

    [Fact]
    public async Task ClientDropsTheConnectionWhenACommandEndsWithoutItsReply()
    {
        // The mount closes the socket after reading the command.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using (var client = new TenMicronTcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
        {
            await client.ConnectAsync();
            using (var closing = await listener.AcceptTcpClientAsync())
            {
                var sending = client.GetFirmwareVersionAsync();
                // Reading the five command bytes first makes the shutdown land after the command
                // was sent and before any reply.
                await closing.GetStream().ReadExactlyAsync(new byte[":GVN#".Length]);
                closing.Client.Shutdown(SocketShutdown.Both);
                await Assert.ThrowsAsync<TenMicronProtocolException>(() => sending);
            }
            // A failed exchange must also leave the client disconnected, not merely throw.
            Assert.False(client.IsConnected);
        }
        listener.Stop();

        using var mount = new MountStandIn();
        // The caller cancels after its command was sent; the reply that comes later is not
        // read as the answer to the next command.
        await using (var client = await mount.ConnectAsync())
        {
            // Pause waits until the process is really stopped, so the 300 ms cancel is sure to
            // fire before any reply arrives.
            mount.Pause();
            using (var cancel = new CancellationTokenSource(300))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetJulianDateAsync(cancel.Token));
            mount.Resume();
            // The client reconnects before the next command.
            await client.ConnectAsync();
            // A fresh mount reports latitude 0. A late Julian-date reply would be a number in the
            // millions, so 0 shows that the stale reply was not taken as this answer.
            Assert.Equal(0, await client.GetLatitudeAsync());
        }

        // A caller waiting in line while the first one times out gets a clear error.
        await using (var client = new TenMicronTcpClient("127.0.0.1", mount.Port, TimeSpan.FromSeconds(1)))
        {
            await client.ConnectAsync();
            mount.Pause();
            var first = client.GetFirmwareVersionAsync();
            var second = client.GetFirmwareVersionAsync();
            await Assert.ThrowsAsync<TenMicronProtocolException>(() => first);
            await Assert.ThrowsAsync<TenMicronProtocolException>(() => second);
            mount.Resume();
        }
    }

    [Fact]
    public void DmsFormatIsSignedCarriesSecondsAndRejectsMalformedText()
    {
        // 0.137154° is 8.229 minutes, or 8′ 13.75″, which rounds to 14″. Latitude keeps its sign
        // and two degree digits even at zero, and longitude uses three degree digits.
        Assert.Equal("+48*08:14", TenMicronDmsFormat.FormatLatitude(48.137154));
        // 0.583332° is 34.9999′, whose seconds round to 60. That carries into the minutes and
        // gives 35:00.
        Assert.Equal("-011*35:00", TenMicronDmsFormat.FormatLongitude(-11.583332));
        Assert.Equal("+00*00:00", TenMicronDmsFormat.FormatLatitude(0));

        // The sign applies to the whole value: −(48 + 30/60) = −48.5. Seconds are optional and may
        // carry a fraction, as in 48 + 8/60 + 15/3600 = 48.1375.
        Assert.Equal(-48.5, TenMicronDmsFormat.ParseDm("-48*30")!.Value, 6);
        Assert.Equal(48.137222, TenMicronDmsFormat.ParseDm("+48*08:14")!.Value, 6);
        Assert.Equal(48.1375, TenMicronDmsFormat.ParseDm("+48*08:15.0")!.Value, 6);
        // A colon in place of '*', minutes of 60 or more, and non-numeric text all yield null
        // rather than a value.
        Assert.Null(TenMicronDmsFormat.ParseDm("+48:08:14"));
        Assert.Null(TenMicronDmsFormat.ParseDm("+48*61"));
        Assert.Null(TenMicronDmsFormat.ParseDm("abc"));
    }

    [Fact]
    public async Task TimeSyncFailsWhenTooFewSamplesHaveAShortRoundTrip()
    {
        // Four of the seven samples take 600 ms on the monotonic clock, over MaxAcceptableRttMs.
        var clock = new SteppingClock(i => i % 4 == 1 ? 600 : 10);
        var transport = new ClockTransport();
        var algorithm = new TimeSyncAlgorithm(clock, NullLogger.Instance);

        // This call takes reading 0 (a 10 ms step), so the algorithm's own readings start at index
        // 1, and indices 1, 5, 9 and 13 are the slow ones.
        var result = await algorithm.RunAsync(transport, new GpsTimeReference(DateTime.UtcNow, clock.GetTimestamp()));

        Assert.False(result.Success);
        Assert.True(result.ValidSampleCount < TimeSyncSettings.MinValidSamples);
        // A failed run must not send any clock correction to the mount.
        Assert.Equal(0, transport.Corrections);
    }

    /// <summary>A clock whose i-th reading is the sum of the steps before it, in milliseconds.</summary>
    private sealed class SteppingClock(Func<int, long> stepMs) : IMonotonicClock
    {
        /// <summary>
        /// _readings indexes the steps, and _now is their running sum. With the test's steps, the
        /// first three readings return 10, 610 and 620.
        /// </summary>
        private int _readings;
        private long _now;
        /// <summary>
        /// A frequency of 1000 makes one tick equal one millisecond.
        /// </summary>
        public long Frequency => 1000;
        public long GetTimestamp() => _now += stepMs(_readings++);
    }

    /// <summary>A mount whose clock is this machine's clock.</summary>
    private sealed class ClockTransport : ITenMicronTransport
    {
        /// <summary>
        /// Counts the ApplyClockCorrectionAsync calls. The increment makes each call return true.
        /// </summary>
        public int Corrections { get; private set; }
        public bool IsConnected => true;
        public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<string> GetFirmwareVersionAsync(CancellationToken ct = default) => Task.FromResult("1");
        /// <summary>
        /// Days since the J2000 epoch plus its Julian day number 2451545.0. The mount's clock
        /// therefore matches this machine's, with zero offset.
        /// </summary>
        public Task<double> GetJulianDateAsync(CancellationToken ct = default) =>
            Task.FromResult((DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays + 2451545.0);
        public Task<bool> SetUtcAsync(DateTime utc, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> ApplyClockCorrectionAsync(int milliseconds, CancellationToken ct = default) => Task.FromResult(++Corrections > 0);
        public Task<bool> SetLatitudeAsync(double latitude, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> SetLongitudeAsync(double longitudeGps, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> SetElevationAsync(double elevation, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> SetTemperatureAsync(double temperature, CancellationToken ct = default) => Task.FromResult(true);
        public Task<bool> SetPressureAsync(double pressure, CancellationToken ct = default) => Task.FromResult(true);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
