/*
 * A local SQLite store that mirrors central data, holds the terminal's own records until they
 * reach the central server, and keeps card reader configuration. Central tables are replaced
 * wholesale by Sync*Async calls inside the caller's transaction. Student movements, screen
 * responses, staff movements, photo uploads and SyncQueue rows carry a Transferred or Status flag:
 * the sender reads them with the GetSyncReady or pending queries and flips them with the Mark
 * methods afterwards. A student movement is held back while its photo is Pending and released once
 * the upload is marked Uploaded or Failed.
 */
using System.Data;
using Business.Models;
using Dapper;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Shared.Extensions;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Data.Local;

/// <summary>SyncQueue satırı — merkeze gönderilemeyen kayıt.</summary>
public class SyncQueueItem
{
    public int Id { get; set; }
    public string PayloadType { get; set; } = "";
    public string Payload { get; set; } = "";
    /// <summary>
    /// New rows start as Pending, and only Pending rows are returned by DequeuePendingSyncAsync.
    /// </summary>
    public string Status { get; set; } = "Pending";
    /// <summary>
    /// Incremented on every status write, whatever the status.
    /// </summary>
    public int TryCount { get; set; }
    public string? LastError { get; set; }
}

/// <summary>
/// Yerel SQLite deposu: merkezden senkronlanan tablolar, hareketler, giden kuyruklar, okuyucular.
/// Her çağrı kendi bağlantısını açar; Sync*Async metotları çağıranın transaction'ında yazar.
/// Zamanlar 'yyyy-MM-ddTHH:mm:ss.fff' metni olarak yazılır (SQL'de strftime ile), böylece
/// metin karşılaştırması zaman sırasıyla aynıdır.
/// </summary>
public class SyncRepository(SqliteDatabase db)
{
    /// <summary>Foto kuyruğu ve hareketin foto durumu değerleri.</summary>
    public const string PhotoPending = "Pending", PhotoUploaded = "Uploaded", PhotoFailed = "Failed";
    /// <summary>SMS bekleyen hareketin SmsStatus değeri.</summary>
    public const string SmsPending = "Pending";

    private readonly SqliteDatabase _db = db;
    private readonly ILogger _logger = Log.ForContext<SyncRepository>();

    /// <summary>Yeni bir bağlantıyla sorguyu çalıştırır ve satırları liste olarak döner.</summary>
    private async Task<List<T>> QueryListAsync<T>(string sql, object? param = null)
    {
        // Each helper opens and disposes its own connection, so these calls never share a
        // transaction. Methods that need atomic changes open their own connection and transaction.
        await using var conn = _db.CreateConnection();
        // Dapper's AsList returns the buffered list itself when it already is one, instead of
        // copying it.
        return (await conn.QueryAsync<T>(sql, param)).AsList();
    }

    /// <summary>Yeni bir bağlantıyla ilk satırı döner; yoksa null.</summary>
    private async Task<T?> QueryFirstAsync<T>(string sql, object? param = null)
    {
        await using var conn = _db.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<T>(sql, param);
    }

    /// <summary>Yeni bir bağlantıyla komutu çalıştırır; etkilenen satır sayısını döner.</summary>
    private async Task<int> ExecuteAsync(string sql, object? param = null)
    {
        await using var conn = _db.CreateConnection();
        return await conn.ExecuteAsync(sql, param);
    }

    // TimeSpan sütunları metin ("08:00:00") olarak okunur; Dapper bunu kendisi çeviremez.
    static SyncRepository() => SqlMapper.AddTypeHandler(new TimeSpanHandler());

    /// <summary>
    /// Dapper type handlers are global, so this also governs TimeSpan values in every other Dapper
    /// call in the process.
    /// </summary>
    private sealed class TimeSpanHandler : SqlMapper.TypeHandler<TimeSpan>
    {
        /// <summary>
        /// Writes the invariant "c" form, e.g. 8 hours → 08:00:00, which Parse reads back
        /// unchanged.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, TimeSpan value) => parameter.Value = value.ToString("c");
        /// <summary>
        /// Reads the stored text back, e.g. 07:30:00 → 7 h 30 min.
        /// </summary>
        public override TimeSpan Parse(object value) => TimeSpan.Parse(value.ToString()!);
    }

    /// <summary>
    /// Parameters for these columns are wrapped in T() when Insert builds VALUES. Matching is
    /// case-sensitive, so names must be written exactly as in the column lists. A time column left
    /// out here is stored without the strftime normalisation and may not compare as text with the
    /// others.
    /// </summary>
    private static readonly HashSet<string> TimeColumns =
    [
        "CreateDate", "EndDate", "UpdateTime", "LocalUpdateTime", "MovementTime", "CreatedAt",
        "LastTryAt", "ForverdedDate", "AnnouncementDate", "ProcessDate", "UpdatedAt",
    ];

    /// <summary>Parametreyi saklanan zaman biçimine çeviren SQL ifadesi.</summary>
    private static string T(string param) => $"strftime('%Y-%m-%dT%H:%M:%f', @{param})";

    /// <summary>
    /// Splits a comma list and trims each name, e.g. "Id, Name" → ["Id", "Name"].
    /// </summary>
    private static string[] Cols(string cols) => cols.Split(',', StringSplitOptions.TrimEntries);
    private static string Val(string col) => TimeColumns.Contains(col) ? T(col) : "@" + col;
    private static string Insert(string table, string cols) =>
        $"INSERT INTO {table} ({cols}) VALUES ({string.Join(", ", Cols(cols).Select(Val))})";

    private const string StudentDataCols = "Id, StudentId, ClassroomId, ClassroomName, StudentImageUrl, StudentSoundUrl, AnnouncementClass, StudentNameSurname, StudentParentId, ParentId, ParentNameSurname, ParentMobilePhone, ParentImageUrl, ParentIsActive, ParentType, SendSms, IsParent, CardNumber, Password";
    private const string ClientCols = "Id, ClientType, ClassroomIds, LocationDescription, DisplayName, SettingJson, UserName, Password, IsMapped, IsPasswordRequired, IsBanned";
    private const string PersonnelCols = "Id, Name, Surname, MobilePhone, ImageUrl, IsActive, AccessNumber, Password, ClassroomTeacherId";
    /// <summary>
    /// Leaves out Id so the update can set every column except the key, and the insert can prepend
    /// Id itself.
    /// </summary>
    private const string ReaderCols = "ClientId, CihazTanimi, KapiCalismaSekli, CihazModel, CihazVersion, CihazId, BaglantiSekli, BaglantiPort, Baudrate, BaglantiIp, BaglantiIpPort, BaglantiTimeOut, RoleTimeMs, ZamanKontrolAktif, TetikCihazId, TetikCihaziKendisi, Aktif, GecisYetkiTuru, OkuyucuTipi, RoleVarMi, BaglantiSifresi, BipActive, AnonsAktif, KapiAcmaAktif, OkuyucuUzerindeRoleSuresiniBeklet, GuidId";
    private const string DoorTimeCols = "Id, ReaderDeviceId, GuidId, DayName, StartTime, EndTime, IsActive, GroupName";
    /// <summary>
    /// Has no Id because SQLite assigns it and InsertStudentMovementAsync reads it back.
    /// </summary>
    private const string MovementCols = "StudentId, ParentId, ParentType, ClassroomId, StudentImageUrl, StudentSoundUrl, ParentImageUrl, CreateDate, MovementType, MovementSelect, ParentFullName, StudentFullName, ClassroomName, GuidId, WebcamImageUrl, Transferred, PhotoUploadStatus, SmsStatus, ReaderType, StudentParentId, AccessNumber";

    // Merkezin kimliği olmayan (Id=0) okuyucuya SQLite yeni kimlik verir; aynı kimlik gelirse satır yenilenir.
    private static readonly string ReaderInsertSql =
        Insert("ReaderDevices", "Id, " + ReaderCols).Replace("INSERT", "INSERT OR REPLACE").Replace("VALUES (@Id", "VALUES (NULLIF(@Id, 0)");
    /// <summary>
    /// Sets every ReaderCols column by Id. A device whose Id matches no row changes nothing and
    /// inserts nothing.
    /// </summary>
    private static readonly string ReaderUpdateSql =
        $"UPDATE ReaderDevices SET {string.Join(", ", Cols(ReaderCols).Select(c => $"{c} = @{c}"))} WHERE Id = @Id";
    private static readonly string DoorTimeInsertSql = Insert("ReaderDeviceDoorTimes", DoorTimeCols);

    // ═══ Senkron tablolar: çağıranın transaction'ında silinip yeniden yazılır ═══

    private static async Task ReplaceAsync<T>(string table, string cols, IEnumerable<T> rows, IDbConnection conn, IDbTransaction tx)
    {
        // Deletes all rows, then runs the INSERT once per element of rows. Because both steps
        // share the caller's transaction, other connections see either the old table or the
        // complete new one after commit. An empty rows list leaves the table empty.
        await conn.ExecuteAsync($"DELETE FROM {table}", transaction: tx);
        await conn.ExecuteAsync(Insert(table, cols), rows, tx);
    }

    /// <summary>
    /// These Sync methods need an open connection and a transaction from the caller; nothing here
    /// commits or rolls back.
    /// </summary>
    public Task SyncAnnouncementDataAsync(IEnumerable<AnnouncemetStudentData> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("AnnouncemetStudentData", StudentDataCols, rows, conn, tx);

    public Task SyncClassroomsAsync(IEnumerable<Classroom> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("Classrooms", "Id, Name, StudentCount", rows, conn, tx);

    public Task SyncAppSettingsAsync(IEnumerable<AppSetting> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("AppSettings", "Id, SetKey, SetValue, IsActive", rows, conn, tx);

    public Task SyncClientsAsync(IEnumerable<Client> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("Clients", ClientCols, rows, conn, tx);

    public Task SyncPersonnelsAsync(IEnumerable<Personnel> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("Personnels", PersonnelCols, rows, conn, tx);

    public Task SyncClassroomTimeIntervalsAsync(IEnumerable<ClassroomAnnouncementTimeInterval> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("ClassroomAnnouncementTimeIntervals", "Id, DayName, StartTime, EndTime, ClassroomId, EndDate, IsActive, GroupName", rows, conn, tx);

    public Task SyncStudentAnnouncementClassAsync(IEnumerable<StudentAnnouncementClass> rows, IDbConnection conn, IDbTransaction tx) =>
        ReplaceAsync("StudentAnnouncementClass", "Id, StartTime, EndTime, StudentId, ClassroomId", rows, conn, tx);

    /// <summary>Raporun merkezdeki UpdateTime'ını çağıranın transaction'ında yazar.</summary>
    public Task UpsertAppReportAsync(string reportName, DateTime updateTime, string? reportValue, IDbConnection conn, IDbTransaction tx) =>
        conn.ExecuteAsync(
            $"""
            INSERT INTO AppReports (ReportName, ReportValue, UpdateTime, LocalUpdateTime)
            VALUES (@ReportName, @ReportValue, {T("UpdateTime")}, {T("Now")})
            ON CONFLICT (ReportName) DO UPDATE SET ReportValue = excluded.ReportValue,
                UpdateTime = excluded.UpdateTime, LocalUpdateTime = excluded.LocalUpdateTime
            """,
            new { ReportName = reportName, ReportValue = reportValue, UpdateTime = updateTime, Now = DateTime.Now }, tx);

    /// <summary>ReportName → UpdateTime (büyük/küçük harf duyarsız).</summary>
    public async Task<Dictionary<string, DateTime>> GetAppReportsMapAsync()
    {
        await using var conn = _db.CreateConnection();
        var rows = await conn.QueryAsync<AppReport>("SELECT ReportName, UpdateTime FROM AppReports");
        // Keys ignore case, so a lookup matches however the caller spells the report name.
        var map = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows) map[r.ReportName] = r.UpdateTime;
        return map;
    }

    // ═══ Okunanlar: istemciler, kart akışı ═══

    public Task<Client?> GetClientByIdAsync(int id) =>
        QueryFirstAsync<Client>("SELECT * FROM Clients WHERE Id = @id", new { id });

    /// <summary>
    /// If several clients share a user name, the first row SQLite returns is used.
    /// </summary>
    public Task<Client?> GetClientByUsernameAsync(string username) =>
        QueryFirstAsync<Client>("SELECT * FROM Clients WHERE UserName = @username", new { username });

    /// <summary>Kart numarasına bağlı öğrenci-veli satırı.</summary>
    public Task<AnnouncemetStudentData?> GetStudentParentByCardAsync(string cardNumber) =>
        QueryFirstAsync<AnnouncemetStudentData>(
            "SELECT * FROM AnnouncemetStudentData WHERE CardNumber = @cardNumber ORDER BY ParentIsActive DESC, Id LIMIT 1", new { cardNumber });

    /// <summary>Erişim numarasıyla aktif personel.</summary>
    public Task<Personnel?> GetActivePersonnelByAccessNumberAsync(string accessNumber) =>
        QueryFirstAsync<Personnel>(
            "SELECT * FROM Personnels WHERE AccessNumber = @accessNumber AND IsActive = 1 LIMIT 1", new { accessNumber });

    /// <summary>Sınıfın anons zaman aralıkları (IsActive ve EndDate süzülmez; çağıran karar verir).</summary>
    public Task<List<ClassroomAnnouncementTimeInterval>> GetClassroomTimeIntervalsAsync(int classroomId) =>
        QueryListAsync<ClassroomAnnouncementTimeInterval>("SELECT * FROM ClassroomAnnouncementTimeIntervals WHERE ClassroomId = @classroomId", new { classroomId });

    /// <summary>Öğrencinin başka bir sınıfa anons edildiği zaman pencereleri.</summary>
    public Task<List<StudentAnnouncementClass>> GetStudentAnnouncementClassesAsync(int studentId) =>
        QueryListAsync<StudentAnnouncementClass>("SELECT * FROM StudentAnnouncementClass WHERE StudentId = @studentId", new { studentId });

    // ═══ Öğrenci hareketleri ═══

    /// <summary>Hareketi kaydeder; m.Id yeni satırın kimliğini alır.</summary>
    public async Task InsertStudentMovementAsync(StudentMovement m)
    {
        await using var conn = _db.CreateConnection();
        // RETURNING Id yields the new key from the same statement, so the caller's object gets its
        // local Id without a second query.
        m.Id = await conn.ExecuteScalarAsync<int>(Insert("StudentMovements", MovementCols) + " RETURNING Id", m);
    }

    /// <summary>Hareketin fotoğrafı yüklenene kadar hareket merkeze gönderilmez.</summary>
    public Task MarkMovementPhotoPendingAsync(Guid movementGuid) =>
        ExecuteAsync("UPDATE StudentMovements SET PhotoUploadStatus = @s WHERE GuidId = @movementGuid",
            new { s = PhotoPending, movementGuid });

    /// <summary>Gönderilmemiş ve fotoğrafı beklemede olmayan hareketler.</summary>
    public Task<List<StudentMovement>> GetSyncReadyMovementsAsync() =>
        QueryListAsync<StudentMovement>("SELECT * FROM StudentMovements WHERE Transferred = 0 AND IFNULL(PhotoUploadStatus, '') <> @p ORDER BY CreateDate", new { p = PhotoPending });

    public async Task MarkMovementsTransferredByGuidsAsync(List<Guid> guids)
    {
        // Skipped for an empty list so no statement runs. Dapper expands IN @guids into one
        // parameter per GUID.
        if (guids.Count == 0) return;
        await ExecuteAsync("UPDATE StudentMovements SET Transferred = 1 WHERE GuidId IN @guids", new { guids });
    }

    /// <summary>
    /// Sorted by CreateDate, whose ISO text sorts chronologically, so SMS go out oldest first.
    /// </summary>
    public Task<List<StudentMovement>> GetSmsReadyMovementsAsync() =>
        QueryListAsync<StudentMovement>("SELECT * FROM StudentMovements WHERE SmsStatus = @s ORDER BY CreateDate", new { s = SmsPending });

    public Task MarkSmsStatusAsync(Guid movementGuid, string status) =>
        ExecuteAsync("UPDATE StudentMovements SET SmsStatus = @status WHERE GuidId = @movementGuid", new { status, movementGuid });

    /// <summary>
    /// İstemcinin sınıflarına ait bugünkü hareketler, o istemcinin yanıt tarihleriyle (varsa), yeniden eskiye.
    /// </summary>
    public async Task<List<TodayAnnouncementRow>> GetTodayAnnouncementsForClientAsync(int clientId, int limit)
    {
        // An unknown client, or one with no classroom ids, returns an empty list without querying
        // movements.
        var client = await GetClientByIdAsync(clientId);
        var classroomIds = client?.GetClassroomIdList() ?? [];
        if (classroomIds.Count == 0) return [];

        await using var conn = _db.CreateConnection();
        // The correlated subquery picks this client's newest response (highest Id) for each
        // movement, so a movement with several responses still yields one row, and one without a
        // response gets null dates. The today value is local midnight, so only movements created
        // since 00:00 local time count.
        return (await conn.QueryAsync<TodayAnnouncementRow>(
            $"""
            SELECT m.Id, @clientId AS ClientId, m.CreateDate AS ProcessDate, r.ForverdedDate, r.AnnouncementDate,
                   m.GuidId AS MovementGuidId, r.RowGuidId, m.ParentId, m.StudentId, m.ClassroomId, m.ParentType,
                   m.ParentImageUrl, m.StudentImageUrl, m.StudentSoundUrl, m.WebcamImageUrl, m.CreateDate,
                   m.AccessNumber, m.ReaderType, IFNULL(m.ParentFullName, '') AS ParentFullName,
                   IFNULL(m.StudentFullName, '') AS StudentFullName, IFNULL(m.ClassroomName, '') AS ClassroomName,
                   IFNULL(m.MovementType, '') AS MovementType
            FROM StudentMovements m
            LEFT JOIN StudentMovementResponses r ON r.Id =
                (SELECT x.Id FROM StudentMovementResponses x WHERE x.GuidId = m.GuidId AND x.ClientId = @clientId ORDER BY x.Id DESC LIMIT 1)
            WHERE m.CreateDate >= {T("today")} AND m.ClassroomId IN @classroomIds
            ORDER BY m.CreateDate DESC LIMIT @limit
            """,
            new { clientId, today = DateTime.Today, classroomIds, limit })).AsList();
    }

    // ═══ Sınıf ekranlarının yanıtları ═══

    /// <summary>Ekranın gönderdiği yanıtı yeni satır olarak kaydeder (RowGuidId yoksa üretilir).</summary>
    public async Task InsertMovementResponseAsync(StudentMovementResponse r)
    {
        // A RowGuidId supplied by the caller is kept; only an empty one is replaced. Transferred
        // is forced to false so every new response is queued for sending.
        if (r.RowGuidId == Guid.Empty) r.RowGuidId = Guid.NewGuid();
        r.Transferred = false;
        await ExecuteAsync(Insert("StudentMovementResponses",
            "ForverdedDate, AnnouncementDate, ClientId, ProcessDate, StudentMovementId, Transferred, GuidId, RowGuidId"), r);
    }

    /// <summary>
    /// İstemcinin bu hareketteki yanıtını günceller (verilen tarihler yazılır, satır yeniden gönderilecek olur)
    /// ya da yoksa ekler. successDate AnnouncementDate'e yazılır.
    /// </summary>
    public async Task UpsertMovementResponseAsync(Guid movementGuid, int clientId, DateTime? forverdedDate = null, DateTime? successDate = null)
    {
        // The rowGuid is generated up front but used only if no row exists and the insert runs.
        var p = new { movementGuid, clientId, forverdedDate, successDate, now = DateTime.Now, rowGuid = Guid.NewGuid() };
        await using var conn = _db.CreateConnection();
        // IFNULL keeps the stored date when its parameter is null, so a call with only
        // forverdedDate preserves an earlier success date, and the reverse. Transferred = 0 queues
        // the changed row again.
        var updated = await conn.ExecuteAsync(
            $"""
            UPDATE StudentMovementResponses
            SET ForverdedDate = IFNULL({T("forverdedDate")}, ForverdedDate),
                AnnouncementDate = IFNULL({T("successDate")}, AnnouncementDate), Transferred = 0
            WHERE GuidId = @movementGuid AND ClientId = @clientId
            """, p);
        // The count covers every matching row, and a new response is inserted only when none
        // exists.
        if (updated > 0) return;
        // StudentMovementId falls back to 0 when the movement GUID is not in the local table.
        // ProcessDate is the local time of this first write.
        await conn.ExecuteAsync(
            $"""
            INSERT INTO StudentMovementResponses (ForverdedDate, AnnouncementDate, ClientId, ProcessDate, StudentMovementId, Transferred, GuidId, RowGuidId)
            VALUES ({T("forverdedDate")}, {T("successDate")}, @clientId, {T("now")},
                    IFNULL((SELECT Id FROM StudentMovements WHERE GuidId = @movementGuid), 0), 0, @movementGuid, @rowGuid)
            """, p);
    }

    /// <summary>
    /// Sorted by Id, which is insertion order for these rows.
    /// </summary>
    public Task<List<StudentMovementResponse>> GetSyncReadyResponsesAsync() =>
        QueryListAsync<StudentMovementResponse>("SELECT * FROM StudentMovementResponses WHERE Transferred = 0 ORDER BY Id");

    /// <summary>
    /// Satırı yalnızca ForverdedDate ve AnnouncementDate hâlâ gönderilen değerlerse Transferred=1 yapar.
    /// Dönen 0: satır gönderimden sonra değişti, sonraki döngüde yeniden gider.
    /// </summary>
    public Task<int> TryMarkResponseTransferredAsync(Guid rowGuid, DateTime? forverdedDate, DateTime? announcementDate) =>
        ExecuteAsync(
            $"""
            UPDATE StudentMovementResponses SET Transferred = 1
            WHERE RowGuidId = @rowGuid AND Transferred = 0
              AND ForverdedDate IS {T("forverdedDate")} AND AnnouncementDate IS {T("announcementDate")}
            """, new { rowGuid, forverdedDate, announcementDate });

    // ═══ Personel hareketleri ═══

    public async Task InsertStaffMovementAsync(StaffMovement m)
    {
        // The ??= operator keeps a given RowGuidId. That GUID is what
        // MarkStaffMovementsTransferredByRowGuidsAsync matches later.
        m.RowGuidId ??= Guid.NewGuid();
        await using var conn = _db.CreateConnection();
        m.Id = await conn.ExecuteScalarAsync<int>(Insert("StaffMovements",
            "MovementType, MovementTime, PersonnelId, CardNumber, Transferred, RowGuidId") + " RETURNING Id", m);
    }

    /// <summary>
    /// Sorted by MovementTime text, so staff movements are sent oldest first.
    /// </summary>
    public Task<List<StaffMovement>> GetSyncReadyStaffMovementsAsync() =>
        QueryListAsync<StaffMovement>("SELECT * FROM StaffMovements WHERE Transferred = 0 ORDER BY MovementTime");

    public async Task MarkStaffMovementsTransferredByRowGuidsAsync(List<Guid> rowGuids)
    {
        if (rowGuids.Count == 0) return;
        await ExecuteAsync("UPDATE StaffMovements SET Transferred = 1 WHERE RowGuidId IN @rowGuids", new { rowGuids });
    }

    // ═══ Foto yükleme kuyruğu ═══

    public async Task InsertPendingPhotoUploadAsync(PendingPhotoUpload p)
    {
        await using var conn = _db.CreateConnection();
        // Status and TryCount are stored as the object carries them. Only rows whose Status is
        // Pending are returned by GetPendingPhotoUploadsAsync.
        p.Id = await conn.ExecuteScalarAsync<int>(Insert("PendingPhotoUploads",
            "MovementGuidId, LocalPath, CreatedAt, LastTryAt, TryCount, Status") + " RETURNING Id", p);
    }

    /// <summary>maxAgeDays günden eski bekleyen yüklemeleri (ve hareketlerini) Failed yapar; dosyalar kalır.</summary>
    public async Task<int> MarkOldPendingPhotosAsFailedAsync(int maxAgeDays)
    {
        // The cutoff is now minus maxAgeDays; with 7, anything created more than seven days ago
        // qualifies. A negative value moves the cutoff into the future and matches every pending
        // row.
        var p = new { cutoff = DateTime.Now.AddDays(-maxAgeDays), pending = PhotoPending, failed = PhotoFailed };
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // One transaction, so movements and their upload rows move to Failed together or not at
        // all.
        await using var tx = await conn.BeginTransactionAsync();
        var where = $"Status = @pending AND CreatedAt < {T("cutoff")}";
        // Movements are updated first because their subquery needs the Pending status that the
        // next statement clears.
        await conn.ExecuteAsync(
            $"UPDATE StudentMovements SET PhotoUploadStatus = @failed WHERE GuidId IN (SELECT MovementGuidId FROM PendingPhotoUploads WHERE {where})", p, tx);
        // The returned count is the number of upload rows failed, not the number of movements.
        var count = await conn.ExecuteAsync($"UPDATE PendingPhotoUploads SET Status = @failed WHERE {where}", p, tx);
        await tx.CommitAsync();
        return count;
    }

    /// <summary>Bekleyen yüklemeler; son denemesi cooldown'dan yeni olanlar atlanır.</summary>
    public Task<List<PendingPhotoUpload>> GetPendingPhotoUploadsAsync(TimeSpan cooldown, int limit) =>
        QueryListAsync<PendingPhotoUpload>($"SELECT * FROM PendingPhotoUploads WHERE Status = @s AND (LastTryAt IS NULL OR LastTryAt <= {T("cutoff")}) ORDER BY CreatedAt LIMIT @limit", new { s = PhotoPending, cutoff = DateTime.Now - cooldown, limit });

    /// <summary>Yükleme tamam: URL harekete yazılır, hareket gönderilmeye hazır olur.</summary>
    public Task MarkPhotoUploadedAsync(int id, Guid movementGuid, string url) => SetPhotoStatusAsync(id, movementGuid, PhotoUploaded, url);

    /// <summary>Yükleme başarısız (dosya yok): hareket fotoğrafsız gönderilir.</summary>
    public Task MarkPhotoUploadFailedAsync(int id, Guid movementGuid) => SetPhotoStatusAsync(id, movementGuid, PhotoFailed, null);

    /// <summary>
    /// Updates the queue row and its movement in one transaction, so a movement cannot become
    /// sync-ready while its queue row still says Pending.
    /// </summary>
    private async Task SetPhotoStatusAsync(int id, Guid movementGuid, string status, string? url)
    {
        var p = new { id, movementGuid, status, url, now = DateTime.Now };
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        await conn.ExecuteAsync($"UPDATE PendingPhotoUploads SET Status = @status, LastTryAt = {T("now")} WHERE Id = @id", p, tx);
        // IFNULL keeps an existing WebcamImageUrl when url is null, which is always the case on
        // the Failed path.
        await conn.ExecuteAsync(
            "UPDATE StudentMovements SET PhotoUploadStatus = @status, WebcamImageUrl = IFNULL(@url, WebcamImageUrl) WHERE GuidId = @movementGuid", p, tx);
        await tx.CommitAsync();
    }

    /// <summary>
    /// Counts an attempt and stamps LastTryAt, which GetPendingPhotoUploadsAsync compares with its
    /// cooldown. With a 5-minute cooldown, the row is skipped for five minutes.
    /// </summary>
    public Task IncrementPhotoUploadTryAsync(int id) =>
        ExecuteAsync($"UPDATE PendingPhotoUploads SET TryCount = TryCount + 1, LastTryAt = {T("now")} WHERE Id = @id",
            new { id, now = DateTime.Now });

    /// <summary>Yüklenmiş fotoğraflar: (Id, LocalPath) — yerel dosya ve satır silinebilir.</summary>
    public Task<List<(int Id, string LocalPath)>> GetCompletedPhotoUploadsToCleanupAsync() =>
        QueryListAsync<(int Id, string LocalPath)>("SELECT Id, LocalPath FROM PendingPhotoUploads WHERE Status = @s",
            new { s = PhotoUploaded });

    /// <summary>
    /// Removes only the queue row; the file at LocalPath is left to the caller.
    /// </summary>
    public Task DeletePendingPhotoUploadAsync(int id) =>
        ExecuteAsync("DELETE FROM PendingPhotoUploads WHERE Id = @id", new { id });

    // ═══ SyncQueue ═══

    public Task EnqueueSyncAsync(string payloadType, string payload) =>
        ExecuteAsync($"INSERT INTO SyncQueue (PayloadType, Payload, Status, CreatedAt) VALUES (@payloadType, @payload, 'Pending', {T("now")})",
            new { payloadType, payload, now = DateTime.Now });

    /// <summary>En eski bekleyen kayıtlar (durum değiştirilmez; çağıran UpdateSyncQueueStatusAsync ile yazar).</summary>
    public Task<List<SyncQueueItem>> DequeuePendingSyncAsync(int batchSize) =>
        QueryListAsync<SyncQueueItem>("SELECT * FROM SyncQueue WHERE Status = 'Pending' ORDER BY Id LIMIT @batchSize", new { batchSize });

    /// <summary>
    /// TryCount grows on every call, so the third status write leaves it at 3 whatever the status.
    /// </summary>
    public Task UpdateSyncQueueStatusAsync(int id, string status, string? error) =>
        ExecuteAsync(
            $"UPDATE SyncQueue SET Status = @status, LastError = @error, TryCount = TryCount + 1, UpdatedAt = {T("now")} WHERE Id = @id",
            new { id, status, error, now = DateTime.Now });

    // ═══ Okuyucular ve kapı saatleri ═══

    public Task<List<ReaderDeviceV3>> GetAllReadersAsync(int clientId) =>
        QueryListAsync<ReaderDeviceV3>("SELECT * FROM ReaderDevices WHERE ClientId = @clientId ORDER BY Id", new { clientId });

    /// <summary>
    /// GuidId is how a reader inserted with Id 0 is found again, since the insert does not return
    /// the key it receives.
    /// </summary>
    public Task<ReaderDeviceV3?> GetReaderByGuidAsync(Guid guidId) =>
        QueryFirstAsync<ReaderDeviceV3>("SELECT * FROM ReaderDevices WHERE GuidId = @guidId", new { guidId });

    /// <summary>Id 0 ise yerel kimlik verilir (GetReaderByGuidAsync ile okunur).</summary>
    public Task InsertReaderAsync(ReaderDeviceV3 device) =>
        ExecuteAsync(ReaderInsertSql, device);

    /// <summary>
    /// Matches by Id; a device whose Id is still 0 updates no row.
    /// </summary>
    public Task UpdateReaderAsync(ReaderDeviceV3 device) =>
        ExecuteAsync(ReaderUpdateSql, device);

    /// <summary>Okuyucuyu kapı saatleriyle birlikte siler.</summary>
    public Task DeleteReaderAsync(int id) =>
        ExecuteAsync("DELETE FROM ReaderDeviceDoorTimes WHERE ReaderDeviceId = @id; DELETE FROM ReaderDevices WHERE Id = @id", new { id });

    /// <summary>Merkezden gelen okuyucu listesi yerel okuyucuların ve kapı saatlerinin yerine geçer.</summary>
    public async Task SyncReaderDevicesAsync(List<ReaderDeviceV3> devices)
    {
        // Flattens the door times nested in each device. A ReaderDeviceId of 0 or less, or an
        // empty GuidId, is taken from the parent device. Times are stored as hh:mm:ss text, e.g. 7
        // h 30 min → 07:30:00.
        var times = devices.SelectMany(d => (d.ReaderDeviceDoorTimes ?? []).Select(t => new ReaderDoorTime
        {
            Id = t.Id,
            ReaderDeviceId = t.ReaderDeviceId > 0 ? t.ReaderDeviceId : d.Id,
            GuidId = t.GuidId == Guid.Empty ? d.GuidId : t.GuidId,
            DayName = t.DayName ?? "",
            StartTime = t.StartTime.ToString(@"hh\:mm\:ss"),
            EndTime = t.EndTime.ToString(@"hh\:mm\:ss"),
            IsActive = t.IsActive,
            GroupName = t.GroupName ?? "Tümü",
        })).ToList();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Door times are deleted before readers, and all deletes and inserts share one
        // transaction, so any failure leaves the previous set in place.
        await conn.ExecuteAsync("DELETE FROM ReaderDeviceDoorTimes; DELETE FROM ReaderDevices", transaction: tx);
        // ReaderInsertSql gives devices with Id 0 a new SQLite key, but their door times keep
        // ReaderDeviceId 0 (copied from d.Id) and link to the device only through GuidId.
        await conn.ExecuteAsync(ReaderInsertSql, devices, tx);
        await conn.ExecuteAsync(DoorTimeInsertSql, times, tx);
        await tx.CommitAsync();
        _logger.Information("ReaderDevices senkronlandı: {Count} okuyucu, {Times} kapı saati", devices.Count, times.Count);
    }

    /// <summary>
    /// Sorted by RowId rather than Id, because Id is 0 on door times that exist only locally.
    /// </summary>
    public Task<List<ReaderDoorTime>> GetDoorTimesAsync(int readerDeviceId) =>
        QueryListAsync<ReaderDoorTime>("SELECT * FROM ReaderDeviceDoorTimes WHERE ReaderDeviceId = @readerDeviceId ORDER BY RowId", new { readerDeviceId });

    /// <summary>
    /// Inserted with the Id it carries; local-only door times use 0.
    /// </summary>
    public Task InsertDoorTimeAsync(ReaderDoorTime doorTime) =>
        ExecuteAsync(DoorTimeInsertSql, doorTime);

    /// <summary>Merkez kimliğiyle siler; Id 0 merkezde olmayan (yalnız yerel) satırlardır.</summary>
    public Task DeleteDoorTimeAsync(int id) =>
        ExecuteAsync("DELETE FROM ReaderDeviceDoorTimes WHERE Id = @id", new { id });
}
