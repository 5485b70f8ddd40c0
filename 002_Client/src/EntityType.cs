namespace Client;

/// <summary>MapEntity.Type values (a string) tested by the MainPage auto-walk and interaction code.</summary>
public static class EntityType
{
    /// <summary>An entity with no kind of its own: interacting with it summons (MainPage.InteractWith).</summary>
    public const string None = "none";
    public const string Npc = Strings.Target.Npc;
    /// <summary>Hostile creatures: the same type as the "monster" target type.</summary>
    public const string Creature = Strings.Target.Monster;
    public const string Corpse = "corpse";
    public const string Gravestone = "gravestone";
}
