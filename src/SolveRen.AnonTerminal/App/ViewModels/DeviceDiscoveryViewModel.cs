// ---- Network reader protocol (the same as stubs/ReaderStub) ----
// Frame:  02 FF <id> <len> <cmd> <param...> <c1> <c2> 03; len = param bytes + 4; c1 c2 = XOR of every
//         byte before them (from 02) as two uppercase ASCII hex characters (as AcsPollingReaderService);
//         param is Latin-1 text, at most 251 bytes.
// TCP to Host:Port:  0A handshake, param = code → the device echoes the frame;
//                    11 relay "+" on / "-" off; 12 buzzer, param = sound index; no replies.
//                    20 config, param = JSON request → 20 frame, param = JSON answer:
//   request {"cmd":"read|dhcp|clear|static","key":"..."[,"mac":".."][,"ip","mask","gateway","dns1","dns2"]}
//   answer  {"ok":true,"ip","mask","gateway","dns1","dns2","dhcp","mac","name","id"} | {"ok":false,"error":"key|cmd|json|ip"}
// UDP to DiscoveryPort: "SOLVEREN_DISCOVER" → {"ip":"..","port":<tcp>,"name":"..","mac":"..","id":..};
//   a frame in a datagram is handled as over TCP (reply to the sender); a config request naming another
//   device's "mac" gets no reply. Sent to Host itself when it is loopback, else to the /24 broadcast.
using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SolveRen.AnonTerminal.Core.Services.Discovery;
using SolveRen.AnonTerminal.Core.Services.Reader;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Ağ okuyucusu bulma, test ve yapılandırma penceresi.</summary>
public partial class DeviceDiscoveryViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// ASCII datagram payload sent to the discovery port; each reader answers with a JSON
    /// description of itself.
    /// </summary>
    private const string DiscoverRequest = "SOLVEREN_DISCOVER";
    /// <summary>
    /// Command byte values, placed at frame offset 4 right after the 02 FF id len header.
    /// </summary>
    private const byte CmdHandshake = 0x0A, CmdRelay = 0x11, CmdBuzzer = 0x12, CmdConfig = 0x20;
    /// <summary>
    /// Beyond this count, the oldest log lines are removed from the front of LogLines.
    /// </summary>
    private const int MaxLogLines = 500;
    /// <summary>
    /// ReplyTimeout limits the TCP connect and each config answer; ListenTime limits one discovery
    /// round.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3), ListenTime = TimeSpan.FromSeconds(10);
    private static readonly ILogger Logger = Log.ForContext<DeviceDiscoveryViewModel>();

    /// <summary>
    /// Ticks every 100 ms so HandshakeRemaining counts down visibly; a handshake is sent only when
    /// the accumulated time reaches HandshakePeriodMs.
    /// </summary>
    private readonly DispatcherTimer _handshakeTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Its interval is set each time a relay cycle starts.
    /// </summary>
    private readonly DispatcherTimer _relayTimer = new();
    /// <summary>
    /// Holds the open connection, or null when disconnected; cancelling _tcpCts ends the receive
    /// loop, and _discoverCts is set only while a discovery round runs.
    /// </summary>
    private TcpClient? _tcp;
    private CancellationTokenSource? _tcpCts, _discoverCts;
    /// <summary>
    /// Replaced for each TCP config request and completed by OnFrame when a 0x20 frame arrives.
    /// </summary>
    private TaskCompletionSource<string>? _configReply;
    /// <summary>
    /// Milliseconds accumulated since the last handshake send, advanced by the tick interval on
    /// every tick.
    /// </summary>
    private int _handshakeElapsedMs;

    [ObservableProperty] private string _host;
    [ObservableProperty] private int _port;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(DiscoverCommand), nameof(StopDiscoveryCommand))]
    private bool _isListening;

    /// <summary>
    /// Changing IsConnected refreshes the enabled state of every device command listed below.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle), nameof(ConnectButtonText), nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(ToggleHandshakeCommand), nameof(StartRelayCycleCommand), nameof(PlaySoundCommand),
        nameof(RelayOnCommand), nameof(RelayOffCommand), nameof(ReadConfigCommand), nameof(SetDhcpCommand),
        nameof(ClearConfigCommand), nameof(ApplyStaticIpCommand))]
    private bool _isConnected;

    [ObservableProperty] private DiscoveredDeviceRow? _selectedDevice;
    [ObservableProperty] private string _handshakeCode = "1";
    [ObservableProperty] private int _handshakePeriodMs = 1000;
    [ObservableProperty] private int _handshakeCounter;
    [ObservableProperty] private int _handshakeRemaining;
    [ObservableProperty] private string _handshakeButtonText = "HandShake Başlat";
    [ObservableProperty] private int _relayOnMs = 500;
    [ObservableProperty] private int _relayRepeatSec = 3;
    [ObservableProperty] private int _relayCounter;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StopRelayCycleCommand))] private bool _isRelayCycleRunning;
    [ObservableProperty] private int _soundIndex = 1;

    [ObservableProperty] private string _cfgDeviceIp = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(ReadConfigCommand), nameof(SetDhcpCommand), nameof(ClearConfigCommand), nameof(ApplyStaticIpCommand))]
    private string _cfgMac = "";
    [ObservableProperty] private string _cfgDeviceName = "";
    [ObservableProperty] private string _cfgDeviceId = "";
    [ObservableProperty] private string _cfgKey = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(ReadConfigCommand), nameof(SetDhcpCommand), nameof(ClearConfigCommand), nameof(ApplyStaticIpCommand))]
    private bool _useUdpConfig;
    [ObservableProperty] private string _configStatus = "";
    [ObservableProperty] private IBrush _configStatusBrush = Brushes.Green;
    [ObservableProperty] private string _configWarning = "";
    [ObservableProperty] private string _staticIp = "";
    [ObservableProperty] private string _staticMask = "255.255.255.0";
    [ObservableProperty] private string _staticGateway = "";
    [ObservableProperty] private string _staticDns1 = "";
    [ObservableProperty] private string _staticDns2 = "";
    [ObservableProperty] private string _deviceInfoText = "";

    public DeviceDiscoveryViewModel(string ip, int port)
    {
        _host = ip;
        _port = port;
        // Ticks are raised on the UI thread. Each handler returns at its first await, so a slow
        // pulse can still be running when the next tick starts another.
        _handshakeTimer.Tick += async (_, _) => await HandshakeTickAsync();
        _relayTimer.Tick += async (_, _) => await RelayPulseAsync();
    }

    /// <summary>Keşif ve UDP yapılandırma isteklerinin gittiği UDP portu (stand-in: --udp 5702).</summary>
    public int DiscoveryPort { get; set; } = 5702;

    public Window? OwnerWindow { get; set; }
    public ObservableCollection<string> LogLines { get; } = new();
    public ObservableCollection<DiscoveredDeviceRow> Devices { get; } = new();
    public bool IsIdle => !IsConnected && !IsListening;
    public string ConnectButtonText => IsConnected ? "Bağlantıyı Kes" : "Bağlan";
    /// <summary>
    /// Configuration works over the open TCP link, or over UDP once a MAC is entered and UDP mode
    /// is on (&amp;&amp; binds before ||).
    /// </summary>
    public bool CanConfigure => IsConnected || UseUdpConfig && !string.IsNullOrWhiteSpace(CfgMac);

    /// <summary>Ağ geçidini loglar ve ilk UDP keşfini başlatır.</summary>
    public void OnWindowOpened()
    {
        // The gateway is only logged here; DiscoveryTarget falls back to it when Host is not an
        // IPv4 address.
        AddLog($"Ağ ağ geçidi: {GuessGateway()?.ToString() ?? "bulunamadı"}  (subnet bu — tarama listeyi bu alt ağdan üretir)");
        // Host boşken açılışta yayın yapılmaz; arama kullanıcı "Cihaz Ara" dediğinde başlar.
        if (!string.IsNullOrWhiteSpace(Host)) DiscoverCommand.Execute(null);
    }

    /// <summary>
    /// Returns null when no row is selected.
    /// </summary>
    public DeviceDiscoveryResult? PickSelectedDevice() =>
        SelectedDevice?.Device is { } d ? new DeviceDiscoveryResult(d.Ip, d.Port, d.Name) : null;

    partial void OnSelectedDeviceChanged(DiscoveredDeviceRow? value)
    {
        // The selection fills the config fields. Host and Port follow it only while disconnected,
        // so an open link's target text stays as connected.
        if (value is null) return;
        (CfgDeviceIp, CfgMac, CfgDeviceName, CfgDeviceId) = (value.Device.Ip, value.Device.Mac, value.Device.Name, value.Device.Id);
        if (!IsConnected) (Host, Port) = (value.Device.Ip, value.Device.Port);
    }

    // ---- UDP keşif ----
    private bool CanDiscover => !IsListening;

    [RelayCommand(CanExecute = nameof(CanDiscover))]
    private async Task DiscoverAsync()
    {
        // Stored so StopDiscovery can cancel early. It also cancels itself after ListenTime, which
        // is the normal way the receive loop ends.
        using var cts = _discoverCts = new CancellationTokenSource(ListenTime);
        // Port 0 takes any free local port, and replies come back to this socket.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        // Setting this disables Discover and enables Stop through the generated CanExecute
        // notifications.
        IsListening = true;
        try
        {
            var target = new IPEndPoint(DiscoveryTarget(), DiscoveryPort);
            await udp.SendAsync(Encoding.ASCII.GetBytes(DiscoverRequest), target, cts.Token);
            AddLog($"Keşif isteği gönderildi: {target}");
            // The loop leaves only by cancellation (timeout or Stop), which is swallowed, or by
            // another exception, which is logged.
            while (true)
            {
                // A connection-reset socket error on receive is ignored, so one unreachable reply
                // path does not end listening.
                try { AddDevice((await udp.ReceiveAsync(cts.Token)).Buffer); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AddLog("Keşif hatası: " + ex.Message); }
        finally
        {
            // Cleared so a later StopDiscovery does not touch the disposed source.
            _discoverCts = null;
            IsListening = false;
            AddLog($"UDP dinleme bitti — {Devices.Count} cihaz");
        }
    }

    [RelayCommand(CanExecute = nameof(IsListening))]
    private void StopDiscovery() => _discoverCts?.Cancel();

    private void AddDevice(byte[] reply)
    {
        try
        {
            // Each reply must be JSON; anything unparsable is logged and skipped. Missing fields
            // become "" or 0, and id is kept as text whatever its JSON type.
            var j = JsonNode.Parse(reply)!;
            var d = new RfidDeviceInfo
            {
                Ip = (string?)j["ip"] ?? "", Port = (int?)j["port"] ?? 0, Name = (string?)j["name"] ?? "",
                Mac = (string?)j["mac"] ?? "", Id = j["id"]?.ToString() ?? "",
            };
            var key = d.Mac.Length > 0 ? d.Mac : $"{d.Ip}:{d.Port}";
            if (Devices.Any(r => r.Key == key)) return;
            Devices.Add(new DiscoveredDeviceRow { Device = d, Key = key, DisplayText = $"{d.Name}  {d.Ip}:{d.Port}  {d.Mac}" });
            AddLog($"Cihaz bulundu: {d.Name} {d.Ip}:{d.Port} MAC {d.Mac} ID {d.Id}");
        }
        catch (Exception ex) { AddLog("Anlaşılmayan keşif cevabı: " + ex.Message); }
    }

    /// <summary>Loopback Host'a doğrudan, gerçek ağda Host'un (yoksa ağ geçidinin) /24 yayın adresine.</summary>
    private IPAddress DiscoveryTarget()
    {
        // Host is used when it parses as IPv4; otherwise the first gateway found is used.
        var ip = IPAddress.TryParse(Host.Trim(), out var h) && h.AddressFamily == AddressFamily.InterNetwork ? h : GuessGateway();
        // With neither a Host nor a gateway, the limited broadcast address is used.
        if (ip is null) return IPAddress.Broadcast;
        // Loopback addresses are returned unchanged and are not turned into a broadcast.
        if (IPAddress.IsLoopback(ip)) return ip;
        var b = ip.GetAddressBytes();
        b[3] = 255;
        return new IPAddress(b);
    }

    /// <summary>
    /// Picks the first IPv4 gateway of any interface that is up, skipping 0.0.0.0. It returns null
    /// when there is none, and interface order decides which gateway wins.
    /// </summary>
    private static IPAddress? GuessGateway() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .SelectMany(n => n.GetIPProperties().GatewayAddresses)
        .Select(g => g.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

    // ---- TCP bağlantı ----
    [RelayCommand]
    private async Task ConnectAsync()
    {
        // The same command toggles: while connected it disconnects and returns.
        if (IsConnected)
        {
            Disconnect("Bağlantı kesildi");
            return;
        }
        var client = new TcpClient { NoDelay = true };
        try
        {
            // The connect is bounded by ReplyTimeout. On failure the client is disposed and no
            // connection state changes.
            using var cts = new CancellationTokenSource(ReplyTimeout);
            await client.ConnectAsync(Host.Trim(), Port, cts.Token);
        }
        catch (Exception ex)
        {
            client.Dispose();
            AddLog($"Bağlanılamadı {Host}:{Port} — {ex.Message}");
            return;
        }
        _tcp = client;
        _tcpCts = new CancellationTokenSource();
        IsConnected = true;
        AddLog($"Bağlandı: {Host}:{Port}");
        // The receive loop is not awaited; it reads the stream until _tcpCts is cancelled or the
        // device closes.
        _ = ReceiveLoopAsync(client.GetStream(), _tcpCts.Token);
    }

    private async Task ReceiveLoopAsync(NetworkStream stream, CancellationToken token)
    {
        // Bytes accumulate across reads because one TCP read may carry part of a frame or several
        // frames.
        var buf = new List<byte>();
        var chunk = new byte[1024];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(chunk, token)) > 0)
            {
                buf.AddRange(chunk.AsSpan(0, n));
                // buf[3] is the length byte, and a whole frame is len + 4 bytes. For example, a
                // handshake with param "1" has len = 1 + 4 = 5, so the frame is 9 bytes.
                while (buf.Count >= 4 && buf.Count >= buf[3] + 4)
                {
                    var frame = buf.GetRange(0, buf[3] + 4).ToArray();
                    buf.RemoveRange(0, frame.Length);
                    OnFrame(frame);
                }
                // After all complete frames are taken, leftover bytes that do not begin with the
                // frame-start byte are discarded so parsing can resync.
                if (buf.Count > 0 && buf[0] != AcsPollingReaderService.FrameStart) buf.Clear();
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { return; }
        catch (Exception ex) { AddLog("Okuma hatası: " + ex.Message); }
        // A device close (ReadAsync returning 0) or a read error triggers Disconnect, posted to
        // the UI thread.
        if (!token.IsCancellationRequested)
            Dispatcher.UIThread.Post(() => Disconnect("Cihaz bağlantıyı kapattı"));
    }

    private void OnFrame(byte[] frame)
    {
        // The param lies between offset 5 and the trailing c1 c2 03, so its length is frame.Length
        // - 8; a 9-byte frame yields one character.
        var param = frame.Length >= 8 ? Encoding.Latin1.GetString(frame, 5, frame.Length - 8) : "";
        AddLog($"← {BitConverter.ToString(frame)}");
        if (frame.Length < 8) return;
        // Only handshake echoes and config answers are interpreted; every other frame is only
        // logged as hex.
        if (frame[4] == CmdHandshake) AddLog("HandShake cevabı: " + param);
        else if (frame[4] == CmdConfig) _configReply?.TrySetResult(param);
    }

    private void Disconnect(string reason)
    {
        // Timers stop before the socket is disposed, so no later tick writes to it.
        StopHandshake();
        StopRelayCycleTimer();
        _tcpCts?.Cancel();
        _tcp?.Dispose();
        (_tcp, _tcpCts) = (null, null);
        // Can be called repeatedly: fields are cleared every time, but the reason is logged only
        // on the change from connected to disconnected.
        if (!IsConnected) return;
        IsConnected = false;
        AddLog(reason);
    }

    private async Task<bool> SendAsync(byte command, string parameter)
    {
        // Returns false silently when not connected; callers use the result to decide whether to
        // count a send.
        if (_tcp is null) return false;
        var frame = Frame(command, parameter);
        try
        {
            // A failed write disconnects and returns false.
            await _tcp.GetStream().WriteAsync(frame);
            AddLog($"→ {BitConverter.ToString(frame)}");
            return true;
        }
        catch (Exception ex)
        {
            Disconnect("Gönderilemedi: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The panel id is CfgDeviceId when it parses as a byte (0–255); otherwise
    /// AcsPollingReaderService.PanelId is used.
    /// </summary>
    private byte[] Frame(byte command, string parameter) =>
        AcsPollingReaderService.BuildFrame(byte.TryParse(CfgDeviceId, out var id) ? id : AcsPollingReaderService.PanelId, command, parameter);

    // ---- HandShake, röle, ses ----
    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task ToggleHandshakeAsync()
    {
        // The same command toggles the handshake timer off when it is running.
        if (_handshakeTimer.IsEnabled)
        {
            StopHandshake();
            return;
        }
        HandshakeCounter = 0;
        HandshakeButtonText = "HandShake Durdur";
        // Set to the full period so the immediate tick below sends straight away.
        _handshakeElapsedMs = HandshakePeriodMs;
        _handshakeTimer.Start();
        await HandshakeTickAsync();
    }

    private async Task HandshakeTickAsync()
    {
        // Ignores a tick still queued after StopHandshake.
        if (!_handshakeTimer.IsEnabled) return;
        // With a 1000 ms period and 100 ms ticks, the first tick sends, then every tenth tick
        // sends; HandshakeRemaining shows 1000, 900, …, 100 in between. A period change takes
        // effect on the next tick.
        if (_handshakeElapsedMs >= HandshakePeriodMs)
        {
            _handshakeElapsedMs = 0;
            // Only successful writes are counted; a failed write has already disconnected.
            if (await SendAsync(CmdHandshake, HandshakeCode)) HandshakeCounter++;
        }
        HandshakeRemaining = Math.Max(0, HandshakePeriodMs - _handshakeElapsedMs);
        _handshakeElapsedMs += (int)_handshakeTimer.Interval.TotalMilliseconds;
    }

    private void StopHandshake()
    {
        _handshakeTimer.Stop();
        HandshakeRemaining = 0;
        HandshakeButtonText = "HandShake Başlat";
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private async Task StartRelayCycleAsync()
    {
        RelayCounter = 0;
        // The repeat interval is at least one second, and one pulse is also fired immediately
        // below.
        _relayTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, RelayRepeatSec));
        _relayTimer.Start();
        IsRelayCycleRunning = true;
        AddLog($"Röle döngüsü: {RelayOnMs} ms açık, {RelayRepeatSec} sn'de bir");
        await RelayPulseAsync();
    }

    private async Task RelayPulseAsync()
    {
        // A pulse switches the relay on, waits RelayOnMs (negative counts as 0), then switches it
        // off. The whole pulse is skipped if the on command cannot be sent.
        if (!await SendAsync(CmdRelay, "+")) return;
        RelayCounter++;
        await Task.Delay(Math.Max(0, RelayOnMs));
        await SendAsync(CmdRelay, "-");
    }

    [RelayCommand(CanExecute = nameof(IsRelayCycleRunning))]
    private async Task StopRelayCycleAsync()
    {
        StopRelayCycleTimer();
        // After the timer stops, an off command is sent so a stop leaves the relay switched off.
        await SendAsync(CmdRelay, "-");
    }

    private void StopRelayCycleTimer()
    {
        _relayTimer.Stop();
        IsRelayCycleRunning = false;
    }

    /// <summary>
    /// The sound index is sent as decimal text, so 1 becomes the param "1".
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task PlaySoundAsync() => SendAsync(CmdBuzzer, SoundIndex.ToString());

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task RelayOnAsync() => SendAsync(CmdRelay, "+");

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private Task RelayOffAsync() => SendAsync(CmdRelay, "-");

    // ---- Ağ yapılandırma (0x20, JSON) ----
    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private Task ReadConfigAsync() => ConfigAsync("read");

    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private Task SetDhcpAsync() => ConfigAsync("dhcp");

    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private Task ClearConfigAsync() => ConfigAsync("clear");

    /// <summary>
    /// The static fields are trimmed here; ConfigAsync adds cmd and key to the same object.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private Task ApplyStaticIpAsync() => ConfigAsync("static", new JsonObject
    {
        ["ip"] = StaticIp.Trim(), ["mask"] = StaticMask.Trim(), ["gateway"] = StaticGateway.Trim(),
        ["dns1"] = StaticDns1.Trim(), ["dns2"] = StaticDns2.Trim(),
    });

    private async Task ConfigAsync(string cmd, JsonObject? request = null)
    {
        // Every request carries cmd and key; mac is added only in UDP mode, so it names which
        // device should answer.
        request ??= new JsonObject();
        request["cmd"] = cmd;
        request["key"] = CfgKey;
        // UDP is used only when UDP mode is on and a MAC is entered; otherwise the request goes
        // over the TCP link.
        var udp = UseUdpConfig && !string.IsNullOrWhiteSpace(CfgMac);
        if (udp) request["mac"] = CfgMac.Trim();
        AddLog($"Yapılandırma '{cmd}' gönderiliyor ({(udp ? "UDP, MAC " + CfgMac : "TCP")})");
        string? answer = null;
        try
        {
            answer = udp ? await UdpConfigAsync(request.ToJsonString()) : await TcpConfigAsync(request.ToJsonString());
        }
        catch (Exception ex) when (ex is TimeoutException or SocketException) { AddLog("Yapılandırma: " + ex.Message); }

        JsonObject? reply = null;
        // A null answer parses as JSON null, and non-object JSON also leaves reply null; both
        // count as failures below.
        try { reply = JsonNode.Parse(answer ?? "null") as JsonObject; }
        catch (Exception) { AddLog("Anlaşılmayan yapılandırma cevabı: " + answer); }
        // Anything except ok:true is a failure. For example, {"ok":false,"error":"key"} shows the
        // wrong-key message, and a missing reply shows that the device did not answer.
        if (reply?["ok"]?.GetValue<bool>() != true)
        {
            var error = (string?)reply?["error"];
            SetStatus(false, error switch
            {
                null => "Cihaz cevap vermedi",
                "key" => "Config Key hatalı — ayarlar değişmedi",
                "ip" => "Geçersiz IP/maske adresi",
                _ => "Cihaz isteği reddetti: " + error,
            });
            return;
        }
        // On success, the settings the device returned overwrite both the identity fields and the
        // static-IP fields.
        ShowSettings(reply);
        SetStatus(true, cmd == "read" ? "Ayarlar okundu" : "Ayarlar uygulandı");
        // The "_" branch covers dhcp and clear; a failed request clears the warning in SetStatus
        // instead.
        ConfigWarning = cmd switch
        {
            "read" => "",
            "static" => $"Cihaz yeni adresinden ({StaticIp}) erişilir; okuyucu kaydındaki IP'yi güncelleyin.",
            _ => "Cihaz adresini DHCP'den alacak; yeni adresi bulmak için Cihaz Ara (UDP) kullanın.",
        };
    }

    private async Task<string> TcpConfigAsync(string request)
    {
        // RunContinuationsAsynchronously keeps the awaiting config code from running inline inside
        // the receive loop when OnFrame completes it.
        var reply = _configReply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!await SendAsync(CmdConfig, request)) throw new TimeoutException("bağlantı yok");
        // WaitAsync throws TimeoutException after ReplyTimeout, which ConfigAsync catches and
        // reports.
        return await reply.Task.WaitAsync(ReplyTimeout);
    }

    private async Task<string> UdpConfigAsync(string request)
    {
        // A fresh socket is used per request, and the first datagram it receives within
        // ReplyTimeout is taken as the answer.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var target = new IPEndPoint(DiscoveryTarget(), DiscoveryPort);
        var frame = Frame(CmdConfig, request);
        // Goes to the same target as discovery: Host directly, or the /24 broadcast address.
        await udp.SendAsync(frame, target);
        AddLog($"→ UDP {target} {BitConverter.ToString(frame)}");
        using var cts = new CancellationTokenSource(ReplyTimeout);
        try
        {
            var data = (await udp.ReceiveAsync(cts.Token)).Buffer;
            AddLog($"← UDP {BitConverter.ToString(data)}");
            // Strips the 5-byte header and the 3-byte trailer to leave the JSON param.
            return Encoding.Latin1.GetString(data, 5, data.Length - 8);
        }
        catch (OperationCanceledException) { throw new TimeoutException("UDP cevabı gelmedi (MAC doğru mu?)"); }
    }

    private void ShowSettings(JsonObject s)
    {
        // Missing fields become "". A JSON boolean such as dhcp becomes "true" or "false", which
        // is why the DHCP line compares text.
        string F(string name) => s[name]?.ToString() ?? "";
        (CfgDeviceIp, CfgMac, CfgDeviceName, CfgDeviceId) = (F("ip"), F("mac"), F("name"), F("id"));
        (StaticIp, StaticMask, StaticGateway, StaticDns1, StaticDns2) = (F("ip"), F("mask"), F("gateway"), F("dns1"), F("dns2"));
        DeviceInfoText = $"Ad      : {F("name")}\nID      : {F("id")}\nMAC     : {F("mac")}\nIP      : {F("ip")}\n" +
                         $"Maske   : {F("mask")}\nAğ geçidi: {F("gateway")}\nDNS     : {F("dns1")} {F("dns2")}\n" +
                         $"DHCP    : {(F("dhcp") == "true" ? "açık" : "kapalı")}";
    }

    private void SetStatus(bool ok, string text)
    {
        // A failure also clears any earlier warning so it does not outlive the failed request.
        ConfigStatus = text;
        ConfigStatusBrush = ok ? Brushes.Green : Brushes.Red;
        if (!ok) ConfigWarning = "";
        AddLog(text);
    }

    // ---- Log ----
    [RelayCommand]
    private void ClearLog() => LogLines.Clear();

    private void AddLog(string line)
    {
        // Each line is written to Serilog at once; the UI list is updated through the dispatcher
        // because AddLog is also called from the receive loop.
        Logger.Information("Cihaz keşif: {Satir}", line);
        // The timestamp is taken when logged, not when the UI posts the line.
        var stamped = $"{DateTime.Now:HH:mm:ss.fff}  {line}";
        Dispatcher.UIThread.Post(() =>
        {
            LogLines.Add(stamped);
            while (LogLines.Count > MaxLogLines) LogLines.RemoveAt(0);
        });
    }

    /// <summary>Zamanlayıcıları, UDP dinlemeyi ve TCP bağlantısını kapatır.</summary>
    public void Dispose()
    {
        // Discovery is cancelled first; Disconnect then stops the timers and closes any socket,
        // even one that never connected.
        _discoverCts?.Cancel();
        Disconnect("Pencere kapandı");
    }
}
