namespace Client;

/// <summary>
/// Menu action ids routed by MainPage.TitleActions.cs (HandleActionAsync and HandleEscapeMenuActionWrapper);
/// the *Prefix ids are matched with StartsWith. MainMenuExiting is a language key.
/// </summary>
public static class CultureKeys
{
    public const string BtnCreateAccount = "btn_create_account";
    public const string BtnPlay = "btn_play";
    public const string BtnPlayLogout = "btn_play_logout";
    public const string BtnProfile = "btn_profile";
    public const string EscMenuMainMenu = "esc_menu_main_menu";
    public const string EscMenuResume = "esc_menu_resume";
    public const string EscMenuSettings = "esc_menu_settings";
    // The exact HUD ids share HudMenuPrefix, as the comment at their checks says.
    public const string HudMenuPrefix = "hud_menu_";
    public const string HudMenuFriends = "hud_menu_friends";
    public const string HudMenuInventory = "hud_menu_inventory";
    public const string HudMenuMap = "hud_menu_map";
    public const string PlayMenuProfile = "play_menu_profile";
    public const string FriendsMenuBack = "friends_menu_back";
    public const string ShopMenuBack = "shop_menu_back";
    public const string HouseMenuBack = "house_menu_back";
    public const string SettingsMenuBack = "settings_menu_back";
    public const string MarketMenuBack = "market_menu_back";
    public const string GuildMenuBack = "guild_menu_back";
    public const string ShopMenuClose = "shop_menu_close";
    public const string FriendActionPrefix = "friend_action|";
    public const string MarketItemPrefix = "market_item|";
    public const string ShopItemPrefix = "shop_item|";
    public const string GuildMemberPrefix = "guild_roster_member|";
    public const string MainMenuExiting = "main_menu_exiting";
}
