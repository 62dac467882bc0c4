/*
 * Runs a SignalR hub that admits clients described by a JSON "client" query parameter, checks them
 * against the local store, and keeps every live connection in a static dictionary keyed by
 * connection id. The dictionary is static because SignalR creates a new hub instance per call.
 * Connections join "classroom_{id}" groups and possibly "all_classrooms", and SendToClassroom and
 * SendToAll push "receiveAnnouncement" payloads to those groups. Client progress reports are
 * written through SyncRepository, then SyncEngine flushes them in the background without holding
 * up the hub call. ClientsChanged fires on every connect, disconnect and classroom join, and
 * disconnect times are kept per ClientId so the next connect can log the downtime.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using Business.Models;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Shared.Extensions;
using SolveRen.AnonTerminal.Shared.Models;
using Newtonsoft.Json;

namespace SolveRen.AnonTerminal.Core.Services.SignalR;

public class LocalAnonsHub : Hub
{
    private static readonly ILogger Logger = Log.ForContext<LocalAnonsHub>();
    /// <summary>
    /// Keyed by SignalR connection id, not ClientId, so one ClientId connected twice has two
    /// entries. Entries are added in OnConnectedAsync, removed in OnDisconnectedAsync, and changed
    /// in place by JoinClassroom.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConnectedClientInfo> Clients = new();

    // Reconnect tespiti için — son kopma zamanları (client bazlı, in-memory)
    // Key: ClientId, Value: son kopma zamanı
    private static readonly ConcurrentDictionary<int, DateTime> LastDisconnectByClient = new();

    /// <summary>Bağlantı süresini "0:05:23" yerine anlaşılır formatta gösterir.</summary>
    private static string FormatDuration(TimeSpan d)
    {
        if (d.TotalDays >= 1)
            return $"{(int)d.TotalDays}g {d.Hours}sa {d.Minutes}dk";
        if (d.TotalHours >= 1)
            return $"{(int)d.TotalHours}sa {d.Minutes}dk {d.Seconds}sn";
        if (d.TotalMinutes >= 1)
            return $"{d.Minutes}dk {d.Seconds}sn";
        return $"{d.Seconds}sn";
    }

    /// <summary>
    /// Raised synchronously inside hub callbacks, so a slow handler delays the connect, disconnect
    /// or join that raised it. It also fires after a disconnect of an unregistered connection, when
    /// the dictionary has not changed.
    /// </summary>
    public static event Action? ClientsChanged;

    /// <summary>MainViewModel real-time sayaç ve ClientsWindow için kullanılır.</summary>
    public static IReadOnlyList<ConnectedClientInfo> GetAllClients() => Clients.Values.ToList();
    public static int ConnectedCount => Clients.Count;
    /// <summary>
    /// Counts entries with CanReceiveAnnouncement set, the same flag that puts a connection into
    /// all_classrooms on connect.
    /// </summary>
    public static int ClassroomClientCount => Clients.Values.Count(c => c.CanReceiveAnnouncement);

    private readonly SyncRepository _syncRepo;
    private readonly Core.Services.Sync.SyncEngine _syncEngine;

    /// <summary>
    /// The static Clients dictionary hides the base Hub.Clients property, so this alias is the only
    /// way the send methods reach the connection groups.
    /// </summary>
    private IHubCallerClients HubClients => base.Clients;

    public LocalAnonsHub(SyncRepository syncRepo, Core.Services.Sync.SyncEngine syncEngine)
    {
        _syncRepo   = syncRepo;
        _syncEngine = syncEngine;
    }

    public override async Task OnConnectedAsync()
    {
        // The whole client description comes from one "client" query value holding JSON. If it is
        // missing, unparsable or deserializes to null, the connection is aborted before anything
        // is stored.
        var httpContext = Context.GetHttpContext();
        var clientParam = httpContext?.Request.Query["client"].ToString();

        if (string.IsNullOrEmpty(clientParam))
        {
            Logger.Warning("Client bağlantısı reddedildi — query string boş");
            Context.Abort();
            return;
        }

        ClientConnectionParam? param;
        try { param = JsonConvert.DeserializeObject<ClientConnectionParam>(clientParam); }
        catch
        {
            Logger.Warning("Client bağlantısı reddedildi — JSON parse hatası");
            Context.Abort();
            return;
        }

        if (param == null) { Context.Abort(); return; }

        // DB'den client doğrula
        Client? dbClient = null;
        // An id above zero wins over a username. If neither is given, or no row is found, dbClient
        // stays null and the client is still admitted using only its own parameters. Only a found
        // row marked banned is refused.
        if (param.ClientId > 0)
            dbClient = await _syncRepo.GetClientByIdAsync(param.ClientId);
        else if (!string.IsNullOrEmpty(param.Username))
            dbClient = await _syncRepo.GetClientByUsernameAsync(param.Username);

        // Banned client reddedilir
        if (dbClient != null && dbClient.IsBanned)
        {
            Logger.Warning("Client reddedildi (banned): {Username}", param.Username);
            Context.Abort();
            return;
        }

        // Classroom membership comes only from the database row, so a client with no matching row
        // joins no classroom group here and needs JoinClassroom.
        var classroomIds = dbClient?.GetClassroomIdList() ?? new List<int>();
        var remoteIp = httpContext?.Connection.RemoteIpAddress?.ToString() ?? "?";

        // ClientId and Type prefer the database values, while DisplayName and Username prefer what
        // the client sent. An unknown client without an id is stored with ClientId 0.
        var info = new ConnectedClientInfo
        {
            ClientId = dbClient?.Id ?? param.ClientId,
            ConnectionId = Context.ConnectionId,
            Type = dbClient?.ClientType ?? param.Type ?? "",
            ClassroomIds = classroomIds,
            DisplayName = param.DisplayName ?? dbClient?.DisplayName ?? "",
            Username = param.Username ?? dbClient?.UserName ?? "",
            IpAddress = remoteIp,
            AppVersion = param.Version,
            SchoolCode = param.SchoolCode,
            DesktopName = param.DesktopName,
        };

        // Stored before the group joins so that calls resolving this connection id see the entry
        // as early as possible.
        Clients[Context.ConnectionId] = info;

        // The group name format must match the one used in SendToClassroom and JoinClassroom, or
        // broadcasts miss these connections.
        foreach (var classroomId in info.ClassroomIds)
            await Groups.AddToGroupAsync(Context.ConnectionId, $"classroom_{classroomId}");

        if (info.CanReceiveAnnouncement)
            await Groups.AddToGroupAsync(Context.ConnectionId, "all_classrooms");

        // Reconnect tespiti: bu client daha önce kopmuştu mu?
        if (info.ClientId > 0 && LastDisconnectByClient.TryRemove(info.ClientId, out var lastDisc))
        {
            // TryRemove consumes the recorded disconnect, so only the first connect after each
            // disconnect is logged as a reconnect. Both timestamps come from DateTime.Now, so the
            // difference is in local time.
            var downtime = info.ConnectedAt - lastDisc;
            Logger.Information(
                "Client YENİDEN BAĞLANDI: {Name} (Id={Id}, Type={Type}, Rooms=[{Rooms}], IP={IP}, ConnId={ConnId}) — Kopuk kalma: {Downtime}, Önceki kopma: {LastDisc:yyyy-MM-dd HH:mm:ss}, Bağlantı zamanı: {ConnTime:yyyy-MM-dd HH:mm:ss}",
                info.DisplayName, info.ClientId, info.Type,
                string.Join(",", info.ClassroomIds), info.IpAddress, Context.ConnectionId,
                FormatDuration(downtime), lastDisc, info.ConnectedAt);
        }
        else
        {
            Logger.Information(
                "Client BAĞLANDI: {Name} (Id={Id}, Type={Type}, Rooms=[{Rooms}], IP={IP}, ConnId={ConnId}) — Bağlantı zamanı: {ConnTime:yyyy-MM-dd HH:mm:ss}, Toplam bağlı: {Count}",
                info.DisplayName, info.ClientId, info.Type,
                string.Join(",", info.ClassroomIds), info.IpAddress, Context.ConnectionId,
                info.ConnectedAt, Clients.Count);
        }

        // Raised only after registration and group joins, so listeners that call GetAllClients see
        // the new entry.
        ClientsChanged?.Invoke();
        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? ex)
    {
        if (Clients.TryRemove(Context.ConnectionId, out var removed))
        {
            // Recorded only for ClientId above zero, since clients stored with id 0 cannot be
            // matched on reconnect. SignalR drops a connection's group memberships on disconnect,
            // so only the dictionary needs cleanup here.
            var discAt = DateTime.Now;
            var duration = discAt - removed.ConnectedAt;

            // Reconnect tespiti için bu client'in son kopma zamanını kaydet
            if (removed.ClientId > 0)
                LastDisconnectByClient[removed.ClientId] = discAt;

            Logger.Information(
                "Client KOPTU: {Name} (Id={Id}, Type={Type}, IP={IP}, ConnId={ConnId}) — Kopma zamanı: {DiscTime:yyyy-MM-dd HH:mm:ss}, Oturum süresi: {Duration}, Sebep: {Reason}, Kalan bağlı: {Count}",
                removed.DisplayName, removed.ClientId, removed.Type, removed.IpAddress, Context.ConnectionId,
                discAt, FormatDuration(duration), ex?.Message ?? "normal kapanış", Clients.Count);
        }
        else
        {
            // No entry exists for this connection id, as for any connection that OnConnectedAsync
            // aborted before storing it.
            Logger.Warning("Client KOPTU ama kayıtlı değildi (ConnId={ConnId})", Context.ConnectionId);
        }
        ClientsChanged?.Invoke();
        return base.OnDisconnectedAsync(ex);
    }

    public async Task JoinClassroom(int classroomId, string? displayName = null)
    {
        // Group joins happen even when the connection has no dictionary entry. Only the tracked
        // classroom list and display name depend on the entry.
        var classroomGroup = $"classroom_{classroomId}";
        await Groups.AddToGroupAsync(Context.ConnectionId, classroomGroup);

        // Menü Classroom client: sınıfa katıldığında all_classrooms grubuna da eklenir
        await Groups.AddToGroupAsync(Context.ConnectionId, "all_classrooms");

        if (Clients.TryGetValue(Context.ConnectionId, out var client))
        {
            // The Contains check keeps a repeated join of the same classroom from adding
            // duplicates to ClassroomIds.
            if (!client.ClassroomIds.Contains(classroomId))
                client.ClassroomIds.Add(classroomId);
            if (!string.IsNullOrEmpty(displayName))
                client.DisplayName = displayName;
            ClientsChanged?.Invoke();
        }
    }

    public async Task SendToClassroom(int classroomId, string data)
    {
        // The payload is passed on as an opaque string, and only connections that joined this
        // exact group receive it.
        await HubClients.Group($"classroom_{classroomId}")
            .SendAsync("receiveAnnouncement", data);
    }

    public async Task SendToAll(string data)
    {
        // Reaches connections flagged on connect and every connection that has called
        // JoinClassroom.
        await HubClients.Group("all_classrooms").SendAsync("receiveAnnouncement", data);
    }

    /// <summary>Hub-initiated duyuru yanıtı — OutboundResponses'a kaydet.</summary>
    public async Task SendMovementResponse(StudentMovementResponse response)
    {
        // Sets the time on the server, replacing any ForverdedDate the client sent, before the
        // response is inserted.
        response.ForverdedDate = DateTime.Now;
        // Yanıtı lokal DB'ye kaydet
        await _syncRepo.InsertMovementResponseAsync(response);

        // DB kaydı sonrası yanıtları hemen gönder
        _ = Task.Run(async () =>
        {
            // Started as an unawaited task so the hub call returns right after the database
            // insert. Flush errors are caught and logged here, since nothing awaits the task.
            try
            {
                await _syncEngine.FlushOutboundResponsesNowAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "SendMovementResponse → FlushOutboundResponsesNow hata");
            }
        });
    }

    /// <summary>
    /// Client duyuruyu ekranda gösterdiğinde çağırır — forverdedDate kaydedilir.
    /// <paramref name="clientId"/> verilmezse <see cref="ResolveClientId"/> bağlantıdan çözer.
    /// </summary>
    public async Task ReportAnnouncementForverded(Guid movementGuidId, int clientId = 0)
    {
        // Returns early when no positive id is supplied and the connection has no stored ClientId
        // above zero, so nothing is written for unknown clients.
        var resolvedClientId = ResolveClientId(clientId);
        if (resolvedClientId <= 0)
        {
            Logger.Warning("ReportAnnouncementForverded: ClientId resolve edilemedi, atlanıyor (movement={Guid})", movementGuidId);
            return;
        }

        // Passes only forverdedDate. ReportAnnouncementSuccess passes only successDate for the
        // same movement and client pair, so the two reports can arrive in either order.
        await _syncRepo.UpsertMovementResponseAsync(
            movementGuidId,
            resolvedClientId,
            forverdedDate: DateTime.Now);
        Logger.Information("ReportAnnouncementForverded: movement={Guid}, client={ClientId}", movementGuidId, resolvedClientId);

        // Yanıtları hemen gönder — bkz. SendMovementResponse.
        _ = Task.Run(async () =>
        {
            // Same background flush as in SendMovementResponse, with errors only logged.
            try { await _syncEngine.FlushOutboundResponsesNowAsync(); }
            catch (Exception ex) { Logger.Warning(ex, "Forverded → FlushOutboundResponsesNow hata"); }
        });
    }

    /// <summary>
    /// Client duyuruyu ekranda tam olarak gösterdiğinde (animasyon sonu) çağırır — successDate kaydedilir.
    /// Bkz <see cref="ReportAnnouncementForverded"/> dokümantasyonu.
    /// </summary>
    public async Task ReportAnnouncementSuccess(Guid movementGuidId, int clientId = 0)
    {
        var resolvedClientId = ResolveClientId(clientId);
        if (resolvedClientId <= 0)
        {
            Logger.Warning("ReportAnnouncementSuccess: ClientId resolve edilemedi, atlanıyor (movement={Guid})", movementGuidId);
            return;
        }

        // Records only the success time for this movement and client pair.
        await _syncRepo.UpsertMovementResponseAsync(
            movementGuidId,
            resolvedClientId,
            successDate: DateTime.Now);
        Logger.Information("ReportAnnouncementSuccess: movement={Guid}, client={ClientId}", movementGuidId, resolvedClientId);

        // Yanıtları hemen gönder — bkz. SendMovementResponse.
        _ = Task.Run(async () =>
        {
            // Background flush so the client is not kept waiting on the sync engine.
            try { await _syncEngine.FlushOutboundResponsesNowAsync(); }
            catch (Exception ex) { Logger.Warning(ex, "Success → FlushOutboundResponsesNow hata"); }
        });
    }

    /// <summary>
    /// Client açıldığında bugünkü duyuruları çeker.
    /// <paramref name="clientId"/> verilmediğinde <see cref="ResolveClientId"/> ile fallback yapılır.
    /// </summary>
    public async Task<string> AnnouncementListToCurrentDate(int clientId = 0)
    {
        var resolvedClientId = ResolveClientId(clientId);
        if (resolvedClientId <= 0)
        {
            Logger.Warning("AnnouncementListToCurrentDate: ClientId resolve edilemedi, boş liste döndü");
            // Returns a JSON empty array rather than null or an empty string, so callers can
            // always parse the result as a list.
            return "[]";
        }

        // At most 200 of today's rows are returned for this client.
        var rows = await _syncRepo.GetTodayAnnouncementsForClientAsync(resolvedClientId, limit: 200);

        if (rows.Count == 0)
        {
            Logger.Information("AnnouncementListToCurrentDate: client={ClientId} için bugün anons yok", resolvedClientId);
            return "[]";
        }

        // Temp klasöründe kalan fotoları bul ve FotoFileData ile oku.
        // Yalnız anonsu yapılmamış ve ProcessDate son 20 dk içindeki satırlar için.
        var photoWindowCutoff = DateTime.Now.AddMinutes(-20);
        // Photos are looked up beside the executable in "temp". For example, at 10:20 the cutoff
        // is 10:00, so a row processed at 10:05 is checked and one processed at 09:55 is not.
        var tempDir = Path.Combine(AppContext.BaseDirectory, "temp");
        int enrichedCount = 0;

        var dtos = new List<LocalAnonsBroadcastDto>(rows.Count);
        foreach (var r in rows)
        {
            byte[]? photoBytes = null;
            // Yalnız hâlâ bekleyen satırlara enrichment uygula
            if (r.AnnouncementDate == null && r.ProcessDate >= photoWindowCutoff)
            {
                try
                {
                    // The "N" format writes the Guid as 32 hex digits without hyphens, which must
                    // match how the photo file was named when saved.
                    var fileName = $"{r.MovementGuidId:N}.jpg";
                    var filePath = Path.Combine(tempDir, fileName);
                    // A missing file or a failed read leaves photoBytes null, and the row is still
                    // returned, just without a photo.
                    if (File.Exists(filePath))
                    {
                        photoBytes = await File.ReadAllBytesAsync(filePath);
                        enrichedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Foto enrichment okuma hata: {Guid}", r.MovementGuidId);
                }
            }

            // Null URL and parent type fields become empty strings, while name fields and dates
            // are copied as they are.
            dtos.Add(new LocalAnonsBroadcastDto
            {
                Id                = r.Id,
                StudentId         = r.StudentId,
                ParentId          = r.ParentId,
                ParentType        = r.ParentType ?? "",
                ClassroomId       = r.ClassroomId,
                StudentImageUrl   = r.StudentImageUrl ?? "",
                StudentSoundUrl   = r.StudentSoundUrl ?? "",
                ParentImageUrl    = r.ParentImageUrl ?? "",
                MovementType      = r.MovementType,
                ParentFullName    = r.ParentFullName,
                StudentFullName   = r.StudentFullName,
                ClassroomName     = r.ClassroomName,
                ProcessDate       = r.ProcessDate,
                ForverdedDate     = r.ForverdedDate,
                AnnouncementDate  = r.AnnouncementDate,
                GuidId            = r.MovementGuidId,
                WebcamImageUrl    = r.WebcamImageUrl ?? "",
                FotoFileData      = photoBytes,
                // Buradan dönen tüm anonslar kaynak olarak "Kiosk" etiketlenir.
                Source            = "Kiosk",
            });
            // Memory cleanup
            photoBytes = null;
        }

        Logger.Information("AnnouncementListToCurrentDate: client={ClientId}, dönen={Count}, foto enrichment={Enriched}",
            resolvedClientId, dtos.Count, enrichedCount);
        // Newtonsoft writes the FotoFileData bytes as base64 strings, so photo-bearing rows can
        // make the result large.
        return JsonConvert.SerializeObject(dtos);
    }

    /// <summary>
    /// Açık <paramref name="suppliedClientId"/> varsa onu kullanır; yoksa SignalR
    /// connection ID'sine göre Hub Clients dictionary'den ClientId arar.
    /// </summary>
    private int ResolveClientId(int suppliedClientId)
    {
        // A supplied positive id is used as given, without checking it against the connection.
        // Otherwise the stored ClientId is returned, which can be 0 for an unknown client, and 0
        // is returned when the connection is not tracked.
        if (suppliedClientId > 0)
            return suppliedClientId;

        return Clients.TryGetValue(Context.ConnectionId, out var info)
            ? info.ClientId
            : 0;
    }
}
