namespace Client;

/// <summary>Class ids as they appear in an item template's class list.</summary>
public static class ClassKeys
{
    public const string Knight = "Knight";
    public const string Mage = "Mage";
    public const string Priest = "Priest";
}
