/*
 * Plays occasional positional ground sounds for nearby map entities, and manages keyboard focus
 * and key routing for the page's WinUI views. CheckGroundAudio keeps one next-play time per entity
 * name in _nextGroundAudioTime, and ClearSoundData drops that time along with the entity's other
 * sound entries. UpdateUIFocusTabStops turns tab stops on only for controls of visible panels, and
 * defers any control without a native view until its handler arrives. MainPage_KeyDown reads the
 * native focused element once and offers the key to TryHandleGlobalKey and ProcessNonEntryKey.
 * Otherwise it hands the key to the first visible panel's handler in a fixed priority order. Focus
 * tests work on the WinUI visual tree, with the MAUI IsFocused flag as the last check.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using Microsoft.Maui.Layouts;
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using System.ComponentModel.Design;
using System.Timers;
using Microsoft.UI.Xaml;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Handles only entities whose Data1 is above zero, looping over a copy made with ToList.
    /// Timers are keyed by Name, so entities that share a name share one timer.
    /// </summary>
    void CheckGroundAudio()
    {
        long currentTime = Environment.TickCount64;

        // Iteriraj kroz sve entitete koji su na mapi
        foreach (var entity in _activeMapEntities.Where(x => x.Data1 > 0).ToList())
        {
            // Inicijalizacija tajmera ako ne postoji
            if (!_nextGroundAudioTime.TryGetValue(entity.Name, out long nextTime))
            {
                // The first time a name is seen, only a timer is armed. No entity makes a sound
                // until at least one full interval after it first appears.
                _nextGroundAudioTime[entity.Name] = currentTime + GetRandomInterval();
                continue;
            }

            // The timer is rearmed before the distance and path checks. An entity skipped for
            // being too far away or having no sound path therefore still waits a full new
            // interval.
            if (currentTime >= nextTime)
            {
                // Resetuj tajmer za sledeći put
                _nextGroundAudioTime[entity.Name] = currentTime + GetRandomInterval();

                double dist = GetDistance(entity);

                // 1. Ako je entitet previše daleko (>30 unita), preskačemo audio
                if (dist > 30.0) continue;

                // 2. Putanja zvuka za entitet
                string sfxPath = GetTilesetAudioPath(entity.Name, Strings.MainPage.GroundAudioKind, Strings.MainPage.CheckGroundAudio); 
                // The lookup is given Strings.MainPage.CheckGroundAudio as its last argument. When
                // that same value comes back, nothing is played for this entity.
                if (sfxPath == Strings.MainPage.CheckGroundAudio)
                {
                    continue;
                }
                // 3. Puštanje zvuka 
                // Parametri: pozicija, volume 0.9, pitch 2.0, 50m radijus, not looping
                System.Numerics.Vector3 pos = new System.Numerics.Vector3((float)entity.PX, (float)entity.PY, (float)entity.Z);

                // Only entities within 30 units trigger the sound at all, yet once played it
                // carries out to a 50-unit radius with inverse distance falloff, positioned at the
                // entity's PX, PY and Z.
                AudioManager.Play3D(
                    sfxPath,
                    pos,
                    0.9f,        // Volume
                    2.0f,        // Pitch
                    50f,         // Radius
                    false,       // NE LOOPUJU SE
                    SoundGroup.Sfx,
                    null,
                    DistanceFalloff.Inverse
                );
            }
        }
    }

    /// <summary>
    /// Random.Next excludes its upper bound, so the delay is 9000 to 21999 milliseconds. It is
    /// added to Environment.TickCount64 values.
    /// </summary>
    static int GetRandomInterval() => System.Random.Shared.Next(9000, 22000);

    /// <summary>
    /// Measures distance in the PX/PY plane only and ignores Z. With the entity at (13, 4) and
    /// PlayerController at (10, 0), dx = 3 and dy = 4, which gives 5.
    /// </summary>
    static double GetDistance(MapEntity a)
    {
        double dx = a.PX - PlayerController.X;
        double dy = a.PY - PlayerController.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Drops every per-name sound entry, including the ground-audio timer. An entity that later
    /// returns under the same name starts with a fresh timer and again waits one interval before it
    /// sounds.
    /// </summary>
    void ClearSoundData(string name)
    {
        _imageToSoundFile.Remove(name);     // Removes the image sound mapping
        _underwayAudioFile.Remove(name);    // Removes looping background audio
        _nextGroundAudioTime.Remove(name);  // Removes proximity audio timer
    }

    /// <summary>
    /// Sets IsTabStop on the WinUI Control behind a MAUI element. When there is no such Control yet
    /// (no handler, or a native view of another type), it waits for HandlerChanged instead.
    /// Removing the handler before adding it keeps a single subscription however often this runs.
    /// </summary>
    void UpdateEntryAccessibility(VisualElement edit, bool isVisible)
    {
        if (edit == null) return;

        var uieditbox = edit.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.Control;
        if (uieditbox != null)
        {
            uieditbox.IsTabStop = isVisible;
            // Only the login button also gets an automation name, read from LangManager under the
            // acc_charname key, each time its tab stop is set.
            if (edit == btnLogin)
            {
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(uieditbox, LangManager.Get("acc_charname"));
            }
        }
        else
        {
            edit.HandlerChanged -= OnPanelHandlerChanged;
            edit.HandlerChanged += OnPanelHandlerChanged;
        }
    }

    /// <summary>
    /// Unsubscribes itself, so it fires once per wait. It then reruns the whole
    /// UpdateUIFocusTabStops pass, so the new native view gets the tab stop that matches current
    /// panel visibility.
    /// </summary>
    private void OnPanelHandlerChanged(object sender, EventArgs e)
    {
        if (sender is VisualElement el)
        {
            el.HandlerChanged -= OnPanelHandlerChanged;
            UpdateUIFocusTabStops();
        }
    }

    /// <summary>
    /// Returns the nearest enclosing element that is one of the nine listed panels, or null if
    /// there is none. The element itself counts if it is one of them. pnlHud and pnlSettings are
    /// not in the list.
    /// </summary>
    VisualElement FindParentPanel(VisualElement ve)
    {
        // Walks up the logical tree from the control to find the screen panel it belongs to
        Element current = ve;
        while (current != null)
        {
            if (current == pnlLogin || current == pnlReconnect || current == pnlForgotPassword || current == pnlAccount || current == pnlCharSelect || current == pnlCreateChar || current == pnlAccountCreate || current == pnlUpdate || current == pnlMenu)
            {
                return current as VisualElement;
            }
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Tries three tests in turn. First, whether WinUI's focused element is the control's native
    /// view or lies inside it. Second, whether the native Control reports a FocusState other than
    /// Unfocused. Last, the MAUI IsFocused flag. Returns false at once when the element has no
    /// native view.
    /// </summary>
    bool IsControlFocused(VisualElement ve)
    {
        var view = ve?.Handler?.PlatformView as Microsoft.UI.Xaml.DependencyObject;
        if (view == null) return false;

        // Check WinUI internal focus engine state
        Microsoft.UI.Xaml.Window window = (this.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window) ?? (Microsoft.Maui.Controls.Application.Current?.Windows[0]?.Handler?.PlatformView as Microsoft.UI.Xaml.Window);
        if (window != null && window.Content != null && window.Content.XamlRoot != null)
        {
            // Any exception from the focus lookup is swallowed, so the FocusState and IsFocused
            // checks below still run.
            try
            {
                var focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(window.Content.XamlRoot) as Microsoft.UI.Xaml.DependencyObject;
                if (focused != null)
                {
                    // Direct object reference comparison
                    if (focused == view) return true;

                    // Check if focus is on a child element (e.g., the inner layout container of the Entry or a label inside a Grid)
                    var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(focused);
                    while (parent != null)
                    {
                        if (parent == view) return true;
                        parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
                    }
                }
            }
            catch (Exception) { }
        }

        if (view is Microsoft.UI.Xaml.Controls.Control nativeCtrl)
        {
            if (nativeCtrl.FocusState != Microsoft.UI.Xaml.FocusState.Unfocused)
                return true;
        }

        // Fallback check on the MAUI focus state
        if (ve != null && ve.IsFocused) return true;

        return false;
    }

    /// <summary>
    /// Recursively checks if any descendant element within a MAUI layout container currently holds keyboard focus or contains focused descendants.
    /// </summary>
    bool HasFocusedDescendant(VisualElement ve)
    {
        if (IsControlFocused(ve)) return true;

        // Children are searched depth first, and the search stops at the first focused one. Only
        // Layout children and a Border's Content are descended into; any other container is tested
        // only at its own level.
        if (ve is Layout layout)
        {
            foreach (var child in layout.Children)
            {
                if (child is VisualElement childView && HasFocusedDescendant(childView))
                    return true;
            }
        }
        else if (ve is Grid grid)
        {
            foreach (var child in grid.Children)
            {
                if (child is VisualElement childView && HasFocusedDescendant(childView))
                    return true;
            }
        }
        else if (ve is Microsoft.Maui.Controls.Border border && border.Content != null)
        {
            var content = border.Content;
            if (content is Microsoft.Maui.Controls.VisualElement childView)
            {
                return HasFocusedDescendant(childView);
            }
        }

        return false;
    }

    /// <summary>
    /// Walks from original up through its WinUI visual parents and returns true if the walk reaches
    /// candidate's native view. The result is true when original is that view or lies inside it. It
    /// is false when original is not a WinUI DependencyObject or candidate has no native view.
    /// </summary>
    bool IsDescendantOf(VisualElement candidate, object original)
    {
        if (candidate == null || original == null) return false;
        var uiCandidate = candidate.Handler?.PlatformView as Microsoft.UI.Xaml.DependencyObject;
        if (uiCandidate == null) return false;

        var origNative = original as Microsoft.UI.Xaml.DependencyObject;
        if (origNative != null)
        {
            var node = origNative;
            while (node != null)
            {
                if (node == uiCandidate) return true;
                node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        return false;
    }

    /// <summary>
    /// Performs the same walk as IsDescendantOf. It is true when candidate's native view is
    /// original itself or one of original's visual ancestors.
    /// </summary>
    bool IsAncestorOfOriginal(VisualElement candidate, object original)
    {
        if (candidate == null || original == null) return false;
        var uiCandidate = candidate.Handler?.PlatformView as Microsoft.UI.Xaml.DependencyObject;
        if (uiCandidate == null) return false;

        var origNative = original as Microsoft.UI.Xaml.DependencyObject;
        if (origNative != null)
        {
            var node = origNative;
            while (node != null)
            {
                if (node == uiCandidate) return true;
                node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
            }
            return false;
        }

        return false;
    }

    /// <summary>
    /// Logs the request and then hands the focus work to DelayedexecutephaseFocus through
    /// BeginInvokeOnMainThread. The parent panel found here is passed along, and focusRadius,
    /// textFocusRadius and force are passed through unchanged.
    /// </summary>
    void ForceFocus(Microsoft.Maui.Controls.VisualElement original, int focusRadius = 25, int textFocusRadius = 30, bool force = false)
    {
        if (original == null)
        {
            Console.WriteLine(Strings.Debug.ForceFocusNullTarget);
            return;
        }

        var parentPanel = FindParentPanel(original);
        // StyleId is preferred as the log label; without it, the element's Id Guid is printed.
        string panelId = original.StyleId ?? original.Id.ToString();
        Console.WriteLine($"{Strings.Debug.ForceFocusRequestDebugOutput} {original.GetType().Name} ({panelId}), Panel: {parentPanel?.GetType().Name ?? Strings.Debug.NullPanel}, force={force}");

        MainThread.BeginInvokeOnMainThread(() => DelayedexecutephaseFocus(original, parentPanel, focusRadius, textFocusRadius, force));
    }

    /// <summary>
    /// Runs a depth-first, pre-order search of the WinUI visual tree and returns the first TextBox,
    /// PasswordBox, Button or CheckBox, which may be node itself. Returns null for a null node or
    /// when nothing matches.
    /// </summary>
    Microsoft.UI.Xaml.Controls.Control FindFocusableControl(Microsoft.UI.Xaml.DependencyObject node)
    {
        if (node == null) return null;

        if (node is Microsoft.UI.Xaml.Controls.TextBox || node is Microsoft.UI.Xaml.Controls.PasswordBox || node is Microsoft.UI.Xaml.Controls.Button || node is Microsoft.UI.Xaml.Controls.CheckBox)
        {
            return node as Microsoft.UI.Xaml.Controls.Control;
        }

        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i);
            var found = FindFocusableControl(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Each control's tab stop follows the visibility of its panel. Controls looked up with
    /// FindByName may be null, and UpdateEntryAccessibility ignores null. This pass is also rerun
    /// from OnPanelHandlerChanged once a deferred native view exists.
    /// </summary>
    void UpdateUIFocusTabStops()
    {
        // Tab stops are enabled only for controls of the panels that are currently visible
        bool loginFocus = (pnlLogin?.IsVisible ?? false);
        UpdateEntryAccessibility((VisualElement)txtUser, loginFocus);
        UpdateEntryAccessibility((VisualElement)txtPass, loginFocus);
        UpdateEntryAccessibility((VisualElement)btnLogin, loginFocus);
        UpdateEntryAccessibility((VisualElement)chkSaveLogin, loginFocus);
        UpdateEntryAccessibility((VisualElement)chkShowPassword, loginFocus);

        bool reconnectFocus = (pnlReconnect?.IsVisible ?? false);
        UpdateEntryAccessibility((VisualElement)btnReconnectYes, reconnectFocus);
        UpdateEntryAccessibility((VisualElement)btnReconnectNo, reconnectFocus);
        UpdateEntryAccessibility((VisualElement)btnReconnectLogout, reconnectFocus);
        UpdateEntryAccessibility((VisualElement)btnReconnectSettings, reconnectFocus);
        UpdateEntryAccessibility((VisualElement)btnReconnectExit, reconnectFocus);

        bool forgotFocus = (pnlForgotPassword?.IsVisible ?? false);
        Microsoft.Maui.Controls.Entry forgotEmail = txtForgotEmail;
        UpdateEntryAccessibility((VisualElement)forgotEmail, forgotFocus);
        UpdateEntryAccessibility((VisualElement)btnForgotSend, forgotFocus);
        UpdateEntryAccessibility((VisualElement)btnForgotBack, forgotFocus);

        bool accountSetting = (pnlAccount?.IsVisible ?? false);
        Microsoft.Maui.Controls.Entry accoutChar = this.FindByName<Microsoft.Maui.Controls.Entry>("txtAccountCharName");
        UpdateEntryAccessibility((VisualElement)accoutChar, accountSetting);
        UpdateEntryAccessibility((VisualElement)btnAssignCharName, accountSetting);
        UpdateEntryAccessibility((VisualElement)btnAccountBack, accountSetting);
        UpdateEntryAccessibility((VisualElement)btnAccountApply, accountSetting);

        bool charselFocus = (pnlCharSelect?.IsVisible ?? false);
        Microsoft.Maui.Controls.Entry txtKOTH = this.FindByName<Microsoft.Maui.Controls.Entry>("txtKOTH");
        Microsoft.Maui.Controls.Entry txtNoRankings = this.FindByName<Microsoft.Maui.Controls.Entry>("txtNoRankings");

        UpdateEntryAccessibility((VisualElement)txtKOTH, charselFocus);
        UpdateEntryAccessibility((VisualElement)txtNoRankings, charselFocus);
        UpdateEntryAccessibility((VisualElement)btnPlayChar, charselFocus);
        UpdateEntryAccessibility((VisualElement)btnLogoutChar, charselFocus);

        bool createFocus = (pnlCreateChar?.IsVisible ?? false);
        Microsoft.Maui.Controls.Entry txtCreateCharName = this.FindByName<Microsoft.Maui.Controls.Entry>("txtCreateCharName");
        UpdateEntryAccessibility((VisualElement)txtCreateCharName, createFocus);
        UpdateEntryAccessibility((VisualElement)sldPlayerSprite, createFocus);
        UpdateEntryAccessibility((VisualElement)btnClassAssassin, createFocus);
        UpdateEntryAccessibility((VisualElement)btnClassMage, createFocus);
        UpdateEntryAccessibility((VisualElement)chkHonorPledge, createFocus);
        UpdateEntryAccessibility((VisualElement)btnCreateConfirm, createFocus);

        bool accountCreateFocus = (pnlAccountCreate?.IsVisible ?? false);
        Microsoft.Maui.Controls.Entry newAccountName = txtNewAccountName;
        // The new account name field also needs its own IsVisible, so a hidden field inside a
        // visible panel is not a tab stop. The HUD logout button below follows the same rule.
        UpdateEntryAccessibility((VisualElement)newAccountName, accountCreateFocus && (txtNewAccountName?.IsVisible ?? false));
        UpdateEntryAccessibility((VisualElement)btnRegisterConfirm, accountCreateFocus);
        UpdateEntryAccessibility((VisualElement)btnRegisterCancel, accountCreateFocus);
        UpdateEntryAccessibility((VisualElement)chkRegisterShowPassword, accountCreateFocus);

        bool ingameFocus = (pnlHud?.IsVisible ?? false);
        UpdateEntryAccessibility((VisualElement)btnHUDSettings, ingameFocus);
        Microsoft.Maui.Controls.Button hudLogout = btnHUDLogout;
        UpdateEntryAccessibility((VisualElement)hudLogout, ingameFocus && (btnHUDLogout?.IsVisible ?? false));
        // Covers only Buttons that sit directly in a Grid row directly under pnlMainButtons;
        // deeper buttons are left as they are.
        if (pnlMainButtons != null)
        {
            foreach (var row in pnlMainButtons.Children)
            {
                if (row is Grid buttonRow)
                {
                    foreach (var child in buttonRow.Children)
                    {
                        if (child is Microsoft.Maui.Controls.Button hudButton)
                        {
                            UpdateEntryAccessibility((VisualElement)hudButton, ingameFocus);
                        }
                    }
                }
            }
        }

        bool settingsFocusVisibility = (pnlSettings?.IsVisible ?? false);
        UpdateEntryAccessibility((VisualElement)btnSettingsBack, settingsFocusVisibility);

        bool updateFocus = (pnlUpdate?.IsVisible ?? false);
        UpdateEntryAccessibility((VisualElement)btnStartUpdate, updateFocus);
        UpdateEntryAccessibility((VisualElement)btnRestartApp, updateFocus);
        UpdateEntryAccessibility((VisualElement)btnRestartNowNotification, updateFocus);

        bool menuFocus = (pnlMenu?.IsVisible ?? false);
        bool strictModal = vm?.IsStrictModalRequest ?? false;
        // The menu back button stops being a tab stop during a strict modal request. This matches
        // ProcessNonEntryKey, which then acts only on dialog keys.
        UpdateEntryAccessibility((VisualElement)btnMenuBack, menuFocus && !strictModal);

        // GENERATE "visible" MASK
        bool visible = loginFocus || reconnectFocus || forgotFocus || accountSetting || charselFocus || createFocus || accountCreateFocus || updateFocus || menuFocus || ingameFocus;
        // lblBasicInstruction is a tab stop only when none of the ten panels above is visible.
        // pnlSettings is not part of that set.
        UpdateEntryAccessibility((VisualElement)lblBasicInstruction, !visible);
    }

    /// <summary>
    /// Answers from the WinUI focused element alone: true only when it is a TextBox, ComboBox or
    /// PasswordBox. Returns false when there is no window, content or XamlRoot.
    /// </summary>
    public bool IsAnyEntryFocused()
    {
        // Look at the full WinUI3 engine state for active input fields
        Microsoft.UI.Xaml.Window window = (this.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window) ?? (Microsoft.Maui.Controls.Application.Current?.Windows[0]?.Handler?.PlatformView as Microsoft.UI.Xaml.Window);
        if (window != null && window.Content != null)
        {
            object focused = (window.Content.XamlRoot != null) ? (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(window.Content.XamlRoot) as object) : null;
            if (focused is Microsoft.UI.Xaml.Controls.TextBox || focused is Microsoft.UI.Xaml.Controls.ComboBox || focused is Microsoft.UI.Xaml.Controls.PasswordBox)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Fire-and-forget: the returned Task is not kept, so callers cannot await the action or
    /// observe its exceptions.
    /// </summary>
    void RunInBackground(Action action)
    {
        Task.Run(() => action());
    }

    /// <summary>
    /// GetAsyncKeyState sets the high bit of its short result while a key is down, which makes the
    /// value negative. The loop returns true at the first held key.
    /// </summary>
    static bool IsModifierKeyPressed()
    {
        // Windows keys, Shift, Ctrl and Alt
        int[] scanCodes = { 0x5B, 0x5C, 0x10, 0x11, 0x12 };
        foreach (int code in scanCodes)
        {
            if (GetAsyncKeyState(code) < 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true whenever one of the listed panels is visible, even if none of its fields has
    /// focus. Otherwise it falls back to the native focus test. Any exception is reported as false.
    /// </summary>
    public bool IsTextInputActive()
    {
        try
        {
            // Check if any panel with text input is visible on screen
            if (pnlAccountCreate != null && pnlAccountCreate.IsVisible) return true;
            if (pnlUpdate != null && pnlUpdate.IsVisible) return true;
            if (pnlLogin != null && pnlLogin.IsVisible) return true;
            if (pnlReconnect != null && pnlReconnect.IsVisible) return true;
            if (pnlForgotPassword != null && pnlForgotPassword.IsVisible) return true;
            if (pnlAccount != null && pnlAccount.IsVisible) return true;
            if (pnlCharSelect != null && pnlCharSelect.IsVisible) return true;
            if (pnlCreateChar != null && pnlCreateChar.IsVisible) return true;
            return IsAnyEntryFocused();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a virtual key into the label passed to the navigation methods. Keys without a case
    /// fall back to the upper-cased enum name; for example, VirtualKey.Tab gives TAB.
    /// </summary>
    string GetFriendlyKeyName(Windows.System.VirtualKey key)
    {
        if (key == Windows.System.VirtualKey.Control)
        {
            // Check whether the right Ctrl key is held
            bool isRightCtrl = (GetAsyncKeyState(0xA3) < 0);
            return isRightCtrl ? Strings.Input.Access.CTRLRIGHT : Strings.Input.Access.CTRLLEFT;
        }
        if (key == Windows.System.VirtualKey.Menu)
        {
            return Strings.Input.Access.AltKey;
        }

        switch (key)
        {
            case Windows.System.VirtualKey.Up: return Strings.Input.Access.UP;
            case Windows.System.VirtualKey.Down: return Strings.Input.Access.DOWN;
            case Windows.System.VirtualKey.Left: return Strings.Input.Access.LEFT;
            case Windows.System.VirtualKey.Right: return Strings.Input.Access.RIGHT;
            case Windows.System.VirtualKey.Enter: return Strings.Input.Access.ENTER;
            case Windows.System.VirtualKey.Space: return Strings.Input.Access.SPACE;
            case Windows.System.VirtualKey.Escape: return Strings.Input.Access.ESCAPE;
            case Windows.System.VirtualKey.Delete: return Strings.Input.Access.DELETE;
            case Windows.System.VirtualKey.F: return Strings.Input.Access.IWindowToggle;
            default: return key.ToString().ToUpper();
        }
    }

    /// <summary>
    /// Handles keyboard input for the active UI panel while no entry field has focus.
    /// </summary>
    public bool ProcessNonEntryKey(Windows.System.VirtualKey key, bool isRepeat, bool isShift, bool isCtrl, bool isAlt)
    {
        // Returns true when the key is consumed. The first matching state wins, in this order:
        // lost connection, the menu, character creation, character selection, the title panels,
        // the key with code 220, then settings.
        if (ConnectionLost)
        {
            return HandleConnectionLostKey(key);
        }
        // 1. Menu panel
        if (pnlMenu != null && pnlMenu.IsVisible)
        {
            // During a strict modal request every key returns true, so nothing falls through to
            // the later branches. Left and Right are passed on only when vm.OnAdjust is set.
            if (vm != null && vm.IsStrictModalRequest)
            {
                // Strict modal request: only the dialog keys are handled
                if (key == Windows.System.VirtualKey.PageUp) { HandleAction(null, Strings.Shortcuts.PageUp); return true; }
                if (key == Windows.System.VirtualKey.PageDown) { HandleAction(null, Strings.Shortcuts.PageDown); return true; }
                if (key == Windows.System.VirtualKey.Home) { HandleAction(null, Strings.Shortcuts.Home); return true; }
                if (key == Windows.System.VirtualKey.End) { HandleAction(null, Strings.Shortcuts.End); return true; }
                if ((int)key == 220) { HandleAction(null, Strings.Shortcuts.Backslash); return true; }
                if (key == Windows.System.VirtualKey.Up) { NavigateModalByKey(Strings.Input.Access.UP); return true; }
                if (key == Windows.System.VirtualKey.Down) { NavigateModalByKey(Strings.Input.Access.DOWN); return true; }
                if (key == Windows.System.VirtualKey.Enter) { NavigateModalByKey(Strings.Input.Access.ENTER); return true; }
                if (key == Windows.System.VirtualKey.Escape) { NavigateModalByKey(Strings.Input.Access.ESCAPE); return true; }
                if (vm.OnAdjust != null && key == Windows.System.VirtualKey.Left) { NavigateModalByKey(Strings.Input.Access.LEFT); return true; }
                if (vm.OnAdjust != null && key == Windows.System.VirtualKey.Right) { NavigateModalByKey(Strings.Input.Access.RIGHT); return true; }
                return true; // Absorb all other buttons
            }

            // Auto-repeated presses skip the UI action mapping, so a held shortcut toggles at most
            // once. Repeats still reach NavigateModalByKey below.
            if (!isRepeat)
            {
                string mappedAction = InputManager.GetUIAction(key, isShift, isCtrl, isAlt);
                if (!string.IsNullOrEmpty(mappedAction))
                {
                    if (ToggleUI(mappedAction)) return true;
                }
            }
            
            // Any key not claimed by ToggleUI, including unmapped keys, goes to the menu under its
            // GetFriendlyKeyName label. The menu branch always reports the key as handled.
            NavigateModalByKey(GetFriendlyKeyName(key));
            return true;
        }

        // 2. Character creation
        if (_isCreatingCharacter)
        {
            if (key == Windows.System.VirtualKey.Escape) { OnCancelCreateClicked(null, EventArgs.Empty); return true; }
            return true; // Absorb all other buttons
        }

        // 3. Account menu
        if (_isCharacterSelectOpen)
        {
            if (key == Windows.System.VirtualKey.Escape) { OnLogoutButtonClickedAction(); return true; }
            else if (key == Windows.System.VirtualKey.Down) { MoveCharacterSelectionByKey(Strings.Input.Access.DOWN); return true; }
            else if (key == Windows.System.VirtualKey.Up) { MoveCharacterSelectionByKey(Strings.Input.Access.UP); return true; }
            else if (key == Windows.System.VirtualKey.Left) { AdjustCharacterEntryByKey(Strings.Input.Access.LEFT); return true; }
            else if (key == Windows.System.VirtualKey.Right) { AdjustCharacterEntryByKey(Strings.Input.Access.RIGHT); return true; }
            else if (key == Windows.System.VirtualKey.Enter || key == Windows.System.VirtualKey.Space) { ActivateSelectedCharacterEntry(); return true; }
            return true; // Absorb all other buttons
        }

        // 4. Login, reconnect, forgot password, account and character selection panels
        if ((pnlLogin?.IsVisible ?? false) || (pnlReconnect?.IsVisible ?? false) || (pnlForgotPassword?.IsVisible ?? false) || (pnlAccount?.IsVisible ?? false) || (pnlCharSelect?.IsVisible ?? false))
        {
            // Escape on any of these panels goes back through OnTitleBackClicked. Apart from Up
            // and Down on the login panel, other keys return false, so the caller handles them.
            if (key == Windows.System.VirtualKey.Escape)
            {
                this.OnTitleBackClicked(null, EventArgs.Empty);
                return true;
            }

            if (pnlLogin?.IsVisible ?? false)
            {
                if (key == Windows.System.VirtualKey.Down) { NavigateLogin(Strings.Input.Access.DOWN); return true; }
                if (key == Windows.System.VirtualKey.Up) { NavigateLogin(Strings.Input.Access.UP); return true; }
            }

            return false;
        }

        // This key is handled only after every panel branch above has let it pass.
        if ((int)key == 220)
        {
            HandleAction(null, Strings.Shortcuts.Backslash);
            return true;
        }

        // 5. Settings Panel
        if (subMenuActive && key == Windows.System.VirtualKey.Escape)
        {
            this.OnTitleBackClicked(null, EventArgs.Empty);
            return true;
        }

        // While settings or a submenu is shown, every key is consumed; only Up, Down, Enter and
        // Space do anything.
        if ((pnlSettings?.IsVisible ?? false) || subMenuActive)
        {
            if (key == Windows.System.VirtualKey.Down) { SelectNextTitleMenuItem(); return true; }
            else if (key == Windows.System.VirtualKey.Up) { SelectPreviousTitleMenuItem(); return true; }
            else if (key == Windows.System.VirtualKey.Enter || key == Windows.System.VirtualKey.Space) { this.ConfirmTitleMenuSelection(null, EventArgs.Empty); return true; }
            return true; // Absorb all other buttons
        }
        return false;
    }

    /// <summary>
    /// Routing entry for WinUI key presses; setting e.Handled stops the routed event from going on.
    /// With the menu open, TryHandleGlobalKey already consumes the key through ProcessNonEntryKey.
    /// HandleMenuKey below therefore sees menu keys only when that step was skipped, such as while
    /// a text field is focused, the text prompt is open or a key is being recorded.
    /// </summary>
    void MainPage_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (ConnectionLost)
        {
            // Keys are handled only while Alt is not held
            if (GetAsyncKeyState(0x12) >= 0)
            {
                HandleConnectionLostKey(e.Key);
                e.Handled = true;
            }
            return;
        }

        // Determine focus safety early on the native WinUI level
        Microsoft.UI.Xaml.Window window = (this.Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window) ?? (Microsoft.Maui.Controls.Application.Current?.Windows[0]?.Handler?.PlatformView as Microsoft.UI.Xaml.Window);
        // The focused element is read once here, and the result is passed to the handlers below.
        // All of them judge text-field focus from this same snapshot.
        object focused = (window != null && window.Content != null && window.Content.XamlRoot != null) ? (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(window.Content.XamlRoot) as object) : null;
        bool isAnyEntryActive = focused is Microsoft.UI.Xaml.Controls.TextBox || focused is Microsoft.UI.Xaml.Controls.ComboBox || focused is Microsoft.UI.Xaml.Controls.PasswordBox;

        // 0. Keys handled without an active entry field
        if (this.TryHandleGlobalKey(e, isAnyEntryActive))
        {
            return;
        }

        // 1. Panels with their own key handlers
        if (pnlUpdate?.IsVisible ?? false)
        {
            HandleUpdatePanelKey(e);
            return;
        }

        if (pnlAccountCreate?.IsVisible ?? false)
        {
            HandleAccountCreateKey(e);
            return;
        }

        // The chat box, and a text prompt opened over a menu, take their keys before the menu.
        if (afq.IsVisible) { HandleChatInputKey(e); return; }
        // HandleCustomInputKey is used only when the menu is also visible; the overlay on its own
        // falls through to the checks below.
        if (TextInputOverlay.IsVisible && pnlMenu.IsVisible) { HandleCustomInputKey(e); return; }

        if (pnlMenu.IsVisible)
        {
            HandleMenuKey(e);
            return;
        }

        // Game-mode keys get a chance only when no menu is open. They fall through when
        // HandleGameModeKey returns false.
        if (InputManager.IsGameMode && HandleGameModeKey(e))
        {
            return;
        }

        // 2. Character creation
        if (_isCreatingCharacter)
        {
            HandleCreateCharKey(e, isAnyEntryActive);
            return;
        }

        // 3. Account menu
        if (_isCharacterSelectOpen)
        {
            HandleCharacterSelectKey(e);
            return;
        }

        // 4. Login navigation while neither user name nor password has focus
        if (pnlLogin.IsVisible && !IsControlFocused((VisualElement)txtUser) && !IsControlFocused((VisualElement)txtPass))
        {
            // Up and Down move between the login controls. Any other key falls through to
            // HandleLoginScreenKey below.
            if (e.Key == Windows.System.VirtualKey.Down)
            {
                NavigateLogin(Strings.Input.Access.DOWN);
                e.Handled = true;
                return;
            }
            if (e.Key == Windows.System.VirtualKey.Up)
            {
                NavigateLogin(Strings.Input.Access.UP);
                e.Handled = true;
                return;
            }
        }

        // 5. Login, reconnect, forgot password, account and character selection panels (and the
        // code and new-password steps, which MainPage.Layout builds as panels of their own)
        if (OtpPanel.IsVisible || NewPassPanel.IsVisible || pnlLogin.IsVisible || pnlReconnect.IsVisible || pnlForgotPassword.IsVisible || pnlAccount.IsVisible || pnlCharSelect.IsVisible)
        {
            HandleLoginScreenKey(e, isAnyEntryActive);
            return;
        }

        // Ignored while a text field is focused, so the key still reaches the field.
        if ((int)e.Key == 220 && !isAnyEntryActive)
        {
            e.Handled = true;
            HandleAction(null, Strings.Shortcuts.Backslash);
            return;
        }

        // 6. Settings Panel
        if (subMenuActive && e.Key == Windows.System.VirtualKey.Escape)
        {
            this.OnTitleBackClicked(null, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (pnlSettings.IsVisible || subMenuActive)
        {
            if (HandleMainMenuKey(e))
            {
                return;
            }
        }

        // Keys no branch handled are marked handled only when no text field has focus, so typing
        // still reaches a focused field.
        if (!isAnyEntryActive)
        {
            // Block any other physical key presses
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true when it consumed the key and set e.Handled. Modifier state is polled with
    /// GetAsyncKeyState rather than read from the event. Does nothing while a text field is focused
    /// or while the update panel, account-creation panel or text prompt is shown.
    /// </summary>
    bool TryHandleGlobalKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e, bool isAnyEntryActive)
    {
        // The update and account-creation panels are skipped so that their own handlers in
        // MainPage_KeyDown get the key, and so is the text prompt, whose buttons take their keys
        // there too (Tab and Enter on them must not reach the menu behind it).
        if (!isAnyEntryActive && !(pnlUpdate?.IsVisible ?? false) && !(pnlAccountCreate?.IsVisible ?? false) && !TextInputOverlay.IsVisible)
        {
            bool shift = GetAsyncKeyState(0x10) < 0;
            bool ctrl = GetAsyncKeyState(0x11) < 0;
            bool alt = GetAsyncKeyState(0x12) < 0;

            // WasKeyDown is true for auto-repeat, and it is passed on as isRepeat.
            // While a key is being recorded (the controls menu) it goes to InputManager, not the menu.
            if (string.IsNullOrEmpty(InputManager.RecordingAction) && ProcessNonEntryKey(PhysicalKeys.FromEvent(e), e.KeyStatus.WasKeyDown, shift, ctrl, alt))
            {
                e.Handled = true;
                return true;
            }

            // Key recording and game mode input
            if (!string.IsNullOrEmpty(InputManager.RecordingAction) || InputManager.IsGameMode)
            {
                if (InputManager.HandleRawKey(PhysicalKeys.FromEvent(e), true))
                {
                    e.Handled = true;
                    return true;
                }
            }
        }
        return false;
    }
}
