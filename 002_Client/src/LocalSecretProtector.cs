using System.Security.Cryptography;

namespace Client;

/// <summary>
/// Keeps a secret (a saved password) readable only with this user's local key: AES-256-GCM under a
/// random key created once in the app data folder, readable by the owner only. A blob is
/// magic "LSP1" | nonce (12) | tag (16) | ciphertext. Protect and Unprotect return null on any
/// failure, so AccountStorageManager falls back to its older format.
/// </summary>
public static class LocalSecretProtector
{
    private static readonly byte[] Magic = "LSP1"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string KeyFileName = "local_secret.key";
    private static readonly object keyLock = new();

    public static bool HasMagic(byte[] data) => data != null && data.AsSpan().StartsWith(Magic);

    public static byte[]? Protect(byte[] plain)
    {
        try
        {
            var blob = new byte[Magic.Length + NonceSize + TagSize + plain.Length];
            Magic.CopyTo(blob, 0);
            var nonce = blob.AsSpan(Magic.Length, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(GetKey(), TagSize);
            gcm.Encrypt(nonce, plain, blob.AsSpan(Magic.Length + NonceSize + TagSize), blob.AsSpan(Magic.Length + NonceSize, TagSize));
            return blob;
        }
        catch (Exception) { return null; }
    }

    public static byte[]? Unprotect(byte[] blob)
    {
        try
        {
            if (!HasMagic(blob) || blob.Length < Magic.Length + NonceSize + TagSize) return null;
            var plain = new byte[blob.Length - Magic.Length - NonceSize - TagSize];
            using var gcm = new AesGcm(GetKey(), TagSize);
            gcm.Decrypt(blob.AsSpan(Magic.Length, NonceSize), blob.AsSpan(Magic.Length + NonceSize + TagSize), blob.AsSpan(Magic.Length + NonceSize, TagSize), plain);
            return plain;
        }
        catch (Exception) { return null; }
    }

    private static byte[] GetKey()
    {
        lock (keyLock)
        {
            string path = Path.Combine(FileSystem.AppDataDirectory, KeyFileName);
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(FileSystem.AppDataDirectory);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var fs = new FileStream(path, options)) fs.Write(key);
            return key;
        }
    }
}
