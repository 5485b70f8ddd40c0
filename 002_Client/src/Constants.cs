namespace Client.Utility;

/// <summary>
/// Menu action ids, language keys, packet pieces and sound names of the game-menu code
/// (MainPage.Menu) and the page start-up (MainPage.Layout).
/// </summary>
public static class Constants
{
    // Index of the player coordinate label among ChatStatsContainer's children (MainPage.Layout).
    public const int C_PLAYER_COORDS_INDEX = 0;

    // Menu action ids. OnMenuItemClicked matches actionId.ToUpper(), so these are upper-case.
    public const string MENU_ACTION_ESCAPE = "ESCAPE";
    public const string MENU_ACTION_INVENTORY = "INVENTORY";
    public const string MENU_ACTION_LEVELUP = "LEVELUP";
    public const string MENU_ACTION_CASHSHOP = "CASHSHOP";
    public const string MENU_ACTION_LOGOUT = "LOGOUT";
    public const string MENU_ACTION_GAMEOPTION = "GAMEOPTION";
    public const string MENU_ACTION_CONFIRM_QUIT = "CONFIRM_QUIT";
    public const string MENU_ACTION_MAP_NAV = "MAP_NAV";
    public const string MENU_ACTION_MAP = "MAP";
    public const string MENU_ACTION_RESUME_GAME = "RESUME_GAME";
    public const string MENU_ACTION_VIEW_RULE_PAGE = "VIEW_RULE_PAGE";
    public const string MENU_ACTION_DEV_PAGE = "DEV_PAGE";
    public const string MENU_ACTION_DUEL_MENU = "DUEL_MENU";
    public const string MENU_ACTION_DUEL_PRIMARY = "DUEL_PRIMARY";
    public const string MENU_ACTION_DUEL_SECONDARY = "DUEL_SECONDARY";
    public const string MENU_ACTION_DUEL_CONFIRM = "DUEL_CONFIRM";
    public const string MENU_ACTION_CANCEL = "CANCEL";
    // The player action menu offers a duel as "DuelPropose_" + name (MainPage.OptionsAndBindings.cs).
    public const string MENU_ACTION_DUEL_CHALLENGE_PREFIX = "DuelPropose_";
    public const string MENU_ACTION_DUEL_ACCEPT_PREFIX = "DUEL_ACCEPT_";
    public const string MENU_ACTION_DUEL_DECLINE_PREFIX = "DUEL_DECLINE_";
    public const string MENU_ACTION_EQUIP_MAIN = "EQUIP_MAIN";
    public const string MENU_ACTION_EQUIP_EXTRA = "EQUIP_EXTRA";
    public const string MENU_ACTION_NONE = "NONE";
    // Inventory rows are "INV:<slot>" (MainPage.SkillsAndHotkeys.cs AssignNumberHotkey reads that prefix).
    public const string MENU_ACTION_INSPECT_ITEM_PREFIX = "INV:";
    // Used as the language key of the row and as its action id.
    public const string DUEL_OPTION_FIRST_FLAG = "duel_option_first_flag";
    public const string DUEL_OPTION_SECOND_FLAG = "duel_option_second_flag";

    // Menu titles (language keys); the duel titles take {0} = opponent.
    public const string MENU_TITLE_MAP = "menu_title_map";
    public const string MENU_TITLE_STATS = "menu_title_stats";
    public const string MENU_TITLE_STATS_ERROR = "menu_title_stats_error";
    public const string MENU_TITLE_STATS_POINTS_LEFT = "menu_title_stats_points_left";
    // The inventory packet handler (MainPage.GamePackets.cs) recognises the open inventory by O.da.
    public const string MENU_TITLE_INVENTORY = Client.O.da;
    public const string MENU_TITLE_ESC = "menu_title_esc";
    public const string MENU_TITLE_MAP_NAV = "menu_title_map_nav";
    public const string MENU_TITLE_MAP_NAV_WORLD = "menu_title_map_nav_world";
    public const string MENU_TITLE_MAP_LOADING = "menu_title_map_loading";
    public const string MENU_TITLE_RSEL = "menu_title_rsel";
    public const string MENU_TITLE_WARP = "menu_title_warp";
    public const string MENU_TITLE_DUEL = "menu_title_duel";
    public const string MENU_TITLE_DUEL_MODE_1 = "menu_title_duel_mode_1";
    public const string MENU_TITLE_DUEL_MODE_2 = "menu_title_duel_mode_2";

    // Menu rows and other texts (language keys).
    public const string MENU_ITEM_CLOSE_MENU = "menu_item_close_menu";
    public const string MENU_ITEM_VIEW_RULE_PAGE = "menu_item_view_rule_page";
    public const string MENU_ITEM_DEV_PAGE = "menu_item_dev_page";
    public const string MENU_ITEM_BACK_TO_TITLE = "menu_item_back_to_title";
    public const string MENU_ITEM_CONFIG_ADJUST = "menu_item_config_adjust";
    public const string MENU_ITEM_INVENTORY = "action_inventory";
    public const string MENU_ITEM_DUEL_PRIMARY = "menu_item_duel_primary";
    public const string MENU_ITEM_DUEL_SECONDARY = "menu_item_duel_secondary";
    public const string MENU_ITEM_CONFIRM = "menu_item_confirm";
    public const string MENU_ITEM_CANCEL = "menu_item_cancel";
    public const string MENU_ITEM_INVENTORY_COUNT = "menu_item_inventory_count";
    public const string MENU_ITEM_INVENTORY_EMPTY = "menu_item_inventory_empty";
    public const string MENU_ITEM_CLOSE = "menu_item_close";
    public const string MENU_ITEM_EQUIP_SLOT = "menu_item_equip_slot";
    public const string MENU_DESC_DUEL_ADJUST = "menu_desc_duel_adjust";
    public const string LABEL_COINS = "label_coins";
    public const string LABEL_GOLD = "label_gold";
    public const string LABEL_EMPTY_SLOT = "label_empty_slot";
    public const string LANG_ON = "lang_on";
    public const string LANG_OFF = "lang_off";
    public const string MSG_DUEL_TARGET_TOO_FAR = "msg_duel_target_too_far";
    public const string MSG_DUEL_DECLINED = "msg_duel_declined";

    // Separators and formats. MENU_DEFAULT_DESC is every row's description and the empty fallback.
    public const string TTS_DELIMITER = ", ";
    public const string LABEL_VALUE_SEPARATOR = ": ";
    public const string CURRENCY_SEPARATOR = ", ";
    public const string QUANTITY_PREFIX = " x";
    public const string CURRENCY_FORMAT = "N0";
    public const string MENU_DEFAULT_DESC = "";
    // Marker of a label without text, as MainPage.ActionsAndInventory.cs ItemLabel builds it.
    public const string UNKNOWN_LABEL_PREFIX = "[MISSING TEXT:";
    public const string UNKNOWN_LABEL_SUFFIX = "]";

    // Duel packets.
    public const string PACKET_FIELD_SEPARATOR = "|";
    public const string PACKET_DUEL_CHALLENGE_PREFIX = "DUEL_CHALLENGE|";
    public const string PACKET_DUEL_SETTINGS_PREFIX = "DUEL_SETTINGS|";
    public const string PACKET_DUEL_RESPONSE_PREFIX = "DUEL_RESPONSE|";
    public const string PACKET_DUEL_ACCEPT_SUFFIX = "|accept";
    public const string PACKET_DUEL_DECLINE_SUFFIX = "|decline";

    // Sounds.
    public const string SOUND_CURSOR = "menu_cursor";
    public const string SOUND_CLOSE_MENU = "menu_close";
    public const string SOUND_BUTTON_CLICK = "button_click";
    public const string SOUND_ADJUST = "menu_adjust";
    public const string SOUND_ERROR = "error";

    // Directions handed to GameMenu.OnAdjust by the menu keys (MainPage.CharacterSelect.cs).
    public const string INPUT_LEFT = "MENU_LEFT";
    public const string INPUT_DECREASE = "UI_HORIZONTAL_PREVIOUS";
    public const string INPUT_RIGHT = "MENU_RIGHT";
    public const string INPUT_INCREASE = "UI_HORIZONTAL_NEXT";

    // Duel modes as the server names them, and the classes without an ammunition/focus slot.
    public const string DUEL_MODE_1 = "1";
    public const string DUEL_MODE_2 = "2";
    public const string CLASS_NAME_NO_AMMO_1 = ClassKeys.Knight;
    public const string CLASS_NAME_NO_AMMO_2 = ClassKeys.Priest;
}
