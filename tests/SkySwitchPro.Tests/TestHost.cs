/*
 * Builds the app's service graph for tests as singletons, with settings kept under a per-process
 * temporary folder that the module initializer sets up before any test code runs. Build deletes
 * the settings file so each test starts from defaults, loads them, and then lets the caller change
 * Current in memory. Test parallelization is off for the assembly because all tests share that one
 * file and the process-wide environment variable. Get, StartedAsync and WaitUntilAsync are
 * shorthand used by the tests, and InlineDispatcher replaces the UI thread.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SkySwitchPro.Communication;
using SkySwitchPro.Protocol;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkySwitchPro.Tests;

/// <summary>
/// The app's non-WPF services joined as App.ConfigureServices joins them, with settings under a
/// temporary ApplicationData folder.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing settings.
    /// </summary>
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "skyswitch-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs before any other code in the test assembly. On Linux, .NET's ApplicationData folder
    /// follows XDG_CONFIG_HOME, so every settings service resolves to this folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData()
    {
        Directory.CreateDirectory(Path.Combine(ConfigHome, "SkySwitchPro"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    public static string SettingsPath => Path.Combine(ConfigHome, "SkySwitchPro", "settings.json");

    public static ServiceProvider Build(Action<Models.AppSettings>? configure = null)
    {
        // File.Delete does nothing when the file is missing, so the first build also works.
        File.Delete(SettingsPath);
        var services = new ServiceCollection();
        services.AddLogging();
        // One SerialDeviceConnection instance serves the three interfaces below. Registering each
        // interface against the type would create separate instances.
        services.AddSingleton<SerialDeviceConnection>();
        services.AddSingleton<IDeviceConnection>(sp => sp.GetRequiredService<SerialDeviceConnection>());
        services.AddSingleton<IDeviceEvents>(sp => sp.GetRequiredService<SerialDeviceConnection>());
        services.AddSingleton<IDeviceCommandChannel>(sp => sp.GetRequiredService<SerialDeviceConnection>());
        services.AddSingleton<ISerialPortInfoProvider, SerialPortInfoProvider>();
        services.AddSingleton<IDeviceCommandQueue, DeviceCommandQueue>();
        services.AddSingleton<IProtocolParser, FirmwareProtocolParser>();
        services.AddSingleton<IDeviceService, DeviceService>();
        services.AddSingleton<IDeviceAutoDetectService, DeviceAutoDetectService>();
        services.AddSingleton<IUtcCorrectionService, UtcCorrectionService>();
        services.AddSingleton<ISettingsService, JsonSettingsService>();
        services.AddSingleton<IStatusPollingService, StatusPollingService>();
        services.AddSingleton<IMountNetworkMonitorService, MountNetworkMonitorService>();
        services.AddSingleton<ConnectionRecoveryService>();
        services.AddSingleton<IWeatherLoggingService, WeatherLoggingService>();
        services.AddSingleton<MountWeatherPushService>();
        services.AddSingleton<IGpsFixEvaluator, GpsFixEvaluator>();
        services.AddSingleton<IElevationStabilityTracker, ElevationStabilityTracker>();
        services.AddSingleton<IBarometricElevationAdvisor, BarometricElevationAdvisor>();
        services.AddSingleton<IMonotonicClock, SystemMonotonicClock>();
        services.AddSingleton<IMountSyncGate, MountSyncGate>();
        services.AddSingleton<IMountConnection, PersistentMountConnection>();
        services.AddSingleton<IMountSyncService, TcpMountSyncService>();
        services.AddSingleton<IAutoSyncStateService, AutoSyncStateService>();
        services.AddSingleton<IAutoSyncCoordinator, AutoSyncCoordinator>();
        services.AddSingleton<IPulseCooldownService, PulseCooldownService>();
        services.AddSingleton<IDarkModeController, DarkModeController>();
        services.AddSingleton<IFirmwareUpdateService, AvrdudeFirmwareUpdateService>();
        // InlineDispatcher is registered for IUiDispatcher, so services dispatch inline too.
        services.AddSingleton<IUiDispatcher, InlineDispatcher>();
        var provider = services.BuildServiceProvider();

        var settings = provider.GetRequiredService<ISettingsService>();
        // The load is blocked on synchronously, and it must finish before configure runs so that
        // the caller's changes are not overwritten. Build itself writes nothing back to the file.
        settings.LoadAsync().GetAwaiter().GetResult();
        configure?.Invoke(settings.Current);
        return provider;
    }

    public static T Get<T>(this IServiceProvider provider) where T : notnull => provider.GetRequiredService<T>();

    /// <summary>
    /// Starts a hosted service by hand, since the tests run no host.
    /// </summary>
    public static async Task<T> StartedAsync<T>(this IServiceProvider provider) where T : IHostedService
    {
        var service = provider.GetRequiredService<T>();
        await service.StartAsync(CancellationToken.None);
        return service;
    }

    /// <summary>Waits until <paramref name="condition"/> holds, failing after <paramref name="seconds"/>.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, double seconds = 10)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked every 50 ms. The assert throws once the limit has passed while
        // the condition still fails.
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, $"Condition not met within {seconds} s");
            await Task.Delay(50);
        }
    }
}

/// <summary>Runs UI work inline, as the tests have no UI thread.</summary>
public sealed class InlineDispatcher : IUiDispatcher
{
    /// <summary>
    /// Reporting access as always granted means callers never try to marshal work elsewhere.
    /// </summary>
    public bool CheckAccess() => true;
    public void Invoke(Action action) => action();
    public void BeginInvoke(Action action) => action();
    public void Post(Action action) => action();
}
