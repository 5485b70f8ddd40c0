using System.Numerics;

namespace Client;

/// <summary>
/// The state of MainPage.cs, .xaml, .ExchangePackets, .ActionsAndInventory and .TitleActions
/// (entities and target, auto-walk, chat, combat, items, notices, title menu), the second names
/// those files use, and the helpers they call.
/// </summary>
public partial class MainPage
{
    public static MainPage? Instance { get; private set; }
    /// <summary>Set while the server connection is lost; walking, target speech and keys stop.</summary>
    public static bool ConnectionLost { get; set; }

    /// <summary>Gives keyboard focus back to the page's 1×1 focus catcher, where the game keys arrive.</summary>
    public void FocusCatcher() => GlobalFocusCatcher?.Focus();

    // ---- Entities, target and player state ----
    private readonly List<MapEntity> _mapEntities = new();
    private List<MapEntity> localEntities => _mapEntities;
    private MapEntity? currentTargetEntity { get => _currentTarget; set => _currentTarget = value; }
    private string _targetName = string.Empty;
    private string _targetType = Strings.Target.All;
    private bool _focusLocked;
    private bool isPlayerDead;
    /// <summary>A sonar beacon is active (its entity or zone target is set).</summary>
    private bool IsBeaconActive => _navTargetEntity != null || _navTargetZone != null;
    /// <summary>Name of the beacon's entity target.</summary>
    private string BeaconEntityName => _navTargetEntity?.Name ?? string.Empty;
    private MapEntity? _followPlaceholder;             // placeholder of a followed player out of sight

    // ---- Auto-walk (MainPage.cs) ----
    private AutoAction _autoWalkAction;                // kind of the current walk
    private MapEntity? _autoWalkTarget;                // walk target
    private double _arrivalDistance;                   // arrival distance
    private List<(int, int)> _autoWalkPath = new();    // remaining path
    private int _pathTargetX, _pathTargetY;            // target tile when the path was made
    private int _failedStepCount;                      // failed steps in a row
    private string _arrivalSkillId = string.Empty;     // skill to cast on arrival
    private IDispatcherTimer? _autoWalkTimer;

    private void OnAutoWalkTimerTick(object? sender, EventArgs e) => AutoWalkStep();

    private static bool isInRange(int x, int y, int targetX, int targetY, double distanceSquared)
    {
        double dx = targetX - x, dy = targetY - y;
        return dx * dx + dy * dy <= distanceSquared;
    }

    private static bool isWalkable(int x, int y, Dictionary<long, bool> cache)
    {
        long key = ((long)x << 32) + (uint)y;
        if (!cache.TryGetValue(key, out bool walkable))
            cache[key] = walkable = PlayerController.IsPathWalkable(x, y);
        return walkable;
    }

    /// <summary>Stops the beacon navigation and speaks the given language key, if any.</summary>
    private void StopMovement(string langKey)
    {
        StopNavigation(false);
        if (!string.IsNullOrEmpty(langKey))
            ScreenReader.Announce(LangManager.Get(langKey));
    }

    private void OnFollowTargetLost(string name) => PlayError(Strings.Entities.TargetLost);

    private void SetCurrentTarget(string name)
    {
        _targetName = name;
        _currentTarget = _mapEntities.Find(e => e.Name == name);
    }

    private string GetSelectedTargetName() => CurrentTargetName();

    private static string GetCorpseName(string name) =>
        name.StartsWith(Strings.Entities.CorpsePrefix, StringComparison.OrdinalIgnoreCase) ? name[Strings.Entities.CorpsePrefix.Length..] : name;

    // ---- Key handlers of the code panels (MainPage.cs) ----
    private bool IsFocusWithin(VisualElement element) => IsControlFocused(element);
    private bool IsUpKey(VisualElement? element) => element != null && IsControlFocused(element);
    private bool IsOriginalSourceInMenu(VisualElement element, object source) => IsDescendantOf(element, source);
    private bool IsOriginalSourceInControl(VisualElement? element, object source) => element != null && IsDescendantOf(element, source);
    private void FocusSkillsMenuEntry(VisualElement element, int focusRadius, int textFocusRadius, bool force) =>
        ForceFocus(element, focusRadius, textFocusRadius, force);
    // OnSkillsKeyDown works the panel aet (code form) and OnInventoryKeyDown the panel aez.
    private void RestoreSkillsCategories() => SubmitOtpForm();
    private void RestoreInventoryCategories() => SubmitNewPasswordForm();
    private void OnSkillsCategoryCombatClicked(object? sender, EventArgs e) => OnResendOtpClicked(sender!, e);
    private void OnMenuBackClicked(object? sender, EventArgs e) => OnAuthPanelCancelClicked(sender, e);

    // ---- Chat ----
    private readonly List<ChatMessage> chatMessages = new();
    private List<ChatMessage> _chatMessages => chatMessages;
    /// <summary>Chat categories (tabs); index 0 is All.</summary>
    private string[] _chatCats = { Strings.Common.All, Strings.Chat.WhisperKey, Strings.Chat.PartyKey, Strings.Chat.AreaKey, Strings.Chat.GlobalKey, GameProtocol.CHANNEL_STATUS };
    private int _chatCatIndex;
    /// <summary>Message cursor of the category, -1 = at the newest.</summary>
    private int _chatScroll = -1;
    private bool _chatBrowsing;
    private bool _showTimestamps;
    private Action<string>? _chatResult;
    private readonly List<string> _sentChatHistory = new();  // sent lines, newest first
    private int _sentChatHistoryIndex = -1;            // history cursor
    private readonly HashSet<string> _unreadChannels = new();

    private void RefreshChatLog() => OnChatMessageAdded();
    /// <summary>Sends the typed line (afs) to the whisper target (aft) or the selected channel and keeps it in the history.</summary>
    private void OnSendButtonClicked()
    {
        string text = afs.Text ?? string.Empty;
        AddToChatInputHistory(text);
        SendChatText(text, aft.Text ?? string.Empty);
    }
    // A whisper to the target (OpenChatInput's private form "!target "), whatever the tab (mode);
    // opened 100 ms later, as ShowTextInput focuses its entry, so the release of the Enter that
    // chose it does not complete the box at once.
    private void ShowWhisperChat(string mode, string target) =>
        Task.Delay(100).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => OpenChatInput(Strings.PrivateChannel, target)));
    private void AnnounceChat(ChatMessage message, string line) => AnnounceChatLine(message, line);
    private void MarkSystemChannelUnread() => _unreadChannels.Add("System");

    private void AddCombatChatMessage(string text)
    {
        chatMessages.Add(new ChatMessage { Channel = "Combat", Sender = string.Empty, Text = text, Timestamp = DateTime.Now.ToString(Strings.Common.Time) });
        OnChatMessageAdded();
    }

    private void LogStatusMessage(string text)
    {
        chatMessages.Add(new ChatMessage { Channel = GameProtocol.CHANNEL_STATUS, Sender = GameProtocol.SENDER_SYSTEM, Text = text, Timestamp = DateTime.Now.ToString(GameProtocol.TIME_FMT) });
        RefreshChatLog();
    }

    private void ShowStatusNotice(string title, string text)
    {
        ScreenReader.Announce(string.IsNullOrEmpty(title) ? text : title + GameProtocol.SEP_LABEL + text);
        LogStatusMessage(text);
    }

    /// <summary>The messages of one chat category as a menu, newest last.</summary>
    private void ShowChatLog(string category)
    {
        var menu = new GameMenu(LangManager.Get(Strings.Key.ChatCatPrefix + category));
        foreach (var m in chatMessages.Where(x => x.Channel == category))
            menu.AddItem(string.IsNullOrEmpty(m.Sender) ? m.Text : LangManager.Get(m.Sender) + Strings.Label.Colon + m.Text, m.Timestamp, Strings.Act.NoneAction, false);
        if (menu.Items.Count == 0)
            menu.AddItem(LangManager.Get(Strings.Key.ChatEmpty), string.Empty, Strings.Act.NoneAction, false);
        menu.AddItem(LangManager.Get(Strings.Menu.BoardBack), LangManager.Get(Strings.Menu.BoardBackHint), Strings.Act.Back, false);
        OpenGameMenu(menu, true, true);
    }

    /// <summary>Speaks the newest message of the selected category.</summary>
    private void DoChatLast()
    {
        _chatScroll = -1;
        ScrollChat(Strings.Key.ChatScrollDown);
    }

    private void DoChatInput() => OpenChatInput(_chatCats[_chatCatIndex], string.Empty);
    private void DoSelfChatInput() => OpenChatInput(Strings.Chat.WhisperKey, string.Empty);

    /// <summary>Shows a text in the text-input window, where it can be read and copied.</summary>
    private void ShowCaptionWindow(string title, string text) =>
        ShowTextInput(title, title, text, false, _ => { }, null, null, int.MaxValue);

    // ---- Target speech and combat (MainPage.xaml.cs) ----
    private enum NavigationMode { None, AutoWalk, AutoRun, AutoPath, FollowTarget }
    private enum EntityEffect { Hurt, Death }

    private static class ItemEntity
    {
        /// <summary>Key of a map position without items; checked before the "ITEM:" keys.</summary>
        public const string NoGroundTarget = "ITEM:NONE";
    }

    private static readonly Dictionary<string, bool> debugSoundPathCache = new();
    private static readonly Dictionary<string, (string, long)> recentHitKinds = new();
    private NavigationMode navigationMode;
    private bool isTargetSpeechActive;
    private string targetSpeechTargetKey = string.Empty;
    private IDispatcherTimer? targetSpeechTimer;
    private bool announceOwnAttacks = true;
    private bool announceIncomingAttacks = true;
    private long lastLowStaminaSoundAt;
    private GameMenu? deathMenu;
    private Action<string>? textInputCallback;

    private void OnTargetSpeechTimerTick(object? sender, EventArgs e) => RefreshTargetSpeechTimer();

    private void StartTargetSpeechForEntity(MapEntity entity)
    {
        currentTargetEntity = entity;
        StartTargetSpeech(entity.Name);
    }

    private void StartCombatTargetSpeech(MapEntity entity)
    {
        currentTargetEntity = entity;
        StartTargetSpeech(entity.Name);
    }

    private MapEntity? FindNearestTargetEntity() => localEntities.OrderBy(distanceTo).FirstOrDefault();

    private bool IsSameTargetEntity(MapEntity entity) =>
        entity.Name.Equals(targetSpeechTargetKey, StringComparison.OrdinalIgnoreCase);

    private bool TryBuildDebugModeAnnouncementForEntity(MapEntity entity) =>
        !string.IsNullOrEmpty(GetMapAnnouncementItem(entity.Name));

    /// <summary>Restarts a stopped speech timer; true when it had to, so this tick plays no cue.</summary>
    private bool TryEnsureTargetSpeech()
    {
        if (targetSpeechTimer == null || targetSpeechTimer.IsRunning) return false;
        targetSpeechTimer.Start();
        return true;
    }

    private static void PlayTargetSpeechCue(double x, double y) =>
        AudioManager.Play3D("Audio/Ui/target_cue.mp3", new Vector3((float)x, (float)y, 0f), 0.8f, 2f, 40f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);

    /// <summary>Entity keys are "MOB:name#n": the mob's name, localized.</summary>
    private static string GetMobTargetLabel(string key)
    {
        string name = EntityKeyName(key);
        return LangManager.Get(name);
    }

    /// <summary>The sound folder of an entity key is its name without kind and number ("MOB:wolf#3" → wolf).</summary>
    private static string GetSoundFolderForEntity(string key) => EntityKeyName(key);

    private static string EntityKeyName(string key)
    {
        int colon = key.IndexOf(':');
        string name = colon >= 0 ? key[(colon + 1)..] : key;
        int hash = name.LastIndexOf('#');
        return hash > 0 ? name[..hash] : name;
    }

    private static bool IsLocalPlayer(string name) =>
        IsSelf(name) || (name.StartsWith("CHAR:", StringComparison.OrdinalIgnoreCase) && IsSelf(GetMapAnnouncementItem(name)));

    private void ShowEntityHitEffect(string key, string kind, Vector3 position) => ShowEntityEffect(key, EntityEffect.Hurt, position);

    /// <summary>A death shows the entity at 0% health; a hurt leaves it as the health packets report.</summary>
    private void ShowEntityEffect(string key, EntityEffect effect, Vector3 position)
    {
        var entity = localEntities.Find(e => e.Name == key);
        if (entity != null && effect == EntityEffect.Death)
            entity.HpPct = 0;
    }

    private static void ForgetEntityState(string key) => recentHitKinds.Remove(key);

    /// <summary>ENTITYHEALTH: [1] entity key, [2] health percent.</summary>
    private void HandleEntityHealthPacket(string[] ss)
    {
        var entity = localEntities.Find(e => e.Name == ss[1]);
        if (entity != null && int.TryParse(ss[2], out int hp))
            entity.HpPct = hp;
    }

    private static string GetItemPickupSound(string itemId) => GetDebugSoundPath("ITEM:" + itemId, "pickup", "Audio/Ui/gold.mp3");

    private void HandleSkillReward(string first, string second, string third)
    {
        string text = string.Format(LangManager.Get("reward_skill"), first, second, third);
        ScreenReader.Announce(text);
        AddSystemChatMessage(text);
    }

    /// <summary>The vitals are heard, not drawn: the low-health cue follows the new HP.</summary>
    private void UpdateVitalsDisplay() => UpdateLowHealthWarning();

    /// <summary>The status menu: HP, MP and SP with their maxima.</summary>
    private void RefreshStatusMenu(bool keepPosition)
    {
        int index = keepPosition && activeGameMenu != null ? activeGameMenu.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get("menu_status"));
        menu.AddItem(string.Format(LangManager.Get(Strings.Key.StatusBodyFmt), PlayerController.Hp, PlayerController.MaxHp, PlayerController.Mp, PlayerController.MaxMp, PlayerController.Sp, PlayerController.MaxSp), string.Empty, Strings.Act.NoneAction, false);
        menu.AddItem(LangManager.Get(Strings.Menu.BoardBack), LangManager.Get(Strings.Menu.BoardBackHint), Strings.Act.Back, false);
        OpenGameMenu(menu, !keepPosition, !keepPosition);
        if (keepPosition && activeGameMenu != null)
            activeGameMenu.CurrentIndex = Math.Clamp(index, 0, activeGameMenu.Items.Count - 1);
    }

    private void RefreshStatus()
    {
        if (activeGameMenu != null && activeGameMenu.Title == LangManager.Get("menu_status"))
            RefreshStatusMenu(true);
    }

    private void ResetCombatState()
    {
        recentHitKinds.Clear();
        StopAutoWalk(announce: false);
        _currentTarget = null;
    }

    private void CloseDialogOverlay(object? sender, string reason) => OnCustomInputCancelClicked(sender, EventArgs.Empty);
    private void ShowGameMenu(GameMenu menu, bool playSound, bool announce) => OpenGameMenu(menu, playSound, announce);
    private void SuspendGameInput() => InputManager.IsGameMode = false;
    private void FocusTextInputEntry(Task _) => MainThread.BeginInvokeOnMainThread(() => TextInputEntry.Focus());

    // ---- Items, quick keys, inventory upgrades (MainPage.cs, .ActionsAndInventory) ----
    private GameMenu? _invMenu;
    private int _invSel, _invTick;
    private string _invCat = string.Empty;
    /// <summary>The four ward slots of armour (language keys "Ward." + slot).</summary>
    private static readonly string[] SlotNames = { "Fire", "Water", "Wind", "Earth" };
    /// <summary>Ward amount per ward level 0..9.</summary>
    private static readonly double[] WardAmts = { 0, 0.5, 1, 1.5, 2, 2.5, 3, 4, 5, 6 };

    /// <summary>A base stat raised by the enhance factor: 100 with 0.28 gives 128.</summary>
    private static int Sc(int value, float factor) => (int)Math.Round(value * (1 + factor));

    private void RunQuickAction(Action action)
    {
        if (isPlayerDead || !InputManager.IsGameMode) return;
        action();
    }

    private static void UseItem(string slot) => NetworkManager.SendPacket($"USE_ITEM:{slot}");

    /// <summary>Opens the built menu: an instant open is silent, sr speaks it.</summary>
    private void ApplyInvMenu(GameMenu menu, bool instant, bool sr) => OpenGameMenu(menu, !instant, sr);
    private void WireSelectionFeedback() => RefreshGameMenuOverlayVisuals();
    private void UpdateProfile(string message) => LogStatusMessage(message);

    // ---- Game actions (MainPage.ActionsAndInventory HandleAction) ----
    private void PickScanCat(string category) => ScanDirection(category);
    private void ToggleGestureMenu() => ToggleUI(Strings.Key.MotionMenu);

    /// <summary>Walking and running alternate: run is twice the walking speed.</summary>
    private void DoRun() => PlayerController.SpeedMultiplier = PlayerController.SpeedMultiplier > 1.0 ? 1.0 : 2.0;

    private void DoReportPause() => OpenEscapeMenu();
    private void DoWinP1() => ToggleUI(Strings.Key.WinP1);
    private void DoAcc(string actCode) => ToggleUI(actCode);
    private void DoBoardJoin(string actCode) => HandleBoardAction(actCode);

    /// <summary>Attacks a target still on the map; a player only in PK mode.</summary>
    private bool AttackTarget(MapEntity? target)
    {
        if (target == null || !_mapEntities.Contains(target)) return false;
        if (target.Type == Strings.Target.Player && !PlayerController.PkMode) return false;
        AttackEntity(target);
        return true;
    }

    // ---- Notices, auction (MainPage.ExchangePackets.cs) ----
    private readonly List<string[]> _auctionEntries = new();  // auction rows
    private string _auctionInventoryShopKey = string.Empty;  // shop of the auction inventory

    /// <summary>MSG_INFO: [1] language key, [2..] its arguments; spoken and logged.</summary>
    private void HandleInfoPacket(string[] parts)
    {
        if (parts.Length < 2) return;
        string text = FormatServerMsg(parts[1], parts.Skip(2).ToArray());
        ScreenReader.Announce(text);
        LogStatusMessage(text);
    }

    private static string FormatAuctionDetail(string detail) =>
        string.Join(GameProtocol.SEP_SPACE, detail.Split('^').Select(FormatServerArg));

    private static string CoinBalanceText() => PlayerController.Coins.ToString(GameProtocol.FORMAT_D);

    private static bool IsAuctionable(ClientInventoryItem item)
    {
        var template = ClientItemManager.GetTemplate(item.ItemId);
        return template != null && !item.IsEquipped && !item.Bound && !template.Bound;
    }

    private static int AuctionOrder(ClientInventoryItem item) => item.SlotIndex;

    private void AnnounceMenuItem() => AnnounceCurrentMenuItem();

    /// <summary>Checks the typed quantity (1..cap), then asks to confirm the purchase (MainPage.ShopFollowPets).</summary>
    private void SubmitAuctionQuantity(string shopKey, string itemId, long price, long cap, string input)
    {
        if (!long.TryParse((input ?? string.Empty).Trim(), out long quantity) || quantity < 1 || quantity > cap)
        {
            AudioManager.Play2D(GameProtocol.SND_CLOSE, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(GameProtocol.TXT_NO_COINS));
            return;
        }
        ConfirmPurchase(shopKey, itemId, price, (int)quantity);
    }

    // ---- Title menu and panels (MainPage.TitleActions.cs) ----
    private const string CharacterConverterKey = "CharacterEntryTextConverter";
    private const string CharacterBindingPath = ".";
    private const string DeleteCharacterText = "X";
    private const string DeleteCharacterDescription = "delete_character";
    private const string MainMenuStackName = "MainMenuPanel";
    private const string RegisterEmailEntryName = "RegEmailEntry";
    private const string RegisterPasswordEntryName = "RegPassEntry";
    private const string RegisterConfirmEntryName = "RegConfirmEntry";
    private const string ForgotEmailEntryName = "ResetEmailEntry";
    private const string SfxPlay = "Audio/Ui/play.mp3";
    private const string SfxOpen = "Audio/Ui/popup.mp3";
    private const string SfxNav = "Audio/Ui/nav.mp3";
    private const string SfxConfirm = "Audio/Ui/confirm.mp3";

    private bool _isServerDropdownOpen;
    private bool _isAccountListVisible;
    private bool _isReturningFocus;
    private bool _isChoosingLanguage;
    private List<string> _savedAccounts => AccountStorageManager.EmailList;
    private int _selectedMenuIndex { get => mainMenuIndex; set => mainMenuIndex = value; }
    private int _languageIndex;
    private readonly string[] _languageCodes = { "en", "th" };
    private readonly string[] _languageNames = { "English", "ไทย" };

    // The action router tries these in turn; areas the client has no menu of claim nothing.
    private bool HandleCharacterAction(string? action) => false;
    private bool HandleSetsAction(string? action) => false;
    private bool HandleHouseAction(string? action) => false;
    private bool HandleRankingAction(string? action) => false;
    private bool HandleMarketAction(string? action) => false;
    private bool HandleSettingsAction(string? action) => false;
    private bool HandleChatAction(string? action) => false;
    private bool HandleQuestAction(string? action) => false;
    private bool HandleMailAction(string? action) => action != null && HandleMailNetworkAction(action);
    private bool HandleInventoryActionWrapper(string action) => HandleItemActionMenuClick(action);
    private bool HandleProfileMenuActionWrapper(string action) => HandlePlayerOptionsAction(action);
    /// <summary>The profile button: the named player's profile, or the own one when no name follows.</summary>
    private void HandleProfileAction(string action)
    {
        string name = action[CultureKeys.BtnProfile.Length..];
        ShowPlayerProfile(name.Length > 0 ? name : PlayerController.CharName);
    }

    private void HandleHudMenuAction(string action)
    {
        string ui = action[CultureKeys.HudMenuPrefix.Length..];
        if (IsKnownUIAction(ui)) ToggleUI(ui);
    }

    private void HandleFriendEntryAction(string action) => HandleFriendManagerAction(action);
    private void HandleMarketItemAction(string action) => HandleBoardAction(action);
    private void HandleShopItemAction(string action) => HandleShopAction(action);
    private void HandleGuildMemberAction(string action) => HandleGuildAction(action);
    private void OpenEscapeMenu_Friends() => ShowFriendManagerMenu();
    private void OpenEscapeMenu_Inventory() => OpenInventoryMenu();
    private void OpenEscapeMenu_Map() => OpenMapNavigationMenu();

    /// <summary>The panels are game menus: hiding one closes the open menu.</summary>
    private void SetMenuVisible(bool visible, Action? open)
    {
        if (visible) open?.Invoke();
        else CloseGameMenu(true);
    }

    private void SetGuildMenuVisible(bool visible) => SetMenuVisible(visible, () => HandleGuildAction(MenuAction.OpenRankingsMenu));
    private void SetFriendsMenuVisible(bool visible) => SetMenuVisible(visible, () => ShowFriendManagerMenu());
    private void SetShopMenuVisible(bool visible) => SetMenuVisible(visible, null);
    private void SetHouseMenuVisible(bool visible) => SetMenuVisible(visible, null);
    private void SetSettingsMenuVisible(bool visible) => SetMenuVisible(visible, OpenOptionsMenu);
    private void SetMarketMenuVisible(bool visible) => SetMenuVisible(visible, () => HandleBoardAction(MenuAction.OpenMarket));

    /// <summary>The warm-up overlay doubles as the loading screen.</summary>
    private void SetLoading(bool loading) => WarmupOverlay.IsVisible = loading;

    private void ReturnToMainMenu()
    {
        CloseGameMenu(false);
        InputManager.IsGameMode = false;
        OpenMainMenu(true);
        SetLoading(false);
    }

    private void AnimateIn(VisualElement? element, int focusRadius, int textFocusRadius, bool force)
    {
        if (element != null) ForceFocus(element, focusRadius, textFocusRadius, force);
    }

    /// <summary>Shows the saved accounts: the title menu reads them (Up/Down) instead of the login form.</summary>
    private void ScrollToList(object? sender)
    {
        _isAccountListVisible = true;
        FocusCatcher();
    }

    private void UpdateStatusText(object? sender, string text)
    {
        if (!string.IsNullOrEmpty(text)) ScreenReader.Announce(text);
    }

    private void FocusChatEntry() => _chatEntry.Focus();
    private void ConfirmLanguageSelection() { ApplySelectedLanguage(); SaveUserConfig(); }
    private void ExitLanguageSelection() => _isChoosingLanguage = false;
    private void UpdateNavigationState() => UpdateUIFocusTabStops();
    private void OpenSettingsMenu(bool fromGame) => OpenOptionsMenu();
    private void RefreshMenuTexts(bool announce, object? sender)
    {
        ApplyMainMenuTexts();
        if (announce) ScreenReader.Announce(mainMenuData[mainMenuIndex]);
    }

    /// <summary>Moves the language choice, wrapping at the ends, and reads it.</summary>
    private void StepLanguage(int delta)
    {
        _languageIndex = (_languageIndex + delta + _languageCodes.Length) % _languageCodes.Length;
        ScreenReader.Announce(_languageNames[_languageIndex]);
    }
}
