using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace Client;

/// <summary>
/// The party, option and friend state of MainPage.PartyMenus, .OptionsAndBindings, .FriendMenus
/// and .FocusAndKeys, the menu adapters, and the second names those files use.
/// </summary>
public partial class MainPage
{
    // ---- Party (MainPage.PartyMenus; filled by the party packets in MainPage.GamePackets) ----
    private bool _isInParty;                           // in a party
    private bool _isPartyLeader;                       // the local player leads it
    private string _partyLeaderName = string.Empty;    // leader name
    private List<PartyMember> _partyMembers = new();
    private int _partySetting1, _partySetting2;        // the two party settings the server reports
    private int _newPartySetting1, _newPartySetting2;  // the two settings being edited
    private string _newPartyInvitee = string.Empty;    // player invited with the new party, "" for none
    // Option sets of the two settings; they hold the new-party defaults _newPartySetting1 = 0 and _newPartySetting2 = 4
    // (HandlePartyAction), so the first step from a default moves to its neighbour.
    private int[] _partySetting1Options = { 0, 1, 2 };
    private int[] _partySetting2Options = { 0, 1, 2, 3, 4 };
    private static int _itemPartIndex;                 // ReadItemPart cursor
    private static string _itemPartKey = string.Empty;
    private bool Active;                               // picks the confirm id of a join request
    private string _unusedLoginField = string.Empty;

    private void ShowCreatePartyPrompt(string a, bool b) => ShowPartySettingsMenu(a, b);
    // The party menu's follow row (MainPage.ShopFollowPets's FollowPlayer checks the party list _partyMembers).
    private void OnPartySettingAdjusted(GameMenu a, string b)
    {
        if (a.CurrentIndex < 0 || a.CurrentIndex >= a.Items.Count) return;
        AdjustPartySetting(a.Items[a.CurrentIndex].ActionId, AdjustToken(b, c.fx.cst(), c.fx.csy()));
    }

    /// <summary>
    /// OnAdjust gets the left/right token of whichever router delivered the key
    /// (MainPage.CharacterSelect's HandleModalNavigation, MainPage.AccountKeysAndChat's fx tokens,
    /// or MainPage.OptionsAndBindings's slider tokens); each menu compares its own pair, so the
    /// adapters hand it the pair it expects.
    /// </summary>
    private static string AdjustToken(string key, string next, string previous)
    {
        if (key == "MENU_RIGHT" || key == "UI_HORIZONTAL_NEXT" || key == c.fx.cst() || key == c.fx.cvx() || key == "__slider_inc__" || key == "__key_right__") return next;
        if (key == "MENU_LEFT" || key == "UI_HORIZONTAL_PREVIOUS" || key == c.fx.csy() || key == c.fx.cvw() || key == "__slider_dec__" || key == "__key_left__") return previous;
        return key;
    }

    private static string AdjustedItemId(GameMenu menu) =>
        menu.CurrentIndex >= 0 && menu.CurrentIndex < menu.Items.Count ? menu.Items[menu.CurrentIndex].ActionId : string.Empty;

    private static void ClearEntrySilently(Entry entry)
    {
        if (entry != null) entry.Text = string.Empty;
    }

    private static void ClearEntriesSilently(Entry[] entries)
    {
        foreach (Entry entry in entries) ClearEntrySilently(entry);
    }

    /// <summary>
    /// Opens the page's text input under <paramref name="title"/> and hands its entry to
    /// <paramref name="onEntryReady"/>; the typed text is read from that entry by its owner.
    /// </summary>
    private static void ShowTextInputWithEntry(MainPage page, string title, bool isPassword, Action<Entry> onEntryReady, bool last)
    {
        page.ShowTextInput(title, title, string.Empty, isPassword, null);
        onEntryReady?.Invoke(page.TextInputEntry);
    }

    // ---- Menus shown and closed by MainPage.PartyMenus/8/9 ----
    private void ShowMenu(GameMenu menu, bool animate = true, bool push = true) => OpenGameMenu(menu, animate, push);
    private void CloseMenu(bool playSound) => CloseGameMenu(playSound);

    /// <summary>Redraws the current menu and reads its item after CurrentIndex was set.</summary>
    private void Refresh()
    {
        RefreshGameMenuOverlayVisuals();
        AnnounceCurrentMenuItem();
    }

    // ---- Options, chat flags and key bindings (MainPage.OptionsAndBindings; chat flags read by
    // MainPage.AccountKeysAndChat) ----
    // Each starts from the preference MainPage.OptionsAndBindings's toggle writes.
    private bool wr = Pref("chat_filter_online", false);  // chat timestamps
    private bool ws = Pref("chat_filter_room"), wt = Pref("chat_filter_pvp"), wu = Pref("chat_filter_duel"),
        wv = Pref("chat_filter_clan"), ww = Pref("chat_filter_khun"), wx = Pref("chat_filter_group");   // channel sounds
    private bool wy = Pref("chat_tab_private"), wz = Pref("chat_tab_kingdom"), xa = Pref("chat_tab_alliance"),
        xb = Pref("chat_tab_world"), xc = Pref("chat_tab_hunt"), xd = Pref("chat_quick_access");        // channel speech
    private bool _maskFilesEnabled = Pref("use_mask_files", false), _reduceParticlesEnabled = Pref("opt_reduce_particles", false), _skillPointerModeEnabled = Pref("use_7_skill_pointer_mode", false);
    private bool _voicesEnabled = Pref("use_wide_distance");  // voices (MainPage.ShopFollowPets PlayVoice)
    private static bool Pref(string name, bool fallback = true) => Microsoft.Maui.Storage.Preferences.Default.Get(name, fallback);
    private string _playerMenuInfoLine = string.Empty;  // quest line of the player menu
    private bool _playerMenuHasReply, _playerMenuHasClanInvite;  // reply / clan rows of the player menu

    // Actions of the controls menu; ResetAllBindings and GetDefaultKeyForAction list the same names.
    private static readonly string[] _rebindableActions =
    {
        "move_up", "move_down", "move_left", "move_right", "turn_left", "turn_right", "turn_back",
        "account", "assets", "skills", "quick_menu", "map", "camera_left", "camera_right",
        "rank", "rank_list", "help", "inventory", "equipment", "friends", "guild",
        "store", "gift_shop", "party", "target", "target_list", "chat", "backpack"
    };

    // Keys no action may take: the menu keys of ProcessNonEntryKey (Enter and the arrows).
    private static readonly int[] _reservedMenuKeys = { 0x0D, 0x25, 0x26, 0x27, 0x28 };

    private void OnOptionsSliderAdjusted(GameMenu menu, string key) =>
        ApplyVolumeAdjust(AdjustedItemId(menu), AdjustToken(key, "__slider_inc__", "__slider_dec__"));

    private void OnGameplayToggled(GameMenu menu, string key) => HandleGameplayToggle(AdjustedItemId(menu));

    private void OnMiscToggled(GameMenu menu, string key) => HandleMiscToggle(AdjustedItemId(menu));

    private void ApplyKeyRebind(string action, int combinedKey)
    {
        string conflict = GetBindingConflict(action, combinedKey);
        if (conflict != null)
        {
            AudioManager.Play2D("opt_cancel", 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(conflict);
            ShowControlsMenu(true);
            return;
        }
        ApplyRebindFromAction("rebind|" + action + "|" + combinedKey);
    }

    /// <summary>
    /// The toggles persist themselves as they change; the language is the one choice of the
    /// options menus stored here.
    /// </summary>
    private void SaveUserConfig() => Microsoft.Maui.Storage.Preferences.Default.Set("language", LangManager.CurrentLang);

    /// <summary>The mode is _skillPointerModeEnabled itself: no other part keeps a copy to bring in step.</summary>
    private void ApplySkillPointerMode()
    {
    }

    // ---- Friends and character sheet (MainPage.FriendMenus; lists filled by MainPage.GamePackets) ----
    private List<string> _friendNames = new();         // friends
    private List<string> _blockedNames = new();        // blocked players
    private Dictionary<string, bool> _friendOnlineStatus = new();  // friend -> flag the server reports
    private string _friendManagerScope = UIMenuActions.FriendManagerScopeFriends;  // friend manager scope
    private int _pendingStrPoints, _pendingDexPoints, _pendingIntPoints, _pendingVitPoints, _pendingStmPoints;  // pending STR, DEX, INT, VIT, STM
    private int _freeStatusPoints;                     // free points left

    private bool HandleFriendsAction(string action) => HandleBlockPromptAction(action) || HandleFriendManagerAction(action);

    /// <summary>A friend added here and not yet reported by the server (no flag in _friendOnlineStatus).</summary>
    private bool IsPendingServerRequest(string name) => !_friendOnlineStatus.ContainsKey(name);

    private void SubmitManagedFriendName(string name)
    {
        if (!string.IsNullOrWhiteSpace(name)) SendFriendRequestTo(name.Trim());
    }

    private void SendFriendRequestTo(string name) => HandleFriendPromptAction(UIMenuActions.ManagedFriendAdd + name);

    private void ShowPlayerMessageMenu(string name) => OpenWhisperChatForTarget(name);

    /// <summary>Asks the server for the player's character info; its reply opens the player menu.</summary>
    private void ShowPlayerProfile(string name)
    {
        CloseMenu(true);
        NetworkManager.SendPacket(c.fx.ekm() + name, 0, true);
    }

    private void ShowBlockPrompt(string name, bool fromManager)
    {
        var prompt = new GameMenu(string.Format(LangManager.Get(UIStrings.BlockPromptTitle), name));
        prompt.ConfirmActionId = UIMenuActions.ManagedFriendBlockConfirm + name;
        prompt.CancelActionId = fromManager ? UIMenuActions.ManagedFriendPromptBack + name : UIMenuActions.ManagedFriendPromptDismiss;
        prompt.IsStrictModalRequest = true;
        prompt.AddItem(LangManager.Get(UIStrings.Yes), UIStrings.EmptyString, prompt.ConfirmActionId, false);
        prompt.AddItem(LangManager.Get(UIStrings.No), UIStrings.EmptyString, prompt.CancelActionId, false);
        OpenGameMenu(prompt, true, true);
    }

    private bool HandleBlockPromptAction(string action)
    {
        if (!action.StartsWith(UIMenuActions.ManagedFriendBlockConfirm)) return false;
        string name = action.Split('|')[1];
        CloseMenu(true);
        AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
        NetworkManager.SendPacket(ClientOutboundActions.FriendBlock + name, 0, true);
        return true;
    }

    private void HandlePlayerOptionSelection(string player, string option, string value) =>
        NetworkManager.SendPacket(ClientOutboundActions.PlayerOption + player + UIStrings.ActionDelimiter + option + UIStrings.ActionDelimiter + value, 0, true);

    // Right hands on the action the sheet pairs with MinMapExpSlider (a point leaves the free pool), Left the other.
    private void AdjustExpMenuValue(GameMenu menu, string key) =>
        AdjustExpSliderValue(AdjustedItemId(menu), AdjustToken(key, UIMenuActions.AdjustExpSliderDecrease, UIMenuActions.AdjustExpSliderIncrease));

    private Task AnnounceCurrentItemAsync()
    {
        AnnounceCurrentMenuItem();
        return Task.CompletedTask;
    }

    /// <summary>Redraws the sheet's overlay so the new pending counts show.</summary>
    private void UpdateAdjustValue() => RefreshGameMenuOverlayVisuals();

    // ---- Ground audio, focus and key routing (MainPage.FocusAndKeys) ----
    private List<MapEntity> _activeMapEntities => _mapEntities;
    private readonly Dictionary<string, long> _nextGroundAudioTime = new();
    private readonly Dictionary<string, string> _imageToSoundFile = new();
    private readonly Dictionary<string, string> _underwayAudioFile = new();

    /// <summary>The sound mapped to the entity's image, or <paramref name="fallback"/>.</summary>
    private string GetTilesetAudioPath(string name, string kind, string fallback) =>
        _imageToSoundFile.TryGetValue(name, out string path) && !string.IsNullOrEmpty(path) ? path : fallback;

    private void DelayedexecutephaseFocus(VisualElement original, VisualElement panel, int focusRadius, int textFocusRadius, bool force)
    {
        // A hidden panel keeps its focus unless the caller forces it.
        if (!force && panel != null && !panel.IsVisible) return;
        original.Focus();
    }

    /// <summary>While the connection is lost only Up, Down and Enter reach the reconnect menu.</summary>
    private bool HandleConnectionLostKey(Windows.System.VirtualKey key)
    {
        if (key == Windows.System.VirtualKey.Up) HandleModalNavigation("MENU_PREV");
        else if (key == Windows.System.VirtualKey.Down) HandleModalNavigation("MENU_NEXT");
        else if (key == Windows.System.VirtualKey.Enter) HandleModalNavigation("UI_CONFIRM");
        else return false;
        return true;
    }

    /// <summary>
    /// Update panel: Tab, Enter and Space reach the focused button; other keys are swallowed.
    /// </summary>
    private void HandleUpdatePanelKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Tab || e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Space) return;
        e.Handled = true;
    }

    /// <summary>Account creation: Escape leaves the panel; every other key reaches its fields.</summary>
    private void HandleAccountCreateKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape) return;
        OnTitleBackClicked(null, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Login, reconnect, forgot-password, account and character selection panels: Escape closes
    /// the panel; without a focused text field other keys are swallowed except Tab, Enter, Space.
    /// </summary>
    private void HandleLoginScreenKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e, bool isAnyEntryActive)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            OnTitleBackClicked(null, EventArgs.Empty);
            e.Handled = true;
            return;
        }
        if (e.Key == Windows.System.VirtualKey.Tab || e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Space) return;
        if (!isAnyEntryActive) e.Handled = true;
    }

    private bool agj(VisualElement ve) => IsControlFocused(ve);
    private bool agi(VisualElement candidate, object original) => IsDescendantOf(candidate, original);
}
