/*
 * Checks the paired ciphers that a key exchange yields: each test builds both ends through
 * Handshake and passes frames from one to the other. Reliable frames must come in exact counter
 * order. Unreliable frames may skip ahead but never go back or repeat. The keys also depend on the
 * transcript each side was given.
 */
namespace Client.Tests;

public class PacketCipherTests
{
    // Both ends of one handshake: the client's hello key, the server's reply key, the shared
    // transcript, and each side's cipher.
    private static (PacketCipher Client, PacketCipher Server) Handshake(string? serverTranscript = null)
    {
        using var clientKey = PacketCipher.NewEphemeral();
        using var serverKey = PacketCipher.NewEphemeral();
        string clientPub = PacketCipher.PublicKeyB64(clientKey);
        string serverPub = PacketCipher.PublicKeyB64(serverKey);
        string transcript = PacketCipher.Transcript(clientPub, serverPub);
        // Only the server side takes the optional transcript, so passing one gives the two ends
        // different inputs from the same key pair.
        return (PacketCipher.Create(clientKey, serverPub, transcript, isServer: false),
                PacketCipher.Create(serverKey, clientPub, serverTranscript ?? transcript, isServer: true));
    }

    [Fact]
    public void HandshakeGivesBothEndsKeysThatOpenEachOthersFrames()
    {
        var (client, server) = Handshake();

        Assert.True(server.TryDecrypt(client.Encrypt("login|ann|secret"), out var atServer));
        Assert.Equal("login|ann|secret", atServer);
        Assert.True(client.TryDecrypt(server.Encrypt("welcome|ann"), out var atClient));
        Assert.Equal("welcome|ann", atClient);

        byte[]? datagram = null;
        // The unreliable send hands its frame to a callback instead of returning it; the lambda
        // keeps the frame for the client.
        server.SendUnreliableLocked("pos|1|2", frame => datagram = frame);
        Assert.True(client.TryDecryptUnreliable(datagram!, out var unreliable));
        Assert.Equal("pos|1|2", unreliable);
    }

    [Fact]
    public void KeysAreBoundToTheTranscript()
    {
        var (client, server) = Handshake(serverTranscript: "HELLO3 forged");
        Assert.False(server.TryDecrypt(client.Encrypt("login|ann"), out _));
    }

    [Fact]
    public void ReliableFramesMustArriveOnceAndInOrder()
    {
        var (client, server) = Handshake();
        byte[] first = server.Encrypt("a"), second = server.Encrypt("b");

        Assert.False(client.TryDecrypt(second, out _));       // skipped ahead
        byte[] forged = (byte[])first.Clone();
        // Flipping one bit of the last byte must fail the check without moving the expected
        // counter, as the next assertion shows.
        forged[^1] ^= 1;
        Assert.False(client.TryDecrypt(forged, out _));       // bad tag
        Assert.True(client.TryDecrypt(first, out _));         // the forgery did not move the window
        Assert.False(client.TryDecrypt(first, out _));        // replay
        Assert.True(client.TryDecrypt(second, out var b));
        Assert.Equal("b", b);
        Assert.False(client.TryDecrypt(new byte[10], out _)); // shorter than counter and tag
    }

    [Fact]
    public void UnreliableFramesMayBeLostButNotReplayedOrReordered()
    {
        var (client, server) = Handshake();
        var frames = new List<byte[]>();
        for (int i = 0; i < 4; i++) server.SendUnreliableLocked("m" + i, frames.Add);

        // Taking frame 2 first raises the floor: frame 1 is older and frame 2 a repeat, so both
        // fail, while frame 3 is newer and opens.
        Assert.True(client.TryDecryptUnreliable(frames[2], out _)); // 0 and 1 lost
        Assert.False(client.TryDecryptUnreliable(frames[1], out _));
        Assert.False(client.TryDecryptUnreliable(frames[2], out _));
        Assert.True(client.TryDecryptUnreliable(frames[3], out var last));
        Assert.Equal("m3", last);
        Assert.False(client.TryDecrypt(frames[0], out _));  // counter 0, but sealed with the unreliable key
    }
}
