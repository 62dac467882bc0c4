/*
 * Tests RemoteHubService against the centre stub. The first test covers connecting and
 * registering, then recovering after the centre stops and restarts; it tracks this through the
 * StateChanged events and the registry the stub reports. The second test covers an admin push,
 * sent through the stub, reaching a screen client connected to the terminal's local hub.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using SolveRen.AnonTerminal.Core.Services.SignalR;
using SolveRen.AnonTerminal.Core.Services.Sync;
using SolveRen.AnonTerminal.Shared.Enums;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.CentreHub;

public class RemoteHubTests
{
    [Fact]
    public async Task ConnectsAndRegistersThenFollowsTheCentreGoingAwayAndComingBack()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await Terminal.SignedInAsync(centre);
        var hub = t.Get<RemoteHubService>();
        var seen = new List<ConnectionState>();
        // StateChanged can fire from connection threads while the test reads the list, so
        // additions are made under a lock.
        hub.StateChanged += s => { lock (seen) seen.Add(s); };

        await hub.ConnectAsync();
        Assert.Equal(ConnectionState.Connected, hub.State);
        // The stub's state shows this terminal registered under its user name with the client type
        // it reported.
        Assert.Equal("DesktopKiosk", (string?)(await centre.StateAsync())["hubClients"]!["kiosk1"]!["model"]!["type"]);

        centre.Stop();
        // While the centre is down, either a reconnect attempt or a retry state counts as noticing
        // the outage.
        await Terminal.Until(() => hub.State is ConnectionState.Reconnecting or ConnectionState.Retrying);
        await centre.RestartAsync();
        // The timeout is longer than the default, leaving time for the retry cycle to find the
        // restarted centre.
        await Terminal.Until(() => hub.State == ConnectionState.Connected, 15000);
        Assert.NotNull((await centre.StateAsync())["hubClients"]!["kiosk1"]);
        // Only the first two states are compared, because the number of states seen during the
        // outage is not fixed.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected], seen.Take(2));

        await hub.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, hub.State);
    }

    [Fact]
    public async Task PushedAnnouncementReachesTheClassroomScreensGroup()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var t = await Terminal.SignedInAsync(centre);
        await t.Get<SyncEngine>().ForceFullSyncAsync(); // Clients tablosu merkezden
        // The screen's ClientId 3 matches the classroomId in the pushed movement, which is how it
        // qualifies for the announcement.
        await using var screen = await t.ScreenAsync("""{"Username":"sinif3","ClientId":3}""");
        var got = new TaskCompletionSource<string>();
        screen.On<string>("receiveAnnouncement", d => got.TrySetResult(d));
        await t.Get<RemoteHubService>().ConnectAsync();

        // A fresh GuidId lets the received announcement be matched to this push alone.
        var guid = Guid.NewGuid();
        var res = await centre.PostAdminAsync("push/kiosk1",
            $$"""{"studentMovement":{"studentId":104,"classroomId":3,"studentFullName":"Elif Şahin","classroomName":"2-A","processDate":"{{DateTime.Now:s}}","guidId":"{{guid}}"},"schoolCode":"OKUL001"}""");
        // The full response is the failure message, so a rejected push shows the stub's reason.
        Assert.True((bool)res["success"]!, res.ToString());

        // The announcement arrives as a JSON string with PascalCase field names, so it is parsed
        // before the fields are compared.
        var dto = JObject.Parse(await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(guid, (Guid)dto["GuidId"]!);
        Assert.Equal("Elif Şahin", (string?)dto["StudentFullName"]);
    }
}
