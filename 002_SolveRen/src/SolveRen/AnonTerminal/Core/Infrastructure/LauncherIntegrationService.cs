using SolveRen.AnonTerminal.Core.Configuration;

namespace SolveRen.AnonTerminal.Core.Infrastructure;

/// <summary>Güncelleyici (launcher) ile bütünleşme. (İskelet — [updater] tamamlar.)</summary>
public class LauncherIntegrationService
{
    public LauncherIntegrationService(AppConfiguration config) { }

    /// <summary>Modül ve sürümü ini dosyasına yazar; launcher kapanma isterse onShutdownRequested çağrılır.</summary>
    public void Start(Action onShutdownRequested) { }
}
