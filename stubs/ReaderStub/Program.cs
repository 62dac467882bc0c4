// Stand-in for the card readers and for the network reader's configuration service
// (issues [readers], [discovery]). Written from the terminal's drivers (the receiving side).
//
// Usage: ReaderStub --model <model> (--tcp <port> | --serial <device>) [--id <readerId>] [--udp <port>] [--key <key>]
// Card numbers are read from stdin, one per line. Every command received is printed as one line
// (POLL, RELAY, BEEP, OK, HANDSHAKE, CONFIG, DISCOVER, CONNECTED ...); consecutive identical POLL
// lines are printed once.
//
// ---- Wire protocol ----
// Frame:  02 FF <id> <len> <cmd> <param...> <c1> <c2> 03
//         len = param bytes + 4 (frame = len + 4 bytes); c1 c2 = XOR of every byte before them
//         (from 02) as two uppercase ASCII hex characters; param is Latin-1 text, at most 251 bytes.
//         Poll 0B (empty):          02 FF 96 04 0B 36 34 03
//         Relay 11 "+" on / "-" off: 02 FF 96 05 11 2B 35 34 03 (acs_ekran: "-" = buzzer;
//                                   firma1*: "+" = buzzer)
// Card:   18 bytes: 02 FF <id> 0E then 11 ASCII chars "000" + card left-padded with '0' to 8,
//         checksum, 03 (card "123456" → "00000123456"; ParseCard gives back "123456"; cards of
//         up to 6 or of 8 characters come back unchanged, 7 characters gain a leading '0').
// Models: yotektcphexv3, tcphex, yotekv2, acs: the card goes out in reply to the next poll,
//           no reply without a card.
//         yotekv2sorgusuz, acs_ekran: the card frame is sent at once (no polling); acs_ekran's
//           0A frame every 25 s is printed as HANDSHAKE.
//         firma1sorgulu: reply to a poll is the card text + CR LF, nothing without a card; the
//           terminal answers "OK". firma1: card text + CR LF sent at once, polls not answered.
//           Relay "R" 0xC8.
//         qr: code text + CR LF sent at once; relay 'B' <ms lo> <ms hi>; buzzer 'q' <count>.
// Network reader commands (frames, reply id = --id):
//   0A handshake, param = code        → reply: the same frame (0A, code)
//   11 relay "+" on / "-" off          → no reply
//   12 buzzer, param = sound index     → no reply
//   20 config, param = JSON request    → reply: 20 frame, param = JSON answer
//      request {"cmd":"read|dhcp|clear|static","key":"1234"[,"mac":".."]
//               [,"ip":"..","mask":"..","gateway":"..","dns1":"..","dns2":".."]}
//      answer  {"ok":true,"ip":"..","mask":"..","gateway":"..","dns1":"..","dns2":"..",
//               "dhcp":false,"mac":"..","name":"..","id":150} or {"ok":false,"error":"key|cmd|json|ip"}
//      dhcp: dhcp=true; clear: ip/mask/gateway/dns1/dns2 emptied, dhcp=true; static: sets the five,
//      dhcp=false (ip and mask must parse). Wrong key: error, settings unchanged.
// UDP (--udp, 127.0.0.1): datagram "SOLVEREN_DISCOVER" → reply {"ip":"127.0.0.1","port":<tcp>,
//   "name":"..","mac":"..","id":150} (ip = where it is reachable now). A datagram holding a frame
//   is handled as over TCP, the reply goes back to the sender; a config request whose "mac"
//   differs from the device's is ignored (no reply).
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SolveRen.Stubs.ReaderStub;

internal static class Program
{
    private const byte Stx = 0x02, Etx = 0x03;
    private const byte CmdHandshake = 0x0A, CmdPoll = 0x0B, CmdRelay = 0x11, CmdBuzzer = 0x12, CmdConfig = 0x20;
    private const string DiscoverRequest = "SOLVEREN_DISCOVER";

    private static readonly string[] Models =
        ["yotektcphexv3", "tcphex", "yotekv2", "yotekv2sorgusuz", "firma1", "firma1sorgulu", "qr", "acs_ekran", "acs"];

    private static readonly object PrintLock = new();
    private static readonly ConcurrentQueue<string> Pending = new();
    private static readonly List<Stream> Links = [];
    private static readonly JsonObject Net = new();
    private static string _model = "", _key = "1234", _lastLine = "";
    private static byte _id = 0x96;
    private static int _tcpPort;

    private static bool Usb88 => _model.StartsWith("firma1");
    private static bool Qr => _model == "qr";
    private static bool Pushes => _model is "yotekv2sorgusuz" or "acs_ekran" or "qr" or "firma1";

    private static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
            opt[args[i].TrimStart('-').ToLowerInvariant()] = args[i + 1];

        _model = opt.GetValueOrDefault("model", "").ToLowerInvariant();
        if (!Models.Contains(_model) || opt.ContainsKey("tcp") == opt.ContainsKey("serial"))
        {
            Console.Error.WriteLine("Kullanım: --model <" + string.Join('|', Models) +
                "> (--tcp <port> | --serial <aygıt>) [--id <okuyucuId>] [--udp <port>] [--key <anahtar>]");
            return 2;
        }
        if (opt.TryGetValue("id", out var id))
            _id = id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToByte(id[2..], 16) : byte.Parse(id);
        _key = opt.GetValueOrDefault("key", _key);
        _tcpPort = opt.TryGetValue("tcp", out var tcp) ? int.Parse(tcp) : 0;
        var macSeed = _tcpPort != 0 ? _tcpPort : int.Parse(opt.GetValueOrDefault("udp", "0"));

        Net["ip"] = "127.0.0.1";
        Net["mask"] = "255.0.0.0";
        Net["gateway"] = "";
        Net["dns1"] = "";
        Net["dns2"] = "";
        Net["dhcp"] = false;
        Net["mac"] = $"02:53:52:00:{(macSeed >> 8) & 0xFF:X2}:{macSeed & 0xFF:X2}";
        Net["name"] = "SolveRen " + _model;
        Net["id"] = (int)_id;

        if (_tcpPort != 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, _tcpPort);
            listener.Start();
            Print($"LISTENING tcp 127.0.0.1:{_tcpPort} model {_model} id {_id}");
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
        }
        else
        {
            var port = new SerialPort(opt["serial"], 115200, Parity.None, 8, StopBits.One) { Handshake = Handshake.None };
            port.Open();
            Print($"LISTENING serial {opt["serial"]} model {_model} id {_id}");
            new Thread(() => Serve(port.BaseStream, "serial")) { IsBackground = true }.Start();
        }

        if (opt.TryGetValue("udp", out var udp))
        {
            var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(udp)));
            new Thread(() => UdpLoop(client)) { IsBackground = true }.Start();
            Print($"LISTENING udp 127.0.0.1:{udp}");
        }

        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            var card = line.Trim();
            if (card.Length > 0)
                GiveCard(card);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static void AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() =>
            {
                using (client)
                    Serve(client.GetStream(), "tcp " + client.Client.RemoteEndPoint);
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>Reads one link (TCP client or serial line) until it closes, handling what arrives.</summary>
    private static void Serve(Stream stream, string name)
    {
        lock (Links) Links.Add(stream);
        Print("CONNECTED " + name);
        if (Pushes)
            while (Pending.TryDequeue(out var queued))
                SendCard(queued, stream);

        var buf = new List<byte>();
        var chunk = new byte[1024];
        try
        {
            int n;
            while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buf.AddRange(chunk.AsSpan(0, n));
                Parse(buf, bytes => Write(stream, bytes), false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        lock (Links) Links.Remove(stream);
        Print("DISCONNECTED " + name);
    }

    private static void UdpLoop(UdpClient udp)
    {
        while (true)
        {
            IPEndPoint? from = null;
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (SocketException) { continue; }
            var sender = from!;
            if (Encoding.ASCII.GetString(data).Trim() == DiscoverRequest)
            {
                Print("DISCOVER from " + sender);
                var info = new JsonObject
                {
                    ["ip"] = "127.0.0.1", ["port"] = _tcpPort, ["name"] = (string?)Net["name"],
                    ["mac"] = (string?)Net["mac"], ["id"] = (int)_id,
                };
                var reply = Encoding.UTF8.GetBytes(info.ToJsonString());
                udp.Send(reply, reply.Length, sender);
                continue;
            }
            Parse(data.ToList(), bytes => udp.Send(bytes, bytes.Length, sender), true);
        }
    }

    /// <summary>Takes every complete command off the front of the buffer; an incomplete one stays.</summary>
    private static void Parse(List<byte> buf, Action<byte[]> reply, bool udp)
    {
        while (buf.Count > 0)
        {
            var b = buf[0];
            int need;
            if (b == Stx && !Qr)
            {
                if (buf.Count < 4) return;
                need = buf[3] + 4;
                if (buf[3] >= 4)
                {
                    if (buf.Count < need) return;
                    HandleFrame(buf.GetRange(0, need).ToArray(), reply, udp);
                    buf.RemoveRange(0, need);
                    continue;
                }
            }
            else if (Usb88 && b == 'O' || Usb88 && b == 'R' || Qr && b == 'q' || Qr && b == 'B')
            {
                need = b == 'B' ? 3 : 2;
                if (buf.Count < need) return;
                if (b != 'O' || buf[1] == 'K')
                {
                    Print(b switch
                    {
                        (byte)'O' => "OK",
                        (byte)'R' => $"RELAY R 0x{buf[1]:X2}",
                        (byte)'q' => $"BEEP x{buf[1]}",
                        _ => $"RELAY {buf[1] | buf[2] << 8} ms",
                    });
                    buf.RemoveRange(0, need);
                    continue;
                }
            }
            Print("? " + buf[0].ToString("X2"));
            buf.RemoveAt(0);
        }
    }

    private static void HandleFrame(byte[] frame, Action<byte[]> reply, bool udp)
    {
        var sum = Encoding.ASCII.GetString(frame, frame.Length - 3, 2);
        if (frame[^1] != Etx || sum != CheckSum(frame.AsSpan(0, frame.Length - 3)).ToString("X2"))
        {
            Print("BAD FRAME " + BitConverter.ToString(frame));
            return;
        }
        var door = frame[2];
        var param = Encoding.Latin1.GetString(frame, 5, frame.Length - 8);
        switch (frame[4])
        {
            case CmdPoll:
                Print($"POLL (reader {door})");
                if (!Pushes && Pending.TryDequeue(out var card))
                {
                    reply(CardBytes(card)!);
                    Print($"CARD {card} answered");
                }
                break;
            case CmdRelay:
                var beep = Usb88 || _model == "acs_ekran" && param == "-";
                Print($"{(beep ? "BEEP" : "RELAY")} {param} (door {door})");
                break;
            case CmdHandshake:
                Print(("HANDSHAKE " + param).TrimEnd());
                if (param.Length > 0)
                    reply(Frame(CmdHandshake, param));
                break;
            case CmdBuzzer:
                Print("BEEP sound " + param);
                break;
            case CmdConfig:
                var answer = Config(param, udp);
                if (answer is not null)
                    reply(Frame(CmdConfig, answer));
                break;
            default:
                Print($"CMD 0x{frame[4]:X2} {param} (reader {door})");
                break;
        }
    }

    /// <summary>Applies a config request to the in-memory settings; null when a UDP request is for another MAC.</summary>
    private static string? Config(string text, bool udp)
    {
        JsonNode? req;
        try { req = JsonNode.Parse(text); }
        catch (Exception) { req = null; }
        if (req is not JsonObject) return Error("json");

        var mac = req["mac"]?.ToString();
        if (udp && mac is not null && !mac.Equals((string?)Net["mac"], StringComparison.OrdinalIgnoreCase))
        {
            Print($"CONFIG ignored (mac {mac})");
            return null;
        }
        var cmd = req["cmd"]?.ToString();
        var keyOk = req["key"]?.ToString() == _key;
        string Field(string name) => req[name]?.ToString().Trim() ?? "";
        Print($"CONFIG {cmd}{(cmd == "static" ? " " + Field("ip") : "")} key {(keyOk ? "ok" : "wrong")}{(udp ? " (udp)" : "")}");
        if (!keyOk) return Error("key");

        string[] addr = ["ip", "mask", "gateway", "dns1", "dns2"];
        lock (Net)
        {
            switch (cmd)
            {
                case "read":
                    break;
                case "dhcp":
                    Net["dhcp"] = true;
                    break;
                case "clear":
                    foreach (var a in addr) Net[a] = "";
                    Net["dhcp"] = true;
                    break;
                case "static":
                    if (addr.Any(a => (Field(a).Length > 0 || a is "ip" or "mask") && !IPAddress.TryParse(Field(a), out _)))
                        return Error("ip");
                    foreach (var a in addr) Net[a] = Field(a);
                    Net["dhcp"] = false;
                    break;
                default:
                    return Error("cmd");
            }
            var ok = new JsonObject { ["ok"] = true };
            foreach (var (k, v) in Net) ok[k] = v?.DeepClone();
            Print("SETTINGS " + Net.ToJsonString());
            return ok.ToJsonString();
        }
    }

    private static string Error(string why) => new JsonObject { ["ok"] = false, ["error"] = why }.ToJsonString();

    /// <summary>Sends a card line from stdin: at once for the models that push, else on the next poll.</summary>
    private static void GiveCard(string card)
    {
        if (CardBytes(card) is null)
        {
            Print($"REJECTED {card} (en fazla 8 ASCII karakter)");
            return;
        }
        Stream[] links;
        lock (Links) links = [.. Links];
        if (!Pushes || links.Length == 0)
        {
            Pending.Enqueue(card);
            Print($"CARD {card} queued");
            return;
        }
        foreach (var link in links)
            SendCard(card, link);
    }

    private static void SendCard(string card, Stream link)
    {
        Write(link, CardBytes(card)!);
        Print($"CARD {card} sent");
    }

    /// <summary>The card in the model's wire form; null when it does not fit the 18-byte card frame.</summary>
    private static byte[]? CardBytes(string card)
    {
        if (Usb88 || Qr)
            return Encoding.ASCII.GetBytes(card + "\r\n");
        if (card.Length > 8 || card.Any(c => c is < ' ' or > '~'))
            return null;
        var field = "000" + card.PadLeft(8, '0');
        return Frame((byte)field[0], field[1..]);
    }

    private static byte[] Frame(byte command, string parameter)
    {
        var p = Encoding.Latin1.GetBytes(parameter);
        var frame = new List<byte>(p.Length + 8) { Stx, 0xFF, _id, (byte)(p.Length + 4), command };
        frame.AddRange(p);
        frame.AddRange(Encoding.ASCII.GetBytes(CheckSum(frame.ToArray()).ToString("X2")));
        frame.Add(Etx);
        return [.. frame];
    }

    private static byte CheckSum(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (var b in bytes) sum ^= b;
        return sum;
    }

    private static void Write(Stream stream, byte[] bytes)
    {
        try
        {
            lock (stream)
            {
                stream.Write(bytes);
                stream.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    private static void Print(string line)
    {
        lock (PrintLock)
        {
            if (line == _lastLine && line.StartsWith("POLL")) return;
            _lastLine = line;
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
