using SolveRen.AnonTerminal.Shared.Enums;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

/// <summary>Merkez bağlantısının durumu ve değişimleri; her geçiş loglanır.</summary>
public class ConnectionStateMachine
{
    private readonly ILogger _logger = Log.ForContext<ConnectionStateMachine>();
    private readonly object _lock = new();

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public event Action<ConnectionState>? StateChanged;

    public void TransitionTo(ConnectionState state)
    {
        ConnectionState old;
        lock (_lock)
        {
            if (State == state) return;
            old = State;
            State = state;
        }
        _logger.Information("Merkez bağlantı durumu: {Old} → {New}", old, state);
        StateChanged?.Invoke(state);
    }
}
