/*
 * Builds SettingsViewModel from the program's own service setup and checks how settings are saved.
 * Setting properties writes the settings file straight away: a fresh AppConfiguration bound from
 * config/appsettings.json sees the changes. An invalid shutdown time only shows an error and
 * leaves both the configuration and the file unchanged.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Startup;

namespace SolveRen.AnonTerminal.Tests.Settings;

[Collection("OsStubs")]
public class SettingsViewModelTests
{
    /// <summary>Servisleri Program.cs'teki gibi kurar ve view modeli onlarla oluşturur.</summary>
    private static SettingsViewModel Create(AppConfiguration config)
    {
        OsStubs.UseFreshLog();
        // A new SQLite file per view model keeps tests from sharing a database.
        config.Database.SqlitePath = Path.Combine(Path.GetTempPath(), $"anons-{Guid.NewGuid():N}.db");
        var services = Program.CreateServices(config);
        // Registered after CreateServices, so the temp-directory startup service replaces the
        // earlier registration when IStartupService is resolved.
        services.AddSingleton<IStartupService>(new LinuxSystemdStartupService(Path.Combine(Path.GetTempPath(), $"units-{Guid.NewGuid():N}")));
        var sp = services.BuildServiceProvider();
        var mainVm = ActivatorUtilities.CreateInstance<MainViewModel>(sp);
        return ActivatorUtilities.CreateInstance<SettingsViewModel>(sp, mainVm, (Func<Task>)(() => Task.CompletedTask));
    }

    [Fact]
    public void SavedSettingsHoldAfterReload()
    {
        // No save call follows: the setters alone must persist the values.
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
        // A snapshot of the file after a valid value, used to prove the invalid one below writes
        // nothing.
        var saved = File.ReadAllText(ConfigurationBootstrap.SettingsPath);

        // "25:61" is out of range, so the error text is set while the configuration keeps
        // "06:30:00" and the file stays byte-for-byte the same.
        vm.AutoShutdownTime = "25:61";
        Assert.NotEqual("", vm.AutoShutdownError);
        Assert.Equal("06:30:00", config.AutoShutdown.Time);
        Assert.Equal(saved, File.ReadAllText(ConfigurationBootstrap.SettingsPath));

        // A valid time clears the error back to the empty string.
        vm.AutoShutdownTime = "07:00:00";
        Assert.Equal("", vm.AutoShutdownError);
    }
}
