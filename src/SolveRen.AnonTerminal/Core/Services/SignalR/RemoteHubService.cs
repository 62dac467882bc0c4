/*
 * Keeps one SignalR connection to the central hub alive for the logged-in session and forwards the
 * hub's announcements to local classroom screens. ConnectAsync builds a fresh HubConnection under
 * a semaphore and hands it to a single retry loop, which starts the connection and calls
 * RegisterClient until one call succeeds. The built-in automatic reconnect covers short drops, and
 * the Closed handler restarts the same loop once those attempts run out. Session expiry and
 * DisconnectAsync both cancel the shared token, which stops the loop and silences the Closed
 * handler. All status goes out through the shared ConnectionStateMachine.
 */
using Business.Core;
using Business.Models;
using Business.Models.Dto;
using Microsoft.AspNetCore.SignalR.Client;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Shared.Enums;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

/// <summary>
/// Merkez SignalR hub istemcisi: oturum tokenıyla bağlanır, terminali RegisterClient ile kaydeder,
/// koparsa önce otomatik yeniden bağlanır, sonra oturum açık kaldıkça ReconnectDelaySeconds aralıkla dener.
/// Merkezden gelen "ReceiveAnnouncement" yerel sınıf ekranlarına iletilir.
/// </summary>
public class RemoteHubService
{
    private readonly ILogger _logger = Log.ForContext<RemoteHubService>();
    private readonly AppConfiguration _config;
    private readonly AuthService _auth;
    private readonly ConnectionStateMachine _stateMachine;
    private readonly LocalHubServer _localHub;
    /// <summary>
    /// Serialises the swap of _connection and _cts between ConnectAsync and DisconnectAsync. It is
    /// released before the slow start and register steps, so a disconnect does not wait behind a
    /// long connect loop.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HubConnection? _connection;
    /// <summary>
    /// Replaced for every new connection. The token captured by the handlers is how they tell an
    /// intentional shutdown from a lost connection.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// A 0/1 flag set with Interlocked, so at most one ConnectLoopAsync runs even when ConnectAsync
    /// and the Closed handler start one at the same moment.
    /// </summary>
    private int _loopRunning;

    public RemoteHubService(AppConfiguration config, AuthService authService, ConnectionStateMachine stateMachine, LocalHubServer localHub)
    {
        _config = config;
        _auth = authService;
        _stateMachine = stateMachine;
        _localHub = localHub;
        // Expiry tears the connection down without awaiting it; the discard keeps the event
        // handler synchronous.
        _auth.OnSessionExpired += () => _ = DisconnectAsync();
    }

    public ConnectionState State => _stateMachine.State;
    public event Action<ConnectionState>? StateChanged
    {
        add => _stateMachine.StateChanged += value;
        remove => _stateMachine.StateChanged -= value;
    }

    /// <summary>
    /// Clamped to at least one second, so a ReconnectDelaySeconds of 0 or less (e.g. 0 → 1 s)
    /// cannot turn the retry loop into a busy loop.
    /// </summary>
    private TimeSpan RetryDelay => TimeSpan.FromSeconds(Math.Max(1, _config.RemoteServer.ReconnectDelaySeconds));

    /// <summary>Bağlantıyı kurar (ilk deneme bitene kadar bekler); bağlıyken ya da denerken bir şey yapmaz.</summary>
    public async Task ConnectAsync()
    {
        HubConnection conn;
        CancellationToken ct;
        await _gate.WaitAsync();
        try
        {
            // A second call while connected, connecting or retrying does nothing. Only Offline,
            // which the loop leaves behind after a logout, lets an existing connection be rebuilt.
            if (_connection != null && State != ConnectionState.Offline) return;
            if (!_auth.IsLoggedIn)
            {
                _logger.Warning("Oturum açık değil — merkez hub'ına bağlanılmadı");
                return;
            }
            // The old token is cancelled before disposal, so the old connection's Closed handler
            // sees the cancellation and schedules no loop for a discarded instance.
            _cts?.Cancel();
            if (_connection != null) await _connection.DisposeAsync();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            conn = _connection = BuildConnection(ct);
        }
        finally { _gate.Release(); }
        _stateMachine.TransitionTo(ConnectionState.Connecting);
        // The await returns only after a successful registration, a logout or cancellation, so
        // failed attempts keep the caller waiting. If another loop already holds the flag, it
        // returns at once.
        await ConnectLoopAsync(conn, ct);
    }

    /// <summary>Bağlantıyı kapatır, denemeleri bırakır; durum Disconnected olur.</summary>
    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync();
        try
        {
            _cts?.Cancel();
            if (_connection != null)
            {
                // Disposal errors are logged and swallowed, so the fields are still cleared and
                // Disconnected is still published.
                try { await _connection.DisposeAsync(); }
                catch (Exception ex) { _logger.Warning(ex, "Merkez hub bağlantısı kapatılırken hata"); }
                _logger.Information("Merkez hub bağlantısı kapatıldı");
            }
            _connection = null;
            _cts = null;
        }
        finally { _gate.Release(); }
        _stateMachine.TransitionTo(ConnectionState.Disconnected);
    }

    private HubConnection BuildConnection(CancellationToken ct)
    {
        var delay = RetryDelay;
        // Automatic reconnect tries once at once and then three more times after RetryDelay. With
        // a delay of 10 s the waits are 0, 10, 10 and 10 s before Closed fires and the loop takes
        // over.
        var conn = new HubConnectionBuilder()
            // Token her bağlantı denemesinde okunur; yeniden girişten sonra yenisi kullanılır.
            .WithUrl(_config.RemoteServer.SignalRUrl, o => o.AccessTokenProvider = () => Task.FromResult(_auth.CurrentUser?.Token))
            .WithAutomaticReconnect([TimeSpan.Zero, delay, delay, delay])
            .Build();

        // The handler is attached on every build because each ConnectAsync creates a new
        // HubConnection.
        conn.On<StudentAnnouncementDto>("ReceiveAnnouncement", OnReceiveAnnouncementAsync);
        conn.Reconnecting += ex =>
        {
            _logger.Warning("Merkez bağlantısı koptu, yeniden bağlanılıyor: {Reason}", ex?.Message);
            _stateMachine.TransitionTo(ConnectionState.Reconnecting);
            return Task.CompletedTask;
        };
        // A SignalR reconnect gets a new server-side connection, so the terminal registers again.
        // If that registration fails, the state stays Reconnecting.
        conn.Reconnected += async _ =>
        {
            if (await RegisterAsync(conn)) _stateMachine.TransitionTo(ConnectionState.Connected);
        };
        conn.Closed += ex =>
        {
            // A cancelled token means DisconnectAsync or a newer ConnectAsync closed this
            // connection on purpose, so no retry starts.
            if (ct.IsCancellationRequested) return Task.CompletedTask;
            _logger.Warning("Merkez bağlantısı kapandı: {Reason}", ex?.Message);
            _stateMachine.TransitionTo(ConnectionState.Retrying);
            // Fire-and-forget restart on the same HubConnection instance, which can be started
            // again after Closed.
            _ = ConnectLoopAsync(conn, ct);
            return Task.CompletedTask;
        };
        return conn;
    }

    /// <summary>Bağlanana, oturum kapanana ya da DisconnectAsync'e kadar dener (tek döngü).</summary>
    private async Task ConnectLoopAsync(HubConnection conn, CancellationToken ct)
    {
        // Only the caller that flips the flag from 0 to 1 runs the loop; any other caller returns
        // and relies on the loop already running.
        if (Interlocked.CompareExchange(ref _loopRunning, 1, 0) != 0) return;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Checked every round, so a logout during retries ends in Offline rather than
                // endless attempts.
                if (!_auth.IsLoggedIn)
                {
                    _stateMachine.TransitionTo(ConnectionState.Offline);
                    return;
                }
                try
                {
                    // A connection that is still up, for example after a rejected registration's
                    // stop failed, is reused rather than started twice.
                    if (conn.State == HubConnectionState.Disconnected) await conn.StartAsync(ct);
                    if (await RegisterAsync(conn))
                    {
                        _stateMachine.TransitionTo(ConnectionState.Connected);
                        return;
                    }
                    // Stopping makes the next round a clean start. The Closed event this raises
                    // only re-enters ConnectLoopAsync, and the running flag turns it back.
                    await conn.StopAsync();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    _logger.Warning("Merkez hub'ına bağlanılamadı, {Delay} sn sonra tekrar denenecek: {Reason}", RetryDelay.TotalSeconds, ex.Message);
                }
                _stateMachine.TransitionTo(ConnectionState.Retrying);
                // Cancellation during the wait ends the loop with no state change; DisconnectAsync
                // publishes Disconnected itself.
                try { await Task.Delay(RetryDelay, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
        finally { Interlocked.Exchange(ref _loopRunning, 0); }
    }

    /// <summary>Terminali merkeze kaydeder (ClientModel); başarısızsa false.</summary>
    private async Task<bool> RegisterAsync(HubConnection conn)
    {
        // With no current user, the attempt counts as failed and the loop keeps retrying.
        var user = _auth.CurrentUser;
        if (user == null) return false;
        var model = new ClientModel
        {
            Username = user.UserName,
            SchoolCode = user.SchoolCode,
            SchoolFullName = user.SchoolFullName,
            DisplayName = user.DisplayName,
            Type = "DesktopKiosk",
            Version = AppSettingLocal.ProductVersion,
            DesktopName = Environment.MachineName,
        };
        try
        {
            // Success is decided by the hub's boolean reply. An exception, such as a connection
            // dropping mid-call, becomes false so the loop retries instead of failing.
            var ok = await conn.InvokeAsync<bool>("RegisterClient", model);
            if (ok) _logger.Information("Merkez hub'ına kayıt olundu: {User}", user.UserName);
            else _logger.Warning("Merkez hub kaydı reddedildi: {User}", user.UserName);
            return ok;
        }
        catch (Exception ex)
        {
            _logger.Warning("RegisterClient başarısız: {Reason}", ex.Message);
            return false;
        }
    }

    /// <summary>Merkezden gelen duyuruyu sınıfının grubuna (sınıf yoksa all_classrooms) iletir.</summary>
    private async Task OnReceiveAnnouncementAsync(StudentAnnouncementDto dto)
    {
        var m = dto?.StudentMovement;
        if (m == null) return;
        // A positive ClassroomId targets that room's group (e.g. 12 → classroom_12); 0 or a
        // negative id goes to all_classrooms.
        var group = m.ClassroomId > 0 ? $"classroom_{m.ClassroomId}" : "all_classrooms";
        _logger.Information("Merkezden duyuru: {Student} ({Classroom}) → {Group}", m.StudentFullName, m.ClassroomName, group);
        try
        {
            // Null strings become empty text and a missing MovementType becomes Giris; Source
            // marks the item as coming from the central hub. Send errors are logged so one failed
            // broadcast does not break the hub callback.
            await _localHub.SendToGroupAsync(group, "receiveAnnouncement", new LocalAnonsBroadcastDto
            {
                Id = m.Id,
                StudentId = m.StudentId,
                ParentId = m.ParentId,
                ParentType = m.ParentType ?? "",
                ClassroomId = m.ClassroomId,
                ProcessDate = m.ProcessDate,
                ForverdedDate = m.ForverdedDate,
                AnnouncementDate = m.AnnouncementDate,
                GuidId = m.GuidId,
                FotoFileData = m.FotoFileData,
                StudentImageUrl = m.StudentImageUrl ?? "",
                StudentSoundUrl = m.StudentSoundUrl ?? "",
                ParentImageUrl = m.ParentImageUrl ?? "",
                MovementType = m.MovementType ?? "Giris",
                ParentFullName = m.ParentFullName ?? "",
                StudentFullName = m.StudentFullName ?? "",
                ClassroomName = m.ClassroomName ?? "",
                Source = "Merkez",
            });
        }
        catch (Exception ex) { _logger.Error(ex, "Merkez duyurusu sınıf ekranlarına iletilemedi"); }
    }
}
