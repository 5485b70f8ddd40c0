namespace Client;

/// <summary>
/// The social menus: the actions of the party menus (MainPage.PartyMenus), the friend
/// manager and player options (MainPage.FriendMenus), the player action menu (MainPage.OptionsAndBindings) and the
/// character sheet's confirm row.
/// </summary>
public partial class MainPage
{
    private bool HandleSocialMenuAction(string a)
    {
        // The back rows of the party menu and its settings menu, the friend manager and the sheet.
        if (a == c.fx.buh() && vm?.ToggleAction == c.fx.bws()) { CloseGameMenu(true); return true; }
        if (a == UIMenuActions.CloseMenuBack) { CloseMenu(true); return true; }
        if (a == UIMenuActions.ExpTransferConfirmAttributes) { ConfirmAttributeAllocation(); return true; }
        return HandlePartyAction(a) || HandleFriendsAction(a) || HandlePlayerMenuAction(a);
    }

    /// <summary>
    /// The rows of the player action menu, each its id followed by the player's name: chat and
    /// reply whisper, add as friend, party invite and block go on as the player options do.
    /// </summary>
    private bool HandlePlayerMenuAction(string a)
    {
        string name = a[(a.IndexOf('_') + 1)..];
        if (a.StartsWith("ChatTo_") || a.StartsWith("Whisper_")) { CloseMenu(true); OpenWhisperFor(name); return true; }
        if (a.StartsWith("AddFavorite_")) return HandlePlayerOptionsAction(UIMenuActions.PlayerOptionsFriendRequest + name);
        if (a.StartsWith("Invite_")) return HandlePlayerOptionsAction(UIMenuActions.PlayerOptionsPartyInvite + name);
        if (a.StartsWith("UserMenu_")) return HandlePlayerOptionsAction(UIMenuActions.PlayerOptionsBlock + name);
        if (a == "ActionBackCloseMenu") { CloseMenu(true); return true; }
        return false;
    }

    /// <summary>
    /// Sends the pending points of the character sheet; they leave the sheet, whose pool already
    /// counts them spent, and the server's stats reply refreshes the attributes.
    /// </summary>
    private void ConfirmAttributeAllocation()
    {
        AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
        NetworkManager.SendPacket($"{ClientOutboundActions.AllocateAttributes}{_pendingStrPoints}|{_pendingDexPoints}|{_pendingIntPoints}|{_pendingVitPoints}|{_pendingStmPoints}", 0, true);
        _pendingStrPoints = _pendingDexPoints = _pendingIntPoints = _pendingVitPoints = _pendingStmPoints = 0;
        ShowExpMenu(true);
    }
}
