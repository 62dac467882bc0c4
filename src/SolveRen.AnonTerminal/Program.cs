/*
 * Starts the terminal as a single instance, and a second launch signals the running one and exits.
 * The first instance ensures the settings file, binds it into AppConfiguration, configures
 * Serilog, builds the container, starts scheduled shutdown, then runs the Avalonia desktop
 * lifetime with that provider. CreateServices registers every service as a singleton, choosing
 * firewall and startup implementations by OS.
 */
using System;
using System.Text;
using System.Threading;
using Avalonia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Infrastructure;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Firewall;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.Shutdown;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Core.Services.Startup;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Data.Local;
using Serilog;

namespace SolveRen.AnonTerminal;

internal static class Program
{
    /// <summary>
    /// Windows UI threads need a single-threaded COM apartment.
    /// </summary>
    [System.STAThread]
    public static void Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        // When isFirst is true the mutex is owned from creation, and the using keeps it held until
        // Main returns after the UI closes.
        using var instanceMutex = new Mutex(true, "Global\\SolveRen.AnonTerminal.V3.SingleInstance", out var isFirst);
        if (!isFirst)
        {
            AppActivation.Signal();
            return;
        }
        GlobalExceptionHandler.Register();
        try
        {
            // Runs first because the JSON file is required (optional: false), so Build throws if
            // it is absent. Bind copies values once, so later reloads do not update appConfig.
            ConfigurationBootstrap.EnsureAppSettings();

            var configBuilder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("config/appsettings.json", optional: false, reloadOnChange: true);

            var configuration = configBuilder.Build();
            var appConfig = new AppConfiguration();
            configuration.Bind(appConfig);

            // Log calls before this line go to Serilog's default silent logger.
            LoggingConfiguration.ConfigureSerilog(appConfig.Logging);
            Log.Information("SolveRen Anons Terminal V3 başlatılıyor...");

            var serviceProvider = CreateServices(appConfig).BuildServiceProvider();
            // Resolving it here creates the singleton and starts it before any window opens.
            serviceProvider.GetRequiredService<ScheduledShutdownService>().Start();

            BuildAvaloniaApp(serviceProvider)
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // A failure raised before ConfigureSerilog lands in the silent default logger.
            Log.Fatal(ex, "Uygulama başlatılırken kritik hata oluştu");
        }
        finally
        {
            // The second-instance return sits outside the try, so only the first instance reaches
            // this flush.
            Log.CloseAndFlush();
        }
    }

    /// <summary>Programın servisleri (testler de aynı kayıtları kullanır).</summary>
    internal static ServiceCollection CreateServices(AppConfiguration appConfig)
    {
        // Each service is one shared instance for the provider's life. appConfig and its Database
        // section are registered as those exact objects.
        var services = new ServiceCollection();
        services.AddSingleton(appConfig);
        services.AddSingleton(appConfig.Database);
        services.AddSingleton<SqliteDatabase>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<CredentialStore>();
        services.AddSingleton<ConnectionStateMachine>();
        services.AddSingleton<RemoteHubService>();
        services.AddSingleton<SyncRepository>();
        services.AddSingleton<SyncEngine>();
        services.AddSingleton<OutboundSyncService>();
        services.AddSingleton<LocalHubServer>();
        services.AddSingleton<UdpDiscoveryService>();
        services.AddSingleton<CardReadDebouncer>();
        services.AddSingleton<ReaderManager>();
        services.AddSingleton<IWebcamService, WebcamService>();
        services.AddSingleton<IPhotoStorageService, PhotoStorageService>();
        // The platform is chosen once at registration, and consumers see only the interface.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IFirewallService, WindowsFirewallService>();
        else
            services.AddSingleton<IFirewallService, LinuxFirewallService>();
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IStartupService, WindowsTaskSchedulerStartupService>();
        else
            services.AddSingleton<IStartupService, LinuxSystemdStartupService>();
        services.AddSingleton<LauncherIntegrationService>();
        services.AddSingleton<ScheduledShutdownService>();
        services.AddSingleton<MainWindowViewModel>();
        return services;
    }

    /// <summary>
    /// Passes the built provider to App's constructor.
    /// </summary>
    private static AppBuilder BuildAvaloniaApp(IServiceProvider serviceProvider) =>
        AppBuilder.Configure(() => new App.App(serviceProvider))
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Creates App through its parameterless constructor without a provider. Avalonia's designer
    /// tooling looks for a public static method of this name.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
