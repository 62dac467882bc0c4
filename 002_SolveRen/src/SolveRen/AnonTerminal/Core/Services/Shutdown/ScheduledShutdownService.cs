using SolveRen.AnonTerminal.Core.Configuration;

namespace SolveRen.AnonTerminal.Core.Services.Shutdown;

/// <summary>Ayarlanan saatte bilgisayarı kapatır. (İskelet — [settings] tamamlar.)</summary>
public class ScheduledShutdownService
{
    public ScheduledShutdownService(AppConfiguration config) { }
    public void Start() { }
    public void Stop() { }
}
