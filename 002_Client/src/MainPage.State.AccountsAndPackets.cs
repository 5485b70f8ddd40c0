using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Input;

namespace Client;

/// <summary>
/// The state of MainPage.AccountKeysAndChat, .GamePackets, .ShopFollowPets,
/// .FocusRingsAndTutorial, .Prompts and .GuildAndMarket (account screens, game-state packets, shop,
/// pets, tutorial, chat input, guild), the second names those files call other partials' members
/// by, and a few helpers they call.
/// </summary>
public partial class MainPage
{
    // ---- Account screens (MainPage.AccountKeysAndChat; MainPage.CharacterSelect and .PartyMenus read and reset the same state) ----
    private bool _isCharacterSelectOpen;               // character select is open
    private bool _isCreatingCharacter;                 // creating a character
    private string _deletingCharacterName = string.Empty;  // character pending deletion
    private List<string> _characterEntries = new();    // character list of the account
    private int _savedEmailIndex = -1;                 // index into the saved e-mails, -1 = none
    private string _typedOtpCode = string.Empty;       // typed code
    private string _newPassword = string.Empty;        // new password
    private string _newPasswordRepeat = string.Empty;  // new password repeated
    private TimeSpan _failedRequestCooldown = TimeSpan.Zero;  // resend cooldown after a failed code request

    private void NavigateModalByKey(string key) => HandleModalNavigation(MenuToken(key));
    private void SubmitChatPanel() => OnChatSubmitButtonClicked(null, EventArgs.Empty);
    // While a language is being chosen (MainPage.TitleActions), Down and Up step through the languages.
    private void SelectNextTitleMenuItem() { if (_isChoosingLanguage) StepLanguage(1); else SelectNextMainMenuItem(); }
    private void SelectPreviousTitleMenuItem() { if (_isChoosingLanguage) StepLanguage(-1); else SelectPreviousMainMenuItem(); }
    private void MoveCharacterSelectionByKey(string key) => MoveCharacterSelection(MenuToken(key));
    private void AdjustCharacterEntryByKey(string key) => HandleCharacterMenuAdjust(MenuToken(key));

    /// <summary>
    /// MainPage.AccountKeysAndChat (and MainPage.FocusAndKeys through it) names keys with the fx
    /// tokens; MainPage.CharacterSelect's menu routines compare MENU_* and UI_* actions. Any other
    /// key name passes unchanged.
    /// </summary>
    private static string MenuToken(string key)
    {
        if (key == c.fx.cta() || key == c.fx.cvy() || key == c.fx.dpn()) return "MENU_PREV";
        if (key == c.fx.csz() || key == c.fx.cvz() || key == c.fx.dpm()) return "MENU_NEXT";
        if (key == c.fx.csy() || key == c.fx.cvw() || key == c.fx.dpt()) return "MENU_LEFT";
        if (key == c.fx.cst() || key == c.fx.cvx() || key == c.fx.dpu()) return "MENU_RIGHT";
        if (key == c.fx.cwa()) return "UI_CONFIRM";
        if (key == c.fx.cvv()) return "MENU_ACTIVATE";
        if (key == c.fx.cwc()) return "UI_BACK";
        return key;
    }

    /// <summary>Enter on the title menu: a sub-level option runs as a menu action, a main option opens its page.</summary>
    private void ConfirmTitleMenuSelection(object? sender, EventArgs e)
    {
        if (subMenuActive && subMenuIndex >= 0 && subMenuIndex < subMenuOptions.Length)
            HandleActionAsync(subMenuOptions[subMenuIndex]);
        else if (!subMenuActive) ActivateSelectedMenuItem();
    }

    /// <summary>Moves focus to the control; false when there is none or it cannot take focus.</summary>
    private bool agl(VisualElement control) => control != null && control.Focus();

    /// <summary>
    /// Tab inside the character-creation form: true when the form's own focus ring moved focus,
    /// so the key is consumed.
    /// </summary>
    private bool CycleCharacterFormFocus(object source) => CycleFocusLongForm(source, GetAsyncKeyState(16) < 0) == true;

    // Chat ops dqt and dqu: the two channels whose sound and speech toggles (wt/wz, wx/xd) only
    // MainPage.OptionsAndBindings sets; handled like the plain channel of ReceiveNormalChat(string[]).
    private void ReceivePvpChat(string[] args) => ReceivePlainChat(args, wt, wz);
    private void ReceiveGroupChat(string[] args) => ReceivePlainChat(args, wx, xd);

    private void ReceivePlainChat(string[] args, bool sound, bool speech)
    {
        string targetName = args[1];
        if (_blockedNames.Contains(targetName)) return;
        string message = string.Join(c.fx.bqn(), args.Skip(2));
        string now = DateTime.Now.ToString(c.fx.cbg());
        chatMessages.Add(new ChatMessage { Channel = c.fx.cil(), Sender = targetName, RealSender = targetName, Text = message, Timestamp = now });
        OnChatMessageAdded();
        if (_chatCatIndex != 0) return;
        if (sound) AudioManager.Play2D(c.fx.dqv(), 0.6f);
        if (speech)
            ScreenReader.AnnounceChat(targetName + c.fx.boa() + message + (wr ? c.fx.cis() + now + c.fx.bvq() : c.fx.bpn()));
    }

    // ---- Game-state packets (MainPage.GamePackets) ----
    private int _inventoryCapacity;                    // inventory capacity
    private readonly List<string> _queuedLootAnnouncements = new();  // loot lines waiting to be spoken
    private string _currentMapMusicPath = string.Empty;  // current map music path
    private long _lastZoneLockAnnounceTick;            // tick of the last zone-lock announcement
    private readonly List<MapEntity> onlinePlayers = new();

    private void HandlePartyMessage(string[] args) => ShowPartyMessage(args[1], args[2], args.Length > 3 ? args[3] : string.Empty);

    /// <summary>Speaks the queued loot lines at once and empties the queue.</summary>
    private void FlushLootAnnouncements()
    {
        if (_queuedLootAnnouncements.Count == 0) return;
        string text = string.Join(c.fx.bqo(), _queuedLootAnnouncements);
        _queuedLootAnnouncements.Clear();
        ScreenReader.Announce(text);
    }

    /// <summary>New map data or a new floor: the ambience of the zone under the player follows.</summary>
    private void UpdateAmbienceForFloor(int z) =>
        PlayerController.UpdateZoneAmbience(MapManager.CheckCollision(PlayerController.X, PlayerController.Y, z));

    // ---- Shop, follow, pets and voices (MainPage.ShopFollowPets) ----
    private GameMenu? _shopMenu;                       // shop menu to return to
    private string _shopId = string.Empty;             // its shop id ("" for ground loot)
    private string _pendingFollowName = string.Empty;  // pending follow request: name
    private DateTime _pendingFollowRequestedAt;        // time
    private int _pendingFollowStartX, _pendingFollowStartY;  // player position when asked
    private long _lastWhereIsRequestTick;              // tick of the last where-is request
    private bool _isPetItemReannouncePending, _isPetDescribePending, _isPetMenuRequestPending, _isPetSummonCheckPending;  // re-announce, describe, menu, summon check pending
    private readonly Dictionary<string, string> _voiceClassSlugs = new(StringComparer.OrdinalIgnoreCase);  // class -> voice folder
    private readonly Dictionary<string, string> _voiceGenderSlugs = new(StringComparer.OrdinalIgnoreCase);  // gender -> voice folder

    private MapEntity RefreshEntity(MapEntity target) => ResolveFollowTarget(target);
    private static string GetPetSoundPath(string petName, string sound, string fallback) => PetSoundPath(petName, sound, fallback);
    private void RefreshMenu() => RefreshGameMenuOverlayVisuals();
    private void AnnounceCurrentItem() => AnnounceCurrentMenuItem();
    private void AddToMessageLog(string text) => AddSystemChatMessage(text);
    private void AnnounceInMenu(string text) => ScreenReader.Announce(text);
    private static string ShopDisplayName(string shopId) => LangManager.Get(shopId);
    /// <summary>A server sound name: a path is kept, a bare name is an .ogg under sfx/.</summary>
    private static string ResolveSoundName(string name) =>
        name.Contains('/') ? name : "sfx/" + name + (System.IO.Path.HasExtension(name) ? string.Empty : ".ogg");
    private static string VoiceCueSuffix(VoiceCue cue) => cue.ToString().ToLowerInvariant() + ".ogg";

    // The NPC's buy and sell lists come from the server: the request goes out like any other
    // NPC action (cmr + npc | rest).
    private void OpenNpcBuyMenu(string npcId) => NetworkManager.SendPacket(c.fx.cmr() + npcId + c.fx.bqn() + c.fx.ecj(), 0, true);
    private void OpenNpcSellMenu(string npcId) => NetworkManager.SendPacket(c.fx.cmr() + npcId + c.fx.bqn() + c.fx.eck(), 0, true);
    private void ReopenSellMenu(string shopId, bool playSound) => OpenNpcSellMenu(shopId);

    /// <summary>The shop list's quantity prompt (MainPage.ExchangePackets), which then confirms the purchase.</summary>
    private void AskPurchaseQuantity(string shopId, string itemId, long price) => PromptAuctionQuantity(shopId, itemId, price);

    private void SetBeaconTarget(string target)
    {
        if (string.IsNullOrEmpty(target)) StopNavigation(false);
    }

    private void OnPetMenuAdjust(GameMenu menu, string key)
    {
        if (menu.CurrentIndex < 0 || menu.CurrentIndex >= menu.Items.Count) return;
        HandlePetMenuAction(menu.Items[menu.CurrentIndex].ActionId);
    }

    // ---- Focus rings, tutorial and item target menu (MainPage.FocusRingsAndTutorial) ----
    private Entry? _lastFocusedEntry;                  // last focused entry
    private int _lastTutorialStep, _lastTutorialFlags;  // tutorial step and flags last spoken
    private bool _isTutorialKeyHandlerSubscribed;      // tutorial key handler subscribed

    private bool IsFriendOnline(string name) => _friendOnlineStatus.TryGetValue(name, out bool online) && online;

    /// <summary>Tab from the source: the focus ring of the panel that is showing moves on.</summary>
    private bool CycleVisibleFormFocus(object source)
    {
        if (aeh.IsVisible) return CycleFocusTripleEntryForm(source, false) ?? false;
        if (aeo.IsVisible) return CycleFocusShortForm(source, false) ?? false;
        if (aet.IsVisible) return CycleFocusEntryForm(source, false) ?? false;
        if (aez.IsVisible) return CycleFocusDoubleEntryForm(source, false) ?? false;
        if (aff.IsVisible) return CycleFocusLongForm(source, false) ?? false;
        return CycleFocusMainForm(source, false);
    }

    private sealed class DelayedCheckState
    {
        public long StartTicks;
        public System.Timers.Timer CheckTimer;

        /// <summary>One-shot: the check timer stops at its first tick.</summary>
        public void OnCheckTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            CheckTimer.Stop();
            CheckTimer.Dispose();
        }
    }

    private sealed class SlotIndexMatcher
    {
        public int SlotIndex;
        public bool Matches(ClientInventoryItem item) => item.SlotIndex == SlotIndex;
    }

    // ---- Focus retry, chat input and prompts (MainPage.Prompts) ----
    private int chatTargetMode;
    private IEnumerable<PartyMember> partyMembers => _partyMembers;
    private object? activePrompt => TextInputOverlay.IsVisible ? TextInputOverlay : null;

    private bool HasLegitimateFocus(VisualElement control) => IsControlFocused(control);
    private Microsoft.UI.Xaml.Controls.Control GetUnpackedWrapper(Microsoft.UI.Xaml.DependencyObject node) => FindFocusableControl(node);

    /// <summary>A confirmation menu is up: focus must not be taken from it.</summary>
    private bool GetApplyConfirmationToHandle(VisualElement control) => _activeGameMenu?.IsStrictModalRequest == true;

    /// <summary>The page has no native view yet.</summary>
    private bool IsHeadlessActive() => Handler == null;

    private void RefreshChatInputLayout() => ((IView)chatInputOverlay).InvalidateMeasure();

    private void ShowTextPrompt(string title, string prompt, string text, bool isPassword, Action<string> callback, string? confirmText, string? cancelText, int maxLength) =>
        ShowTextInput(title, prompt, text, isPassword, callback, confirmText, cancelText, maxLength);

    private void ClosePrompt(bool playSound) => CloseCustomInputDialog();

    private void SpeakText(string text) => ScreenReader.Announce(text);

    private static string? DescribePartyMember(PartyMember? member) =>
        member == null ? null : member.Name + c.fx.bqo() + member.Hp + c.fx.brk() + member.MaxHp;

    /// <summary>Quantity prompt of an inventory item (at most the count held), then OnQuantityEntered.</summary>
    private void PromptQuantity(string itemId, string itemName, long itemValue, int quantity = 0)
    {
        if (quantity > 0) return;
        long max = Inventory.Where(i => i.ItemId == itemId).Sum(i => (long)i.Quantity);
        ShowTextInput(itemName, LangManager.Get("text_input_prompt"), string.Empty, false,
            input => OnQuantityEntered(input, itemId, itemName, itemValue, max));
    }

    /// <summary>Quantity prompt of a bundle purchase (at most what the coins allow), then OnPurchaseQuantityEntered.</summary>
    private void PromptPurchaseQuantity(string itemId, long price, int bundleSize)
    {
        long max = price > 0 ? PlayerController.Coins / price : int.MaxValue;
        string itemName = ClientItemManager.GetItemName(itemId);
        ShowTextInput(itemName, LangManager.Get("text_input_prompt"), string.Empty, false,
            input => OnPurchaseQuantityEntered(input, itemId, price, bundleSize, max, itemName));
    }

    // ---- Guild, guild board and notices (MainPage.GuildAndMarket) ----
    private string _rankingsType = string.Empty;
    private string _rankingsValue = string.Empty;
    private string _rankingsName = string.Empty;
    private int _rankingsGuildRank;
    private string _rankingsGuildName = string.Empty;
    private long _rankingsGuildFounded;
    private string _rankingsWarname = string.Empty;    // guild leader
    private string _selectedRankingsMember = string.Empty;
    private readonly List<(string Name, bool Online, string Permissions)> _rankingsEntries = new();
    private readonly List<string> _rickandomEntries = new();  // pending join requests
    private readonly List<(long Id, string Author, long PostedAt, bool Own, string Message)> _marketEntries = new();
    private int _marketExpectedCount;
    private bool _marketCanPost;
    private bool _lowHealthWarningEnabled = true;
    private int _lowHealthWarningLevel;
    private static long _lastEquipSoundTicks;
    private const string EntrySeparator = ", ";
    // Permission letters a leader can grant ('c', co-leader, has its own row).
    private static readonly char[] GuildPermissionFlags = { 'i', 'k', 'b' };

    private GameMenu? _menuViewModel => _activeGameMenu;
    private BindableObject _gameMenu => TextInputEntry;
    private VisualElement _promptOverlay => TextInputOverlay;
    private string _name => PlayerController.CharName;
    private bool _isPlayerDead => isPlayerDead;

    private static bool IsSameName(string a, string b) => NamesMatch(a, b);
    private void AppendSystemMessage(string text) => AddSystemChatMessage(text);
    private static string LocalizeArgument(string arg) => LangManager.Get(arg);
    private void ShowMenuInternal(GameMenu menu, bool selectBest, bool announceMenu) => OpenGameMenu(menu, selectBest, announceMenu);
    private void ShowMenu(string title, string info, string text, bool isPassword, Action<string> callback, int maxLength) =>
        ShowTextInput(title, info, text, isPassword, callback, null, null, maxLength);
    private void ConfirmCurrentSelection() => RefreshGameMenuOverlayVisuals();

    /// <summary>false returns to the game (closing the menu), true opens the in-game menu.</summary>
    private void OpenInGameMenu(bool showMenu)
    {
        if (showMenu) OpenEscapeMenu();
        else CloseGameMenu(false);
    }

    private string GetCurrentMenuText()
    {
        var menu = _activeGameMenu;
        if (menu == null || menu.CurrentIndex < 0 || menu.CurrentIndex >= menu.Items.Count) return string.Empty;
        return menu.Items[menu.CurrentIndex].Name;
    }

    private bool IsInGuild() => _rankingsWarname.Length > 0;
    private bool IsGuildLeader() => IsSameName(_rankingsWarname, PlayerController.CharName);
    private bool HasGuildPermission(char permission) =>
        _rankingsEntries.Any(m => IsSameName(m.Name, PlayerController.CharName) && m.Permissions.IndexOf(permission) >= 0);

    /// <summary>Building resource notice: the localized text of field 1 filled with fields 2 and 3.</summary>
    private void OpenBuildingResource(string key, string first, string second)
    {
        string text = LangManager.Get(key);
        try { text = string.Format(text, LocalizeArgument(first), LocalizeArgument(second)); } catch (FormatException) { }
        AnnounceCitizenAction(text, SoundRegistry.Notice);
    }

    private void SubmitMarketPost(string text)
    {
        string value = (text ?? string.Empty).Trim();
        if (value.Length == 0) return;
        NetworkManager.SendPacket(PacketOps.MarketPost + value, 0, true);
    }

    /// <summary>The guild and whisper rows MainPage.GuildAndMarket builds that its other handlers leave.</summary>
    private bool HandleOtherNetworkActionPrefixed(string item)
    {
        if (item == MenuAction.OpenCitizenMenu) { OpenInGameMenu(true); return true; }
        if (item == MenuAction.OpenGuildRequests && _rickandomEntries.Count > 0) { OpenGuildRequestMenu(_rickandomEntries[0]); return true; }
        // Reply opens the whisper form as the player menu does, after the Enter that chose it is released.
        if (item.StartsWith(MenuAction.OpenReplyWhisper)) { CloseMenu(true); OpenWhisperChatForTarget(item.Substring(MenuAction.OpenReplyWhisper.Length)); return true; }
        return false;
    }

    // MainPage.TitleActions' action router calls the guild and board handlers by these names.
    private bool HandleGuildAction(string action) => HandleNetworkActionPrefixed(action);
    private bool HandleBoardAction(string action) => HandleMailNetworkAction(action);
}
