/*
 * Builds the audio, gameplay, misc, language and controls option screens as GameMenu lists, and
 * turns the choices made in them into settings. The five option screens share one cycle: a handler
 * flips a field or changes an AudioManager, LangManager or InputManager value, then calls that
 * screen's Show method again with reset true, so the labels are rebuilt from the new state without
 * animation and the cursor stays on the same row. Key bindings are ints that hold a virtual-key
 * code in the low 16 bits and a modifier flag at 0x10000. GetBindingConflict checks a proposed
 * code against restricted keys and against the other rebindable actions, and returns a message
 * instead of acting on it. The rest builds the per-player action menu and yes/no prompts whose
 * action ids carry the target name after a fixed prefix.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

#pragma warning disable CA1416 // Platform compatibility

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Lists the four volume sliders as whole percentages, plus a back row whose id "menu_options"
    /// returns to the options list; left/right on a row go through OnOptionsSliderAdjusted.
    /// </summary>
    void ShowMainOptionsMenu(bool reset)
    {
        // With reset false the cursor starts at row 0; with reset true the current row is read
        // before ShowMenu runs and reapplied after, so a rebuild caused by a slider change keeps
        // focus on that slider.
        int savedIndex = reset && vm != null ? vm.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get("title_options"));
        
        // Volumes are stored as 0..1 floats and shown as rounded percentages, e.g. 0.55 shows as
        // 55; rounding keeps small float drift out of the label.
        int m = (int)Math.Round(AudioManager.MusicVolume * 100f);
        int sfx = (int)Math.Round(AudioManager.SfxVolume * 100f);
        int amb = (int)Math.Round(AudioManager.AmbienceVolume * 100f);

        menu.AddItem($"{LangManager.Get("opt_music")}: {m}%", LangManager.Get("tip_adjust_slider"), "opt_music");
        menu.AddItem($"{LangManager.Get("opt_sfx")}: {sfx}%", LangManager.Get("tip_adjust_slider"), "opt_sfx");
        menu.AddItem($"{LangManager.Get("opt_ambience")}: {amb}%", LangManager.Get("tip_adjust_slider"), "opt_ambience");
        menu.AddItem($"{LangManager.Get("opt_pet")}: {(int)Math.Round(AudioManager.PetVolume * 100f)}%", LangManager.Get("tip_adjust_slider"), "opt_pet");

        menu.AddItem(LangManager.Get("opt_back"), LangManager.Get("tip_back"), "menu_options");
        
        // Adjustments are routed to OnOptionsSliderAdjusted instead of being handled as plain
        // selections, so the slider rows react to left and right input.
        menu.OnAdjust = OnOptionsSliderAdjusted;
        // A rebuild (reset true) skips the open animation.
        ShowMenu(menu, animate: !reset, push: true);

        if (vm != null)
        {
            // The saved row is clamped to the last item, so a saved index past the end of the new
            // list lands on the final row.
            vm.CurrentIndex = Math.Min(savedIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// Moves one volume by a fixed 5% step in the direction given by the slider or arrow-key token,
    /// pushes it to AudioManager, redraws the menu and announces the new percentage.
    /// </summary>
    void ApplyVolumeAdjust(string key, string direction)
    {
        // The current value is read first, so the step is applied relative to it; a key that
        // matches none of the four volumes starts from 1.0 and is not written back anywhere.
        float v = 0f;
        if (key == "opt_music") v = AudioManager.MusicVolume;
        else if (key == "opt_sfx") v = AudioManager.SfxVolume;
        else if (key == "opt_ambience") v = AudioManager.AmbienceVolume;
        else if (key == "opt_pet") v = AudioManager.PetVolume;
        else v = 1.0f;

        float step = 0.05f;

        // The value is clamped to 0..1: 0.97 plus 0.05 gives 1.0, and 0.03 minus 0.05 gives 0; a
        // direction token other than these four leaves the value unchanged but it is still written
        // back and announced.
        if (direction == "__slider_inc__" || direction == "__key_right__") v = Math.Min(1f, v + step);
        else if (direction == "__slider_dec__" || direction == "__key_left__") v = Math.Max(0f, v - step);

        // Music, SFX and ambience also refresh the volume of sources already playing in that
        // group; the pet volume only sets the property.
        if (key == "opt_music") { AudioManager.MusicVolume = v; AudioManager.UpdateActiveSourcesVolume(SoundGroup.Music); }
        else if (key == "opt_sfx") { AudioManager.SfxVolume = v; AudioManager.UpdateActiveSourcesVolume(SoundGroup.Sfx); }
        else if (key == "opt_ambience") { AudioManager.AmbienceVolume = v; AudioManager.UpdateActiveSourcesVolume(SoundGroup.Ambience); }
        else if (key == "opt_pet") AudioManager.PetVolume = v;

        // The menu is rebuilt before the announcement so the row label already shows the new
        // percentage, e.g. 0.55 rounds to 55.
        ShowMainOptionsMenu(true);
        int p = (int)Math.Round(v * 100f);
        ScreenReader.Announce(string.Format(LangManager.Get("announce_volume"), p));
    }

    /// <summary>
    /// Lists the thirteen gameplay toggles, each labelled with on or off from its boolean field,
    /// then the back row; picking one goes through OnGameplayToggled, which leads to
    /// HandleGameplayToggle.
    /// </summary>
    void ShowGameplayOptionsMenu(bool reset)
    {
        int savedIndex = reset && vm != null ? vm.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get("title_gameplay"));

        string on = LangManager.Get("state_on");
        string off = LangManager.Get("state_off");

        // Each item's action id must match a branch in HandleGameplayToggle, or picking it only
        // replays the sound and redraws the menu.
        menu.AddItem($"{LangManager.Get("msg_online_notifications")}: {(wr ? on : off)}", "", "ActionOnlineNotif");
        menu.AddItem($"{LangManager.Get("opt_filter_prefix")}{LangManager.Get("msg_room_chat")} - {(ws ? on : off)}", "", "ActionRoomChat");
        menu.AddItem($"{LangManager.Get("opt_filter_prefix")}{LangManager.Get("msg_pvp")} - {(wt ? on : off)}", "", "ActionPvPMessages");
        menu.AddItem($"{LangManager.Get("opt_filter_prefix")}{LangManager.Get("msg_duels")} - {(wu ? on : off)}", "", "ActionDuelMessages");
        menu.AddItem($"{LangManager.Get("opt_filter_prefix")}{LangManager.Get("msg_clan")} - {(wv ? on : off)}", "", "ActionClanMessages");
        menu.AddItem($"{LangManager.Get("opt_filter_prefix")}{LangManager.Get("msg_khun")} - {(ww ? on : off)}", "", "ActionKhunChat");
        menu.AddItem($"{LangManager.Get("opt_filter_prefix")}{LangManager.Get("msg_group_chat")} - {(wx ? on : off)}", "", "ActionGroupMessages");

        // The second group of rows uses the opt_tab_prefix text; their labels reuse the
        // message-type names from the filter rows above.
        menu.AddItem($"{LangManager.Get("opt_tab_prefix")}{LangManager.Get("msg_room_chat")} - {(wy ? on : off)}", "", "ActionPrivateChat");
        menu.AddItem($"{LangManager.Get("opt_tab_prefix")}{LangManager.Get("msg_pvp")} - {(wz ? on : off)}", "", "ActionKingdomChat");
        menu.AddItem($"{LangManager.Get("opt_tab_prefix")}{LangManager.Get("msg_duels")} - {(xa ? on : off)}", "", "ActionAllianceChat");
        menu.AddItem($"{LangManager.Get("opt_tab_prefix")}{LangManager.Get("msg_clan")} - {(xb ? on : off)}", "", "ActionWorldChat");
        menu.AddItem($"{LangManager.Get("opt_tab_prefix")}{LangManager.Get("msg_khun")} - {(xc ? on : off)}", "", "ActionHuntMessages");
        menu.AddItem($"{LangManager.Get("opt_tab_prefix")}{LangManager.Get("msg_group_chat")} - {(xd ? on : off)}", "", "ActionQuickAccessChats");

        menu.AddItem(LangManager.Get("opt_back"), LangManager.Get("tip_back"), "menu_options");

        menu.OnAdjust = OnGameplayToggled;
        ShowMenu(menu, animate: !reset, push: true);

        if (vm != null)
        {
            vm.CurrentIndex = Math.Min(savedIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// Lists four misc toggles showing their current on or off state; only the skill pointer row
    /// has a tooltip. Picks go through OnMiscToggled.
    /// </summary>
    void ShowMiscOptionsMenu(bool reset)
    {
        int savedIndex = reset && vm != null ? vm.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get("title_misc"));

        string on = LangManager.Get("state_on");
        string off = LangManager.Get("state_off");

        menu.AddItem($"{LangManager.Get("opt_mask_files")} - {(_maskFilesEnabled ? on : off)}", "", "ActionMaskFiles");
        menu.AddItem($"{LangManager.Get("opt_reduce_particles")} - {(_reduceParticlesEnabled ? on : off)}", "", "ActionReduceParticles");
        menu.AddItem($"{LangManager.Get("opt_wide_distance")} - {(_voicesEnabled ? on : off)}", "", "ActionWideDistance");
        menu.AddItem($"{LangManager.Get("opt_skill_pointer_mode")} - {(_skillPointerModeEnabled ? on : off)}", LangManager.Get("tip_skill_pointer_mode"), "ActionSkillPointerMode");

        menu.AddItem(LangManager.Get("opt_back"), LangManager.Get("tip_back"), "menu_options");

        menu.OnAdjust = OnMiscToggled;
        ShowMenu(menu, animate: !reset, push: true);

        if (vm != null)
        {
            vm.CurrentIndex = Math.Min(savedIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// Flips the misc flag named by key and stores it in Preferences under its own key, then plays
    /// the confirm sound, redraws the menu and saves the user config.
    /// </summary>
    void HandleMiscToggle(string key)
    {
        if (key == "ActionMaskFiles")
        {
            _maskFilesEnabled = !_maskFilesEnabled;
            Microsoft.Maui.Storage.Preferences.Default.Set("use_mask_files", _maskFilesEnabled);
        }
        else if (key == "ActionReduceParticles")
        {
            _reduceParticlesEnabled = !_reduceParticlesEnabled;
            Microsoft.Maui.Storage.Preferences.Default.Set("opt_reduce_particles", _reduceParticlesEnabled);
        }
        else if (key == "ActionWideDistance")
        {
            _voicesEnabled = !_voicesEnabled;
            Microsoft.Maui.Storage.Preferences.Default.Set("use_wide_distance", _voicesEnabled);
        }
        else if (key == "ActionSkillPointerMode")
        {
            _skillPointerModeEnabled = !_skillPointerModeEnabled;
            Microsoft.Maui.Storage.Preferences.Default.Set("use_7_skill_pointer_mode", _skillPointerModeEnabled);
            // The skill pointer flag is the only one with an immediate side effect: the new mode
            // is applied right after the flag is stored.
            ApplySkillPointerMode();
        }

        // An unknown key flips nothing but still reaches this point, so the sound plays and the
        // menu is redrawn unchanged.
        AudioManager.Play2D("opt_confirm_toggle", 1f, false, SoundGroup.Sfx);
        // The redraw comes after the flag change, so the row label reads the new state with the
        // cursor kept on the same row.
        ShowMiscOptionsMenu(true);
        SaveUserConfig();
    }

    /// <summary>
    /// Same pattern as HandleMiscToggle: flip the field that matches key, write it to Preferences
    /// under that field's storage key, then play the sound, redraw and save the config.
    /// </summary>
    void HandleGameplayToggle(string key)
    {
        if (key == "ActionOnlineNotif")
        {
            wr = !wr;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_online", wr);
        }
        else if (key == "ActionRoomChat")
        {
            ws = !ws;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_room", ws);
        }
        else if (key == "ActionPvPMessages")
        {
            wt = !wt;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_pvp", wt);
        }
        else if (key == "ActionDuelMessages")
        {
            wu = !wu;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_duel", wu);
        }
        else if (key == "ActionClanMessages")
        {
            wv = !wv;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_clan", wv);
        }
        else if (key == "ActionKhunChat")
        {
            ww = !ww;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_khun", ww);
        }
        else if (key == "ActionGroupMessages")
        {
            wx = !wx;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_filter_group", wx);
        }
        else if (key == "ActionPrivateChat")
        {
            wy = !wy;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_tab_private", wy);
        }
        else if (key == "ActionKingdomChat")
        {
            wz = !wz;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_tab_kingdom", wz);
        }
        else if (key == "ActionAllianceChat")
        {
            xa = !xa;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_tab_alliance", xa);
        }
        else if (key == "ActionWorldChat")
        {
            xb = !xb;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_tab_world", xb);
        }
        else if (key == "ActionHuntMessages")
        {
            xc = !xc;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_tab_hunt", xc);
        }
        else if (key == "ActionQuickAccessChats")
        {
            xd = !xd;
            Microsoft.Maui.Storage.Preferences.Default.Set("chat_quick_access", xd);
        }

        // Every branch and an unmatched key end here, so a pick always gives audible feedback and
        // a fresh menu.
        AudioManager.Play2D("opt_confirm_toggle", 1f, false, SoundGroup.Sfx);
        ShowGameplayOptionsMenu(true);
        SaveUserConfig();
    }

    /// <summary>
    /// Lists one row per language code, marking the current language with a check mark, followed by
    /// the back row; each row's action id is "lang_" plus the code.
    /// </summary>
    void ShowLanguageMenu(bool reset)
    {
        int savedIndex = reset && vm != null ? vm.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get("title_language"));

        // _languageCodes and _languageNames are read as parallel arrays: a language code and its display name at the
        // same index. _languageNames must be at least as long as _languageCodes.
        for (int i = 0; i < _languageCodes.Length; i++)
        {
            // Exact string comparison: a code that differs from CurrentLang only in case is not
            // marked.
            bool selected = LangManager.CurrentLang == _languageCodes[i];
            // The id "lang_en" for code "en" is what ConfirmLanguageSelect later strips back down
            // to "en".
            menu.AddItem(_languageNames[i] + ": " + (selected ? "✓" : ""), "", "lang_" + _languageCodes[i]);
        }

        menu.AddItem(LangManager.Get("opt_back"), LangManager.Get("tip_back"), "menu_options");
        ShowMenu(menu, animate: !reset, push: true);

        if (vm != null)
        {
            vm.CurrentIndex = Math.Min(savedIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// Strips the "lang_" prefix, e.g. "lang_en" becomes "en", and posts the change to the main
    /// thread, so the language switch and the menu rebuild run there.
    /// </summary>
    void ConfirmLanguageSelect(string actionId)
    {
        string label = actionId.Replace("lang_", "");
        // Replace removes every occurrence of "lang_", not only a leading one.
        MainThread.BeginInvokeOnMainThread(() => DoLanguageSelect(label));
    }

    /// <summary>
    /// Takes either an id or a bare code: a string without "lang_" passes through Replace
    /// unchanged.
    /// </summary>
    void DoLanguageSelect(string actionId)
    {
        string langCode = actionId.Replace("lang_", "");
        // The language is set before the config is saved and the menu is rebuilt, so both the
        // stored value and the redrawn labels use the new language.
        LangManager.CurrentLang = langCode;
        SaveUserConfig();
        ShowLanguageMenu(true);
    }
}

/// <summary>
/// User-configurable keybindings and in-game action menu.
/// Combined binding encoding: keyCode | modifier flag (0x10000)
/// </summary>
public partial class MainPage
{
    /// <summary>
    /// Added to a key code to mark the modified variant of a binding, e.g. A (65) with the flag is
    /// 65 | 0x10000 = 65601.
    /// </summary>
    const int ModifierFlag = 0x10000;
    /// <summary>
    /// Masks off the modifier flag to get the bare virtual-key code, e.g. 65601 &amp; 0xFFFF = 65.
    /// </summary>
    const int KeyCodeMask = 0xFFFF;
    const int OemSemicolon = 186;

    /// <summary>
    /// The cast keeps the flagged value as a VirtualKey even though no enum member has that value,
    /// so GetDefaultKeyForAction can return combined defaults such as turn_left.
    /// </summary>
    static Windows.System.VirtualKey WithModifier(Windows.System.VirtualKey key) =>
        (Windows.System.VirtualKey)((int)key | ModifierFlag);

    /// <summary>Returns the virtual key used as default for a given action, or None if not found.</summary>
    static Windows.System.VirtualKey GetDefaultKeyForAction(string action) => action switch
    {
        "move_up" => Windows.System.VirtualKey.W,
        "move_down" => Windows.System.VirtualKey.S,
        "move_left" => Windows.System.VirtualKey.A,
        "move_right" => Windows.System.VirtualKey.D,
        "account" => Windows.System.VirtualKey.O,
        "assets" => Windows.System.VirtualKey.L,
        "skills" => Windows.System.VirtualKey.K,
        "quick_menu" => (Windows.System.VirtualKey)OemSemicolon,
        "map" => Windows.System.VirtualKey.M,
        "turn_left" => WithModifier(Windows.System.VirtualKey.A),
        "turn_right" => WithModifier(Windows.System.VirtualKey.D),
        "turn_back" => WithModifier(Windows.System.VirtualKey.S),
        "camera_left" => Windows.System.VirtualKey.C,
        "camera_right" => Windows.System.VirtualKey.V,
        "rank" => Windows.System.VirtualKey.R,
        "rank_list" => WithModifier(Windows.System.VirtualKey.R),
        "help" => Windows.System.VirtualKey.H,
        "inventory" => Windows.System.VirtualKey.I,
        "equipment" => WithModifier(Windows.System.VirtualKey.I),
        "friends" => Windows.System.VirtualKey.F,
        "guild" => Windows.System.VirtualKey.G,
        "store" => Windows.System.VirtualKey.U,
        "gift_shop" => WithModifier(Windows.System.VirtualKey.U),
        "party" => Windows.System.VirtualKey.P,
        "target" => Windows.System.VirtualKey.T,
        "target_list" => WithModifier(Windows.System.VirtualKey.T),
        "chat" => Windows.System.VirtualKey.Tab,
        "backpack" => Windows.System.VirtualKey.B,
        _ => Windows.System.VirtualKey.None
    };

    /// <summary>
    /// Returns the key codes a binding occupies: for the chat action an unmodified key
    /// also occupies its modified variant.
    /// </summary>
    static int[] GetBindingVariants(string action, int keyCode)
    {
        // Only chat expands: an unmodified chat key also occupies its flagged variant, e.g. Tab
        // (9) yields 9 and 65545; a chat key that already carries the flag, and every other
        // action, yields only itself.
        if (action == "chat" && (keyCode & ModifierFlag) == 0)
            return [keyCode, keyCode | ModifierFlag];
        return [keyCode];
    }

    /// <summary>
    /// Returns <c>null</c> if <paramref name="keyCode"/> may be used for <paramref name="action"/>,
    /// or a blocked-reason string when it may not.
    /// <list type="bullet">
    ///   <item>Escape and the reserved keys are always restricted.</item>
    ///   <item>A key already bound to any other action is blocked.</item>
    /// </list>
    /// </summary>
    static string GetBindingConflict(string action, int keyCode)
    {
        // The key name is taken from the code as given, not from a variant, so the message names
        // the key the user pressed.
        string keyName = InputManager.GetKeyName(keyCode);
        int[] variants = GetBindingVariants(action, keyCode);

        // Checking every variant means a chat binding is also refused when only its flagged
        // variant is restricted.
        foreach (int variant in variants)
        {
            // Escape is compared after masking with KeyCodeMask, so Escape with the modifier flag
            // is rejected too. The entries in _reservedMenuKeys are compared as whole combined codes, so a
            // reserved entry blocks only that exact modifier state.
            if ((variant & KeyCodeMask) == (int)Windows.System.VirtualKey.Escape || Array.IndexOf(_reservedMenuKeys, variant) >= 0)
                return string.Format(LangManager.Get("bind_err_restricted"), keyName);
        }

        // Actions are checked in _rebindableActions order and the first clash wins, so the message
        // names only one conflicting action.
        foreach (var other in _rebindableActions)
        {
            if (other == action) continue;
            // The other action's current binding is read with its default key passed in; its
            // variants are expanded too, so an action bound to Tab with the flag clashes with chat
            // on plain Tab.
            var otherKeys = GetBindingVariants(
                other,
                InputManager.GetCombinedBinding(other, (int)GetDefaultKeyForAction(other)));
            // Any overlap between the two variant sets is a conflict, e.g. candidate 65545 against
            // chat's {9, 65545}.
            foreach (int variant in variants)
                if (Array.IndexOf(otherKeys, variant) >= 0)
                    return string.Format(
                        LangManager.Get("bind_err_already_used"),
                        keyName,
                        LangManager.Get("action_" + other));
        }

        // No restriction and no clash, so the key is free for this action.
        return null;
    }

    /// <summary>
    /// Lists every rebindable action as "label, key name", with its current combined binding shown
    /// through InputManager, then a reset-all row and a back row.
    /// </summary>
    void ShowControlsMenu(bool reset)
    {
        int savedIndex = reset && vm != null ? vm.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get("title_controls_gameplay"));

        foreach (string action in _rebindableActions)
        {
            // Actions missing from GetDefaultKeyForAction pass VirtualKey.None (0) as their
            // default.
            var key = GetDefaultKeyForAction(action);
            string name = InputManager.GetKeyName(InputManager.GetCombinedBinding(action, (int)key));
            string label = LangManager.Get("action_" + action);
            menu.AddItem($"{label}, {name}", "", "rebind_" + action);
        }

        // Selecting this row leads to the yes/no prompt built by ShowResetBindingsConfirm; the
        // tooltip marks it as recommended.
        menu.AddItem(LangManager.Get("opt_reset_all"), LangManager.Get("tip_recommended"), "ActionResetAllBindings");
        menu.AddItem(LangManager.Get("opt_back"), LangManager.Get("tip_back"), "menu_options");
        // Escape goes back too (GetBackAction would take the turn_back row for its "_back" suffix).
        menu.CancelActionId = "menu_options";
        ShowMenu(menu, animate: !reset, push: true);

        if (vm != null)
        {
            vm.CurrentIndex = Math.Min(savedIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// Posts the rebind to the main thread, so it can be called from an input handler off that
    /// thread and the menu update still happens there.
    /// </summary>
    public void ConfirmKeyRebind(string action, int combinedKey)
    {
        MainThread.BeginInvokeOnMainThread(() => ApplyKeyRebind(action, combinedKey));
    }

    /// <summary>
    /// Ends a key recording without saving: plays the cancel sound, announces it and rebuilds the
    /// controls menu on the same row.
    /// </summary>
    public void CancelKeyRebind()
    {
        AudioManager.Play2D("opt_cancel", 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get("announce_rebind_cancelled"));
        ShowControlsMenu(true);
    }

    /// <summary>
    /// Expects an id of the form "prefix|action|code", e.g. "x|move_up|87" binds move_up to W (87);
    /// a missing part throws on the index and a non-numeric code throws in int.Parse.
    /// </summary>
    void ApplyRebindFromAction(string actionId)
    {
        string[] parts = actionId.Split('|', StringSplitOptions.None);
        string action = parts[1];
        int combinedKey = int.Parse(parts[2]);
        // The binding is stored as given; no conflict check is made here.
        InputManager.SetCombinedBinding(action, combinedKey);
        AudioManager.Play2D("opt_confirm_toggle", 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get("announce_binding_saved"));
        ShowControlsMenu(true);
    }

    /// <summary>
    /// Does the same as CancelKeyRebind: cancel sound, announcement and controls menu rebuilt on
    /// the same row.
    /// </summary>
    void CancelRebindFromMenu()
    {
        AudioManager.Play2D("opt_cancel", 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get("announce_rebind_cancelled"));
        ShowControlsMenu(true);
    }

    /// <summary>
    /// Yes leads to ActionConfirmResetBindings and No to ActionCancelResetBindings; the prompt
    /// opens with animation as a pushed menu.
    /// </summary>
    void ShowResetBindingsConfirm()
    {
        var menu = new GameMenu(LangManager.Get("title_reset_bindings"));
        string yes = LangManager.Get("opt_yes");
        string no = LangManager.Get("opt_no");
        menu.AddItem(yes, "", "ActionConfirmResetBindings");
        menu.AddItem(no, "", "ActionCancelResetBindings");
        ShowMenu(menu, animate: true, push: true);
    }

    /// <summary>
    /// Deletes the stored binding for every listed action and ability, so each entry has no saved
    /// value afterwards, then announces the reset and rebuilds the controls menu.
    /// </summary>
    void ResetAllBindings()
    {
        foreach (string action in new[]
        {
            "move_up", "move_down", "move_left", "move_right", "turn_left", "turn_right", "turn_back",
            "account", "assets", "skills", "quick_menu", "map", "camera_left", "camera_right",
            "rank", "rank_list", "help", "inventory", "equipment", "friends", "guild",
            "store", "gift_shop", "party", "target", "target_list", "chat", "backpack"
        })
        {
            // Action bindings are stored under "KeyBinding_" plus InputManager.BindingId(action),
            // not the raw action name, so the same mapping must be used here to hit the right
            // keys.
            Microsoft.Maui.Storage.Preferences.Default.Remove("KeyBinding_" + InputManager.BindingId(action));
        }

        // Ability bindings are stored under the same "KeyBinding_" prefix and are cleared here as
        // well, even though the controls menu does not list them.
        foreach (string ability in new[]
        {
            "ABILITY_1", "ABILITY_2", "ABILITY_3", "ABILITY_4", "ABILITY_5", "ABILITY_6",
            "ABILITY_7", "ABILITY_PREVIOUS_TARGET", "ABILITY_NEXT_TARGET", "ABILITY_TAKE_DROP",
            "ABILITY_SHOW_OBJECT_NAMES", "ABILITY_SWAP_BODIES", "ABILITY_INTERACT", "ABILITY_MOUNT",
            "ABILITY_AUTO_TRAVEL", "ABILITY_ZOOM_IN", "ABILITY_ZOOM_OUT", "ABILITY_MINIMAP_LOBBY"
        })
        {
            Microsoft.Maui.Storage.Preferences.Default.Remove("KeyBinding_" + ability);
        }

        // Sound and announcement come after every key has been removed.
        AudioManager.Play2D("opt_confirm_toggle", 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get("announce_bindings_reset"));
        ShowControlsMenu(true);
    }

    /// <summary>
    /// Puts InputManager into recording mode for the action named after "rebind_", e.g.
    /// "rebind_map" records for "map"; the menu stays as it is until the recording is confirmed or
    /// cancelled.
    /// </summary>
    void StartKeyRecording(string actionId)
    {
        InputManager.RecordingAction = actionId.Replace("rebind_", "");
        AudioManager.Play2D("opt_confirm_toggle", 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get("announce_press_key"));
    }

    /// <summary>
    /// Builds the action menu for the named player; rows are included or left out from current, max
    /// and several page fields, while the duel, guard, more and back rows are always present.
    /// </summary>
    void ShowPlayerActionMenu(string name, int current, int max, string info1, string info2)
    {
        var menu = new GameMenu(LangManager.Get("player_menu_status") + ", " + name);
        // The info row appears only when _playerMenuInfoLine has text.
        if (!string.IsNullOrEmpty(_playerMenuInfoLine)) menu.AddItem(_playerMenuInfoLine, "", "QuestObjective");
        menu.AddItem(LangManager.Get("player_menu_chat"), "", "ChatTo_" + name);
        // The follow row is hidden for names already in _friendNames.
        if (!_friendNames.Contains(name)) menu.AddItem(LangManager.Get("player_menu_follow"), "", "AddFavorite_" + name);
        // Only current 1 with max 1 shows the nobles row, and info1 and info2 are used only inside
        // its id, joined by '|' after the name.
        if (current == 1 && max == 1) menu.AddItem(LangManager.Get("player_menu_nobles"), "", $"RankDetail_{name}|{info1}|{info2}");
        // The invite item appears only when current is 0, and only if _isInParty is false or _isPartyLeader is true.
        if (current == 0 && (!_isInParty || _isPartyLeader)) menu.AddItem(LangManager.Get("player_menu_invite"), "", "Invite_" + name);
        if (_playerMenuHasReply) menu.AddItem(LangManager.Get("player_menu_reply"), "", "Whisper_" + name);
        if (_playerMenuHasClanInvite) menu.AddItem(LangManager.Get("player_menu_clan_follow"), "", "GuildInvite_" + name);

        // The duel target is set as soon as the menu opens, before any row is picked, from the
        // entity whose Name equals the player name.
        _duelTarget = _mapEntities.Find(e => e.Name == name);
        menu.AddItem(LangManager.Get("msg_duel_propose"), LangManager.Get("msg_duel_propose_hint"), "DuelPropose_" + name);
        menu.AddItem(LangManager.Get("player_menu_guard"), LangManager.Get("player_menu_guard_hint"), "UserMenu_" + name);
        // "ActionBBFirst_" plus the name opens further options for the same player.
        menu.AddItem(LangManager.Get("player_menu_more"), "", "ActionBBFirst_" + name);
        menu.AddItem(LangManager.Get("opt_back"), LangManager.Get("tip_back"), "ActionBackCloseMenu");

        ShowMenu(menu, animate: true, push: true);
    }

    /// <summary>
    /// Opens the whisper chat for the given player name.
    /// </summary>
    void OpenWhisperFor(string name)
    {
        OpenWhisperChatForTarget(name);
    }

    /// <summary>
    /// Yes/no prompt for closing s; both ids end with the same s, so the handler can recover which
    /// item the answer is about.
    /// </summary>
    void ShowCloseConfirm(string s)
    {
        var menu = new GameMenu(string.Format(LangManager.Get("msg_confirm_close"), s));
        // The confirm and cancel ids are the same ones used by the Yes and No rows, so a confirm
        // or cancel key gives the same result as picking the row; the strict modal flag is set as
        // well.
        menu.ConfirmActionId = "ActionConfirmClose_" + s; menu.CancelActionId = "ActionCancelClose"; menu.IsStrictModalRequest = true;
        string yes = LangManager.Get("opt_yes");
        string no = LangManager.Get("opt_no");
        menu.AddItem(yes, "", "ActionConfirmClose_" + s);
        menu.AddItem(no, "", "ActionCancelClose");
        ShowMenu(menu, animate: true, push: true);
    }

    /// <summary>
    /// Same layout as ShowCloseConfirm, but both the confirm and the cancel id carry s, so a No
    /// answer also says which item it belongs to.
    /// </summary>
    void ShowToggleConfirm(string s)
    {
        var menu = new GameMenu(string.Format(LangManager.Get("msg_confirm_toggle"), s));
        menu.ConfirmActionId = "ActionToggleConfirm_" + s;
        menu.CancelActionId = "ActionToggleCancel_" + s;
        menu.IsStrictModalRequest = true;
        string yes = LangManager.Get("opt_yes");
        string no = LangManager.Get("opt_no");
        menu.AddItem(yes, "", "ActionToggleConfirm_" + s);
        menu.AddItem(no, "", "ActionToggleCancel_" + s);
        ShowMenu(menu, animate: true, push: true);
    }

    /// <summary>
    /// Asks whether to act on target; a Yes row id is "rt_confirm_" plus target.
    /// </summary>
    void ShowConfirmPrompt(string target, bool returnToMenu = true)
    {
        var msg = new GameMenu(string.Format(LangManager.Get("rt_onmenucall"), target));
        msg.ConfirmActionId = "rt_confirm_" + target;
        // returnToMenu picks the cancel id: with target "X" it is "rt_cancel_return_X" when true
        // and "rt_cancel_X" when false, and that same id serves both the No row and
        // CancelActionId.
        string cancelId = returnToMenu ? "rt_cancel_return_" + target : "rt_cancel_" + target;
        msg.CancelActionId = cancelId;
        msg.IsStrictModalRequest = true;
        string yes = LangManager.Get("opt_yes");
        string no = LangManager.Get("opt_no");
        msg.AddItem(yes, "", "rt_confirm_" + target);
        msg.AddItem(no, "", cancelId);
        ShowMenu(msg, animate: true, push: true);
    }
}
#pragma warning restore CA1416
