namespace SolveRen.AnonTerminal.Core.Infrastructure;

/// <summary>Yakalanmamış ve gözlenmemiş görev hatalarını loglar.</summary>
public static class GlobalExceptionHandler
{
    public static void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal(e.ExceptionObject as Exception, "Yakalanmamış hata (sonlanıyor: {Terminating})", e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Gözlenmemiş görev hatası");
            e.SetObserved();
        };
    }
}
