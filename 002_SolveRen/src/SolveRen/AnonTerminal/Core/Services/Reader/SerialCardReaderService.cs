using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>Seri port üzerinden hex çerçeveli okuyucu. (İskelet — [readers] tamamlar.)</summary>
public class SerialCardReaderService : ICardReaderService
{
    private readonly ReaderDeviceV3 _device;
    public SerialCardReaderService(ReaderDeviceV3 device) { _device = device; }

    public event EventHandler<CardReadEventArgs>? CardRead;
    public event Action<string>? ConnectionStateChanged;
    public bool IsConnected { get; private set; }
    public string DeviceId => _device.GuidId?.ToString() ?? _device.Id.ToString();
    public string DeviceName => _device.CihazTanimi ?? "Seri Okuyucu";
    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
    public Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0) => Task.CompletedTask;
    public Task PlaySoundAsync(byte count = 1) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
