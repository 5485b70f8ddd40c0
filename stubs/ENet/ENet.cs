// Stand-in for the ENet-CSharp binding (not served on NuGet): the same API the client calls,
// handed on to the system's ENet 1.3 library (Debian's libenet7, libenet.so.7) through DllImport.
// The struct layouts below are ENet 1.3's on 64-bit Linux (enet/enet.h).
using System.Runtime.InteropServices;

namespace ENet;

[Flags]
public enum PacketFlags : uint
{
    None = 0,
    Reliable = 1 << 0,
    Unsequenced = 1 << 1,
    NoAllocate = 1 << 2,
    UnreliableFragmented = 1 << 3,
}

/// <summary>ENet 1.3 reports a timeout as a disconnect with data 0, so Timeout never arrives here.</summary>
public enum EventType
{
    None = 0,
    Connect = 1,
    Disconnect = 2,
    Receive = 3,
    Timeout = 4,
}

public static class Library
{
    public static bool Initialize() => Native.enet_initialize() == 0;
    public static void Deinitialize() => Native.enet_deinitialize();
}

/// <summary>ENetAddress: host (network byte order) and port (host byte order).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct Address
{
    private uint host;
    private ushort port;

    public ushort Port { get => port; set => port = value; }

    public bool SetHost(string hostName)
    {
        ArgumentNullException.ThrowIfNull(hostName);
        return Native.enet_address_set_host(ref this, hostName) == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeEvent
{
    public EventType type;
    public IntPtr peer;
    public byte channelID;
    public uint data;
    public IntPtr packet;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativePacket
{
    public UIntPtr referenceCount;
    public uint flags;
    public IntPtr data;
    public UIntPtr dataLength;
    public IntPtr freeCallback;
    public IntPtr userData;
}

public struct Event
{
    internal Event(NativeEvent e)
    {
        Type = e.type;
        Peer = new Peer(e.peer);
        ChannelID = e.channelID;
        Data = e.data;
        Packet = new Packet(e.packet);
    }

    public EventType Type { get; }
    public Peer Peer { get; }
    public byte ChannelID { get; }
    public uint Data { get; }
    public Packet Packet { get; }
}

public struct Packet : IDisposable
{
    private IntPtr nativePacket;

    internal Packet(IntPtr packet) { nativePacket = packet; }

    internal IntPtr NativeData { get => nativePacket; set => nativePacket = value; }

    public bool IsSet => nativePacket != IntPtr.Zero;

    public int Length
    {
        get
        {
            ThrowIfNotCreated();
            return checked((int)Marshal.PtrToStructure<NativePacket>(nativePacket).dataLength);
        }
    }

    public void Create(byte[] data, PacketFlags flags)
    {
        ArgumentNullException.ThrowIfNull(data);
        nativePacket = Native.enet_packet_create(data, (UIntPtr)data.Length, (uint)flags);
        if (nativePacket == IntPtr.Zero) throw new InvalidOperationException("Packet creation failed");
    }

    public void CopyTo(byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ThrowIfNotCreated();
        var p = Marshal.PtrToStructure<NativePacket>(nativePacket);
        Marshal.Copy(p.data, destination, 0, Math.Min(destination.Length, checked((int)p.dataLength)));
    }

    /// <summary>Frees a received packet (a sent one belongs to ENet once Send succeeds).</summary>
    public void Dispose()
    {
        if (nativePacket == IntPtr.Zero) return;
        Native.enet_packet_destroy(nativePacket);
        nativePacket = IntPtr.Zero;
    }

    private void ThrowIfNotCreated()
    {
        if (nativePacket == IntPtr.Zero) throw new InvalidOperationException("Packet not created");
    }
}

public struct Peer
{
    private readonly IntPtr nativePeer;

    internal Peer(IntPtr peer) { nativePeer = peer; }

    /// <summary>Queues the packet; ENet then owns it. A refused packet is freed here.</summary>
    public bool Send(byte channelID, ref Packet packet)
    {
        ThrowIfNotCreated();
        if (!packet.IsSet) return false;
        if (Native.enet_peer_send(nativePeer, channelID, packet.NativeData) == 0)
        {
            packet.NativeData = IntPtr.Zero;
            return true;
        }
        packet.Dispose();
        return false;
    }

    public void Disconnect(uint data) { ThrowIfNotCreated(); Native.enet_peer_disconnect(nativePeer, data); }

    public void DisconnectNow(uint data) { ThrowIfNotCreated(); Native.enet_peer_disconnect_now(nativePeer, data); }

    private void ThrowIfNotCreated()
    {
        if (nativePeer == IntPtr.Zero) throw new InvalidOperationException("Peer not created");
    }
}

public class Host : IDisposable
{
    private IntPtr nativeHost;

    /// <summary>A server passes its listening address; a client passes null.</summary>
    public void Create(Address? address, int peerLimit, int channelLimit)
    {
        // This stub does not range-check peerLimit or channelLimit; ENet-CSharp throws
        // ArgumentOutOfRangeException when either is negative or above its maximum, while here the
        // values go straight to the native library.
        if (nativeHost != IntPtr.Zero) throw new InvalidOperationException("Host already created");
        if (address is Address a)
            nativeHost = Native.enet_host_create(ref a, (UIntPtr)peerLimit, (UIntPtr)channelLimit, 0, 0);
        else
            nativeHost = Native.enet_host_create(IntPtr.Zero, (UIntPtr)peerLimit, (UIntPtr)channelLimit, 0, 0);
        if (nativeHost == IntPtr.Zero) throw new InvalidOperationException("Host creation call failed");
    }

    public Peer Connect(Address address, int channelLimit)
    {
        ThrowIfNotCreated();
        var peer = Native.enet_host_connect(nativeHost, ref address, (UIntPtr)channelLimit, 0);
        if (peer == IntPtr.Zero) throw new InvalidOperationException("Host connect call failed");
        return new Peer(peer);
    }

    public int CheckEvents(out Event @event)
    {
        ThrowIfNotCreated();
        int result = Native.enet_host_check_events(nativeHost, out var e);
        @event = result > 0 ? new Event(e) : default;
        return result;
    }

    public int Service(int timeout, out Event @event)
    {
        ThrowIfNotCreated();
        // A negative timeout is treated as 0 here; ENet-CSharp throws ArgumentOutOfRangeException
        // for a negative timeout instead.
        int result = Native.enet_host_service(nativeHost, out var e, (uint)Math.Max(0, timeout));
        @event = result > 0 ? new Event(e) : default;
        return result;
    }

    public void Flush() { ThrowIfNotCreated(); Native.enet_host_flush(nativeHost); }

    public void Dispose()
    {
        if (nativeHost == IntPtr.Zero) return;
        Native.enet_host_destroy(nativeHost);
        nativeHost = IntPtr.Zero;
    }

    private void ThrowIfNotCreated()
    {
        if (nativeHost == IntPtr.Zero) throw new InvalidOperationException("Host not created");
    }
}

internal static class Native
{
    private const string Lib = "libenet.so.7";

    [DllImport(Lib)] public static extern int enet_initialize();
    [DllImport(Lib)] public static extern void enet_deinitialize();
    [DllImport(Lib)] public static extern int enet_address_set_host(ref Address address, [MarshalAs(UnmanagedType.LPUTF8Str)] string hostName);
    [DllImport(Lib)] public static extern IntPtr enet_host_create(ref Address address, UIntPtr peerCount, UIntPtr channelLimit, uint incomingBandwidth, uint outgoingBandwidth);
    [DllImport(Lib)] public static extern IntPtr enet_host_create(IntPtr address, UIntPtr peerCount, UIntPtr channelLimit, uint incomingBandwidth, uint outgoingBandwidth);
    [DllImport(Lib)] public static extern void enet_host_destroy(IntPtr host);
    [DllImport(Lib)] public static extern IntPtr enet_host_connect(IntPtr host, ref Address address, UIntPtr channelCount, uint data);
    [DllImport(Lib)] public static extern int enet_host_check_events(IntPtr host, out NativeEvent @event);
    [DllImport(Lib)] public static extern int enet_host_service(IntPtr host, out NativeEvent @event, uint timeout);
    [DllImport(Lib)] public static extern void enet_host_flush(IntPtr host);
    [DllImport(Lib)] public static extern IntPtr enet_packet_create(byte[] data, UIntPtr dataLength, uint flags);
    [DllImport(Lib)] public static extern void enet_packet_destroy(IntPtr packet);
    [DllImport(Lib)] public static extern int enet_peer_send(IntPtr peer, byte channelID, IntPtr packet);
    [DllImport(Lib)] public static extern void enet_peer_disconnect(IntPtr peer, uint data);
    [DllImport(Lib)] public static extern void enet_peer_disconnect_now(IntPtr peer, uint data);
}
