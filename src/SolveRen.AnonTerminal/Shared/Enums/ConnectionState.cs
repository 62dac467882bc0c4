/*
 * Connection states with explicit numeric values, from Disconnected at zero to Offline at five.
 */
namespace SolveRen.AnonTerminal.Shared.Enums;

/// <summary>
/// Bağlantı durumu.
/// </summary>
public enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Reconnecting = 3,
    Retrying = 4,
    Offline = 5
}
