using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

/// <summary>Sınıf ekranları için LocalAnonsHub'ı Kestrel üzerinde barındırır. (İskelet — [local hub] tamamlar.)</summary>
public class LocalHubServer
{
    public LocalHubServer(AppConfiguration config, SyncRepository syncRepo, SyncEngine syncEngine) { }

    public bool IsRunning { get; private set; }
    public event Action<bool>? RunningChanged;

    public Task StartAsync() => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;

    /// <summary>Bir gruba ("classroom_{id}" / "all_classrooms") mesaj gönderir.</summary>
    public Task SendToGroupAsync(string group, string method, object payload) => Task.CompletedTask;
}
