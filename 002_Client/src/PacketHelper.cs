namespace Client;

/// <summary>Builds client requests that have no constant of their own.</summary>
public static class PacketHelper
{
    /// <summary>Asks the server to end the session; the client leaves once the server answers.</summary>
    public static string CreateQuitRequestString() => "Logout";
}
