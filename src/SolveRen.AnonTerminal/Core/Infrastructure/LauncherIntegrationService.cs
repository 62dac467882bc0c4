using Business.Core;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.Updater.Core;

namespace SolveRen.AnonTerminal.Core.Infrastructure;

/// <summary>
/// Güncelleyici (launcher) ile bütünleşme: modül ve sürümü updater ini dosyasına yazar,
/// launcher AppShutdown olayını kurduğunda uygulamayı düzgünce kapatır.
/// </summary>
public class LauncherIntegrationService
{
    private readonly AppConfiguration _config;
    private readonly ILogger _logger = Log.ForContext<LauncherIntegrationService>();

    public LauncherIntegrationService(AppConfiguration config)
    {
        _config = config;
    }

    /// <summary>Modül ve sürümü ini dosyasına yazar; launcher kapanma isterse onShutdownRequested çağrılır.</summary>
    public void Start(Action onShutdownRequested)
    {
        try
        {
            var ini = new UpdaterConfig(_config.Updater.IniPath);
            ini.Write("ModulName", _config.Updater.ModulName);
            ini.Write("Version", AppSettingLocal.ProductVersion ?? "");
            _logger.Information("Updater ini güncellendi: {Path} — {Modul} {Version}",
                _config.Updater.IniPath, ini.ModulName, ini.Version);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Updater ini yazılamadı: {Path}", _config.Updater.IniPath);
        }

        // İsimli olaylar .NET'te yalnızca Windows'ta var.
        if (!OperatingSystem.IsWindows())
        {
            _logger.Information("AppShutdown olayı bu platformda desteklenmiyor — dinlenmiyor");
            return;
        }

        var shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, AppShutdown.EventName);
        var thread = new Thread(() =>
        {
            shutdownEvent.WaitOne();
            _logger.Information("Launcher kapanma istedi — uygulama kapatılıyor");
            onShutdownRequested();
        }) { IsBackground = true, Name = "AppShutdownListener" };
        thread.Start();
    }
}
