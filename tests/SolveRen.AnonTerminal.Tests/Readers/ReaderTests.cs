/*
 * Tests the card reader drivers, ReaderManager and the reader-management view models. Drivers run
 * against ReaderStubProcess, over TCP or through a pseudo-terminal pair for serial models.
 * Assertions wait on the lines the stub prints. Manager and view-model tests sign in to a
 * CentreStub through `Kiosk`, which bundles the services the terminal resolved, and they compare
 * the local repository with the centre's state JSON. The two UI tests run inside the Avalonia
 * headless session's dispatcher so windows and dialogs can be created.
 */
using System.IO.Ports;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using SolveRen.AnonTerminal.App.ViewModels;
using SolveRen.AnonTerminal.App.Views;
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Core.Services.Auth;
using SolveRen.AnonTerminal.Core.Services.Http;
using SolveRen.AnonTerminal.Core.Services.Reader;
using SolveRen.AnonTerminal.Data.Local;
using SolveRen.AnonTerminal.Shared.Models;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Readers;

/// <summary>Okuyucu sürücüleri ve ReaderManager stand-in okuyucuya, okuyucu yönetimi merkez stand-in'ine karşı.</summary>
public class ReaderTests
{
    /// <summary>
    /// Builds an active TCP device for client 1 with a fresh GuidId. Serial tests reuse it with
    /// port 0 and overwrite CihazModel and BaglantiPort.
    /// </summary>
    internal static ReaderDeviceV3 Tcp(string name, int port, bool active = true) => new()
    {
        ClientId = 1, CihazTanimi = name, CihazModel = "YotekTCPHexV3", BaglantiSekli = "Network (TCP/IP)",
        BaglantiIp = "127.0.0.1", BaglantiIpPort = port, Aktif = active, GuidId = Guid.NewGuid(),
    };

    /// <summary>
    /// Every awaited read is bounded by 4 seconds so a missing event fails the test instead of
    /// hanging it.
    /// </summary>
    private static async Task<T> Within<T>(TaskCompletionSource<T> tcs) => await tcs.Task.WaitAsync(TimeSpan.FromSeconds(4));

    /// <summary>Merkeze kiosk1 olarak girilmiş terminalin parçaları (programın kurduğu servisler).</summary>
    private sealed record Kiosk(Terminal T, ApiClient Api, AuthService Auth, SyncRepository Repo, ReaderManager Manager) : IAsyncDisposable
    {
        /// <summary>
        /// Disposing the record disposes only the terminal, which owns the other services.
        /// </summary>
        public ValueTask DisposeAsync() => T.DisposeAsync();
    }

    private static async Task<Kiosk> SignInAsync(CentreStub centre)
    {
        var t = await Terminal.SignedInAsync(centre);
        return new Kiosk(t, t.Get<ApiClient>(), t.Get<AuthService>(), t.Repo, t.Get<ReaderManager>());
    }

    [Theory]
    [InlineData("tcphex")]
    [InlineData("yotekv2")]
    [InlineData("yotekv2sorgusuz")]
    public async Task DriverReportsCardAndSendsRelayAndBeep(string model)
    {
        // Models starting with "yotekv2" are serial, so the stub is started in serial mode and the
        // device is given the stub's pty.
        var serial = model.StartsWith("yotekv2");
        await using var stub = await ReaderStubProcess.StartAsync(model, serial);
        var device = Tcp("Kapı", stub.TcpPort);
        device.CihazModel = model;
        device.BaglantiPort = stub.TerminalPty;
        await using var reader = ReaderFactory.Create(device)!;
        // ReaderFactory chooses the driver class from the model string.
        Assert.IsType(serial ? typeof(SerialCardReaderService) : typeof(TcpCardReaderService), reader);
        var read = new TaskCompletionSource<CardReadEventArgs>();
        reader.CardRead += (_, e) => read.TrySetResult(e);

        await reader.ConnectAsync();
        // Only the TCP stub prints a CONNECTED line, so only the TCP case waits for one before
        // giving the card.
        if (!serial) await stub.WaitForAsync("CONNECTED");
        stub.GiveCard("100001");
        var e = await Within(read);

        // ReaderId 150 is the same reader number the stub prints, and DeviceId is the device's
        // GuidId as a string.
        Assert.Equal(("100001", (byte)150, "Kart", device.GuidId.ToString()), (e.CardNumber, e.ReaderId, e.ReaderType, e.DeviceId));
        // The stub's output lines arrive through a pipe, so the poll line may come after the card.
        if (model == "yotekv2sorgusuz") Assert.False(stub.Printed("POLL (reader 150)"));
        else await stub.WaitForAsync("POLL (reader 150)");
        // The relay and beep commands must both reach the stub, confirmed by its lines below.
        await reader.DoorOpenAndCloseAsync(300);
        await reader.PlaySoundAsync();
        await stub.WaitForAsync("RELAY + (door 150)");
        await stub.WaitForAsync("BEEP sound 1");
    }

    [Theory]
    [InlineData("acs_ekran")] // the frame's header, then its 14 payload bytes
    [InlineData("qr")]        // the code's start, then its rest and line break
    [InlineData("firma1")]    // five digits, then the rest and line break
    public async Task SerialDriverReadsACardThatArrivesInPieces(string model)
    {
        await using var pty = await ReaderStubProcess.PtyPairAsync();
        var device = Tcp("Kapı", 0);
        (device.CihazModel, device.BaglantiPort) = (model, pty.TerminalPty);
        await using var reader = ReaderFactory.Create(device)!;
        var read = new TaskCompletionSource<CardReadEventArgs>();
        reader.CardRead += (_, e) => read.TrySetResult(e);
        await reader.ConnectAsync();
        // The acs_ekran model gets a frame from BuildFrame for reader 0x96 (150). The other models
        // get the card number as an ASCII line ending in CRLF.
        var card = model == "acs_ekran" ? AcsPollingReaderService.BuildFrame(0x96, (byte)'0', "0000100001") : Encoding.ASCII.GetBytes("100001\r\n");
        // The first write stops at these byte counts, matching the split described in each
        // InlineData comment.
        var cut = model == "firma1" ? 5 : 4;

        // The test opens the other end of the pty and acts as the reader device.
        using var port = new SerialPort(pty.DevicePty!, 115200);
        port.Open();
        port.Write(card, 0, cut);
        // The test's own thread writes the rest: the ACS driver holds a pool thread while it waits for it, and a
        // continuation after Task.Delay could wait for the pool to grow (about half a second) past that wait.
        Thread.Sleep(50);
        port.Write(card, cut, card.Length - cut);

        Assert.Equal("100001", (await Within(read)).CardNumber);
    }

    [Theory]
    [InlineData("acs_ekran")]
    [InlineData("qr")]
    public async Task StoppedSerialDriverLeavesItsPortAloneWhenTheReaderComesBack(string model)
    {
        // This path does not exist yet, so the driver's connect finds no port.
        var path = Path.Combine(Path.GetTempPath(), $"solveren-{Guid.NewGuid():N}");
        var device = Tcp("Kapı", 0);
        (device.CihazModel, device.BaglantiPort) = (model, path);
        await using var reader = ReaderFactory.Create(device)!;
        await reader.ConnectAsync(); // no port yet (reader unplugged): it retries every second
        await reader.DisconnectAsync();

        // The port appears at the watched path only after the driver was stopped. The 2.5-second
        // wait spans more than two one-second retries, so a retry left running would connect.
        await using var pty = await ReaderStubProcess.PtyPairAsync(link: path); // plugged in again
        await Task.Delay(2500);

        Assert.False(reader.IsConnected);
    }

    [Fact]
    public async Task ManagerStartsOnlyActiveReadersDebouncesAndRestartsAfterChange()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var activeStub = await ReaderStubProcess.StartAsync("tcphex");
        await using var passiveStub = await ReaderStubProcess.StartAsync("tcphex");
        await using var k = await SignInAsync(centre);
        // Stored inactive, so StartAllAsync must skip it.
        var passive = Tcp("Pasif", passiveStub.TcpPort, active: false);
        await k.Repo.InsertReaderAsync(Tcp("Aktif", activeStub.TcpPort));
        await k.Repo.InsertReaderAsync(passive);
        var reads = new List<ReaderCardRead>();
        k.Manager.CardRead += r => { lock (reads) reads.Add(r); };

        await k.Manager.StartAllAsync();
        // The same card twice in a row: the manager's debounce should let only the first read
        // through.
        activeStub.GiveCard("100003");
        activeStub.GiveCard("100003");
        await activeStub.WaitForAsync("CARD 100003 answered");
        await Task.Delay(400); // the second read (within the debounce window)

        // Exactly one read arrives, and it comes from the active device.
        Assert.Equal("Aktif", Assert.Single(reads).Device.CihazTanimi);
        Assert.False(passiveStub.Printed("CONNECTED"));

        // UpdateReaderAsync needs the local Id, which is read back by guid because the inserted
        // object was not given one.
        passive.Id = (await k.Repo.GetReaderByGuidAsync(passive.GuidId!.Value))!.Id;
        passive.Aktif = true;
        await k.Repo.UpdateReaderAsync(passive);
        // Stopping disconnects the running reader. Starting again rereads the repository, so the
        // now-active passive reader connects.
        await k.Manager.StopAllAsync();
        await activeStub.WaitForAsync("DISCONNECTED");
        await k.Manager.StartAllAsync();
        await passiveStub.WaitForAsync("CONNECTED");
    }

    [Fact]
    public async Task EditSaveAddsThenUpdatesOnCentreAndLocally()
    {
        await using var centre = await CentreStub.StartAsync();
        await using var k = await SignInAsync(centre);
        // A new reader with only TCP fields set, which the first save adds.
        var vm = new ReaderEditViewModel(k.Repo, new ReaderApiService(k.Api), 1) { CihazTanimi = "Giriş", BaglantiIp = "127.0.0.1", BaglantiIpPort = 5701 };

        await vm.SaveCommand.ExecuteAsync(null);
        var local = Assert.Single(await k.Repo.GetAllReadersAsync(1));
        // Passing the stored reader makes this save an update of the same GuidId rather than a
        // second add.
        var edit = new ReaderEditViewModel(k.Repo, new ReaderApiService(k.Api), 1, local) { CihazTanimi = "Ana Giriş" };
        await edit.SaveCommand.ExecuteAsync(null);

        Assert.Equal("Okuyucu sunucuya kaydedildi", edit.StatusMessage);
        // A single reader at the centre shows the second save updated the record instead of adding
        // one.
        var atCentre = Assert.Single((JArray)(await centre.StateAsync())["readers"]!);
        Assert.Equal(("Ana Giriş", local.GuidId.ToString()), ((string)atCentre["CihazTanimi"]!, (string)atCentre["GuidId"]!));
        var r = Assert.Single(await k.Repo.GetAllReadersAsync(1));
        Assert.Equal(("Ana Giriş", "127.0.0.1", 5701), (r.CihazTanimi, r.BaglantiIp, r.BaglantiIpPort));
    }

    [Fact]
    public Task ComPortStaysChosenWhenItsListIsOpened() =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ReaderTests).Assembly).Dispatch(async () =>
        {
            await using var centre = await CentreStub.StartAsync();
            await using var k = await SignInAsync(centre);
            var vm = new ReaderEditViewModel(k.Repo, new ReaderApiService(k.Api), 1)
                { CihazTanimi = "Seri", SelectedCihazModel = "acs", SelectedBaglantiSekli = "Seriport (COM)" };
            var window = new ReaderEditWindow { DataContext = vm };
            window.Show();

            vm.RefreshComPorts(); // what the window does when the list opens (its popup needs the app's theme)
            await vm.SaveCommand.ExecuteAsync(null);

            // RefreshComPorts must keep the chosen port, so COM3 is saved both locally and at the
            // centre.
            Assert.Equal("COM3", Assert.Single(await k.Repo.GetAllReadersAsync(1)).BaglantiPort);
            Assert.Equal("COM3", (string)(await centre.StateAsync())["readers"]![0]!["BaglantiPort"]!);
            return 0;
        }, CancellationToken.None);

    [Fact]
    public Task ListAddsAndDeletesDoorTimesAndDeletesReadersAfterConfirm() =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ReaderTests).Assembly).Dispatch(async () =>
        {
            await using var centre = await CentreStub.StartAsync();
            await using var k = await SignInAsync(centre);
            // This reader is saved through the view model, so the centre knows it.
            var edit = new ReaderEditViewModel(k.Repo, new ReaderApiService(k.Api), 1) { CihazTanimi = "Giriş", BaglantiIp = "127.0.0.1", BaglantiIpPort = 1 };
            await edit.SaveCommand.ExecuteAsync(null);
            await k.Repo.InsertReaderAsync(Tcp("Yalnız yerel", 1)); // unknown at the centre
            var confirms = 0;
            // Each ConfirmDialog that opens is counted and answered Yes. The click is posted so it
            // runs after the dialog finishes opening.
            using var answer = Window.WindowOpenedEvent.AddClassHandler<ConfirmDialog>((d, _) =>
            {
                confirms++;
                Dispatcher.UIThread.Post(() => d.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "YesButton")
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
            });
            var vm = new ReaderListViewModel(k.Repo, k.Auth, k.Manager, k.Api);
            // The list loads in the background, so the test waits up to about 2.5 s for both
            // readers.
            for (var i = 0; i < 50 && vm.Readers.Count < 2; i++) await Task.Delay(50);

            vm.SelectedReader = vm.Readers[0];
            // Adding door times for HaftaIci creates five entries at once, and one deletion leaves
            // four both locally and at the centre.
            vm.NewDayName = ReaderListViewModel.HaftaIci;
            await vm.AddDoorTimeCommand.ExecuteAsync(null);
            Assert.Equal(5, vm.DoorTimes.Count);
            await vm.DeleteDoorTimeCommand.ExecuteAsync(vm.DoorTimes[0]);
            Assert.Equal(4, vm.DoorTimes.Count);
            Assert.Equal(4, ((JArray)(await centre.StateAsync())["readers"]![0]!["ReaderDeviceDoorTimes"]!).Count);

            foreach (var reader in vm.Readers.ToList())
            {
                vm.SelectedReader = reader;
                await vm.DeleteReaderCommand.ExecuteAsync(null);
            }
            // One confirmation per reader. The last message comes from the local-only reader,
            // which the centre did not know, so only its local record was removed.
            Assert.Equal(2, confirms);
            Assert.Equal("Yalnız yerel sunucuda bulunamadı — yerel kayıt silindi", vm.StatusMessage);
            Assert.Empty(await k.Repo.GetAllReadersAsync(1));
            Assert.Empty((JArray)(await centre.StateAsync())["readers"]!);
            Assert.Empty(vm.Readers);
            return 0;
        }, CancellationToken.None);
}
