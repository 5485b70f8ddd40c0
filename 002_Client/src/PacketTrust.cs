using System.Security.Cryptography;
using System.Text;

namespace Client;

// Server-identity verification.
//
// The verification public key is compiled in — NOT taken from the config file — and the
// signed transcript binds both ephemeral keys. Any failure reports the server as unverified.
public static class PacketTrust
{
    /// <summary>
    /// SubjectPublicKeyInfo in base64; changing it changes which server identity is accepted.
    /// </summary>
    public const string ServerSigningPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvqZGvz8c1KX0FlAWEmqYKAIWpKGehoVendRUYiOLcd4zP0iToxpK5z/tyzgIlkZEZ6gyDv6phR244o7hdOvlRA==";

    public static bool VerifyServer(string transcript, string signatureB64)
    {
        try
        {
            using ECDsa server = ECDsa.Create();
            server.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerSigningPublicKey), out _);
            // Only valid when the transcript is built from the same two public keys the key
            // exchange used, in the same order.
            return server.VerifyData(
                Encoding.UTF8.GetBytes(transcript),
                Convert.FromBase64String(signatureB64),
                HashAlgorithmName.SHA256);
        }
        catch (Exception)
        {
            // Malformed base64 or key data is reported as unverified rather than thrown.
            return false;
        }
    }
}
