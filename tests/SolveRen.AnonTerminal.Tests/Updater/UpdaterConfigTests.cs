using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Infrastructure;
using SolveRen.Updater.Core;

namespace SolveRen.AnonTerminal.Tests.Updater;

public class UpdaterConfigTests
{
    private static string Ini(string body)
    {
        var path = Path.Combine(Path.GetTempPath(), $"updater-{Guid.NewGuid():N}.ini");
        File.WriteAllText(path, body);
        return path;
    }

    [Fact]
    public void ModulNameWinsOverModulAdiAndBlankValuesGiveTheDefault()
    {
        var both = new UpdaterConfig(Ini("[ClientSettings]\nModulAdi=SINIFV2\nModulName=KIOSKV2026\n"));
        Assert.Equal("KIOSKV2026", both.ModulName);

        var onlyAdi = new UpdaterConfig(Ini("[ClientSettings]\nModulName=\nModulAdi=SinifV2\nVersion=\n"));
        Assert.Equal("SinifV2", onlyAdi.ModulName);
        Assert.Equal("1.0.0.0", onlyAdi.Version);
        Assert.Equal("SolveRen.AnonTerminal.exe", onlyAdi.TargetExe);
    }

    [Theory]
    [InlineData("kioskv2026", "SolveRen.AnonTerminal.exe")]
    [InlineData("KIOSKV3", "KioskWinApp.exe")]
    [InlineData("sinifv2", "ClassroomWinApp.exe")]
    [InlineData("SINIFV3", "ClassroomCrossApp.exe")]
    [InlineData("BILINMEYEN", "Custom.exe")]
    public void ResolveTargetExeMapsModules(string modul, string expected)
    {
        var ini = new UpdaterConfig(Ini($"[ClientSettings]\nModulName={modul}\nTargetExe=Custom.exe\n"));
        Assert.Equal(expected, ini.ResolveTargetExe());
    }

    [Fact]
    public void TerminalWritesItsModuleAndVersionIntoTheIni()
    {
        var path = Ini("[Other]\nModulName=X\n");
        Business.Core.AppSettingLocal.ProductVersion = "3.0.0.0";
        var config = new AppConfiguration();
        config.Updater.IniPath = path;

        new LauncherIntegrationService(config).Start(() => { });

        var ini = new UpdaterConfig(path);
        Assert.Equal("KIOSKV2026", ini.ModulName);
        Assert.Equal("3.0.0.0", ini.Version);
        Assert.Contains("[Other]", File.ReadAllText(path));
    }
}
