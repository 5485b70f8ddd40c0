namespace Client;

public static class CommonMenus
{
    // Empty: it is the menu rows' description, the text Regex.Replace puts in, and the "no sample"
    // answer of ResolveSoundSample (MainPage.Trade.cs).
    public const string GameDialogNameIsEmptyItem = "";
}
