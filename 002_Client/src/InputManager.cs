/*
 * Turns raw key presses and releases into one of several outcomes: a recorded key rebind,
 * pass-through to the system or a focused text field, forwarding to the page's own key handling,
 * or, in game mode, a held-key set for movement plus named actions raised through
 * OnActionKeyPressed. HandleRawKey decides each event it receives and calls the rebind,
 * hold-to-quit, tracking and dispatch helpers in a fixed order. Bindings are ints that pack a
 * virtual-key code with Shift/Ctrl/Alt flag bits. They are kept in Preferences and re-read on
 * every lookup, so a rebind applies from the next key event on. The modifier flags, the
 * repeat-detection set, ActiveKeys and the hold-to-quit timer are shared static state, and
 * ClearActiveKeys resets all of them together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.Maui.Storage;

namespace Client
{
    /// <summary>
    /// Routes raw keyboard input to key rebinding, game actions and the
    /// held-key state read by PlayerController.
    /// </summary>
    public static class InputManager
    {
        // Modifier flags for combined key codes
        public const int ShiftFlag = 0x10000;  // 65536
        /// <summary>
        /// A combined code keeps the virtual-key number in the low 16 bits and ORs these flags
        /// above it, so Ctrl+Shift+K is 0x4B | 0x20000 | 0x10000 = 0x3004B. Masking with 0xFFFF
        /// recovers the key, and testing each flag recovers the modifiers.
        /// </summary>
        public const int CtrlFlag  = 0x20000;  // 131072
        public const int AltFlag   = 0x40000;  // 262144

        /// <summary>
        /// A stored preference name is this prefix plus the internal action name. The menu id
        /// move_up and the internal MoveUp therefore read and write the same entry,
        /// KeyBinding_MoveUp.
        /// </summary>
        private const string KeyPrefix = "KeyBinding_";

        /// <summary>
        /// Action that is waiting for a new key binding, or null.
        /// </summary>
        public static string RecordingAction { get; set; } = null;

        /// <summary>
        /// Updated from key events by HandleRawKey and TrackModifier. HandleRawKey ORs them with
        /// GetAsyncKeyState and ActiveKeys rather than relying on them alone, so a release that
        /// never arrives does not leave a modifier stuck on by itself.
        /// </summary>
        private static bool isShiftHeld = false;
        private static bool isCtrlHeld  = false;
        private static bool isAltHeld   = false;

        // Keys currently down, used to tell auto-repeats from new presses
        private static HashSet<VirtualKey> recentlyPressed = new HashSet<VirtualKey>();

        /// <summary>
        /// Read the stored combined key binding for an action.
        /// Returns the combined value, or defaultCombined if not set.
        /// </summary>
        public static int GetCombinedBinding(string actionId, int defaultCombined)
        {
            // The action id goes through BindingId first, so menu names and internal names resolve
            // to one entry; ids not in MenuActionIds are used unchanged. When nothing is stored,
            // the caller's default is returned, flags included, so every call site supplies its
            // own default combination.
            string key = KeyPrefix + BindingId(actionId);
            return Preferences.Default.Get<int>(key, defaultCombined);
        }

        /// <summary>
        /// Save a combined key binding for an action.
        /// </summary>
        public static void SetCombinedBinding(string actionId, int combinedValue)
        {
            // Readers call GetCombinedBinding on each event, so the new value takes effect from
            // the next key event on, with no cache to refresh.
            string key = KeyPrefix + BindingId(actionId);
            Preferences.Default.Set<int>(key, combinedValue);
        }

        // The controls menu (MainPage.OptionsAndBindings) names the actions move_up, party, …; a binding is stored
        // under the name this class reads it by (same default key on both sides).
        private static readonly Dictionary<string, string> MenuActionIds = new()
        {
            ["move_up"] = "MoveUp", ["move_down"] = "MoveDown", ["move_left"] = "MoveLeft", ["move_right"] = "MoveRight",
            ["account"] = "GlanceOther", ["assets"] = "ActionL", ["skills"] = "ActionK", ["quick_menu"] = "ActionOem1",
            ["map"] = "Map", ["turn_left"] = "ActionShiftA", ["turn_right"] = "ActionShiftD", ["turn_back"] = "ActionShiftS",
            ["camera_left"] = "Terrain", ["camera_right"] = "DetailDown", ["rank"] = "DetailUp", ["rank_list"] = "ActionShiftR",
            ["help"] = "ActionH", ["inventory"] = "GlanceSelf", ["equipment"] = "ActionShiftI", ["friends"] = "Friendlist",
            ["guild"] = "Rafflebox", ["store"] = "ActionU", ["gift_shop"] = "ActionShiftU", ["party"] = "Cancel",
            ["target"] = "Mail", ["target_list"] = "ActionShiftT", ["chat"] = "ActionTab", ["backpack"] = "ActionB",
        };

        /// <summary>The name a binding is stored under: the menu's names map to this class's.</summary>
        public static string BindingId(string actionId) => MenuActionIds.TryGetValue(actionId, out var id) ? id : actionId;

        /// <summary>
        /// Get a display-friendly name for a combined key code, e.g. "Ctrl+E".
        /// </summary>
        public static string GetKeyName(int combined)
        {
            // Only the low 16 bits select the key name; the flag bits above are rendered as a
            // prefix further down.
            int vkInt = combined & 0xFFFF;
            VirtualKey vkKey = (VirtualKey)vkInt;
            // PhysicalKeys.DisplayName is tried first. Only when it yields null does the switch
            // supply a name: codes 186–192 and 219–222 get the punctuation glyphs listed, and any
            // key not listed falls back to the enum name, e.g. VirtualKey.E gives "E".
            string mainKeyName = PhysicalKeys.DisplayName(vkInt) ?? vkKey switch
            {
                VirtualKey.Escape     => "Esc",
                VirtualKey.Space      => "Space",
                VirtualKey.Enter      => "Enter",
                VirtualKey.Tab        => "Tab",
                VirtualKey.Shift      => "Shift",
                VirtualKey.Control    => "Ctrl",
                VirtualKey.Menu       => "Alt",
                VirtualKey.PageUp     => "PgUp",
                VirtualKey.PageDown   => "PgDn",
                VirtualKey.End        => "End",
                VirtualKey.Home       => "Home",
                VirtualKey.Left       => "Left",
                VirtualKey.Up         => "Up",
                VirtualKey.Right      => "Right",
                VirtualKey.Down       => "Down",
                (VirtualKey)186       => ";",
                (VirtualKey)187       => "=",
                (VirtualKey)188       => ",",
                (VirtualKey)189       => "-",
                (VirtualKey)190       => ".",
                (VirtualKey)191       => "/",
                (VirtualKey)192       => "`",
                (VirtualKey)219       => "[",
                (VirtualKey)220       => "\\",
                (VirtualKey)221       => "]",
                (VirtualKey)222       => "'",
                VirtualKey.Number0    => "0",
                VirtualKey.Number1    => "1",
                VirtualKey.Number2    => "2",
                VirtualKey.Number3    => "3",
                VirtualKey.Number4    => "4",
                VirtualKey.Number5    => "5",
                VirtualKey.Number6    => "6",
                VirtualKey.Number7    => "7",
                VirtualKey.Number8    => "8",
                VirtualKey.Number9    => "9",
                VirtualKey.NumberPad0 => "Num+0",
                VirtualKey.NumberPad1 => "Num+1",
                VirtualKey.NumberPad2 => "Num+2",
                VirtualKey.NumberPad3 => "Num+3",
                VirtualKey.NumberPad4 => "Num+4",
                VirtualKey.NumberPad5 => "Num+5",
                VirtualKey.NumberPad6 => "Num+6",
                VirtualKey.NumberPad7 => "Num+7",
                VirtualKey.NumberPad8 => "Num+8",
                VirtualKey.NumberPad9 => "Num+9",
                VirtualKey.Insert     => "Ins",
                VirtualKey.Delete     => "Del",
                VirtualKey.Back       => "Backspace",
                _                     => vkKey.ToString()
            };

            // The prefix order is fixed as Ctrl, Alt, Shift, whatever the order the keys were
            // pressed in. For example, 0x20000 | 0x10000 | 0x45 gives "Ctrl+Shift+E" for a key
            // named E.
            string prefix = "";
            if ((combined & InputManager.CtrlFlag) != 0) prefix += "Ctrl+";
            if ((combined & InputManager.AltFlag ) != 0) prefix += "Alt+";
            if ((combined & InputManager.ShiftFlag) != 0) prefix += "Shift+";

            return prefix + mainKeyName;
        }
        
        /// <summary>
        /// Helper to check if a raw VirtualKey matches a combined binding.
        /// Ctrl and Alt must match exactly; an extra Shift is allowed and
        /// reported through needsShiftLogic.
        /// </summary>
        private static bool MatchesBinding(int combined, VirtualKey key, bool reqShift, bool reqCtrl, bool reqAlt, out bool needsShiftLogic)
        {
            // Loose match, used here only for ActionTab. The key, Ctrl and Alt must equal the
            // binding exactly, while Shift must be present only if the binding includes it.
            // needsShiftLogic ends up true only when the binding lacks Shift and Shift is held. A
            // binding of plain Tab therefore matches Tab (false) and Shift+Tab (true).
            needsShiftLogic = false;
            int bVk = (int)(combined & 0xFFFF);
            if ((int)key != bVk) return false;

            bool needS = (combined & ShiftFlag) != 0;
            bool needC = (combined & CtrlFlag) != 0;
            bool needA = (combined & AltFlag) != 0;

            // Base modifiers must match
            if (reqCtrl != needC) return false;
            if (reqAlt != needA) return false;

            if (needS)
            {
                if (!reqShift) return false; // Binding requires Shift but Shift is missing
                needsShiftLogic = false; // We match exactly
            }
            else
            {
                // Reporting the extra Shift lets the caller split one binding into two actions
                // instead of failing the match.
                needsShiftLogic = reqShift;
            }

            return true;
        }

        /// <summary>
        /// Internal helper to check if a VK matches a binding strictly.
        /// </summary>
        private static bool MatchesBinding(int combined, VirtualKey key, bool reqShift, bool reqCtrl, bool reqAlt)
        {
            int bVk = (int)(combined & 0xFFFF);
            if ((int)key != bVk) return false;
            
            bool needS = (combined & ShiftFlag) != 0;
            bool needC = (combined & CtrlFlag) != 0;
            bool needA = (combined & AltFlag) != 0;
            
            return reqShift == needS && reqCtrl == needC && reqAlt == needA;
        }

        /// <summary>
        /// External helper to check if a raw key event corresponds to a UI action.
        /// </summary>
        public static string GetUIAction(VirtualKey key, bool isShift, bool isCtrl, bool isAlt)
        {
            if (MatchesBinding(GetCombinedBinding("Cancel", (int)VirtualKey.P), key, isShift, isCtrl, isAlt)) return "Cancel";
            if (MatchesBinding(GetCombinedBinding("ActionShiftI", ShiftFlag | (int)VirtualKey.I), key, isShift, isCtrl, isAlt)) return "ActionShiftI";
            if (MatchesBinding(GetCombinedBinding("GlanceSelf", (int)VirtualKey.I), key, isShift, isCtrl, isAlt)) return "GlanceSelf";
            if (MatchesBinding(GetCombinedBinding("ActionShiftU", ShiftFlag | (int)VirtualKey.U), key, isShift, isCtrl, isAlt)) return "ActionShiftU";
            if (MatchesBinding(GetCombinedBinding("ActionU", (int)VirtualKey.U), key, isShift, isCtrl, isAlt)) return "ActionU";
            if (MatchesBinding(GetCombinedBinding("Friendlist", (int)VirtualKey.F), key, isShift, isCtrl, isAlt)) return "Friendlist";
            if (MatchesBinding(GetCombinedBinding("Rafflebox", (int)VirtualKey.G), key, isShift, isCtrl, isAlt)) return "Rafflebox";
            if (MatchesBinding(GetCombinedBinding("Map", (int)VirtualKey.M), key, isShift, isCtrl, isAlt)) return "Map";
            if (MatchesBinding(GetCombinedBinding("Mail", (int)VirtualKey.T), key, isShift, isCtrl, isAlt)) return "Mail";
            return null;
        }

        /// <summary>
        /// True for the actions that GetUIAction can return.
        /// </summary>
        public static bool IsUIAction(string action)
        {
            // Lists the same nine names that GetUIAction can return; any name added there needs a
            // matching case here.
            switch (action)
            {
                case "Cancel":
                case "ActionShiftI":
                case "GlanceSelf":
                case "ActionShiftU":
                case "ActionU":
                case "Friendlist":
                case "Rafflebox":
                case "Map":
                case "Mail":
                    return true;
                default:
                    return false;
            }
        }
        
        // Game state flags
        public static bool IsGameMode { get; set; } = false;
        public static bool IsChatVisible { get; set; } = false;

        /// <summary>
        /// Raised with a null sender and the action name as its argument. DispatchAction raises it
        /// for first presses, and CheckShiftConvertibleAction raises it for Shift+F5..F10 repeats.
        /// Handlers run synchronously on the thread that called HandleRawKey.
        /// </summary>
        public static event EventHandler<string> OnActionKeyPressed;

        /// <summary>
        /// Keys currently held, read by PlayerController.
        /// </summary>
        public static HashSet<VirtualKey> ActiveKeys { get; } = new HashSet<VirtualKey>();

        /// <summary>
        /// Wipe the held-key snapshot and modifier flags, e.g. after the window
        /// loses focus and key releases can no longer be observed.
        /// </summary>
        public static void ClearActiveKeys()
        {
            // The hold-to-quit state is reset first, so a countdown started before focus was lost
            // cannot exit later. Clearing recentlyPressed makes the next press of any key count as
            // new rather than as a repeat.
            ResetEscapeQuitAttempt();
            ActiveKeys.Clear();
            recentlyPressed.Clear();
            isShiftHeld = false;
            isCtrlHeld  = false;
            isAltHeld   = false;
            PlayerController.ResetCollisionState();
        }

        /// <summary>
        /// Left and right Windows key codes, polled with GetAsyncKeyState. While either is down,
        /// HandleRawKey returns false for every key that reaches that check.
        /// </summary>
        private const int VK_LWIN               = 0x5B;
        private const int VK_RWIN               = 0x5C;
        /// <summary>
        /// Escape must be held this many milliseconds, 3000, before the process exits. Both the
        /// delayed task and the stopwatch check in UpdateFromPhysicalEscape use this value.
        /// </summary>
        private const int VK_ESC_MODIFIER_GRACE_MS = 3000;

        /// <summary>
        /// GetAsyncKeyState reports the physical key state at the moment of the call. A negative
        /// result means the high bit is set, i.e. the key is down, which is what each "&lt; 0" test
        /// relies on.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// escModifierGrace measures how long Escape has been held, and quitAcceptanceTimeout
        /// cancels the pending delayed exit. Only UpdateFromPhysicalEscape and
        /// ResetEscapeQuitAttempt change them.
        /// </summary>
        private static readonly Stopwatch escModifierGrace = new Stopwatch();
        private static CancellationTokenSource quitAcceptanceTimeout;

        /// <summary>
        /// Track shift/ctrl/alt state, including the side-specific codes.
        /// </summary>
        public static void TrackModifier(VirtualKey key, bool isDown)
        {
            // 0xA0/0xA1, 0xA2/0xA3 and 0xA4/0xA5 are the left/right codes of Shift, Ctrl and Alt.
            // Either side or the generic code sets one shared flag, so releasing one side clears
            // the flag even if the other side is still down. Other keys leave all flags untouched.
            int vk = (int)key;
            if (vk == 0xA0 || vk == 0xA1 || key == VirtualKey.Shift) { isShiftHeld = isDown; return; }
            if (vk == 0xA2 || vk == 0xA3 || key == VirtualKey.Control) { isCtrlHeld = isDown; return; }
            if (vk == 0xA4 || vk == 0xA5 || key == VirtualKey.Menu) { isAltHeld = isDown; return; }
        }

        public static void HandleKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Only presses come through this handler, so isDown is always true here. Handled is
            // set only when HandleRawKey consumed the key; otherwise the event keeps routing.
            if (HandleRawKey(PhysicalKeys.FromEvent(e), isDown: true))
                e.Handled = true;
        }

        /// <summary>
        /// Process a key press or release. Returns true when the key was consumed.
        /// </summary>
        public static bool HandleRawKey(VirtualKey key, bool isDown)
        {
            // Modifier flags are updated before anything else, including the connection-lost
            // branch, so they stay current while other input is ignored.
            if (key == VirtualKey.Shift || (int)key == 0xA0 || (int)key == 0xA1) isShiftHeld = isDown;
            else if (key == VirtualKey.Control || (int)key == 0xA2 || (int)key == 0xA3) isCtrlHeld = isDown;
            else if (key == VirtualKey.Menu || (int)key == 0xA4 || (int)key == 0xA5) isAltHeld = isDown;

            // ==================== CONNECTION LOST ====================
            // Only Up/Down/Enter are forwarded to the UI.
            if (MainPage.ConnectionLost)
            {
                // With the connection lost, only Up, Down and Enter without Alt are taken. Only
                // their presses are forwarded, with repeat and modifier arguments all false, and
                // the call is queued to the main thread. Releases of those keys are still
                // consumed, while every other key returns false.
                if (!isAltHeld && (key == VirtualKey.Up || key == VirtualKey.Down || key == VirtualKey.Enter))
                {
                    if (isDown) MainThread.BeginInvokeOnMainThread(() => MainPage.Instance?.ProcessNonEntryKey(key, false, false, false, false));
                    return true;
                }
                return false;
            }

            // ==================== MODIFIER STATE ====================
            // Tracked flags, hardware state and the held-key snapshot combined.
            bool isShiftHardHeld = isShiftHeld || (GetAsyncKeyState(0x10) < 0) || (GetAsyncKeyState(0xA0) < 0) || (GetAsyncKeyState(0xA1) < 0) || 
                                   ActiveKeys.Contains(VirtualKey.Shift) || ActiveKeys.Contains((VirtualKey)0xA0) || ActiveKeys.Contains((VirtualKey)0xA1);
            // As with Shift above, a modifier counts as held if the tracked flag, GetAsyncKeyState
            // for the generic or either side code, or any of those codes in ActiveKeys says so.
            // Everything below uses these combined values, not the raw flags.
            bool isAltHardHeld = isAltHeld || (GetAsyncKeyState(0x12) < 0) || (GetAsyncKeyState(0xA4) < 0) || (GetAsyncKeyState(0xA5) < 0) ||
                                 ActiveKeys.Contains(VirtualKey.Menu) || ActiveKeys.Contains((VirtualKey)0xA4) || ActiveKeys.Contains((VirtualKey)0xA5);
            bool isCtrlHardHeld = isCtrlHeld || (GetAsyncKeyState(0x11) < 0) || (GetAsyncKeyState(0xA2) < 0) || (GetAsyncKeyState(0xA3) < 0) ||
                                  ActiveKeys.Contains(VirtualKey.Control) || ActiveKeys.Contains((VirtualKey)0xA2) || ActiveKeys.Contains((VirtualKey)0xA3);

            // ==================== KEY REBINDING ====================
            if (isDown && !string.IsNullOrEmpty(RecordingAction))
            {
                // While a rebind is pending, every press is swallowed here, before repeat
                // tracking. It is never added to recentlyPressed and never reaches game actions;
                // releases fall through to normal handling.
                ConfirmKeyRebind(key, isShiftHardHeld, isCtrlHardHeld, isAltHardHeld);
                return true;
            }

            bool isRepeat = false;
            if (isDown)
            {
                // HashSet.Add returns false when the key is already present, so a second down with
                // no up in between is an auto-repeat. A lost release leaves the key marked until
                // ForgetLostRelease or ClearActiveKeys removes it.
                isRepeat = !recentlyPressed.Add(key);
            }
            else
            {
                recentlyPressed.Remove(key);
            }

            // Alt itself is left to the system
            if (key == VirtualKey.Menu || (int)key == 0xA4 || (int)key == 0xA5)
            {
                // Alt releases still clear all Alt forms from ActiveKeys, because the game-mode
                // tracking below is never reached for Alt.
                if (!isDown) ReleaseActiveKey(key);
                return false;
            }

            // Pass through while a Windows key is held
            if (GetAsyncKeyState(VK_LWIN) < 0 || GetAsyncKeyState(VK_RWIN) < 0) return false;
            
            // Holding Escape quits the game; its repeats are swallowed
            if (key == VirtualKey.Escape && !isAltHardHeld && UpdateFromPhysicalEscape(isDown, isRepeat))
                return true;
            
            // Pass system combos
            if (isAltHardHeld)
            {
                // With Alt held, Tab, F4, Space and Escape go to the system. Alt+Escape has
                // already skipped the hold-to-quit check above.
                if (key == VirtualKey.Tab || key == VirtualKey.F4 || key == VirtualKey.Space || key == VirtualKey.Escape)
                    return false;
            }

            // Pass through Windows keys
            if (key == VirtualKey.LeftWindows || key == VirtualKey.RightWindows)
            {
                return false;
            }

            // ==================== UI PASSTHROUGH ====================
            var instance = MainPage.Instance;
            // A focused text field receives all remaining keys, so typed letters never become
            // actions or movement. With no MainPage.Instance, the comparison is false and handling
            // continues.
            bool isTextInputActive = instance?.IsTextInputActive() == true;
            
            if (isTextInputActive)
            {
                return false;
            }

            // Outside game mode nothing is dispatched here. Presses are queued to the page on the
            // main thread, releases only clear ActiveKeys, and the key is consumed either way.
            if (!IsGameMode)
            {
                if (isDown)
                {
                    // Copied into locals that the lambda queued below captures, so the queued call
                    // sees this event's key, repeat state and modifiers.
                    var vkSnapshot = key;
                    var repeat = isRepeat;
                    var shift = isShiftHardHeld;
                    var ctrl = isCtrlHardHeld;
                    var alt = isAltHardHeld;
                    MainThread.BeginInvokeOnMainThread(() => MainPage.Instance?.ProcessNonEntryKey(vkSnapshot, repeat, shift, ctrl, alt));
                }
                else
                {
                    ReleaseActiveKey(key);
                }
                return true;
            }

            // ==================== GAME-ONLY BEHAVIOR ====================
            // Escape opens the in-game menu.
            if (key == VirtualKey.Escape)
            {
                // Only the first press opens the menu; repeats and the release are consumed
                // without effect. UpdateFromPhysicalEscape lets only the first press of a held
                // Escape get this far. Holding Escape therefore both opens the menu and starts the
                // quit countdown.
                if (isDown && !isRepeat)
                {
                    MainThread.BeginInvokeOnMainThread(() => MainPage.Instance?.OpenEscapeMenu());
                }
                return true;
            }

            // Map custom movement bindings onto WASD
            VirtualKey mappedKey = key;
            int wKey = GetCombinedBinding("MoveUp", (int)VirtualKey.W) & 0xFFFF;
            int sKey = GetCombinedBinding("MoveDown", (int)VirtualKey.S) & 0xFFFF;
            int aKey = GetCombinedBinding("MoveLeft", (int)VirtualKey.A) & 0xFFFF;
            int dKey = GetCombinedBinding("MoveRight", (int)VirtualKey.D) & 0xFFFF;

            // The first match wins, in the order up, down, left, right. For example, with MoveUp
            // bound to the Up arrow, pressing Up becomes W. A key bound to none of the four keeps
            // its own code.
            if ((int)key == wKey) mappedKey = VirtualKey.W;
            else if ((int)key == sKey) mappedKey = VirtualKey.S;
            else if ((int)key == aKey) mappedKey = VirtualKey.A;
            else if ((int)key == dKey) mappedKey = VirtualKey.D;

            bool isMovementKey = false;
            // Arrow keys that no binding remapped still count as movement, because they are tested
            // on mappedKey alongside the WASD letters.
            if (mappedKey == VirtualKey.W || mappedKey == VirtualKey.A || 
                mappedKey == VirtualKey.S || mappedKey == VirtualKey.D ||
                mappedKey == VirtualKey.Up || mappedKey == VirtualKey.Down ||
                mappedKey == VirtualKey.Left || mappedKey == VirtualKey.Right)
            {
                isMovementKey = true;
            }

            // Record held keys for PlayerController
            if (!IsUnboundMoveLetter(key))
                UpdateKeyTracking(isDown, isShiftHardHeld, isMovementKey, mappedKey);

            // Shift plus a held F5..F10 keeps firing its action
            if (isDown && isRepeat && isShiftHardHeld && !isCtrlHardHeld && !isAltHardHeld)
            {
                // A held Shift+F5..F10 keeps raising its action on every auto-repeat. Other Shift
                // repeats fall through and, being repeats, dispatch nothing.
                if (CheckShiftConvertibleAction(key))
                {
                    return true;
                }
            }

            // Only first presses dispatch. Releases and other repeats stop here and are still
            // reported as consumed.
            if (isDown && !isRepeat)
            {
                DispatchAction(key, isShiftHardHeld, isCtrlHardHeld, isAltHardHeld);
            }

            return true;
        }

        /// <summary>
        /// Finish a pending key rebind. Bare modifiers are ignored and a plain
        /// Escape cancels the rebind.
        /// </summary>
        private static void ConfirmKeyRebind(VirtualKey key, bool isShift, bool isCtrl, bool isAlt)
        {
            // A bare Shift, Ctrl or Alt in any form returns without touching RecordingAction.
            // Recording stays pending while modifiers are pressed, until a key completes the
            // combination.
            int vk = (int)key;
            if (key == VirtualKey.Shift || key == VirtualKey.Control || key == VirtualKey.Menu || (vk >= 0xA0 && vk <= 0xA5))
                return;

            // Only a plain Escape cancels; Shift+Escape or Ctrl+Escape is recorded like any other
            // key. The cancel notice is queued to the main thread.
            if (key == VirtualKey.Escape && !isShift && !isCtrl && !isAlt)
            {
                RecordingAction = null;
                MainThread.BeginInvokeOnMainThread(() => MainPage.Instance?.CancelKeyRebind());
                return;
            }

            // RecordingAction is cleared before the result is reported, so the next press is
            // handled normally. The flags are ORed onto the raw code, e.g. Ctrl+K = 0x4B | 0x20000
            // = 0x2004B. Unlike the cancel path, the value goes to the page directly rather than
            // queued, and nothing here stores it.
            string action = RecordingAction;
            RecordingAction = null;
            int combined = vk;
            if (isShift) combined |= ShiftFlag;
            if (isCtrl) combined |= CtrlFlag;
            if (isAlt) combined |= AltFlag;
            MainPage.Instance?.ConfirmKeyRebind(action, combined);
        }

        /// <summary>
        /// Escape held for VK_ESC_MODIFIER_GRACE_MS quits the game. Returns true
        /// for auto-repeats of a held Escape.
        /// </summary>
        private static bool UpdateFromPhysicalEscape(bool isDown, bool isRepeat)
        {
            // The first press starts both the stopwatch and a 3000 ms delayed exit. Cancelling the
            // previous token first leaves at most one countdown pending.
            if (isDown)
            {
                if (!escModifierGrace.IsRunning)
                {
                    escModifierGrace.Start();
                    quitAcceptanceTimeout?.Cancel();
                    quitAcceptanceTimeout = new CancellationTokenSource();
                    var token = quitAcceptanceTimeout.Token;
                    // If the delay finishes uncancelled, the process exits with code 0, even
                    // without further Escape events. A release, ClearActiveKeys or
                    // ForgetLostRelease cancels the token, and the continuation then does nothing.
                    Task.Delay(VK_ESC_MODIFIER_GRACE_MS, token).ContinueWith(task =>
                    {
                        if (!task.IsCanceled && !token.IsCancellationRequested)
                            Environment.Exit(0);
                    });
                }

                // Repeats also compare elapsed time, a second route to the same exit once 3000 ms
                // have passed.
                if (escModifierGrace.ElapsedMilliseconds >= VK_ESC_MODIFIER_GRACE_MS)
                    Environment.Exit(0);

                // Repeats are swallowed so a held Escape doesn't keep reaching the menu. The first
                // press returns false, so HandleRawKey goes on to open the menu or pass the key to
                // the page.
                if (isRepeat)
                    return true;
            }
            else
            {
                ResetEscapeQuitAttempt();
            }
            return false;
        }

        private static void ResetEscapeQuitAttempt()
        {
            // Cancel before dropping the reference, so the pending delay sees the cancellation.
            // The stopwatch is stopped and zeroed so the next press starts a fresh 3000 ms count.
            quitAcceptanceTimeout?.Cancel();
            quitAcceptanceTimeout = null;
            escModifierGrace.Stop();
            escModifierGrace.Reset();
        }

        /// <summary>
        /// Remove a released key from ActiveKeys, together with both sides of a
        /// modifier and the movement key it is bound to.
        /// </summary>
        private static void ReleaseActiveKey(VirtualKey key)
        {
            int vk = (int)key;
            // The raw key is removed first. For any Shift, Ctrl or Alt code, all three forms of
            // that modifier are removed, so a press recorded under one form is cleared by a
            // release reported under another.
            ActiveKeys.Remove(key);
            switch (vk)
            {
                case 0x10: case 0xA0: case 0xA1:
                    ActiveKeys.Remove(VirtualKey.Shift);
                    ActiveKeys.Remove((VirtualKey)0xA0);
                    ActiveKeys.Remove((VirtualKey)0xA1);
                    break;
                case 0x11: case 0xA2: case 0xA3:
                    ActiveKeys.Remove(VirtualKey.Control);
                    ActiveKeys.Remove((VirtualKey)0xA2);
                    ActiveKeys.Remove((VirtualKey)0xA3);
                    break;
                case 0x12: case 0xA4: case 0xA5:
                    ActiveKeys.Remove(VirtualKey.Menu);
                    ActiveKeys.Remove((VirtualKey)0xA4);
                    ActiveKeys.Remove((VirtualKey)0xA5);
                    break;
            }

            // Releasing a key bound to movement also removes the WASD letter it was mapped to on
            // press. Only the first matching binding is cleared, in the same up, down, left, right
            // order HandleRawKey uses when mapping.
            if (vk == (GetCombinedBinding("MoveUp", (int)VirtualKey.W) & 0xFFFF))
            {
                ActiveKeys.Remove(VirtualKey.W);
                return;
            }
            if (vk == (GetCombinedBinding("MoveDown", (int)VirtualKey.S) & 0xFFFF))
            {
                ActiveKeys.Remove(VirtualKey.S);
                return;
            }
            if (vk == (GetCombinedBinding("MoveLeft", (int)VirtualKey.A) & 0xFFFF))
            {
                ActiveKeys.Remove(VirtualKey.A);
                return;
            }
            if (vk == (GetCombinedBinding("MoveRight", (int)VirtualKey.D) & 0xFFFF))
            {
                ActiveKeys.Remove(VirtualKey.D);
            }
        }

        // Forget a key's pressed state when its release was lost.
        public static void ForgetLostRelease(VirtualKey key)
        {
            // Without this, the next press of the key would look like an auto-repeat and dispatch
            // nothing.
            recentlyPressed.Remove(key);
            // A lost Escape release (the escape menu took the key) must still stop the hold-to-quit timer.
            if (key == VirtualKey.Escape) ResetEscapeQuitAttempt();
        }

        /// <summary>
        /// Release tracked modifiers that are no longer held.
        /// </summary>
        public static void ReleaseModifiersNotHeld(bool isShiftHeld, bool isCtrlHeld, bool isAltHeld)
        {
            // The parameters shadow the fields of the same names and carry the caller's view of
            // which modifiers are down. Each modifier reported up is cleared from its flag and
            // from ActiveKeys.
            if (!isShiftHeld) ReleaseTrackedModifier(VirtualKey.Shift);
            if (!isCtrlHeld)  ReleaseTrackedModifier(VirtualKey.Control);
            if (!isAltHeld)   ReleaseTrackedModifier(VirtualKey.Menu);
        }

        private static void ReleaseTrackedModifier(VirtualKey key)
        {
            // The generic code clears the shared flag and, through ReleaseActiveKey, the generic
            // entry and both side entries.
            TrackModifier(key, isDown: false);
            ReleaseActiveKey(key);
        }

        /// <summary>
        /// True for a W/A/S/D letter that is not bound to any movement action.
        /// </summary>
        private static bool IsUnboundMoveLetter(VirtualKey key)
        {
            // HandleRawKey skips held-key tracking for these letters. After MoveUp is rebound away
            // from W, pressing W neither moves nor enters ActiveKeys. A letter still bound to any
            // movement action returns false and is tracked under its mapped letter.
            if (key != VirtualKey.W && key != VirtualKey.A && key != VirtualKey.S && key != VirtualKey.D)
                return false;

            int vk = (int)key;
            return vk != (GetCombinedBinding("MoveUp", (int)VirtualKey.W) & 0xFFFF)
                && vk != (GetCombinedBinding("MoveDown", (int)VirtualKey.S) & 0xFFFF)
                && vk != (GetCombinedBinding("MoveLeft", (int)VirtualKey.A) & 0xFFFF)
                && vk != (GetCombinedBinding("MoveRight", (int)VirtualKey.D) & 0xFFFF);
        }

        /// <summary>
        /// Add or remove a held key. A new movement key triggers an immediate
        /// move check; Shift with a movement key is not recorded.
        /// </summary>
        private static void UpdateKeyTracking(bool isDown, bool isShiftHeld, bool isMovementKey, VirtualKey vk)
        {
            if (isDown)
            {
                // A movement key pressed while Shift is held is not added, so Shift with a
                // movement key does not start movement. Other keys, Shift included, are added. Add
                // returns false for a key already present, so auto-repeats trigger no further move
                // checks.
                if (!(isShiftHeld && isMovementKey) && ActiveKeys.Add(vk))
                {
                    if (isMovementKey)
                    {
                        PlayerController.ForceImmediateMoveCheck();
                        return;
                    }
                }
            }
            else
            {
                // A release removes the mapped key, so a rebound movement key clears the WASD
                // entry it added. When the set becomes empty, PlayerController's collision state
                // is reset.
                ActiveKeys.Remove(vk);
                if (ActiveKeys.Count == 0)
                {
                    PlayerController.ResetCollisionState();
                }
            }
        }

        /// <summary>
        /// F5..F10 actions that fire again while held with Shift.
        /// </summary>
        private static bool CheckShiftConvertibleAction(VirtualKey key)
        {
            // Only F5..F10 map to actions. Any other key yields the empty string and returns
            // false, so HandleRawKey goes on to its first-press dispatch.
            string action = key switch
            {
                VirtualKey.F5  => "ActionShiftF5",
                VirtualKey.F6  => "ActionShiftF6",
                VirtualKey.F7  => "ActionShiftF7",
                VirtualKey.F8  => "ActionShiftF8",
                VirtualKey.F9  => "ActionShiftF9",
                VirtualKey.F10 => "ActionShiftF10",
                _              => ""
            };

            if (!string.IsNullOrEmpty(action))
            {
                OnActionKeyPressed?.Invoke(null, action);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Map a newly pressed key and its modifiers to a game action and raise
        /// OnActionKeyPressed for it.
        /// </summary>
        private static void DispatchAction(VirtualKey key, bool isShiftHeld, bool isCtrlHeld, bool isAltHeld)
        {
            // An empty action means no match. plain and shiftOnly describe the modifier state for
            // the fixed combinations below, which are not read from Preferences.
            string action = "";
            bool shifted = false;
            bool plain = !isShiftHeld && !isCtrlHeld && !isAltHeld;
            bool shiftOnly = isShiftHeld && !isCtrlHeld && !isAltHeld;

            // First match wins: a binding checked earlier wins when two share a combination. Fixed
            // combos such as Shift+C come before Terrain, so a Terrain binding set to Shift+C
            // would yield ActionShiftC. ActionTab alone uses the loose overload, giving
            // ActionTabShifted for Shift plus its binding.
            if (MatchesBinding(GetCombinedBinding("GlanceOther", (int)VirtualKey.O), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "GlanceOther";
            else if (MatchesBinding(GetCombinedBinding("ActionL", (int)VirtualKey.L), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionL";
            else if (MatchesBinding(GetCombinedBinding("ActionK", (int)VirtualKey.K), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionK";
            else if (MatchesBinding(GetCombinedBinding("ActionOem1", 186), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionOem1";
            else if (MatchesBinding(GetCombinedBinding("Map", (int)VirtualKey.M), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "Map";
            else if (key == VirtualKey.C && shiftOnly)
                action = "ActionShiftC";
            else if (key == VirtualKey.X && shiftOnly)
                action = "ActionShiftX";
            else if (key == VirtualKey.Enter && plain)
                action = "Confirm";
            else if (key == VirtualKey.Space && plain)
                action = "ActionSpace";
            else if ((int)key == 220 && plain)
                action = "ActionOem5";
            else if (key == VirtualKey.Home && plain)
                action = "ActionHome";
            else if (key == VirtualKey.End && plain)
                action = "ActionEnd";
            else if (key == VirtualKey.PageUp && plain)
                action = "ActionPageUp";
            else if (key == VirtualKey.PageDown && plain)
                action = "ActionPageDown";
            else if (key == VirtualKey.F5 && shiftOnly)
                action = "ActionShiftF5";
            else if (key == VirtualKey.F6 && shiftOnly)
                action = "ActionShiftF6";
            else if (key == VirtualKey.F7 && shiftOnly)
                action = "ActionShiftF7";
            else if (key == VirtualKey.F8 && shiftOnly)
                action = "ActionShiftF8";
            else if (key == VirtualKey.F9 && shiftOnly)
                action = "ActionShiftF9";
            else if (key == VirtualKey.F10 && shiftOnly)
                action = "ActionShiftF10";
            else if (MatchesBinding(GetCombinedBinding("Terrain", (int)VirtualKey.C), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "Terrain";
            else if (MatchesBinding(GetCombinedBinding("DetailDown", (int)VirtualKey.V), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "DetailDown";
            else if (MatchesBinding(GetCombinedBinding("DetailUp", (int)VirtualKey.R), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "DetailUp";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftR", ShiftFlag | (int)VirtualKey.R), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftR";
            else if (MatchesBinding(GetCombinedBinding("ActionH", (int)VirtualKey.H), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionH";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftI", ShiftFlag | (int)VirtualKey.I), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftI";
            else if (MatchesBinding(GetCombinedBinding("GlanceSelf", (int)VirtualKey.I), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "GlanceSelf";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftU", ShiftFlag | (int)VirtualKey.U), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftU";
            else if (MatchesBinding(GetCombinedBinding("ActionU", (int)VirtualKey.U), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionU";
            else if (MatchesBinding(GetCombinedBinding("Cancel", (int)VirtualKey.P), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "Cancel";
            else if (MatchesBinding(GetCombinedBinding("ActionB", (int)VirtualKey.B), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionB";
            else if (MatchesBinding(GetCombinedBinding("Friendlist", (int)VirtualKey.F), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "Friendlist";
            else if (MatchesBinding(GetCombinedBinding("Rafflebox", (int)VirtualKey.G), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "Rafflebox";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftT", ShiftFlag | (int)VirtualKey.T), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftT";
            else if (MatchesBinding(GetCombinedBinding("Mail", (int)VirtualKey.T), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "Mail";
            else if (MatchesBinding(GetCombinedBinding("ActionTab", (int)VirtualKey.Tab), key, isShiftHeld, isCtrlHeld, isAltHeld, out shifted))
                action = shifted ? "ActionTabShifted" : "ActionTabPlain";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftA", ShiftFlag | (int)VirtualKey.A), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftA";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftD", ShiftFlag | (int)VirtualKey.D), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftD";
            else if (MatchesBinding(GetCombinedBinding("ActionShiftS", ShiftFlag | (int)VirtualKey.S), key, isShiftHeld, isCtrlHeld, isAltHeld))
                action = "ActionShiftS";

            // Unbound F1..F12 and number-row keys get numbered actions
            if (string.IsNullOrEmpty(action) && plain)
            {
                // Reached only when nothing above matched and no modifier is held. F1..F12 are
                // 112..123, so F3 = 114 gives 114 - 112 + 1 = 3, i.e. ActionF3. Number-row codes
                // 48..57 give ActionNumber1..9, with 0 (48) becoming ActionNumber10.
                int vk = (int)key;
                if (vk >= 112 && vk <= 123)
                    action = "ActionF" + (vk - 112 + 1).ToString();
                else if (vk >= 48 && vk <= 57)
                    action = "ActionNumber" + (key == VirtualKey.Number0 ? 10 : vk - 48).ToString();
            }

            // A key with no action raises nothing, though HandleRawKey still reports it as
            // consumed.
            if (!string.IsNullOrEmpty(action))
            {
                OnActionKeyPressed?.Invoke(null, action);
            }
        }
    }
}
