namespace Client;

/// <summary>Sounds of the trade menus and the text fields (MainPage.Trade).</summary>
public static class SoundFx
{
    public const string Menu = "Audio/Ui/menu_select.mp3";
    public const string Error = Sounds.Error;
    public const string ListEnd = "Audio/Ui/list_end.mp3";
}
