using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using SkySwitchPro.Communication;
using SkySwitchPro.Protocol;
using SkySwitchPro.Services;
using SkySwitchPro.Settings;
using SkySwitchPro.ViewModels;
using SkySwitchPro.Views;

namespace SkySwitchPro;

public partial class App : Application
{
    // Public so other parts of the application can locate the log folder.
    // Lives under the user's ApplicationData folder.
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SkySwitchPro", "Logs");

    private readonly IHost _host;

    public App()
    {
        // Serilog is bootstrapped BEFORE the host is built so any startup
        // exception — including DI registration failures — is captured.
        // Two rolling sinks:
        //   • app-*.log    — every event ≥ Information in production (≥ Debug
        //                    in diagnostic mode).
        //   • errors-*.log — only Warning+ events, kept for 60 days so
        //                    post-incident review works without scrolling a
        //                    multi-MB log.
        // Diagnostic mode is opt-in via a flag file or env var so end users
        // never accidentally bloat their logs.
        ConfigureSerilog();

        // The handlers are attached before the host is built, so a failure inside Build still
        // reaches the log.
        RegisterGlobalExceptionHandlers();

        // UseSerilog routes the host's ILogger output into the static Log.Logger configured above,
        // so both share the same sinks.
        _host = Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => ConfigureServices(services))
            .UseSerilog()
            .Build();
    }

    private static void ConfigureSerilog()
    {
        // CreateDirectory does nothing if the folder already exists. It must run before the
        // flag-file check and before the file sinks open.
        Directory.CreateDirectory(LogDirectory);

        // Only the exact value "1" enables verbose mode through the environment variable. Values
        // such as "true" or " 1" leave it off.
        var verbose = File.Exists(Path.Combine(LogDirectory, "verbose.flag"))
            || string.Equals(Environment.GetEnvironmentVariable("SKYSWITCHPRO_VERBOSE"),
                "1",
                StringComparison.Ordinal);

        var minLevel = verbose ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information;
        // When the assembly has no version, "?" is logged instead of an empty value.
        var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";

        // Microsoft and System namespaces are limited to Warning, but Hosting.Lifetime is raised
        // back to Information so host start and stop messages still appear.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(minLevel)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("AppVersion", appVersion)
            .Enrich.WithProperty("MachineName", Environment.MachineName)
            .Enrich.WithProperty("OSVersion", Environment.OSVersion.VersionString)
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(LogDirectory, "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,                     // 14 days
                fileSizeLimitBytes: 20_000_000,                 // 20 MB / file
                rollOnFileSizeLimit: true,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(LogDirectory, "errors-.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Warning,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 60,                     // 60 days — keep error history
                fileSizeLimitBytes: 1024L * 1024 * 1024,        // 1 GB / file
                rollOnFileSizeLimit: false,                     // errors should never split
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("=== SkySwitchPro starting === Version={AppVersion} .NET={Runtime} 64bit={X64} OS={OS} User={User} Verbose={Verbose}",
            appVersion,
            Environment.Version,
            Environment.Is64BitProcess,
            Environment.OSVersion.VersionString,
            Environment.UserName,
            verbose);
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Last-ditch handlers so unhandled exceptions land in the log instead
        // of vanishing into the runtime.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Don't set e.Handled = true; let the app crash so we don't limp along
        // in an unknown state. The log is the deliverable here.
        Log.Error(e.Exception, "Unhandled Dispatcher exception");
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and need not be an Exception, so the non-CLR case is
        // logged without an exception object.
        if (e.ExceptionObject is Exception ex)
            Log.Fatal(ex, "Unhandled AppDomain exception. IsTerminating={IsTerminating}", e.IsTerminating);
        else
            Log.Fatal("Unhandled AppDomain exception (non-CLR). IsTerminating={IsTerminating}", e.IsTerminating);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        // The exception is logged first and then marked observed, so it is handled here only once.
        e.SetObserved();
    }

    private void ConfigureServices(IServiceCollection services)
    {
        // Communication layer — single SerialDeviceConnection backs all three
        // role interfaces (state / event / command) so the StatusPollingService
        // and UI components observe the same connection state.
        services.AddSingleton<SerialDeviceConnection>();
        // Each role interface forwards to the one concrete SerialDeviceConnection singleton.
        // Registering the interfaces with their own implementation types would create several
        // independent connections.
        services.AddSingleton<IDeviceConnection>(sp => sp.GetRequiredService<SerialDeviceConnection>());
        services.AddSingleton<IDeviceEvents>(sp => sp.GetRequiredService<SerialDeviceConnection>());
        services.AddSingleton<IDeviceCommandChannel>(sp => sp.GetRequiredService<SerialDeviceConnection>());
        services.AddSingleton<ISerialPortInfoProvider, SerialPortInfoProvider>();
        services.AddSingleton<IDeviceCommandQueue, DeviceCommandQueue>();

        // Protocol
        services.AddSingleton<IProtocolParser, FirmwareProtocolParser>();

        // Services
        services.AddSingleton<IDeviceService, DeviceService>();
        services.AddSingleton<IDeviceAutoDetectService, DeviceAutoDetectService>();
        services.AddSingleton<IUtcCorrectionService, UtcCorrectionService>();
        services.AddSingleton<ISettingsService, JsonSettingsService>();
        services.AddSingleton<IStatusPollingService, StatusPollingService>();
        // The factory resolves the interface registration instead of letting AddHostedService
        // create its own instance. That way the service the host starts and stops is the same
        // singleton other classes receive through IStatusPollingService. A plain
        // AddHostedService<T>() would run a second, separate instance.
        services.AddHostedService<StatusPollingService>(sp => (StatusPollingService)sp.GetRequiredService<IStatusPollingService>());
        services.AddSingleton<IMountNetworkMonitorService, MountNetworkMonitorService>();
        services.AddHostedService<MountNetworkMonitorService>(sp => (MountNetworkMonitorService)sp.GetRequiredService<IMountNetworkMonitorService>());
        // SerialDeviceConnection is already singleton-bound above; do NOT
        // re-register it as a hosted service (would duplicate start/stop).
        // ConnectionRecoveryService is unique → register concretely and as a
        // hosted-service so the host disposes it on shutdown.
        services.AddSingleton<ConnectionRecoveryService>();
        services.AddHostedService<ConnectionRecoveryService>(sp => sp.GetRequiredService<ConnectionRecoveryService>());
        services.AddSingleton<IWeatherLoggingService, WeatherLoggingService>();
        services.AddHostedService<WeatherLoggingService>(sp => (WeatherLoggingService)sp.GetRequiredService<IWeatherLoggingService>());
        // Mount weather push — registered concretely and as a hosted service.
        services.AddSingleton<MountWeatherPushService>();
        services.AddHostedService<MountWeatherPushService>(sp => sp.GetRequiredService<MountWeatherPushService>());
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
        // Firmware updater.
        services.AddSingleton<IFirmwareUpdateService, AvrdudeFirmwareUpdateService>();
        // WPF UI-thread, navigation and dialog facades.
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IDialogService, WpfDialogService>();

        // ViewModels
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<StatusViewModel>();
        // Transient registration means every resolve returns a new view model, so no state carries
        // over between openings of the config view.
        services.AddTransient<ConfigViewModel>();
        services.AddSingleton<ChartViewModel>();
        services.AddTransient<AboutViewModel>();

        // Views
        services.AddSingleton<StatusView>();
        // The transient view matches its transient view model, while the singleton views are
        // reused for the app's whole lifetime.
        services.AddTransient<ConfigView>();
        services.AddSingleton<ChartView>();
        services.AddTransient<AboutView>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// This is async void, so an exception thrown after an await resumes on the UI thread and
    /// reaches the dispatcher handler registered in the constructor.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Load settings BEFORE host start so MainWindow sees the persisted
        // values from settings.json and does not overwrite them with UI
        // defaults.
        var settingsService = _host.Services.GetRequiredService<ISettingsService>();
        await settingsService.LoadAsync();

        await _host.StartAsync();

        // Eagerly instantiate the chart view model so it is wired up at
        // startup rather than on first access.
        _ = _host.Services.GetRequiredService<ChartViewModel>();

        // MainWindow is resolved after StartAsync, so the hosted services are already running when
        // the window first binds to them.
        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        mainWindow.Show();

        if (settingsService.Current.Device.AutoConnect)
        {
            // Auto-connect on startup: prefer the last known port, otherwise
            // fall back to detecting the device.
            var autoDetect = _host.Services.GetRequiredService<IDeviceAutoDetectService>();
            var lastPort = settingsService.Current.SerialPort.LastPortName;
            // Detection runs on the thread pool so probing serial ports does not block the UI
            // thread. Nothing awaits this task, so the catch below is the only place its failures
            // get logged.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var result = await autoDetect.TryVerifyOrDetectAsync(lastPort);
                    // A successful result with no port name is treated like a failure and is not
                    // saved.
                    if (result.Success && result.PortName != null)
                    {
                        var settings = settingsService.Current;
                        // Settings are written only when the detected port differs from the stored
                        // one, so a normal startup does not rewrite settings.json.
                        if (settings.SerialPort.LastPortName != result.PortName)
                        {
                            settings.SerialPort.LastPortName = result.PortName;
                            await settingsService.SaveAsync(settings);
                        }
                        Log.Information("Startup auto-detect connected on {Port}", result.PortName);
                    }
                    else
                    {
                        Log.Information("Startup auto-detect did not find a device: {Message}", result.Message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Startup auto-detect threw");
                }
            });
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Shut the DI host down cleanly so hosted services and the serial
        // connection are stopped and disposed before the process exits. The process ends once
        // OnExit returns, so each step is waited for here; it runs on a pool thread, so nothing
        // in it needs the UI thread that waits.
        try
        {
            // The 5-second limit caps how long hosted services get to stop before shutdown moves
            // on to disposal.
            Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(5))).GetAwaiter().GetResult();
        }
        catch (Exception stopEx)
        {
            Log.Error(stopEx, "Host.StopAsync threw during shutdown");
        }

        try
        {
            // DisposeAsync is preferred when available, so async-disposable services are disposed
            // asynchronously.
            if (_host is IAsyncDisposable asyncDisposable)
                Task.Run(() => asyncDisposable.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            else
                _host.Dispose();
        }
        catch (Exception disposeEx)
        {
            Log.Error(disposeEx, "Host.DisposeAsync threw during shutdown");
        }
        finally
        {
            // This sits in finally so buffered log events, including any shutdown errors logged
            // above, are flushed even if disposal throws.
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
