/*
 * Drives an ACS-protocol card reader over a serial port by sending a poll frame every 150 ms and
 * parsing any reply as an 18-byte card frame. ConnectAsync opens the port once and starts a
 * background loop in RunAsync. That loop polls through PollOnce while the port is open. After any
 * I/O failure it closes the port and retries opening it every 5 seconds until cancelled. Every
 * write and read happens under one lock shared by polling and the relay command, so a command
 * cannot land between a poll and its reply. Frame building and card parsing are static and need no
 * instance.
 */
using System.IO.Ports;
using System.Text;
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>
/// ACS protokolünde sorgulama (polling) ile çalışan okuyucu. Cihaz her 150 ms'de sorgulanır ve
/// gelen cevap 18 baytlık kart çerçevesi olarak ayrıştırılır.
/// </summary>
public class AcsPollingReaderService : ICardReaderService, IAsyncDisposable
{
    /// <summary>
    /// Panel address written into every outgoing frame, both for polls and for the relay command.
    /// </summary>
    internal const byte PanelId = 0x96;
    private const byte CmdPoll = 0x0B;
    private const byte CmdRelay = 0x11;
    private const int PollIntervalMs = 150;
    /// <summary>
    /// ReadResponseLocked waits at most this long for the first reply byte, then SettleMs more for
    /// the rest, so a poll with no reply gives up after about 100 ms.
    /// </summary>
    private const int ResponseTimeoutMs = 100;
    private const int SettleMs = 10;
    /// <summary>
    /// Pause between attempts to reopen a closed or failed port.
    /// </summary>
    private const int ReconnectDelayMs = 5_000;

    /// <summary>
    /// Size of a card reply: ParseCard reads the reader id at index 2, takes the eleven bytes at
    /// indices 4 to 14 as card text and requires FrameEnd at index 17.
    /// </summary>
    private const int CardFrameLength = 18;
    internal const byte FrameStart = 0x02;
    private const byte FrameEnd = 0x03;

    /// <summary>
    /// Latin-1 encodes each character up to U+00FF as exactly one byte, so for such text the
    /// parameter's byte count equals its character count.
    /// </summary>
    private static readonly Encoding ParameterEncoding = Encoding.Latin1;

    private readonly SolveRen.AnonTerminal.Shared.Models.ReaderDeviceV3 _device;
    private readonly Serilog.ILogger _logger = Log.ForContext<AcsPollingReaderService>();
    /// <summary>
    /// Serializes all port I/O between the polling loop and DoorOpenAndCloseAsync.
    /// </summary>
    private readonly object _ioSync = new();

    private SerialPort? _serialPort;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private bool _isConnected;
    /// <summary>
    /// Set after the first failed open, so later failures log at Debug instead of Warning; a
    /// successful open resets it.
    /// </summary>
    private bool _openFailureLogged;

    private string _lastLoggedResponse = string.Empty;
    /// <summary>
    /// HashSet.Add returns false for a command byte already seen, so WriteFrameLocked logs each
    /// command's hex frame only once per instance.
    /// </summary>
    private readonly HashSet<byte> _commandLogged = [];
    private int _responseLogCount;

    public event EventHandler<CardReadEventArgs>? CardRead;
    public event Action<string>? ConnectionStateChanged;

    public bool IsConnected => _isConnected;
    /// <summary>
    /// Prefers the GUID and falls back to the numeric Id.
    /// </summary>
    public string DeviceId => _device.GuidId?.ToString() ?? _device.Id.ToString();
    public string DeviceName => _device.CihazTanimi ?? "ACS Okuyucu";

    public AcsPollingReaderService(SolveRen.AnonTerminal.Shared.Models.ReaderDeviceV3 device)
    {
        _device = device;
    }

    public Task ConnectAsync(CancellationToken ct = default)
    {
        // Without a port name no worker starts, so the reader stays disconnected until
        // ConnectAsync is called again.
        if (string.IsNullOrWhiteSpace(_device.BaglantiPort))
        {
            _logger.Warning("{Name}: COM port tanımlı değil — okuyucu başlatılmadı", DeviceName);
            return Task.CompletedTask;
        }

        // The result is ignored: if this first open fails, RunAsync finds no open port and retries
        // every ReconnectDelayMs.
        TryOpenPort();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The loop runs on the thread pool, so ConnectAsync returns at once, before any poll has
        // been sent.
        _worker = Task.Run(() => RunAsync(token), token);
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Only a missing or closed port triggers the delay, so after a successful open in
            // ConnectAsync the first pass starts polling immediately.
            if (_serialPort is null || !_serialPort.IsOpen)
            {
                try
                {
                    await Task.Delay(ReconnectDelayMs, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (!TryOpenPort())
                    continue;
            }

            _logger.Information("{Name}: Sorgu döngüsü başladı — her {Interval}ms",
                DeviceName, PollIntervalMs);

            // A new timer is made each time the port is opened and is disposed when the inner loop
            // ends.
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(PollIntervalMs));
            try
            {
                while (await timer.WaitForNextTickAsync(ct))
                {
                    if (_serialPort is null || !_serialPort.IsOpen)
                        break;
                    // PollOnce returns false only for a closed port, a failed write or an
                    // exception while reading or parsing; a missing reply or a non-card reply
                    // returns true and keeps polling.
                    if (!PollOnce())
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Raises the state event only if the reader was marked connected, then closes the port
            // so the outer loop waits and reopens it.
            SetState(false, "Yeniden bağlanıyor");
            ClosePort();
        }
    }

    private bool PollOnce()
    {
        string? cardNumber;
        byte readerId;
        string portName;

        lock (_ioSync)
        {
            // Read once into a local so that ClosePort clearing the field during this call does
            // not change which port is used.
            var port = _serialPort;
            if (port is null || !port.IsOpen)
                return false;
            portName = port.PortName;

            try
            {
                // Polling arası birikebilecek eski baytları temizle.
                if (port.BytesToRead > 0)
                    port.DiscardInBuffer();

                if (!WriteFrameLocked(port, PanelId, CmdPoll, string.Empty))
                    return false;

                var response = ReadResponseLocked(port);
                if (response.Length == 0)
                {
                    // Cevap gelmedi — döngüyü sürdür.
                    return true;
                }

                LogResponseIfNewLocked(response);
                cardNumber = ParseCard(response, out readerId);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "{Name}: Sorgu hatası", DeviceName);
                return false;
            }
        }

        // The event is raised after the lock is released, so a handler's work does not hold up
        // port access by DoorOpenAndCloseAsync.
        if (string.IsNullOrWhiteSpace(cardNumber))
            return true;

        _logger.Debug("{Name}: Kart okundu — {CardNumber} (Reader: {ReaderId})",
            DeviceName, cardNumber, readerId);

        CardRead?.Invoke(this, new CardReadEventArgs
        {
            CardNumber = cardNumber,
            ReaderId = readerId,
            ReaderType = "Kart",
            PortName = portName,
            DeviceId = DeviceId,
        });
        return true;
    }

    private static byte[] ReadResponseLocked(SerialPort port)
    {
        // TickCount64 is monotonic, so a clock change does not stretch or cut the 100 ms wait.
        var deadline = Environment.TickCount64 + ResponseTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (!port.IsOpen)
                return [];
            // Once any byte is buffered, waits SettleMs more and then reads whatever has arrived;
            // bytes arriving later stay buffered and are discarded at the start of the next poll.
            if (port.BytesToRead > 0)
            {
                Thread.Sleep(SettleMs);
                break;
            }
            // Checks the buffer every 5 ms, blocking the polling thread while it holds the I/O
            // lock.
            Thread.Sleep(5);
        }

        var available = port.IsOpen ? port.BytesToRead : 0;
        if (available <= 0)
            return [];

        var buf = new byte[available];
        var read = port.Read(buf, 0, buf.Length);
        // Trims the buffer when Read returns fewer bytes than BytesToRead reported.
        return read == buf.Length ? buf : buf[..read];
    }

    internal static string? ParseCard(byte[] response, out byte readerId)
    {
        readerId = 0;

        // Geçerli çerçeve: 0x02 ile başlayan, tam 18 bayt uzunluğunda ve son baytı 0x03 olan blok.
        var start = Array.IndexOf(response, FrameStart);
        // Only the first FrameStart byte is tried; bytes before it are skipped, and if fewer than
        // 18 bytes follow it the reply is rejected.
        if (start < 0 || response.Length - start < CardFrameLength)
            return null;

        var frame = response.Skip(start).Take(CardFrameLength).ToArray();
        if (frame[^1] != FrameEnd)
            return null;

        readerId = frame[2];

        // Take(18 - 7) keeps the 11 bytes at indices 4 to 14. Example: text "XYZ00123456" loses
        // its first three characters to give "00123456", then the leading "00" to give "123456".
        var cardBytes = frame.Skip(4).Take(frame.Length - 7).ToArray();
        var cardNumber = Encoding.ASCII.GetString(cardBytes);
        if (cardNumber.Length > 3) cardNumber = cardNumber[3..];
        if (cardNumber.StartsWith("00")) cardNumber = cardNumber[2..];
        // Removes surrounding whitespace, then NUL, CR and LF at either end; an empty or
        // all-whitespace result yields null.
        cardNumber = cardNumber.Trim().Trim('\0', '\r', '\n');

        return string.IsNullOrWhiteSpace(cardNumber) ? null : cardNumber;
    }

    private bool WriteFrameLocked(SerialPort port, byte readerId, byte commandId, string parameter)
    {
        try
        {
            var frame = BuildFrame(readerId, commandId, parameter);

            if (_commandLogged.Add(commandId))
                _logger.Information("{Name}: Komut gönderiliyor (cmd: {Command}) — {Hex}",
                    DeviceName, commandId, BitConverter.ToString(frame));

            port.Write(frame, 0, frame.Length);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Komut gönderilemedi (cmd: {Command})", DeviceName, commandId);
            return false;
        }
    }

    /// <summary>Komut çerçevesini kurar (seri ve TCP hex okuyucular da kullanır).</summary>
    internal static byte[] BuildFrame(byte readerId, byte commandId, string parameter)
    {
        var parameterBytes = ParameterEncoding.GetBytes(parameter);
        // The cast wraps silently if the parameter exceeds 251 bytes; the longest parameters are
        // the discovery window's JSON configuration requests.
        var length = (byte)(parameterBytes.Length + 4);
        // Layout: FrameStart, 0xFF, reader id, length, command, parameter bytes, two checksum
        // characters, FrameEnd. The length byte is the parameter size plus 4, and the whole frame
        // is 4 bytes more than that, which the list capacity reserves.
        var frame = new List<byte>(length + 4) { FrameStart, 0xFF, readerId, length, commandId };
        frame.AddRange(parameterBytes);
        // The checksum covers every byte added so far. Example: an empty poll parameter gives
        // length 4 and an 8-byte frame; 0x02^0xFF^0x96^0x04^0x0B is 0x64, sent as the uppercase
        // characters "64".
        frame.AddRange(Encoding.ASCII.GetBytes(CheckSum(frame).ToString("X2")));
        frame.Add(FrameEnd);
        return frame.ToArray();
    }

    /// <summary>
    /// XOR of all bytes; an empty sequence gives 0.
    /// </summary>
    private static byte CheckSum(IEnumerable<byte> bytes)
    {
        byte checkSum = 0;
        foreach (var b in bytes)
            checkSum ^= b;
        return checkSum;
    }

    private void LogResponseIfNewLocked(byte[] response)
    {
        // At most 20 responses are logged per instance, and a response identical to the last
        // logged one is skipped.
        if (_responseLogCount >= 20)
            return;
        var hex = BitConverter.ToString(response);
        if (hex == _lastLoggedResponse)
            return;
        _lastLoggedResponse = hex;
        _responseLogCount++;
        _logger.Information("{Name}: Cihaz cevabı — {Hex}", DeviceName, hex);
    }

    private bool TryOpenPort()
    {
        try
        {
            // A new SerialPort is built on every attempt, and ClosePort in the catch disposes a
            // failed one; the baud rate defaults to 115200 when the device sets none.
            _serialPort = new SerialPort
            {
                PortName = _device.BaglantiPort,
                BaudRate = _device.Baudrate ?? 115200,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                ReadTimeout = 200,
                WriteTimeout = 200,
            };
            _serialPort.Open();

            _logger.Information("{Name}: Bağlandı — {Port} ({Baud})", DeviceName,
                _serialPort.PortName, _serialPort.BaudRate);
            _openFailureLogged = false;
            SetState(true, "Bağlı");
            return true;
        }
        catch (Exception ex)
        {
            if (!_openFailureLogged)
            {
                _openFailureLogged = true;
                _logger.Warning(ex, "{Name}: Bağlantı başarısız — {Port}", DeviceName, _device.BaglantiPort);
            }
            else
            {
                _logger.Debug("{Name}: Yeniden bağlanma denemesi başarısız — {Port}", DeviceName, _device.BaglantiPort);
            }
            ClosePort();
            return false;
        }
    }

    /// <summary>
    /// ms and doorId are not used: the relay command always goes to PanelId with the parameter "+".
    /// It is sent under the I/O lock so it cannot interleave with a poll, and nothing is sent while
    /// the port is closed.
    /// </summary>
    public Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0)
    {
        lock (_ioSync)
        {
            var port = _serialPort;
            if (port is null || !port.IsOpen)
                return Task.CompletedTask;
            WriteFrameLocked(port, PanelId, CmdRelay, "+");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// No-op for this reader.
    /// </summary>
    public Task PlaySoundAsync(byte count = 1) => Task.CompletedTask;

    public async Task DisconnectAsync()
    {
        // Cancelling ends the delay or timer wait in RunAsync; any exception from Cancel, such as
        // on an already disposed source, is swallowed.
        try { _cts?.Cancel(); } catch { /* ignore */ }

        if (_worker is not null)
        {
            try
            {
                // Waits at most 2 seconds; a timeout or a worker fault is swallowed and the port
                // is closed anyway.
                await _worker.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Beklemeyi kısa tut, Dispose akışı gereksiz kilitlenmesin.
            }
            _worker = null;
        }

        ClosePort();
        SetState(false, "Bağlantı kesildi");
    }

    private void ClosePort()
    {
        // The field is cleared before closing, so the polling loop sees no port; close and dispose
        // errors are ignored, and a second call finds null and returns.
        var port = _serialPort;
        if (port is null) return;
        _serialPort = null;
        try { if (port.IsOpen) port.Close(); } catch { /* ignore */ }
        try { port.Dispose(); } catch { /* ignore */ }
    }

    private void SetState(bool connected, string message)
    {
        // Raises ConnectionStateChanged only on a real change, so repeated failed reopen attempts
        // report nothing new.
        if (_isConnected == connected) return;
        _isConnected = connected;
        ConnectionStateChanged?.Invoke(message);
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        // The token source is disposed only after DisconnectAsync has cancelled it and waited for
        // the worker.
        _cts?.Dispose();
        _cts = null;
        GC.SuppressFinalize(this);
    }
}
