using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>Bir okuyucudan gelen, debounce'tan geçmiş kart okuması.</summary>
public record ReaderCardRead(ReaderDeviceV3 Device, ICardReaderService Service, CardReadEventArgs Read);

/// <summary>Terminalin aktif okuyucularını başlatır ve kart okumalarını iletir. (İskelet — [readers] tamamlar.)</summary>
public class ReaderManager
{
    public ReaderManager(SyncRepository syncRepo, AuthService authService, CardReadDebouncer debouncer) { }

    public event Action<ReaderCardRead>? CardRead;

    public Task StartAllAsync() => Task.CompletedTask;
    public Task StopAllAsync() => Task.CompletedTask;
}
