/*
 * Exercises SyncRepository and DataTypeMapper against a real SQLite file. Each test builds a
 * fresh, migrated database through NewDbAsync. The tests cover numeric conversion for the server,
 * and replacing a synced table inside a caller-owned transaction together with its AppReport
 * timestamp. They also cover which movements and responses are offered for sending, how sent rows
 * are marked, and how the photo upload queue applies its cooldown and maximum age.
 */
using Business.Models;
using Dapper;
using SolveRen.AnonTerminal.Core.Configuration;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Data.TypeConverters;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Tests.Database;

public class SyncRepositoryTests
{
    private static async Task<(SqliteDatabase Db, SyncRepository Repo)> NewDbAsync()
    {
        // A Guid in the file name gives each test its own database, so no rows leak between tests.
        var db = new SqliteDatabase(new DatabaseSettings { SqlitePath = Path.Combine(Path.GetTempPath(), $"anons-{Guid.NewGuid():N}.db") });
        await db.InitializeAsync();
        return (db, new SyncRepository(db));
    }

    /// <summary>
    /// A null PhotoUploadStatus leaves the movement ready to send, while
    /// SyncRepository.PhotoPending holds it back until its photo is resolved.
    /// </summary>
    private static StudentMovement Movement(string? photo = null) => new()
    {
        GuidId = Guid.NewGuid(), StudentId = 7, ParentId = 3, ClassroomId = 2, CreateDate = DateTime.Now,
        StudentFullName = "Ali Can", ParentFullName = "Ayşe Can", PhotoUploadStatus = photo,
    };

    [Fact]
    public void BigintBeyondIntRangeGoesBackToTheServerWhole()
    {
        // 5,000,000,000 is above int's maximum of 2,147,483,647 and comes back as a long.
        Assert.Equal(5_000_000_000L, DataTypeMapper.ConvertToMssql(5_000_000_000L, "INTEGER"));
        // The expected value is a boxed int, so a value that fits the int range must come back as
        // an int and not as a long.
        Assert.Equal(42, DataTypeMapper.ConvertToMssql(42L, "INTEGER"));
    }

    [Fact]
    public async Task SyncedTableIsReplacedOnCommitAndKeptOnRollback()
    {
        var (db, repo) = await NewDbAsync();
        // The milliseconds (456) check that the stored timestamp keeps sub-second precision.
        var serverTime = new DateTime(2025, 3, 1, 10, 20, 30, 456);

        await using (var conn = db.CreateConnection())
        {
            await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            // The sync and the AppReport upsert share one connection and transaction, which the
            // caller opens, commits or rolls back.
            await repo.SyncClassroomsAsync([new Classroom { Id = 1, Name = "1-A" }, new Classroom { Id = 2, Name = "1-B" }], conn, tx);
            await repo.UpsertAppReportAsync("Sync-Classrooms", serverTime, null, conn, tx);
            await tx.CommitAsync();
        }
        await using (var conn = db.CreateConnection())
        {
            await conn.OpenAsync();
            await using var tx = await conn.BeginTransactionAsync();
            await repo.SyncClassroomsAsync([new Classroom { Id = 9, Name = "yeni" }], conn, tx);
            // The key differs from the committed one only in case, and the rollback must discard
            // both this table replacement and this timestamp.
            await repo.UpsertAppReportAsync("SYNC-CLASSROOMS", serverTime.AddDays(1), null, conn, tx);
            await tx.RollbackAsync();
        }

        await using var read = db.CreateConnection();
        Assert.Equal(["1-A", "1-B"], await read.QueryAsync<string>("SELECT Name FROM Classrooms ORDER BY Id"));
        var map = await repo.GetAppReportsMapAsync();
        // The committed value is found under the lower-case key, so keys are matched regardless of
        // the case they were written in.
        Assert.Equal(serverTime, map["sync-classrooms"]);
    }

    [Fact]
    public async Task OutboundSelectionsSkipPendingPhotosAndMarkOnlyTheGivenRows()
    {
        var (_, repo) = await NewDbAsync();
        // The movement with a pending photo must be left out of every sync-ready selection below.
        var (a, pendingPhoto, c) = (Movement(), Movement(SyncRepository.PhotoPending), Movement());
        foreach (var m in new[] { a, pendingPhoto, c }) await repo.InsertStudentMovementAsync(m);

        Assert.Equal([a.GuidId, c.GuidId], (await repo.GetSyncReadyMovementsAsync()).Select(m => m.GuidId));
        // Only the GUIDs passed in are marked, so c stays ready.
        await repo.MarkMovementsTransferredByGuidsAsync([a.GuidId]);
        var left = Assert.Single(await repo.GetSyncReadyMovementsAsync());
        Assert.Equal((c.GuidId, "Ali Can"), (left.GuidId, left.StudentFullName));

        // Yanıt: gönderilen anlık görüntü değiştiyse işaretlenmez, değişmediyse işaretlenir.
        await repo.UpsertMovementResponseAsync(c.GuidId, 5, forverdedDate: DateTime.Now.AddSeconds(-5));
        // The response row is tied to the movement's local Id and to the ClientId given in the
        // upsert.
        var sent = Assert.Single(await repo.GetSyncReadyResponsesAsync());
        Assert.Equal((c.GuidId, 5, c.Id), (sent.GuidId!.Value, sent.ClientId, sent.StudentMovementId));
        await repo.UpsertMovementResponseAsync(c.GuidId, 5, forverdedDate: DateTime.Now);
        // The second upsert changed ForverdedDate, so the old snapshot matches no row and 0 rows
        // are marked, which keeps the newer data waiting to be sent.
        Assert.Equal(0, await repo.TryMarkResponseTransferredAsync(sent.RowGuidId, sent.ForverdedDate, sent.AnnouncementDate));

        // The upsert updated the same row, so it is offered again under the same RowGuidId.
        var resent = Assert.Single(await repo.GetSyncReadyResponsesAsync());
        Assert.Equal(sent.RowGuidId, resent.RowGuidId);
        Assert.Equal(1, await repo.TryMarkResponseTransferredAsync(resent.RowGuidId, resent.ForverdedDate, resent.AnnouncementDate));
        Assert.Empty(await repo.GetSyncReadyResponsesAsync());
    }

    [Fact]
    public async Task PhotoQueueHonoursCooldownAndMaxAge()
    {
        var (_, repo) = await NewDbAsync();
        var now = DateTime.Now;
        PendingPhotoUpload Upload(DateTime created, DateTime? lastTry) =>
            new() { MovementGuidId = Guid.NewGuid(), LocalPath = "/tmp/x.jpg", CreatedAt = created, LastTryAt = lastTry };
        var fresh = Upload(now, null);
        // Last tried 1 minute ago, which is inside the 5-minute cooldown used below.
        var justTried = Upload(now.AddMinutes(-30), now.AddMinutes(-1));
        var triedLongAgo = Upload(now.AddMinutes(-30), now.AddMinutes(-10));
        // Created 16 days ago, which is past the 15-day limit used below; its movement is stored
        // with a pending photo.
        var tooOld = Upload(now.AddDays(-16), null);
        var oldMovement = Movement(SyncRepository.PhotoPending);
        oldMovement.GuidId = tooOld.MovementGuidId;
        await repo.InsertStudentMovementAsync(oldMovement);
        foreach (var u in new[] { fresh, justTried, triedLongAgo, tooOld }) await repo.InsertPendingPhotoUploadAsync(u);

        // Only the 16-day-old upload passes the 15-day limit. Failing it releases its movement,
        // which then becomes sync-ready.
        Assert.Equal(1, await repo.MarkOldPendingPhotosAsFailedAsync(15));
        Assert.Equal(oldMovement.GuidId, Assert.Single(await repo.GetSyncReadyMovementsAsync()).GuidId);

        var due = await repo.GetPendingPhotoUploadsAsync(TimeSpan.FromMinutes(5), limit: 100);
        // The upload tried 1 minute ago is in cooldown and the old one has failed, leaving the
        // uploads tried 10 minutes ago and never tried.
        Assert.Equal([triedLongAgo.Id, fresh.Id], due.Select(u => u.Id));

        // Recording a try puts the fresh upload inside the 5-minute cooldown, so the next query
        // leaves it out.
        await repo.IncrementPhotoUploadTryAsync(fresh.Id);
        Assert.Equal([triedLongAgo.Id], (await repo.GetPendingPhotoUploadsAsync(TimeSpan.FromMinutes(5), 100)).Select(u => u.Id));

        // The upload Id and the movement GUID are passed separately; the URL lands on the
        // movement, and the upload becomes due for local file cleanup.
        await repo.MarkPhotoUploadedAsync(triedLongAgo.Id, oldMovement.GuidId, "https://centre/p.jpg");
        Assert.Equal("https://centre/p.jpg", Assert.Single(await repo.GetSyncReadyMovementsAsync()).WebcamImageUrl);
        Assert.Equal((triedLongAgo.Id, "/tmp/x.jpg"), Assert.Single(await repo.GetCompletedPhotoUploadsToCleanupAsync()));
    }
}
