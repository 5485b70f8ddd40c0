namespace Client;

/// <summary>Tags under which looping sounds are played, so they can be stopped by tag.</summary>
public static class SoundTags
{
    /// <summary>Followed by the item's name: one tag per ground item whose loop is playing.</summary>
    public const string GroundItemPrefix = "ground_item:";
}
