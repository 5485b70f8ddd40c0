using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Client;

// Encrypted-transport layer (protocol v3).
public sealed class PacketCipher : IDisposable
{
    public const int ProtocolVersion = 3;
    public const byte UnreliableChannel = 1;
    public const string HelloHeader = "HELLO";

    /// <summary>
    /// The nonce is 12 bytes: a 4-byte direction tag followed by this 8-byte counter, which is also
    /// sent in the clear as the frame prefix.
    /// </summary>
    private const int GcmTagSize = 16;    // AesGcm.TagByteSizes.MaxSize
    private const int GcmNonceSize = 8;
    /// <summary>
    /// Distinct direction tags keep the nonces of the four paths disjoint even when their counters
    /// are equal.
    /// </summary>
    private const uint DirC2S = 1;
    private const uint DirS2C = 2;
    private const uint DirC2SU = 3;
    private const uint DirS2CU = 4;

    // Reliable path.
    private readonly AesGcm tx;
    private readonly AesGcm rx;
    private readonly uint txDirection;
    private readonly uint rxDirection;
    private ulong txCounter;
    /// <summary>
    /// Counter of the next reliable frame this end will accept; it advances only after a frame
    /// authenticates.
    /// </summary>
    private ulong rxExpected;
    private readonly object outLock = new();

    // Unreliable path. A datagram dropped in flight just leaves a counter gap that the
    // receiver accepts forward — UDP already permits loss.
    private readonly AesGcm utx;
    private readonly AesGcm urx;
    private readonly uint utxDirection;
    private readonly uint urxDirection;
    private ulong utxCounter;
    /// <summary>
    /// Lowest unreliable counter still accepted; set to one past the last frame that authenticated.
    /// </summary>
    private ulong urxExpected;
    private readonly object uOutLock = new();

    private PacketCipher(byte[] c2sKey, byte[] s2cKey, uint txDir, uint rxDir, byte[] cu2sKey, byte[] su2cKey, uint utxDir, uint urxDir)
    {
        tx = new AesGcm(c2sKey, GcmTagSize);
        rx = new AesGcm(s2cKey, GcmTagSize);
        txDirection = txDir;
        rxDirection = rxDir;
        utx = new AesGcm(cu2sKey, GcmTagSize);
        urx = new AesGcm(su2cKey, GcmTagSize);
        utxDirection = utxDir;
        urxDirection = urxDir;
    }

    // The exact string both ends sign / bind into the key schedule.
    public static string Transcript(string clientPubB64, string serverPubB64)
        => $"{CommandChar.Hello}{ProtocolVersion}{CommandChar.Space}{clientPubB64}{CommandChar.Space}{serverPubB64}";

    public static ECDiffieHellman NewEphemeral() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static string PublicKeyB64(ECDiffieHellman ecdh) =>
        Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Both ends call this with the same transcript; isServer swaps the slices so one side's send
    /// key is the other's receive key.
    /// </summary>
    public static PacketCipher Create(ECDiffieHellman mine, string otherPubB64, string transcript, bool isServer)
    {
        byte[] secret;
        using (ECDiffieHellman other = ECDiffieHellman.Create())
        {
            other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPubB64), out _);
            secret = mine.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256);
        }

        // Hashing the transcript into the salt ties the keys to both public keys and the protocol
        // version, so a changed transcript yields unrelated keys.
        byte[] salt = SHA256.HashData(Encoding.UTF8.GetBytes(transcript));
        // Four per-direction keys, separate slices of the HKDF output — never reused across
        // paths or directions, so a reliable frame can never authenticate on the unreliable path.
        byte[] km = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 128, salt, Encoding.UTF8.GetBytes("permissions-mmorpg-keys-v3"));
        // Slices of the 128-byte output, each 32 bytes, give AES-256 keys: c2s 0-31, s2c 32-63,
        // c2su 64-95, s2cu 96-127.
        byte[] c2s = km.AsSpan(0, 32).ToArray();
        byte[] s2c = km.AsSpan(32, 32).ToArray();
        byte[] c2su = km.AsSpan(64, 32).ToArray();
        byte[] s2cu = km.AsSpan(96, 32).ToArray();
        CryptographicOperations.ZeroMemory(secret);
        CryptographicOperations.ZeroMemory(km);

        // Reliable-c2s, reliable-s2c, unreliable-c2s, unreliable-s2c
        PacketCipher cipher = isServer
            ? new PacketCipher(s2c, c2s, DirS2C, DirC2S, s2cu, c2su, DirS2CU, DirC2SU)
            : new PacketCipher(c2s, s2c, DirC2S, DirS2C, c2su, s2cu, DirC2SU, DirS2CU);
        // AesGcm holds its own key state, so the local arrays can be wiped once the cipher exists.
        CryptographicOperations.ZeroMemory(c2s);
        CryptographicOperations.ZeroMemory(s2c);
        CryptographicOperations.ZeroMemory(c2su);
        CryptographicOperations.ZeroMemory(s2cu);

        return cipher;
    }

    private static void WriteNonce(Span<byte> nonce, uint direction, ulong counter)
    {
        // Example: direction 2, counter 5 gives 00000002 0000000000000005.
        BinaryPrimitives.WriteUInt32BigEndian(nonce[..4], direction);
        BinaryPrimitives.WriteUInt64BigEndian(nonce.Slice(4, 8), counter);
    }

    // Reliable frame: counter(8) | ciphertext | tag.
    public byte[] Encrypt(string message)
    {
        // The counter is unique per key as long as callers serialise through SendLocked; two
        // concurrent calls would race on the increment.
        ulong counter = txCounter++;
        return Seal(tx, txDirection, counter, message);
    }

    private static byte[] Seal(AesGcm key, uint direction, ulong counter, string message)
    {
        byte[] pt = Encoding.UTF8.GetBytes(message);
        // Example: a 10-byte UTF-8 message gives an 8 + 10 + 16 = 34-byte frame.
        byte[] frame = new byte[GcmNonceSize + pt.Length + GcmTagSize];

        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(0, GcmNonceSize), counter);
        Span<byte> nonce = stackalloc byte[12];
        WriteNonce(nonce, direction, counter);

        // The counter prefix is passed as associated data, so altering it breaks the tag even
        // though the nonce is rebuilt from it.
        key.Encrypt(nonce, pt, frame.AsSpan(GcmNonceSize, pt.Length), frame.AsSpan(GcmNonceSize + pt.Length, GcmTagSize), frame.AsSpan(0, GcmNonceSize));
        return frame;
    }

    // Seal one unreliable frame and hand it to `transport` inside the send lock, so
    // counters reach the socket in the order they were issued.
    public void SendUnreliableLocked(string message, Action<byte[]> transport)
    {
        lock (uOutLock)
            transport(Seal(utx, utxDirection, utxCounter++, message));
    }

    // Encrypt + send one reliable frame under the send lock, so counters reach the socket
    // strictly in the order they were issued and the receiver's strict rx-counter check
    // never sees one advance ahead of an unsent frame.
    public void SendLocked(string message, Action<byte[]> transport)
    {
        lock (outLock)
            transport(Encrypt(message));
    }

    // Reliable frame. Counters must arrive strictly in sequence.
    public bool TryDecrypt(byte[] frame, out string message)
    {
        message = string.Empty;
        // The shortest valid frame is 24 bytes, an empty message; anything shorter cannot hold a
        // counter and tag.
        if (frame.Length < GcmNonceSize + GcmTagSize)
            return false;

        ulong counter = BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(0, GcmNonceSize));
        // The counter is checked before decryption, so a replayed, skipped or reordered frame is
        // rejected without touching AES.
        if (counter != rxExpected)
            return false;

        if (!Open(rx, rxDirection, counter, frame, out message))
            return false;

        // Advance only on success, so a forged frame carrying the expected counter cannot push the
        // window past the real one.
        rxExpected++;
        return true;
    }

    // Unreliable frame. A gap is accepted (the datagram simply never arrived); only
    // reordering — a counter at or below the last seen — is rejected.
    public bool TryDecryptUnreliable(byte[] frame, out string message)
    {
        message = string.Empty;
        if (frame.Length < GcmNonceSize + GcmTagSize)
            return false;

        ulong counter = BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(0, GcmNonceSize));
        // A counter equal to or below the last accepted one is refused; this also blocks replay of
        // a datagram already seen.
        if (counter < urxExpected)
            return false;

        if (!Open(urx, urxDirection, counter, frame, out message))
            return false;

        // Example: after counter 7 is accepted, 8 or 20 is allowed next but 7 is not.
        urxExpected = counter + 1;
        return true;
    }

    private static bool Open(AesGcm key, uint direction, ulong counter, byte[] frame, out string message)
    {
        message = string.Empty;
        int ctLen = frame.Length - GcmNonceSize - GcmTagSize;
        byte[] pt = new byte[ctLen];
        Span<byte> nonce = stackalloc byte[12];
        WriteNonce(nonce, direction, counter);
        try
        {
            key.Decrypt(nonce, frame.AsSpan(GcmNonceSize, ctLen), frame.AsSpan(GcmNonceSize + ctLen, GcmTagSize), pt, frame.AsSpan(0, GcmNonceSize));
        }
        catch (CryptographicException)
        {
            // A bad tag leaves message empty and the counters unchanged.
            return false;
        }

        message = Encoding.UTF8.GetString(pt);
        return true;
    }

    public void Dispose()
    {
        tx.Dispose();
        rx.Dispose();
        utx.Dispose();
        urx.Dispose();
    }
}
