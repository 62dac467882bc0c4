namespace SolveRen.AnonTerminal.Core.Infrastructure;

/// <summary>
/// Uygulamaya kapanma isteği göndermek için kullanılan global named event adı.
/// </summary>
public static class AppShutdown
{
    /// <summary>v3 Global shutdown named event adi.</summary>
    public const string EventName = @"Global\SolveRen.AnonTerminal.V3.Shutdown";
}
