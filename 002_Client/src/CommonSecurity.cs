namespace Client;

public static class CommonSecurity
{
    // Characters removed from a player name to build its race key.
    public const string NonAlphaCharsPattern = "[^A-Za-z]";
    public const string PlayerEntityType = Client.Scripts.Loc.TypePlayer;
}
