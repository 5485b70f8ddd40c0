namespace Client;

/// <summary>
/// The in-game frontend of the page: it is handed the HUD views (minimap, coordinate labels,
/// caution box, stats, chat entries) and the page's menu openers, styles the focus catcher, keeps
/// the memory meter current while the game runs and submits the chat panel.
/// </summary>
public class GameFrontend80
{
    private readonly GameFrontState _state;
    private readonly Label _memoryMeterLabel;
    private readonly StackLayout _cautionBox;
    private readonly Label[] _coordPaneLabels;
    private readonly Label _cautionDescriptionLabel;
    private readonly Label _cautionDifficultyLabel;
    private readonly Label _cautionStatsLabel;
    private readonly Entry _chatInputEntry;
    private readonly Func<bool, long> _getTotalMemory;
    private IDispatcherTimer? _lifetimeTimer;

    public GameFrontend80(
        GameFrontState state,
        Action openSanitizeMenu,
        Grid miniMapGraphicHost,
        Image miniMapImage,
        Grid miniMapPositionHost,
        Label playerCoordLabel,
        MiniMapLabelHost superStaticLabelHost,
        Label superStaticCoordLabel,
        Label memoryMeterLabel,
        StackLayout cautionBox,
        ScrollView cautionScrollView,
        StackLayout cautionCoordHost,
        Label coordPane1, Label coordPane2, Label coordPane3, Label coordPane4, Label coordPane5,
        Label coordPane6, Label coordPane7, Label coordPane8, Label coordPane9,
        StackLayout cautionDescriptionHost,
        Label cautionDescriptionLabel,
        StackLayout cautionDifficultyHost,
        Label cautionDifficultyLabel,
        Label cautionStatsLabel,
        StackLayout equipmentPicsHost,
        Image equipment1, Image equipment2, Image equipment3, Image equipment4,
        Image equipment5, Image equipment6, Image equipment7, Image equipment8,
        ScrollView inventoryScrollView,
        StackLayout inventoryStackLayout,
        Border miniMapOuterBorder,
        StackLayout characterStatsHost,
        Label characterWindowLabel,
        StackLayout chatStatsContainer,
        Entry chatInputEntry,
        Entry chatWhisperTargetEntry,
        Action openChatInputDialog,
        Action openShortNumberInputDialog,
        MiniMapLabelHost modifierHost,
        Action openModuleMenu,
        Action openInventoryMenu,
        Action openLootMenu,
        Action openEquipmentModMenu,
        Func<bool, long> getTotalMemory)
    {
        _state = state;
        _memoryMeterLabel = memoryMeterLabel;
        _cautionBox = cautionBox;
        _coordPaneLabels = new[] { coordPane1, coordPane2, coordPane3, coordPane4, coordPane5, coordPane6, coordPane7, coordPane8, coordPane9 };
        _cautionDescriptionLabel = cautionDescriptionLabel;
        _cautionDifficultyLabel = cautionDifficultyLabel;
        _cautionStatsLabel = cautionStatsLabel;
        _chatInputEntry = chatInputEntry;
        _getTotalMemory = getTotalMemory;
    }

    /// <summary>Starts with an empty caution box and a current memory reading.</summary>
    public void Initialize()
    {
        foreach (var label in _coordPaneLabels) label.Text = string.Empty;
        _cautionDescriptionLabel.Text = string.Empty;
        _cautionDifficultyLabel.Text = string.Empty;
        _cautionStatsLabel.Text = string.Empty;
        _cautionBox.IsVisible = false;
        UpdateMemoryMeter();
    }

    /// <summary>Runs for the game's lifetime: the memory meter is refreshed once a second.</summary>
    public void StartNativeGameLifetime()
    {
        if (_lifetimeTimer != null) return;
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.GetForCurrentThread();
        if (dispatcher == null) return;
        _lifetimeTimer = dispatcher.CreateTimer();
        _lifetimeTimer.Interval = TimeSpan.FromSeconds(1);
        _lifetimeTimer.Tick += (_, _) => UpdateMemoryMeter();
        _lifetimeTimer.Start();
    }

    /// <summary>The focus catcher carries the game cursor frame.</summary>
    public void StyleCursorPositioner(Button cursor, double thickness)
    {
        cursor.BorderWidth = thickness;
    }

    /// <summary>The roster shown next belongs to this account.</summary>
    public void RefreshTransitionGameRoster(string accountName)
    {
        _state.RosterAccountName = accountName ?? string.Empty;
    }

    /// <summary>
    /// Submits the chat panel as pressing Enter in it does; an empty message does nothing.
    /// </summary>
    public ChatSubmitAction SubmitChatInput()
    {
        if (string.IsNullOrWhiteSpace(_chatInputEntry.Text))
            return ChatSubmitAction.NoOp;
        ((IEntryController)_chatInputEntry).SendCompleted();
        return ChatSubmitAction.Submitted;
    }

    private void UpdateMemoryMeter()
    {
        _memoryMeterLabel.Text = (_getTotalMemory(false) / (1024 * 1024)).ToString() + " MB";
    }
}
