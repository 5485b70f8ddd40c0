namespace Client;

/// <summary>Sound files of the account screens (MainPage.AccountForms) and the friend manager (MainPage.FriendMenus).</summary>
public static class SoundPaths
{
    /// <summary>The same error sound MainPage.xaml.cs plays by its literal path.</summary>
    public const string Error = "Audio/Ui/error.mp3";
    public const string Bell = "Audio/Ui/bell.mp3";
    /// <summary>Looped at each of the nearest items lying on the ground.</summary>
    public const string GroundPickup = "Audio/Ui/ground_item.mp3";
    /// <summary>The confirm sound MainPage.CharacterSelect plays by its literal name.</summary>
    public const string SfxMenuConfirm = "perform.wav";
    public const string SfxItemToggle = "Audio/Ui/item_toggle.mp3";
    /// <summary>The text-input popup sound MainPage.xaml.cs plays by its literal path.</summary>
    public const string SfxTextEntryOpen = "Audio/Ui/popup.mp3";
}
