using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SolveRen.AnonTerminal.Tests.Support;

namespace SolveRen.AnonTerminal.Tests.Discovery;

/// <summary>stubs/ReaderStub'ı (tcphex, anahtar 1234) boş loopback TCP/UDP portlarında süreç olarak çalıştırır.</summary>
internal sealed class ReaderStubRun : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = new();
    public int Tcp { get; } = CentreStub.FreePort();
    public int Udp { get; } = FreeUdpPort();

    public ReaderStubRun()
    {
        var dll = Path.Combine(CentreStub.RepoRoot, "stubs", "ReaderStub", "bin", "Debug", "net10.0", "ReaderStub.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --model tcphex --tcp {Tcp} --udp {Udp} --key 1234")
        {
            RedirectStandardOutput = true, RedirectStandardInput = true,
        })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
        for (var i = 0; i < 100 && !Printed("LISTENING udp"); i++) Thread.Sleep(50);
    }

    private static int FreeUdpPort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    public bool Printed(string text) { lock (_output) return _output.Any(l => l.Contains(text)); }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}
