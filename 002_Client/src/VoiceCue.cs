namespace Client;

/// <summary>Kinds of character voice line (MainPage.ShopFollowPets PlayVoice).</summary>
public enum VoiceCue
{
    Talk,
    Yell
}
