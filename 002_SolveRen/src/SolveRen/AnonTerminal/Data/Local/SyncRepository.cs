using System.Data;
using Business.Models;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Data.Local;

/// <summary>SyncQueue tablosundaki bir kayıt.</summary>
public class SyncQueueItem
{
    public int Id { get; set; }
    public string PayloadType { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Status { get; set; } = "Pending";
}

/// <summary>Yerel SQLite verisine erişim. (İskelet — [database] tamamlar.)</summary>
public class SyncRepository
{
    private readonly SqliteDatabase _db;
    public SyncRepository(SqliteDatabase db) { _db = db; }

    private static Task<List<T>> Empty<T>() => Task.FromResult(new List<T>());

    public Task EnqueueSyncAsync(string payloadType, string payload) => Task.CompletedTask;
    public Task<List<SyncQueueItem>> DequeuePendingSyncAsync(int batchSize) => Empty<SyncQueueItem>();
    public Task UpdateSyncQueueStatusAsync(int id, string status, string? error) => Task.CompletedTask;

    public Task<Dictionary<string, DateTime>> GetAppReportsMapAsync() => Task.FromResult(new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase));
    public Task UpsertAppReportAsync(string reportName, DateTime updateTime, string? reportValue, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncAnnouncementDataAsync(List<AnnouncemetStudentData> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncClassroomsAsync(List<Classroom> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncAppSettingsAsync(List<AppSetting> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncClientsAsync(List<Client> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncPersonnelsAsync(List<Personnel> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncClassroomTimeIntervalsAsync(List<ClassroomAnnouncementTimeInterval> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncStudentAnnouncementClassAsync(List<StudentAnnouncementClass> data, IDbConnection conn, IDbTransaction tx) => Task.CompletedTask;
    public Task SyncReaderDevicesAsync(List<ReaderDeviceV3> list) => Task.CompletedTask;

    public Task<int> MarkOldPendingPhotosAsFailedAsync(int maxAgeDays) => Task.FromResult(0);
    public Task<List<PendingPhotoUpload>> GetPendingPhotoUploadsAsync(TimeSpan cooldown, int limit) => Empty<PendingPhotoUpload>();
    public Task MarkPhotoUploadFailedAsync(int id, Guid movementGuidId) => Task.CompletedTask;
    public Task MarkPhotoUploadedAsync(int id, Guid movementGuidId, string serverUrl) => Task.CompletedTask;
    public Task IncrementPhotoUploadTryAsync(int id) => Task.CompletedTask;
    public Task<List<(int Id, string LocalPath)>> GetCompletedPhotoUploadsToCleanupAsync() => Empty<(int, string)>();
    public Task DeletePendingPhotoUploadAsync(int id) => Task.CompletedTask;

    public Task<List<StudentMovement>> GetSyncReadyMovementsAsync() => Empty<StudentMovement>();
    public Task MarkMovementsTransferredByGuidsAsync(List<Guid> guids) => Task.CompletedTask;
    public Task<List<StudentMovement>> GetSmsReadyMovementsAsync() => Empty<StudentMovement>();
    public Task MarkSmsStatusAsync(Guid guidId, string status) => Task.CompletedTask;
    public Task<List<StudentMovementResponse>> GetSyncReadyResponsesAsync() => Empty<StudentMovementResponse>();
    public Task<int> TryMarkResponseTransferredAsync(Guid rowGuidId, DateTime? forverdedDate, DateTime? announcementDate) => Task.FromResult(0);
    public Task<List<StaffMovement>> GetSyncReadyStaffMovementsAsync() => Empty<StaffMovement>();
    public Task MarkStaffMovementsTransferredByRowGuidsAsync(List<Guid> rowGuids) => Task.CompletedTask;

    public Task<Client?> GetClientByIdAsync(int id) => Task.FromResult<Client?>(null);
    public Task<Client?> GetClientByUsernameAsync(string userName) => Task.FromResult<Client?>(null);
    public Task InsertMovementResponseAsync(StudentMovementResponse response) => Task.CompletedTask;
    public Task UpsertMovementResponseAsync(Guid movementGuidId, int clientId, DateTime? forverdedDate = null, DateTime? successDate = null) => Task.CompletedTask;
    public Task<List<TodayAnnouncementRow>> GetTodayAnnouncementsForClientAsync(int clientId, int limit) => Empty<TodayAnnouncementRow>();

    public Task<List<ReaderDeviceV3>> GetAllReadersAsync(int clientId) => Empty<ReaderDeviceV3>();
    public Task<ReaderDeviceV3?> GetReaderByGuidAsync(Guid guidId) => Task.FromResult<ReaderDeviceV3?>(null);
    public Task InsertReaderAsync(ReaderDeviceV3 device) => Task.CompletedTask;
    public Task UpdateReaderAsync(ReaderDeviceV3 device) => Task.CompletedTask;
    public Task DeleteReaderAsync(int id) => Task.CompletedTask;
    public Task<List<ReaderDoorTime>> GetDoorTimesAsync(int readerDeviceId) => Empty<ReaderDoorTime>();
    public Task InsertDoorTimeAsync(ReaderDoorTime doorTime) => Task.CompletedTask;
    public Task DeleteDoorTimeAsync(int id) => Task.CompletedTask;

    public Task<AnnouncemetStudentData?> GetStudentParentByCardAsync(string cardNumber) => Task.FromResult<AnnouncemetStudentData?>(null);
    public Task<Personnel?> GetActivePersonnelByAccessNumberAsync(string accessNumber) => Task.FromResult<Personnel?>(null);
    public Task<List<ClassroomAnnouncementTimeInterval>> GetClassroomTimeIntervalsAsync(int classroomId) => Empty<ClassroomAnnouncementTimeInterval>();
    public Task InsertStudentMovementAsync(StudentMovement m) => Task.CompletedTask;
    public Task InsertStaffMovementAsync(StaffMovement m) => Task.CompletedTask;
    public Task InsertPendingPhotoUploadAsync(PendingPhotoUpload p) => Task.CompletedTask;
    // [kiosk] iskeleti: [database] dalındaki adlarla aynı (birleştirmede onlarınki kalır).
    public const string SmsPending = "Pending";
    public Task<List<StudentAnnouncementClass>> GetStudentAnnouncementClassesAsync(int studentId) => Empty<StudentAnnouncementClass>();
    public Task MarkMovementPhotoPendingAsync(Guid movementGuid) => Task.CompletedTask;
}
