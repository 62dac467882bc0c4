/*
 * Checks `LinuxSystemdStartupService` with a fresh unit directory and the OS command stubs. It
 * reports NotInstalled, then installs a unit whose ExecStart is the running process path with
 * Restart=always and WantedBy=default.target, and reports Installed. Uninstall removes the file
 * and status returns to NotInstalled. The exact logged systemctl calls show that only the status
 * check after install runs `is-enabled`; the checks while no unit file exists make no call.
 */
using SolveRen.AnonTerminal.Core.Services.Startup;

namespace SolveRen.AnonTerminal.Tests.Settings;

/// <summary>
/// Tests in the "OsStubs" collection share the stub log, and xUnit runs a collection's tests one at
/// a time.
/// </summary>
[Collection("OsStubs")]
public class LinuxSystemdStartupServiceTests
{
    [Fact]
    public async Task InstallsReportsAndUninstallsTheUserUnit()
    {
        var log = OsStubs.UseFreshLog();
        var dir = Path.Combine(Path.GetTempPath(), $"units-{Guid.NewGuid():N}");
        var service = new LinuxSystemdStartupService(dir);
        Assert.Equal(StartupInstallStatus.NotInstalled, await service.GetStatusAsync());

        var installed = await service.InstallAsync();
        Assert.True(installed.Success, installed.Message);
        var unit = File.ReadAllText(service.UnitPath);
        Assert.Contains($"ExecStart=\"{Environment.ProcessPath}\"", unit);
        Assert.Contains("Restart=always", unit);
        Assert.Contains("WantedBy=default.target", unit);
        Assert.Equal(StartupInstallStatus.Installed, await service.GetStatusAsync());

        var removed = await service.UninstallAsync();
        Assert.True(removed.Success, removed.Message);
        Assert.False(File.Exists(service.UnitPath));
        Assert.Equal(StartupInstallStatus.NotInstalled, await service.GetStatusAsync());
        Assert.Equal(
            ["systemctl --user daemon-reload", $"systemctl --user enable {LinuxSystemdStartupService.UnitName}",
             $"systemctl --user is-enabled {LinuxSystemdStartupService.UnitName}",
             $"systemctl --user disable {LinuxSystemdStartupService.UnitName}", "systemctl --user daemon-reload"],
            OsStubs.Calls(log));
    }
}
