using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>
/// Hex çerçeveli (ACS çerçevesi) okuyucuların ortak döngüsü: bağlantıyı açar, "sorgusuz" olmayan
/// modellerde 150 ms'de bir sorgular (0x0B), gelen 18 baytlık kart çerçevelerini bildirir, koptuğunda
/// 5 sn sonra yeniden bağlanır. TCP ve seri sürücüler yalnızca bağlantıyı açar.
/// </summary>
public abstract class FramedReaderService : ICardReaderService
{
    private const byte PanelId = 0x96;
    private const byte CmdPoll = 0x0B;
    private const byte CmdRelay = 0x11;
    private const byte CmdBuzzer = 0x12;
    private const int PollIntervalMs = 150;
    private const int ReconnectDelayMs = 5_000;
    private const int CardFrameLength = 18;

    protected readonly ReaderDeviceV3 Device;
    private readonly Serilog.ILogger _logger;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Stream? _stream;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private bool _isConnected;
    private bool _failureLogged;

    protected FramedReaderService(ReaderDeviceV3 device, Serilog.ILogger logger)
    {
        Device = device;
        _logger = logger;
    }

    public event EventHandler<CardReadEventArgs>? CardRead;
    public event Action<string>? ConnectionStateChanged;

    public bool IsConnected => _isConnected;
    public string DeviceId => Device.GuidId?.ToString() ?? Device.Id.ToString();
    public abstract string DeviceName { get; }

    /// <summary>Bağlantı adresi (IP:port ya da port adı); boşsa okuyucu başlatılmaz.</summary>
    protected abstract string? Endpoint { get; }

    /// <summary>Bağlantıyı açar ve okunup yazılacak akışı döner; hata fırlatırsa yeniden denenir.</summary>
    protected abstract Task<Stream> OpenAsync(CancellationToken ct);

    /// <summary>Akışın altındaki bağlantıyı kapatır.</summary>
    protected abstract void CloseLink();

    /// <summary>"sorgusuz" modeller kartı kendiliğinden gönderir; diğerleri sorgulanır.</summary>
    private bool Polls => Device.CihazModel?.Contains("sorgusuz", StringComparison.OrdinalIgnoreCase) != true;

    public Task ConnectAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            _logger.Warning("{Name}: Bağlantı adresi tanımlı değil — okuyucu başlatılmadı", DeviceName);
            return Task.CompletedTask;
        }
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _worker = Task.Run(() => RunAsync(token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            using var linkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                _stream = await OpenAsync(ct);
                _failureLogged = false;
                _logger.Information("{Name}: Bağlandı — {Endpoint} ({Mode})",
                    DeviceName, Endpoint, Polls ? "sorgulu" : "sorgusuz");
                SetState(true, "Bağlı");
                var poller = Polls ? PollLoopAsync(linkCts.Token) : Task.CompletedTask;
                await ReadLoopAsync(_stream, ct);
                _logger.Warning("{Name}: Bağlantı karşı taraftan kapatıldı", DeviceName);
                linkCts.Cancel();
                await poller;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Only the first failure in a row is a warning; later retries log at debug.
                if (!_failureLogged)
                    _logger.Warning(ex, "{Name}: Bağlantı hatası — {Endpoint}", DeviceName, Endpoint);
                else
                    _logger.Debug("{Name}: Yeniden bağlanma denemesi başarısız — {Endpoint}", DeviceName, Endpoint);
                _failureLogged = true;
            }
            finally
            {
                linkCts.Cancel();
                _stream = null;
                CloseLink();
            }

            SetState(false, "Yeniden bağlanıyor");
            try { await Task.Delay(ReconnectDelayMs, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        var poll = AcsPollingReaderService.BuildFrame(PanelId, CmdPoll, string.Empty);
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(PollIntervalMs));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                if (!await WriteAsync(poll))
                {
                    // A failed write closes the link, so the read loop ends and a reconnect follows.
                    CloseLink();
                    return;
                }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Akıştan gelen baytları çerçevelere ayırır; 18 baytlık çerçeveler kart okumasıdır.</summary>
    private async Task ReadLoopAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new List<byte>();
        var chunk = new byte[256];
        int n;
        while ((n = await stream.ReadAsync(chunk, ct)) > 0)
        {
            buffer.AddRange(chunk.AsSpan(0, n));
            while (true)
            {
                var start = buffer.IndexOf(AcsPollingReaderService.FrameStart);
                if (start < 0) { buffer.Clear(); break; }
                buffer.RemoveRange(0, start);
                if (buffer.Count < 4) break;
                // The length byte counts the parameter plus 4; a smaller value cannot start a frame.
                if (buffer[3] < 4) { buffer.RemoveAt(0); continue; }
                var frameLength = buffer[3] + 4;
                if (buffer.Count < frameLength) break;
                var frame = buffer.GetRange(0, frameLength).ToArray();
                buffer.RemoveRange(0, frameLength);
                if (frameLength == CardFrameLength)
                    ReportCard(frame);
            }
        }
    }

    private void ReportCard(byte[] frame)
    {
        var cardNumber = AcsPollingReaderService.ParseCard(frame, out var readerId);
        if (string.IsNullOrWhiteSpace(cardNumber))
            return;

        _logger.Debug("{Name}: Kart okundu — {CardNumber} (Reader: {ReaderId})", DeviceName, cardNumber, readerId);
        CardRead?.Invoke(this, new CardReadEventArgs
        {
            CardNumber = cardNumber,
            ReaderId = readerId,
            ReaderType = "Kart",
            PortName = Endpoint,
            DeviceId = DeviceId,
        });
    }

    private async Task<bool> WriteAsync(byte[] frame)
    {
        var stream = _stream;
        if (stream is null)
            return false;
        await _writeLock.WaitAsync();
        try
        {
            await stream.WriteAsync(frame);
            await stream.FlushAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Komut gönderilemedi (cmd: {Command})", DeviceName, frame[4]);
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Röleyi açar ("+"); ms ve doorId kullanılmaz, kapanma süresini cihaz belirler.</summary>
    public async Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0)
    {
        if (await WriteAsync(AcsPollingReaderService.BuildFrame(PanelId, CmdRelay, "+")))
            _logger.Information("{Name}: Kapı rölesi tetiklendi", DeviceName);
    }

    /// <summary>Buzzer komutu (0x12), parametre ses sayısı/indeksi.</summary>
    public Task PlaySoundAsync(byte count = 1) =>
        WriteAsync(AcsPollingReaderService.BuildFrame(PanelId, CmdBuzzer, count.ToString()));

    public async Task DisconnectAsync()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        CloseLink();
        if (_worker is not null)
        {
            // Waits at most 2 seconds for the loop to stop.
            try { await _worker.WaitAsync(TimeSpan.FromSeconds(2)); } catch { /* yoksay */ }
            _worker = null;
        }
        SetState(false, "Bağlantı kesildi");
    }

    private void SetState(bool connected, string message)
    {
        if (_isConnected == connected) return;
        _isConnected = connected;
        ConnectionStateChanged?.Invoke(message);
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _cts?.Dispose();
        _cts = null;
        GC.SuppressFinalize(this);
    }
}
