/*
 * Runs the real App inside an Avalonia headless session and checks what starting and shutting it
 * down does to the terminal's services. The headless session supplies no application lifetime, so
 * RunAsync creates a classic desktop lifetime itself. It stores that lifetime and the terminal's
 * service provider in two static fields, then dispatches the test body onto the UI thread.
 * BuildAvaloniaApp reads those fields: when a provider is stored it builds a DesktopApp, otherwise
 * a plain Application for the other UI tests. The fields are cleared in finally, and two RunAsync
 * calls that overlapped would overwrite each other's values.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Dapper;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Enums;
using SolveRen.AnonTerminal.Tests.Readers;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Build;

/// <summary>App, Program'ın kurduğu gibi (Program.CreateServices, masaüstü ömrü), Avalonia headless.</summary>
public class AppTests
{
    /// <summary>
    /// Non-null only while RunAsync is running, and that is what makes BuildAvaloniaApp pick
    /// DesktopApp over an empty Application.
    /// </summary>
    private static IServiceProvider? _services;
    private static IClassicDesktopStyleApplicationLifetime? _desktop;

    /// <summary>UI testlerinin tek headless oturumunun giriş noktası: App testinde Program.BuildAvaloniaApp gibi App'i servislerle kurar, diğer UI testlerinde boş Application.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure(() => _services == null ? new Application() : new DesktopApp(_services)).UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>App, StartWithClassicDesktopLifetime'ın verdiği masaüstü ömrüyle (headless oturum ömür vermez).</summary>
    private sealed class DesktopApp(IServiceProvider services) : App.App(services)
    {
        /// <summary>
        /// Runs as part of App start-up, so it is the hook that places the lifetime held by
        /// RunAsync onto the application.
        /// </summary>
        public override void RegisterServices()
        {
            // The lifetime is assigned before base.RegisterServices, so anything that call does
            // sees the desktop lifetime rather than none.
            ApplicationLifetime = _desktop;
            base.RegisterServices();
        }
    }

    /// <summary>Terminali App ile başlatır; body UI iş parçacığında çalışır.</summary>
    private static async Task RunAsync(Terminal t, Func<IClassicDesktopStyleApplicationLifetime, MainWindowViewModel, Task> body)
    {
        // A free port keeps the UDP discovery service started by App from colliding with another
        // test's port.
        t.Config.LocalServer.DiscoveryPort = CentreStub.FreePort();
        // The lifetime is disposed when the body finishes, after the test has already used it to
        // shut the app down.
        using var desktop = new ClassicDesktopStyleApplicationLifetime();
        (_services, _desktop) = (t.Sp, desktop);
        try
        {
            // There is one headless session per test assembly, and the body runs on its UI thread;
            // the lambda returns 0 only so that Dispatch has a result to carry.
            await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(AppTests).Assembly)
                .Dispatch(async () => { await body(desktop, t.Get<MainWindowViewModel>()); return 0; }, CancellationToken.None);
        }
        finally { (_services, _desktop) = (null, null); }
    }

    /// <summary>
    /// Start-up must reach the sign-in view, bind the main window to the main view model and leave
    /// the local hub and discovery running. A second InitializeAsync must then add no duplicate
    /// MigrationId rows, which would show a migration being applied again.
    /// </summary>
    [Fact]
    public async Task StartMigratesOnceStartsHubAndDiscoveryAndShowsSignIn()
    {
        await using var t = new Terminal(new CentreStub().Config());
        await RunAsync(t, async (desktop, vm) =>
        {
            await Terminal.Until(() => vm.CurrentView is LoginViewModel);
            Assert.Same(vm, desktop.MainWindow!.DataContext);
            Assert.True(t.Get<LocalHubServer>().IsRunning);
            Assert.True(t.Get<UdpDiscoveryService>().IsRunning);
            await t.Get<SqliteDatabase>().InitializeAsync(); // ikinci başlatma migration'ları tekrar uygulamaz
            await using var conn = t.Get<SqliteDatabase>().CreateConnection();
            var applied = (await conn.QueryAsync<string>("SELECT MigrationId FROM __MigrationHistory")).ToList();
            Assert.NotEmpty(applied);
            Assert.Equal(applied.Count, applied.Distinct().Count());
        });
    }

    /// <summary>
    /// The reader row is stored before the app starts, so the connection after sign-in is to that
    /// reader. The test waits for the reader, the sync run, the remote hub and a local screen
    /// client to be live before exiting.
    /// </summary>
    [Fact]
    public async Task ExitWhileSignedInStopsEveryServiceAtOnce()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var reader = await ReaderStubProcess.StartAsync("tcphex");
        await using var t = new Terminal(centre.Config());
        await t.Get<SqliteDatabase>().InitializeAsync();
        await t.Repo.InsertReaderAsync(ReaderTests.Tcp("Kapı", reader.TcpPort));
        await RunAsync(t, async (desktop, vm) =>
        {
            await Terminal.Until(() => vm.CurrentView is LoginViewModel);
            var login = (LoginViewModel)vm.CurrentView!;
            (login.UserName, login.Password) = ("kiosk1", "1234");
            await login.LoginCommand.ExecuteAsync(null);
            await reader.WaitForAsync("CONNECTED");
            await Terminal.Until(() => t.Get<SyncEngine>().LastSyncCompletedAt != null && t.Get<RemoteHubService>().State == ConnectionState.Connected);
            await using var screen = await t.ScreenAsync(null);

            // The asserts that follow do not wait, so every service must already be stopped when
            // Shutdown returns.
            desktop.Shutdown();

            Assert.False(t.Get<LocalHubServer>().IsRunning);
            Assert.False(t.Get<UdpDiscoveryService>().IsRunning);
            Assert.Equal(ConnectionState.Disconnected, t.Get<RemoteHubService>().State);
            // The reader runs as a separate process, so its disconnect is awaited from its output
            // instead of being checked at once.
            await reader.WaitForAsync("DISCONNECTED");
        });
    }
}
