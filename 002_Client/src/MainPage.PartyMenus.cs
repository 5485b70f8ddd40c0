/*
 * Builds the party, party-settings, confirmation and options menus, resets the login text-entry
 * form, and routes party menu actions. Each builder fills a GameMenu with items whose action id
 * strings come back later through HandlePartyAction, which sends packets through NetworkManager
 * and then reopens the party menu or closes the menu. Rebuilt menus keep their cursor by reading
 * vm.CurrentIndex before OpenGameMenu and clamping it afterwards. _newPartySetting1,
 * _newPartySetting2 and _newPartyInvitee carry pending settings from ShowPartySettingsMenu through
 * AdjustPartySetting to the dcm submit. ReadItemPart and ResetItemPartCursor share the static
 * _itemPartKey and _itemPartIndex to step through the parts of one item's name.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Resets the text-input form and then, after 100 ms, opens a single entry labelled with the
    /// cql translation. An empty a plays the clc sound first. When _otpFlowAction already equals
    /// the cql key, the method hands a to StartCharacterSelection and opens no new prompt.
    /// </summary>
    private void BeginTextInput(string a)
    {
        _lastFocusedEntry = null;
        if (string.IsNullOrEmpty(a))
        {
            AudioManager.Play2D(c.fx.clc(), 1f, false, SoundGroup.Sfx);
        }
        // Both lookups come before the branch because the early-return path also uses them.
        StackLayout stackLayout = this.FindByName<StackLayout>(c.fx.dba());
        Entry entry = this.FindByName<Entry>(c.fx.bzn());
        // When _otpFlowAction already holds this key, only the one panel is hidden and its entry cleared, and
        // the method returns early. The other panels, entries and fields are left as they are.
        if (_otpFlowAction == c.fx.cql())
        {
            if (stackLayout != null)
            {
                stackLayout.IsVisible = false;
            }
            ClearEntrySilently(entry);
            // The flow key is reset before StartCharacterSelection runs, so a second call lands in
            // the full reset path rather than here.
            _otpFlowAction = c.fx.bpn();
            _recentClientRequests.Clear();
            StartCharacterSelection(a);
            return;
        }
        // FindByName returns null for a name missing from the page, and each null panel is skipped
        // by the checks below.
        StackLayout stackLayout2 = this.FindByName<StackLayout>(c.fx.dbb());
        StackLayout stackLayout3 = this.FindByName<StackLayout>(c.fx.dbc());
        StackLayout stackLayout4 = this.FindByName<StackLayout>(c.fx.dbd());
        StackLayout stackLayout5 = this.FindByName<StackLayout>(c.fx.dbe());
        if (stackLayout2 != null)
        {
            stackLayout2.IsVisible = false;
        }
        if (stackLayout3 != null)
        {
            stackLayout3.IsVisible = false;
        }
        if (stackLayout4 != null)
        {
            stackLayout4.IsVisible = false;
        }
        if (stackLayout != null)
        {
            stackLayout.IsVisible = false;
        }
        if (stackLayout5 != null)
        {
            stackLayout5.IsVisible = false;
        }
        Entry entry2 = this.FindByName<Entry>(c.fx.bzk());
        Entry entry3 = this.FindByName<Entry>(c.fx.bzl());
        Entry entry4 = this.FindByName<Entry>(c.fx.bzm());
        Entry entry5 = this.FindByName<Entry>(c.fx.cqe());
        Entry entry6 = this.FindByName<Entry>(c.fx.bzo());
        Entry entry7 = this.FindByName<Entry>(c.fx.bzp());
        // aea and aeb are passed together with the seven looked-up entries, any of which may be
        // null if its name was not found.
        ClearEntriesSilently(new Entry[] { aea, aeb, entry2, entry3, entry4, entry5, entry, entry6, entry7 });
        // The login fields and the flow key all get the same c.fx.bpn() value that the menus below
        // pass as an item description.
        _loginEmail = c.fx.bpn();
        _unusedLoginField = c.fx.bpn();
        _loginExtraField = c.fx.bpn();
        _otpFlowAction = c.fx.bpn();
        _recentClientRequests.Clear();
        // -1 means no selection, so anything that indexes with _savedEmailIndex must check for it first.
        _savedEmailIndex = -1;
        // ContinueWith runs on a thread-pool thread, so the UI work is dispatched. The current
        // thread's dispatcher is tried first and Application.Current's is the fallback. If neither
        // exists, the prompt is never shown.
        Task.Delay(100).ContinueWith(delegate(Task task)
        {
            task.Dispose();
            IDispatcher dispatcher = Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread() ?? Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                dispatcher.Dispatch(delegate
                {
                    // The callback receives the created Entry, sets its accessible name and hint,
                    // announces the label joined to the cgs hint with the cxw separator, and then
                    // reveals its enclosing container.
                    MainPage.ShowTextInputWithEntry(this, LangManager.Get(c.fx.cql()), false, delegate(Entry entry8)
                    {
                        // Stored only inside the callback, so _lastFocusedEntry stays null until the entry
                        // actually exists.
                        _lastFocusedEntry = entry8;
                        AccessibilityHelper.SetAccessibleText(_lastFocusedEntry, LangManager.Get(c.fx.cql()), LangManager.Get(c.fx.cgs()));
                        ScreenReader.Announce(LangManager.Get(c.fx.cql()) + c.fx.cxw() + LangManager.Get(c.fx.cgs()));
                        // If the entry's parent is not a Layout, no container is revealed.
                        Layout parent = _lastFocusedEntry.Parent as Layout;
                        if (parent == null)
                        {
                            return;
                        }
                        // The walk starts at the grandparent, so a matching container that is the
                        // entry's direct parent is never revealed. It climbs until the first
                        // StackLayout or ContentView whose StyleId starts with the bzv prefix. For
                        // example, with Entry → Grid → StackLayout(prefixed), the StackLayout is
                        // shown and the loop stops there.
                        object obj = parent.Parent;
                        while (obj != null)
                        {
                            StackLayout stackLayout7 = obj as StackLayout;
                            if (stackLayout7 != null && !string.IsNullOrEmpty(stackLayout7.StyleId) && stackLayout7.StyleId.StartsWith(c.fx.bzv()))
                            {
                                stackLayout7.IsVisible = true;
                                break;
                            }
                            ContentView contentView = obj as ContentView;
                            if (contentView != null && !string.IsNullOrEmpty(contentView.StyleId) && contentView.StyleId.StartsWith(c.fx.bzv()))
                            {
                                contentView.IsVisible = true;
                                break;
                            }
                            NavigableElement navigableElement = obj as NavigableElement;
                            if (navigableElement != null)
                            {
                                obj = navigableElement.Parent;
                            }
                            else
                            {
                                // An ancestor that is not a NavigableElement ends the walk without
                                // showing anything.
                                obj = null;
                            }
                        }
                    }, false);
                });
            }
        });
    }

    /// <summary>
    /// a true redraws the menu in place, with no packet and the cursor kept. a false opens it fresh
    /// at index 0 after sending the dbf packet. HandlePartyAction calls it with false only for the
    /// dcu action and with true after every confirmation, kick or cancel.
    /// </summary>
    private void ShowPartyMenu(bool a)
    {
        // The index is read before OpenGameMenu replaces vm, otherwise it would be lost.
        int currentIndex = ((a && vm != null) ? vm.CurrentIndex : 0);
        if (!a)
        {
            NetworkManager.SendPacket(c.fx.dbf(), 0, true);
        }
        // The title and ToggleAction are the same in every layout, and only the items differ.
        GameMenu gameMenu = new GameMenu(LangManager.Get(c.fx.cwe()))
        {
            ToggleAction = c.fx.bws()
        };
        // _isInParty picks between two layouts: the short two-item one, or the full member listing.
        if (!_isInParty)
        {
            gameMenu.AddItem(LangManager.Get(c.fx.dbg()), c.fx.bpn(), c.fx.btx(), false);
            gameMenu.AddItem(LangManager.Get(c.fx.dbh()), LangManager.Get(c.fx.dbi()), c.fx.dbj(), false);
        }
        else
        {
            // A name starting with the c.fx.cjc() prefix, ignoring case, loses its first three
            // characters. name and name2 let the loops below skip a member whose list entry
            // carries the name with or without that prefix: with a three-character prefix P, a
            // leader P+Bob gives name2 Bob, so entries P+Bob and Bob are both skipped.
            string name = ((PlayerController.CharName.StartsWith(c.fx.cjc(), StringComparison.OrdinalIgnoreCase) ? PlayerController.CharName.Substring(3) : PlayerController.CharName));
            string name2 = ((_partyLeaderName.StartsWith(c.fx.cjc(), StringComparison.OrdinalIgnoreCase) ? _partyLeaderName.Substring(3) : _partyLeaderName));
            GameMenu gameMenu2 = gameMenu;
            // The constructor arguments only size the buffer. The header reads label, cxw, label,
            // bqo, member count, dbm.
            DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(6, 3);
            handler.AppendFormatted(LangManager.Get(c.fx.dbk()));
            handler.AppendLiteral(c.fx.cxw());
            handler.AppendFormatted(LangManager.Get(c.fx.dbl()));
            handler.AppendLiteral(c.fx.bqo());
            // _partyMembers.Count counts every member in the list, including the leader and the local player.
            handler.AppendFormatted(_partyMembers.Count);
            handler.AppendLiteral(c.fx.dbm());
            gameMenu2.AddItem(handler.ToStringAndClear(), c.fx.bpn(), c.fx.btx(), false);
            // The translation key is the dbo prefix plus the setting's number, so each value needs
            // its own key. For example, _partySetting1 = 2 looks up dbo()+"2".
            gameMenu.AddItem(LangManager.Get(c.fx.dbn()) + c.fx.bqo() + LangManager.Get(c.fx.dbo() + _partySetting1), c.fx.bpn(), c.fx.btx(), false);
            gameMenu.AddItem(LangManager.Get(c.fx.dbp()) + c.fx.bqo() + LangManager.Get(c.fx.dbq() + _partySetting2), c.fx.bpn(), c.fx.btx(), false);
            // _isPartyLeader picks which layout is built. One lists every other member with two per-member
            // actions. The other lists the leader and the local player first, then the rest with a
            // single action each.
            if (_isPartyLeader)
            {
                // Names match case-insensitively. A leader missing from _partyMembers falls back to the local
                // player's own health values.
                PartyMember partyMember = _partyMembers.FirstOrDefault((PartyMember m) => m.Name.Equals(_partyLeaderName, StringComparison.OrdinalIgnoreCase));
                string value;
                if (partyMember != null)
                {
                    if (partyMember.IsOnline)
                    {
                        // Health is shown only for an online member whose trimmed Map equals the
                        // current map, ignoring case. string.Equals treats two nulls as equal, so
                        // a member with no map while the current map is also null still shows
                        // health. Otherwise the text is dbs for another map or cnf for offline.
                        if (string.Equals(partyMember.Map?.Trim(), MapManager.CurrentMapName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            // The status reads dbr, Hp, brk, MaxHp. For example, Hp 40 and MaxHp
                            // 100 give dbr+"40"+brk+"100".
                            DefaultInterpolatedStringHandler handler2 = new DefaultInterpolatedStringHandler(4, 2);
                            handler2.AppendLiteral(c.fx.dbr());
                            handler2.AppendFormatted(partyMember.Hp);
                            handler2.AppendLiteral(c.fx.brk());
                            handler2.AppendFormatted(partyMember.MaxHp);
                            value = handler2.ToStringAndClear();
                        }
                        else
                        {
                            value = LangManager.Get(c.fx.dbs());
                        }
                    }
                    else
                    {
                        value = LangManager.Get(c.fx.cnf());
                    }
                }
                else
                {
                    DefaultInterpolatedStringHandler handler3 = new DefaultInterpolatedStringHandler(4, 2);
                    handler3.AppendLiteral(c.fx.dbr());
                    handler3.AppendFormatted(PlayerController.Hp);
                    handler3.AppendLiteral(c.fx.brk());
                    handler3.AppendFormatted(PlayerController.MaxHp);
                    value = handler3.ToStringAndClear();
                }
                string text = value;
                // Status rows use the btx action, which HandlePartyAction does not match, so
                // choosing one returns false there.
                gameMenu.AddItem(c.fx.dbt() + _partyLeaderName + c.fx.cxw() + text, c.fx.bpn(), c.fx.btx(), false);
                // HandlePartyAction routes dbw to ConfirmLeaveParty.
                gameMenu.AddItem(LangManager.Get(c.fx.dbu()), LangManager.Get(c.fx.dbv()), c.fx.dbw(), false);
                // Each other member adds three items: status, dbz and dcc. With the leader plus
                // two others, the menu holds 3 header and setting items, the leader row, the dbu
                // item, 6 member items and the closing item, 12 in all.
                foreach (PartyMember member in _partyMembers)
                {
                    if (member.Name.Equals(_partyLeaderName, StringComparison.OrdinalIgnoreCase) || member.Name.Equals(name2, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string value2;
                    if (member.IsOnline)
                    {
                        if (string.Equals(member.Map?.Trim(), MapManager.CurrentMapName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            DefaultInterpolatedStringHandler handler4 = new DefaultInterpolatedStringHandler(4, 2);
                            handler4.AppendLiteral(c.fx.dbr());
                            handler4.AppendFormatted(member.Hp);
                            handler4.AppendLiteral(c.fx.brk());
                            handler4.AppendFormatted(member.MaxHp);
                            value2 = handler4.ToStringAndClear();
                        }
                        else
                        {
                            value2 = LangManager.Get(c.fx.dbs());
                        }
                    }
                    else
                    {
                        value2 = LangManager.Get(c.fx.cnf());
                    }
                    string text2 = value2;
                    gameMenu.AddItem(c.fx.dbx() + member.Name + c.fx.cxw() + text2, c.fx.bpn(), c.fx.btx(), false);
                    // The action id is the prefix plus the exact list name. HandlePartyAction
                    // recovers the name by cutting off the prefix's length.
                    gameMenu.AddItem(LangManager.Get(c.fx.dby()) + c.fx.bqo() + member.Name, c.fx.bpn(), c.fx.dbz() + member.Name, false);
                    // dcc does not kick at once. HandlePartyAction opens ConfirmKickMember first.
                    gameMenu.AddItem(LangManager.Get(c.fx.dca()) + c.fx.bqo() + member.Name, LangManager.Get(c.fx.dcb()), c.fx.dcc() + member.Name, false);
                }
            }
            else
            {
                PartyMember partyMember2 = _partyMembers.FirstOrDefault((PartyMember m) => m.Name.Equals(_partyLeaderName, StringComparison.OrdinalIgnoreCase));
                string value3;
                if (partyMember2 != null)
                {
                    if (partyMember2.IsOnline)
                    {
                        if (string.Equals(partyMember2.Map?.Trim(), MapManager.CurrentMapName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            DefaultInterpolatedStringHandler handler5 = new DefaultInterpolatedStringHandler(4, 2);
                            handler5.AppendLiteral(c.fx.dbr());
                            handler5.AppendFormatted(partyMember2.Hp);
                            handler5.AppendLiteral(c.fx.brk());
                            handler5.AppendFormatted(partyMember2.MaxHp);
                            value3 = handler5.ToStringAndClear();
                        }
                        else
                        {
                            value3 = LangManager.Get(c.fx.dbs());
                        }
                    }
                    else
                    {
                        value3 = LangManager.Get(c.fx.cnf());
                    }
                }
                else
                {
                    // Unlike the other lookups, a leader missing from _partyMembers gets a fixed string here
                    // rather than the local player's health.
                    value3 = c.fx.dcd();
                }
                string text3 = value3;
                gameMenu.AddItem(c.fx.dbt() + _partyLeaderName + c.fx.cxw() + text3, c.fx.bpn(), c.fx.btx(), false);
                // The leader row always gets a dbz item, using _partyLeaderName as stored.
                gameMenu.AddItem(LangManager.Get(c.fx.dby()) + c.fx.bqo() + _partyLeaderName, c.fx.bpn(), c.fx.dbz() + _partyLeaderName, false);
                // The local player is matched by the prefix-stripped name. If no entry is found,
                // PlayerController's own health fills the row.
                PartyMember partyMember3 = _partyMembers.FirstOrDefault((PartyMember m) => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                string value4;
                if (partyMember3 != null)
                {
                    if (partyMember3.IsOnline)
                    {
                        if (string.Equals(partyMember3.Map?.Trim(), MapManager.CurrentMapName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            DefaultInterpolatedStringHandler handler6 = new DefaultInterpolatedStringHandler(4, 2);
                            handler6.AppendLiteral(c.fx.dbr());
                            handler6.AppendFormatted(partyMember3.Hp);
                            handler6.AppendLiteral(c.fx.brk());
                            handler6.AppendFormatted(partyMember3.MaxHp);
                            value4 = handler6.ToStringAndClear();
                        }
                        else
                        {
                            value4 = LangManager.Get(c.fx.dbs());
                        }
                    }
                    else
                    {
                        value4 = LangManager.Get(c.fx.cnf());
                    }
                }
                else
                {
                    DefaultInterpolatedStringHandler handler7 = new DefaultInterpolatedStringHandler(4, 2);
                    handler7.AppendLiteral(c.fx.dbr());
                    handler7.AppendFormatted(PlayerController.Hp);
                    handler7.AppendLiteral(c.fx.brk());
                    handler7.AppendFormatted(PlayerController.MaxHp);
                    value4 = handler7.ToStringAndClear();
                }
                string text4 = value4;
                // The row shows PlayerController.CharName unstripped, even though the lookup above
                // used the stripped form.
                gameMenu.AddItem(c.fx.dbx() + PlayerController.CharName + c.fx.cxw() + text4, c.fx.bpn(), c.fx.btx(), false);
                // HandlePartyAction routes dcg to ConfirmDisbandParty.
                gameMenu.AddItem(LangManager.Get(c.fx.dce()), LangManager.Get(c.fx.dcf()), c.fx.dcg(), false);
                foreach (PartyMember member2 in _partyMembers)
                {
                    // Leader and local player are skipped under both name forms because they
                    // already have rows above. Each remaining member adds two items: status and
                    // dbz.
                    if (member2.Name.Equals(_partyLeaderName, StringComparison.OrdinalIgnoreCase) || member2.Name.Equals(name2, StringComparison.OrdinalIgnoreCase) || member2.Name.Equals(PlayerController.CharName, StringComparison.OrdinalIgnoreCase) || member2.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string value5;
                    if (member2.IsOnline)
                    {
                        if (string.Equals(member2.Map?.Trim(), MapManager.CurrentMapName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            DefaultInterpolatedStringHandler handler8 = new DefaultInterpolatedStringHandler(4, 2);
                            handler8.AppendLiteral(c.fx.dbr());
                            handler8.AppendFormatted(member2.Hp);
                            handler8.AppendLiteral(c.fx.brk());
                            handler8.AppendFormatted(member2.MaxHp);
                            value5 = handler8.ToStringAndClear();
                        }
                        else
                        {
                            value5 = LangManager.Get(c.fx.dbs());
                        }
                    }
                    else
                    {
                        value5 = LangManager.Get(c.fx.cnf());
                    }
                    string text5 = value5;
                    gameMenu.AddItem(c.fx.dbx() + member2.Name + c.fx.cxw() + text5, c.fx.bpn(), c.fx.btx(), false);
                    gameMenu.AddItem(LangManager.Get(c.fx.dby()) + c.fx.bqo() + member2.Name, c.fx.bpn(), c.fx.dbz() + member2.Name, false);
                }
            }
        }
        // Every layout ends with this buh item, so Items is never empty and the clamps below never
        // reach -1.
        gameMenu.AddItem(LangManager.Get(c.fx.bup()), LangManager.Get(c.fx.cgw()), c.fx.buh(), false);
        if (a)
        {
            // The clamp keeps a saved index inside a list that shrank. For example, index 9 with 7
            // items becomes 6.
            gameMenu.CurrentIndex = Math.Min(currentIndex, gameMenu.Items.Count - 1);
        }
        OpenGameMenu(gameMenu, !a, true);
        if (a && vm != null)
        {
            // Applied again after OpenGameMenu, because vm is the menu that is actually displayed.
            vm.CurrentIndex = Math.Min(currentIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// a is stored in _newPartyInvitee, so the later submit knows which packet form to send. An empty a means new
    /// settings and gets a different title.
    /// </summary>
    private void ShowPartySettingsMenu(string a, bool b)
    {
        // The index is read before OpenGameMenu runs, as in ShowPartyMenu.
        int currentIndex = ((b && vm != null) ? vm.CurrentIndex : 0);
        _newPartyInvitee = a;
        GameMenu gameMenu = new GameMenu(string.IsNullOrEmpty(a) ? LangManager.Get(c.fx.cwf()) : (LangManager.Get(c.fx.cwg()) + c.fx.bqo() + a))
        {
            ToggleAction = c.fx.bws()
        };
        // If the dch translation comes back exactly equal to the dci value, the dcj value is the
        // description instead. The same rule applies to both setting items.
        gameMenu.AddItem(LangManager.Get(c.fx.dbn()) + c.fx.bqo() + LangManager.Get(c.fx.dbo() + _newPartySetting1), (LangManager.Get(c.fx.dch()) != c.fx.dci()) ? LangManager.Get(c.fx.dch()) : c.fx.dcj(), c.fx.dck(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.dbp()) + c.fx.bqo() + LangManager.Get(c.fx.dbq() + _newPartySetting2), (LangManager.Get(c.fx.dch()) != c.fx.dci()) ? LangManager.Get(c.fx.dch()) : c.fx.dcj(), c.fx.dcl(), false);
        // bud submits through the dcm action and bul leaves through buh. Neither goes through
        // OnAdjust.
        gameMenu.AddItem(LangManager.Get(c.fx.bud()), c.fx.bpn(), c.fx.dcm(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.bul()), c.fx.bpn(), c.fx.buh(), false);
        // Left and right on the first two items go through OnPartySettingAdjusted rather than activating them.
        gameMenu.OnAdjust = new Action<GameMenu, string>(OnPartySettingAdjusted);
        if (b)
        {
            gameMenu.CurrentIndex = Math.Min(currentIndex, gameMenu.Items.Count - 1);
        }
        // Both flags get !b, so a redraw from AdjustPartySetting passes false for each.
        OpenGameMenu(gameMenu, !b, !b);
        // Unlike the check above, this runs even when b is false. In that case currentIndex is 0
        // and the cursor goes to the first item.
        if (vm != null)
        {
            vm.CurrentIndex = Math.Min(currentIndex, vm.Items.Count - 1);
            Refresh();
        }
    }

    /// <summary>
    /// a is the adjusted item's action id and b the direction. cst or cvx steps +1, csy or cvw
    /// steps -1, and anything else does nothing. Only the dck and dcl items respond.
    /// </summary>
    private void AdjustPartySetting(string a, string b)
    {
        bool flag = false;
        if (a == c.fx.dck())
        {
            int num = ((b == c.fx.cst() || b == c.fx.cvx()) ? 1 : ((b == c.fx.csy() || b == c.fx.cvw()) ? (-1) : 0));
            if (num != 0)
            {
                _newPartySetting1 = CycleOption(_partySetting1Options, _newPartySetting1, num);
                flag = true;
            }
        }
        else if (a == c.fx.dcl())
        {
            int num2 = ((b == c.fx.cst() || b == c.fx.cvx()) ? 1 : ((b == c.fx.csy() || b == c.fx.cvw()) ? (-1) : 0));
            if (num2 != 0)
            {
                _newPartySetting2 = CycleOption(_partySetting2Options, _newPartySetting2, num2);
                flag = true;
            }
        }
        if (flag)
        {
            AudioManager.Play2D(c.fx.csu(), 1f, false, SoundGroup.Sfx);
            // The menu is rebuilt with b true before the announcement, so the cursor stays on the
            // adjusted item and the label shows the new value.
            ShowPartySettingsMenu(_newPartyInvitee, true);
            ScreenReader.Announce((a == c.fx.dck()) ? (LangManager.Get(c.fx.dbo() + _newPartySetting1)) : (LangManager.Get(c.fx.dbq() + _newPartySetting2)));
        }
    }

    /// <summary>
    /// Returns the neighbour of b in a, e steps away, wrapping at both ends. A b not in a returns
    /// a[0], so a must not be empty. For example, with a = {0,2,4}: b 4 and e +1 gives index
    /// (2+1)%3 = 0, so the result is 0. b 0 and e -1 gives -1, plus 3 is 2, so the result is 4.
    /// </summary>
    private static int CycleOption(int[] a, int b, int e)
    {
        int num = Array.IndexOf(a, b);
        if (num < 0)
        {
            return a[0];
        }
        int num2 = (num + e) % a.Length;
        // In C#, % keeps the dividend's sign, so a negative step is lifted back into range here.
        if (num2 < 0)
        {
            num2 += a.Length;
        }
        return a[num2];
    }

    private void ConfirmLeaveParty()
    {
        GameMenu gameMenu = new GameMenu(LangManager.Get(c.fx.dcn()));
        // The confirm and cancel ids match the two items, so the shortcuts and the items take the
        // same path. dco sends the dcv packet, and dcp plays clc and redraws the party menu.
        gameMenu.ConfirmActionId = c.fx.dco();
        gameMenu.CancelActionId = c.fx.dcp();
        gameMenu.AddItem(LangManager.Get(c.fx.bud()), c.fx.bpn(), c.fx.dco(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.bul()), c.fx.bpn(), c.fx.dcp(), false);
        OpenGameMenu(gameMenu, true, true);
    }

    private void ConfirmDisbandParty()
    {
        GameMenu gameMenu = new GameMenu(LangManager.Get(c.fx.dcq()));
        // dcr sends the dcw packet and then redraws the party menu.
        gameMenu.ConfirmActionId = c.fx.dcr();
        gameMenu.CancelActionId = c.fx.dcp();
        gameMenu.AddItem(LangManager.Get(c.fx.bud()), c.fx.bpn(), c.fx.dcr(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.bul()), c.fx.bpn(), c.fx.dcp(), false);
        OpenGameMenu(gameMenu, true, true);
    }

    private void ConfirmKickMember(string a)
    {
        // The member's name fills {0} of the dcs translation.
        GameMenu gameMenu = new GameMenu(string.Format(LangManager.Get(c.fx.dcs()), a));
        // The id is dct plus the name, so confirming reaches HandlePartyAction's dct branch, which
        // sends dcx plus the name.
        gameMenu.ConfirmActionId = c.fx.dct() + a;
        gameMenu.CancelActionId = c.fx.dcp();
        gameMenu.AddItem(LangManager.Get(c.fx.bud()), c.fx.bpn(), c.fx.dct() + a, false);
        gameMenu.AddItem(LangManager.Get(c.fx.bul()), c.fx.bpn(), c.fx.dcp(), false);
        OpenGameMenu(gameMenu, true, true);
    }

    private void ShowPartyMessage(string a, string b, string e)
    {
        // BeginInvokeOnMainThread lets any thread call this. The menu is built and opened on the
        // main thread.
        MainThread.BeginInvokeOnMainThread(delegate
        {
            // a is formatted into the key with invariant culture, and the resulting translation is
            // then formatted with b as {0}.
            GameMenu gameMenu = new GameMenu(string.Format(LangManager.Get(string.Format(CultureInfo.InvariantCulture, c.fx.buw(), a)), b));
            // Confirm, cancel and the single item all use dcu, which HandlePartyAction answers
            // with ShowPartyMenu(false), reopening the party menu fresh and sending dbf.
            gameMenu.ConfirmActionId = c.fx.dcu();
            gameMenu.CancelActionId = c.fx.dcu();
            gameMenu.AddItem(LangManager.Get(c.fx.bun()), c.fx.bpn(), c.fx.dcu(), false);
            OpenGameMenu(gameMenu, true, true);
        });
    }

    public void PromptPartyJoinRequest(string applicantName)
    {
        MainThread.BeginInvokeOnMainThread(delegate
        {
            // Confirming sends one of two packet ids depending on Active (through the dco/dcr
            // branches of HandlePartyAction). Cancelling carries the applicant's name (dct).
            string text = (Active ? c.fx.dco() : c.fx.dcr());
            GameMenu gameMenu = new GameMenu(string.Format(LangManager.Get(c.fx.dcu()), applicantName))
            {
                ConfirmActionId = text,
                CancelActionId = c.fx.dct() + applicantName
            };
            gameMenu.AddItem(LangManager.Get(c.fx.bud()), c.fx.bpn(), text, false);
            gameMenu.AddItem(LangManager.Get(c.fx.bul()), c.fx.bpn(), c.fx.dct() + applicantName, false);
            OpenGameMenu(gameMenu, true, true);
        });
    }

    /// <summary>
    /// Returns true when a is a party action and has been handled, and false so the caller can try
    /// other handlers. Branches are tested in order, and a prefix branch takes any id that starts
    /// with it.
    /// </summary>
    private bool HandlePartyAction(string a)
    {
        if (a == c.fx.dcu())
        {
            ShowPartyMenu(false);
            return true;
        }
        if (a == c.fx.dbj())
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            // Defaults for a new party. Each must be present in _partySetting1Options and _partySetting2Options, otherwise the first
            // adjustment jumps to the array's first value.
            _newPartySetting1 = 0;
            _newPartySetting2 = 4;
            ShowPartySettingsMenu(c.fx.bpn(), false);
            return true;
        }
        if (a == c.fx.dbw())
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            ConfirmLeaveParty();
            return true;
        }
        if (a == c.fx.dcg())
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            ConfirmDisbandParty();
            return true;
        }
        // Substring removes only the leading prefix, so the rest is the exact name that
        // ShowPartyMenu appended.
        if (a.StartsWith(c.fx.dbz()))
        {
            string charName = a.Substring(c.fx.dbz().Length);
            // The menu is closed before following.
            CloseGameMenu(false);
            FollowPlayer(charName);
            return true;
        }
        if (a.StartsWith(c.fx.dcc()))
        {
            string charName2 = a.Substring(c.fx.dcc().Length);
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            ConfirmKickMember(charName2);
            return true;
        }
        if (a == c.fx.dco())
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(c.fx.dcv(), 0, true);
            // The party menu is redrawn in place of the prompt or the confirmation, as after a kick.
            ShowPartyMenu(true);
            return true;
        }
        if (a == c.fx.dcr())
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(c.fx.dcw(), 0, true);
            // The party menu is redrawn in place of the prompt or the confirmation, as after a kick.
            ShowPartyMenu(true);
            return true;
        }
        if (a.StartsWith(c.fx.dct()))
        {
            string applicantName = a.Substring(c.fx.dct().Length);
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(string.Concat(c.fx.dcx(), applicantName), 0, true);
            // After a kick is sent, the party menu is redrawn with the selection kept. The removed
            // member's rows remain until the list in _partyMembers changes.
            ShowPartyMenu(true);
            return true;
        }
        if (a == c.fx.dcp())
        {
            AudioManager.Play2D(c.fx.clc(), 1f, false, SoundGroup.Sfx);
            ShowPartyMenu(true);
            return true;
        }
        // These prefix branches use Replace, which removes every occurrence of the prefix, not
        // only the leading one. For a prefix P, the id P+"aPb" yields "ab".
        if (a.StartsWith(c.fx.dcy()))
        {
            string text = a.Replace(c.fx.dcy(), c.fx.bpn());
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(string.Concat(c.fx.dcz(), text), 0, true);
            CloseGameMenu(true);
            return true;
        }
        if (a.StartsWith(c.fx.dda()))
        {
            // dda and ddf both send the ddb packet, but each is checked separately and plays the
            // clc sound.
            string text2 = a.Replace(c.fx.dda(), c.fx.bpn());
            AudioManager.Play2D(c.fx.clc(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(string.Concat(c.fx.ddb(), text2), 0, true);
            CloseGameMenu(true);
            return true;
        }
        if (a.StartsWith(c.fx.ddc()))
        {
            string newTarget = a.Replace(c.fx.ddc(), c.fx.bpn());
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(c.fx.ddd()));
            NetworkManager.SendPacket(string.Concat(c.fx.dde(), newTarget), 0, true);
            CloseGameMenu(true);
            return true;
        }
        if (a.StartsWith(c.fx.ddf()))
        {
            string text3 = a.Replace(c.fx.ddf(), c.fx.bpn());
            AudioManager.Play2D(c.fx.clc(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(string.Concat(c.fx.ddb(), text3), 0, true);
            CloseGameMenu(true);
            return true;
        }
        if (a.StartsWith(c.fx.ddg()))
        {
            string text4 = a.Replace(c.fx.ddg(), c.fx.bpn());
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(string.Concat(c.fx.ddh(), text4), 0, true);
            CloseGameMenu(true);
            return true;
        }
        if (a.StartsWith(c.fx.ddi()))
        {
            string text5 = a.Replace(c.fx.ddi(), c.fx.bpn());
            AudioManager.Play2D(c.fx.clc(), 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(string.Concat(c.fx.ddj(), text5), 0, true);
            CloseGameMenu(true);
            return true;
        }
        // Submit from ShowPartySettingsMenu. The pending values sent are whatever
        // AdjustPartySetting left, or the defaults set by dbj.
        if (a == c.fx.dcm())
        {
            AudioManager.Play2D(c.fx.cdk(), 1f, false, SoundGroup.Sfx);
            // An empty _newPartyInvitee sends the two settings alone. Otherwise the name in it goes first,
            // followed by both values.
            if (string.IsNullOrEmpty(_newPartyInvitee))
            {
                // The packet is ddk, setting1, bqn, setting2. With the defaults 0 and 4 it reads
                // ddk+"0"+bqn+"4".
                DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(23, 2);
                handler.AppendLiteral(c.fx.ddk());
                handler.AppendFormatted(_newPartySetting1);
                handler.AppendLiteral(c.fx.bqn());
                handler.AppendFormatted(_newPartySetting2);
                NetworkManager.SendPacket(handler.ToStringAndClear(), 0, true);
            }
            else
            {
                // With an invitee the packet is ddl, name, bqn, setting1, bqn, setting2.
                DefaultInterpolatedStringHandler handler2 = new DefaultInterpolatedStringHandler(19, 3);
                handler2.AppendLiteral(c.fx.ddl());
                handler2.AppendFormatted(_newPartyInvitee);
                handler2.AppendLiteral(c.fx.bqn());
                handler2.AppendFormatted(_newPartySetting1);
                handler2.AppendLiteral(c.fx.bqn());
                handler2.AppendFormatted(_newPartySetting2);
                NetworkManager.SendPacket(handler2.ToStringAndClear(), 0, true);
            }
            CloseGameMenu(true);
            return true;
        }
        // Not a party action. The caller decides what to do next.
        return false;
    }

    /// <summary>
    /// After this, the key no longer matches the current item, so the next ReadItemPart call starts
    /// counting from part 0.
    /// </summary>
    private static void ResetItemPartCursor()
    {
        MainPage._itemPartIndex = 0;
        _itemPartKey = c.fx.bpn();
    }

    /// <summary>
    /// Steps through the parts of the selected item's name, split on cxw, the separator the party
    /// rows use between name and status. Returns false when there is no valid selection or the name
    /// has fewer than two parts, and true otherwise, including at a boundary.
    /// </summary>
    private static bool ReadItemPart(GameMenu a, string b)
    {
        if (a.CurrentIndex < 0 || a.CurrentIndex >= a.Items.Count)
        {
            return false;
        }
        GameMenuItem item = a.Items[a.CurrentIndex];
        string[] array = item.Name.Split(c.fx.cxw(), StringSplitOptions.None);
        if (array.Length < 2)
        {
            return false;
        }
        // The key combines title, index and name, so moving to another item, or a redraw that
        // changes the name, resets the cursor to 0.
        string value = a.Title + c.fx.bqq() + a.CurrentIndex + c.fx.bqq() + item.Name;
        if (value != _itemPartKey)
        {
            _itemPartKey = value;
            MainPage._itemPartIndex = 0;
        }
        // Only cst or cvx counts as forward. Every other b counts as backward.
        int num = ((b == c.fx.cst() || b == c.fx.cvx()) ? (MainPage._itemPartIndex + 1) : (MainPage._itemPartIndex - 1));
        // Out of range plays cir and leaves the index unchanged. For a two-part row seen fresh,
        // forward announces part 1 and a second forward hits the end. Backward from fresh also
        // hits the end, because part 0 is the starting point.
        if (num < 0 || num >= array.Length)
        {
            AudioManager.Play2D(c.fx.cir(), 1f, false, SoundGroup.Sfx);
            return true;
        }
        MainPage._itemPartIndex = num;
        AudioManager.Play2D(c.fx.csu(), 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(array[num].Trim());
        return true;
    }

    /// <summary>
    /// Six items, each with its own action id and handled elsewhere. The last one, ddv, has the cgw
    /// description. a true keeps the saved cursor.
    /// </summary>
    private void ShowOptionsMenu(bool a)
    {
        int currentIndex = ((a && vm != null) ? vm.CurrentIndex : 0);
        GameMenu gameMenu = new GameMenu(LangManager.Get(c.fx.cwr()));
        gameMenu.AddItem(LangManager.Get(c.fx.ddm()), c.fx.bpn(), c.fx.ddn(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.ddo()), c.fx.bpn(), c.fx.ddp(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.ddq()), c.fx.bpn(), c.fx.ddr(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.dds()), c.fx.bpn(), c.fx.ddt(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.czd()), c.fx.bpn(), c.fx.ddu(), false);
        gameMenu.AddItem(LangManager.Get(c.fx.bup()), LangManager.Get(c.fx.cgw()), c.fx.ddv(), false);
        OpenGameMenu(gameMenu, !a, true);
        // This runs whether or not a is true. When opening fresh, currentIndex is 0 and the cursor
        // goes to the first item.
        if (vm != null)
        {
            vm.CurrentIndex = Math.Min(currentIndex, vm.Items.Count - 1);
            Refresh();
        }
    }
}
