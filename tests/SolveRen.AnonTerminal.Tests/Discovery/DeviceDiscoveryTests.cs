/*
 * Drives DeviceDiscoveryViewModel against a reader process started with UDP enabled, on the
 * Avalonia headless UI thread that Ui dispatches to. Every test first discovers the one reader and
 * selects it through DiscoverAsync. The tests then use the view model's commands for picking the
 * device's address, relay and handshake, and static IP and DHCP configuration, over TCP or over
 * UDP without a connection. Each outcome is confirmed twice: from view model state, and from lines
 * the reader process prints.
 */
using Avalonia.Headless;
using Avalonia.Media;
using SolveRen.AnonTerminal.App.ViewModels;

using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Discovery;

/// <summary>DeviceDiscoveryViewModel, stand-in okuyucuya karşı (Avalonia headless UI iş parçacığında).</summary>
public class DeviceDiscoveryTests
{
    private static Task Ui(Func<Task> body) => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DeviceDiscoveryTests).Assembly)
        .Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    /// <summary>Keşif yapılır ve ilk satır seçilir (Host/Port ona ayarlanır).</summary>
    private static async Task<DeviceDiscoveryViewModel> DiscoverAsync(ReaderStubProcess stub)
    {
        // DiscoveryPort is pointed at the reader process's UDP port, so discovery queries reach
        // it.
        var vm = new DeviceDiscoveryViewModel("127.0.0.1", 0) { DiscoveryPort = stub.UdpPort };
        // Opening the window starts listening; the wait then holds until exactly one device has
        // answered.
        vm.OnWindowOpened();
        await Terminal.Until(() => vm.Devices.Count == 1);
        // Listening is stopped before selection, so the list cannot change under the selected row.
        vm.StopDiscoveryCommand.Execute(null);
        await Terminal.Until(() => !vm.IsListening);
        vm.SelectedDevice = vm.Devices[0];
        return vm;
    }

    [Fact]
    public Task DiscoveryListsTheReaderAndPickGivesItsAddress() => Ui(async () =>
    {
        await using var stub = await ReaderStubProcess.StartAsync("tcphex", udp: true);
        using var vm = await DiscoverAsync(stub);

        await stub.WaitForAsync("DISCOVER from");
        // The picked result carries the loopback host, the reader's TCP port and the name it
        // reports.
        Assert.Equal(new DeviceDiscoveryResult("127.0.0.1", stub.TcpPort, "SolveRen tcphex"), vm.PickSelectedDevice());
        Assert.Contains(vm.LogLines, l => l.Contains("Ağ ağ geçidi"));
    });

    [Fact]
    public Task RelayAndHandshakeReachTheReader() => Ui(async () =>
    {
        await using var stub = await ReaderStubProcess.StartAsync("tcphex", udp: true);
        using var vm = await DiscoverAsync(stub);
        // Relay control stays disabled until a TCP connection is made.
        Assert.False(vm.RelayOnCommand.CanExecute(null));

        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.Equal("Bağlantıyı Kes", vm.ConnectButtonText);
        await vm.RelayOnCommand.ExecuteAsync(null);
        vm.HandshakeCode = "77";
        // A 200 ms period lets at least two handshakes happen within the wait.
        vm.HandshakePeriodMs = 200;
        await vm.ToggleHandshakeCommand.ExecuteAsync(null);

        await Terminal.Until(() => vm.HandshakeCounter >= 2);
        // The reader process's own output confirms that both the relay command and the handshake
        // code arrived.
        await Terminal.Until(() => stub.Printed("RELAY + (door 150)") && stub.Printed("HANDSHAKE 77"));
        await Terminal.Until(() => vm.LogLines.Any(l => l.Contains("HandShake cevabı: 77")));
    });

    [Fact]
    public Task StaticIpNeedsTheRightKey() => Ui(async () =>
    {
        await using var stub = await ReaderStubProcess.StartAsync("tcphex", udp: true);
        using var vm = await DiscoverAsync(stub);
        await vm.ConnectCommand.ExecuteAsync(null);
        (vm.StaticIp, vm.StaticMask) = ("127.0.0.5", "255.255.255.0");

        // A wrong key must make the status red, and the reader logs the rejected key.
        vm.CfgKey = "9999";
        await vm.ApplyStaticIpCommand.ExecuteAsync(null);
        Assert.Equal(Brushes.Red, vm.ConfigStatusBrush);
        await stub.WaitForAsync("CONFIG static 127.0.0.5 key wrong");

        vm.CfgKey = "1234";
        // With the right key, reading the configuration first returns the current address
        // 127.0.0.1.
        await vm.ReadConfigCommand.ExecuteAsync(null);
        Assert.Equal("127.0.0.1", vm.CfgDeviceIp);
        (vm.StaticIp, vm.StaticMask) = ("127.0.0.5", "255.255.255.0");
        await vm.ApplyStaticIpCommand.ExecuteAsync(null);
        // Clearing the field means the next read must refill it from the device, proving the new
        // static address was stored there.
        vm.CfgDeviceIp = "";
        await vm.ReadConfigCommand.ExecuteAsync(null);

        Assert.Equal(("127.0.0.5", "255.255.255.0"), (vm.CfgDeviceIp, vm.StaticMask));
        Assert.Contains("DHCP    : kapalı", vm.DeviceInfoText);
        Assert.Equal(Brushes.Green, vm.ConfigStatusBrush);
    });

    [Fact]
    public Task UdpConfigIsAddressedByMacWithoutConnection() => Ui(async () =>
    {
        await using var stub = await ReaderStubProcess.StartAsync("tcphex", udp: true);
        using var vm = await DiscoverAsync(stub);
        // Without a TCP connection, configuration over the connection is not available.
        Assert.False(vm.CanConfigure);

        (vm.UseUdpConfig, vm.CfgKey) = (true, "1234");
        Assert.True(vm.ReadConfigCommand.CanExecute(null));
        await vm.SetDhcpCommand.ExecuteAsync(null);

        await stub.WaitForAsync("CONFIG dhcp key ok (udp)");
        Assert.Contains("DHCP    : açık", vm.DeviceInfoText);
        // Switching to DHCP leaves a non-empty warning for the user.
        Assert.NotEmpty(vm.ConfigWarning);
    });
}
