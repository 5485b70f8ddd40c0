namespace Client;

/// <summary>Sound paths of the MainPage auto-walk and sound notices.</summary>
public static class Sounds
{
    /// <summary>The same error sound MainPage.xaml.cs plays by its literal path.</summary>
    public const string Error = "Audio/Ui/error.mp3";
    public const string Arrived = "Audio/Ui/arrived.mp3";
}
