using ENet;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Client;

public static class NetworkManager
{
    /// <summary>
    /// Created once by Initialize with one peer slot and eight channels; every method that
    /// dereferences it either checks for null or runs after Initialize.
    /// </summary>
    private static Host? host;
    private static Peer peer;
    private static bool connected = false;
    /// <summary>
    /// Filled by any thread through SendPacket and drained only on the service thread by
    /// FlushSendQueue, so ENet is never touched from the caller's thread.
    /// </summary>
    private static readonly ConcurrentQueue<(string Message, byte ChannelID, bool Reliable)> sendQueue = new();
    private static Action<string>? messageReceived;
    /// <summary>
    /// Set by Disconnect so that the next successful handshake skips the connected notice once,
    /// then clears itself.
    /// </summary>
    private static bool suppressConnectedNotice = false;
    private static bool connecting = false;
    /// <summary>
    /// Once set, the connect loop never starts another attempt, so after a lost connection nothing
    /// reconnects on its own.
    /// </summary>
    private static bool connectionLost = false;
    private static volatile bool shuttingDown = false;
    private static PacketCipher? cipher;
    private static string clientPublicKey = c.fx.bpn();
    private static DateTime lastConnectAttempt = DateTime.MinValue;
    private static ECDiffieHellman? ephemeralKey;
    /// <summary>
    /// Volatile because Disconnect sets it on the caller's thread while the service thread clears
    /// it and Shutdown spins on it.
    /// </summary>
    private static volatile bool disconnectPending = false;
    private static Task? serviceLoop;

    /// <summary>
    /// Messages of these types log only their type, not their payload.
    /// </summary>
    private static readonly HashSet<string> quietPacketTypes = new()
    {
        c.fx.dqo(),
        c.fx.dqp(),
        c.fx.dqq(),
        c.fx.dqr(),
        c.fx.dqs(),
        c.fx.dqt(),
        c.fx.dqu()
    };

    public static bool IsConnected => connected;
    public static string ServerIP => ConfigManager.Config.ServerIP;
    public static ushort ServerPort => ConfigManager.Config.ServerPort;

    public static event Action<string>? OnMessageReceived
    {
        // Lock-free add: retries the combine until no other thread has swapped the delegate in
        // between, so a concurrent subscribe is never lost.
        add
        {
            Action<string>? evt = messageReceived;
            Action<string>? oldValue;
            do
            {
                oldValue = evt;
                Action<string>? newValue = (Action<string>?)Delegate.Combine(oldValue, value);
                evt = Interlocked.CompareExchange(ref messageReceived, newValue, oldValue);
            } while (evt != oldValue);
        }
        // Same compare-and-swap retry as add, so an unsubscribe racing a subscribe cannot drop
        // either change.
        remove
        {
            Action<string>? evt = messageReceived;
            Action<string>? oldValue;
            do
            {
                oldValue = evt;
                Action<string>? newValue = (Action<string>?)Delegate.Remove(oldValue, value);
                evt = Interlocked.CompareExchange(ref messageReceived, newValue, oldValue);
            } while (evt != oldValue);
        }
    }

    // Drops the session cipher and the ephemeral key of the current handshake.
    private static void ResetSession()
    {
        cipher?.Dispose();
        cipher = null;
        ephemeralKey?.Dispose();
        ephemeralKey = null;
        // Resets the transcript key so a stale public key from the previous handshake is never
        // reused.
        clientPublicKey = c.fx.bpn();
    }

    // Verifies the server's signed handshake reply and derives the session cipher.
    private static void HandleHandshake(byte[] data)
    {
        var parts = Encoding.UTF8.GetString(data).Split('|');
        // With a malformed reply the transcript falls back to a placeholder, and the check below
        // still rejects it on the part count.
        var transcript = parts.Length == 3 ? PacketCipher.Transcript(clientPublicKey, parts[1]) : c.fx.bpn();
        // Rejects a reply that arrives without a pending ephemeral key, has other than three
        // fields, carries the wrong tag, or fails the server signature over the transcript.
        if (ephemeralKey is null || parts.Length != 3 || parts[0] != c.fx.euc() || !PacketTrust.VerifyServer(transcript, parts[2]))
        {
            Console.WriteLine(c.fx.eud());
            try { peer.DisconnectNow(0); } catch (Exception) { }
            ResetSession();
            connected = false;
            connecting = false;
            return;
        }
        // The ephemeral private key is needed only to derive the cipher, so it is disposed right
        // after.
        cipher = PacketCipher.Create(ephemeralKey, parts[1], transcript, false);
        ephemeralKey.Dispose();
        ephemeralKey = null;
        connected = true;
        connecting = false;
        if (suppressConnectedNotice)
        {
            suppressConnectedNotice = false;
            return;
        }
        messageReceived?.Invoke(c.fx.eue());
    }

    // ─── Initialization ─────────────────────────────────────────────────────

    // Called once at startup before any connection attempt.
    public static void Initialize()
    {
        // Must run before a Host is created; Deinitialize undoes it.
        Library.Initialize();
        host = new Host();
        host.Create(null, 1, 8);
    }

    // ─── Connect loop ───────────────────────────────────────────────────────

    public static void Connect()
    {
        // The loop returns only after Shutdown, and calling Connect twice would start two loops
        // sharing one host.
        serviceLoop = Task.Run(ConnectLoop);
    }

    // Queues an outgoing message; when offline the listeners get a notice instead.
    public static void SendPacket(string message, byte channelID = 0, bool reliable = true)
    {
        if (!connected)
        {
            messageReceived?.Invoke(c.fx.euf());
            return;
        }

        // Enqueue only — all ENet interaction (Send) must happen on the
        // service thread to avoid concurrent native access crashes.
        sendQueue.Enqueue((message, channelID, reliable));
    }

    // Stops reconnecting, disconnects from the server and waits up to 500 ms
    // for the service thread to carry out the disconnect and stop.
    public static void Shutdown()
    {
        shuttingDown = true;
        Disconnect();
        // Returns after 500 ms even if the service thread never ran the disconnect, so shutdown
        // cannot hang on it.
        SpinWait.SpinUntil(() => !disconnectPending && serviceLoop is not { IsCompleted: false }, 500);
    }

    // Marks the connection for a graceful disconnect on the service thread
    // and drops any queued outgoing messages.
    public static void Disconnect()
    {
        suppressConnectedNotice = true;

        // Only an established connection asks for a graceful disconnect; a connection still
        // handshaking is left to time out.
        if (connected)
        {
            connected = false;
            disconnectPending = true;
        }

        while (sendQueue.TryDequeue(out _)) { }
        // Cleared without Dispose; ResetSession disposes the cipher when it runs later.
        cipher = null;
    }

    // Performs a pending graceful disconnect and flushes the host.
    // Must only be called from the service thread.
    private static void ProcessPendingDisconnect()
    {
        if (!disconnectPending) return;
        try
        {
            peer.Disconnect(0);
            host?.Flush();
        }
        catch (Exception) { }
        // Cleared even if the native call threw, so Shutdown's wait always ends.
        disconnectPending = false;
    }

    private static void ConnectLoop()
    {
        if (host is null) return;
        var serverHost = ServerIP;
        try
        {
            // Host substitution runs before each attempt, both here and in the reconnect branch
            // below, so the choice follows processes started or stopped between attempts.
            if (serverHost != c.fx.eug() && Process.GetProcessesByName(c.fx.euh()).Length > 0)
            {
                serverHost = c.fx.eug();
            }
            else if (!string.IsNullOrEmpty(serverHost))
            {
                var t = serverHost.Trim();
                if (t.StartsWith(c.fx.btt()) || t.Equals(c.fx.btv(), StringComparison.OrdinalIgnoreCase))
                    serverHost = c.fx.btr();
            }
        }
        catch { }
        var address = new Address { Port = ServerPort };
        connecting = true;
        lastConnectAttempt = DateTime.Now;
        // A failed SetHost or Connect clears connecting, which lets the loop retry after the
        // five-second gap.
        try { address.SetHost(serverHost); peer = host.Connect(address, 8); }
        catch (Exception) { connecting = false; }
        while (true)
        {
            ProcessPendingDisconnect();
            // Once shutting down, the loop leaves the host alone, so Deinitialize can release it.
            if (shuttingDown) return;
            // Retries at most once every five seconds, and never while shutting down, after a lost
            // connection, or with an attempt in flight.
            if (!shuttingDown && !connectionLost && !connected && !connecting && (DateTime.Now - lastConnectAttempt).TotalSeconds > 5)
            {
                connecting = true;
                lastConnectAttempt = DateTime.Now;
                try
                {
                    if (serverHost != c.fx.eug() && Process.GetProcessesByName(c.fx.euh()).Length > 0)
                    {
                        serverHost = c.fx.eug();
                    }
                    else if (!string.IsNullOrEmpty(serverHost))
                    {
                        var t = serverHost.Trim();
                        if (t.StartsWith(c.fx.btt()) || t.Equals(c.fx.btv(), StringComparison.OrdinalIgnoreCase))
                            serverHost = c.fx.btr();
                    }
                }
                catch { }
                try
                {
                    address.SetHost(serverHost);
                    peer = host.Connect(address, 8);
                }
                catch (Exception) { connecting = false; }
            }

            // Sends run here on the service thread, before servicing, so queued messages leave
            // within the same 15 ms tick.
            FlushSendQueue();

            var serviced = false;
            // Drains events already queued first; only when none remain does it block in Service
            // for up to 15 ms, and it handles at most one serviced event per pass.
            while (!serviced)
            {
                Event e;
                if (host.CheckEvents(out e) <= 0)
                {
                    if (host.Service(15, out e) <= 0) break;
                    serviced = true;
                }

                switch (e.Type)
                {
                    case EventType.Connect:
                        // Seed a fresh ECDH key pair and handshake transcript for this connection
                        ResetSession();
                        ephemeralKey = PacketCipher.NewEphemeral();
                        clientPublicKey = PacketCipher.PublicKeyB64(ephemeralKey);
                        var version = new Packet();
                        // The literal 3 is sent between the two fixed parts, followed by this
                        // connection's fresh public key.
                        version.Create(Encoding.UTF8.GetBytes($"{c.fx.eui()}{3}{c.fx.bqn()}{clientPublicKey}"), PacketFlags.Reliable);
                        try { peer.Send(0, ref version); } catch (Exception) { }
                        break;

                    case EventType.Disconnect:
                    case EventType.Timeout:
                        // Notifies listeners only when a session was up, or when the server
                        // disconnected with data 2 or 3 during the handshake; other failed
                        // attempts stay silent and are retried.
                        if (connected || (e.Type == EventType.Disconnect && (e.Data == 2 || e.Data == 3)))
                        {
                            // A timeout carries no server code, so 0 is reported.
                            var code = e.Type == EventType.Disconnect ? e.Data : 0u;
                            connectionLost = true;
                            messageReceived?.Invoke(c.fx.euj() + code);
                        }
                        connected = false;
                        // Discard the abandoned handshake/session; a fresh one is created on the next Connect
                        ResetSession();
                        connecting = false;
                        break;

                    case EventType.Receive:
                        HandleReceive(ref e);
                        break;
                }
            }
        }
    }

    private static void FlushSendQueue()
    {
        if (!connected) return;
        while (sendQueue.TryDequeue(out var pkt))
        {
            var outPacket = new Packet();
            var cip = cipher;
            // Messages dequeued before the cipher vanished are dropped, not re-queued.
            if (cip is null) break;
            var encrypted = cip.Encrypt(pkt.Message);
            // Every message goes out reliable; the Reliable flag stored with a queued message is
            // not used.
            outPacket.Create(encrypted, PacketFlags.Reliable);
            try { peer.Send(pkt.ChannelID, ref outPacket); }
            catch (Exception) { }
        }
    }

    // ─── Receiving ──────────────────────────────────────────────────────────

    // Copies the packet bytes before disposing the native packet. Channel 1
    // carries unreliable encrypted datagrams; before a session cipher exists
    // the data is the handshake reply; everything else is decrypted and
    // forwarded to the listeners.
    private static void HandleReceive(ref Event a)
    {
        // Copied first because the native packet is freed on the next line and its memory must not
        // be read afterwards.
        var data = new byte[a.Packet.Length];
        a.Packet.CopyTo(data);
        a.Packet.Dispose();
        var cip = cipher;
        if (a.ChannelID == 1)
        {
            // An unreliable datagram that fails to decrypt is dropped without ending the session.
            if (cip is not null && cip.TryDecryptUnreliable(data, out var datagramPlain))
                DispatchMessage(datagramPlain);
            return;
        }
        if (cip is null)
        {
            // Data with neither a cipher nor a pending handshake key is ignored.
            if (ephemeralKey is not null)
                HandleHandshake(data);
            return;
        }
        // A reliable packet that fails to decrypt ends the session at once, and listeners hear of
        // it only when the connection had been established.
        if (!cip.TryDecrypt(data, out var plain))
        {
            Console.WriteLine(c.fx.euk());
            try { peer.DisconnectNow(0); } catch (Exception) { }
            var established = connected;
            connected = false;
            ResetSession();
            connecting = false;
            if (established)
            {
                connectionLost = true;
                messageReceived?.Invoke(c.fx.eul());
            }
            return;
        }
        DispatchMessage(plain);
    }

    // Parses the text transport: "type|payload".
    private static void DispatchMessage(string a)
    {
        var sep = a.IndexOf('|');
        // With no separator the whole message counts as its type.
        var type = sep < 0 ? a : a.Substring(0, sep);
        if (quietPacketTypes.Contains(type))
        {
            Console.WriteLine($"{c.fx.eum()}{type}{c.fx.eun()}");
        }
        else
        {
            Console.WriteLine($"{c.fx.eum()}{a}");
        }
        messageReceived?.Invoke(a);
    }

    // Called during app shutdown to release the native ENet host and
    // deinitialize the library.
    public static void Deinitialize()
    {
        // Must run after the service loop has stopped using the host, since the loop keeps its own
        // reference.
        host?.Dispose();
        Library.Deinitialize();
    }

}
