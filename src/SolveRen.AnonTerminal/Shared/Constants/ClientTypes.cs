namespace SolveRen.AnonTerminal.Shared.Constants;

/// <summary>
/// v3 client type sabitleri. Mobile WebSocket protokolündeki clientType string değerleri.
/// </summary>
public static class ClientTypes
{
    public const string DesktopKiosk = "DesktopKiosk";
    /// <summary>
    /// Casing is not uniform across these values; protocol strings must match exactly.
    /// </summary>
    public const string ClassroomDesktop = "classroomDesktop";
    public const string WebPanel = "WebPanel";
    public const string DesktopClient = "DesktopClient";
    public const string ClassroomSinif = "Sinif"; // Eski Web tipi
}
