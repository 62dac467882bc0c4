using Business.Models;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using SolveRen.AnonTerminal.Tests.Readers;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Sync;

public class SyncTests
{
    /// <summary>Program.cs'in kurduğu gibi; kiosk1 ile giriş yapılmış terminal.</summary>
    private static Task<Terminal> TerminalAsync(CentreStub centre, int intervalSeconds = 60)
    {
        var config = centre.Config();
        config.Sync.IntervalSeconds = intervalSeconds;
        return Terminal.SignedInAsync(centre, config);
    }

    private static async Task<int> CountAsync(Terminal t, string sql)
    {
        await using var conn = t.Get<SqliteDatabase>().CreateConnection();
        return await conn.ExecuteScalarAsync<int>(sql);
    }

    private static int Fetches(CentreStub centre, string path) { lock (centre.Output) return centre.Output.Count(l => l.Contains(path)); }

    private static async Task NextCycleAsync(SyncEngine engine)
    {
        var last = engine.LastSyncCompletedAt;
        for (var i = 0; i < 100 && engine.LastSyncCompletedAt == last; i++) await Task.Delay(50);
        Assert.NotEqual(last, engine.LastSyncCompletedAt);
    }

    [Fact]
    public async Task A_cycle_fills_the_tables_and_the_next_fetches_only_changed_reports()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await TerminalAsync(centre, intervalSeconds: 1);
        var (engine, repo) = (t.Get<SyncEngine>(), t.Repo);
        engine.Start();
        await NextCycleAsync(engine);

        Assert.Equal(6, await CountAsync(t, "SELECT COUNT(*) FROM AnnouncemetStudentData"));
        Assert.Equal(3, await CountAsync(t, "SELECT COUNT(*) FROM Classrooms"));
        Assert.Equal("Hasan", (await repo.GetActivePersonnelByAccessNumberAsync("900001"))!.Name);
        Assert.Equal(7, (await repo.GetAppReportsMapAsync()).Count);

        await centre.PostAdminAsync("tables/Sync-Classrooms", """[{"Id":1,"Name":"1-A"}]""");
        await NextCycleAsync(engine);
        await engine.StopAsync();

        Assert.Equal(1, await CountAsync(t, "SELECT COUNT(*) FROM Classrooms"));
        // The stand-in's request lines arrive through a pipe and may trail the replies.
        await Terminal.Until(() => Fetches(centre, "/api/sync/Sync-Classroom ") == 2);
        Assert.Equal(1, Fetches(centre, "/api/sync/Sync-Personnels "));
    }

    [Fact]
    public async Task A_first_cycle_that_throws_leaves_the_later_cycles_running()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await TerminalAsync(centre, intervalSeconds: 1);
        var engine = t.Get<SyncEngine>();
        await using var conn = t.Get<SqliteDatabase>().CreateConnection();
        await conn.ExecuteAsync("ALTER TABLE AppReports RENAME TO AppReportsOff"); // the local map cannot be read

        engine.Start();
        await Terminal.Until(() => Fetches(centre, "check-sync") == 1);
        await Task.Delay(300);
        await conn.ExecuteAsync("ALTER TABLE AppReportsOff RENAME TO AppReports");

        await NextCycleAsync(engine);
        await engine.StopAsync();
        Assert.Equal(7, (await t.Repo.GetAppReportsMapAsync()).Count);
    }

    [Fact]
    public async Task A_report_whose_apply_fails_keeps_its_old_rows_and_time()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await TerminalAsync(centre);
        var (engine, repo) = (t.Get<SyncEngine>(), t.Repo);
        await engine.ForceFullSyncAsync();
        var before = (await repo.GetAppReportsMapAsync())["Sync-Classrooms"];

        await centre.PostAdminAsync("tables/Sync-Classrooms", """[{"Id":"bozuk","Name":"X"}]""");
        await engine.ForceFullSyncAsync();

        Assert.Equal(before, (await repo.GetAppReportsMapAsync())["Sync-Classrooms"]);
        Assert.Equal(3, await CountAsync(t, "SELECT COUNT(*) FROM Classrooms"));
    }

    [Fact]
    public async Task Outbound_rows_are_marked_only_when_the_centre_accepts_them()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await TerminalAsync(centre);
        var (engine, repo) = (t.Get<SyncEngine>(), t.Repo);
        var accepted = new StudentMovement { GuidId = Guid.NewGuid(), StudentId = 101, ParentId = 1, ClassroomId = 1, CreateDate = DateTime.Now };
        await repo.InsertStudentMovementAsync(accepted);
        await repo.InsertStudentMovementAsync(new StudentMovement { GuidId = Guid.Empty, StudentId = 102, CreateDate = DateTime.Now });
        await repo.InsertStaffMovementAsync(new StaffMovement { PersonnelId = 1, CardNumber = "900001" });
        await repo.UpsertMovementResponseAsync(accepted.GuidId, 2, forverdedDate: DateTime.Now);

        // Kioskun her hareketten sonra çağırdığı anlık gönderim.
        await engine.FlushMovementOutboundNowAsync();

        var state = await centre.StateAsync();
        Assert.Equal(accepted.GuidId.ToString(), (string)state["movements"]!.Single()["GuidId"]!);
        Assert.Equal(Guid.Empty, (await repo.GetSyncReadyMovementsAsync()).Single().GuidId);
        Assert.Single(state["staffMovements"]!);
        Assert.Single(state["responses"]!);
        Assert.Empty(await repo.GetSyncReadyStaffMovementsAsync());
        Assert.Empty(await repo.GetSyncReadyResponsesAsync());
    }

    [Fact]
    public async Task An_sms_the_centre_refuses_is_marked_failed_and_not_queued()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await TerminalAsync(centre);
        foreach (var studentId in new[] { 101, 999 }) // 999: merkezin tanımadığı öğrenci
            await t.Repo.InsertStudentMovementAsync(new StudentMovement
                { GuidId = Guid.NewGuid(), StudentId = studentId, StudentParentId = 1, CreateDate = DateTime.Now, SmsStatus = SyncRepository.SmsPending });

        await t.Get<SyncEngine>().FlushMovementOutboundNowAsync();

        await using var conn = t.Get<SqliteDatabase>().CreateConnection();
        Assert.Equal(["Sent", "Failed"], await conn.QueryAsync<string>("SELECT SmsStatus FROM StudentMovements ORDER BY StudentId"));
        Assert.Equal(0, await CountAsync(t, "SELECT COUNT(*) FROM SyncQueue"));
        Assert.Equal("101", (string)(await centre.StateAsync())["sms"]!.Single()["StudentId"]!);
    }

    [Fact]
    public async Task Refresh_puts_the_readers_it_brings_to_work_and_says_when_it_could_not_refresh()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var reader = await ReaderStubProcess.StartAsync("tcphex");
        await using var t = await TerminalAsync(centre);
        await new ReaderApiService(t.Get<ApiClient>()).AddAsync(ReaderTests.Tcp("Kapı", reader.TcpPort));
        var settings = ActivatorUtilities.CreateInstance<SettingsViewModel>(t.Sp, t.CreateMainViewModel(), (Func<Task>)(() => Task.CompletedTask));

        await settings.ForceReloadSyncCommand.ExecuteAsync(null);
        Assert.Equal("Veriler yenilendi.", settings.ForceReloadStatus);
        await reader.WaitForAsync("CONNECTED");

        var lastSync = settings.LastSyncText;
        centre.Stop();
        await settings.ForceReloadSyncCommand.ExecuteAsync(null);
        Assert.StartsWith("Veriler yenilenemedi", settings.ForceReloadStatus);
        Assert.Equal(lastSync, settings.LastSyncText);
    }
}
