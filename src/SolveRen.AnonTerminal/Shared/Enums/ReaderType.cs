namespace SolveRen.AnonTerminal.Shared.Enums;

/// <summary>
/// Kart okuyucu tipi.
/// </summary>
public enum ReaderType
{
    /// <summary>
    /// TcpHex is 0, so an unset ReaderType defaults to TcpHex.
    /// </summary>
    TcpHex = 0,
    Serial = 1,
    QR = 2,
    Usb88 = 3,
    AcsScreen = 4
}
