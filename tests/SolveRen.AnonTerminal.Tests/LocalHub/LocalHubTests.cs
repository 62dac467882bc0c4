/*
 * Runs the terminal's local SignalR hub end to end, driving it the way a classroom screen would. A
 * seeded terminal answers a UDP discovery request with its hub URL. A screen that connects with a
 * JSON `client` query is then checked in the hub's static client registry for its classrooms,
 * group delivery and removal once the server stops. Banned or queryless connections must close
 * without being registered. Hub method calls return today's movements and store forwarded and
 * success reports for sync. Registration happens after the handshake, so tests poll with
 * `Terminal.Until` instead of reading the registry at once.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Business.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.DTOs;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.LocalHub;

public class LocalHubTests
{
    /// <summary>
    /// Query JSON for client 2, the seeded screen whose ClassroomIds "1,2" decide which classroom
    /// groups it joins.
    /// </summary>
    private const string Sinif1 = """{"Username":"sinif1","ClientId":2}""";

    /// <summary>
    /// Each test gets its own terminal seeded with two clients: 2, a classroom screen with
    /// classrooms "1,2", and 4, banned. The caller owns and disposes the returned terminal.
    /// </summary>
    private static async Task<Terminal> SeededTerminalAsync()
    {
        var t = await Terminal.StartAsync();
        await t.SeedAsync((repo, conn, tx) => repo.SyncClientsAsync(
        [
            new Client { Id = 2, UserName = "sinif1", ClientType = "Sınıf", ClassroomIds = "1,2", DisplayName = "1-A Ekranı" },
            new Client { Id = 4, UserName = "kiosk2", ClientType = "Kiosk", IsBanned = true },
        ], conn, tx));
        return t;
    }

    [Fact]
    public async Task DiscoveredScreenJoinsItsClassroomsGetsTheirMessagesAndIsDroppedOnStop()
    {
        await using var t = await SeededTerminalAsync();
        // A free port per run keeps discovery from colliding with another test's listener.
        t.Config.LocalServer.DiscoveryPort = CentreStub.FreePort();
        var discovery = t.Get<UdpDiscoveryService>();
        discovery.Start();
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        await udp.SendAsync(Encoding.UTF8.GetBytes(UdpDiscoveryService.RequestText), new IPEndPoint(IPAddress.Loopback, t.Config.LocalServer.DiscoveryPort));
        // The 5-second token makes a silent discovery service fail the test instead of hanging it.
        var reply = JObject.Parse(Encoding.UTF8.GetString((await udp.ReceiveAsync(new CancellationTokenSource(5000).Token)).Buffer));
        discovery.Stop();
        Assert.Equal(t.HubUrl, (string?)reply["hubUrl"]);

        var screen = await t.ScreenAsync(Sinif1, (string)reply["hubUrl"]!);
        var got = new TaskCompletionSource<string>();
        screen.On<string>("receiveAnnouncement", d => got.TrySetResult(d));
        var closed = new TaskCompletionSource();
        screen.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        // The screen appears in the registry only after the hub handles the connection, so the
        // test waits for it before reading its entry.
        await Terminal.Until(() => LocalAnonsHub.GetAllClients().Any(c => c.ConnectionId == screen.ConnectionId));
        var info = LocalAnonsHub.GetAllClients().Single(c => c.ConnectionId == screen.ConnectionId);
        // The stored "1,2" comes back as the list [1, 2].
        Assert.Equal([1, 2], info.ClassroomIds);
        Assert.Equal("1-A Ekranı", info.DisplayName);

        // The screen never joined classroom_3. If this message reached it, `got` would complete
        // with it first and the check below would fail.
        await t.Get<LocalHubServer>().SendToGroupAsync("classroom_3", "receiveAnnouncement", "başka sınıf");
        // The DTO reaches the handler as a JSON string, which is parsed below to read
        // StudentFullName.
        await t.Get<LocalHubServer>().SendToGroupAsync("classroom_2", "receiveAnnouncement", new LocalAnonsBroadcastDto { StudentFullName = "Can Demir" });
        Assert.Equal("Can Demir", (string?)JObject.Parse(await got.Task.WaitAsync(TimeSpan.FromSeconds(5)))["StudentFullName"]);

        // Stopping the server must close the screen's connection and take its entry out of the
        // registry.
        await t.Get<LocalHubServer>().StopAsync();
        Assert.False(t.Get<LocalHubServer>().IsRunning);
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Terminal.Until(() => LocalAnonsHub.GetAllClients().All(c => c.ConnectionId != screen.ConnectionId));
    }

    [Theory]
    [InlineData("""{"Username":"kiosk2","ClientId":4}""")]
    [InlineData(null)]
    public async Task BannedOrQuerylessScreenIsRefused(string? client)
    {
        await using var t = await SeededTerminalAsync();
        var closed = new TaskCompletionSource();
        // The null case connects with no `client` query at all.
        var screen = new HubConnectionBuilder().WithUrl(client == null ? t.HubUrl : $"{t.HubUrl}?client={Uri.EscapeDataString(client)}").Build();
        screen.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };
        // A refusal may show up as StartAsync throwing or as a later Closed event, and either one
        // completes `closed`.
        try { await screen.StartAsync(); } catch { closed.TrySetResult(); }
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // ConnectionId can be null when start failed, so the check also looks for the banned
        // username.
        Assert.DoesNotContain(LocalAnonsHub.GetAllClients(), c => c.Username == "kiosk2" || c.ConnectionId == screen.ConnectionId);
    }

    [Fact]
    public async Task TodaysListComesBackAndReportsAreStoredForSync()
    {
        await using var t = await SeededTerminalAsync();
        var repo = t.Get<SyncRepository>();
        var guid = Guid.NewGuid();
        await repo.InsertStudentMovementAsync(new StudentMovement
            { StudentId = 101, ClassroomId = 1, StudentFullName = "Ali Yılmaz", CreateDate = DateTime.Now, GuidId = guid });
        // The query carries only a Username; the stored response still has ClientId 2, as asserted
        // below.
        await using var screen = await t.ScreenAsync("""{"Username":"sinif1"}""");

        var list = JArray.Parse(await screen.InvokeAsync<string>("AnnouncementListToCurrentDate", 0));
        Assert.Equal(guid, (Guid)list.Single()["GuidId"]!);

        await screen.InvokeAsync("ReportAnnouncementForverded", guid, 0);
        await screen.InvokeAsync("ReportAnnouncementSuccess", guid, 0);
        // Both reports for the same guid end up in one sync-ready response that carries both
        // dates.
        var response = (await repo.GetSyncReadyResponsesAsync()).Single();
        Assert.Equal(2, response.ClientId);
        Assert.NotNull(response.ForverdedDate);
        Assert.NotNull(response.AnnouncementDate);
    }
}
