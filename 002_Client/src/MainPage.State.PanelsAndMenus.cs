using Client.Utility;

namespace Client;

/// <summary>
/// The state of MainPage.Layout, MainPage.Trade and MainPage.Menu / .SkillsAndHotkeys (code-built
/// panels, the one current menu, trade, escape, duel, inventory, skills and loot menus) under the
/// names they use.
/// </summary>
public partial class MainPage
{
    // Obfuscated names of the code-built UI fields of MainPage.Layout (same declaration order).
    private StackLayout adq => MainMenuPanel;
    private StackLayout adt => CharSelectPanel;
    private StackLayout ady => LoginPanel;
    private Entry aea => txtEmail;
    private Entry aeb => txtPassword;
    private CheckBox aed => chkRememberMe;
    private Button aef => LoginSubmitBtn;
    private Button aeg => CancelBtn1;
    private StackLayout aeh => RegisterPanel;
    private Entry aej => RegEmailEntry;
    private Entry aek => RegPassEntry;
    private Entry ael => RegConfirmEntry;
    private Button aem => RegSubmitBtn;
    private Button aen => CancelBtn2;
    private StackLayout aeo => ResetPassPanel;
    private Entry aeq => ResetEmailEntry;
    private Button aer => RequestOtpBtn;
    private Button aes => CancelBtn3;
    private StackLayout aet => OtpPanel;
    private Entry aev => OtpEntry;
    private Button aew => VerifyBtn;
    private Button aex => ResendOtpBtn;
    private Button aey => CancelBtn4;
    private StackLayout aez => NewPassPanel;
    private Entry afb => NewPassEntry;
    private Entry afc => ConfirmNewPassEntry;
    private Button afd => NewPassSubmitBtn;
    private Button afe => CancelBtn5;
    private StackLayout aff => CharCreatePanel;
    private Entry afh => NewCharNameEntry;
    private Picker afj => AcademyPicker;
    private Picker afl => RolePicker;
    private Picker afn => GenderPicker;
    private Button afo => ConfirmCreateBtn;
    private Button afp => CancelCreateBtn;
    private StackLayout afq => ChatInputPanel;
    // afs is the message entry: MainPage.cs recalls sent lines into it, and MainPage.AccountKeysAndChat steps
    // through them with Up/Down while it has the focus; aft is the whisper target.
    private Entry afs => ChatInputEntry;
    private Entry aft => ChatWhisperTargetEntry;
    private Button afv => ChatCancelBtn;
    private Grid afw => GameMenuOverlay;
    private Grid agb => CustomInputDialog;
    private Entry age => CustomInputEntry;
    private Button agf => CustomInputConfirmBtn;
    private Button agg => CustomInputCancelBtn;

    // Real-named twins of the same elements in the other partials.
    private Label TextInputTitleLabel => CustomInputTitle;
    private Label TextInputPromptLabel => CustomInputDesc;
    private Entry TextInputEntry => CustomInputEntry;
    private Button TextInputConfirmButton => CustomInputConfirmBtn;
    private Button TextInputCancelButton => CustomInputCancelBtn;
    private Grid TextInputOverlay => CustomInputDialog;
    private Grid dialogOverlay => CustomInputDialog;
    private StackLayout ChatInputOverlay => ChatInputPanel;
    private StackLayout chatInputOverlay => ChatInputPanel;
    private StackLayout _chatInputContainer => ChatInputPanel;
    private StackLayout _chatPanel => ChatInputPanel;
    private Entry chatInputEntry => ChatInputEntry;
    private Entry _chatEntry => ChatInputEntry;
    private Entry chatTargetEntry => ChatWhisperTargetEntry;
    private Label chatPromptLabel => ChatInputTitle;
    private StackLayout pnlLogin => LoginPanel;
    private StackLayout _loginLayout => LoginPanel;
    private Entry loginEmailEntry => txtEmail;
    private Entry _emailEntry => txtEmail;
    private Entry txtUser => txtEmail;
    private Entry _loginUserEntry => txtEmail;
    private Entry loginPasswordEntry => txtPassword;
    private Entry _passwordEntry => txtPassword;
    private Entry txtPass => txtPassword;
    private CheckBox rememberMeCheckBox => chkRememberMe;
    private CheckBox _rememberPasswordCheckBox => chkRememberMe;
    private CheckBox chkSaveLogin => chkRememberMe;
    private Button btnLogin => LoginSubmitBtn;
    private Button _loginButton => LoginSubmitBtn;
    private StackLayout pnlAccountCreate => RegisterPanel;
    private StackLayout _createAccountLayout => RegisterPanel;
    private Entry _registerConfirmPasswordEntry => RegConfirmEntry;
    private Button btnRegisterConfirm => RegSubmitBtn;
    private Button _registerConfirmed => RegSubmitBtn;
    private Button btnRegisterCancel => CancelBtn2;
    private StackLayout pnlForgotPassword => ResetPassPanel;
    private StackLayout _forgotPasswordLayout => ResetPassPanel;
    private Entry txtForgotEmail => ResetEmailEntry;
    private Button btnForgotSend => RequestOtpBtn;
    private Button btnForgotBack => CancelBtn3;
    private StackLayout pnlCharSelect => CharSelectPanel;
    private StackLayout containerCharSelect => CharSelectPanel;
    private StackLayout charListContainer => CharContainer;
    private Button layoutEmptyCreateChar => BtnCreateNewCharSlot;
    private Button btnLogoutChar => CharLogoutBtn;
    private StackLayout pnlCreateChar => CharCreatePanel;
    private StackLayout containerCharCreate => CharCreatePanel;
    private StackLayout formContainer_Fixed => CharCreatePanel;
    private Entry entryCharNameForm => NewCharNameEntry;
    private Entry entryCreateCharName => NewCharNameEntry;
    private Picker pickerGender => GenderPicker;
    private Button btnCreateConfirm => ConfirmCreateBtn;
    private Grid pnlMenu => GameMenuOverlay;
    private Button btnMenuBack => GameMenuCloseBtn;

    // ---- MainPage.Layout: start-up, frontend and the code-built panels ----
    private const string C_PLAYER_COORDS_MARKER = "";
    private string _currentAdminAccountName = string.Empty;
    private GameFrontend80? GameFront;
    private GameFrontState GameFrontState = new GameFrontState();

    /// <summary>The App routes the console into the client log file.</summary>
    private void LogToFile(string message) => Console.WriteLine(message);

    private void EnsureGameFocusActive() => FocusCatcher();

    /// <summary>The input entries get their style ids and key handling.</summary>
    private void StyleInputEntries() => ConfigureUiStyle();

    private void SetMiniMapGraphicVisibility(bool visible) => MiniMapOuterBorder.IsVisible = visible;

    // No minimap image manifest ships with the client, so there is nothing to prepare.
    private void PrepareCorrectMiniMapGraphicImageManifest()
    {
    }

    /// <summary>Both academy pickers list "name code"; the code is read back after the last space.</summary>
    private void RefreshAcademyPickerSource()
    {
        var items = (_academyCode ?? Array.Empty<(string Code, string Name)>()).Select(a => $"{a.Name} {a.Code}").ToList();
        AcademyPicker.ItemsSource = items;
        AddCharAcademyPicker.ItemsSource = items;
    }

    /// <summary>Fills the roster bound to the character slots; the initial load starts from an empty roster.</summary>
    private void PopulateRosterFromSource(List<string> names, bool initialLoadBypass)
    {
        if (!initialLoadBypass) _roster.Clear();
        foreach (var name in names) _roster.Add(name);
        CharContainer.BindingContext = _roster;
    }

    private void OpenCharacterSelectionPanel()
    {
        AddCharPanel.IsVisible = false;
        _showingAddCharPanel = false;
        StartCharacterSelection();
    }

    private void SelectedCharacterChangeOnSelectionScreen()
    {
        if (!string.IsNullOrEmpty(_selectedCharacterSlotOnSelectionScreen))
            ScreenReader.Announce(_selectedCharacterSlotOnSelectionScreen);
    }

    /// <summary>One slot of the character list: a border around the character card.</summary>
    private object CreateCharacterSlotTemplate() => new Border { Content = new CharacterCardView() };

    private void HideChatInputPanel() => CloseChatBoxUI();

    // Activating the focus catcher does nothing: it only holds keyboard focus for the game keys.
    private void OnGlobalFocusCatcherClicked(object? sender, EventArgs e)
    {
    }

    private void OnHiddenButtonClicked(object? sender, EventArgs e) => OpenMainMenu(true);

    /// <summary>Cancel on any account panel returns to the main menu panel.</summary>
    private void OnAuthPanelCancelClicked(object? sender, EventArgs e)
    {
        LoginPanel.IsVisible = false;
        RegisterPanel.IsVisible = false;
        ResetPassPanel.IsVisible = false;
        OtpPanel.IsVisible = false;
        NewPassPanel.IsVisible = false;
        MainMenuPanel.IsVisible = true;
        FocusCatcher();
    }

    /// <summary>Typing in a text field keeps the game keys off.</summary>
    private void OnTextInputActivity(object? sender, EventArgs e) => InputManager.IsGameMode = false;

    private void OnCustomInputCompleted(object? sender, EventArgs e) => OnCustomInputConfirmClicked(sender, e);

    /// <summary>Confirms the text input opened by ShowTextInput: the dialog closes, then the callback gets the text.</summary>
    private void OnCustomInputConfirmClicked(object? sender, EventArgs e)
    {
        var callback = textInputCallback;
        string text = CustomInputEntry.Text ?? string.Empty;
        CloseCustomInputDialog();
        callback?.Invoke(text);
    }

    private void OnCustomInputCancelClicked(object? sender, EventArgs e) => CloseCustomInputDialog();

    private void CloseCustomInputDialog()
    {
        textInputCallback = null;
        CustomInputDialog.IsVisible = false;
        FocusCatcher();
    }

    // Menu openers handed to the game frontend.
    private void OpenGameChatInputDialog() => OpenChatInput(string.Empty, string.Empty);
    private void OpenGameInventoryMenu() => OpenInventoryMenu();
    private void OpenGameEquipmentModMenu() => OpenInventoryMenu();
    private void OpenGameModuleMenu() => OpenEscapeMenu();
    // Nothing in the client says what these three open; they open nothing.
    private void OpenGameSanitizeMenu() { }
    private void OpenShortNumberInputDialog() { }
    private void OpenGameLootMenu() { }

    // ---- Menus: one current menu under every name the partials use ----
    private GameMenu? _activeGameMenu;
    private GameMenu? vm { get => _activeGameMenu; set => _activeGameMenu = value; }
    private GameMenu? _activeMenu { get => _activeGameMenu; set => _activeGameMenu = value; }
    private GameMenu? _actMenu { get => _activeGameMenu; set => _activeGameMenu = value; }
    private GameMenu? activeGameMenu { get => _activeGameMenu; set => _activeGameMenu = value; }

    // The player's inventory as the last inventory packet gave it.
    private static readonly List<ClientInventoryItem> Inventory = new List<ClientInventoryItem>();

    private void DismissTopMenu(bool playSound) => CloseGameMenu(playSound);
    private void CloseTopMenu(bool playSound) => CloseGameMenu(playSound);
    private void UpdateMenuHelpButtons() => RefreshGameMenuOverlayVisuals();

    /// <summary>A short notice that needs no menu of its own.</summary>
    private void ShowTemporaryMenu(string text) => ScreenReader.Announce(text);

    private void ShowInputPrompt(string title, string prompt, string text, bool isPassword, Action<string> callback) =>
        ShowTextInput(title, prompt, text, isPassword, callback);

    /// <summary>Trimmed input; null when there is none (the prompt was dismissed).</summary>
    private static string? ValidateDialogInput(string? value) => value?.Trim();

    // ---- MainPage.Trade: trade state (MainPage.ExchangePackets.cs writes it too) ----
    private string _tradePartner = string.Empty;
    private bool _tradePartnerConfirmed;
    private bool _tradeSelfConfirmed;
    private long _tradePartnerCoins;
    private long _tradeSelfCoins;
    private List<ClientTradeItemOffer> _tradePartnerOffers = new List<ClientTradeItemOffer>();
    private List<ClientTradeItemOffer> _tradeSelfOffers = new List<ClientTradeItemOffer>();
    private MapEntity? _tradeNearbyRequest;
    private string _tradeConfirmValue1 = string.Empty;
    private string _tradeConfirmValue2 = string.Empty;
    private string _tradeConfirmValue3 = string.Empty;
    private string _tradeConfirmValue4 = string.Empty;
    private string _tradeConfirmValue5 = string.Empty;

    /// <summary>Offers the entered coins (a whole number from 0) and redraws the trade menu.</summary>
    private void SetTradeOfferCoins(string value)
    {
        string? validated = ValidateDialogInput(value);
        if (validated != null && long.TryParse(validated, out var coins) && coins >= 0)
        {
            NetworkManager.SendPacket(CommonPackets.TradeOfferCoins + coins, 0, reliable: true);
        }
        OpenTradeMenu(true);
    }

    // ---- MainPage.Trade: account forms ----
    private readonly Dictionary<string, int> _lastRevealedCount = new Dictionary<string, int>();

    private void OnLoginClicked(object? sender, EventArgs e) => SubmitLoginForm();
    private void OnRegisterConfirmedClicked(object? sender, EventArgs e) => SubmitRegisterForm();
    private void OnLoginQuitClicked(object? sender, EventArgs e) => OnAuthPanelCancelClicked(sender, e);
    private void OnRegisterBackClicked(object? sender, EventArgs e) => OnAuthPanelCancelClicked(sender, e);
    private void OnCreateCharConfirmedClicked(object? sender, EventArgs e) => OnConfirmCreateClicked(sender, e);
    // The enter form (character name, invite key, password) has no submit code anywhere.
    private void OnCharConfirmedClicked(object? sender, EventArgs e)
    {
    }

    private static void FocusEntry(Entry? entry) => entry?.Focus();

    private void AdvanceFromServerPort() => FocusEntry(this.FindByName<Entry>(UiFormAssembler.RegisterUserFieldName));
    private void AdvanceRegisterFromUser() => FocusEntry(RegPassEntry);
    private void AdvanceRegisterFromConfirmPassword() => SubmitRegisterForm();
    private void SubmitEnterForm() => OnCharConfirmedClicked(_enterConfirmed, EventArgs.Empty);
    private void SubmitCreateCharacter() => OnCreateCharConfirmedClicked(_createCharConfirmed, EventArgs.Empty);

    // The native key handlers are anonymous lambdas, so there is nothing that could be detached.
    private void DetachWindowsNativeKeyHandler(Entry entry)
    {
    }

    // ---- MainPage.Trade: nearby players and remote footsteps ----
    private readonly List<MapEntity> _nearbyPlayers = new List<MapEntity>();
    private static readonly Dictionary<string, MaterialKind> _footstepNameToKind =
        Enum.GetValues<MaterialKind>().ToDictionary(kind => kind.ToString().ToLowerInvariant());
    private static readonly Dictionary<MaterialKind, long> _footstepCooldownFor =
        Enum.GetValues<MaterialKind>().ToDictionary(kind => kind, _ => 300L);
    private readonly Dictionary<string, long> _footstepLastPlayMs = new Dictionary<string, long>();
    private readonly Dictionary<string, long> _walkSoundLastPlayMs = new Dictionary<string, long>();
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _tweenTimer;

    /// <summary>A player name without the health part the server appends ("Name (80%)" or "Name [80%]").</summary>
    private static string StripPlayerNameHp(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        int cut = name.IndexOfAny(new[] { '(', '[' });
        return (cut > 0 ? name[..cut] : name).Trim();
    }

    private static bool HasSoundSample(string sample) => AudioManager.HasSound(sample) || PackagedAssets.Exists(sample);

    /// <summary>The sample "category/name.ogg" when it exists, else the fallback.</summary>
    private static string ResolveSoundSample(string name, string category, string fallback)
    {
        string sample = category + "/" + StripPlayerNameHp(name) + CommonAudio.OggExtension;
        return HasSoundSample(sample) ? sample : fallback;
    }

    /// <summary>The position of a packet's x and y fields; a field that does not parse counts as 0.</summary>
    private static System.Numerics.Vector3 PlayerEntityVisibilityGuards(string x, string y)
    {
        float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float px);
        float.TryParse(y, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float py);
        return new System.Numerics.Vector3(px, py, 0f);
    }

    // Nothing in the client says what the tween timer drives.
    private void OnTweenTimerTick(object? sender, EventArgs e)
    {
    }

    // ---- MainPage.Menu: game menu overlay, escape, duel and inventory menus ----
    private GameMenu? _connectionLostMenu;
    private GameMenu? _serverMessageCenterMenu;
    private bool _isServerMessageUiLocked;
    private bool _connectionLostOverlaysVisible;
    private long _lastGameMenuNavSoundTime;
    // Chatting is the chat panel being open; waiting for input is the text input dialog being open.
    private bool _isChatting => InputManager.IsChatVisible;
    private bool _isAppleWaitingForInput => CustomInputDialog.IsVisible;

    private int _duelMode;
    private string _duelOpponentName = string.Empty;
    private string[] _duelOptionLabels = { "1", "2", "3", "4", "5" };
    private int _duelPrimaryIndex;
    private int _duelSecondaryIndex;
    private bool _duelFirstFlag = true;
    private bool _duelSecondFlag;
    private MapEntity? _duelTarget;

    private static int _mainEquipSlotIndex;
    private static int _extraEquipSlotIndex;

    private void NotifyMenuInteraction() => StopCurrentItemReadout();

    /// <summary>Screen readers see an overlay only while it is shown.</summary>
    private static void ApplyGameMenuMirroredState(VisualElement? element, bool visible)
    {
        if (element != null) AutomationProperties.SetIsInAccessibleTree(element, visible);
    }

    /// <summary>The connection-lost menu stays open while the connection is lost.</summary>
    private bool ShouldPreventGameMenuClose() => ConnectionLost && _connectionLostMenu != null && _activeGameMenu == _connectionLostMenu;

    private void SetGameMode(bool enabled, string? announcement)
    {
        InputManager.IsGameMode = enabled;
        if (enabled) FocusCatcher();
        if (!string.IsNullOrEmpty(announcement)) ScreenReader.Announce(announcement);
    }

    private void ShowConnectionLostOverlays(bool isInitialShow)
    {
        _connectionLostOverlaysVisible = true;
        if (_connectionLostMenu != null) OpenGameMenu(_connectionLostMenu, isInitialShow, true);
    }

    private void ToggleEscapeMenu(bool playSound)
    {
        if (IsActiveExclusiveMenu(_activeGameMenu, Constants.MENU_ACTION_ESCAPE)) CloseGameMenu(playSound);
        else OpenEscapeMenu();
    }

    private void OpenLevelUpMenu(bool isReload) => ShowExpMenu(isReload);
    private void OpenGameOptionsMenu(bool preserveIndex) => OpenOptionsMenu();
    private void OpenWorldMapMenu(bool preserveIndex) => OpenMapNavigationMenu(preserveIndex);
    private void ReturnToTitle(bool announce) => OpenMainMenu(announce);
    /// <summary>The quit request goes out first; a moment later the session ends (logout) on the title screen.</summary>
    private async void ShowLogoutDelayOverlay(bool silent)
    {
        if (!silent) ScreenReader.Announce(LangManager.Get("logout_in_progress"));
        await Task.Delay(1000);
        CloseGameMenu(false);
        OnLogoutButtonClickedAction();
        ShowTitleScreen(null);
    }
    // The client has no cash shop screen.
    private void OpenCashShop()
    {
    }

    private void OnDuelMenuAdjust(GameMenu menu, string direction)
    {
        if (menu.Items.Count > 0) AdjustDuelSetting(menu.Items[menu.CurrentIndex].ActionId, AdjustToken(direction, Constants.INPUT_RIGHT, Constants.INPUT_LEFT));
    }

    private void OnInventoryIndexChanged(GameMenu menu) => RememberInventoryIndex();

    /// <summary>Left and right (from any key router) move the slot cursor of the equipment rows, then the row is read again.</summary>
    private void OnInventoryAdjust(GameMenu menu, string direction)
    {
        direction = AdjustToken(direction, Constants.INPUT_RIGHT, Constants.INPUT_LEFT);
        int step = direction == Constants.INPUT_RIGHT || direction == Constants.INPUT_INCREASE ? 1
                 : direction == Constants.INPUT_LEFT || direction == Constants.INPUT_DECREASE ? -1 : 0;
        if (step == 0 || menu.Items.Count == 0) return;
        string action = menu.Items[menu.CurrentIndex].ActionId;
        if (action == Constants.MENU_ACTION_EQUIP_MAIN)
            _mainEquipSlotIndex = Math.Clamp(_mainEquipSlotIndex + step, 0, GetMainEquipSlots().Count - 1);
        else if (action == Constants.MENU_ACTION_EQUIP_EXTRA)
            _extraEquipSlotIndex = Math.Clamp(_extraEquipSlotIndex + step, 0, GetExtraEquipSlots().Count - 1);
        else
            return;
        OpenInventoryMenu(true, false);
    }

    /// <summary>Items that take a place in the bag: everything not worn.</summary>
    private static bool IsCountedInventoryItem(ClientInventoryItem item) => !item.IsEquipped;

    private static int CompareInventoryItems(ClientInventoryItem a, ClientInventoryItem b) => ClientItemManager.CompareInventoryItems(a, b);

    private static int CompareEquipCandidates(ClientInventoryItem a, ClientInventoryItem b) => a.SlotIndex.CompareTo(b.SlotIndex);

    private static bool IsEquippedInSlot(ClientInventoryItem item, ClientEquipSlot slot) =>
        item.IsEquipped && ClientItemManager.GetTemplate(item.ItemId)?.Slot == slot;

    // ---- MainPage.SkillsAndHotkeys: skills, hotkeys, timed effects, ground loot, deferred hit packets ----
    private static readonly List<ClientSkill> _skills = new List<ClientSkill>();
    private static readonly List<ClientSkillInfo> _skillCatalog = new List<ClientSkillInfo>();
    private static int _skillPoints;
    // Hotkey ("N1".."N10", "F1".."F12") → "kind:id".
    private readonly Dictionary<string, string> _hotkeyBindings = new Dictionary<string, string>();
    // Sub-state of the skills menu ("" or a "SKILL…" row).
    private string _skillsMenuSubState = string.Empty;
    // Gold shown by the ground-loot menu.
    private long _groundLootGold;
    // Packet ops held back while the player's own attack animation plays, and the animation
    // length of each object type; the server sends neither, so both start empty.
    private static readonly HashSet<string> _deferrablePacketOps = new HashSet<string>();
    private static readonly Dictionary<string, int> _attackAnimationDurations = new Dictionary<string, int>();
    private readonly Queue<string> _deferredPackets = new Queue<string>();
    private long _deferWindowEndTick;
    private long _deferredFlushTick;
    private bool _isDeferredFlushScheduled;
    private bool yy;
    private readonly List<string> yr = new List<string>();
    private Microsoft.Maui.Dispatching.IDispatcherTimer? ys;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? ze;
    // Timed status effects: (effect, target) → end tick.
    private readonly Dictionary<(string Effect, string Target), long> _timedEffects = new Dictionary<(string Effect, string Target), long>();

    private enum MenuTextKind
    {
        Tum,
        Sonrasi
    }

    private void StartTimedEffect(string effectId, string target, int durationMs) =>
        _timedEffects[(effectId, target)] = Environment.TickCount64 + durationMs;

    private void EndTimedEffect(string effectId, string target) => _timedEffects.Remove((effectId, target));

    /// <summary>An object the server reports is kept as a map entity at its position.</summary>
    private void RecordSeenObject(string name, string type, System.Numerics.Vector3 position)
    {
        var entity = _mapEntities.Find(e => e.Name == name);
        bool isNew = entity == null;
        if (entity == null)
        {
            entity = new MapEntity { Name = name, Type = type };
            _mapEntities.Add(entity);
        }
        bool moved = entity.PX != position.X || entity.PY != position.Y;
        entity.SetPrecise(position.X, position.Y);
        OnEntitySeen(entity, isNew, moved);
    }

    /// <summary>A hotkey binding "kind:id" read as the skill or item name.</summary>
    private static string HotkeyBindingName(string binding)
    {
        var parts = binding.Split(':');
        if (parts.Length < 2) return binding;
        return parts[0] == "skill" ? SkillName(parts[1]) : ClientItemManager.GetItemName(parts[1]);
    }

    /// <summary>Redraws the skills menu (ToggleAction "SKILLS", rows "SKILL:id") where the cursor was.</summary>
    private void ShowSkillsMenu()
    {
        var menu = new GameMenu(LangManager.Get("skills")) { ToggleAction = "SKILLS" };
        foreach (var skill in Skills)
            menu.AddItem($"{skill.Name} {skill.Level}/{skill.MaxLevel}", string.Empty, "SKILL:" + skill.Id, sendResponse: false);
        menu.AddItem(LangManager.Get("skillMenuBack"), string.Empty, "CLOSE", sendResponse: false);
        if (_activeGameMenu != null) menu.CurrentIndex = Math.Clamp(_activeGameMenu.CurrentIndex, 0, menu.Items.Count - 1);
        OpenGameMenu(menu, false, false);
    }

    // agj(bool) and akx() are called by ResetInventoryMenuState beside its other resets; the page keeps
    // nothing more for them to reset.
    private void agj(bool enabled)
    {
    }

    private void akx()
    {
    }

    /// <summary>A server dialog "open menu": the menu of that id opens as its action id does (OnMenuItemClicked).</summary>
    private void OpenMenuById(string menuId, string argument) => OnMenuItemClicked(menuId);
}

/// <summary>Ground material of a footstep sound.</summary>
public enum MaterialKind
{
    Grass,
    Stone,
    Wood,
    Sand,
    Water,
    Snow,
    Metal
}

public static class ClientInventoryItemTradeExtensions
{
    extension(ClientInventoryItem item)
    {
        /// <summary>An item bound to its owner: it never leaves the inventory, so trade lists leave it out.</summary>
        public bool IsFullyUnbound => item.Bound;
    }
}
