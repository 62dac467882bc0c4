namespace SolveRen.AnonTerminal.Shared.Enums;

/// <summary>
/// Uygulamanın çalışma modu.
/// </summary>
public enum ClientMode
{
    /// <summary>
    /// Explicit numbers keep stored or sent values stable when members move.
    /// </summary>
    Kiosk = 0,
    Classroom = 1
}
