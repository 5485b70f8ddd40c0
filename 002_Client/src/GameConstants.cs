namespace Client;

public static class EmptyValue
{
    public const string String = "";
}

public static class GameConstants
{
    /// <summary>
    /// Map of an NPC entry that names none; NpcVoiceCatalog names one for every entry, and no
    /// map is current before the server's first position packet.
    /// </summary>
    public const string StartingMap = "";
}
