/*
 * Tests the device service against a connected device, the command queue's priority and abort
 * rules, the firmware line parser and the JSON settings store. The queue test uses GatedChannel,
 * whose sends stay blocked until the test releases them. This lets the test observe the order in
 * which waiting commands reach the channel.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Protocol;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using Xunit;

namespace SkySwitchPro.Tests;

public class DeviceTests
{
    [Fact]
    public async Task AutoDetectConnectsToTheDeviceOnItsPortOnly()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build();
        var autoDetect = provider.Get<IDeviceAutoDetectService>();

        // A path with a suffix that matches no port must fail; the real path must be found,
        // reported back and left connected.
        var missing = await autoDetect.TryVerifyOrDetectAsync(device.PortPath + "-none");
        var found = await autoDetect.TryVerifyOrDetectAsync(device.PortPath);

        Assert.False(missing.Success);
        Assert.True(found.Success);
        Assert.Equal(device.PortPath, found.PortName);
        Assert.True(provider.Get<IDeviceEvents>().IsConnected);
    }

    [Fact]
    public async Task FullStatusComesFromTheDeviceWithItsTiming()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build();
        var service = provider.Get<IDeviceService>();
        await service.ConnectAsync(device.PortPath);

        // One status carries every section plus its send time, receive time and round trip, which
        // are the timings UTC correction works from.
        var status = await service.GetFullStatusAsync();

        Assert.Equal(48.137154, status.Gps!.Latitude);
        Assert.Equal(9, status.Gps.Satellites);
        Assert.Equal(UtcSource.RMC, status.Gps.UtcSource);
        Assert.Equal(954.2, status.Weather!.Pressure);
        Assert.Equal(MountPowerState.On, status.Mount!.PowerState);
        Assert.Equal(12.2, status.System!.SupplyVoltage);
        Assert.True(status.ReceivedAtUtc >= status.SentAtUtc);
        Assert.True(status.RoundTripMs > 0);
    }

    [Fact]
    public async Task DeviceIdentifiesItselfSwitchesPowerAndReportsErrors()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build();
        var service = provider.Get<IDeviceService>();
        string? identified = null;
        // The hardware model event must have fired by the time the info has been read.
        service.HardwareModelIdentified += (_, model) => identified = model;
        await service.ConnectAsync(device.PortPath);

        var info = await service.GetDeviceInfoAsync();
        Assert.Equal(("SKYSWITCH", "1", "0.1.0"), (info.Model, info.ProtocolVersion, info.FirmwareVersion));
        Assert.Equal("SKYSWITCH PRO V2", identified);
        Assert.Equal("SKYSWITCH PRO V2", await service.GetHardwareModelAsync());
        Assert.Equal("SSP2-000123", await service.GetSerialNumberAsync());

        // A pulse toggles the mount's power, so On becomes Off.
        await service.SendPulseCommandAsync();
        Assert.Equal(MountPowerState.Off, (await service.GetFullStatusAsync()).Mount!.PowerState);

        // A zero duration is answered with an error line, which surfaces as
        // InvalidOperationException carrying the device's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendPulseCommandAsync(0));
        Assert.Contains("bad argument", error.Message);
    }

    [Fact]
    public async Task QueueRunsHighBeforeLowAndAbortFailsWhatWaits()
    {
        var channel = new GatedChannel();
        var queue = new DeviceCommandQueue(channel);

        // ALL is sent and then held at the gate, so the poll WX and the normal PULSE queue up
        // behind it. On release PULSE goes first, showing that EnqueueAsync outranks polls.
        var first = queue.EnqueuePollAsync("ALL");
        await TestHost.WaitUntilAsync(() => channel.Sent.Count == 1);
        var low = queue.EnqueuePollAsync("WX");
        var high = queue.EnqueueAsync("PULSE 2000");
        channel.Release();
        await Task.WhenAll(first, low, high);
        Assert.Equal(["ALL", "PULSE 2000", "WX"], channel.Sent);
        // GatedChannel answers the expected prefix plus OK, so this shows the queue asked for a
        // "PULSE:" reply.
        Assert.Equal("PULSE:OK", (await high).Response);

        // Hold swaps in a new gate, so GPS blocks. Aborting then fails the waiting SYS with the
        // given reason, and SYS never reaches the channel.
        channel.Hold();
        var blocking = queue.EnqueueAsync("GPS");
        await TestHost.WaitUntilAsync(() => channel.Sent.Count == 4);
        var waiting = queue.EnqueueAsync("SYS");
        queue.AbortPending("Disconnecting");
        var aborted = await waiting;
        Assert.False(aborted.Success);
        Assert.Equal("Disconnecting", aborted.Error);
        channel.Release();
        await blocking;
        Assert.DoesNotContain("SYS", channel.Sent);
    }

    [Fact]
    public void ParserReadsMissingKeysAsNullAndRejectsAWrongPrefix()
    {
        var parser = new FirmwareProtocolParser();

        // An empty value reads as false, a missing key as null, and a bare "MNT:" as Unknown; a
        // reply with another prefix throws FormatException.
        var gps = parser.ParseGpsData("GPS:OK=1,VALID=,LAT=48.5");
        Assert.True(gps.GpsOk);
        Assert.False(gps.GpsValid);
        Assert.Equal(48.5, gps.Latitude);
        Assert.Null(gps.Longitude);
        Assert.Equal(MountPowerState.Unknown, parser.ParseMountStatus("MNT:").PowerState);
        Assert.Throws<FormatException>(() => parser.ParseWeatherData("GPS:T=1"));

        // ALL splits its sections at '|' and parses each one by its own prefix; a key missing from
        // WX still gives null.
        var all = parser.ParseFullStatus("ALL:SYS:UP=5|MNT:PWR=0|WX:T=-3.5,H=80|GPS:OK=0");
        Assert.Equal(5, all.System!.UptimeSeconds);
        Assert.Equal(MountPowerState.Off, all.Mount!.PowerState);
        Assert.Equal(-3.5, all.Weather!.Temperature);
        Assert.Null(all.Weather.Pressure);
        Assert.False(all.Gps!.GpsOk);
    }

    [Fact]
    public async Task SettingsFallBackToDefaultsAndLoadBackWhatWasSaved()
    {
        var service = new JsonSettingsService(NullLogger<JsonSettingsService>.Instance);
        // All instances share TestHost.SettingsPath. With no file the default port 3490 loads, and
        // unreadable JSON gives the default interval of 2000.
        File.Delete(TestHost.SettingsPath);
        Assert.Equal(3490, (await service.LoadAsync()).MountConnection.TcpPort);

        File.WriteAllText(TestHost.SettingsPath, "{ not json");
        Assert.Equal(2000, (await service.LoadAsync()).Device.PollingIntervalMs);

        var changed = false;
        service.SettingsChanged += () => changed = true;
        var settings = new AppSettings { MountConnection = { TcpHost = "10.0.0.5", TcpPort = 3492 } };
        await service.SaveAsync(settings);
        // A new instance reads the saved host and port back from disk, and the save raised
        // SettingsChanged.
        var loaded = await new JsonSettingsService(NullLogger<JsonSettingsService>.Instance).LoadAsync();

        Assert.True(changed);
        Assert.Equal(("10.0.0.5", 3492), (loaded.MountConnection.TcpHost, loaded.MountConnection.TcpPort));
    }

    /// <summary>A channel that holds each command until the test releases it, answering "WORD:OK".</summary>
    private sealed class GatedChannel : IDeviceCommandChannel
    {
        /// <summary>
        /// Continuations run asynchronously, so Release does not run the queue's next step inline
        /// on the caller's thread.
        /// </summary>
        private TaskCompletionSource _gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public List<string> Sent { get; } = new();

        /// <summary>
        /// Only sends that start after Hold wait on the new gate; once a gate is released, every
        /// later send passes at once.
        /// </summary>
        public void Hold() => _gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Release() => _gate.TrySetResult();

        public async Task<string> SendCommandAsync(string command, string? expectedPrefix = null, CancellationToken cancellationToken = default)
        {
            lock (Sent) Sent.Add(command);
            await _gate.Task;
            return expectedPrefix + "OK";
        }

        public string[] GetAvailablePorts() => [];
        public Task ConnectAsync(string portName, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task SendAsync(string command, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
