namespace Client;

/// <summary>
/// Words of the handshake transcript that both ends sign and hash (PacketCipher.Transcript): the
/// protocol word, then the version, the client key and the server key separated by spaces.
/// </summary>
public static class CommandChar
{
    public const string Hello = PacketCipher.HelloHeader;
    public const string Space = " ";
}
