namespace Client;

/// <summary>
/// Named strings of the MainPage partials (nested by area): language keys, chat channel keys,
/// packet prefixes, action ids, sound paths and label separators. LangManager.Get returns the key
/// itself for a missing text, so the "missing" markers below are the forms that test matches.
/// Note: MainPage.Prompts reads a flat <c>Strings.Chat</c> text, which cannot sit beside the nested
/// class <see cref="Chat"/>; its text is <see cref="Chat.Title"/>.
/// </summary>
public static class Strings
{
    public static class Common
    {
        /// <summary>The "all" chat channel key: the first entry of the channel list (index 0 is the All tab).</summary>
        public const string All = "all";
        public const string Empty = "";
        /// <summary>getEntityName compares with MissingPrefix + key + MissingSuffix: a missing text is the key itself.</summary>
        public const string MissingPrefix = "";
        public const string MissingSuffix = "";
        public const string System = "chat_sender_system";
        public const string Time = "HH:mm";
    }

    public static class Chat
    {
        public const string Title = "chat";
        // Forced: the chat tab list holds these keys, and MainPage.AccountKeysAndChat's receive chain compares the
        // selected tab with fx.cay/cba/cbc (`_chatCats[_chatCatIndex] == fx.cay()`) where SendChatText compares it
        // with these (in SendChatText's order: party, area, global).
        public static readonly string AreaKey = c.fx.cba();
        public static readonly string GlobalKey = c.fx.cbc();
        public static readonly string PartyKey = c.fx.cay();
        public const string WhisperKey = "whisper";
        /// <summary>{0} text, {1} position, {2} count.</summary>
        public const string HistoryEntry = "chat_history_entry";
        public const string Usage = "chat_whisper_usage";
    }

    public static class Classes
    {
        public const string Warrior = "Warrior";
    }

    public static class Commands
    {
        /// <summary>Outgoing prefixes followed by an entity name, like the "sa " attack.</summary>
        public const string Click = "cl ";
        public const string Summon = "su ";
        /// <summary>Message type of the incoming sound notice.</summary>
        public const string Sound = "SOUND";
    }

    public static class Entities
    {
        public const string Blocked = "entity_blocked";
        public const string CorpsePrefix = "corpse_";
        /// <summary>5 characters: getEntityName and InteractWith strip it with Substring(5).</summary>
        public const string NpcPrefix = "npc__";
        public const string Gone = "entity_gone";
        public const string SummonSelf = "entity_summon_self";
        public const string TargetLost = "entity_target_lost";
        public const string TooFar = "entity_too_far";
        public const string WalkingTo = "entity_walking_to";
        public const string WhisperNoTarget = "chat_whisper_no_target";
    }

    public static class Movement
    {
        public const string Cancelled = "movement_cancelled";
    }

    public static class Potions
    {
        public const string Health = "potion_health";
    }

    public static class Sounds
    {
        public const string Kill = "Kill";
        public const string Arrived = "Arrived";
        public const string Hit = "Hit";
        /// <summary>{0} victim, {1} killer, {2} experience name.</summary>
        public const string KillMessage = "sound_kill_message";
        public const string ArrivedMessage = "sound_arrived_message";
        public const string HitMessage = "sound_hit_message";
        public const string ExpPrefix = "exp_";
    }

    /// <summary>Menu action ids and the InvUpdated action codes (matched in a switch, so constants).</summary>
    public static class Act
    {
        public const string ActUI = "act_ui";
        public const string Back = "inv_back";
        public const string NoneAction = "none";
        /// <summary>HandleSlotCat splits action ids on '|' and expects Packet.Inv first.</summary>
        public const string Inv = Packet.Inv + "|";
        public const string EquipError = "equip_error";
        public const string EquipOk = "equip_ok";
        public const string UnequipOk = "unequip_ok";
        public const string EnhanceOk = "enhance_ok";
        public const string WardOk = "ward_ok";
        public const string HellSlainOk = "hell_slain_ok";
    }

    public static class Asset
    {
        public const string ChatGom = "Audio/Ui/inv_use.mp3";
        /// <summary>Sound of an InvUpdated action: ChatInvPrefix + action + Gom.</summary>
        public const string ChatInvPrefix = "Audio/Ui/inv_";
        public const string Gom = ".mp3";
    }

    public static class Gyro
    {
        /// <summary>Ward gem id: AddonPrefix + lower-case slot name + AddonSuffix.</summary>
        public const string AddonPrefix = "ward_gem_";
        public const string AddonSuffix = "_01";
        public const string ElemGrade = "Elem.Grade";
    }

    public static class Item
    {
        public const string EnhanceIdMid = "we_enhancement_mid_01";
        public const string EnhanceIdHigh = "we_enhancement_high_01";
    }

    public static class Key
    {
        // Action codes handled by HandleAction.
        // The where-am-I codes are InputManager's C, V and R actions, which the movement tutorial (step 2:
        // move, turn, V, C) and step 4 (R, inventory) present beside moving and turning.
        public const string CurrentPosition = "Terrain";
        public const string Copy = "Copy";
        public const string Paste = "Paste";
        public const string Facing = "DetailDown";
        public const string CheckStatus = "DetailUp";
        public const string FocusLock = "FocusLock";
        public const string Attack = "Attack";
        // MainPage.OptionsAndBindings's controls list binds "target" to T and "target_list" to
        // Shift+T, which InputManager raises as Mail and ActionShiftT: they step the target type
        // forward and back.
        public const string TargetTypeToggle = "Mail";
        public const string TargetTypeToggleRev = "ActionShiftT";
        public const string MotionMenu = "MotionMenu";
        /// <summary>7 characters: HandleAction passes actCode[7..] on as the scan category.</summary>
        public const string ScanPref = "ScanCat";
        public const string Posture = "Posture";
        public const string ChatChannel = "ChatChannel";
        // The chat keys: MainPage.OptionsAndBindings's controls list binds "chat" to Tab and lets it take the
        // shifted Tab too, which InputManager raises as ActionTabShifted (plain Tab opens skills);
        // Page Up / Page Down step through the chat channels.
        public const string ChatCatPrev = "ActionPageUp";
        public const string ChatCatNext = "ActionPageDown";
        public const string ChatScrollUp = "ChatScrollUp";
        public const string ChatScrollDown = "ChatScrollDown";
        public const string Run = "Run";
        public const string Talk = "Talk";
        public const string ChatLast = "ChatLast";
        public const string Caption = "ActionTabShifted";
        public const string ChatTab = "ChatTab";
        public const string ReportPause = "ReportPause";
        public const string WinP1 = "WinP1";
        public const string BoardJoin = "BoardJoin";

        // Language keys and their fallbacks.
        public const string Degrees = "unit_degrees";
        /// <summary>Compared with LangManager.Get(Degrees): a missing text is the key itself.</summary>
        public const string DegreesMissing = Degrees;
        public const string DegreesFallback = "°";
        public const string FacingTitle = "facing_title";
        public const string DirPrefix = "dir_";
        /// <summary>{0} HP, {1} max HP, {2} MP, {3} max MP, {4} SP, {5} max SP.</summary>
        public const string StatusBodyFmt = "status_body";
        public const string AttackHpFmt = "attack_target_hp";
        public const string TargetTypePrefix = "target_type_";
        public const string TargetTypeMissing = "[";
        public const string TargetTypeTitle = "target_type_title";
        /// <summary>The All chat category, the first of the category list.</summary>
        public const string ChatCatAll = Common.All;
        public const string ChatCatPrefix = "chat_cat_";
        public const string ChatEmpty = "chat_empty";
        /// <summary>Compared with LangManager.Get(ChatEmpty): a missing text is the key itself.</summary>
        public const string ChatEmptyMissing = ChatEmpty;
        public const string ChatEmptyFallback = "-";
        public const string CapCopy = "caption_copy";
        public const string MapPrefix = "map_";
    }

    public static class Label
    {
        public const string AngleOpen = " (";
        public const string AngleClose = ")";
        public const string C = ", ";
        public const string Colon = ": ";
        public const string Sep = ", ";
        public const string MissingPrefix = "[";
        public const string TimestampOpen = " [";
        public static string Armor() => "Armor";
        public static string Plus() => " +";
    }

    public static class Menu
    {
        public const string BoardBack = "menu_back";
        public const string BoardBackHint = "menu_back_hint";
        public const string BoardTitle = "menu_inventory_title";
        public const string EnhanceMaxed = "menu_enhance_maxed";
        public const string EnhanceOk = "menu_enhance_ok";
        public const string EnhanceStoneFmt = "menu_enhance_stone";
        public const string EquipEvent = "menu_equip_event";
        public const string EquipOk = "menu_equip_ok";
        public const string HellSlainOk = "menu_hell_slain_ok";
        public const string InvEnhanceFmt = "menu_inv_enhance";
        public const string InvNothingToUse = "menu_inv_nothing_to_use";
        public const string InvSelectTitle = "menu_inv_select_title";
        public const string InvWardFmt = "menu_inv_ward";
        public const string ItemOptionsTitle = "menu_item_options_title";
        public const string UnequipOk = "menu_unequip_ok";
        public const string WardFmt = "menu_ward";
        public const string WardOk = "menu_ward_ok";
        public const string WardSlotMax = "menu_ward_slot_max";
    }

    public static class Packet
    {
        /// <summary>Action prefix handed to DoAcc.</summary>
        public const string Acc = "Acc";
        public const string Inv = "Inv";
        public const string InvUse = "InvUse";
        /// <summary>Action ids "InvUse|slot|kind": HandleSlotCat splits them on '|'.</summary>
        public const string Invuse = InvUse + "|";
        public const string EnhanceInv = "|enhance";
        public const string WardInv = "|ward_";
        public const string InvQb = "INV_UPGRADE|";
        public const string InvUpdated = "INV_UPDATED";
        public const string FocusLock = "FOCUS_LOCK";
        public const string Sit = "SIT";
    }

    public static class Pref
    {
        public const string TargetType = "TargetType";
    }

    public static class Sound
    {
        public const string Edge = "Audio/Ui/edge.mp3";
        public const string Error = "Audio/Ui/error.mp3";
    }

    /// <summary>MapEntity.Type values and the target-type cycle.</summary>
    public static class Target
    {
        public const string All = "all";
        public const string Player = "player";
        public const string Npc = "npc";
        public const string Monster = "monster";
        public const string Item = "item";
    }

    /// <summary>Ground audio of MainPage.FocusAndKeys's CheckGroundAudio.</summary>
    public static class MainPage
    {
        /// <summary>The kind GetTilesetAudioPath is asked for.</summary>
        public const string GroundAudioKind = "ground";
        /// <summary>The fallback handed to GetTilesetAudioPath: getting it back means no sound.</summary>
        public const string CheckGroundAudio = "no_ground_audio";
    }

    /// <summary>Console texts of MainPage.FocusAndKeys's ForceFocus.</summary>
    public static class Debug
    {
        public const string ForceFocusNullTarget = "ForceFocus: no target";
        public const string ForceFocusRequestDebugOutput = "ForceFocus:";
        public const string NullPanel = "none";
    }

    public static class Input
    {
        /// <summary>
        /// Key tokens MainPage.FocusAndKeys hands to the menu and account-menu routines. The
        /// arrows, Enter and Escape are the fx tokens MainPage.AccountKeysAndChat hands to the same
        /// routines (NavigateModalByKey, MoveCharacterSelectionByKey, AdjustCharacterEntryByKey,
        /// NavigateLogin compare with fx.cta/csz/csy/cst/cwa/cwc), so both routers reach them
        /// alike.
        /// </summary>
        public static class Access
        {
            public static readonly string UP = c.fx.cta();
            public static readonly string DOWN = c.fx.csz();
            public static readonly string LEFT = c.fx.csy();
            public static readonly string RIGHT = c.fx.cst();
            public static readonly string ENTER = c.fx.cwa();
            public static readonly string ESCAPE = c.fx.cwc();
            // MainPage.AccountKeysAndChat pairs cvv with cwa as Space with Enter (RouteCharacterSelectKey: "cwa() || cvv()").
            public static readonly string SPACE = c.fx.cvv();
            public const string DELETE = "DELETE";
            public const string CTRLLEFT = "CTRLLEFT";
            public const string CTRLRIGHT = "CTRLRIGHT";
            public const string AltKey = "ALT";
            public const string IWindowToggle = "F";
        }
    }

    /// <summary>
    /// Shortcut ids MainPage.FocusAndKeys hands to HandleAction; MainPage.AccountKeysAndChat hands it
    /// the same keys' fx.bxw, bxx, bxu, bxv, bxt, so they are those tokens.
    /// </summary>
    public static class Shortcuts
    {
        public static readonly string PageUp = c.fx.bxw();
        public static readonly string PageDown = c.fx.bxx();
        public static readonly string Home = c.fx.bxu();
        public static readonly string End = c.fx.bxv();
        public static readonly string Backslash = c.fx.bxt();
    }

    // ---- Flat names of MainPage.Prompts (its chat title is Chat.Title) ----
    public const string ChatTarget = "chat_target";
    public const string PrivateMessage = "chat_private_message";
    /// <summary>The whisper mode key of SendChatText.</summary>
    public const string PrivateChannel = Chat.WhisperKey;
    public const string ChatLabelSeparator = " - ";
    public const string ChatLabelSuffix = ":";
    public const string ChatAnnounceSeparator = " ";
    public const string Space = " ";
    /// <summary>
    /// "!" + target + " " is the whisper form SendChatText parses (text.StartsWith('!'), split at
    /// the first space); OpenChatInput widens MaxLength by these two characters.
    /// </summary>
    public const string PrivateMessagePrefix = "!";
    public const string PrivateMessageSeparator = " ";
    public const string ItemTextTitle = "item_text_title";
    public const string ItemTextMessage = "item_text_message";
    /// <summary>The cancel label MenuEngine reads as a cancel row.</summary>
    public const string Cancel = "cancel";
    /// <summary>Stripped before a typed quantity is parsed, so "1,500" reads as 1500.</summary>
    public const string ThousandsSeparator = ",";
    public const string NumberFormat = "N0";
    public const string ErrorSound = global::Client.Sounds.Error;
    public const string InvalidQuantity = "invalid_quantity";
    /// <summary>{0} maximum.</summary>
    public const string QuantityAboveMaximum = "quantity_above_maximum";
    /// <summary>{0} maximum.</summary>
    public const string PurchaseAboveMaximum = "purchase_above_maximum";
    public const string ConfirmPurchase = "confirm_purchase";
    /// <summary>{0} item, {1} quantity, {2} units, {3} price.</summary>
    public const string ConfirmPurchaseText = "confirm_purchase_text";
    public const string ItemTextPacket = "itx ";
    /// <summary>menu_confirm/menu_cancel ids make the purchase menu a confirm/cancel request.</summary>
    public const string BuyCommand = "menu_confirm_buy|";
    public const string BuyCommandSeparator = "|";
    public const string CloseMenuCommand = "menu_cancel";
    /// <summary>Spoken as it is (MainPage.Prompts AnnouncePartyMember).</summary>
    public const string PartyMemberNotFound = "Party member not found.";
    public const string MainThreadLagPrefix = "[LAG] main thread waited ";
    public const string MainThreadLagSuffix = " ms";
}
