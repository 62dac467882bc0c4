/*
 * Runs the kiosk's card-read flow from end to end on a terminal host. Reference data is seeded
 * inside one transaction through SeedAsync, and classroom screens join the local hub through
 * ScreenAsync. A card read comes either from a reader process over TCP via ReaderManager, or from
 * FakeReader straight into HandleCardReadAsync. The tests then check the stored student or staff
 * movement, the door and beep commands, and which classroom screens receive the announcement. The
 * announcement window rules are tested by seeding classroom windows and student windows for chosen
 * days.
 */
using System.Text.Json;
using Business.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Tests.Readers;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Kiosk;

public class KioskFlowTests
{
    /// <summary>
    /// With StartTime at zero, this end time makes a window cover the whole day.
    /// </summary>
    private static readonly TimeSpan AllDay = new(23, 59, 59);

    /// <summary>
    /// The seeded student record; the tests read it through its CardNumber, 100001, and its
    /// classroom 1.
    /// </summary>
    internal static AnnouncemetStudentData Ali => new()
    {
        Id = 1, StudentId = 101, ClassroomId = 1, ClassroomName = "1-A", StudentNameSurname = "Ali Yılmaz",
        StudentParentId = 11, ParentId = 201, ParentNameSurname = "Ayşe Yılmaz", ParentType = "Anne",
        ParentIsActive = true, SendSms = true, IsParent = true, CardNumber = "100001",
    };

    /// <summary>
    /// The window's Id is reused from the classroom Id, which keeps Ids unique while each classroom
    /// has one window.
    /// </summary>
    internal static ClassroomAnnouncementTimeInterval Window(int classroomId, string day) =>
        new() { Id = classroomId, ClassroomId = classroomId, DayName = day, StartTime = TimeSpan.Zero, EndTime = AllDay, IsActive = true };

    /// <summary>
    /// Maps tomorrow's weekday to the day names the repository stores, so a window for tomorrow is
    /// closed today.
    /// </summary>
    private static string Tomorrow => DateTime.Now.AddDays(1).DayOfWeek switch
    {
        DayOfWeek.Monday => "Pazartesi", DayOfWeek.Tuesday => "Salı", DayOfWeek.Wednesday => "Çarşamba",
        DayOfWeek.Thursday => "Perşembe", DayOfWeek.Friday => "Cuma", DayOfWeek.Saturday => "Cumartesi", _ => "Pazar",
    };

    /// <summary>Yerel hub'a bir sınıf ekranı gibi bağlanır, sınıfa katılır ve ilk anonsu bekler.</summary>
    private static async Task<(HubConnection Conn, TaskCompletionSource<JsonElement> Received)> ScreenAsync(Terminal host, int classroomId)
    {
        var param = JsonConvert.SerializeObject(new ClientConnectionParam { Username = $"ekran{classroomId}", Type = "Sınıf", DisplayName = $"Ekran {classroomId}" });
        var conn = await host.ScreenAsync(param);
        // Continuations run asynchronously, so the awaiting test does not continue inline on the
        // SignalR receive callback.
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        conn.On<JsonElement>("receiveAnnouncement", e =>
            received.TrySetResult(e.ValueKind == JsonValueKind.String ? JsonDocument.Parse(e.GetString()!).RootElement : e));
        // Joining the classroom is what places this screen in the group that gets that classroom's
        // announcements.
        await conn.InvokeAsync("JoinClassroom", classroomId, $"Ekran {classroomId}");
        return (conn, received);
    }

    /// <summary>
    /// Matches the field name without regard to case; First throws if the field is absent, which
    /// fails the test.
    /// </summary>
    private static string? Field(JsonElement e, string name) =>
        e.EnumerateObject().First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value.ToString();

    [Fact]
    public async Task StudentCardReadAtAReaderIsStoredShownOpensTheDoorAndIsAnnouncedToItsClassroom()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var reader = await ReaderStubProcess.StartAsync("tcphex");
        await using var host = await Terminal.SignedInAsync(centre);
        centre.Stop(); // merkez yokken hareket senkronizasyonu bekler
        await host.SeedAsync(async (repo, conn, tx) =>
        {
            await repo.SyncAnnouncementDataAsync([Ali], conn, tx);
            // The test expects the announcement, so this whole-day window with DayName "All"
            // counts as open whenever the test runs.
            await repo.SyncClassroomTimeIntervalsAsync([Window(1, "All")], conn, tx);
        });
        var device = ReaderTests.Tcp("Ana kapı", reader.TcpPort);
        // Beeping is enabled so that the beep command can be awaited at the end.
        device.BipActive = true;
        await host.Repo.InsertReaderAsync(device);
        var (screen, received) = await ScreenAsync(host, 1);
        var vm = host.CreateMainViewModel();
        await host.Get<ReaderManager>().StartAllAsync();
        await reader.WaitForAsync("CONNECTED");

        reader.GiveCard("100001");
        await Terminal.Until(() => vm.IsRecognized); // gösterim süresi (1 sn) içinde
        Assert.Equal(("Ali Yılmaz", "1-A", "Ayşe Yılmaz"), (vm.StudentName, vm.StudentClass, vm.ParentName));

        var dto = await received.Task.WaitAsync(TimeSpan.FromSeconds(5)); // anons, hareket kaydedildikten sonra
        var m = Assert.Single(await host.Repo.GetSyncReadyMovementsAsync());
        Assert.Equal(("Ali Yılmaz", "Ayşe Yılmaz", 1, "Giriş", "Kart", "100001", 11),
            (m.StudentFullName, m.ParentFullName, m.ClassroomId, m.MovementType, m.ReaderType, m.AccessNumber, m.StudentParentId));
        // The screen receives the GuidId of the stored movement, which ties the announcement to
        // the saved row.
        Assert.Equal(("Ali Yılmaz", m.GuidId.ToString()), (Field(dto, "StudentFullName"), Field(dto, "GuidId")));
        Assert.NotEqual(Guid.Empty, m.GuidId);
        // The reader process's output confirms the door relay command after the read.
        await reader.WaitForAsync("RELAY + (door 150)");
        await reader.WaitForAsync("BEEP sound 1");
        await screen.DisposeAsync();
    }

    [Fact]
    public async Task StaffCardStoresAStaffMovementAndOpensTheDoor()
    {
        // No centre is involved; everything here stays in the local database and the fake reader.
        await using var host = await Terminal.StartAsync();
        await host.SeedAsync((repo, conn, tx) => repo.SyncPersonnelsAsync(
            [new Personnel { Id = 1, Name = "Hasan", Surname = "Öztürk", AccessNumber = "900001", IsActive = true }], conn, tx));
        var reader = new FakeReader();

        await host.CreateMainViewModel().HandleCardReadAsync(reader.Read("900001"));

        var s = Assert.Single(await host.Repo.GetSyncReadyStaffMovementsAsync());
        // Transferred is 0 because the staff movement has not yet been sent.
        Assert.Equal((1, "900001", "Giriş", 0), (s.PersonnelId, s.CardNumber, s.MovementType, s.Transferred));
        Assert.NotNull(s.RowGuidId);
        // A staff card must not create a student movement.
        Assert.Empty(await host.Repo.GetSyncReadyMovementsAsync());
        // The recorded 1500 matches RoleTimeMs of the default device used by FakeReader.Read.
        Assert.Contains("door 1500", reader.Commands);
    }

    [Fact]
    public async Task UnknownCardStoresNothingAndLeavesTheDoorShut()
    {
        await using var host = await Terminal.StartAsync();
        var reader = new FakeReader();
        var vm = host.CreateMainViewModel();

        await vm.HandleCardReadAsync(reader.Read("555555"));

        Assert.Empty(await host.Repo.GetSyncReadyMovementsAsync());
        Assert.Empty(await host.Repo.GetSyncReadyStaffMovementsAsync());
        Assert.Empty(reader.Commands);
        // An unknown card must also leave the screen showing no recognised person.
        Assert.False(vm.IsRecognized);
    }

    [Fact]
    public async Task ClosedClassroomWindowHoldsTheAnnouncementBackWhileAnOpenStudentWindowAnnouncesElsewhere()
    {
        await using var host = await Terminal.StartAsync();
        await host.SeedAsync(async (repo, conn, tx) =>
        {
            await repo.SyncAnnouncementDataAsync([Ali], conn, tx);
            // The home classroom's only window is for tomorrow, so it is closed today.
            await repo.SyncClassroomTimeIntervalsAsync([Window(1, Tomorrow)], conn, tx);
            // A whole-day student window points the same student at classroom 3, which is open
            // now.
            await repo.SyncStudentAnnouncementClassAsync(
                [new StudentAnnouncementClass { Id = 1, StudentId = 101, ClassroomId = 3, StartTime = TimeSpan.Zero, EndTime = AllDay }], conn, tx);
        });
        var (home, homeReceived) = await ScreenAsync(host, 1);
        var (other, otherReceived) = await ScreenAsync(host, 3);

        await host.CreateMainViewModel().HandleCardReadAsync(new FakeReader().Read("100001"));

        Assert.Single(await host.Repo.GetSyncReadyMovementsAsync());
        Assert.Equal("Ali Yılmaz", Field(await otherReceived.Task.WaitAsync(TimeSpan.FromSeconds(5)), "StudentFullName"));
        // Classroom 1 has not received anything by the time classroom 3 already has.
        Assert.False(homeReceived.Task.IsCompleted);
        await home.DisposeAsync();
        await other.DisposeAsync();
    }
}
