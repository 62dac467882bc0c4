using System.Net.Sockets;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>TCP üzerinden hex çerçeveli okuyucu (YotekTCPHexV3 / tcphex): BaglantiIp:BaglantiIpPort.</summary>
public class TcpCardReaderService : FramedReaderService
{
    private TcpClient? _client;

    public TcpCardReaderService(ReaderDeviceV3 device) : base(device, Log.ForContext<TcpCardReaderService>()) { }

    public override string DeviceName => Device.CihazTanimi ?? "TCP Okuyucu";

    protected override string? Endpoint =>
        string.IsNullOrWhiteSpace(Device.BaglantiIp) || Device.BaglantiIpPort is not > 0
            ? null
            : $"{Device.BaglantiIp.Trim()}:{Device.BaglantiIpPort}";

    protected override async Task<Stream> OpenAsync(CancellationToken ct)
    {
        _client = new TcpClient { NoDelay = true };
        // BaglantiTimeOut (ms) bounds the connect attempt; 5 seconds when not set.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Device.BaglantiTimeOut is > 0 ? Device.BaglantiTimeOut.Value : 5_000);
        await _client.ConnectAsync(Device.BaglantiIp!.Trim(), Device.BaglantiIpPort!.Value, timeout.Token);
        return _client.GetStream();
    }

    protected override void CloseLink()
    {
        var client = Interlocked.Exchange(ref _client, null);
        client?.Dispose();
    }
}
