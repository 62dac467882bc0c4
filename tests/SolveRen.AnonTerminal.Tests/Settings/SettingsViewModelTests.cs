using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Camera;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.Firewall;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Startup;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.Tests.Settings;

[Collection("OsStubs")]
public class SettingsViewModelTests
{
    /// <summary>Servisleri Program.cs'teki gibi kurar ve view modeli onlarla oluşturur.</summary>
    private static SettingsViewModel Create(AppConfiguration config)
    {
        OsStubs.UseFreshLog();
        config.Database.SqlitePath = Path.Combine(Path.GetTempPath(), $"anons-{Guid.NewGuid():N}.db");
        var services = new ServiceCollection();
        services.AddSingleton(config);
        services.AddSingleton(config.Database);
        services.AddSingleton<SqliteDatabase>();
        services.AddSingleton<ApiClient>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<CredentialStore>();
        services.AddSingleton<SyncRepository>();
        services.AddSingleton<SyncEngine>();
        services.AddSingleton<LocalHubServer>();
        services.AddSingleton<RemoteHubService>();
        services.AddSingleton<ConnectionStateMachine>();
        services.AddSingleton<UdpDiscoveryService>();
        services.AddSingleton<CardReadDebouncer>();
        services.AddSingleton<ReaderManager>();
        services.AddSingleton<IWebcamService, WebcamService>();
        services.AddSingleton<IPhotoStorageService, PhotoStorageService>();
        services.AddSingleton<IFirewallService, LinuxFirewallService>();
        services.AddSingleton<IStartupService>(new LinuxSystemdStartupService(Path.Combine(Path.GetTempPath(), $"units-{Guid.NewGuid():N}")));
        var sp = services.BuildServiceProvider();
        var mainVm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);
        return ActivatorUtilities.CreateInstance<SettingsViewModel>(sp, mainVm, (Func<Task>)(() => Task.CompletedTask));
    }

    [Fact]
    public void SavedSettingsHoldAfterReload()
    {
        var vm = Create(new AppConfiguration());
        vm.PlayAnnouncementSound = true;
        vm.AutoShutdownEnabled = true;
        vm.AutoShutdownTime = "06:30:00";

        // Program.cs ile aynı okuma: dosyadan yeni bir AppConfiguration bağlanır.
        var reloaded = new AppConfiguration();
        new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("config/appsettings.json", optional: false).Build().Bind(reloaded);
        Assert.True(reloaded.Announcement.PlayAnnouncementSound);
        Assert.True(reloaded.AutoShutdown.Enabled);
        Assert.Equal("06:30:00", reloaded.AutoShutdown.Time);
    }

    [Fact]
    public void BadShutdownTimeIsShownAndNotSaved()
    {
        var config = new AppConfiguration();
        var vm = Create(config);
        vm.AutoShutdownTime = "06:30:00";
        var saved = File.ReadAllText(ConfigurationBootstrap.SettingsPath);

        vm.AutoShutdownTime = "25:61";
        Assert.NotEqual("", vm.AutoShutdownError);
        Assert.Equal("06:30:00", config.AutoShutdown.Time);
        Assert.Equal(saved, File.ReadAllText(ConfigurationBootstrap.SettingsPath));

        vm.AutoShutdownTime = "07:00:00";
        Assert.Equal("", vm.AutoShutdownError);
    }
}
