/*
 * Routes keyboard input for the page and handles account and chat packets. Native key events go to
 * the per-screen Handle*Key methods, which mostly mark the event handled so the focused control
 * does not also act on the key. OnKeyDown works from a key name string instead and picks one route
 * through a fixed order of screen checks. HandleAccountPacket and HandleChatPacket each return
 * true for a packet type they recognise and false otherwise, so a caller can try other handlers.
 * Account packets fill _characterEntries and switch between the login, creation, selection and
 * code panels. Chat packets append to chatMessages and, depending on the selected chat category
 * and settings, play a sound and announce the text.
 */
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using Button = Microsoft.Maui.Controls.Button;
using TextAlignment = Microsoft.Maui.TextAlignment;
using c;

namespace Client
{
    public partial class MainPage
    {
        // --- Layout Specific Event Handlers ---

        private void HandleCustomInputKey(KeyRoutedEventArgs e)
        {
            // Escape and Enter-on-the-last-control both run the same OnCustomInputCancelClicked(null, EventArgs.Empty)
            // handler, so the keyboard reaches the same path as the button. Marking the event
            // handled keeps the key from also reaching the focused control.
            if (e.Key == Windows.System.VirtualKey.Escape) { OnCustomInputCancelClicked(null, EventArgs.Empty); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // When agj(agg) is false, Enter runs the confirm handler, whichever control has
                // focus.
                if (agj(agg)) OnCustomInputCancelClicked(null, EventArgs.Empty);
                else OnCustomInputConfirmClicked(null, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Key == Windows.System.VirtualKey.Tab)
            {
                bool isShift = false;
                // GetAsyncKeyState sets the sign bit of its result while the key is held, so a
                // negative value means Shift is down at the moment of the call.
                isShift = GetAsyncKeyState(16) < 0;
                // Tab moves focus through age, agf, agg in that order and wraps; Shift+Tab goes
                // the other way. A control counts as current if agj accepts it or it is the
                // event's OriginalSource. For example, Shift+Tab from agf goes to age. If no
                // control matches, Tab goes to age and Shift+Tab to agg.
                if (agj(age) || agi(age, e.OriginalSource)) { if (!isShift) agl(agf); else agl(agg); }
                else if (agj(agf) || agi(agf, e.OriginalSource)) { if (!isShift) agl(agg); else agl(age); }
                else if (agj(agg) || agi(agg, e.OriginalSource)) { if (!isShift) agl(age); else agl(agf); }
                else { if (!isShift) agl(age); else agl(agg); }
                // Tab is marked handled in every case, so the platform's own tab navigation never
                // runs in this panel.
                e.Handled = true;
            }
        }

        private void HandleChatInputKey(KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { OnChatCancelButtonClicked(null, EventArgs.Empty); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Up || e.Key == Windows.System.VirtualKey.Down)
            {
                // Up and Down act only when afs is visible and is current, by agj or as
                // OriginalSource. Down passes 1 and Up passes -1 to RecallChatHistory; from
                // anywhere else the arrows are left unhandled.
                if (afs.IsVisible && (agj(afs) || agi(afs, e.OriginalSource)))
                {
                    RecallChatHistory(e.Key == Windows.System.VirtualKey.Down ? 1 : -1);
                    e.Handled = true;
                }
            }
            else if (e.Key == Windows.System.VirtualKey.Enter) { SubmitChatPanel(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Tab)
            {
                // Focus wraps between the first tab stop (afs when visible, else aft) and afv.
                // Only the wrap is handled; Tab between the controls in between is left to the
                // platform.
                bool isShift = GetAsyncKeyState(16) < 0;
                VisualElement firstTab = afs.IsVisible ? afs : aft;
                if (isShift) { if (firstTab.IsFocused) { afv.Focus(); e.Handled = true; } }
                else { if (afv.IsFocused) { firstTab.Focus(); e.Handled = true; } }
            }
        }

        // Strict modal requests take all keys
        private void HandleMenuKey(KeyRoutedEventArgs e)
        {
            if (vm != null && vm.IsStrictModalRequest)
            {
                // PageUp, PageDown, Home, End and key code 220 each call HandleAction with a fixed
                // fx value. Arrows, Enter and Escape go through NavigateModalByKey instead.
                if (e.Key == Windows.System.VirtualKey.PageUp) { HandleAction(null, fx.bxw()); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.PageDown) { HandleAction(null, fx.bxx()); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.Home) { HandleAction(null, fx.bxu()); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.End) { HandleAction(null, fx.bxv()); e.Handled = true; return; }
                if ((int)e.Key == 220) { HandleAction(null, fx.bxt()); e.Handled = true; return; }

                if (e.Key == Windows.System.VirtualKey.Up) { NavigateModalByKey(fx.cta()); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.Down) { NavigateModalByKey(fx.csz()); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.Enter) { NavigateModalByKey(fx.cwa()); e.Handled = true; return; }
                if (e.Key == Windows.System.VirtualKey.Escape) { NavigateModalByKey(fx.cwc()); e.Handled = true; return; }

                // Left and Right count only when vm.OnAdjust is set; otherwise they fall through
                // and are swallowed like any other key.
                if (vm.OnAdjust != null)
                {
                    if (e.Key == Windows.System.VirtualKey.Left || e.Key == Windows.System.VirtualKey.Right)
                    {
                        NavigateModalByKey(e.Key == Windows.System.VirtualKey.Left ? fx.csy() : fx.cst());
                        e.Handled = true;
                        return;
                    }
                }
                // Every other key is marked handled with no action, so nothing else receives keys
                // while a strict request is open.
                e.Handled = true;
                return;
            }

            // WasKeyDown is true on auto-repeat, so UI toggle bindings fire only on the first
            // press and not while the key is held.
            if (!e.KeyStatus.WasKeyDown)
            {
                bool shift = GetAsyncKeyState(16) < 0;
                bool ctrl = GetAsyncKeyState(17) < 0;
                bool alt = GetAsyncKeyState(18) < 0;
                // GetUIAction gets the physical key and the three modifier states; a null or empty
                // result means the key has no UI binding.
                string action = InputManager.GetUIAction(PhysicalKeys.FromEvent(e), shift, ctrl, alt);
                if (!string.IsNullOrEmpty(action))
                {
                    // If ToggleUI returns false, the key still falls through to modal navigation
                    // below.
                    if (ToggleUI(action))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }

            // Repeats and keys without a toggled action go to NavigateModalByKey under their
            // friendly name and are marked handled either way.
            NavigateModalByKey(GetFriendlyKeyName(PhysicalKeys.FromEvent(e)));
            e.Handled = true;
        }

        /// <summary>
        /// Only Escape is claimed. The false return tells the caller to route the key elsewhere.
        /// </summary>
        private bool HandleGameModeKey(KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { OpenEscapeMenu(); e.Handled = true; return true; }
            return false;
        }

        // Create Character Inputs
        private void HandleCreateCharKey(KeyRoutedEventArgs e, bool allowInput)
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { OnCancelCreateClicked(null, EventArgs.Empty); e.Handled = true; return; }
            // Tab is swallowed when the source element matches the CycleCharacterFormFocus check. That stops focus
            // from leaving the creation form at that point.
            if (e.Key == Windows.System.VirtualKey.Tab && CycleCharacterFormFocus(e.OriginalSource)) { e.Handled = true; return; }

            // Tab, Enter and Space stay unhandled so the focused control can act on them; when
            // allowInput is false every other key is swallowed.
            if (e.Key == Windows.System.VirtualKey.Tab || e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Space) return;
            if (!allowInput)
            {
                e.Handled = true;
            }
        }

        private void HandleCharacterSelectKey(KeyRoutedEventArgs e)
        {
            // Every key is marked handled here, unmapped keys too, so character selection never
            // passes a key on.
            if (e.Key == Windows.System.VirtualKey.Escape) { OnLogoutButtonClickedAction(); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Down) { MoveCharacterSelectionByKey(fx.csz()); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Up) { MoveCharacterSelectionByKey(fx.cta()); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Left) { AdjustCharacterEntryByKey(fx.csy()); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Right) { AdjustCharacterEntryByKey(fx.cst()); e.Handled = true; }
            else if (e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Space) { ActivateSelectedCharacterEntry(); e.Handled = true; }
            else { e.Handled = true; }
        }

        /// <summary>
        /// Returns whether the key belongs to chat input. Tab returns true even when no wrap
        /// happened but leaves e.Handled unset then, so the caller stops routing while the platform
        /// still moves focus.
        /// </summary>
        private bool TryHandleChatInputKey(KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Escape) { OnChatCancelButtonClicked(null, EventArgs.Empty); e.Handled = true; return true; }
            if (e.Key == Windows.System.VirtualKey.Enter) { SubmitChatPanel(); e.Handled = true; return true; }
            if (e.Key == Windows.System.VirtualKey.Tab)
            {
                bool isShift = GetAsyncKeyState(16) < 0;
                VisualElement firstTab = afs.IsVisible ? afs : aft;
                if (isShift) { if (firstTab.IsFocused) { afv.Focus(); e.Handled = true; return true; } }
                else { if (afv.IsFocused) { firstTab.Focus(); e.Handled = true; return true; } }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true and marks the event handled only for Up, Down, Enter and Space; other keys
        /// are left to the caller.
        /// </summary>
        private bool HandleMainMenuKey(KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Down) { SelectNextTitleMenuItem(); e.Handled = true; return true; }
            if (e.Key == Windows.System.VirtualKey.Up) { SelectPreviousTitleMenuItem(); e.Handled = true; return true; }
            if (e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Space) { ConfirmTitleMenuSelection(null, EventArgs.Empty); e.Handled = true; return true; }
            return false;
        }

        // --- Global Routing ---

        private void MainPage_KeyUp(object sender, KeyRoutedEventArgs e)
        {
            // The native window comes from this page's Window handler, with the application's
            // first window as a fallback.
            var nativeWindow = Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            if (nativeWindow == null)
            {
                nativeWindow = Microsoft.Maui.Controls.Application.Current?.Windows[0]?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            }
            // Without a XamlRoot no focused element is found, and isTyping then rests on
            // IsTextInputActive alone.
            var focusedElement = nativeWindow?.Content?.XamlRoot != null
                                ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(nativeWindow.Content.XamlRoot)
                                : null;
            bool isTyping = (focusedElement is Microsoft.UI.Xaml.Controls.TextBox
                            || focusedElement is Microsoft.UI.Xaml.Controls.ComboBox
                            || focusedElement is Microsoft.UI.Xaml.Controls.PasswordBox) || IsTextInputActive();

            // Key releases reach InputManager.HandleRawKey, with false as the second argument,
            // only in game mode and only when no text control has focus, so typing never triggers
            // game bindings.
            if (!isTyping && InputManager.IsGameMode)
            {
                var physicalKey = PhysicalKeys.FromEvent(e);
                if (InputManager.HandleRawKey(physicalKey, false))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match returns. A focused text field wins over
        /// the visible afw menu, the menu over game mode, and so on down to the title menu.
        /// </summary>
        public void OnKeyDown(string key, bool isShiftPressed, bool isCtrlPressed, bool isAltPressed)
        {
            // While ConnectionLost is set every key is ignored.
            if (ConnectionLost) return;

            // Keys are compared upper-cased and trimmed, so " enter " and "Enter" both become
            // "ENTER" before they are matched against the fx names.
            string normalizedKey = key.ToUpper().Trim();

            // Text input has focus
            if (aea.IsFocused || aeb.IsFocused || (aej?.IsFocused == true) || (aek?.IsFocused == true) || (ael?.IsFocused == true) ||
                                                        (aeq?.IsFocused == true) || (aev?.IsFocused == true) || (afb?.IsFocused == true) ||
                                                        (afc?.IsFocused == true) || (afh?.IsFocused == true))
            {
                // Inside text fields RouteTextEntryKey acts on Escape only; every other key stops
                // here.
                RouteTextEntryKey(normalizedKey);
                return;
            }

            if (afw.IsVisible)
            {
                RouteGameMenuKey(normalizedKey);
                return;
            }

            if (InputManager.IsGameMode)
            {
                RouteGameModeKey(normalizedKey);
                return;
            }

            if (_isCreatingCharacter)
            {
                // During character creation only fx.cwc() has an effect; all other keys are
                // dropped.
                if (normalizedKey == fx.cwc()) OnCancelCreateClicked(null, EventArgs.Empty);
                return;
            }

            if (_isCharacterSelectOpen)
            {
                RouteCharacterSelectKey(normalizedKey);
                return;
            }

            // Saved account list
            if (ady.IsVisible && !agj(aea) && !agj(aeb))
            {
                // The saved-account list reacts only while neither aea nor aeb passes agj. Two key
                // names each step forward or back through the accounts.
                if (normalizedKey == fx.cvz() || normalizedKey == fx.dpm()) { NavigateLogin(fx.csz()); return; }
                if (normalizedKey == fx.cvy() || normalizedKey == fx.dpn()) { NavigateLogin(fx.cta()); return; }
            }

            if (adq.IsVisible || subMenuActive)
            {
                // Two key names each move down, move up or confirm. Any other key, Escape without
                // subMenuActive included, does nothing.
                if (normalizedKey == fx.cvz() || normalizedKey == fx.dpm()) { SelectNextTitleMenuItem(); return; }
                if (normalizedKey == fx.cvy() || normalizedKey == fx.dpn()) { SelectPreviousTitleMenuItem(); return; }
                if (normalizedKey == fx.cwa() || normalizedKey == fx.cvv()) { ConfirmTitleMenuSelection(null, EventArgs.Empty); return; }

                // Escape on this screen acts only when subMenuActive is set.
                if (normalizedKey == fx.cwc() && subMenuActive) { OnTitleBackClicked(null, EventArgs.Empty); return; }
            }
        }

        private void RouteTextEntryKey(string key)
        {
            // Only fx.cwc() does anything. It cancels character creation when that is in progress
            // and otherwise runs OnTitleBackClicked.
            if (key == fx.cwc())
            {
                if (_isCreatingCharacter) OnCancelCreateClicked(null, EventArgs.Empty);
                else OnTitleBackClicked(null, EventArgs.Empty);
            }
        }

        private void RouteGameMenuKey(string key)
        {
            // Strict modal routing
            if (vm != null && vm.IsStrictModalRequest)
            {
                // In a strict modal request only the listed key names act; the rest are dropped.
                // The four names csy, cvw, cst and cvx count only when vm.OnAdjust is set.
                if (key == fx.dpo()) { HandleAction(null, fx.bxw()); return; }
                if (key == fx.dpp()) { HandleAction(null, fx.bxx()); return; }
                if (key == fx.dpq()) { HandleAction(null, fx.bxu()); return; }
                if (key == fx.dpr()) { HandleAction(null, fx.bxv()); return; }
                if (key == fx.bvp() || key == fx.dps()) { HandleAction(null, fx.bxt()); return; }

                if (key == fx.cta() || key == fx.cvy() || key == fx.csz() || key == fx.cvz() || key == fx.cwa() || key == fx.cwc() ||
                    (vm.OnAdjust != null && (key == fx.csy() || key == fx.cvw() || key == fx.cst() || key == fx.cvx())))
                {
                    NavigateModalByKey(key);
                }
            }
            else
            {
                // Outside a strict request every key name goes to NavigateModalByKey unfiltered.
                NavigateModalByKey(key);
            }
        }

        private void RouteGameModeKey(string key)
        {
            // Two key names map to each of four moves, passed to
            // PlayerController.HandleMoveCommand as the same fx direction values used for modal
            // navigation.
            if (key == fx.cwc())
            {
                OpenEscapeMenu();
            }
            else if (key == fx.cvy() || key == fx.dpn()) PlayerController.HandleMoveCommand(null, fx.cta());
            else if (key == fx.cvz() || key == fx.dpm()) PlayerController.HandleMoveCommand(null, fx.csz());
            else if (key == fx.cvw() || key == fx.dpt()) PlayerController.HandleMoveCommand(null, fx.csy());
            else if (key == fx.cvx() || key == fx.dpu()) PlayerController.HandleMoveCommand(null, fx.cst());
        }

        private void RouteCharacterSelectKey(string key)
        {
            // The string form of HandleCharacterSelectKey. It adds a pair of names that runs
            // ConfirmDeleteSelectedCharacter; unmapped names do nothing.
            if (key == fx.cwc()) OnLogoutButtonClickedAction();
            else if (key == fx.cvz() || key == fx.dpm()) MoveCharacterSelectionByKey(fx.csz());
            else if (key == fx.cvy() || key == fx.dpn()) MoveCharacterSelectionByKey(fx.cta());
            else if (key == fx.cvw() || key == fx.dpt()) AdjustCharacterEntryByKey(fx.csy());
            else if (key == fx.cvx() || key == fx.dpu()) AdjustCharacterEntryByKey(fx.cst());
            else if (key == fx.cwa() || key == fx.cvv()) ActivateSelectedCharacterEntry();
            else if (key == fx.cql() || key == fx.dpv()) ConfirmDeleteSelectedCharacter();
        }

        private void NavigateLogin(string direction)
        {
            var emails = AccountStorageManager.EmailList;
            // With zero or one saved email there is nothing to cycle, so the fields stay as they
            // are.
            if (emails.Count <= 1) return;

            // -1 means no position yet. The index starts at LastUsedEmail's position, or at 0 when
            // that email is not in the list.
            if (_savedEmailIndex == -1)
            {
                _savedEmailIndex = emails.IndexOf(AccountStorageManager.LastUsedEmail);
                if (_savedEmailIndex == -1) _savedEmailIndex = 0;
            }

            // Both directions wrap. With 3 emails, fx.csz() from index 2 gives 0 and fx.cta() from
            // index 0 gives 2. Any other direction keeps the index and reloads the same entry.
            if (direction == fx.csz())
            {
                _savedEmailIndex++;
                if (_savedEmailIndex >= emails.Count) _savedEmailIndex = 0;
            }
            else if (direction == fx.cta())
            {
                _savedEmailIndex--;
                if (_savedEmailIndex < 0) _savedEmailIndex = emails.Count - 1;
            }

            _recentClientRequests.Clear();
            string email = emails[_savedEmailIndex];
            aea.Text = email;
            string password = AccountStorageManager.LoadPasswordLocally(email);
            aeb.Text = password;
            // The save box is checked exactly when a locally stored password was found for this
            // email.
            aed.IsChecked = !string.IsNullOrEmpty(password);
            ScreenReader.Announce(LangManager.Get(fx.dpw()) + fx.bqo() + aea.Text);
        }

        /// <summary>
        /// Unknown types return false so the caller can pass the packet on; every matched branch
        /// returns true.
        /// </summary>
        private bool HandleAccountPacket(string type, string[] args, string raw)
        {
            if (type == fx.dpx())
            {
                ScreenReader.Announce(LangManager.Get(fx.dpy()));
                // With aed checked the typed email and password are saved; otherwise any locally
                // stored password for that email is cleared.
                if (aed.IsChecked)
                {
                    AccountStorageManager.SaveAccount(aea.Text, aeb.Text, false);
                    AccountStorageManager.SavePasswordLocally(aea.Text, aeb.Text);
                }
                else AccountStorageManager.ClearPasswordLocally(aea.Text);

                _characterEntries.Clear();
                // args[1] holds a comma-separated list, so "A,B" gives two entries. A missing,
                // empty or whitespace value leaves the list empty, which leads to character
                // creation instead of selection.
                if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])) _characterEntries.AddRange(args[1].Split(','));

                if (_characterEntries.Count == 0) { ady.IsVisible = false; StartCharacterCreationProcess(); }
                else StartCharacterSelection(null);
            }
            else if (type == fx.dpz())
            {
                AudioManager.Play2D(fx.cdk(), 1.0f);
                _characterEntries.Clear();
                if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])) _characterEntries.AddRange(args[1].Split(','));
                // This branch also hides aff and clears _isCreatingCharacter before selection
                // opens with a message.
                aff.IsVisible = false;
                _isCreatingCharacter = false;
                StartCharacterSelection(LangManager.Get(fx.dqa()));
            }
            else if (type == fx.dqb())
            {
                // Both flow fields are reset to fx.bpn() before the refreshed list is shown.
                _otpFlowAction = fx.bpn();
                _deletingCharacterName = fx.bpn();
                AudioManager.Play2D(fx.cdk(), 1.0f);
                _characterEntries.Clear();
                if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1])) _characterEntries.AddRange(args[1].Split(','));
                StartCharacterSelection(LangManager.Get(fx.dqc()));
            }
            else if (type == fx.dqd() || type == fx.dqe())
            {
                bool isOk = (type == fx.dqe());
                // isUpdateActive is read before the panel is made visible below, so it says
                // whether the panel was already open.
                bool isUpdateActive = (this.FindByName<StackLayout>(fx.dba())?.IsVisible == true);

                // When the flow was started with fx.cql(), character selection is closed before
                // the code panel appears.
                if (_otpFlowAction == fx.cql())
                {
                    _isCharacterSelectOpen = false;
                    if (adt != null) adt.IsVisible = false;
                }

                int mins;
                // mins falls back to 5 on failure, on a missing arg or on a non-number: "abc"
                // gives 5.
                if (!isOk || args.Length <= 1 || !int.TryParse(args[1], out mins)) mins = 5;

                // Success waits Math.Max(1, mins) minutes, so "0" or "-3" still gives 1. Failure
                // ignores mins and uses _failedRequestCooldown.
                StartResendCooldown(isOk ? TimeSpan.FromMinutes(Math.Max(1, mins)) : _failedRequestCooldown);

                AudioManager.Play2D((isOk && isUpdateActive) ? fx.caa() : fx.cdk(), 1.0f);
                // On failure, args[1] equal to fx.chm() picks a different message key. The success
                // text formats args[1], or fx.bvx() when it is absent.
                string msgKey = (!isOk && args.Length > 1 && args[1] == fx.chm()) ? fx.dqg() : fx.dqf();
                ScreenReader.Announce(isOk ? string.Format(LangManager.Get(fx.dqh()), (object)(args.Length > 1 ? args[1] : fx.bvx())) : LangManager.Get(msgKey));

                Entry firstEntry = this.FindByName<Entry>(fx.bzn());
                // The typed code is kept only when the request succeeded and the panel was already
                // open; in every other case it is cleared.
                if (!(isOk && isUpdateActive))
                {
                    _typedOtpCode = fx.bpn();
                    if (firstEntry != null) firstEntry.Text = fx.bpn();
                }

                if (ady != null) ady.IsVisible = false;
                if (aeh != null) aeh.IsVisible = false;
                if (aeo != null) aeo.IsVisible = false;

                var pv = this.FindByName<StackLayout>(fx.dba());
                if (pv != null) pv.IsVisible = true;
                // Tab stops are refreshed after the visibility changes and before focus is forced,
                // so focus lands in the new layout.
                UpdateUIFocusTabStops();
                ForceFocus(firstEntry, 25, 30, true);
            }
            else if (type == fx.dqi())
            {
                AudioManager.Play2D(fx.cdk(), 1.0f);
                ScreenReader.Announce(LangManager.Get(fx.dqj()));
                // Only when _otpFlowAction is fx.cqf() are the new-password fields cleared and
                // their panel shown; otherwise only the sound and announcement happen.
                if (_otpFlowAction == fx.cqf())
                {
                    _newPassword = fx.bpn();
                    _newPasswordRepeat = fx.bpn();
                    var e1 = this.FindByName<Entry>(fx.bzo());
                    var e2 = this.FindByName<Entry>(fx.bzp());
                    if (e1 != null) e1.Text = fx.bpn();
                    if (e2 != null) e2.Text = fx.bpn();

                    if (ady != null) ady.IsVisible = false;
                    if (aeh != null) aeh.IsVisible = false;
                    if (aet != null) aet.IsVisible = false;

                    var pv = this.FindByName<StackLayout>(fx.dbe());
                    if (pv != null) pv.IsVisible = true;
                    UpdateUIFocusTabStops();
                    ForceFocus(e1, 25, 30, true);
                }
            }
            else if (type == fx.dqk())
            {
                AudioManager.Play2D(fx.cdk(), 1.0f);
                // These two types are spoken through SpeakText rather than ScreenReader.Announce.
                SpeakText(LangManager.Get(fx.dql()));
            }
            else if (type == fx.dqm())
            {
                AudioManager.Play2D(fx.cdk(), 1.0f);
                SpeakText(LangManager.Get(fx.dqn()));
            }
            else return false;
            return true;
        }

        // --- Chat Messaging Handler Delegate ---

        private bool HandleChatPacket(string type, string[] args, string raw)
        {
            // Each type checks its own minimum argument count before the handler indexes into
            // args. The type handled by ReceiveGlobalChat needs 4 because its sender sits at args[2] and its
            // text starts at args[3].
            if (type == fx.dqo() && args.Length >= 3) ReceiveNormalChat(args);
            else if (type == fx.dqp() && args.Length >= 3) ReceivePartyChat(args);
            else if (type == fx.dqq() && args.Length >= 3) ReceiveAreaChat(args);
            else if (type == fx.dqr() && args.Length >= 4) ReceiveGlobalChat(args);
            else if (type == fx.dqs() && args.Length >= 3) ReceiveLabeledChat(args);
            else if (type == fx.dqt() && args.Length >= 3) ReceivePvpChat(args);
            else if (type == fx.dqu() && args.Length >= 3) ReceiveGroupChat(args);
            else return false;
            // Reached only when a type matched and had enough args; a known type with too few args
            // returns false.
            return true;
        }

        private void ReceiveNormalChat(string[] args)
        {
            string targetName = args[1];
            // Messages from names in _blockedNames are dropped before they are stored, played or announced.
            if (_blockedNames.Contains(targetName)) return;
            // args[1] is the sender, and every arg from index 2 on is joined with fx.bqn(). So
            // ["x","Ann","hi","there"] gives hi and there joined by that separator.
            string message = string.Join(fx.bqn(), args.Skip(2));
            string now = DateTime.Now.ToString(fx.cbg());

            // The message is stored and OnChatMessageAdded runs whatever category is selected;
            // only the sound and the announcement depend on it.
            chatMessages.Add(new ChatMessage { Channel = fx.cil(), Sender = targetName, RealSender = targetName, Text = message, Timestamp = now });
            OnChatMessageAdded();

            // Normal chat plays and announces only when category index 0 is selected.
            if (_chatCatIndex == 0)
            {
                if (ws) AudioManager.Play2D(fx.dqv(), 0.6f);
                if (wy)
                {
                    // With wr set, the time is wrapped in fx.cis() and fx.bvq() and appended;
                    // otherwise fx.bpn() is appended.
                    string ts = wr ? fx.cis() + now + fx.bvq() : fx.bpn();
                    ScreenReader.AnnounceChat(targetName + fx.boa() + message + ts);
                }
            }
        }

        private void ReceivePartyChat(string[] args)
        {
            string targetName = args[1];
            if (_blockedNames.Contains(targetName)) return;
            string message = string.Join(fx.bqn(), args.Skip(2));
            string now = DateTime.Now.ToString(fx.cbg());
            // The displayed sender is a localised label plus the name, while RealSender keeps the
            // bare name.
            string st = fx.bvo() + LangManager.Get(fx.dfg()) + fx.dqw() + targetName;
            chatMessages.Add(new ChatMessage { Channel = fx.cay(), Sender = st, RealSender = targetName, Text = message, Timestamp = now });
            OnChatMessageAdded();

            // The sound and announcement happen when category index 0 is selected or when the
            // selected category equals this message's channel.
            if (_chatCatIndex == 0 || _chatCats[_chatCatIndex] == fx.cay())
            {
                if (wu) AudioManager.Play2D(fx.dqx(), 0.6f);
                if (xa)
                {
                    string ts = wr ? fx.cis() + now + fx.bvq() : fx.bpn();
                    ScreenReader.AnnounceChat(st + fx.boa() + message + ts);
                }
            }
        }

        private void ReceiveAreaChat(string[] args)
        {
            string targetName = args[1];
            if (_blockedNames.Contains(targetName)) return;
            string message = string.Join(fx.bqn(), args.Skip(2));
            string now = DateTime.Now.ToString(fx.cbg());
            string st = fx.bvo() + LangManager.Get(fx.dfi()) + fx.dqw() + targetName;

            chatMessages.Add(new ChatMessage { Channel = fx.cba(), Sender = st, RealSender = targetName, Text = message, Timestamp = now });
            OnChatMessageAdded();

            // Same gate as party chat, matched against this channel's fx.cba() value.
            if (_chatCatIndex == 0 || _chatCats[_chatCatIndex] == fx.cba())
            {
                if (wv) AudioManager.Play2D(fx.cok(), 0.6f);
                if (xb)
                {
                    string ts = wr ? fx.cis() + now + fx.bvq() : fx.bpn();
                    ScreenReader.AnnounceChat(st + fx.boa() + message + ts);
                }
            }
        }

        private void ReceiveGlobalChat(string[] args)
        {
            // Here the sender is args[2] and the text starts at args[3]; args[1] appears only
            // inside the displayed sender.
            string targetName = args[2];
            if (_blockedNames.Contains(targetName)) return;
            string message = string.Join(fx.bqn(), args.Skip(3));
            string now = DateTime.Now.ToString(fx.cbg());
            string fullSender = fx.bvo() + LangManager.Get(fx.dfk()) + fx.bqo() + args[1] + fx.dqw() + targetName;

            chatMessages.Add(new ChatMessage { Channel = fx.cbc(), Sender = fullSender, RealSender = targetName, Text = message, Timestamp = now });
            OnChatMessageAdded();

            if (_chatCatIndex == 0 || _chatCats[_chatCatIndex] == fx.cbc())
            {
                if (ww) AudioManager.Play2D(fx.dqy(), 0.6f);
                // The timestamp string is built even when xc leaves the message unannounced.
                string ts = wr ? fx.cis() + now + fx.bvq() : fx.bpn();
                if (xc) ScreenReader.AnnounceChat(fullSender + fx.boa() + message + ts);
            }
        }

        private void ReceiveLabeledChat(string[] args)
        {
            string targetName = args[1];
            if (_blockedNames.Contains(targetName)) return;
            string message = string.Join(fx.bqn(), args.Skip(2));
            string now = DateTime.Now.ToString(fx.cbg());
            string st = fx.bvo() + LangManager.Get(fx.dqz()) + fx.dqw() + targetName;

            // Stored under the same channel as normal chat and gated the same way, but shown with
            // a localised label before the name.
            chatMessages.Add(new ChatMessage { Channel = fx.cil(), Sender = st, RealSender = targetName, Text = message, Timestamp = now });
            OnChatMessageAdded();

            if (_chatCatIndex == 0)
            {
                if (ws) AudioManager.Play2D(fx.dqv(), 0.6f);
                if (wy)
                {
                    string ts = wr ? fx.cis() + now + fx.bvq() : fx.bpn();
                    ScreenReader.AnnounceChat(st + fx.boa() + message + ts);
                }
            }
        }
    }
}
