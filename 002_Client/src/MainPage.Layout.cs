/*
 * Builds the main page entirely in code and runs its one-time startup. InitializeComponent creates
 * every panel, overlay and named control, and places them in a single root grid;
 * InitializeNamedElements registers these controls under the names that the other MainPage
 * partials look up. OnAppearing then loads account data, builds the GameFrontend80 instance from
 * those controls and starts its native lifetime, with warmup flags keeping the startup from
 * running twice. The remaining handlers switch between the character selection, creation and
 * add-character panels and the chat input panel, sharing the roster, the selected slot and the
 * pending add-character fields.
 */
using Client.Utility;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Platform;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Every startup and add-character step goes through _systemInfoService: it receives the HUD
    /// labels and character names, supplies the academy codes and validates input. _dialogService
    /// shows every error in this file.
    /// </summary>
    private IDialogService _dialogService = new PageDialogService();
    private ISystemInfoService _systemInfoService = new SystemInfoService();

    /// <summary>
    /// _isWarmupInProgress is true from BeginWarmup until OnAppearing's finally block.
    /// _isWarmupCompleted becomes true only after the frontend is built. Together they make
    /// OnAppearing skip the startup while one is running or after one has succeeded.
    /// </summary>
    private bool _isWarmupCompleted;
    private bool _isWarmupInProgress;
    /// <summary>
    /// Guards EnsureGameFrontendInitialized so that GameFront is built only once. It is set in the
    /// same step as _isWarmupCompleted.
    /// </summary>
    private bool _isFrontendInitialized;
    private bool _isInspectKeyHeld;
    private bool _isModifierFocusQueued;
    private bool _isUserValidated;
    private bool _isCustomDialogOpen;
    private bool _isMainMenuTransitionCommitted;
    private bool _isSessionExpiredMessageActive;
    private bool _isAccountProfileStatisticProgressEnabled;

    /// <summary>
    /// This is the collection that PopulateRosterFromSource fills. OnAddCharSubmitButtonClicked
    /// clears it and refills it, so that it follows the account's current slots.
    /// </summary>
    private ObservableCollection<string> _roster = new ObservableCollection<string>();
    private string? _selectedCharacterSlotOnSelectionScreen;
    private string? _pendingEnterWorldSlotName;
    private string? _lastEnteredSlotName;
    private string? _lastEnteredSaveId;
    private string? _startupCharacterNameArg;
    private readonly List<string> _pendingCharacterCreationResults = new List<string>();
    private readonly List<string> _pendingCharacterDeletionResults = new List<string>();
    private readonly Dictionary<string, CharacterProfileStatistic> _characterProfileStatistics = new Dictionary<string, CharacterProfileStatistic>();
    /// <summary>
    /// This starts empty so that the first OnAppearing fetches the codes; once it is filled, later
    /// appearances keep it. Each pair holds a code and a display name.
    /// </summary>
    private (string Code, string Name)[] _academyCode = Array.Empty<(string Code, string Name)>();

    private enum AuthReadyMode
    {
        Unknown,
        AutoLogin,
        ManualLogin
    }

    // Startup collects account info, loads references, creates the frontend, then switches to the
    // native lifetime runner. Each phase has a guard so repeated OnAppearing calls do not restart it.
    protected override async void OnAppearing()
    {
        // These label and name hand-offs run on every appearance, before the warmup guard. The
        // service therefore always points at the labels of this page instance, even when the
        // startup is skipped.
        base.OnAppearing();
        AssignMemoryMeterLabel();
        AssignSuperStaticMiniCoordLabel();
        AssignCharacterWindowLabel();
        ReconfigureNameSanitizerFallback();
        SetMiniMapGraphicVisibility(false);

        // A second OnAppearing, for example after navigating back or while the first one is
        // suspended at its await, returns here without restarting anything.
        if (_isWarmupCompleted || _isWarmupInProgress)
        {
            return;
        }

        // BeginWarmup must set the in-progress flag before the first await. Otherwise a second
        // OnAppearing that arrives during the await would pass the guard above.
        BeginWarmup();
        try
        {
            // The preferences result is discarded: the call is awaited only so that it completes,
            // or so that its exception reaches the catch below, before the frontend is built.
            _ = await _systemInfoService.GetAccountPreferencesAsync();
            // This loads the codes only when nothing is cached. The picker refresh on the next
            // step always runs, so the picker matches the cached or freshly loaded codes.
            if (_academyCode == null || _academyCode.Length == 0)
            {
                _academyCode = _systemInfoService.GetAcademyWithCode();
            }

            RefreshAcademyPickerSource();

            // The order matters. The frontend must exist before the lifetime runner starts and
            // before focus and the main menu are handled, because
            // StartNativeGameLifetimeRunnerOnce does nothing while GameFront is null.
            EnsureGameFrontendInitialized();
            _isFrontendInitialized = true;
            _isWarmupCompleted = true;

            // This has no guard of its own. It runs once because _isWarmupCompleted, set just
            // above, makes later OnAppearing calls return early.
            StartNativeGameLifetimeRunnerOnce();

            EnsureGameFocusActive();
            HideWarmupOverlay();
            // HideWarmupOverlay is async void and is not awaited, so the main menu opens while the
            // 300 ms fade-out is still running.
            OpenMainMenu(true);
        }
        catch (Exception ex)
        {
            // A failure inside EnsureGameFrontendInitialized leaves both _isFrontendInitialized
            // and _isWarmupCompleted false, so the next appearance retries the whole build. A
            // failure after them, in the runner start or the menu steps, leaves _isWarmupCompleted
            // true, and then no retry happens.
            HideWarmupOverlay();
            LogToFile("Warmup failed before the main menu could finish starting: " + ex);
            // The dialog task is discarded, so the catch block returns at once and the finally
            // block clears the in-progress flag without waiting for the user.
            _ = _dialogService.ShowAccountActionDialogAsync(
                "Startup Error",
                "The application could not finish starting this time. Please check the network or try again.");
        }
        finally
        {
            // Clearing the flag on every path, success or failure, keeps a failed startup from
            // blocking all later OnAppearing calls.
            _isWarmupInProgress = false;
        }
    }

    /// <summary>
    /// EnsureGameFrontendInitialized reads this label back from
    /// _systemInfoService.MemoryMeterLabel. OnAppearing therefore has to call this method before
    /// the frontend is built.
    /// </summary>
    private void AssignMemoryMeterLabel()
    {
        _systemInfoService.MemoryMeterLabel = MemoryMeterLabel;
    }
    private void AssignSuperStaticMiniCoordLabel()
    {
        MiniMapSuperStaticLabelHost.SetSuperStaticMiniCoordLabel(SuperStaticMiniCoordLabel);
    }

    private void AssignCharacterWindowLabel()
    {
        _systemInfoService.CharacterWindowLabel = CharacterWindowLabel;
    }

    /// <summary>
    /// Builds GameFront once from the controls that InitializeNamedElements created, then prepares
    /// the minimap manifest and initializes the frontend. It returns at once after a successful
    /// build.
    /// </summary>
    private void EnsureGameFrontendInitialized()
    {
        if (_isFrontendInitialized)
        {
            return;
        }

        StyleInputEntries();
        PositionModuleDisplayLabel();
        // This has to run before the constructor. It replaces PlayerMiniCoordLabel with the label
        // taken from ChatStatsContainer, so the frontend receives that label rather than the one
        // created earlier.
        InitializeMiniMapEntries();

        // The frontend only gets references to controls owned by this page. The last argument,
        // GC.GetTotalMemory, is passed as a method group that the frontend can call to read the
        // managed heap size.
        GameFront = new GameFrontend80(
            GameFrontState,
            OpenGameSanitizeMenu,
            MiniMapGraphicHost,
            MiniMapImageControl,
            MiniMapPositionHost,
            PlayerMiniCoordLabel,
            MiniMapSuperStaticLabelHost,
            SuperStaticMiniCoordLabel,
            _systemInfoService.MemoryMeterLabel,
            CautionCautionBox,
            CautionCautionScrollView,
            CautionCoordHost,
            CautionCoordPane1Label,
            CautionCoordPane2Label,
            CautionCoordPane3Label,
            CautionCoordPane4Label,
            CautionCoordPane5Label,
            CautionCoordPane6Label,
            CautionCoordPane7Label,
            CautionCoordPane8Label,
            CautionCoordPane9Label,
            CautionDescriptionHost,
            CautionDescriptionLabel,
            CautionDifficultyHost,
            CautionDifficultyLabel,
            CautionStatsLabel,
            CautionEquipmentPicsHost,
            Equipment1Pic,
            Equipment2Pic,
            Equipment3Pic,
            Equipment4Pic,
            Equipment5Pic,
            Equipment6Pic,
            Equipment7Pic,
            Equipment8Pic,
            CautionInventoryScrollView,
            CautionInventoryStackLayout,
            MiniMapOuterBorder,
            CharacterStatsHost,
            CharacterWindowLabel,
            ChatStatsContainer,
            ChatInputEntry,
            ChatWhisperTargetEntry,
            OpenGameChatInputDialog,
            OpenShortNumberInputDialog,
            MiniMapModifierHost,
            OpenGameModuleMenu,
            OpenGameInventoryMenu,
            OpenGameLootMenu,
            OpenGameEquipmentModMenu,
            GC.GetTotalMemory);

        // The manifest is prepared after the constructor and before Initialize, so Initialize runs
        // with GameFront already assigned and the manifest in place.
        PrepareCorrectMiniMapGraphicImageManifest();
        GameFront.Initialize();
    }

    private void StartNativeGameLifetimeRunnerOnce()
    {
        GameFront?.StartNativeGameLifetime();
    }

    /// <summary>
    /// ShowWarmupOverlay is async void, so this returns as soon as the overlay is made visible and
    /// the fade-in has started. The log line is written before that fade finishes.
    /// </summary>
    private void BeginWarmup()
    {
        _isWarmupInProgress = true;
        ShowWarmupOverlay();
        LogToFile("Starting warmup");
    }

    /// <summary>
    /// The overlay covers the page and the other panels are hidden, so only the warmup screen can
    /// be seen or tapped during startup.
    /// </summary>
    private async void ShowWarmupOverlay()
    {
        WarmupOverlay.IsVisible = true;
        CharSelectPanel.IsVisible = false;
        CharCreatePanel.IsVisible = false;
        MainMenuPanel.IsVisible = false;
        HiddenBtn.IsVisible = false;

        await WarmupOverlay.FadeToAsync(1, 250, Easing.SpringOut);
        // Runs after a 250 ms fade; on the first warmup the frontend may not be built yet, and then
        // the cursor keeps its default frame.
        GameFront?.StyleCursorPositioner(GlobalFocusCatcher, GameFrontState.GameCursorThickness);
    }

    /// <summary>
    /// Visibility is cleared only after the 300 ms fade, so the overlay stays visible and
    /// hit-testable for the whole fade-out.
    /// </summary>
    private async void HideWarmupOverlay()
    {
        await WarmupOverlay.FadeToAsync(0, 300, Easing.SpringOut);
        WarmupOverlay.IsVisible = false;
    }

    /// <summary>
    /// This shares the frontend state's name collection with the service. Both then see the same
    /// list, not a snapshot.
    /// </summary>
    private void ReconfigureNameSanitizerFallback()
    {
        _systemInfoService.AllCharacterNames = GameFrontState.AllCharacterNames;
    }

    private void PositionModuleDisplayLabel()
    {
        MiniMapModifierHost.SetModuleMenuLabel(ModuleMenuDisplayLabel);
    }

    /// <summary>
    /// Takes the coordinate label from ChatStatsContainer at the index given by
    /// Constants.C_PLAYER_COORDS_INDEX and sets its marker text. InitializeNamedElements builds
    /// that container with a single label, so with that layout only index 0 passes the check.
    /// </summary>
    private void InitializeMiniMapEntries()
    {
        if (ChatStatsContainer.Children.Count > Constants.C_PLAYER_COORDS_INDEX)
        {
            PlayerMiniCoordLabel = (Label)ChatStatsContainer.Children[Constants.C_PLAYER_COORDS_INDEX];
            PlayerMiniCoordLabel.Text = C_PLAYER_COORDS_MARKER;
            return;
        }

        // A shorter container is a layout error. The exception stops the frontend build, and
        // OnAppearing's catch shows the startup error.
        throw new ArgumentOutOfRangeException(nameof(ChatStatsContainer), $"Client child count: {ChatStatsContainer.Children.Count}");
    }

    /// <summary>
    /// This holds the add-character form between opening the panel and submitting it. Every field
    /// starts as an empty string, so the validation call never receives null from it.
    /// </summary>
    private MenuDataModel60.FormData _pendingAddCharacterFields = new MenuDataModel60.FormData{AccountName = string.Empty,CharacterName = string.Empty,CharAcademy = string.Empty,CharGender = string.Empty,CharRole = string.Empty};
    private bool _showingCreateCharPanel;
    private bool _showingAddCharPanel;
    private bool _showingCustomInputPanel;
    /// <summary>
    /// Clears the admin account name and every pending field, so that a new add-character flow
    /// starts without values from the previous one.
    /// </summary>
    private void InitializeAddCharacterPanel()
    {
        _currentAdminAccountName = string.Empty;
        _pendingAddCharacterFields.AccountName = string.Empty;
        _pendingAddCharacterFields.CharacterName = string.Empty;
        _pendingAddCharacterFields.CharAcademy = string.Empty;
        _pendingAddCharacterFields.CharGender = string.Empty;
        _pendingAddCharacterFields.CharRole = string.Empty;
    }

    /// <summary>
    /// The name and the gender and role pickers are reset, but the academy picker keeps its
    /// selection. A selected academy is turned into the pending academy value from its display
    /// text.
    /// </summary>
    private void OpenAddCharPanel()
    {
        CharCreatePanel.IsVisible = false;
        CharSelectPanel.IsVisible = false;
        AddCharPanel.IsVisible = true;
        _showingAddCharPanel = true;
        AddCharNameEntry.Text = string.Empty;
        AddCharGenderPicker.SelectedIndex = -1;
        AddCharRolePicker.SelectedIndex = -1;

        // The pending academy comes from the picker's display string through
        // CharacterEntryTextConverter's after-last-space extraction. With no selection it is
        // cleared, so an old academy is not submitted.
        if (AddCharAcademyPicker.SelectedIndex > -1)
        {
            var selectedDisplay = AddCharAcademyPicker.Items[AddCharAcademyPicker.SelectedIndex];
            _pendingAddCharacterFields.CharAcademy = CharacterEntryTextConverter
                .ExtractFinalCharactersAfterLastSpaceDelimiter(selectedDisplay, true, true);
        }
        else
        {
            AddCharAcademyPicker.SelectedIndex = -1;
            _pendingAddCharacterFields.CharAcademy = string.Empty;
        }
    }

    /// <summary>
    /// nameEntry defaults to an empty string, so calling this without a name clears any text left
    /// from an earlier creation.
    /// </summary>
    private void OpenCreateCharPanel(string nameEntry = "")
    {
        AddCharPanel.IsVisible = false;
        _showingAddCharPanel = false;
        CharCreatePanel.IsVisible = true;
        CharSelectPanel.IsVisible = false;
        _showingCreateCharPanel = true;
        NewCharNameEntry.Text = nameEntry;
    }

    private void OnAddCharSubmitButtonClicked(object? sender, EventArgs e)
    {
        // The name is trimmed before validation and before the roster match below. A null Text
        // becomes an empty string, which the validation call then judges.
        _pendingAddCharacterFields.CharacterName = AddCharNameEntry.Text?.Trim() ?? string.Empty;
        // Without a gender selection the previous pending gender stays as it was.
        // InitializeAddCharacterPanel is what clears it.
        if (AddCharGenderPicker.SelectedIndex > -1)
        {
            _pendingAddCharacterFields.CharGender = AddCharGenderPicker.Items[AddCharGenderPicker.SelectedIndex];
        }

        // The validation result also returns the account name to use. That name, not the pending
        // AccountName field, becomes the key for the roster refresh and the accounts lookup below.
        var resultAddChar = _systemInfoService.GetValidCharacterInput(1, _pendingAddCharacterFields.CharacterName, _pendingAddCharacterFields.AccountName, _pendingAddCharacterFields.CharAcademy);
        var (isValid, adminName, error) = (resultAddChar.IsValidInput, resultAddChar.AccountName, resultAddChar.ErrorReason);
        // On invalid input the panel stays open with its fields as entered, and the service's
        // error reason is shown as is.
        if (!isValid)
        {
            _ = _dialogService.ShowAccountActionDialogAsync("Error", $"{error}");
            return;
        }

        string pendingAddCharacterName = _pendingAddCharacterFields.CharacterName;

        // Repopulate the roster list
        GameFront.RefreshTransitionGameRoster(adminName);
        // The frontend roster is refreshed before the account's slot keys are read. The keys are
        // then sorted with a case-insensitive ordinal comparison, so "ayla" and "Ayla" sort next
        // to each other whatever their stored case.
        var updatedRoster = _systemInfoService.GetAccountsDictionary()[adminName]
            .Hashtable_CharacterRoster.Keys
            .OrderBy(slotName => slotName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The roster is cleared first so that slots removed from the account do not stay in the
        // collection. The initialLoadBypass flag is then passed when it is refilled.
        _roster.Clear();
        PopulateRosterFromSource(updatedRoster, initialLoadBypass: true);

        // The match ignores case, so the selection takes the stored spelling: typing "ayla" when
        // the roster holds "Ayla" selects "Ayla". With no match the result is null and no slot is
        // selected.
        string? matchedSlotName = updatedRoster
            .FirstOrDefault(name => name.Equals(pendingAddCharacterName, StringComparison.OrdinalIgnoreCase));
        _selectedCharacterSlotOnSelectionScreen = matchedSlotName;

        OpenCharacterSelectionPanel();
    }

    private void OnChatSubmitButtonClicked(object? sender, EventArgs e)
    {
        // Without a frontend the action is NoOp. The panel then stays open, as it does whenever
        // the frontend reports that nothing was sent.
        ChatSubmitAction submitAction = GameFront?.SubmitChatInput() ?? ChatSubmitAction.NoOp;
        if (submitAction != ChatSubmitAction.NoOp)
        {
            HideChatInputPanel();
        }
    }

    private void OnChatCancelButtonClicked(object? sender, EventArgs e)
    {
        HideChatInputPanel();
    }

    private void OnAddCharCancelButtonClicked(object? sender, EventArgs e)
    {
        // A non-empty account key means a signed-in account, so cancelling returns to character
        // selection. Otherwise the add panel is closed and the main menu is shown.
        if (_systemInfoService.AccountKey.Length > 0)
        {
            OpenCharacterSelectionPanel();
        }
        else
        {
            AddCharPanel.IsVisible = false;
            _showingAddCharPanel = false;
            MainMenuPanel.IsVisible = true;
        }
    }

    /// <summary>
    /// Clearing the field alone would leave the cards showing the old selection. The change handler
    /// re-renders them from the now null slot.
    /// </summary>
    private void ClearCharacterCardSelection()
    {
        _selectedCharacterSlotOnSelectionScreen = null;
        SelectedCharacterChangeOnSelectionScreen();
    }

    /// <summary>
    /// Hides every card in CharContainer and the create-slot button. Children that are not Border
    /// controls are left as they are.
    /// </summary>
    private void HideAllCharacterSlots()
    {
        foreach (View item in CharContainer.Children)
        {
            if (item is not Border cardBorder)
            {
                continue;
            }

            // A character card is hidden together with its border. Other content is hidden as a
            // visual element, and its border is hidden after the if-block.
            if (cardBorder.Content is CharacterCardView characterCardView)
            {
                cardBorder.IsVisible = false;
                characterCardView.IsVisible = false;
                continue;
            }

            if (cardBorder.Content is VisualElement inner)
            {
                inner.IsVisible = false;
            }

            cardBorder.IsVisible = false;
        }

        BtnCreateNewCharSlot.IsVisible = false;
    }

    /// <summary>
    /// These fields are assigned only in InitializeComponent and InitializeNamedElements. Any
    /// handler that reads them before InitializeComponent has run finds null.
    /// </summary>
    private Button GlobalFocusCatcher;
    private StackLayout MainMenuPanel;
    private Label lblMainTitle;
    /// <summary>
    /// HiddenBtn is 100 units tall at opacity 0.01. It is almost invisible but still takes up space
    /// in the main menu and receives clicks.
    /// </summary>
    private Button HiddenBtn;
    private StackLayout CharSelectPanel;
    private Label lblCharSelect;
    /// <summary>
    /// CharContainer's ItemsSource is bound to its own binding context through the "." path. Each
    /// item gets a card from CreateCharacterSlotTemplate, so the container's children are
    /// generated, not added by hand.
    /// </summary>
    private StackLayout CharContainer;
    private Button BtnCreateNewCharSlot;
    private Button CharLogoutBtn;
    private StackLayout LoginPanel;
    private Label lblLoginTitle;
    private Entry txtEmail;
    private Entry txtPassword;
    private StackLayout RememberMeLayout;
    private CheckBox chkRememberMe;
    private Label lblRememberText;
    /// <summary>
    /// No Clicked handler is attached to this button in this file. The later comment in
    /// InitializeNamedElements says where login and register are wired.
    /// </summary>
    private Button LoginSubmitBtn;
    /// <summary>
    /// All five auth panel cancel buttons share OnAuthPanelCancelClicked, so a cancel behaves the
    /// same from login, register, reset, OTP and new-password.
    /// </summary>
    private Button CancelBtn1;
    private StackLayout RegisterPanel;
    private Label lblRegisterTitle;
    private Entry RegEmailEntry;
    private Entry RegPassEntry;
    private Entry RegConfirmEntry;
    private Button RegSubmitBtn;
    private Button CancelBtn2;
    private StackLayout ResetPassPanel;
    private Label lblResetTitle;
    private Entry ResetEmailEntry;
    private Button RequestOtpBtn;
    private Button CancelBtn3;
    private StackLayout OtpPanel;
    private Label lblOtpTitle;
    private Entry OtpEntry;
    private Button VerifyBtn;
    private Button ResendOtpBtn;
    private Button CancelBtn4;
    private StackLayout NewPassPanel;
    private Label lblNewPassTitle;
    private Entry NewPassEntry;
    private Entry ConfirmNewPassEntry;
    private Button NewPassSubmitBtn;
    private Button CancelBtn5;
    private StackLayout CharCreatePanel;
    private Label lblCreateCharTitle;
    private Entry NewCharNameEntry;
    private Label lblSelectAcademy;
    private Picker AcademyPicker;
    private Label lblSelectRole;
    private Picker RolePicker;
    private Label lblSelectGender;
    private Picker GenderPicker;
    private Button ConfirmCreateBtn;
    private Button CancelCreateBtn;
    /// <summary>
    /// Subscribers run in the order they were added. On Completed, OnTextInputActivity therefore
    /// runs before OnChatEntryCompleted, and on CustomInputEntry's TextChanged it runs before
    /// OnEntryTextChanged.
    /// </summary>
    private StackLayout ChatInputPanel;
    private Label ChatInputTitle;
    private Entry ChatWhisperTargetEntry;
    private Entry ChatInputEntry;
    private Button ChatSubmitBtn;
    private Button ChatCancelBtn;
    /// <summary>
    /// Its inner grid has rows Auto, Auto, Star, Auto. The scroll view in the Star row gets
    /// whatever height the 520-unit border leaves after the 20-unit margins, the title, the
    /// description and the close button.
    /// </summary>
    private Grid GameMenuOverlay;
    private Label GameMenuTitle;
    private Label GameMenuDesc;
    private StackLayout GameMenuItemsContainer;
    private Button GameMenuCloseBtn;
    /// <summary>
    /// The "#E5000000" backdrop is an ARGB colour whose alpha is E5 = 229, about 90 % opaque black.
    /// The two Star columns split the 340-unit button row, so each button gets (340 − 15) / 2 =
    /// 162.5 units.
    /// </summary>
    private Grid CustomInputDialog;
    private Label CustomInputTitle;
    private Label CustomInputDesc;
    private Entry CustomInputEntry;
    private Button CustomInputConfirmBtn;
    private Button CustomInputCancelBtn;
    /// <summary>
    /// Starts visible and is added last among the visible panels. The root grid has no rows or
    /// columns, so every child shares one cell and later children draw on top: the overlay covers
    /// everything until HideWarmupOverlay fades it out.
    /// </summary>
    private Grid WarmupOverlay;

    // Elements the other partials use by name; there is no MainPage.xaml, so they are built in
    // code here too. The game HUD is handed to the frontend; the rest stays in a hidden holder
    // unless a partial shows it.
    private Label MemoryMeterLabel;
    private Label SuperStaticMiniCoordLabel;
    private Label CharacterWindowLabel;
    private Label ModuleMenuDisplayLabel;
    private Label PlayerMiniCoordLabel;
    private MiniMapLabelHost MiniMapSuperStaticLabelHost;
    private MiniMapLabelHost MiniMapModifierHost;
    private Grid MiniMapGraphicHost;
    private Image MiniMapImageControl;
    private Grid MiniMapPositionHost;
    private Border MiniMapOuterBorder;
    private StackLayout CharacterStatsHost;
    private StackLayout ChatStatsContainer;
    private StackLayout CautionCautionBox;
    private ScrollView CautionCautionScrollView;
    private StackLayout CautionCoordHost;
    private Label CautionCoordPane1Label;
    private Label CautionCoordPane2Label;
    private Label CautionCoordPane3Label;
    private Label CautionCoordPane4Label;
    private Label CautionCoordPane5Label;
    private Label CautionCoordPane6Label;
    private Label CautionCoordPane7Label;
    private Label CautionCoordPane8Label;
    private Label CautionCoordPane9Label;
    private StackLayout CautionDescriptionHost;
    private Label CautionDescriptionLabel;
    private StackLayout CautionDifficultyHost;
    private Label CautionDifficultyLabel;
    private Label CautionStatsLabel;
    private StackLayout CautionEquipmentPicsHost;
    private Image Equipment1Pic;
    private Image Equipment2Pic;
    private Image Equipment3Pic;
    private Image Equipment4Pic;
    private Image Equipment5Pic;
    private Image Equipment6Pic;
    private Image Equipment7Pic;
    private Image Equipment8Pic;
    private ScrollView CautionInventoryScrollView;
    private StackLayout CautionInventoryStackLayout;
    private StackLayout AddCharPanel;
    private Entry AddCharNameEntry;
    private Picker AddCharAcademyPicker;
    private Picker AddCharGenderPicker;
    private Picker AddCharRolePicker;
    private Grid GameMenuDimOverlay;
    private Grid BottomMenuOverlay;
    private Grid MessageCenterOverlay;
    private Grid AdiUnknownFrame;
    private Grid AnswerDialog;
    private Grid AlertDialog;
    private Grid RequestDialog;
    private Grid TradeDialog;
    private Grid PasswordDialog;
    private Entry AdiEntry;
    private Entry HChatEntry;
    private Entry QuestReqEntry;
    private Entry QuestReqAmountEntry;
    private Entry AlertDialogInput;
    private Entry PasswordDialogInput;
    private Entry RequestDialogInput;
    private Entry TradeAmountEntry;
    private Entry NpcEntry;
    private Entry NameEntry;
    private StackLayout pnlReconnect;
    private Button btnReconnectYes;
    private Button btnReconnectNo;
    private Button btnReconnectLogout;
    private Button btnReconnectSettings;
    private Button btnReconnectExit;
    private StackLayout pnlAccount;
    private Button btnAssignCharName;
    private Button btnAccountBack;
    private Button btnAccountApply;
    private StackLayout pnlUpdate;
    private Button btnStartUpdate;
    private Button btnRestartApp;
    private Button btnRestartNowNotification;
    private StackLayout pnlSettings;
    private Button btnSettingsBack;
    private StackLayout pnlHud;
    private Button btnHUDSettings;
    private Button btnHUDLogout;
    private StackLayout pnlMainButtons;
    private Label lblBasicInstruction;
    private Entry txtNewAccountName;
    private CheckBox chkShowPassword;
    private CheckBox chkRegisterShowPassword;
    private CheckBox chkHonorPledge;
    private Slider sldPlayerSprite;
    private Button btnClassAssassin;
    private Button btnClassMage;
    private Button btnPlayChar;
    private Picker pickerHairType;
    private Picker pickerHairStyle;
    private StackLayout mainLayout;
    private StackLayout mainMenu;
    private StackLayout nameScreen;
    private StackLayout createScreen;
    private StackLayout extendScreen;
    private StackLayout connectingScreen;
    private StackLayout registerScreen;
    private StackLayout accountHeaderLayout;
    private Button closeButton;
    private Button backButton;
    private Grid _serverDropdown;
    private Grid _serverDropdownBackdrop;
    private Entry _registerServerAddressEntry;
    private Entry _registerServerPortEntry;
    private Entry _registerInviteKeyEntry;
    private Entry _enterInviteKeyEntry;
    private Button _enterConfirmed;
    private Button _loginQuitButton;
    private Button _registerBackButton;
    private Button _createCharConfirmed;

    /// <summary>
    /// Builds the whole visual tree in code: the focus catcher, the main menu, character selection,
    /// the five auth panels, character creation, chat input, the game menu, the custom input dialog
    /// and the warmup overlay. The converter resource is registered before CharContainer's template
    /// can use it. InitializeNamedElements runs before Content is set, so all named elements exist
    /// once the page is shown. Colours such as "#E0000000" use the ARGB order, and E0 = 224 gives
    /// about 88 % opaque black.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "";
        Resources[CharacterConverterKey] = new CharacterEntryTextConverter();

        var rootGrid = new Grid { BackgroundColor = Colors.Black };

        GlobalFocusCatcher = new Button
        {
            WidthRequest = 1,
            HeightRequest = 1,
            Opacity = 0.01,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start
        };
        GlobalFocusCatcher.Clicked += OnGlobalFocusCatcherClicked;
        rootGrid.Children.Add(GlobalFocusCatcher);

        MainMenuPanel = new StackLayout
        {
            IsVisible = true,
            VerticalOptions = LayoutOptions.Center
        };
        lblMainTitle = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#888888"),
            FontSize = 24,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 20)
        };
        MainMenuPanel.Children.Add(lblMainTitle);
        HiddenBtn = new Button
        {
            Opacity = 0.01,
            HeightRequest = 100
        };
        HiddenBtn.Clicked += OnHiddenButtonClicked;
        MainMenuPanel.Children.Add(HiddenBtn);
        rootGrid.Children.Add(MainMenuPanel);

        CharSelectPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 340,
            Spacing = 10
        };
        lblCharSelect = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#888888"),
            FontSize = 22,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 15)
        };
        CharSelectPanel.Children.Add(lblCharSelect);
        CharContainer = new StackLayout
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 10)
        };
        CharContainer.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("."));
        BindableLayout.SetItemTemplate(CharContainer, new DataTemplate(CreateCharacterSlotTemplate));
        CharSelectPanel.Children.Add(CharContainer);
        BtnCreateNewCharSlot = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#0066CC"),
            TextColor = Colors.White,
            IsVisible = false,
            Margin = new Thickness(0, 5, 0, 0)
        };
        BtnCreateNewCharSlot.Clicked += OnCreateCharSlotClicked;
        CharSelectPanel.Children.Add(BtnCreateNewCharSlot);
        CharLogoutBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 5, 0, 0)
        };
        CharLogoutBtn.Clicked += OnLogoutButtonClicked;
        CharSelectPanel.Children.Add(CharLogoutBtn);
        rootGrid.Children.Add(CharSelectPanel);

        LoginPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 300,
            Spacing = 10
        };
        lblLoginTitle = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 24,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        LoginPanel.Children.Add(lblLoginTitle);
        txtEmail = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        LoginPanel.Children.Add(txtEmail);
        txtPassword = new Entry
        {
            Placeholder = "",
            IsPassword = true,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        LoginPanel.Children.Add(txtPassword);
        RememberMeLayout = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Start,
            Spacing = 8,
            Margin = new Thickness(5, 0, 0, 0)
        };
        chkRememberMe = new CheckBox
        {
            Color = Color.FromArgb("#0066CC"),
            VerticalOptions = LayoutOptions.Center
        };
        SemanticProperties.SetDescription(chkRememberMe, "");
        RememberMeLayout.Children.Add(chkRememberMe);
        lblRememberText = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#CCCCCC"),
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center
        };
        RememberMeLayout.Children.Add(lblRememberText);
        LoginPanel.Children.Add(RememberMeLayout);
        LoginSubmitBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#0066CC"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 10, 0, 0)
        };
        LoginPanel.Children.Add(LoginSubmitBtn);
        CancelBtn1 = new Button
        {
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CancelBtn1.Clicked += OnAuthPanelCancelClicked;
        LoginPanel.Children.Add(CancelBtn1);
        rootGrid.Children.Add(LoginPanel);

        RegisterPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 300,
            Spacing = 10
        };
        lblRegisterTitle = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 24,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        RegisterPanel.Children.Add(lblRegisterTitle);
        RegEmailEntry = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        RegisterPanel.Children.Add(RegEmailEntry);
        RegPassEntry = new Entry
        {
            Placeholder = "",
            IsPassword = true,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        RegisterPanel.Children.Add(RegPassEntry);
        RegConfirmEntry = new Entry
        {
            Placeholder = "",
            IsPassword = true,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        RegisterPanel.Children.Add(RegConfirmEntry);
        RegSubmitBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#009933"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 10, 0, 0)
        };
        RegisterPanel.Children.Add(RegSubmitBtn);
        CancelBtn2 = new Button
        {
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CancelBtn2.Clicked += OnAuthPanelCancelClicked;
        RegisterPanel.Children.Add(CancelBtn2);
        rootGrid.Children.Add(RegisterPanel);

        ResetPassPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 300,
            Spacing = 10
        };
        lblResetTitle = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 24,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        ResetPassPanel.Children.Add(lblResetTitle);
        ResetEmailEntry = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        ResetPassPanel.Children.Add(ResetEmailEntry);
        RequestOtpBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#CC6600"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 10, 0, 0)
        };
        ResetPassPanel.Children.Add(RequestOtpBtn);
        CancelBtn3 = new Button
        {
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CancelBtn3.Clicked += OnAuthPanelCancelClicked;
        ResetPassPanel.Children.Add(CancelBtn3);
        rootGrid.Children.Add(ResetPassPanel);

        OtpPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 300,
            Spacing = 10
        };
        lblOtpTitle = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 24,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        OtpPanel.Children.Add(lblOtpTitle);
        OtpEntry = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        OtpPanel.Children.Add(OtpEntry);
        VerifyBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#9900CC"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 10, 0, 0)
        };
        OtpPanel.Children.Add(VerifyBtn);
        ResendOtpBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#666666"),
            TextColor = Colors.White
        };
        OtpPanel.Children.Add(ResendOtpBtn);
        CancelBtn4 = new Button
        {
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CancelBtn4.Clicked += OnAuthPanelCancelClicked;
        OtpPanel.Children.Add(CancelBtn4);
        rootGrid.Children.Add(OtpPanel);

        NewPassPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 300,
            Spacing = 10
        };
        lblNewPassTitle = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 24,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        NewPassPanel.Children.Add(lblNewPassTitle);
        NewPassEntry = new Entry
        {
            Placeholder = "",
            IsPassword = true,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        NewPassPanel.Children.Add(NewPassEntry);
        ConfirmNewPassEntry = new Entry
        {
            Placeholder = "",
            IsPassword = true,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        NewPassPanel.Children.Add(ConfirmNewPassEntry);
        NewPassSubmitBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#0066CC"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 10, 0, 0)
        };
        NewPassPanel.Children.Add(NewPassSubmitBtn);
        CancelBtn5 = new Button
        {
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CancelBtn5.Clicked += OnAuthPanelCancelClicked;
        NewPassPanel.Children.Add(CancelBtn5);
        rootGrid.Children.Add(NewPassPanel);

        CharCreatePanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 300,
            Spacing = 10
        };
        lblCreateCharTitle = new Label
        {
            Text = "",
            TextColor = Colors.White,
            FontSize = 22,
            HorizontalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        CharCreatePanel.Children.Add(lblCreateCharTitle);
        NewCharNameEntry = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#1A1A1A")
        };
        CharCreatePanel.Children.Add(NewCharNameEntry);
        lblSelectAcademy = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#888888"),
            FontSize = 14,
            Margin = new Thickness(0, 5, 0, 0)
        };
        CharCreatePanel.Children.Add(lblSelectAcademy);
        AcademyPicker = new Picker
        {
            Title = "",
            TextColor = Colors.White,
            TitleColor = Colors.Gray,
            BackgroundColor = Color.FromArgb("#1A1A1A"),
            ItemsSource = new[] { "", "" }
        };
        CharCreatePanel.Children.Add(AcademyPicker);
        lblSelectRole = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#888888"),
            FontSize = 14,
            Margin = new Thickness(0, 5, 0, 0)
        };
        CharCreatePanel.Children.Add(lblSelectRole);
        RolePicker = new Picker
        {
            Title = "",
            TextColor = Colors.White,
            TitleColor = Colors.Gray,
            BackgroundColor = Color.FromArgb("#1A1A1A"),
            ItemsSource = new[] { "", "", "", "" }
        };
        CharCreatePanel.Children.Add(RolePicker);
        lblSelectGender = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#888888"),
            FontSize = 14,
            Margin = new Thickness(0, 5, 0, 0)
        };
        CharCreatePanel.Children.Add(lblSelectGender);
        GenderPicker = new Picker
        {
            Title = "",
            TextColor = Colors.White,
            TitleColor = Colors.Gray,
            BackgroundColor = Color.FromArgb("#1A1A1A"),
            ItemsSource = new[] { "", "" }
        };
        CharCreatePanel.Children.Add(GenderPicker);
        ConfirmCreateBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#00CC66"),
            TextColor = Colors.White,
            Margin = new Thickness(0, 15, 0, 0)
        };
        ConfirmCreateBtn.Clicked += OnConfirmCreateClicked;
        CharCreatePanel.Children.Add(ConfirmCreateBtn);
        CancelCreateBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CancelCreateBtn.Clicked += OnCancelCreateClicked;
        CharCreatePanel.Children.Add(CancelCreateBtn);
        rootGrid.Children.Add(CharCreatePanel);

        ChatInputPanel = new StackLayout
        {
            IsVisible = false,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 400,
            Margin = new Thickness(0, 0, 0, 80),
            Spacing = 10,
            BackgroundColor = Color.FromArgb("#E0000000"),
            Padding = new Thickness(15)
        };
        ChatInputTitle = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#00D2FF"),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start
        };
        ChatInputPanel.Children.Add(ChatInputTitle);
        ChatWhisperTargetEntry = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#222222"),
            IsVisible = false
        };
        ChatWhisperTargetEntry.Focused += OnTextInputActivity;
        ChatInputPanel.Children.Add(ChatWhisperTargetEntry);
        ChatInputEntry = new Entry
        {
            Placeholder = "",
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#222222")
        };
        ChatInputEntry.Completed += OnTextInputActivity;
        ChatInputEntry.Completed += OnChatEntryCompleted;
        ChatInputEntry.Focused += OnTextInputActivity;
        ChatInputEntry.TextChanged += OnTextInputActivity;
        ChatInputPanel.Children.Add(ChatInputEntry);
        var chatButtonRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Spacing = 10,
            HorizontalOptions = LayoutOptions.End
        };
        ChatSubmitBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#0066CC"),
            TextColor = Colors.White
        };
        SemanticProperties.SetDescription(ChatSubmitBtn, "");
        ChatSubmitBtn.Clicked += OnChatSubmitButtonClicked;
        ChatSubmitBtn.Focused += OnTextInputActivity;
        chatButtonRow.Children.Add(ChatSubmitBtn);
        ChatCancelBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        SemanticProperties.SetDescription(ChatCancelBtn, "");
        ChatCancelBtn.Clicked += OnChatCancelButtonClicked;
        ChatCancelBtn.Focused += OnTextInputActivity;
        chatButtonRow.Children.Add(ChatCancelBtn);
        ChatInputPanel.Children.Add(chatButtonRow);
        rootGrid.Children.Add(ChatInputPanel);

        GameMenuOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#E0000000"),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        var gameMenuBorder = new Border
        {
            WidthRequest = 420,
            HeightRequest = 520,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            StrokeThickness = 2,
            Stroke = new BrushTypeConverter().ConvertFromInvariantString("#00D2FF") as Brush,
            BackgroundColor = Color.FromArgb("#12121E"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) }
        };
        var gameMenuGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
            Margin = new Thickness(20)
        };
        GameMenuTitle = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#00D2FF"),
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 5)
        };
        gameMenuGrid.Children.Add(GameMenuTitle);
        GameMenuDesc = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#AAAAAA"),
            FontSize = 12,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 15),
            HorizontalTextAlignment = TextAlignment.Center
        };
        Grid.SetRow(GameMenuDesc, 1);
        gameMenuGrid.Children.Add(GameMenuDesc);
        GameMenuItemsContainer = new StackLayout
        {
            Spacing = 8,
            Padding = new Thickness(5)
        };
        var gameMenuScrollView = new ScrollView
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            Margin = new Thickness(0, 0, 0, 15),
            Content = GameMenuItemsContainer
        };
        Grid.SetRow(gameMenuScrollView, 2);
        gameMenuGrid.Children.Add(gameMenuScrollView);
        GameMenuCloseBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        GameMenuCloseBtn.Clicked += OnCloseGameMenuOverlayClicked;
        Grid.SetRow(GameMenuCloseBtn, 3);
        gameMenuGrid.Children.Add(GameMenuCloseBtn);
        gameMenuBorder.Content = gameMenuGrid;
        GameMenuOverlay.Children.Add(gameMenuBorder);
        rootGrid.Children.Add(GameMenuOverlay);

        CustomInputDialog = new Grid
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#E5000000"),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        var customInputBorder = new Border
        {
            WidthRequest = 400,
            HeightRequest = 280,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            StrokeThickness = 2,
            Stroke = new BrushTypeConverter().ConvertFromInvariantString("#00D2FF") as Brush,
            BackgroundColor = Color.FromArgb("#12121E"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) }
        };
        var customInputGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Margin = new Thickness(20),
            RowSpacing = 15
        };
        CustomInputTitle = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#00D2FF"),
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        customInputGrid.Children.Add(CustomInputTitle);
        CustomInputDesc = new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#AAAAAA"),
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        Grid.SetRow(CustomInputDesc, 1);
        customInputGrid.Children.Add(CustomInputDesc);
        CustomInputEntry = new Entry
        {
            WidthRequest = 340,
            HeightRequest = 45,
            BackgroundColor = Color.FromArgb("#202030"),
            TextColor = Colors.White,
            FontSize = 16,
            Placeholder = "",
            HorizontalOptions = LayoutOptions.Center
        };
        CustomInputEntry.Completed += OnCustomInputCompleted;
        CustomInputEntry.TextChanged += OnTextInputActivity;
        CustomInputEntry.TextChanged += OnEntryTextChanged;
        Grid.SetRow(CustomInputEntry, 2);
        customInputGrid.Children.Add(CustomInputEntry);
        var customInputButtonGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 15,
            WidthRequest = 340,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetRow(customInputButtonGrid, 3);
        CustomInputConfirmBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#0066CC"),
            TextColor = Colors.White
        };
        CustomInputConfirmBtn.Clicked += OnCustomInputConfirmClicked;
        customInputButtonGrid.Children.Add(CustomInputConfirmBtn);
        CustomInputCancelBtn = new Button
        {
            Text = "",
            BackgroundColor = Color.FromArgb("#444444"),
            TextColor = Colors.White
        };
        CustomInputCancelBtn.Clicked += OnCustomInputCancelClicked;
        Grid.SetColumn(CustomInputCancelBtn, 1);
        customInputButtonGrid.Children.Add(CustomInputCancelBtn);
        customInputGrid.Children.Add(customInputButtonGrid);
        customInputBorder.Content = customInputGrid;
        CustomInputDialog.Children.Add(customInputBorder);
        rootGrid.Children.Add(CustomInputDialog);

        WarmupOverlay = new Grid
        {
            IsVisible = true,
            BackgroundColor = Colors.Black
        };
        WarmupOverlay.Children.Add(new Label
        {
            Text = "",
            TextColor = Color.FromArgb("#888888"),
            FontSize = 18,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        rootGrid.Children.Add(WarmupOverlay);

        InitializeNamedElements(rootGrid);
        Content = rootGrid;
    }

    /// <summary>
    /// Creates the controls that other partials use by name, places them in the tree, wires the
    /// reset, OTP and new-password buttons, and registers lookup names. A new NameScope is set on
    /// the page first, so every registration below goes into this scope.
    /// </summary>
    private void InitializeNamedElements(Grid rootGrid)
    {
        // This replaces any name scope already on the page. Names registered earlier on this page
        // are not carried over.
        Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, new Microsoft.Maui.Controls.Internals.NameScope());

        // Game HUD handed to the frontend: stats, chat stats (the coordinate label sits at
        // Constants.C_PLAYER_COORDS_INDEX), minimap and the caution box.
        MemoryMeterLabel = new Label { TextColor = Colors.White };
        CharacterWindowLabel = new Label { TextColor = Colors.White };
        CharacterStatsHost = new StackLayout { Children = { CharacterWindowLabel, MemoryMeterLabel } };
        // The single label here is the one that InitializeMiniMapEntries later takes as
        // PlayerMiniCoordLabel by index.
        ChatStatsContainer = new StackLayout { Children = { new Label { TextColor = Colors.White } } };
        MiniMapImageControl = new Image();
        MiniMapPositionHost = new Grid();
        SuperStaticMiniCoordLabel = new Label { TextColor = Colors.White };
        MiniMapSuperStaticLabelHost = new MiniMapLabelHost();
        ModuleMenuDisplayLabel = new Label { TextColor = Colors.White };
        MiniMapModifierHost = new MiniMapLabelHost();
        // Children of a grid cell stack in the order they are added, so the minimap image is at
        // the bottom and the two label hosts draw above the position host.
        MiniMapGraphicHost = new Grid { Children = { MiniMapImageControl, MiniMapPositionHost, MiniMapSuperStaticLabelHost, MiniMapModifierHost } };
        MiniMapOuterBorder = new Border { Content = MiniMapGraphicHost };
        CautionCoordPane1Label = new Label();
        CautionCoordPane2Label = new Label();
        CautionCoordPane3Label = new Label();
        CautionCoordPane4Label = new Label();
        CautionCoordPane5Label = new Label();
        CautionCoordPane6Label = new Label();
        CautionCoordPane7Label = new Label();
        CautionCoordPane8Label = new Label();
        CautionCoordPane9Label = new Label();
        CautionCoordHost = new StackLayout { Children = { CautionCoordPane1Label, CautionCoordPane2Label, CautionCoordPane3Label, CautionCoordPane4Label, CautionCoordPane5Label, CautionCoordPane6Label, CautionCoordPane7Label, CautionCoordPane8Label, CautionCoordPane9Label } };
        CautionDescriptionLabel = new Label();
        CautionDescriptionHost = new StackLayout { Children = { CautionDescriptionLabel } };
        CautionDifficultyLabel = new Label();
        CautionDifficultyHost = new StackLayout { Children = { CautionDifficultyLabel } };
        CautionStatsLabel = new Label();
        Equipment1Pic = new Image();
        Equipment2Pic = new Image();
        Equipment3Pic = new Image();
        Equipment4Pic = new Image();
        Equipment5Pic = new Image();
        Equipment6Pic = new Image();
        Equipment7Pic = new Image();
        Equipment8Pic = new Image();
        CautionEquipmentPicsHost = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { Equipment1Pic, Equipment2Pic, Equipment3Pic, Equipment4Pic, Equipment5Pic, Equipment6Pic, Equipment7Pic, Equipment8Pic } };
        CautionInventoryStackLayout = new StackLayout();
        CautionInventoryScrollView = new ScrollView { Content = CautionInventoryStackLayout };
        CautionCautionBox = new StackLayout { Children = { CautionCoordHost, CautionDescriptionHost, CautionDifficultyHost, CautionStatsLabel, CautionEquipmentPicsHost, CautionInventoryScrollView } };
        CautionCautionScrollView = new ScrollView { Content = CautionCautionBox };
        // The HUD is parented into the root grid but hidden. The frontend receives these instances
        // and can show them or move them.
        rootGrid.Children.Add(new StackLayout { IsVisible = false, Children = { CharacterStatsHost, ChatStatsContainer, MiniMapOuterBorder, CautionCautionScrollView } });

        // The add-character panel opened from the selection screen.
        AddCharNameEntry = new Entry { TextColor = Colors.White };
        AddCharAcademyPicker = new Picker { TextColor = Colors.White };
        AddCharGenderPicker = new Picker { TextColor = Colors.White };
        AddCharRolePicker = new Picker { TextColor = Colors.White };
        // Its pickers get no items here. OpenAddCharPanel reads the academy picker's Items, so
        // something else must fill them before a selection can exist.
        AddCharPanel = new StackLayout { IsVisible = false, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, WidthRequest = 300, Spacing = 10, Children = { AddCharNameEntry, AddCharAcademyPicker, AddCharGenderPicker, AddCharRolePicker } };
        rootGrid.Children.Add(AddCharPanel);

        // Overlays and dialogs the game menu code checks or raises.
        AdiEntry = new Entry();
        HChatEntry = new Entry();
        QuestReqEntry = new Entry();
        QuestReqAmountEntry = new Entry();
        AlertDialogInput = new Entry();
        PasswordDialogInput = new Entry { IsPassword = true };
        RequestDialogInput = new Entry();
        TradeAmountEntry = new Entry { Keyboard = Keyboard.Numeric };
        NpcEntry = new Entry();
        NameEntry = new Entry();
        // The dim overlay's "#80000000" has alpha 80 = 128, about 50 % black. Each overlay starts
        // hidden and is added after AddCharPanel, so it draws above it when shown.
        GameMenuDimOverlay = new Grid { IsVisible = false, BackgroundColor = Color.FromArgb("#80000000") };
        BottomMenuOverlay = new Grid { IsVisible = false, VerticalOptions = LayoutOptions.End };
        MessageCenterOverlay = new Grid { IsVisible = false };
        AdiUnknownFrame = new Grid { IsVisible = false, Children = { AdiEntry } };
        AnswerDialog = new Grid { IsVisible = false, Children = { new StackLayout { Children = { HChatEntry, QuestReqEntry, QuestReqAmountEntry, NpcEntry, NameEntry } } } };
        AlertDialog = new Grid { IsVisible = false, Children = { AlertDialogInput } };
        RequestDialog = new Grid { IsVisible = false, Children = { RequestDialogInput } };
        TradeDialog = new Grid { IsVisible = false, Children = { TradeAmountEntry } };
        PasswordDialog = new Grid { IsVisible = false, Children = { PasswordDialogInput } };
        foreach (var overlay in new View[] { GameMenuDimOverlay, BottomMenuOverlay, MessageCenterOverlay, AdiUnknownFrame, AnswerDialog, AlertDialog, RequestDialog, TradeDialog, PasswordDialog })
        {
            rootGrid.Children.Add(overlay);
        }

        // Screens and controls of the other front-end layouts; kept hidden, they only carry the
        // state their code reads and writes.
        pnlReconnect = new StackLayout { IsVisible = false, Children = { (btnReconnectYes = new Button()), (btnReconnectNo = new Button()), (btnReconnectLogout = new Button()), (btnReconnectSettings = new Button()), (btnReconnectExit = new Button()) } };
        pnlAccount = new StackLayout { IsVisible = false, Children = { (btnAssignCharName = new Button()), (btnAccountBack = new Button()), (btnAccountApply = new Button()) } };
        pnlUpdate = new StackLayout { IsVisible = false, Children = { (btnStartUpdate = new Button()), (btnRestartApp = new Button()), (btnRestartNowNotification = new Button()) } };
        // MainPage.FocusAndKeys routes the title keys through pnlSettings, as MainPage.AccountKeysAndChat does through adq.
        pnlSettings = MainMenuPanel;
        btnSettingsBack = new Button();
        pnlMainButtons = new StackLayout();
        pnlHud = new StackLayout { Children = { (btnHUDSettings = new Button()), (btnHUDLogout = new Button()), pnlMainButtons, (lblBasicInstruction = new Label()) } };
        mainLayout = MainMenuPanel;                    // the title menu MainPage.ItemAndTitleMenus opens
        mainMenu = new StackLayout();
        nameScreen = new StackLayout();
        createScreen = new StackLayout();
        extendScreen = new StackLayout();
        connectingScreen = new StackLayout();
        registerScreen = new StackLayout();
        accountHeaderLayout = new StackLayout();
        _serverDropdown = new Grid();
        _serverDropdownBackdrop = new Grid();
        // The holder stays hidden. It gives these controls a parent in the page so that code
        // reading or writing their state works, but none of them is ever drawn.
        var holder = new StackLayout
        {
            IsVisible = false,
            Children =
            {
                pnlReconnect, pnlAccount, pnlUpdate, btnSettingsBack, pnlHud,
                (txtNewAccountName = new Entry()), (chkShowPassword = new CheckBox()), (chkRegisterShowPassword = new CheckBox()),
                (chkHonorPledge = new CheckBox()), (sldPlayerSprite = new Slider()), (btnClassAssassin = new Button()), (btnClassMage = new Button()),
                (btnPlayChar = new Button()), (pickerHairType = new Picker()), (pickerHairStyle = new Picker()),
                mainMenu, nameScreen, createScreen, extendScreen, connectingScreen, registerScreen, accountHeaderLayout,
                (closeButton = new Button()), (backButton = new Button()), _serverDropdown, _serverDropdownBackdrop,
                (_registerServerAddressEntry = new Entry()), (_registerServerPortEntry = new Entry { Keyboard = Keyboard.Numeric }),
                (_registerInviteKeyEntry = new Entry()), (_enterInviteKeyEntry = new Entry()), (_enterConfirmed = new Button()),
                (_loginQuitButton = new Button()), (_registerBackButton = new Button()), (_createCharConfirmed = new Button())
            }
        };
        rootGrid.Children.Add(holder);

        // The account panels' submit buttons run the forms of MainPage.AccountForms (login and register are
        // wired with the other form entries by ConfigureUiStyle).
        RequestOtpBtn.Clicked += (_, _) => SubmitResetForm();
        VerifyBtn.Clicked += (_, _) => SubmitOtpForm();
        ResendOtpBtn.Clicked += OnResendOtpClicked;
        NewPassSubmitBtn.Clicked += (_, _) => SubmitNewPasswordForm();

        // Names the partials look up with FindByName. Several names may reach one element.
        RegisterElementName("CharacterSelectPanel", CharSelectPanel);
        RegisterElementName("txtCreateCharName", NewCharNameEntry);
        RegisterElementName("SkillSearchEntry", OtpEntry);
        RegisterElementName("InventorySearchEntry", NewPassEntry);
        RegisterElementName("InventoryItemsEntry", ConfirmNewPassEntry);
        RegisterElementName(MainMenuStackName, MainMenuPanel);
        RegisterElementName(RegisterEmailEntryName, RegEmailEntry);
        RegisterElementName(RegisterPasswordEntryName, RegPassEntry);
        RegisterElementName(RegisterConfirmEntryName, RegConfirmEntry);
        RegisterElementName(ForgotEmailEntryName, ResetEmailEntry);
        RegisterElementName(AppConstants.AuthRegEmailEntry, RegEmailEntry);
        RegisterElementName(AppConstants.AuthRegPasswordEntry, RegPassEntry);
        RegisterElementName(AppConstants.AuthRegPasswordRepeatEntry, RegConfirmEntry);
        RegisterElementName(AppConstants.AuthResetEmailEntry, ResetEmailEntry);
        RegisterElementName(AppConstants.AuthOtpEntry, OtpEntry);
        RegisterElementName(AppConstants.AuthNewPassPhase1Entry, NewPassEntry);
        RegisterElementName(AppConstants.AuthNewPassPhase2Entry, ConfirmNewPassEntry);
        // Return values from these calls are registered like the constant names above. An empty or
        // null result is skipped, and a name that is already taken keeps its first element.
        RegisterElementName(c.fx.bzk(), RegEmailEntry);
        RegisterElementName(c.fx.bzl(), RegPassEntry);
        RegisterElementName(c.fx.bzm(), RegConfirmEntry);
        RegisterElementName(c.fx.cqe(), ResetEmailEntry);
        RegisterElementName(c.fx.bzn(), OtpEntry);
        RegisterElementName(c.fx.bzo(), NewPassEntry);
        RegisterElementName(c.fx.bzp(), ConfirmNewPassEntry);
        RegisterElementName(c.fx.dov(), NewCharNameEntry);
        RegisterElementName(c.fx.dba(), OtpPanel);
        RegisterElementName(c.fx.dbb(), LoginPanel);
        RegisterElementName(c.fx.dbc(), RegisterPanel);
        RegisterElementName(c.fx.dbd(), ResetPassPanel);
        RegisterElementName(c.fx.dbe(), NewPassPanel);
        RegisterElementName(UiFormAssembler.RegisterUserFieldName, RegEmailEntry);
        RegisterElementName(UiFormAssembler.CreateCharNameFieldName, NewCharNameEntry);
        RegisterElementName(UiFormAssembler.EnterInviteFieldName, _enterInviteKeyEntry);
        RegisterElementName(EmailEntryName, txtEmail);
        RegisterElementName(PasswordEntryName, txtPassword);
        RegisterElementName(LoginButtonName, LoginSubmitBtn);
        RegisterElementName(RegisterBackButtonName, CancelBtn2);
        // Each of these names gets a fresh control added to the hidden holder. A name that is
        // already registered still adds a control, but the lookup keeps returning the earlier
        // element.
        foreach (var name in new[] { "txtAccountCharName", "txtKOTH", "txtNoRankings",
            UiFormAssembler.EnterCharNameFieldName, UiFormAssembler.EnterPasswordFieldName,
            UiFormAssembler.CreateCharPasswordFieldName, UiFormAssembler.CreateCharConfirmFieldName })
        {
            RegisterHeldElement(holder, name, new Entry());
        }
        foreach (var name in new[] { TitleLabelName, SubtitleLabelName, HostHeaderLabelName, JoinHeaderLabelName,
            IpJoinHeaderLabelName, CreateHeaderLabelName, ExtendHeaderLabelName, ConnectingHeaderLabelName,
            NameHintLabelName, CreateHintLabelName, ExtendHintLabelName, AccountLabelName })
        {
            RegisterHeldElement(holder, name, new Label());
        }
        foreach (var name in new[] { NameBackButtonName, CreateBackButtonName, ExtendBackButtonName, ConnectingBackButtonName,
            HostButtonName, JoinButtonName, ContinueButtonName, CreateButtonName, ExtendButtonName, IpJoinButtonName,
            OptionsButtonName, AccountBackButtonName, RegisterButtonName })
        {
            RegisterHeldElement(holder, name, new Button());
        }
        RegisterHeldElement(holder, "charRow", new StackLayout());
        RegisterHeldElement(holder, AccountRowName, new StackLayout());
    }

    /// <summary>
    /// The view is parented before it is registered, so a FindByName result is always part of the
    /// page tree, even when the name itself was already taken.
    /// </summary>
    private void RegisterHeldElement(StackLayout holder, string name, View view)
    {
        holder.Children.Add(view);
        RegisterElementName(name, view);
    }

    /// <summary>
    /// The first registration of a name wins. Later calls with the same name are ignored instead of
    /// throwing, so the order of the calls above decides which element a shared name returns.
    /// </summary>
    private void RegisterElementName(string name, object element)
    {
        var scope = Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this);
        // Empty or null names are skipped, because the scope would not accept them as lookup keys.
        if (!string.IsNullOrEmpty(name) && scope.FindByName(name) == null)
        {
            scope.RegisterName(name, element);
        }
    }

}
