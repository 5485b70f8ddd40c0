namespace Client;

public partial class MainPage
{
    /// <summary>
    /// The menu actions of the guild and board menus (MainPage.GuildAndMarket), the pet status menu
    /// (MainPage.ShopFollowPets) and the inquiry dialog (MainPage.CharacterSelect), and the keys
    /// and rows that open them. OnMenuItemClicked tries these before its own switch.
    /// </summary>
    private bool HandleNoticeMenuAction(string actionId)
    {
        // InputManager's G key (a UI action nothing else answers) opens the guild menu.
        if (actionId == "Rafflebox") { OpenRankingsMenu(false); return true; }
        // U, likewise: the pet status menu opens when the server's status reply comes.
        if (actionId == "ActionU") { RequestPetStatus(); return true; }
        // The player menu's guild row (MainPage.OptionsAndBindings) asks to invite that player.
        if (actionId.StartsWith("GuildInvite_")) return HandleNetworkActionPrefixed(MenuAction.GuildInvite + PacketOps.PartDelim + actionId["GuildInvite_".Length..]);
        // The escape menu's developer row is the inquiry; ExecuteServerFeedback(true) returns to that menu.
        if (actionId == Client.Utility.Constants.MENU_ACTION_DEV_PAGE) return HandleInquiryMenuAction("OpenInquiry");
        if (HandleInquiryMenuAction(actionId) || HandleNetworkActionPrefixed(actionId)) return true;
        if (vm?.ToggleAction != c.fx.bwv()) return false;
        if (actionId == c.fx.buh()) CloseMenu(true);
        else HandlePetMenuAction(actionId);
        return true;
    }
}
