namespace Client;

/// <summary>StyleIds that place an entry in the Enter focus chain (MainPage.Trade); all distinct.</summary>
public static class UiStyle
{
    public const string RegisterServerAddressEntry = "RegisterServerAddressEntry";
    public const string RegisterServerPortEntry = "RegisterServerPortEntry";
    public const string RegisterConfirmPasswordEntry = "RegisterConfirmPasswordEntry";
    public const string RegisterInviteKeyField = "RegisterInviteKeyField";
    public const string EnterInviteKeyField = "EnterInviteKeyField";
}
