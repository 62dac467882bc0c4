using System.IO.Ports;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>Seri port üzerinden hex çerçeveli okuyucu (yotekv2 sorgulu, yotekv2sorgusuz): BaglantiPort/Baudrate.</summary>
public class SerialCardReaderService : FramedReaderService
{
    private SerialPort? _port;

    public SerialCardReaderService(ReaderDeviceV3 device) : base(device, Log.ForContext<SerialCardReaderService>()) { }

    public override string DeviceName => Device.CihazTanimi ?? "Seri Okuyucu";

    protected override string? Endpoint => Device.BaglantiPort;

    protected override Task<Stream> OpenAsync(CancellationToken ct)
    {
        _port = new SerialPort(Device.BaglantiPort!, Device.Baudrate ?? 115200, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            WriteTimeout = 500,
        };
        _port.Open();
        return Task.FromResult(_port.BaseStream);
    }

    protected override void CloseLink()
    {
        var port = Interlocked.Exchange(ref _port, null);
        if (port is null) return;
        try { port.Close(); } catch { /* yoksay */ }
        port.Dispose();
    }
}
