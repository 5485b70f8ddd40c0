using System.Diagnostics;
using Constants = Client.Utility.Constants;

namespace Client;

// The fields of MainPage.Navigation, .AccountForms, .CharacterSelect and .ItemAndTitleMenus
// (navigation beacon, scan, account forms, character selection, inventory item actions, title
// menu), and the methods they call.
public partial class MainPage
{
    // ── MainPage.Navigation: navigation beacon ─────────────────────────────
    // Static, because StopNavigation, IsBeaconOutOfReach, OnEntity* and UpdateSonarBeaconDistance
    // are static.

    /// <summary>Zone being navigated to.</summary>
    private static MapZone? _navTargetZone;
    /// <summary>Entity being navigated to.</summary>
    private static MapEntity? _navTargetEntity;
    /// <summary>Zone remembered by StopNavigation(true), resumed by the next toggle.</summary>
    private static MapZone? _savedNavZone;
    /// <summary>Entity remembered by StopNavigation(true), resumed by the next toggle.</summary>
    private static MapEntity? _savedNavEntity;
    /// <summary>Cancels the beep loop of StartSonarBeacon.</summary>
    private static CancellationTokenSource? _beaconLoopCts;
    /// <summary>Milliseconds between two beeps, set from the distance.</summary>
    private static double _beaconIntervalMs = 1500;
    /// <summary>The target is out of reach: the loop plays the out-of-reach tone.</summary>
    private static bool _isTargetOutOfReach;
    /// <summary>Map name when the beacon started.</summary>
    private static string _beaconStartMap = string.Empty;
    /// <summary>Floor (Z) when the beacon started.</summary>
    private static int _beaconStartZ;
    /// <summary>The tracked entity has left the map.</summary>
    private static bool _isNavEntityDespawned;

    // ── MainPage.Navigation: focus, scan, chat request, map menu, text entry

    /// <summary>The focused entity.</summary>
    private MapEntity? _currentTarget;

    /// <summary>Interacting runs the game action c.fx.cig() instead of acting on _currentTarget.</summary>
    private bool _isActionFocused;
    /// <summary>Direction of the last scan; a new direction restarts the cycle.</summary>
    private string _lastScanDirection = string.Empty;
    /// <summary>Index of the entity chosen by the last scan.</summary>
    private int _lastScanIndex;
    /// <summary>Entities already announced in the current scan direction.</summary>
    private readonly HashSet<MapEntity> _announcedScanEntities = new();
    /// <summary>Zones behind the map navigation menu's items, in item order.</summary>
    private readonly List<MapZone> _mapNavZones = new();
    /// <summary>Text typed into the text entry; the entry is active while it is not empty.</summary>
    private string _textEntryBuffer = string.Empty;
    /// <summary>Name of the player the text entry belongs to.</summary>
    private string _textEntryOwner = string.Empty;
    /// <summary>
    /// Keyboard symbol table: a key, the symbol it types, and whether it is the shifted symbol. A
    /// value type, so FirstOrDefault(...).Sym is null, not a throw, when no entry matches.
    /// </summary>
    private (string Ch, string Sym, bool Upper)[] _keySymbolTable = [];

    /// <summary>Language key of an entity name: the name itself, whose text LangManager holds.</summary>
    private static string EntityNameKey(string name) => name;

    /// <summary>Spoken label of a pet: its owner label and its name.</summary>
    private static string PetLabelWithOwner(string rawName) => PetOwnerLabel(rawName) + c.fx.bqo() + ParsePetName(rawName).Name;

    /// <summary>Interacting with a player sends the interaction request; with an NPC, walks up and talks.</summary>
    private void InteractWithEntity(MapEntity entity)
    {
        if (!TrySendEntityInteraction(entity))
            WalkToAndInteract(entity);
    }

    /// <summary>
    /// Confirmation prompts of the page (MainPage.Navigation's ShowPromptOnMainThread): a strict modal whose
    /// confirm item runs the action.
    /// </summary>
    private static class PromptManager
    {
        public static void Show(string title, string text, string action, MainPage page) =>
            page.SetModal(page.CreateModalConfirmation(title, action, "NoAction", text), true, true);
    }

    // ── MainPage.AccountForms: ground items ────────────────────────────────────────────

    private static readonly object _groundItemSyncLock = new();
    /// <summary>Items lying on the ground, by name.</summary>
    private static readonly Dictionary<string, MapEntity> _activeGroundItems = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Names of the ground items whose loop is playing.</summary>
    private static readonly HashSet<string> _aliveGroundItemTags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Names of the ground items spawned on the map.</summary>
    private static readonly HashSet<string> _spawnedTags = new(StringComparer.OrdinalIgnoreCase);

    private static double DistanceSquared(MapEntity item, int x, int y) =>
        (item.PX - x) * (item.PX - x) + (item.PY - y) * (item.PY - y);

    // ── MainPage.AccountForms: queued sounds ───────────────────────────────────────────

    private int _soundGeneration;
    private readonly List<string> _soundQueue = new();

    // ── MainPage.AccountForms: account forms ───────────────────────────────────────────

    private string _pendingEmail = string.Empty;
    private string _pendingPassword = string.Empty;
    private string _otpFlowAction = string.Empty;
    private string _verifiedResetOtp = string.Empty;
    private string _pendingOtpEmail = string.Empty;
    private string _resendCooldownKey = string.Empty;
    private DateTime _resendCooldownUntil;
    /// <summary>Requests sent since the current account flow began.</summary>
    private readonly List<string> _recentClientRequests = new();
    private string _savedEmail = string.Empty;
    private string _savedPassword = string.Empty;
    private string _registerEmail = string.Empty;
    private string _registerPassword = string.Empty;
    private string _registerPasswordRepeat = string.Empty;
    private string _postOtpResetEmail = string.Empty;
    private string _currentOtp = string.Empty;
    private string _newPassPhase1 = string.Empty;
    private string _newPassPhase2 = string.Empty;
    private bool _rememberMe;

    private void OpenMenu(GameMenu menu, bool playSound, bool announce) => OpenGameMenu(menu, playSound, announce);

    /// <summary>The new-password menu's submit: SubmitNewPasswordForm on the menu's fields.</summary>
    private void ExecuteNewPassSubmit()
    {
        if (FindByName(AppConstants.AuthNewPassPhase1Entry) is Microsoft.Maui.Controls.Entry first) first.Text = _newPassPhase1;
        if (FindByName(AppConstants.AuthNewPassPhase2Entry) is Microsoft.Maui.Controls.Entry second) second.Text = _newPassPhase2;
        SubmitNewPasswordForm();
    }

    // ── MainPage.CharacterSelect: login, character selection and creation ─────────────────

    /// <summary>Login email and third login field (cleared with the other login fields on logout).</summary>
    private string _loginEmail = string.Empty;
    private string _loginExtraField = string.Empty;
    /// <summary>Cursor in the character selection list.</summary>
    private int _characterMenuIndex;
    /// <summary>Delete is armed for the focused character.</summary>
    private bool _isDeleteCharacterArmed;
    /// <summary>Chosen gender, hair style and hair type of the character being created.</summary>
    private string _newCharGender = string.Empty;
    private string _newCharHairStyle = string.Empty;
    private string _newCharHairType = string.Empty;
    /// <summary>When BeginGame was sent (UTC); party joins shortly after it are not announced.</summary>
    private DateTime _enteredWorldAt;
    /// <summary>The inquiry was opened from the escape menu.</summary>
    private bool _isInquiryFromEscapeMenu;
    /// <summary>The built-in UI action handlers are registered.</summary>
    private bool _builtInUiActionsRegistered;
    /// <summary>Spoken texts of the register panel's fields, and the focused one.</summary>
    private string[] _registerFieldTexts = new string[4];
    private int _registerFieldIndex;
    /// <summary>Reset when the character creation form is left.</summary>
    private readonly Stopwatch _charCreationStopwatch = new();
    /// <summary>The bank was unlocked in this session.</summary>
    private bool IsBankSessionAuthorized { get; set; }

    /// <summary>Handlers of UI actions (_menuActionHandlers in MainPage.Menu.cs).</summary>
    private static readonly Dictionary<string, Action<MainPage>> ModalActionRegistry = new();
    private static Dictionary<string, Action<MainPage>> _menuActionHandlers => ModalActionRegistry;

    private void SetModal(GameMenu menu, bool playSound, bool announce) => OpenGameMenu(menu, playSound, announce);

    private void CloseModal(bool playSound) => CloseGameMenu(playSound);

    private void ShowTextEntry(string title, string prompt, string text, bool isPassword, Action<string> callback, string confirmText, string cancelText, int maxLength) =>
        ShowTextInput(title, prompt, text, isPassword, callback, confirmText, cancelText, maxLength);

    private void StopCurrentItemReadout() => ScreenReader.CancelSpeech();

    private void UpdateModalUi() => RefreshGameMenuOverlayVisuals();

    private void UpdateModalAccessibility() => AnnounceCurrentMenuItem();

    private void ExecuteMenuAction(string actionId)
    {
        // MainPage.AccountForms's account menus, and MainPage.CharacterSelect's creation menus while a character is made.
        if (ExecuteCustomAction(actionId)) return;
        if (_isCreatingCharacter) { HandleSelectionMenuAction(actionId); return; }
        if (HandleOptionsMenuAction(actionId)) return;
        if (!HandleWorldMenuAction(actionId) && !HandleItemMenuAction(actionId) && !HandleExchangeMenuAction(actionId)) OnMenuItemClicked(actionId);
    }

    /// <summary>The achievements list only reads: confirm and back close it.</summary>
    private void HandleAchievementsNavigation(string action)
    {
        if (action == "UI_CONFIRM" || action == "UI_BACK")
            CloseModal(true);
    }

    /// <summary>
    /// The skills menu is the page's magic list: an F key there binds the skill row to it; a number-pad
    /// key on an inventory row binds the item (the menus name the key NUMBERPADn, AssignNumberHotkey reads NumPadn).
    /// </summary>
    private bool HandleMagicListNavigation(string action) =>
        AssignFunctionHotkey(action) || AssignNumberHotkey(action.Replace("NUMBERPAD", "NumPad"));

    private bool IsAnyModalActivityPanelVisible() => IsAnyDialogVisible();

    /// <summary>The open modal is the one the action opens, so the action closes it.</summary>
    private bool TryDispatchManagedUiAction(GameMenu menu, string action) => IsActiveExclusiveMenu(menu, action);

    /// <summary>OnMenuItemClicked runs a registered handler first, then the built-in actions.</summary>
    private void OpenUIAction(string action) => OnMenuItemClicked(action);

    private void OpenStatsUi(MainPage page) => page.ShowExpMenu(false);
    private void OpenFriendsUi(MainPage page) => page.ShowFriendManagerMenu();
    private void OpenMapUi(MainPage page) => page.OpenMapNavigationMenu();
    private void OpenInventoryUi(MainPage page) => page.OpenInventoryMenu();
    // The page has no achievements, quests, mail, skills or bank screen to open.
    private void OpenAchievementsUi(MainPage page) { }
    private void OpenQuestsUi(MainPage page) { }
    private void OpenMailUi(MainPage page) { }
    private void OpenSkillsUi(MainPage page) { }
    private void OpenBankUi(MainPage page) { }

    /// <summary>Keys go back to the page once the character list is showing.</summary>
    private void OnCharacterSelectionShown(Task _) => MainThread.BeginInvokeOnMainThread(FocusCatcher);

    /// <summary>Keys go to the game once the world is entered.</summary>
    private void OnGameStartDelayElapsed(Task _) => MainThread.BeginInvokeOnMainThread(ReturnFocusToGame);

    /// <summary>Turns the creation card back to its front.</summary>
    private static Task AnimateCardFlipToBack(View card)
    {
        if (card != null) card.RotationY = 0;
        return Task.CompletedTask;
    }

    /// <summary>Hides the chat box; the keys go back to the game.</summary>
    private void CloseChatBoxUI()
    {
        if (afq != null) afq.IsVisible = false;
        SetGameMode(true, null);
    }

    /// <summary>The looping sounds placed at ground items are stopped and forgotten.</summary>
    private void ClearSoundPoses() => ClearGroundItems();

    /// <summary>The login screen is the title menu.</summary>
    /// <summary>
    /// The login page (logout): character select ends and the title menu's login row opens its
    /// page, with the last account filled in.
    /// </summary>
    private void ShowLoginScreen(bool announce, string message)
    {
        _isCharacterSelectOpen = false;
        adt.IsVisible = false;
        _selectedMenuIndex = 0;
        ActivateSelectedMenuItem();
        if (announce && !string.IsNullOrEmpty(message)) ScreenReader.Announce(message);
    }

    /// <summary>Sends the inquiry: its subject and body texts. Fails when not connected.</summary>
    private bool TrySubmitInquiry(string subjectKey, string bodyKey)
    {
        if (!NetworkManager.IsConnected) return false;
        NetworkManager.SendPacket($"Inquiry#{LangManager.Get(subjectKey)}#{LangManager.Get(bodyKey)}");
        return true;
    }

    // ── MainPage.ItemAndTitleMenus: inventory item actions ──────────────────────────────────

    private const string MenuBackSentinel = "ITEM_MENU_BACK";
    // Parsed with Split('|') and parts[1]: each prefix ends with '|' (ItemDetailsPrefix's ':' too).
    private const string UseItemPrefix = "USE_ITEM|";
    private const string HotkeySelectPrefix = "HOTKEY_SELECT|";
    private const string SellDialogPrefix = "SELL_DIALOG|";
    private const string InspectItemSlotPrefix = "INSPECT_SLOT|";
    private const string BindSelectPrefix = "BIND_SELECT|";
    private const string SlotQuantityPrefix = "SLOT_QUANTITY|";
    /// <summary>The inventory menu's item rows (MainPage.Menu.cs) carry this prefix and the slot ("INV:" + slot).</summary>
    private const string ItemDetailsPrefix = Constants.MENU_ACTION_INSPECT_ITEM_PREFIX;
    private const string ReturnToInventoryAction = "RETURN_TO_INVENTORY";
    // Inventory key actions.
    private const string HotkeysAction = "INV_HOTKEYS";
    private const string AllowSelectAction = "INV_SELECT";
    private const string AllowInspectAction = "INV_INSPECT";
    private const string EquipItemAction = "INV_EQUIP";
    private const string AllowBindAction = "INV_ALLOW_BIND";
    private const string BindItemAction = "INV_BIND";
    private const string BackPackAction = "INV_BACKPACK";
    /// <summary>The inventory menu's main and extra equipment rows (MainPage.Menu.cs).</summary>
    private const string SoulStatusAction = Constants.MENU_ACTION_EQUIP_MAIN;
    private const string OuterParts1Action = Constants.MENU_ACTION_EQUIP_EXTRA;

    /// <summary>The same op MainPage.SkillsAndHotkeys.cs sends for a hotkey's item.</summary>
    private const string UseItemPacketPrefix = "USE_ITEM:";
    /// <summary>Binds a quantity of a slot's stack: op, slot, separator, quantity.</summary>
    private const string SlotQuantityPacketPrefix = "BIND_ITEM:";
    private const string SlotQuantitySeparator = ",";

    private const string CategoryPrefixOpen = " (";
    private const string CategoryPrefixClose = ")";
    private const string ComparisonSeparator = ". ";
    private const string SpeechSeparator = ". ";
    private const string BindQuantityDefaultText = "1";
    private const string ItemCategoryEquipment = "Equipment";

    private const string EquippedLangKey = "item_equipped";
    private const string BindEquippedLangKey = "bind_equipped";
    private const string BindAlreadyBoundLangKey = "bind_already_bound";
    private const string BindQuantityTitleKey = "bind_quantity_title";
    private const string BindQuantityPromptKey = "bind_quantity_prompt";
    private const string BindConfirmTitleKey = "bind_confirm";

    private const string DeniedSound = SoundPaths.Error;
    /// <summary>The menu sounds MainPage.CharacterSelect plays by their literal names.</summary>
    private const string MenuMoveSound = "buy.wav";
    private const string ReturnToInventorySound = MenuMoveSound;
    private const string MenuMusicSound = "menu_theme.mp3";

    /// <summary>The open inventory menu, or null when the active menu is another one.</summary>
    private GameMenu? inventMenu => IsActiveExclusiveMenu(_activeGameMenu, Constants.MENU_ACTION_INVENTORY) ? _activeGameMenu : null;
    /// <summary>The page has no backpack view, so this stays null.</summary>
    private GameMenu? backpackMenu;
    private int savedBackpackIndex;
    /// <summary>The inventory row to come back to (MainPage.Menu.cs saves it in _lastInventoryIndex).</summary>
    private int _lastInventoryIndex = -1;
    private int selectedInventoryIndex { get => _lastInventoryIndex; set => _lastInventoryIndex = value; }

    private void ToggleInventoryMenu(GameMenu menu, bool playSound, bool announce) => OpenGameMenu(menu, playSound, announce);

    private void OpenTextPrompt(string title, string prompt, string text, bool isPassword, Action<string> callback) =>
        OpenTextInput(title, prompt, text, isPassword, callback);

    /// <summary>Item actions go to the item action handler first, then to the page's menu actions.</summary>
    private void HandleMenuClick(string action)
    {
        if (!HandleItemActionMenuClick(action))
            OnMenuItemClicked(action);
    }

    /// <summary>Leaves the item action menu.</summary>
    private void ClearItemActionMenu() => CloseGameMenu(false);

    /// <summary>Asks to confirm binding a quantity of a slot; confirming sends it, cancel returns to the inventory.</summary>
    private void ShowBindConfirmationMenu(int slotIndex, string itemName, int quantity)
    {
        GameMenu menu = CreateModalConfirmation(
            string.Format(LangManager.Get(BindConfirmTitleKey), itemName, quantity),
            $"{SlotQuantityPrefix}{slotIndex}|{quantity}",
            ReturnToInventoryAction);
        ToggleInventoryMenu(menu, true, true);
    }

    /// <summary>A quantity from 1 to the stack size goes on to the confirmation; anything else is refused.</summary>
    private void OnBindQuantityEntered(int slotIndex, ClientInventoryItem item, string itemName, string input)
    {
        if (!int.TryParse(input?.Trim(), out int quantity) || quantity < 1 || quantity > item.Quantity)
        {
            // The item menu was left for the prompt: the inventory comes back (silently) under the message.
            OpenInventoryMenu(true, true, Math.Max(0, selectedInventoryIndex));
            AudioManager.Play2D(DeniedSound, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(BindQuantityPromptKey), item.Quantity));
            return;
        }
        OpenBindConfirmation(slotIndex, itemName, quantity);
    }

    // No code reports a pending equip or unequip, so neither blocks a Use. An enhance stone or a
    // ward gem is used through its target picker (TryCarryOver) instead of the Use packet.
    private bool IsItemQuantityUsing(int slotIndex) => TryCarryOver(slotIndex);
    private bool IsEquippingItem(int slotIndex) => false;
    private bool IsUnequippingItem(int slotIndex) => false;

    private static ClientInventoryItem? GetSoulStatusInventoryItem() => GetSelectedMainEquipItem();
    private static ClientInventoryItem? GetOuterParts1InventoryItem() => GetSelectedExtraEquipItem();

    /// <summary>Offers the number keys as hotkeys for the item on the inventory's current row.</summary>
    private void OpenHotbarAssignMenu(bool playSound)
    {
        GameMenu? inventory = inventMenu;
        if (inventory == null || inventory.CurrentIndex < 0 || inventory.CurrentIndex >= inventory.Items.Count) return;
        string rowAction = inventory.Items[inventory.CurrentIndex].ActionId;
        ClientInventoryItem? item = rowAction.StartsWith(ItemDetailsPrefix) && int.TryParse(rowAction.Substring(ItemDetailsPrefix.Length), out int slot)
            ? Inventory.Find(i => i.SlotIndex == slot)
            : null;
        if (item == null)
        {
            AudioManager.Play2D(DeniedSound, 1f, false, SoundGroup.Sfx);
            return;
        }
        OpenHotkeyKeyMenu(item.ItemId, playSound);
    }

    private void OpenHotkeyKeyMenu(string itemId, bool playSound)
    {
        var menu = new GameMenu(LangManager.Get("PlayerHotkeys"));
        for (int n = 1; n <= 10; n++)
            menu.AddItem(HotkeyDisplayName("N" + n), string.Empty, $"{HotkeySelectPrefix}{itemId}|N{n}");
        menu.AddItem(LangManager.Get("dialog_Cancel"), string.Empty, ReturnToInventoryAction);
        ToggleInventoryMenu(menu, playSound, true);
    }

    /// <summary>
    /// Inventory actions the item handlers leave: a hotkey choice (item, then key) assigns the key;
    /// anything else goes on as a menu click.
    /// </summary>
    private void HandleInventoryExtraAction(string action)
    {
        if (action.StartsWith(HotkeySelectPrefix))
        {
            string[] parts = action.Split('|');
            if (parts.Length >= 3) AssignHotkey("item", parts[1], parts[2]);
            else if (parts.Length == 2) OpenHotkeyKeyMenu(parts[1], true);
            return;
        }
        HandleMenuClick(action);
    }

    // ── MainPage.ItemAndTitleMenus: title menu ──────────────────────────────────────────────

    private int mainMenuIndex;
    private bool subMenuActive;
    private bool pressedSecond;
    private bool allowDoubleLeft;
    /// <summary>Host, join, join by address, register, options, quit.</summary>
    private string[] mainMenuData = new string[6];
    private int subMenuIndex;
    private string[] subMenuOptions = [];
    private string[] subMenuLabels = [];

    // Names the title screen's elements are registered under.
    private const string TitleLabelName = "titleLabel";
    private const string SubtitleLabelName = "subtitleLabel";
    private const string HostHeaderLabelName = "hostHeaderLabel";
    private const string JoinHeaderLabelName = "joinHeaderLabel";
    private const string IpJoinHeaderLabelName = "ipJoinHeaderLabel";
    private const string CreateHeaderLabelName = "createHeaderLabel";
    private const string ExtendHeaderLabelName = "extendHeaderLabel";
    private const string ConnectingHeaderLabelName = "connectingHeaderLabel";
    private const string NameHintLabelName = "nameHintLabel";
    private const string CreateHintLabelName = "createHintLabel";
    private const string ExtendHintLabelName = "extendHintLabel";
    private const string NameBackButtonName = "nameBackButton";
    private const string CreateBackButtonName = "createBackButton";
    private const string ExtendBackButtonName = "extendBackButton";
    private const string ConnectingBackButtonName = "connectingBackButton";
    private const string RegisterBackButtonName = "registerBackButton";
    private const string HostButtonName = "hostButton";
    private const string JoinButtonName = "joinButton";
    private const string ContinueButtonName = "continueButton";
    private const string CreateButtonName = "createButton";
    private const string ExtendButtonName = "extendButton";
    private const string IpJoinButtonName = "ipJoinButton";
    private const string AccountLabelName = "accountLabel";
    private const string AccountRowName = "accountRow";
    private const string OptionsButtonName = "optionsButton";
    private const string AccountBackButtonName = "accountBackButton";
    private const string EmailEntryName = "emailEntry";
    private const string PasswordEntryName = "passwordEntry";
    private const string LoginButtonName = "loginButton";
    private const string RegisterButtonName = "registerButton";

    // Language keys of the title screen.
    private const string TitleLangKey = "s_Title";
    private const string SubtitleLangKey = "s_Subtitle";
    private const string CreateLangKey = "s_Create";
    private const string ExtendLangKey = "s_Extend";
    private const string ConnectingLangKey = "s_Connecting";
    private const string NameHintLangKey = "s_NameHint";
    private const string CreateHintLangKey = "s_CreateHint";
    private const string ExtendHintLangKey = "s_ExtendHint";
    private const string BackLangKey = "s_Back";
    private const string ContinueLangKey = "s_Continue";
    private const string ExtendButtonLangKey = "s_ExtendButton";
    private const string AccountLangKey = "s_Account";
    private const string OptionsButtonLangKey = "Options";
    private const string EmailPlaceholderKey = "s_Email";
    private const string PasswordPlaceholderKey = "s_Password";
    private const string LoginLangKey = "s_Login";
    private const string LoginDescriptionKey = "s_LoginDesc";
    private const string RegisterLangKey = "RegisterClick";
    private const string RegisterDescriptionKey = "s_RegisterDesc";
    private const string CloseLangKey = "s_Close";
    // LangManager.Get returns the key itself for a key it has no text for.
    private const string TitleLangKeyMissing = TitleLangKey;
    private const string OptionsButtonLangKeyMissing = OptionsButtonLangKey;
    private const string LoginLangKeyMissing = LoginLangKey;
    private const string RegisterLangKeyMissing = RegisterLangKey;
    private const string TitleFallback = "Title";
    private const string OptionsButtonFallback = "Options";
    private const string LoginFallback = "Log in";
    private const string RegisterFallback = "Register";

    /// <summary>Keys go back to the page once the title menu is showing.</summary>
    private void OnMainMenuShown(Task _) => MainThread.BeginInvokeOnMainThread(FocusCatcher);

    /// <summary>Stops the map's ambience loops (the five MainPage.GamePackets starts on a map change).</summary>
    private static void StopAmbientSounds()
    {
        for (int i = 1; i <= 5; i++)
            AudioManager.StopSound($"amb/lab{i}.ogg");
    }

    /// <summary>The loading state of MainPage.TitleActions.cs.</summary>
    private void ShowLoadingScreen() => SetLoading(true);

    /// <summary>Back to the title menu: the account panels close as their Cancel buttons close them.</summary>
    private void ShowTitleScreen(string message)
    {
        OnAuthPanelCancelClicked(null, EventArgs.Empty);
        OpenMainMenu(true, message);
    }
}
