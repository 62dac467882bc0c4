namespace SolveRen.AnonTerminal.Shared.Enums;

/// <summary>
/// Client tipi.
/// </summary>
public enum ClientTypeEnum
{
    /// <summary>
    /// NotSelected is 0, the value of an unset field.
    /// </summary>
    NotSelected = 0,
    Kiosk = 1,
    Classroom = 2,
    WebPanel = 3,
    MobileClient = 4
}
