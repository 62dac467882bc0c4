// Stand-in for the school's central server ("the centre") — issues [sign-in], [sync], [readers], [centre hub].
// Not the real centre: an in-memory copy of one school loaded from seed.json, answering the terminal's API
// (/api/..., ResultDtoV2 envelope), the SignalR hub /hubs/anons, uploaded files (/files/{name}) and the
// run endpoints /admin/state, /admin/tables/{reportName}, /admin/push/{userName}. Listens on 127.0.0.1 only.
// Tokens are signed with a key kept in token.key beside the program, so a restart keeps every sign-in;
// --token-lifetime N (seconds, 0 = never) lets them expire.
// Start: dotnet run --project stubs/Centre -- --port 5080 [--seed path] [--token-lifetime N]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("port", 5080);
var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
var keyPath = Path.Combine(AppContext.BaseDirectory, "token.key");
if (!File.Exists(keyPath)) File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
var centre = new Centre(File.ReadAllText(seedPath), $"http://127.0.0.1:{port}", File.ReadAllBytes(keyPath),
    builder.Configuration.GetValue("token-lifetime", 0));
builder.Services.AddSingleton(centre);
var app = builder.Build();

// Every request is printed; /api (except sign-in) and /hubs need a token the centre signed, unexpired.
app.Use(async (ctx, next) =>
{
    var req = ctx.Request;
    var summary = "";
    if (req.HasFormContentType) summary = $"[form {req.ContentLength} bayt]";
    else if (req.ContentLength > 0)
    {
        req.EnableBuffering();
        summary = await new StreamReader(req.Body, leaveOpen: true).ReadToEndAsync();
        req.Body.Position = 0;
        summary = summary.ReplaceLineEndings(" ");
        if (summary.Length > 160) summary = summary[..160] + "…";
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.Method} {req.Path}{req.QueryString} {summary}");
    var isLogin = req.Path.Equals("/api/Auth/ClientLogin", StringComparison.OrdinalIgnoreCase);
    if ((req.Path.StartsWithSegments("/api") && !isLogin) || req.Path.StartsWithSegments("/hubs"))
    {
        var auth = req.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : req.Query["access_token"].ToString();
        if (centre.ClientOf(token) is not { } client)
        {
            Console.WriteLine("  → 401 (geçersiz ya da süresi dolmuş token)");
            ctx.Response.StatusCode = 401;
            return;
        }
        centre.Tokens[token] = client;
        ctx.Items["client"] = client;
    }
    await next();
});

// ── Sign-in ──
app.MapPost("/api/Auth/ClientLogin", async (HttpRequest r) =>
{
    var b = await Centre.Body(r);
    var user = Centre.Str(b, "UserName");
    var pass = Centre.Str(b, "Password");
    JsonNode? c;
    lock (centre.Gate)
        c = centre.Rows("Sync-Clients").FirstOrDefault(x =>
            string.Equals(Centre.Str(x, "UserName"), user, StringComparison.OrdinalIgnoreCase) && Centre.Str(x, "Password") == pass)?.DeepClone();
    if (c is null || user == "") return Centre.Env(false, "Kullanıcı adı veya şifre hatalı");
    if (c["IsBanned"]?.GetValue<bool>() == true) return Centre.Env(false, "Bu terminal engellenmiş, giriş yapılamaz");
    var token = centre.IssueToken(c);
    centre.Tokens[token] = c;
    Console.WriteLine($"  → giriş: {Centre.Str(c, "UserName")} (Id={c["Id"]})");
    return Centre.Env(true, "Giriş başarılı", new JsonObject
    {
        ["Id"] = c["Id"]?.DeepClone(), ["ClientType"] = c["ClientType"]?.DeepClone(), ["ClassroomIds"] = c["ClassroomIds"]?.DeepClone(),
        ["LocationDescription"] = c["LocationDescription"]?.DeepClone(), ["DisplayName"] = c["DisplayName"]?.DeepClone(),
        ["SchoolCode"] = centre.SchoolCode, ["SchoolFullName"] = centre.SchoolFullName, ["SettingJson"] = c["SettingJson"]?.DeepClone(),
        ["UserName"] = c["UserName"]?.DeepClone(), ["Token"] = token, ["RefreshToken"] = RandomNumberGenerator.GetHexString(40),
    });
});

// ── Inbound sync: check-sync and the seven tables ──
app.MapGet("/api/Sync/check-sync", () =>
{
    lock (centre.Gate)
        return Centre.Env(true, "", Centre.Reports.Select(n => new
        {
            ReportName = n, ReportValue = centre.Tables[n].Rows.Count.ToString(), UpdateTime = centre.Tables[n].Time,
        }).ToList());
});
app.MapGet("/api/sync/{name}", (string name) =>
{
    // SyncEngine asks Sync-Classroom / Sync-AppSetting for the reports Sync-Classrooms / Sync-AppSettings.
    var report = Centre.Report(name) ?? Centre.Report(name + "s");
    if (report is null) return Centre.Env(false, $"{name} bulunamadı");
    lock (centre.Gate) return Centre.Env(true, "", centre.Tables[report].Rows.DeepClone());
});

// ── Outbound: rows are kept by their GUID; the reply lists the GUIDs accepted ──
app.MapPost("/api/sync/Sync-StudentMovement", async (HttpRequest r) => centre.Accept("movements", "GuidId", await Centre.Body(r)));
app.MapPost("/api/sync/Sync-StudentMovementResponse", async (HttpRequest r) => centre.Accept("responses", "RowGuidId", await Centre.Body(r)));
app.MapPost("/api/sync/Sync-StaffMovement", async (HttpRequest r) => centre.Accept("staffMovements", "RowGuidId", await Centre.Body(r)));
app.MapPost("/api/anons/StudentSmsV2", async (HttpRequest r) =>
{
    if (await Centre.Body(r) is not JsonObject sms) return Centre.Env(false, "Geçersiz SMS isteği");
    lock (centre.Gate)
    {
        var studentId = Centre.Str(sms, "StudentId");
        if (!centre.Rows("Sync-AnnouncemetData").Any(x => Centre.Str(x, "StudentId") == studentId))
            return Centre.Env(false, $"Öğrenci bulunamadı: {studentId}");
        sms["ReceivedAt"] = DateTime.Now;
        centre.Sms.Add(sms);
    }
    return Centre.Env(true, "SMS kuyruğa alındı");
});

// ── Photo upload ──
app.MapPost("/api/File/AddImageV2", async (HttpRequest r) =>
{
    var name = Path.GetFileName(r.Query["fileName"].ToString());
    var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files["file"] : null;
    if (file is null || name == "") return Centre.Env(false, "Dosya bulunamadı");
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    centre.Files[name] = (r.Query["folder"].ToString(), ms.ToArray());
    var url = $"{centre.BaseUrl}/files/{Uri.EscapeDataString(name)}";
    Console.WriteLine($"  → dosya kaydedildi: {name} ({ms.Length} bayt)");
    return Centre.Env(true, "Dosya yüklendi", url);
});
app.MapGet("/files/{name}", (string name) =>
    centre.Files.TryGetValue(name, out var f) ? Results.File(f.Bytes, name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg") : Results.NotFound());

// ── Readers, kept per terminal (ClientId) ──
app.MapGet("/api/sync/Sync-ReaderDevices/{clientId:int}", (int clientId) =>
{
    lock (centre.Gate)
        return Centre.Env(true, "", new JsonArray(centre.Readers.Where(x => Centre.Str(x, "ClientId") == clientId.ToString()).Select(x => x.DeepClone()).ToArray()));
});
app.MapPost("/api/client/ReaderDeviceV2/add", async (HttpContext ctx) =>
{
    if (await Centre.Body(ctx.Request) is not JsonObject d) return Centre.Env(false, "Geçersiz okuyucu");
    lock (centre.Gate)
    {
        if (!Guid.TryParse(Centre.Str(d, "GuidId"), out var g) || g == Guid.Empty) d["GuidId"] = (g = Guid.NewGuid()).ToString();
        if (centre.FindReader(g) is not null) return Centre.Env(false, "Bu okuyucu zaten kayıtlı");
        d["Id"] = centre.NextReaderId++;
        if (!int.TryParse(Centre.Str(d, "ClientId"), out var cid) || cid <= 0) d["ClientId"] = ((JsonNode)ctx.Items["client"]!)["Id"]!.DeepClone();
        centre.AddDoorTimes(d, d["ReaderDeviceDoorTimes"] as JsonArray ?? []);
        centre.Readers.Add(d);
        return Centre.Env(true, "Okuyucu eklendi", d.DeepClone());
    }
});
app.MapPut("/api/client/ReaderDeviceV2/update", async (HttpRequest r) =>
{
    if (await Centre.Body(r) is not JsonObject d) return Centre.Env(false, "Geçersiz okuyucu");
    lock (centre.Gate)
    {
        var old = Guid.TryParse(Centre.Str(d, "GuidId"), out var g) ? centre.FindReader(g) : null;
        if (old is null) return Centre.Env(false, "Okuyucu bulunamadı");
        d["Id"] = old["Id"]!.DeepClone();
        if (Centre.Str(d, "ClientId") is "" or "0") d["ClientId"] = old["ClientId"]?.DeepClone();
        d["ReaderDeviceDoorTimes"] = old["ReaderDeviceDoorTimes"]!.DeepClone();
        centre.Readers[centre.Readers.IndexOf(old)] = d;
        return Centre.Env(true, "Okuyucu güncellendi", d.DeepClone());
    }
});
// ReaderApiService falls back to GET on the same route for removal, so both verbs remove.
app.MapMethods("/api/client/ReaderDeviceV2/{guid:guid}", ["DELETE", "GET"], (Guid guid) =>
{
    lock (centre.Gate)
    {
        var old = centre.FindReader(guid);
        if (old is null) return Centre.Env(false, "Okuyucu bulunamadı");
        centre.Readers.Remove(old);
        return Centre.Env(true, "Okuyucu silindi");
    }
});
app.MapPost("/api/client/ReaderDeviceV2/AddDoorTimes", async (HttpRequest r) =>
{
    if (await Centre.Body(r) is not JsonArray times) return Centre.Env(false, "Liste bekleniyor");
    lock (centre.Gate)
    {
        // Door times name their reader by the reader's GuidId (or its Id); all must exist before any is stored.
        JsonNode? ReaderOf(JsonNode? t) =>
            (Guid.TryParse(Centre.Str(t, "GuidId"), out var g) && g != Guid.Empty ? centre.FindReader(g) : null)
            ?? centre.Readers.FirstOrDefault(x => Centre.Str(x, "Id") == Centre.Str(t, "ReaderDeviceId"));
        if (times.Any(t => ReaderOf(t) is null)) return Centre.Env(false, "Okuyucu bulunamadı");
        var saved = new JsonArray();
        foreach (var t in times.ToList())
        {
            times.Remove(t);
            centre.AddDoorTimes(ReaderOf(t)!, new JsonArray(t));
            saved.Add(t!.DeepClone());
        }
        return Centre.Env(true, $"{saved.Count} kapı saati eklendi", saved);
    }
});
app.MapDelete("/api/client/ReaderDeviceV2/DoorTime/{id:int}", (int id) =>
{
    lock (centre.Gate)
        foreach (var reader in centre.Readers)
            if (reader["ReaderDeviceDoorTimes"] is JsonArray list && list.FirstOrDefault(t => Centre.Str(t, "Id") == id.ToString()) is { } t)
            {
                list.Remove(t);
                return Centre.Env(true, "Kapı saati silindi");
            }
    return Centre.Env(false, "Kapı saati bulunamadı");
});

// ── Run endpoints (no token) ──
app.MapGet("/admin/state", () =>
{
    lock (centre.Gate)
        return Results.Json(new
        {
            centre.SchoolCode, centre.SchoolFullName,
            Tables = Centre.Reports.ToDictionary(n => n, n => new { centre.Tables[n].Time, Rows = centre.Tables[n].Rows.DeepClone() }),
            Movements = Centre.Values(centre.Received["movements"]), Responses = Centre.Values(centre.Received["responses"]),
            StaffMovements = Centre.Values(centre.Received["staffMovements"]), Sms = new JsonArray(centre.Sms.Select(x => x.DeepClone()).ToArray()),
            Photos = centre.Files.Select(f => new { Name = f.Key, f.Value.Folder, Size = f.Value.Bytes.Length, Url = $"{centre.BaseUrl}/files/{Uri.EscapeDataString(f.Key)}" }),
            Readers = new JsonArray(centre.Readers.Select(x => x.DeepClone()).ToArray()),
            SignedIn = centre.Tokens.Where(t => centre.ClientOf(t.Key) != null).Select(t => Centre.Str(t.Value, "UserName")).Distinct(),
            HubClients = centre.HubClients.ToDictionary(h => h.Key, h => new { h.Value.ConnectionId, h.Value.Model }),
        }, Centre.Json);
});
app.MapPost("/admin/tables/{reportName}", async (string reportName, HttpRequest r) =>
{
    var report = Centre.Report(reportName);
    if (report is null) return Centre.Env(false, $"Bilinmeyen tablo: {reportName}");
    if (await Centre.Body(r) is not JsonArray rows) return Centre.Env(false, "Liste bekleniyor");
    lock (centre.Gate)
    {
        var time = Centre.Now();
        if (time <= centre.Tables[report].Time) time = centre.Tables[report].Time.AddSeconds(1);
        centre.Tables[report] = (rows, time);
        Console.WriteLine($"  → {report} değişti: {rows.Count} satır, UpdateTime {time:s}");
        return Centre.Env(true, $"{report} güncellendi", new { ReportName = report, UpdateTime = time, Count = rows.Count });
    }
});
app.MapPost("/admin/push/{userName}", async (string userName, HttpRequest r, IHubContext<AnonsHub> hub) =>
{
    var dto = await Centre.Body(r);
    if (dto is null) return Centre.Env(false, "Geçersiz duyuru");
    if (!centre.HubClients.TryGetValue(userName, out var h)) return Centre.Env(false, $"Bağlı terminal bulunamadı: {userName}");
    await hub.Clients.Client(h.ConnectionId).SendAsync("ReceiveAnnouncement", dto);
    Console.WriteLine($"  → ReceiveAnnouncement gönderildi: {userName} ({h.ConnectionId})");
    return Centre.Env(true, "Duyuru gönderildi", h.ConnectionId);
});

app.MapHub<AnonsHub>("/hubs/anons");
Console.WriteLine($"Merkez taklidi: http://127.0.0.1:{port}/api  hub: /hubs/anons  seed: {seedPath}");
app.Run();

/// <summary>Client model the terminal registers on the hub (Business.Models.ClientModel).</summary>
public record ClientModel(string? Username, string? SchoolCode, string? SchoolFullName, string? DisplayName, string? Type, string? Version, string? DesktopName);

/// <summary>The centre's hub: terminals register themselves; /admin/push sends them announcements.</summary>
public class AnonsHub(Centre centre) : Hub
{
    public bool RegisterClient(ClientModel model)
    {
        var client = Context.GetHttpContext()?.Items["client"] as JsonNode;
        var user = Centre.Str(client, "UserName");
        if (!string.Equals(model.Username ?? user, user, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"  → hub kaydı reddedildi: {model.Username} token {user} için");
            return false;
        }
        centre.HubClients[user] = (Context.ConnectionId, model);
        Console.WriteLine($"  → hub kaydı: {user} ({model.Type} {model.Version}, {model.DesktopName}) bağlantı {Context.ConnectionId}");
        return true;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var h in centre.HubClients.Where(h => h.Value.ConnectionId == Context.ConnectionId))
        {
            centre.HubClients.TryRemove(h.Key, out _);
            Console.WriteLine($"  → hub bağlantısı koptu: {h.Key}");
        }
        return base.OnDisconnectedAsync(exception);
    }
}

/// <summary>Everything the stand-in holds, in memory; Gate guards the tables, readers and received rows.</summary>
public class Centre
{
    public static readonly string[] Reports = ["Sync-AnnouncemetData", "Sync-Classrooms", "Sync-AppSettings", "Sync-Clients",
        "Sync-Personnels", "Sync-ClassroomAnnouncementTimeIntervals", "Sync-StudentAnnouncementClass"];
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public readonly object Gate = new();
    public readonly string SchoolCode, SchoolFullName, BaseUrl;
    public readonly Dictionary<string, (JsonArray Rows, DateTime Time)> Tables = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Dictionary<Guid, JsonNode>> Received = new()
        { ["movements"] = [], ["responses"] = [], ["staffMovements"] = [] };
    public readonly List<JsonNode> Sms = [];
    public readonly List<JsonNode> Readers = [];
    /// <summary>Tokens seen in this run (signed in, or used after a restart), for /admin/state.</summary>
    public readonly ConcurrentDictionary<string, JsonNode> Tokens = new();
    readonly byte[] _tokenKey;
    readonly int _tokenLifetimeSeconds;
    public readonly ConcurrentDictionary<string, (string Folder, byte[] Bytes)> Files = new(StringComparer.OrdinalIgnoreCase);
    public readonly ConcurrentDictionary<string, (string ConnectionId, ClientModel Model)> HubClients = new(StringComparer.OrdinalIgnoreCase);
    public int NextReaderId = 1, NextDoorTimeId = 1;

    public Centre(string seedJson, string baseUrl, byte[] tokenKey, int tokenLifetimeSeconds)
    {
        BaseUrl = baseUrl;
        (_tokenKey, _tokenLifetimeSeconds) = (tokenKey, tokenLifetimeSeconds);
        var seed = JsonNode.Parse(seedJson, NodeOptions)!;
        SchoolCode = Str(seed, "SchoolCode");
        SchoolFullName = Str(seed, "SchoolFullName");
        foreach (var n in Reports)
            Tables[n] = ((seed["Tables"]?[n] as JsonArray)?.DeepClone() as JsonArray ?? [], Now());
    }

    public IEnumerable<JsonNode> Rows(string report) => Tables[report].Rows.OfType<JsonNode>();

    /// <summary>"clientId.expiry.signature": checked with the key alone, so it holds across restarts.</summary>
    public string IssueToken(JsonNode client)
    {
        var expires = _tokenLifetimeSeconds > 0 ? DateTimeOffset.UtcNow.AddSeconds(_tokenLifetimeSeconds).ToUnixTimeSeconds() : 0;
        var body = $"{Str(client, "Id")}.{expires}";
        return $"{body}.{Sign(body)}";
    }

    /// <summary>The client a token names, if this centre's key signed it and it has not expired.</summary>
    public JsonNode? ClientOf(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || !long.TryParse(parts[1], out var expires)) return null;
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign($"{parts[0]}.{parts[1]}")), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        if (expires != 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expires) return null;
        lock (Gate) return Rows("Sync-Clients").FirstOrDefault(c => Str(c, "Id") == parts[0])?.DeepClone();
    }

    string Sign(string body) => Convert.ToHexString(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(body)));

    public JsonNode? FindReader(Guid g) => Readers.FirstOrDefault(x => Guid.TryParse(Str(x, "GuidId"), out var rg) && rg == g);

    /// <summary>Gives each door time a centre id and ties it to the reader (server id and GuidId).</summary>
    public void AddDoorTimes(JsonNode reader, JsonArray times)
    {
        if (reader["ReaderDeviceDoorTimes"] is not JsonArray list) reader["ReaderDeviceDoorTimes"] = list = [];
        foreach (var t in times.ToList())
        {
            times.Remove(t);
            if (t is null) continue;
            if (!int.TryParse(Str(t, "Id"), out var id) || id <= 0) t["Id"] = NextDoorTimeId++;
            t["ReaderDeviceId"] = reader["Id"]!.DeepClone();
            t["GuidId"] = reader["GuidId"]!.DeepClone();
            if (!list.Contains(t)) list.Add(t);
        }
    }

    /// <summary>Stores each row of a posted list under its GUID; a row without one is not accepted.</summary>
    public IResult Accept(string kind, string guidField, JsonNode? body)
    {
        if (body is not JsonArray rows) return Env(false, "Liste bekleniyor");
        var accepted = new List<string>();
        lock (Gate)
            foreach (var row in rows)
                if (Guid.TryParse(Str(row, guidField), out var g) && g != Guid.Empty)
                {
                    Received[kind][g] = row!.DeepClone();
                    accepted.Add(g.ToString());
                }
        Console.WriteLine($"  → {kind}: {accepted.Count}/{rows.Count} kabul edildi");
        return Env(true, $"{accepted.Count}/{rows.Count} kayıt alındı", accepted);
    }

    public static IResult Env(bool success, string message, object? payload = null) =>
        Results.Json(new { success, message, payload }, Json);

    public static async Task<JsonNode?> Body(HttpRequest r)
    {
        try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync(), NodeOptions); }
        catch (JsonException) { return null; }
    }

    public static string Str(JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";

    public static string? Report(string name) => Reports.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static JsonArray Values(Dictionary<Guid, JsonNode> rows) => new(rows.Values.Select(x => x.DeepClone()).ToArray());

    /// <summary>Local time to the second, as the centre's UpdateTime values are compared with the terminal's.</summary>
    public static DateTime Now() { var n = DateTime.Now; return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second); }
}
