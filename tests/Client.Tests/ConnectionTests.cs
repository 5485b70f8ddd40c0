/*
 * Runs the client's NetworkManager against a local UDP server. The server is either the GameServer
 * project as a separate process, driven through its standard input and output, or an in-process
 * ENet server that scripts the handshake reply. Each test writes a config.json pointing at a free
 * port, and everything NetworkManager reports through OnMessageReceived is queued and read with
 * Next; server console lines are read the same way with ServerPrints. StartClient resets
 * NetworkManager's private static flags before Initialize and Connect, and Dispose shuts it down,
 * unsubscribes and kills the server.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ENet;

namespace Client.Tests;

/// <summary>
/// The client's transport (NetworkManager) against a server on a free local port: the game-server
/// stand-in (stubs/GameServer, as its own process) for the connection job, and a scripted ENet server here for
/// the handshake and frame rules. NetworkManager is one connection per process, so each test
/// starts it as a new process would and shuts it down at the end.
/// </summary>
public sealed class ConnectionTests : IDisposable
{
    /// <summary>
    /// Found once, by walking up from the output folder until the GameServer project appears.
    /// </summary>
    internal static readonly string Repo = FindRepo();
    private static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
    /// <summary>
    /// This bounds every wait for messages, server lines and events.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly int port = FreeUdpPort();
    /// <summary>
    /// NetworkManager's callback fills it and Next drains it, so messages are read in arrival
    /// order.
    /// </summary>
    private readonly BlockingCollection<string> heard = new();
    /// <summary>
    /// Kept in a field so that Dispose removes the same delegate that was added.
    /// </summary>
    private readonly Action<string> listen;
    private Process? server;
    private readonly BlockingCollection<string> serverOut = new();

    public ConnectionTests()
    {
        // The client reads its host and port from this file, so LoadConfig must run after the file
        // is written and before StartClient connects.
        File.WriteAllText(ConfigFile, $$"""{"ServerIP":"localhost","ServerPort":{{port}}}""");
        ConfigManager.LoadConfig();
        listen = heard.Add;
        NetworkManager.OnMessageReceived += listen;
    }

    public void Dispose()
    {
        NetworkManager.Shutdown();
        NetworkManager.Deinitialize();
        NetworkManager.OnMessageReceived -= listen;
        // Kill the server only if it was started and is still running.
        if (server is { HasExited: false }) server.Kill();
        File.Delete(ConfigFile);
    }

    [Fact]
    public void VerifiedHandshakeThenMessagesBothWaysAndLogoutReconnectsSilently()
    {
        string rules = Path.Combine(Path.GetTempPath(), $"rules-{port}.txt");
        // The rules line makes the server answer the login packet with O.mk|2, which shows traffic
        // in both directions.
        File.WriteAllText(rules, "fx.dpx => O.mk|2\n");
        StartGameServer("--rules", rules);
        StartClient();

        Assert.Equal(c.fx.eue(), Next());
        Assert.True(NetworkManager.IsConnected);

        NetworkManager.SendPacket("fx.dpx|ann@example.com|secret");
        // The server prints each received packet after "< ", so this confirms the text arrived
        // intact.
        ServerPrints("< fx.dpx|ann@example.com|secret");
        Assert.Equal("O.mk|2", Next());
        // A line written to the server's standard input is sent to the client as it is.
        server!.StandardInput.WriteLine("fx.dqo|Bob|hello there");
        Assert.Equal("fx.dqo|Bob|hello there", Next());

        // After Disconnect the client reconnects by itself as client 2, which the server prints,
        // and reports nothing to the listener.
        NetworkManager.Disconnect();
        ServerPrints("* client 1 disconnected (data 0)");
        ServerPrints("* client 2: handshake reply sent (protocol 3)");
        Assert.True(SpinWait.SpinUntil(() => NetworkManager.IsConnected, Wait));
        Assert.False(heard.TryTake(out var notice, 500), $"reconnect after logout was announced: {notice}");
    }

    [Fact]
    public void ServerDropEndsTheSessionWithItsCodeAndSendingThenGivesTheOfflineNotice()
    {
        StartGameServer();
        StartClient();
        Assert.Equal(c.fx.eue(), Next());

        // The server drops the client with code 7, and the client reports it with the code
        // appended.
        server!.StandardInput.WriteLine("/drop 7");
        Assert.Equal(c.fx.euj() + "7", Next());
        ServerPrints("* client 1 dropped with code 7");
        Assert.False(NetworkManager.IsConnected);
        // Sending after the drop does not reach the server; it gives a different notice instead.
        NetworkManager.SendPacket("fx.dpx|ann");
        Assert.Equal(c.fx.euf(), Next());
        // A lost connection is not retried (the retry gap is five seconds).
        Assert.False(serverOut.TryTake(out var line, 6500), line);
    }

    /// <summary>
    /// Three ways to spoil the reply: the first field replaced, the signature field dropped, or a
    /// signature made by a key other than the server's.
    /// </summary>
    public static TheoryData<string> RefusedReplies => new() { "tag", "parts", "key" };

    [Theory]
    [MemberData(nameof(RefusedReplies))]
    public void AReplyThatFailsTheHandshakeIsRefusedWithoutNotice(string fault)
    {
        // For "key" the newly created P-256 key is used, so the signature is well formed but not
        // made by the server's key.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (fault != "key") ecdsa.ImportFromPem(File.ReadAllText(Path.Combine(Repo, "stubs/keys/game-server-signing.pem")));
        using var raw = new ScriptedServer(port, (hello, send) =>
        {
            var (reply, _) = ScriptedServer.Reply(hello, ecdsa);
            string[] p = reply.Split('|');
            send(fault == "tag" ? $"fx.eud|{p[1]}|{p[2]}" : fault == "parts" ? $"{p[0]}|{p[1]}" : reply);
            // Returning null leaves Cipher unset, so any later packet would be answered the same
            // way.
            return null;
        });
        StartClient();

        // The client refuses the reply by disconnecting, which the server sees as Disconnect or
        // Timeout.
        Assert.True(raw.Disconnected.Wait(Wait));
        Assert.False(heard.TryTake(out var notice, 500), notice);
        Assert.False(NetworkManager.IsConnected);
    }

    [Fact]
    public void AFrameThatFailsItsCheckEndsTheSession()
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(Path.Combine(Repo, "stubs/keys/game-server-signing.pem")));
        using var raw = new ScriptedServer(port, (hello, send) =>
        {
            var (reply, cipher) = ScriptedServer.Reply(hello, ecdsa);
            send(reply);
            return cipher;
        });
        StartClient();
        Assert.Equal(c.fx.eue(), Next());

        // The frame is encrypted with the session cipher the server kept, and its last bit is
        // flipped so that it fails the client's check.
        byte[] frame = raw.Cipher!.Encrypt("O.mk|2");
        frame[^1] ^= 1;
        raw.SendFrame(frame);

        // The client reports the failed check and then disconnects.
        Assert.Equal(c.fx.eul(), Next());
        Assert.True(raw.Disconnected.Wait(Wait));
        Assert.False(NetworkManager.IsConnected);
    }

    [Theory]
    [InlineData(2u, true)]
    [InlineData(5u, false)]
    public void ADropDuringTheHandshakeIsReportedOnlyForCodesTwoAndThree(uint code, bool reported)
    {
        // The server drops the client as soon as it connects, before any hello is answered.
        using var raw = new ScriptedServer(port, (_, _) => null, dropWith: code);
        StartClient();

        Assert.True(raw.Connects.Wait(Wait));
        // Code 2 must give the drop notice with the code; code 5 must give nothing within a
        // second.
        if (reported)
            Assert.Equal(c.fx.euj() + code, Next());
        else
            Assert.False(heard.TryTake(out var notice, 1000), notice);
    }

    private string Next()
    {
        // The test fails if nothing arrives within Wait.
        Assert.True(heard.TryTake(out var message, Wait), "no message reached the listener");
        return message!;
    }

    private void ServerPrints(string expected)
    {
        var deadline = DateTime.UtcNow + Wait;
        // Reads server lines and skips the others until the expected one appears. The remaining
        // time is clamped at zero because TryTake rejects a negative timeout other than infinite.
        while (serverOut.TryTake(out var line, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            if (line == expected) return;
        Assert.Fail($"the server never printed: {expected}");
    }

    // What a fresh process starts with: Shutdown and a lost connection leave these set for good.
    private static void StartClient()
    {
        // A page an earlier test built may have started the connection already.
        NetworkManager.Shutdown();
        NetworkManager.Deinitialize();
        // Each name must match a private static field: GetField gives null for a missing name, and
        // SetValue then fails.
        foreach (var name in new[] { "shuttingDown", "connectionLost", "suppressConnectedNotice" })
            typeof(NetworkManager).GetField(name, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
        // Initialize runs before Connect, in the same order a new process uses.
        NetworkManager.Initialize();
        NetworkManager.Connect();
    }

    private void StartGameServer(params string[] args)
    {
        string dll = Path.Combine(Repo, "stubs/GameServer/bin/Debug/net10.0/GameServer.dll");
        // The server is built only when its output is missing, with a wait of up to five minutes.
        if (!File.Exists(dll))
            Process.Start("dotnet", ["build", Path.Combine(Repo, "stubs/GameServer/GameServer.csproj")])!.WaitForExit(300_000);
        var start = new ProcessStartInfo("dotnet", [dll, port.ToString(), .. args])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        server = Process.Start(start)!;
        // Output lines are queued as they arrive, and the null Data that marks the end of the
        // stream is skipped.
        server.OutputDataReceived += (_, e) => { if (e.Data != null) serverOut.Add(e.Data); };
        server.BeginOutputReadLine();
        // The first line names the port, plus ", 1 rules" when any arguments are passed; waiting
        // for it ensures the server listens before the client connects.
        ServerPrints($"* listening on UDP port {port}{(args.Length > 0 ? ", 1 rules" : "")}");
    }

    internal static int FreeUdpPort()
    {
        // Port 0 lets the system choose a free port, and the socket is closed when the method
        // returns.
        using var socket = new UdpClient(0);
        return ((System.Net.IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/GameServer/GameServer.csproj"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>
    /// An ENet server on its own thread that answers the client's hello as <c>onHello</c> says
    /// (sending plain text, and keeping the session cipher it returns), or drops the client
    /// with <c>dropWith</c> as soon as it connects.
    /// </summary>
    private sealed class ScriptedServer : IDisposable
    {
        private readonly Host host = new();
        private readonly Thread thread;
        private readonly ConcurrentQueue<byte[]> outgoing = new();
        private volatile bool stop;

        public ManualResetEventSlim Connects { get; } = new();
        public ManualResetEventSlim Disconnected { get; } = new();
        public PacketCipher? Cipher { get; private set; }

        public ScriptedServer(int port, Func<string, Action<string>, PacketCipher?> onHello, uint? dropWith = null)
        {
            Library.Initialize();
            // Listens on the test's port with room for 4 peers and 8 channels.
            host.Create(new Address { Port = (ushort)port }, 4, 8);
            thread = new Thread(() =>
            {
                // Only the most recent peer to connect is kept, and queued frames are sent to it.
                Peer peer = default;
                while (!stop)
                {
                    while (outgoing.TryDequeue(out var data)) Send(peer, data);
                    // Waits up to 10 ms for an event; when there is none or an error occurs it
                    // loops, so stop is checked at least that often.
                    if (host.Service(10, out Event e) <= 0) continue;
                    if (e.Type == EventType.Connect)
                    {
                        peer = e.Peer;
                        Connects.Set();
                        // With dropWith set, the peer is disconnected at once with that code.
                        if (dropWith is uint code) peer.DisconnectNow(code);
                    }
                    else if (e.Type is EventType.Disconnect or EventType.Timeout) Disconnected.Set();
                    else if (e.Type == EventType.Receive && Cipher is null)
                    {
                        var data = new byte[e.Packet.Length];
                        e.Packet.CopyTo(data);
                        // The packet is copied out and disposed before onHello runs.
                        e.Packet.Dispose();
                        // A local copy, so the send delegate handed to onHello keeps this peer.
                        var p = peer;
                        Cipher = onHello(Encoding.UTF8.GetString(data), text => Send(p, Encoding.UTF8.GetBytes(text)));
                    }
                }
                // Flush sends whatever the host still holds before Dispose destroys it.
                host.Flush();
            });
            thread.Start();
        }

        /// <summary>The stand-in's handshake reply to a hello, signed with <paramref name="signer"/>.</summary>
        public static (string Reply, PacketCipher Cipher) Reply(string hello, ECDsa signer)
        {
            // The client's public key is the last pipe-separated field of the hello.
            string clientPub = hello[(hello.LastIndexOf('|') + 1)..];
            using var key = PacketCipher.NewEphemeral();
            string serverPub = PacketCipher.PublicKeyB64(key);
            // The transcript of both public keys is signed with SHA-256 and also passed to the
            // session cipher created below.
            string transcript = PacketCipher.Transcript(clientPub, serverPub);
            string signature = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(transcript), HashAlgorithmName.SHA256));
            // The reply has three pipe-separated fields, which the "tag" and "parts" cases alter.
            return ($"{c.fx.euc()}|{serverPub}|{signature}", PacketCipher.Create(key, clientPub, transcript, true));
        }

        public void SendFrame(byte[] frame) => outgoing.Enqueue(frame);

        private static void Send(Peer peer, byte[] data)
        {
            var packet = new Packet();
            packet.Create(data, PacketFlags.Reliable);
            peer.Send(0, ref packet);
        }

        public void Dispose()
        {
            // The loop stops and the thread is joined before the host is disposed, so the host is
            // not used after disposal.
            stop = true;
            thread.Join();
            host.Dispose();
            Cipher?.Dispose();
        }
    }
}
