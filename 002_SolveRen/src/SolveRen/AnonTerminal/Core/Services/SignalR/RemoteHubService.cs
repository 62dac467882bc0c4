using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Shared.Enums;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

/// <summary>Merkez SignalR hub istemcisi. (İskelet — [centre hub] tamamlar.)</summary>
public class RemoteHubService
{
    private readonly ConnectionStateMachine _stateMachine;

    public RemoteHubService(AppConfiguration config, AuthService authService, ConnectionStateMachine stateMachine, LocalHubServer localHub)
    {
        _stateMachine = stateMachine;
    }

    public ConnectionState State => _stateMachine.State;
    public event Action<ConnectionState>? StateChanged
    {
        add => _stateMachine.StateChanged += value;
        remove => _stateMachine.StateChanged -= value;
    }

    public Task ConnectAsync() => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
}
