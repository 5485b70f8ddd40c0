// Stand-in for the game server (not the real one; it does not play the game). An ENet listener
// that completes the handshake NetworkManager, PacketCipher and PacketTrust expect, using the
// client's own PacketCipher and hidden-string stand-in (linked source), then relays text:
//
//   dotnet run --project stubs/GameServer -- [PORT] [--rules FILE] [--key PEM|new]
//
//   PORT      UDP port, default 40000 (the client's ConfigManager default).
//   --rules   answers client messages without a human: lines `PREFIX => REPLY` ('#' starts a
//             comment line). A client message starting with PREFIX is answered with every REPLY
//             of the longest matching PREFIX, in file order; several lines may share a prefix.
//   --key     the ECDSA P-256 signing key (PKCS#8 PEM); default game-server-signing.pem beside the
//             program (stubs/keys). `new` signs with a fresh key, which the client refuses.
//
// stdout: `< message` for each decrypted client message, `> message` for each one sent,
//         `* ...` for connections, handshakes and drops.
// stdin:  each line is sent as one message to every client that was sent the handshake reply, except
//         `/drop [CODE]` (disconnect every client with CODE, default 0), `/quit`, and `//text`
//         (sends `/text`).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Client;
using ENet;

int port = 40000;
string? rulesPath = null;
string keyPath = Path.Combine(AppContext.BaseDirectory, "game-server-signing.pem");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--rules" && i + 1 < args.Length) rulesPath = args[++i];
    else if (args[i] == "--key" && i + 1 < args.Length) keyPath = args[++i];
    else if (ushort.TryParse(args[i], out ushort p)) port = p;
    else { Console.Error.WriteLine("usage: GameServer [PORT] [--rules FILE] [--key PEM|new]"); return 2; }
}

using ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (keyPath != "new")
    signer.ImportFromPem(File.ReadAllText(keyPath));
var rules = rulesPath is null ? new List<(string Prefix, string Reply)>() : ReadRules(rulesPath);

// The client's hello is its fixed head, the protocol version and its public key
// (NetworkManager's EventType.Connect case).
string helloHead = $"{c.fx.eui()}{PacketCipher.ProtocolVersion}{c.fx.bqn()}";

var commands = new ConcurrentQueue<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
        commands.Enqueue(line);
}) { IsBackground = true }.Start();

Library.Initialize();
var host = new Host();
host.Create(new Address { Port = (ushort)port }, 32, 8);
Console.WriteLine($"* listening on UDP port {port}{(rulesPath is null ? "" : $", {rules.Count} rules")}");

var sessions = new Dictionary<Peer, Session>();
int nextClient = 1;
bool running = true;
while (running)
{
    while (running && commands.TryDequeue(out string? line))
        running = RunCommand(line);
    if (!running || host.Service(15, out Event e) <= 0)
        continue;
    do
        Handle(e);
    while (host.CheckEvents(out e) > 0);
}
host.Flush();
host.Dispose();
Library.Deinitialize();
return 0;

bool RunCommand(string line)
{
    if (line == "/quit")
        return false;
    if (line == "/drop" || line.StartsWith("/drop "))
    {
        uint code = uint.TryParse(line[5..].Trim(), out uint n) ? n : 0;
        foreach (var (peer, s) in sessions)
        {
            peer.Disconnect(code);
            Console.WriteLine($"* client {s.Number} dropped with code {code}");
        }
        sessions.Clear();
        return true;
    }
    if (line.StartsWith('/') && !line.StartsWith("//"))
    {
        Console.WriteLine($"* unknown command {line} (/drop [code], /quit; //text sends /text)");
        return true;
    }
    SendToAll(line.StartsWith("//") ? line[1..] : line);
    return true;
}

void SendToAll(string message)
{
    var ready = sessions.Where(kv => kv.Value.Cipher is not null).ToList();
    if (ready.Count == 0)
    {
        Console.WriteLine($"* no client past the handshake; not sent: {message}");
        return;
    }
    foreach (var (peer, s) in ready)
        Send(peer, s, message);
}

void Send(Peer peer, Session s, string message)
{
    // All reliable frames go on channel 0, the channel of the handshake reply, so ENet keeps
    // them in counter order.
    s.Cipher!.SendLocked(message, frame => SendRaw(peer, frame));
    Console.WriteLine($"> {message}");
}

void SendRaw(Peer peer, byte[] data)
{
    var packet = new Packet();
    packet.Create(data, PacketFlags.Reliable);
    peer.Send(0, ref packet);
}

void Handle(Event e)
{
    switch (e.Type)
    {
        case EventType.Connect:
            sessions[e.Peer] = new Session(nextClient++);
            Console.WriteLine($"* client {sessions[e.Peer].Number} connected");
            break;
        case EventType.Disconnect:
        case EventType.Timeout:
            if (sessions.Remove(e.Peer, out Session? gone))
            {
                gone.Cipher?.Dispose();
                Console.WriteLine($"* client {gone.Number} {(e.Type == EventType.Timeout ? "timed out" : "disconnected")} (data {e.Data})");
            }
            break;
        case EventType.Receive:
            var data = new byte[e.Packet.Length];
            e.Packet.CopyTo(data);
            e.Packet.Dispose();
            if (sessions.TryGetValue(e.Peer, out Session? s))
                Receive(e.Peer, s, e.ChannelID, data);
            break;
    }
}

void Receive(Peer peer, Session s, byte channel, byte[] data)
{
    if (s.Cipher is null)
    {
        Handshake(peer, s, Encoding.UTF8.GetString(data));
        return;
    }
    bool ok = channel == PacketCipher.UnreliableChannel
        ? s.Cipher.TryDecryptUnreliable(data, out string message)
        : s.Cipher.TryDecrypt(data, out message);
    if (!ok)
    {
        // A reliable frame that fails ends the session, as the client does on its side.
        Console.WriteLine($"* client {s.Number}: frame on channel {channel} failed to decrypt{(channel == PacketCipher.UnreliableChannel ? "; dropped" : "; disconnecting")}");
        if (channel != PacketCipher.UnreliableChannel)
        {
            peer.Disconnect(0);
            sessions.Remove(peer);
        }
        return;
    }
    Console.WriteLine($"< {message}");
    foreach (string reply in RepliesTo(message))
        Send(peer, s, reply);
}

void Handshake(Peer peer, Session s, string hello)
{
    if (!hello.StartsWith(helloHead, StringComparison.Ordinal))
    {
        Console.WriteLine($"* client {s.Number}: not a protocol {PacketCipher.ProtocolVersion} hello; disconnecting");
        peer.Disconnect(0);
        sessions.Remove(peer);
        return;
    }
    string clientPub = hello[helloHead.Length..];
    using ECDiffieHellman ephemeral = PacketCipher.NewEphemeral();
    string serverPub = PacketCipher.PublicKeyB64(ephemeral);
    string transcript = PacketCipher.Transcript(clientPub, serverPub);
    PacketCipher cipher;
    try
    {
        cipher = PacketCipher.Create(ephemeral, clientPub, transcript, true);
    }
    catch (Exception ex) when (ex is FormatException or CryptographicException)
    {
        Console.WriteLine($"* client {s.Number}: bad public key in hello; disconnecting");
        peer.Disconnect(0);
        sessions.Remove(peer);
        return;
    }
    // .NET signs in the IEEE P1363 form (r||s) that PacketTrust.VerifyServer checks.
    string signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(transcript), HashAlgorithmName.SHA256));
    SendRaw(peer, Encoding.UTF8.GetBytes($"{c.fx.euc()}|{serverPub}|{signature}"));
    s.Cipher = cipher;
    Console.WriteLine($"* client {s.Number}: handshake reply sent (protocol {PacketCipher.ProtocolVersion})");
}

IEnumerable<string> RepliesTo(string message)
{
    var matching = rules.Where(r => message.StartsWith(r.Prefix, StringComparison.Ordinal)).ToList();
    if (matching.Count == 0)
        return [];
    int longest = matching.Max(r => r.Prefix.Length);
    return matching.Where(r => r.Prefix.Length == longest).Select(r => r.Reply);
}

static List<(string Prefix, string Reply)> ReadRules(string path)
{
    var list = new List<(string, string)>();
    foreach (string raw in File.ReadAllLines(path))
    {
        string line = raw.Trim();
        int arrow = line.IndexOf("=>", StringComparison.Ordinal);
        if (line.Length == 0 || line.StartsWith('#'))
            continue;
        if (arrow < 0)
            throw new FormatException($"{path}: not a `PREFIX => REPLY` line: {raw}");
        list.Add((line[..arrow].Trim(), line[(arrow + 2)..].Trim()));
    }
    return list;
}

sealed class Session(int number)
{
    public int Number { get; } = number;
    public PacketCipher? Cipher { get; set; }
}
