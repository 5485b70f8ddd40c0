namespace Client;

/// <summary>Format strings of MainPage.GuildAndMarket.cs.</summary>
public static class Culture
{
    // Passed to long.ToString for the guild's founding value.
    public const string InvariantDate = "D";
    public const string ShortTime = "HH:mm";
}
