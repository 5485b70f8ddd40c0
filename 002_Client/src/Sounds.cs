namespace Client;

/// <summary>Sound paths of the MainPage auto-walk and sound notices.</summary>
public static class Sounds
{
    /// <summary>The same error sound MainPage.xaml.cs plays by its literal path.</summary>
    public const string Error = "Audio/Ui/error.mp3";
    public const string Arrived = "Audio/Ui/arrived.mp3";
    /// <summary>The kill and hit notices play the death and hit sounds MainPage.xaml.cs plays by path.</summary>
    public const string Kill = "Audio/Combat/death.mp3";
    public const string Hit = "Audio/Combat/hit.mp3";
}
