/*
 * Reads QR codes that a serial scanner sends as text lines, and raises CardRead for each complete
 * line longer than three characters. DataReceived reads whatever is buffered, joins it to
 * unfinished text from earlier events and handles the finished lines; ClosePort clears that
 * leftover. A 5-second timer reopens a dropped port through TryReconnectAsync, which retries about
 * every second until it connects or DisconnectAsync sets the stop flag. Door and sound requests
 * are written to the same port as short binary commands.
 */
using SolveRen.AnonTerminal.Core.Interfaces;
using SolveRen.AnonTerminal.Shared.Models;
using System.IO.Ports;
using System.Text;

namespace SolveRen.AnonTerminal.Core.Services.Reader;

public class QrCardReaderService : ICardReaderService, IAsyncDisposable
{
    private readonly ReaderDeviceV3 _device;
    private SerialPort? _serialPort;
    private Timer? _monitorTimer;
    private bool _isConnected;
    private volatile bool _isStopping;
    private readonly object _connectLock = new();
    /// <summary>
    /// Holds the text after the last line break between events, and also serves as the lock for
    /// that state.
    /// </summary>
    private readonly StringBuilder _pending = new();

    public event EventHandler<CardReadEventArgs>? CardRead;
    public event Action<string>? ConnectionStateChanged;

    public bool IsConnected => _isConnected;
    public string DeviceId => _device.GuidId?.ToString() ?? _device.Id.ToString();
    public string DeviceName => _device.CihazTanimi ?? "QR Okuyucu";

    private readonly Serilog.ILogger _logger = Log.ForContext<QrCardReaderService>();

    public QrCardReaderService(ReaderDeviceV3 device)
    {
        _device = device;
    }

    public Task ConnectAsync(CancellationToken ct = default)
    {
        string portName = _device.BaglantiPort ?? string.Empty;
        if (string.IsNullOrWhiteSpace(portName)) return Task.CompletedTask;

        // Lets reconnect chains run again after an earlier DisconnectAsync.
        _isStopping = false;
        try
        {
            _serialPort = new SerialPort
            {
                PortName = portName,
                BaudRate = _device.Baudrate ?? 115200,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One
            };

            _serialPort.DataReceived += OnDataReceived;
            _serialPort.Open();
            _isConnected = true;

            _monitorTimer?.Dispose();
            _monitorTimer = new Timer(_ =>
            {
                MonitorConnection();
            }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            _logger.Information("{Name}: Bağlandı — {Port}", DeviceName, portName);
            ConnectionStateChanged?.Invoke("Bağlı");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Bağlantı başarısız — {Port}", DeviceName, portName);
            // Not awaited, so a failed open retries in the background after 1 second.
            TryReconnectAsync();
        }

        return Task.CompletedTask;
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (_serialPort == null || !_serialPort.IsOpen) return;
            
            // Takes whatever bytes are buffered at this moment and keeps the text after the last
            // line break for the next event, so a code split across two events is read whole; each
            // line break ends one code.
            string[] lines;
            lock (_pending)
            {
                byte[] buffer = new byte[_serialPort.BytesToRead];
                _serialPort.Read(buffer, 0, buffer.Length);
                lines = _pending.Append(Encoding.ASCII.GetString(buffer)).ToString().Split('\r', '\n');
                // Example: an event with "ABC12" leaves "ABC12" pending and emits nothing; a later
                // "34\r\n" gives "ABC1234\r\n", split into "ABC1234", "" and "", so "ABC1234" is
                // handled and "" stays pending.
                _pending.Clear().Append(lines[^1]);
            }

            foreach (var line in lines[..^1])
            {
                string data = line.Replace("\0", "").Trim();

                // Codes of three characters or fewer, after removing NULs, are dropped.
                if (!string.IsNullOrWhiteSpace(data) && data.Length > 3)
                {
                    _logger.Debug("{Name}: QR okundu — {Code}", DeviceName, data);
                    // ReaderId is not set for QR reads.
                    CardRead?.Invoke(this, new CardReadEventArgs 
                    { 
                        CardNumber = data,
                        ReaderType = "QR",
                        PortName = _serialPort.PortName,
                        DeviceId = DeviceId
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "{Name}: Veri okuma hatası", DeviceName);
        }
    }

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
        // The monitor stops until a connect succeeds, so its ticks start no second reconnect
        // chain, and a DisconnectAsync ends the chain.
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
        // Duration is ms when positive, else the device's RoleTimeMs, else 150.
        int validMs = ms > 0 ? ms : _device.RoleTimeMs ?? 150;
        // 'B' followed by the duration as two little-endian bytes: 300 ms is 0x012C, sent as 0x2C
        // then 0x01. Durations above 65535 keep only their low 16 bits.
        byte[] cmd = new byte[] { (byte)'B', (byte)(validMs & 0xFF), (byte)((validMs >> 8) & 0xFF) };
        _serialPort.Write(cmd, 0, cmd.Length);
        return Task.CompletedTask;
    }

    public Task PlaySoundAsync(byte count = 1)
    {
        if (_serialPort == null || !_serialPort.IsOpen) return Task.CompletedTask;
        // 'q' followed by the count byte.
        byte[] cmd = new byte[] { (byte)'q', count };
        _serialPort.Write(cmd, 0, cmd.Length);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        // Under the lock a running reconnect either has connected already or stops.
        lock (_connectLock)
        {
            _isStopping = true;
            _monitorTimer?.Dispose();
            ClosePort();
        }
        _isConnected = false;
        ConnectionStateChanged?.Invoke("Bağlantı kesildi");
        return Task.CompletedTask;
    }

    private void ClosePort()
    {
        if (_serialPort != null)
        {
            _serialPort.DataReceived -= OnDataReceived;
            try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
            _serialPort.Dispose();
            _serialPort = null;
            // Clears leftover text so that a partial code from the closed connection is not joined
            // to data from the next one.
            lock (_pending) _pending.Clear();
        }
    }

    public async ValueTask DisposeAsync() 
    { 
        await DisconnectAsync();
        GC.SuppressFinalize(this);
    }
}
