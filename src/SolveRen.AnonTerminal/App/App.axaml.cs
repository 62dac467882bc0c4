/*
 * Desktop start-up and shutdown wiring. When built with a service provider, it creates the main
 * window bound to MainWindowViewModel. It then initializes the SQLite database and the local
 * network services asynchronously, and shows either the main view or the login view depending on
 * auto-login. The sync engine and the card readers follow the view model's IsLoggedIn value: they
 * start on login and stop on logout. On desktop exit, readers, sync, the remote hub, the local hub
 * and UDP discovery are stopped in that order, while the UI loop keeps running so their
 * continuations can finish.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Business.Core;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.App.Views;
using SolveRen.AnonTerminal.Core.Infrastructure;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.App;

/// <summary>
/// Uygulama: ana pencereyi kurar, veritabanını başlatır, giriş ekranını gösterir,
/// girişten sonra servisleri başlatır ve çıkışta durdurur.
/// </summary>
public partial class App : Application
{
    private readonly ILogger _logger = Log.ForContext<App>();
    private readonly IServiceProvider? _services;

    /// <summary>
    /// Leaves _services null, so OnFrameworkInitializationCompleted skips all window and service
    /// setup and only calls the base method.
    /// </summary>
    public App() { }

    public App(IServiceProvider services)
    {
        _services = services;
        // The version falls back to an empty string when the assembly has none, so ProductVersion
        // is never null from here.
        AppSettingLocal.ProductVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The window and services are set up only with an injected provider and a classic desktop
        // lifetime; otherwise only the base call below runs.
        if (_services != null && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainVm = _services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = mainVm };
            desktop.MainWindow = window;
            // The Exit handler calls StopServices synchronously, so shutdown waits until services
            // stop or 10 seconds pass.
            desktop.Exit += (_, _) => StopServices();
            // Subscribed before StartAsync runs, so an IsLoggedIn change made during start-up
            // still reaches the handler.
            mainVm.PropertyChanged += OnMainWindowPropertyChanged;
            // The activation callback may arrive off the UI thread, so raising the window is
            // posted to the dispatcher.
            AppActivation.Listen(() => Dispatcher.UIThread.Post(() => window.BringToFront()));
            // Not awaited, so framework initialization completes at once; StartAsync logs its own
            // start-up failures.
            _ = StartAsync(mainVm, desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Veritabanını hazırlar, yerel servisleri başlatır ve giriş (veya otomatik giriş) yapar.</summary>
    private async Task StartAsync(MainWindowViewModel mainVm, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var sp = _services!;
        try
        {
            // Steps run in order: database, local hub, UDP discovery, launcher integration. The
            // first exception skips the remaining steps and is logged, and login is still
            // attempted below.
            await sp.GetRequiredService<SqliteDatabase>().InitializeAsync();
            await sp.GetRequiredService<LocalHubServer>().StartAsync();
            sp.GetRequiredService<UdpDiscoveryService>().Start();
            // The launcher gets a callback that shuts the desktop down, posted onto the UI thread.
            sp.GetRequiredService<LauncherIntegrationService>().Start(() => Dispatcher.UIThread.Post(() => desktop.Shutdown()));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Başlangıç servisleri başlatılamadı");
        }

        // The auto-login result alone picks the view, even when a start-up service failed above.
        if (await sp.GetRequiredService<AuthService>().TryAutoLoginAsync())
            mainVm.ShowMainView();
        else
            mainVm.ShowLoginView();
    }

    /// <summary>Girişte senkronizasyonu ve okuyucuları başlatır, çıkışta durdurur.</summary>
    private async void OnMainWindowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsLoggedIn changes matter here. The handler is async void, so every failure is
        // caught and logged below instead of escaping.
        if (e.PropertyName != nameof(MainWindowViewModel.IsLoggedIn) || sender is not MainWindowViewModel vm) return;
        var sp = _services!;
        try
        {
            if (vm.IsLoggedIn)
            {
                // On login the sync engine starts before the readers; on logout the readers stop
                // first, then the sync engine.
                sp.GetRequiredService<SyncEngine>().Start();
                await sp.GetRequiredService<ReaderManager>().StartAllAsync();
            }
            else
            {
                await sp.GetRequiredService<ReaderManager>().StopAllAsync();
                await sp.GetRequiredService<SyncEngine>().StopAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Oturum servisleri başlatılamadı/durdurulamadı");
        }
    }

    /// <summary>
    /// Servisleri iş parçacığı havuzunda durdurur. UI'da başlatılan servislerin devamları UI iş parçacığını
    /// beklediğinden, durdurma bitene (en çok 10 sn) kadar UI döngüsü işletilir; UI iş parçacığı tıkanmaz.
    /// </summary>
    private void StopServices()
    {
        _logger.Information("Uygulama kapanıyor — servisler durduruluyor");
        // The token cancels itself after 10 seconds, which ends the nested UI loop even if
        // stopping hangs.
        var done = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Stopping runs on the thread pool, and the continuation cancels the token when
        // StopServicesAsync finishes, whatever its outcome.
        Task.Run(() => StopServicesAsync(_services!)).ContinueWith(_ => done.Cancel(), TaskScheduler.Default);
        // Runs dispatcher work until the token is cancelled, so continuations posted to the UI
        // thread can complete while Exit is blocked here.
        Dispatcher.UIThread.MainLoop(done.Token);
    }

    private async Task StopServicesAsync(IServiceProvider sp)
    {
        try
        {
            // The first exception skips every later stop call and is logged only as a warning.
            await sp.GetRequiredService<ReaderManager>().StopAllAsync();
            await sp.GetRequiredService<SyncEngine>().StopAsync();
            await sp.GetRequiredService<RemoteHubService>().DisconnectAsync();
            await sp.GetRequiredService<LocalHubServer>().StopAsync();
            sp.GetRequiredService<UdpDiscoveryService>().Stop();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Servisler durdurulurken hata");
        }
    }
}
