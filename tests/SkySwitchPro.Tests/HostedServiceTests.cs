/*
 * Tests the hosted services against a connected device and a mount: status polling and its
 * unstable-communication signal, reconnection after the device vanishes, weather logging to CSV
 * and pushing to the mount, and the mount network monitor. Each test starts only the services it
 * checks. It casts the interfaces to their concrete types to reach StartAsync and StopAsync.
 */
using System.Diagnostics;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Services;
using Xunit;

namespace SkySwitchPro.Tests;

public class HostedServiceTests
{
    [Fact]
    public async Task PollingPublishesStatusesAndReportsUnstableCommunication()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build(s => s.Device.PollingIntervalMs = 200);
        await provider.Get<IDeviceService>().ConnectAsync(device.PortPath);
        // Polling is started directly instead of through the host, so only this service runs.
        var polling = (StatusPollingService)provider.Get<IStatusPollingService>();
        var statuses = new List<FullDeviceStatus>();
        var unstable = new List<bool>();
        polling.StatusUpdated += (_, s) => { lock (statuses) statuses.Add(s); };
        polling.CommunicationUnstable += (_, u) => { lock (unstable) unstable.Add(u); };

        await polling.StartAsync(CancellationToken.None);
        // Three statuses at the 200 ms interval show that polling repeats.
        await TestHost.WaitUntilAsync(() => statuses.Count >= 3);
        Assert.Equal(TimeSpan.FromMilliseconds(200), polling.Interval);
        Assert.Equal(954.2, polling.LastStatus!.Weather!.Pressure);

        // A device that stops answering makes the polls time out.
        device.Pause();
        // CommunicationUnstable reports true once when the polls start failing and false once when
        // they succeed again, with nothing in between, as the final list shows.
        await TestHost.WaitUntilAsync(() => unstable.Count == 1, 15);
        device.Resume();
        await TestHost.WaitUntilAsync(() => unstable.Count == 2, 15);
        await polling.StopAsync(CancellationToken.None);
        Assert.Equal([true, false], unstable);
    }

    [Fact]
    public async Task RecoveryReconnectsWhenTheDeviceComesBack()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build();
        await provider.Get<IDeviceService>().ConnectAsync(device.PortPath);
        // Recovery runs as a started hosted service; stopping the device must drop the connection
        // before restarting the device can bring it back.
        await provider.StartedAsync<ConnectionRecoveryService>();
        var events = provider.Get<IDeviceEvents>();

        device.Stop();
        await TestHost.WaitUntilAsync(() => !events.IsConnected);
        device.Start();

        // Reconnection gets a longer limit, and the device must answer INFO again afterwards.
        await TestHost.WaitUntilAsync(() => events.IsConnected, 20);
        Assert.Equal("SKYSWITCH", (await provider.Get<IDeviceService>().GetDeviceInfoAsync()).Model);
    }

    [Fact]
    public async Task WeatherIsLoggedAsCsvAndPushedToTheMount()
    {
        using var device = new DeviceStandIn();
        using var mount = new MountStandIn();
        var csv = Path.Combine(TestHost.ConfigHome, "weather.csv");
        File.Delete(csv);
        await using var provider = TestHost.Build(s =>
        {
            s.Device.PollingIntervalMs = 200;
            s.WeatherStats.Enabled = true;
            s.WeatherStats.FilePath = csv;
            s.WeatherIntegration.Enabled = true;
            s.MountConnection.TcpHost = "127.0.0.1";
            s.MountConnection.TcpPort = mount.Port;
        });
        await provider.Get<IDeviceService>().ConnectAsync(device.PortPath);
        var logging = (WeatherLoggingService)provider.Get<IWeatherLoggingService>();
        await logging.StartAsync(CancellationToken.None);
        await provider.StartedAsync<MountWeatherPushService>();
        var polling = (StatusPollingService)provider.Get<IStatusPollingService>();
        await polling.StartAsync(CancellationToken.None);

        // Waits for the header plus at least two rows, and stops polling before the file is read.
        await TestHost.WaitUntilAsync(() => File.Exists(csv) && File.ReadAllLines(csv).Length >= 3);
        polling.Stop();
        Assert.True(logging.IsRunning);
        var lines = File.ReadAllLines(csv);
        Assert.Equal("TimestampUtc,TemperatureC,PressureHpa,HumidityPercent", lines[0]);
        // Rows end with temperature, pressure and humidity, with 62.0 written as 62.
        Assert.EndsWith(",11.5,954.2,62", lines[1]);

        await using var client = await mount.ConnectAsync();
        // The mount must have received the polled temperature and pressure.
        Assert.Equal(11.5, await client.GetTemperatureAsync());
        Assert.Equal(954.2, await client.GetPressureAsync());
    }

    [Fact]
    public async Task NetworkMonitorPingsTheMountOfAV2Board()
    {
        await using var provider = TestHost.Build(s =>
        {
            s.MountNetwork.MonitorEnabled = true;
            s.MountNetwork.Address = "127.0.0.1";
        });
        var monitor = (MountNetworkMonitorService)provider.Get<IMountNetworkMonitorService>();
        var changes = new List<MountNetworkStatusChangedEventArgs>();
        monitor.StatusChanged += (_, e) => { lock (changes) changes.Add(e); };
        await monitor.StartAsync(CancellationToken.None);
        // Without a V2 board the monitor stays inactive, even when enabled.
        Assert.False(monitor.IsActive);

        monitor.SetDeviceIsV2(true);
        await TestHost.WaitUntilAsync(() => monitor.CurrentStatus == MountNetworkStatus.Reachable);
        // The address is changed in the live settings object and then NotifyPulse is called; the
        // next status must be Unreachable.
        provider.Get<Settings.ISettingsService>().Current.MountNetwork.Address = "mount.invalid";
        monitor.NotifyPulse();
        await TestHost.WaitUntilAsync(() => monitor.CurrentStatus == MountNetworkStatus.Unreachable, 15);
        await monitor.StopAsync(CancellationToken.None);

        Assert.Equal(MonitorMode.Idle, monitor.Mode);
        Assert.Equal((MountNetworkStatus.Unknown, MountNetworkStatus.Reachable), (changes[0].PreviousStatus, changes[0].NewStatus));
        Assert.Equal((MountNetworkStatus.Reachable, MountNetworkStatus.Unreachable), (changes[1].PreviousStatus, changes[1].NewStatus));
    }
}
