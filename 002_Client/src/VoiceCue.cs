namespace Client;

/// <summary>Kinds of character voice line (MainPage.13 PlayVoice).</summary>
public enum VoiceCue
{
    Talk,
    Yell
}
