using Libraries;
using Maui.Controls.Sample;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using Microsoft.Maui.Platform;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Client;

public partial class MainPage : ContentPage
{
    private IDialogService _dialogService;
    private ISystemInfoService _systemInfoService;

    private bool _isWarmupCompleted;
    private bool _isWarmupInProgress;
    private bool _isFrontendInitialized;
    private bool _isInspectKeyHeld;
    private bool _isModifierFocusQueued;
    private bool _isUserValidated;
    private bool _isCustomDialogOpen;
    private bool _isMainMenuTransitionCommitted;
    private bool _isSessionExpiredMessageActive;
    private bool _isAccountProfileStatisticProgressEnabled;

    private ObservableCollection<string> _roster = new ObservableCollection<string>();
    private string? _selectedCharacterSlotOnSelectionScreen;
    private string? _pendingEnterWorldSlotName;
    private string? _lastEnteredSlotName;
    private string? _lastEnteredSaveId;
    private string? _startupCharacterNameArg;
    private readonly List<string> _pendingCharacterCreationResults = new List<string>();
    private readonly List<string> _pendingCharacterDeletionResults = new List<string>();
    private readonly Dictionary<string, CharacterProfileStatistic> _characterProfileStatistics = new Dictionary<string, CharacterProfileStatistic>();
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
        base.OnAppearing();
        AssignMemoryMeterLabel();
        AssignSuperStaticMiniCoordLabel();
        AssignCharacterWindowLabel();
        ReconfigureNameSanitizerFallback();
        SetMiniMapGraphicVisibility(false);

        // Both flags are checked because OnAppearing is async void and can re-enter during the
        // awaited preferences call; the in-progress flag blocks a parallel warmup.
        if (_isWarmupCompleted || _isWarmupInProgress)
        {
            return;
        }

        // BeginWarmup sets the in-progress flag before the first await, which is what makes the
        // guard effective for re-entrant calls.
        BeginWarmup();
        try
        {
            // The result is discarded; only completion matters, and a throw lands in the catch
            // with the frontend not yet built.
            _ = await _systemInfoService.GetAccountPreferencesAsync();
            // Fetched only when empty, so a retry after a failed warmup keeps codes already
            // loaded.
            if (_academyCode == null || _academyCode.Length == 0)
            {
                _academyCode = _systemInfoService.GetAcademyWithCode();
            }

            RefreshAcademyPickerSource();

            EnsureGameFrontendInitialized();
            // Set after EnsureGameFrontendInitialized returns, so a throw inside leaves it false
            // and a retry rebuilds the frontend.
            _isFrontendInitialized = true;
            _isWarmupCompleted = true;

            // If this throws, the completed flag is already true, so no later appearance retries
            // warmup.
            StartNativeGameLifetimeRunnerOnce();

            EnsureGameFocusActive();
        }
        catch (Exception ex)
        {
            // Hidden on failure so the error dialog is visible; only the in-progress flag is
            // reset, in finally.
            HideWarmupOverlay();
            LogToFile("Warmup failed before the main menu could finish starting: " + ex);
            // The dialog task is discarded so the in-progress flag clears without waiting for the
            // user.
            _ = _dialogService.ShowAccountActionDialogAsync(
                "Startup Error",
                "The application could not finish starting this time. Please check the network or try again.");
        }
        finally
        {
            // Cleared on success and failure, allowing a retry unless warmup got past the
            // completed flag.
            _isWarmupInProgress = false;
        }
    }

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

    private void EnsureGameFrontendInitialized()
    {
        if (_isFrontendInitialized)
        {
            return;
        }

        // These must run before construction: InitializeMiniMapEntries assigns
        // PlayerMiniCoordLabel, which the constructor receives by value.
        StyleInputEntries();
        PositionModuleDisplayLabel();
        InitializeMiniMapEntries();

        // Argument order must match the GameFrontend60 constructor; it takes three coordinate pane
        // labels and no loot menu callback.
        GameFront = new GameFrontend60(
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
            OpenGameEquipmentModMenu,
            GC.GetTotalMemory);

        // Prepared after construction and before Initialize, so Initialize can rely on the
        // manifest.
        PrepareCorrectMiniMapGraphicImageManifest();
        GameFront.Initialize();
    }

    /// <summary>
    /// No guard of its own; it depends on OnAppearing reaching it only once per successful warmup.
    /// </summary>
    private void StartNativeGameLifetimeRunnerOnce()
    {
        GameFront?.StartNativeGameLifetime();
    }

    private void BeginWarmup()
    {
        _isWarmupInProgress = true;
        ShowWarmupOverlay();
        LogToFile("Starting warmup");
    }

    /// <summary>
    /// async void: warmup continues while the overlay fades in.
    /// </summary>
    private async void ShowWarmupOverlay()
    {
        WarmupOverlay.IsVisible = true;
        CharSelectPanel.IsVisible = false;
        CharCreatePanel.IsVisible = false;
        MainMenuPanel.IsVisible = false;
        HiddenBtn.IsVisible = false;

        await WarmupOverlay.FadeToAsync(1, 250, Easing.SpringOut);
        // Runs after a 250 ms fade, when GameFront may still be null on the first warmup.
        GameFront.StyleCursorPositioner(GlobalFocusCatcher, GameFrontState.GameCursorThickness);
    }

    /// <summary>
    /// Fire-and-forget; the overlay stays hit-testable for the 300 ms fade before IsVisible is
    /// cleared.
    /// </summary>
    private async void HideWarmupOverlay()
    {
        await WarmupOverlay.FadeToAsync(0, 300, Easing.SpringOut);
        WarmupOverlay.IsVisible = false;
    }

    private void ReconfigureNameSanitizerFallback()
    {
        _systemInfoService.AllCharacterNames = GameFrontState.AllCharacterNames;
    }

    private void PositionModuleDisplayLabel()
    {
        MiniMapModifierHost.SetModuleMenuLabel(ModuleMenuDisplayLabel);
    }

    /// <summary>
    /// The container must already hold more than C_PLAYER_COORDS_INDEX children, or warmup aborts
    /// below.
    /// </summary>
    private void InitializeMiniMapEntries()
    {
        if (ChatStatsContainer.Children.Count > Constants.C_PLAYER_COORDS_INDEX)
        {
            PlayerMiniCoordLabel = (Label)ChatStatsContainer.Children[Constants.C_PLAYER_COORDS_INDEX];
            PlayerMiniCoordLabel.Text = C_PLAYER_COORDS_MARKER;
            return;
        }

        // The message reports the actual child count for diagnosis.
        throw new ArgumentOutOfRangeException(nameof(ChatStatsContainer), $"Client child count: {ChatStatsContainer.Children.Count}");
    }

    private MenuDataModel60.FormData _pendingAddCharacterFields = new MenuDataModel60.FormData{AccountName = string.Empty,CharacterName = string.Empty,CharAcademy = string.Empty,CharGender = string.Empty,CharRole = string.Empty};
    private bool _showingCreateCharPanel;
    private bool _showingAddCharPanel;
    private bool _showingCustomInputPanel;
    /// <summary>
    /// Clears all pending fields and the admin account name.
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
    /// Name, gender and role are reset each time; a chosen academy is kept and its code recopied.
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

        if (AddCharAcademyPicker.SelectedIndex > -1)
        {
            var selectedDisplay = AddCharAcademyPicker.Items[AddCharAcademyPicker.SelectedIndex];
            // The stored academy is the text after the last space, so display items must end with
            // the code.
            _pendingAddCharacterFields.CharAcademy = CharacterEntryTextConverter
                .ExtractFinalCharactersAfterLastSpaceDelimiter(selectedDisplay, true, true);
        }
        else
        {
            AddCharAcademyPicker.SelectedIndex = -1;
            _pendingAddCharacterFields.CharAcademy = string.Empty;
        }
    }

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
        _pendingAddCharacterFields.CharacterName = AddCharNameEntry.Text?.Trim() ?? string.Empty;
        // Gender is only overwritten when picked; otherwise the previous pending value is sent.
        if (AddCharGenderPicker.SelectedIndex > -1)
        {
            _pendingAddCharacterFields.CharGender = AddCharGenderPicker.Items[AddCharGenderPicker.SelectedIndex];
        }

        // The adminName returned by validation drives the roster lookup below.
        var resultAddChar = _systemInfoService.GetValidCharacterInput(1, _pendingAddCharacterFields.CharacterName, _pendingAddCharacterFields.AccountName, _pendingAddCharacterFields.CharAcademy);
        var (isValid, adminName, error) = (resultAddChar.IsValidInput, resultAddChar.AccountName, resultAddChar.ErrorReason);
        if (!isValid)
        {
            _ = _dialogService.ShowAccountActionDialogAsync("Error", $"{error}");
            return;
        }

        string pendingAddCharacterName = _pendingAddCharacterFields.CharacterName;

        // Repopulate the roster list
        GameFront.RefreshTransitionGameRoster(adminName);
        // The indexer throws KeyNotFoundException if the returned account name is absent.
        var updatedRoster = _systemInfoService.GetAccountsDictionary()[adminName]
            .Hashtable_CharacterRoster.Keys
            .OrderBy(slotName => slotName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Cleared before refilling so the bypassed load path does not append duplicates.
        _roster.Clear();
        PopulateRosterFromSource(updatedRoster, initialLoadBypass: true);

        // Case-insensitive match; null when the new name is not in the roster yet.
        string? matchedSlotName = updatedRoster
            .FirstOrDefault(name => name.Equals(pendingAddCharacterName, StringComparison.OrdinalIgnoreCase));
        _selectedCharacterSlotOnSelectionScreen = matchedSlotName;

        OpenCharacterSelectionPanel();
    }

    private void OnChatSubmitButtonClicked(object? sender, EventArgs e)
    {
        // A null GameFront counts as NoOp, so the panel stays open.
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
        // A non-empty AccountKey returns to character selection; otherwise only the main menu is
        // reshown.
        if (_systemInfoService.AccountKey.Length > 0)
        {
            OpenCharacterSelectionPanel();
        }
        else
        {
            MainMenuPanel.IsVisible = true;
        }
    }

    private void OnCreateCharSlotClicked(object? sender, EventArgs e)
    {
        ResetCharacterCreationPanel();
        OpenAddCharPanel();

    }

    private void OnConfirmCreateClicked(object? sender, EventArgs e)
    {
        SendCharacterCreationRequest();
    }

    private void OnCancelCreateClicked(object? sender, EventArgs e)
    {
        // Both branches run the reset below, so cancelled input is always cleared.
        if (_systemInfoService.AccountKey.Length > 0)
        {
            CharSelectPanel.IsVisible = true;
            OpenCharacterSelectionPanel();
        }
        else
        {
            MainMenuPanel.IsVisible = true;
        }
        ResetCharacterCreationPanel();
    }

    private void ClearCharacterCardSelection()
    {
        _selectedCharacterSlotOnSelectionScreen = null;
        SelectedCharacterChangeOnSelectionScreen();
    }

    /// <summary>
    /// Non-Border children are skipped; card views are hidden along with their border.
    /// </summary>
    private void HideAllCharacterSlots()
    {
        foreach (View item in CharContainer.Children)
        {
            if (item is not Border cardBorder)
            {
                continue;
            }

            if (cardBorder.Content is CharacterCardView characterCardView)
            {
                cardBorder.IsVisible = false;
                characterCardView.IsVisible = false;
                continue;
            }

            if (cardBorder.Content is IView inner)
            {
                inner.IsVisible = false;
            }

            cardBorder.IsVisible = false;
        }

        // The create button is hidden too so an empty selection screen shows nothing clickable.
        BtnCreateNewCharSlot.IsVisible = false;
    }

    private Button GlobalFocusCatcher;
    private StackLayout MainMenuPanel;
    private Label lblMainTitle;
    private Button HiddenBtn;
    private StackLayout CharSelectPanel;
    private Label lblCharSelect;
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
    private Button LoginSubmitBtn;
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
    private StackLayout ChatInputPanel;
    private Label ChatInputTitle;
    private Entry ChatWhisperTargetEntry;
    private Entry ChatInputEntry;
    private Button ChatSubmitBtn;
    private Button ChatCancelBtn;
    private Grid GameMenuOverlay;
    private Label GameMenuTitle;
    private Label GameMenuDesc;
    private StackLayout GameMenuItemsContainer;
    private Button GameMenuCloseBtn;
    private Grid CustomInputDialog;
    private Label CustomInputTitle;
    private Label CustomInputDesc;
    private Entry CustomInputEntry;
    private Button CustomInputConfirmBtn;
    private Button CustomInputCancelBtn;
    private Grid WarmupOverlay;

    private void InitializeComponent()
    {
        Title = "";
        Resources[""] = new CharacterEntryTextConverter();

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
        CharContainer.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(""));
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
            Stroke = new BrushTypeConverter().ConvertFromInvariantString("") as Brush,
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
            Stroke = new BrushTypeConverter().ConvertFromInvariantString("") as Brush,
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

        Content = rootGrid;
    }

}
