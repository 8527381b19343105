/*
 * Drives the view models against TestHost's services, with InlineDispatcher running UI updates on
 * the calling thread so the asserts see them at once. It covers the config view model writing a
 * typed mount host to the settings file, the status and chart view models following each polled
 * status from the device process, and the main window model wiring the sync coordinator and
 * network monitor and letting go of them on dispose. It also checks by reflection that every
 * binding path in four XAML views resolves on its view model.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using OxyPlot.Series;
using SkySwitchPro.Communication;
using SkySwitchPro.Models;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using SkySwitchPro.ViewModels;
using Xunit;

namespace SkySwitchPro.Tests;

public class ScreenTests
{
    [Fact]
    public async Task ConfigSavesTheTypedMountHost()
    {
        await using var provider = TestHost.Build();
        var viewModel = new ConfigViewModel(provider.Get<ISettingsService>());

        // No save call follows. The setter alone must persist the host.
        viewModel.MountTcpHost = "192.168.1.50";

        // A second settings service reads the file from disk, not the first service's in-memory
        // Current.
        var conn = (await new JsonSettingsService(NullLogger<JsonSettingsService>.Instance).LoadAsync()).MountConnection;
        Assert.Equal("192.168.1.50", conn.TcpHost);
        // MainWindow's check for a configured mount.
        Assert.True(!string.IsNullOrWhiteSpace(conn.TcpHost) && conn.TcpPort > 0 && conn.TcpPort <= 65535);
    }

    [Fact]
    public async Task StatusAndChartShowEachPolledStatus()
    {
        using var device = new DeviceStandIn();
        await using var provider = TestHost.Build(s => s.Device.PollingIntervalMs = 200);
        await provider.Get<IDeviceService>().ConnectAsync(device.PortPath);
        var polling = provider.Get<IStatusPollingService>();
        var status = new StatusViewModel(polling, provider.Get<IAutoSyncCoordinator>(), new InlineDispatcher());
        var chart = new ChartViewModel(polling, new InlineDispatcher());
        var seen = 0;
        polling.StatusUpdated += (_, _) => Interlocked.Increment(ref seen);

        polling.Start();
        // At least two updates show that the views refresh on each status, not only the first. The
        // 200 ms delay after Stop lets any poll still in flight finish before seen is compared
        // with the point counts.
        await TestHost.WaitUntilAsync(() => Volatile.Read(ref seen) >= 2);
        polling.Stop();
        await Task.Delay(200);

        Assert.Equal("48° 08' 13.75\" N", status.Gps!.LatitudeText);
        Assert.Equal("Valid Fix", status.Gps.GpsStatusText);
        Assert.Equal(62.0, status.Weather!.Humidity);
        Assert.Equal("On", status.MountPowerText);
        Assert.Equal(provider.Get<IAutoSyncCoordinator>().Current.Text, status.SyncText);
        // Each update adds one point to every series, so each count equals the number of events
        // seen.
        Assert.Equal(seen, chart.TemperatureSeries.Points.Count);
        Assert.All(chart.PlotModel.Series, s => Assert.Equal(seen, ((LineSeries)s).Points.Count));
        Assert.Equal(954.2, chart.PressureSeries.Points[^1].Y);
    }

    [Fact]
    public async Task MainWindowModelFeedsTheCoordinatorAndTheMonitorUntilDisposed()
    {
        using var device = new DeviceStandIn();
        using var mount = new MountStandIn();
        await using var provider = TestHost.Build(s =>
        {
            s.Device.PollingIntervalMs = 200;
            s.AutoSync.Enabled = true;
            s.MountConnection.TcpHost = "127.0.0.1";
            s.MountConnection.TcpPort = mount.Port;
            s.MountNetwork.MonitorEnabled = true;
            s.MountNetwork.Address = "127.0.0.1";
        });
        var coordinator = provider.Get<IAutoSyncCoordinator>();
        var monitor = provider.Get<IMountNetworkMonitorService>();
        // No host runs in tests, so the hosted monitor is started by hand.
        await ((MountNetworkMonitorService)monitor).StartAsync(CancellationToken.None);
        var polling = provider.Get<IStatusPollingService>();
        var viewModel = new MainWindowViewModel(polling, provider.Get<IGpsFixEvaluator>(), coordinator,
            provider.Get<IDeviceEvents>(), provider.Get<IDeviceService>(), monitor);

        await provider.Get<IDeviceService>().ConnectAsync(device.PortPath);
        polling.Start();
        // The coordinator leaving NotSynchronized shows that polled statuses reached it through
        // the view model.
        await TestHost.WaitUntilAsync(() => coordinator.Current.Kind != MountSyncStatusKind.NotSynchronized);
        Assert.True(monitor.IsActive);

        // After Dispose, the coordinator and monitor are reset by hand. The hardware-model query
        // and 600 ms of polling would set them again if the disposed model still forwarded events.
        viewModel.Dispose();
        coordinator.OnDisconnected();
        monitor.SetDeviceIsV2(false);
        await provider.Get<IDeviceService>().GetHardwareModelAsync();
        await Task.Delay(600);
        polling.Stop();

        Assert.Equal(MountSyncStatusKind.NotSynchronized, coordinator.Current.Kind);
        Assert.False(monitor.IsActive);
    }

    [Fact]
    public void EveryViewBindingNamesAMemberOfItsViewModel()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries to the folder holding the solution file.
        while (!File.Exists(Path.Combine(root, "SkySwitchPro.sln")))
            root = Path.GetDirectoryName(root)!;

        foreach (var viewModel in new[] { typeof(StatusViewModel), typeof(ConfigViewModel), typeof(ChartViewModel), typeof(AboutViewModel) })
        {
            // StatusViewModel pairs with StatusView.xaml, and so on.
            var view = viewModel.Name.Replace("ViewModel", "View");
            var xaml = File.ReadAllText(Path.Combine(root, "SkySwitchPro", "src", "Views", view + ".xaml"));
            // Only the leading path of "{Binding Path.To.Member" is matched.
            var paths = Regex.Matches(xaml, @"\{Binding ([\w.]+)").Select(m => m.Groups[1].Value).ToList();
            // Guards against a regex that matches nothing and would let the check pass with
            // nothing tested.
            Assert.NotEmpty(paths);
            foreach (var path in paths)
            {
                var type = viewModel;
                // Each dot segment must be a public instance property of the type resolved so far.
                foreach (var name in path.Split('.'))
                    type = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.PropertyType
                           ?? throw new Xunit.Sdk.XunitException($"{view} binds {path}, which {viewModel.Name} lacks");
            }
        }
    }
}
