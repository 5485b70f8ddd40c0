namespace Client;

/// <summary>
/// Action ids of the friend manager, player options and character sheet menus (MainPage.FriendMenus).
/// Ids that get a name appended and are read back with Split('|')[1] end with "|". The handlers
/// test prefixes in a fixed order, so no prefix here starts another one.
/// </summary>
public static class UIMenuActions
{
    // Scope values are switch patterns in ShowFriendManagerMenu, so they must be const.
    public const string FriendManagerScopeFriends = "friends";
    public const string FriendManagerScopeServerRequests = "server_requests";
    public const string FriendManagerScopeAccountRequests = "account_requests";

    // The category id carries its scope in field [1], which is stored in _friendManagerScope.
    public const string FriendManagerCategoryPrefix = "fm_category|";
    public const string FriendManagerCategoryFriends = FriendManagerCategoryPrefix + FriendManagerScopeFriends;
    public const string FriendManagerCategoryServerRequests = FriendManagerCategoryPrefix + FriendManagerScopeServerRequests;
    public const string FriendManagerCategoryAccountRequests = FriendManagerCategoryPrefix + FriendManagerScopeAccountRequests;

    // Toggle actions: the UI actions registered in EnsureBuiltInUiActionHandlersRegistered, so
    // the same hotkey closes the menu it opened (the friends key F is InputManager's "Friendlist").
    public const string ToggleBackFriends = "Friendlist";
    public const string ToggleBackAttributesMenu = "OpenStats";

    // "none" is the placeholder id MenuEngine never takes as confirm or cancel: an inert row.
    public const string Blank = "none";
    public const string AttributesNoop = "none";
    // The back row of the friend manager and of the character sheet: it closes the menu.
    public const string CloseMenuBack = "menu_close_back";

    public const string StartEmailFriendRequest = "fm_start_email_request";
    public const string RefreshManagedFriendLists = "fm_refresh_lists";
    public const string BackFromFriendManagerCategories = "fm_back_categories";
    public const string BackFromManagedFriendOptions = "fm_back_options";

    public const string OpenFriendAccountRequest = "fm_open_account_request|";
    public const string OpenManagedFriend = "fm_open_friend|";
    public const string OpenHideForceReplyPrompt = "fm_open_force_reply|";

    public const string ManagedFriendDirectMessage = "fm_direct_message|";
    public const string ManagedFriendViewProfile = "fm_view_profile|";
    // Read with Substring(Length), so everything after it is the name.
    public const string ManagedFriendPartyInvite = "fm_party_invite|";
    public const string ManagedFriendBlock = "fm_block|";
    public const string ManagedFriendBlockConfirm = "fm_block_confirm|";
    public const string ManagedFriendUnblock = "fm_unblock|";
    public const string ManagedFriendRequestAccept = "fm_request_accept|";
    public const string ManagedFriendAdd = "fm_add|";
    public const string ManagedFriendRequestDecline = "fm_request_decline";
    public const string ManagedFriendRequestCancel = "fm_request_cancel|";
    public const string ManagedFriendPromptDismiss = "fm_prompt_dismiss";
    public const string ManagedFriendPromptBack = "fm_prompt_back|";

    public const string PromptYesToggleForceReply = "fm_force_reply_yes|";
    public const string PromptNoToggleForceReply = "fm_force_reply_no|";

    // Player options: the name is taken with Replace, the selection with Split('|')[1..3].
    public const string PlayerOptionsMessage = "po_message_";
    public const string PlayerOptionsFriendRequest = "po_friend_request_";
    public const string PlayerOptionsPartyInvite = "po_party_invite_";
    public const string PlayerOptionsBlock = "po_block_";
    public const string PlayerOptionsSelection = "po_select|";

    // The attribute rows are adjusted with their own id, so each row id is the attribute's
    // adjust id (AdjustExpSliderValue compares against Adjust*).
    public const string AdjustStr = "exp_adjust_str";
    public const string AdjustDex = "exp_adjust_dex";
    public const string AdjustInt = "exp_adjust_int";
    public const string AdjustVit = "exp_adjust_vit";
    public const string AdjustStm = "exp_adjust_stm";
    public const string CharacterDetailsStrBinary = AdjustStr;
    public const string CharacterDetailsDexBinary = AdjustDex;
    public const string CharacterDetailsIntBinary = AdjustInt;
    public const string CharacterDetailsVitBinary = AdjustVit;
    public const string CharacterDetailsStmBinary = AdjustStm;
    public const string ExpTransferConfirmAttributes = "exp_confirm_attributes";

    // Direction tokens of GameMenu.OnAdjust (HandleModalNavigation in MainPage.CharacterSelect). The sheet pairs
    // AdjustExpSliderDecrease with MinMapExpSlider (a point of the free pool goes on the attribute)
    // and AdjustExpSliderIncrease with MinMapExpSliderBack (it comes back).
    public const string AdjustExpSliderIncrease = "MENU_RIGHT";
    public const string MinMapExpSlider = "UI_HORIZONTAL_NEXT";
    public const string AdjustExpSliderDecrease = "MENU_LEFT";
    public const string MinMapExpSliderBack = "UI_HORIZONTAL_PREVIOUS";
}
