using SolveRen.AnonTerminal.Shared.Enums;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

/// <summary>Merkez bağlantısının durumu ve değişimleri. (İskelet — [centre hub] tamamlar.)</summary>
public class ConnectionStateMachine
{
    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public event Action<ConnectionState>? StateChanged;

    public void TransitionTo(ConnectionState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }
}
