using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SolveRen.AnonTerminal.Tests.Support;

/// <summary>stubs/ReaderStub programını süreç olarak çalıştırır: kartlar stdin'e yazılır, stdout satırları toplanır.</summary>
public sealed class ReaderStubProcess : IAsyncDisposable
{
    private readonly List<Process> _processes = new();
    public List<string> Output { get; } = new();
    public int TcpPort { get; private set; }
    public int UdpPort { get; private set; }
    /// <summary>Seri modda terminalin açacağı pty ucu.</summary>
    public string? TerminalPty { get; private set; }
    /// <summary>Seri modda okuyucunun (stand-in'in ya da testin) yazdığı pty ucu.</summary>
    public string? DevicePty { get; private set; }

    /// <summary>--tcp (serial=false) ya da socat pty çiftinin bir ucunda (serial=true) başlatır; udp=true keşif/ayar portunu da açar (anahtar 1234).</summary>
    public static async Task<ReaderStubProcess> StartAsync(string model, bool serial = false, bool udp = false)
    {
        var stub = serial ? await PtyPairAsync() : new ReaderStubProcess();
        var link = serial ? "--serial " + stub.DevicePty : "--tcp " + (stub.TcpPort = CentreStub.FreePort());
        var dll = Directory.GetFiles(Path.Combine(CentreStub.RepoRoot, "stubs", "ReaderStub", "bin"), "ReaderStub.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        if (udp)
        {
            using var u = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            stub.UdpPort = ((System.Net.IPEndPoint)u.Client.LocalEndPoint!).Port;
            link += $" --udp {stub.UdpPort} --key 1234";
        }
        stub.Run("dotnet", $"\"{dll}\" --model {model} {link} --id 150", stderrOnly: false);
        await stub.WaitForAsync(udp ? "LISTENING udp" : "LISTENING");
        return stub;
    }

    /// <summary>Yalnız socat pty çifti: DevicePty okuyucunun ucu, TerminalPty terminalin açacağı uç (link verilirse o yol).</summary>
    public static async Task<ReaderStubProcess> PtyPairAsync(string? link = null)
    {
        var stub = new ReaderStubProcess();
        var socat = stub.Run("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0" + (link == null ? "" : ",link=" + link), stderrOnly: true);
        var ptys = new List<string>();
        while (ptys.Count < 2 && await socat.StandardError.ReadLineAsync() is { } line)
            if (Regex.Match(line, @"PTY is (\S+)") is { Success: true } m) ptys.Add(m.Groups[1].Value);
        (stub.DevicePty, stub.TerminalPty) = (ptys[0], link ?? ptys[1]);
        for (var i = 0; i < 100 && !File.Exists(stub.TerminalPty); i++) await Task.Delay(20);
        return stub;
    }

    private Process Run(string file, string args, bool stderrOnly)
    {
        var p = Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardInput = !stderrOnly, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _processes.Add(p);
        if (!stderrOnly)
        {
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            p.BeginOutputReadLine();
        }
        return p;
    }

    public void GiveCard(string card) => _processes[^1].StandardInput.WriteLine(card);

    public bool Printed(string text) { lock (Output) return Output.Any(l => l.StartsWith(text)); }

    /// <summary>Satır (başlangıcı) görünene kadar bekler (en çok 5 sn).</summary>
    public async Task WaitForAsync(string text)
    {
        for (var i = 0; i < 100 && !Printed(text); i++) await Task.Delay(50);
        Assert.True(Printed(text), $"'{text}' bekleniyordu; çıktı: {string.Join(" | ", Output)}");
    }

    public ValueTask DisposeAsync()
    {
        foreach (var p in Enumerable.Reverse(_processes))
        {
            try { p.Kill(true); p.WaitForExit(); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        return ValueTask.CompletedTask;
    }
}
