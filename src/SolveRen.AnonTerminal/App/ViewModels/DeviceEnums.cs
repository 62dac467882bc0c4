namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>
/// Bağlı cihazların bağlantı durumu.
/// </summary>
public enum DeviceConnectionState
{
    /// <summary>
    /// Connected is 0, so a default DeviceConnectionState reads as Connected.
    /// </summary>
    Connected,
    Disconnected,
    Connecting
}

/// <summary>
/// Desktop app cihaz tipi. Reader kapı okuyucu, Classroom sınıf okuyucu.
/// </summary>
public enum DeviceType
{
    Reader = 0,
    Classroom = 1
}
