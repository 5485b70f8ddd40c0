namespace Client;

/// <summary>
/// State shared by the page and its game frontend: the cursor frame thickness and the names of
/// every known character (the name check refuses those).
/// </summary>
public class GameFrontState
{
    public double GameCursorThickness { get; set; } = 2;
    public List<string> AllCharacterNames { get; set; } = new List<string>();
    public string RosterAccountName { get; set; } = string.Empty;
}
