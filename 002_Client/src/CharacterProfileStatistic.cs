namespace Client;

/// <summary>Per-character profile figures kept by the page (by character name).</summary>
public class CharacterProfileStatistic
{
}
