/*
 * Holds the text pieces for the friend manager, player options and character sheet menus. Literal
 * joiners go between row values exactly as written. Language keys become display text only after
 * LangManager.Get looks them up. Two keys take their values from O members rather than from
 * literals, so their text is decided there and not in this file.
 */
namespace Client;

/// <summary>
/// Texts of the friend manager, player options and character sheet menus (MainPage.FriendMenus): language
/// keys passed to LangManager.Get, and the literal joiners placed between the values of a row.
/// </summary>
public static class UIStrings
{
    // Literals.
    public const string EmptyString = "";
    public const string Space = " ";
    // Split('|') reads the name after it, so it is the same '|'.
    public const string ActionDelimiter = "|";
    /// <summary>
    /// FriendManagerScopeOpen and NameClassOpen both hold " (" but are separate constants, so
    /// changing one leaves the other row format as it is.
    /// </summary>
    public const string FriendManagerScopeOpen = " (";
    public const string FriendManagerScopeClose = ")";
    public const string TitleNameSeparator = ": ";
    public const string NameClassOpen = " (";
    /// <summary>
    /// Unlike FriendManagerScopeClose, this closer already carries ", ", so a value appended right
    /// after it is separated: "A" + " (" + "B" + "), " + "12" gives "A (B), 12".
    /// </summary>
    public const string NameClassClose = "), ";
    public const string DetailsSeparator = ", ";
    public const string Separator = "/";
    /// <summary>
    /// Separator and RangeSeparator add no spaces, so 40 + "/" + 50 gives "40/50" and 3 + "-" + 7
    /// gives "3-7".
    /// </summary>
    public const string RangeSeparator = "-";
    // Follows a percent value and precedes the next label.
    public const string MenuDamageReductionSeparator = "%, ";
    /// <summary>
    /// StatValueSuffix is the bare percent sign: "12" + "%" gives "12%" with nothing after it.
    /// MenuDamageReductionSeparator adds the ", " a following label needs.
    /// </summary>
    public const string StatValueSuffix = "%";
    public const string AttributePointsPrefix = "";
    public const string StatusPointsSuffix = "";
    /// <summary>
    /// Pending points are wrapped so that 3 pending gives "(+3)". The closer carries no space or
    /// comma, so any gap before the next text must come from the caller.
    /// </summary>
    public const string PendingPointsOpen = "(+";
    public const string PendingPointsClose = ")";
    // Followed by PlayerController.NameColor.
    public const string NameColorKeyPrefix = "name_color_";

    // Language keys.
    public const string HideForceReplyPromptTitle = "friends_force_reply_prompt";
    public const string Yes = "opt_yes";
    public const string No = "opt_no";
    public const string Back = "opt_back";
    public const string HintBack = "tip_back";
    // MainPage.GamePackets refreshes the friend manager when vm.Title.StartsWith(LangManager.Get(O.cv)).
    public const string MenuFriendManager = O.cv;
    public const string FriendManagerEmailRequests = "menu_friends_email_requests";
    public const string FriendManagerRefreshLists = "menu_friends_refresh_lists";
    public const string FriendManagerNameEntryHint = "menu_friends_name_entry_hint";
    public const string FriendManagerCategories = "menu_friends_categories";
    public const string FriendManagerCategoryFriendsLabel = "menu_friends_category_friends";
    public const string FriendManagerCategoryServerRequestsLabel = "menu_friends_category_server_requests";
    public const string FriendManagerCategoryAccountRequestsLabel = "menu_friends_category_account_requests";
    public const string ManagedFriendOptionsTitle = "menu_friends_options";
    public const string FriendListDirectMessage = "friends_direct_message";
    public const string ViewProfilePlayerOptions = "player_options_view_profile";
    public const string PartyInvitePlayerOptions = "player_options_party_invite";
    public const string Unblock = "player_options_unblock";
    public const string BlockPlayerOptions = "player_options_block";
    public const string BlockPromptTitle = "player_options_block_prompt";
    public const string ManagedFriendHideForceReply = "friends_hide_force_reply";
    public const string FriendRequestAccepted = "friends_request_accepted";
    public const string FriendAdded = "friends_added";
    public const string PartyInviteSent = "party_invite_sent";
    // MainPage.GamePackets refreshes the sheet when vm.Title == LangManager.Get(O.bg).
    public const string GameMenuCharacter = O.bg;
    public const string CharacterDetailsName = "char_details_name";
    public const string CharacterDetailsPlayerId = "char_details_player_id";
    public const string CharacterDetailsFaction = "char_details_faction";
    public const string CharacterDetailsGender = "char_details_gender";
    public const string CharacterDetailsLevel = "char_details_level";
    public const string CharacterDetailsExperience = "char_details_experience";
    public const string CharacterDetailsKarma = "char_details_karma";
    public const string CharacterDetailsHealth = "char_details_health";
    public const string CharacterDetailsMana = "char_details_mana";
    public const string CharacterDetailsStamina = "char_details_stamina";
    public const string CharacterDetailsAttackWithWeapon = "char_details_attack_weapon";
    public const string CharacterDetailsAttackWithSpell = "char_details_attack_spell";
    public const string CharacterDetailsDefenseWithWeapon = "char_details_defense_weapon";
    public const string CharacterDetailsDefenseWithSpell = "char_details_defense_spell";
    public const string CharacterDetailsAccuracy = "char_details_accuracy";
    public const string CharacterDetailsEvasion = "char_details_evasion";
    public const string CharacterDetailsPhysicalDamageReduction = "char_details_physical_damage_reduction";
    public const string CharacterDetailsCriticalDefense = "char_details_critical_defense";
    public const string CharacterDetailsArmorPenetration = "char_details_armor_penetration";
    public const string CharacterDetailsNameColor = "char_details_name_color";
    public const string CharacterDetailsPK = "char_details_pk";
    public const string CharacterDetailsEnabled = "char_details_enabled";
    public const string CharacterDetailsDisabled = "char_details_disabled";
    /// <summary>
    /// CharacterDetailsResistance is the shared prefix of the five keys below, each of which adds
    /// one suffix (heat, cold, electric, chemical, status).
    /// </summary>
    public const string CharacterDetailsResistance = "char_details_resistance";
    public const string CharacterDetailsResistanceHeat = "char_details_resistance_heat";
    public const string CharacterDetailsResistanceCold = "char_details_resistance_cold";
    public const string CharacterDetailsResistanceElectric = "char_details_resistance_electric";
    public const string CharacterDetailsResistanceChemical = "char_details_resistance_chemical";
    public const string CharacterDetailsResistanceStatus = "char_details_resistance_status";
    public const string StatusPointsLabel = "char_status_points";
    /// <summary>
    /// Each hint key is its row key plus "_hint": "char_status_points" becomes
    /// "char_status_points_hint", and ConfirmAllocation becomes HintConfirmAllocation the same way.
    /// </summary>
    public const string StatusPointsAllocateHint = "char_status_points_hint";
    /// <summary>
    /// The five attribute keys end in the same str, dex, int, vit, stm suffixes as
    /// UIMenuActions.AdjustStr through AdjustStm, in the same order.
    /// </summary>
    public const string StrAttribute = "char_attr_str";
    public const string DexAttribute = "char_attr_dex";
    public const string IntAttribute = "char_attr_int";
    public const string VitAttribute = "char_attr_vit";
    public const string StmAttribute = "char_attr_stm";
    public const string ConfirmAllocation = "char_confirm_allocation";
    public const string HintConfirmAllocation = "char_confirm_allocation_hint";
}
