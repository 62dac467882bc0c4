/*
 * Reads card frames that a serial ACS device sends on its own, rather than polling for each one.
 * Each DataReceived event queues ProcessData on the thread pool, where one frame at a time is read
 * under a lock. A frame is a 4-byte header followed by as many payload bytes as the header's
 * length byte gives, and only 18-byte frames become a CardRead event. A 5-second timer reopens a
 * closed port through TryReconnectAsync and sends a poll frame every fifth tick. A failed connect
 * retries about every second until DisconnectAsync sets the stop flag.
 */
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Shared.Models;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

/// <summary>
/// ACS okuyucu seri port servisi.
/// </summary>
public class AcsScreenReaderService : ICardReaderService, IAsyncDisposable
{
    private const byte FrameStart = 0x02;
    private const byte FrameEnd = 0x03;
    private const byte PanelId = 0x96;
    private const byte DefaultPollCommand = 0x0A;

    private static readonly Encoding ParameterEncoding = Encoding.Latin1;
    private readonly ReaderDeviceV3 _device;
    private SerialPort? _serialPort;
    private Timer? _monitorTimer;
    private bool _isConnected;
    /// <summary>
    /// volatile so the reconnect continuation on another thread sees a stop requested by
    /// DisconnectAsync.
    /// </summary>
    private volatile bool _isStopping;
    /// <summary>
    /// _connectLock orders the stop flag against a pending reconnect; _readLock lets only one
    /// ProcessData read the port at a time.
    /// </summary>
    private readonly object _connectLock = new();
    private readonly object _readLock = new();

    public event EventHandler<CardReadEventArgs>? CardRead;
    public event Action<string>? ConnectionStateChanged;

    public bool IsConnected => _isConnected;
    public string DeviceId => _device.GuidId?.ToString() ?? _device.Id.ToString();
    public string DeviceName => _device.CihazTanimi ?? "ACS Ekran";

    private readonly Serilog.ILogger _logger = Log.ForContext<AcsScreenReaderService>();
    /// <summary>
    /// Counts monitor ticks so every fifth one, about every 25 seconds, also sends a poll frame.
    /// </summary>
    private int _timerTickCount;

    public AcsScreenReaderService(ReaderDeviceV3 device)
    {
        _device = device;
    }

    public Task ConnectAsync(CancellationToken ct = default)
    {
        string portName = _device.BaglantiPort ?? string.Empty;
        if (string.IsNullOrWhiteSpace(portName))
            return Task.CompletedTask;

        // Clearing the stop flag lets reconnect chains run again after an earlier DisconnectAsync.
        _isStopping = false;
        try
        {
            _serialPort = new SerialPort
            {
                PortName = portName,
                BaudRate = _device.Baudrate ?? 115200,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                ReadTimeout = 200
            };

            // The handler is attached before Open so no data event is missed; ClosePort detaches
            // it.
            _serialPort.DataReceived += OnDataReceived;
            _serialPort.Open();
            _isConnected = true;

            _monitorTimer?.Dispose();
            // Any earlier timer is disposed first so only one runs; the first tick comes 5 seconds
            // after connecting, then every 5 seconds.
            _monitorTimer = new Timer(_ =>
            {
                MonitorConnection();
                _timerTickCount++;
                if (_timerTickCount % 5 == 0)
                    Handshake();
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            _logger.Information("{Name}: Bağlandı — {Port}", DeviceName, portName);
            ConnectionStateChanged?.Invoke("Bağlı");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Bağlantı başarısız — {Port}", DeviceName, portName);
            // Not awaited: the retry runs in the background and ConnectAsync returns right away.
            TryReconnectAsync();
        }

        return Task.CompletedTask;
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (_serialPort == null || !_serialPort.IsOpen) return;
            // Parsing runs off the serial event thread; the lock lets one parser at a time read the
            // port, so two events never interleave a frame's bytes.
            Task.Run(() => { lock (_readLock) ProcessData(); });
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: DataReceived hatası", DeviceName);
        }
    }

    private void ProcessData()
    {
        try
        {
            // With fewer than 4 bytes there is no full header yet, and the bytes stay buffered.
            if (_serialPort == null || !_serialPort.IsOpen || _serialPort.BytesToRead < 4)
                return;

            var headerBuffer = new byte[4];
            _serialPort.Read(headerBuffer, 0, 4);
            // Header byte 2 is reported as the reader id and byte 3 is the payload size, so a
            // frame totals 4 + length bytes.
            byte panelId = headerBuffer[2];
            byte length = headerBuffer[3];

            var fullFrame = new byte[4 + length];
            Array.Copy(headerBuffer, 0, fullFrame, 0, 4);
            // The payload can arrive after the header, so it is read until complete; each Read
            // waits up to the port's ReadTimeout, and a payload that never comes ends in the catch.
            if (length > 0)
            {
                var payloadBuffer = new byte[length];
                for (int read = 0; read < length; )
                    read += _serialPort.Read(payloadBuffer, read, length - read);
                Array.Copy(payloadBuffer, 0, fullFrame, 4, length);
            }

            // Only a length byte of 14 gives an 18-byte frame. Example: text "XYZ00123456" at
            // indices 4 to 14 becomes "00123456" after dropping three characters, then "123456".
            // Unlike ParseCard in the polling reader, no NUL or whitespace trimming is done.
            if (fullFrame.Length == 18)
            {
                var cardBytes = fullFrame.Skip(4).Take(fullFrame.Length - 7).ToArray();
                string cardNumber = Encoding.ASCII.GetString(cardBytes);
                if (cardNumber.Length > 3) cardNumber = cardNumber.Substring(3);
                if (cardNumber.StartsWith("00")) cardNumber = cardNumber.Substring(2);

                if (!string.IsNullOrWhiteSpace(cardNumber))
                {
                    _logger.Debug("{Name}: Kart okundu — {CardNumber} (Reader: {ReaderId})",
                        DeviceName, cardNumber, panelId);
                    CardRead?.Invoke(this, new CardReadEventArgs 
                    { 
                        CardNumber = cardNumber,
                        ReaderId = panelId,
                        ReaderType = "Kart",
                        PortName = _serialPort?.PortName,
                        DeviceId = DeviceId
                    });
                }
            }
            else
            {
                // Any other size discards everything buffered in both directions, so the next
                // frame is read from an empty buffer.
                _serialPort?.DiscardInBuffer();
                _serialPort?.DiscardOutBuffer();
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Frame parse hatası", DeviceName);
        }
    }

    private void Handshake()
    {
        try
        {
            if (_serialPort == null || !_serialPort.IsOpen) return;
            // Sends DefaultPollCommand to PanelId with no parameter; a failure is only logged.
            SendData(PanelId, DefaultPollCommand, string.Empty);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Handshake hatası", DeviceName);
        }
    }

    /// <summary>
    /// Builds the same layout as the polling reader's BuildFrame: start byte, 0xFF, reader id,
    /// length (parameter + 4), command, parameter, XOR checksum as two hex characters, end byte;
    /// does nothing while the port is closed.
    /// </summary>
    private void SendData(byte readerId, byte commandId, string parameter)
    {
        if (_serialPort == null || !_serialPort.IsOpen) return;

        var parameterBytes = ParameterEncoding.GetBytes(parameter);
        var length = (byte)(parameterBytes.Length + 4);
        var frame = new List<byte> { FrameStart, 0xFF, readerId, length, commandId };
        frame.AddRange(parameterBytes);
        frame.AddRange(Encoding.ASCII.GetBytes(CheckSum(frame).ToString("X2")));
        frame.Add(FrameEnd);
        _serialPort.Write(frame.ToArray(), 0, frame.Count);
    }

    private static byte CheckSum(IEnumerable<byte> bytes)
    {
        byte checkSum = 0;
        foreach (var b in bytes)
            checkSum ^= b;
        return checkSum;
    }

    /// <summary>
    /// Called by the timer; a dropped port starts one reconnect chain, which also stops this timer.
    /// </summary>
    private void MonitorConnection()
    {
        if (_serialPort == null || !_serialPort.IsOpen)
        {
            _isConnected = false;
            TryReconnectAsync();
        }
    }

    private async Task TryReconnectAsync()
    {
        // Waits 1 second and then calls ConnectAsync again, which starts a new retry chain on
        // failure, so retries repeat about every second. The monitor stops until a connect
        // succeeds, so its ticks start no second chain, and a DisconnectAsync ends the chain.
        _isConnected = false;
        _monitorTimer?.Dispose();
        ConnectionStateChanged?.Invoke("Yeniden bağlanıyor");
        ClosePort();
        await Task.Delay(1000);
        lock (_connectLock)
            if (!_isStopping) _ = ConnectAsync();
    }

    public Task DoorOpenAndCloseAsync(int ms = 0, byte doorId = 0)
    {
        if (_serialPort == null || !_serialPort.IsOpen) return Task.CompletedTask;
        // doorId is sent as the reader id byte, 0 by default, and ms is not used.
        SendData(doorId, 0x11, "+");
        return Task.CompletedTask;
    }

    public Task PlaySoundAsync(byte count = 1)
    {
        if (_serialPort == null || !_serialPort.IsOpen) return Task.CompletedTask;
        // Uses the same command byte with "-" to reader id 0; count is not used.
        SendData(0, 0x11, "-");
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        // The timer is disposed before the port closes so a tick cannot start a reconnect during
        // shutdown; under the lock a running reconnect either has connected already or stops.
        lock (_connectLock)
        {
            _isStopping = true;
            _monitorTimer?.Dispose();
            ClosePort();
        }
        // Raised on every call, even when the reader was already disconnected.
        _isConnected = false;
        ConnectionStateChanged?.Invoke("Bağlantı kesildi");
        return Task.CompletedTask;
    }

    private void ClosePort()
    {
        if (_serialPort != null)
        {
            // Detaching first stops new data events from queueing reads on a closing port.
            _serialPort.DataReceived -= OnDataReceived;
            try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
            _serialPort.Dispose();
            _serialPort = null;
        }
    }

    public async ValueTask DisposeAsync() 
    { 
        await DisconnectAsync();
        GC.SuppressFinalize(this);
    }
}
