/*
 * Builds the chat-entry, item-detail, gear and stone-use menus of the main page, and sends each
 * action key to its handler. ShowGear and DoInvSelect build GameMenu objects whose action strings
 * come back through HandleSlotCat. HandleSlotCat either opens another menu or sends an
 * inventory-use packet. The server's inventory-updated event is handled by HandleInvUpdated, which
 * announces the result and rebuilds whichever menu was open. _invMenu, _invCat and _invSel carry
 * the stone picker's state between these calls. HandleAction checks the key codes in a fixed order
 * and passes any code it does not match to HandleWorldAction.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.System;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>SelectAll that works on all platforms.</summary>
    void ChatSelectAll()
    {
        // An empty or null entry returns at once, so there is nothing to select.
        string txt = _chatEntry.Text ?? "";
        if (txt.Length == 0) return;
        // When the native view is a TextBox, its own SelectAll is used. Otherwise the selection is
        // set by hand: cursor at 0, with a length equal to the whole text.
        if (_chatEntry.Handler?.PlatformView is TextBox tb) { tb.SelectAll(); return; }
        _chatEntry.CursorPosition = 0;
        _chatEntry.SelectionLength = txt.Length;
    }

    void ChatDone_Clicked(object? sender, EventArgs a)
    {
        // Returns at once when the sender is an Entry. Any other sender goes on to ChatEntry_Done.
        if (sender is Entry) return;
        ChatEntry_Done(sender, a);
    }

    void ChatEntry_Done(object? sender, EventArgs a)
    {
        // The text is read before the container is hidden and focus moves. A null Entry text
        // becomes an empty string, so the callback always receives a string.
        string text = _chatEntry.Text ?? "";
        _chatInputContainer.IsVisible = false;
        FocusCatcher();
        // The callback runs last, after the UI has closed. If no callback is set, nothing is
        // reported.
        _chatResult?.Invoke(text);
    }

    void ChatEntry_Cancel(object? sender, EventArgs a)
    {
        // Unlike ChatEntry_Done, the result callback is not invoked, so the typed text is
        // discarded.
        _chatInputContainer.IsVisible = false;
        FocusCatcher();
        // Restore the open menu
        if (_actMenu != null) ApplyInvMenu(_actMenu, instant: false, sr: true);
    }

    public static string ItemLabel(ClientInventoryItem item)
    {
        // A name that starts with the missing-text marker and ends with "]" falls back to the raw
        // item id. Positive enhancement is appended after the plus label, so enhancement 3 gives
        // name, plus label, then 3.
        string nm = ClientItemManager.GetItemName(item.ItemId);
        if (nm.StartsWith("[MISSING TEXT:") && nm.EndsWith("]"))
            nm = item.ItemId;
        return item.Enhance > 0 ? $"{nm}{Strings.Label.Plus()}{item.Enhance}" : nm;
    }

    public static string ItemInstanceDetail(ClientInventoryItem item, bool includeBase = true)
    {
        // Stat lines are only produced for equipment templates. For other items, or a null
        // template, only the enhancement, ward, element and set lines can appear.
        var tpl = ClientItemManager.GetTemplate(item.ItemId);
        var lines = new List<string>();
        if (tpl?.IsEquipment == true)
        {
            bool weapon = tpl.Slot == ClientEquipSlot.Weapon;
            bool armor = tpl.Category == Strings.Label.Armor();
            var pa = new[] { 0, 2, 4, 6, 9, 12, 15, 21, 28, 36, 44, 52, 60, 65, 70, 75 };
            var pr = new[] { 0, 2, 4, 6, 9, 12, 15, 21, 28, 36, 44, 52, 60, 65, 70, 75 };
            // The enhancement level indexes the percentage table, capped at 15. A weapon at +5
            // reads 12, giving 0.12. At +20 it reads 75, giving 0.75. A non-weapon gets 0, so its
            // attack values pass through Sc with no bonus.
            float wAm = weapon ? pa[Math.Min(15, item.Enhance)] / 100f : 0f;
            // Armor uses the same lookup for defense scaling. Items that are neither weapon nor
            // armor scale with 0.
            float aAm = armor ? pr[Math.Min(15, item.Enhance)] / 100f : 0f;
            if (tpl.AtkMax > 0) lines.Add(string.Format(LangManager.Get("Item.StatAtk"), Sc(tpl.AtkMin, wAm), Sc(tpl.AtkMax, wAm)));
            if (tpl.MatkMax > 0) lines.Add(string.Format(LangManager.Get("Item.StatMatk"), Sc(tpl.MatkMin, wAm), Sc(tpl.MatkMax, wAm)));
            if (tpl.DefBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatDef"), Sc(tpl.DefBonus, aAm)));
            if (tpl.MdefBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatMdef"), Sc(tpl.MdefBonus, aAm)));
            if (tpl.AccBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatAcc"), tpl.AccBonus));
            if (tpl.EvaBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatEva"), tpl.EvaBonus));
            if (tpl.MaxHpBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatMaxHp"), tpl.MaxHpBonus));
            if (tpl.MaxMpBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatMaxMp"), tpl.MaxMpBonus));
            // With includeBase false, the base lines gathered so far are dropped. The
            // all-attribute, percentage, enhancement, ward, element and set lines are still added
            // after this point.
            if (!includeBase)
                lines.Clear();
            if (tpl.AllStatsBonus > 0) lines.Add(string.Format(LangManager.Get("Item.StatAllAttr"), tpl.AllStatsBonus));
            // Adds a localized percentage line only when the value is nonzero, so negative values
            // are shown too.
            void R(string k, float v) { if (v != 0 && k.Length > 0) lines.Add(string.Format(LangManager.Get("P.ItemStat." + k), v)); }
            R("CritPct", tpl.CritPct);
            R("ArmorPenPct", tpl.ArmorPenPct);
            R("CritDefPct", tpl.CritDefPct);
            R("ResElementPct", tpl.ResElementPct);
            R("ResStatusPct", tpl.ResStatusPct);
            R("HpRegenPct", tpl.HpRegenPct);
            R("MpRegenPct", tpl.MpRegenPct);
            R("SpRegenPct", tpl.SpRegenPct);
        }
        if (item.Enhance > 0)
            lines.Add(string.Format(LangManager.Get("P.ItemEnhanceLine"), item.Enhance));
        // Exactly four ward slots are read. An empty slot (0 or below) is skipped. The amount
        // table index is capped at 9 and formatted with the invariant culture, with up to two
        // decimals.
        for (int i = 0; i < 4; i++)
        {
            if (item.Ward[i] <= 0) continue;
            lines.Add(string.Format(LangManager.Get("P.WardLine"),
                LangManager.Get("Ward." + SlotNames[i]), item.Ward[i], WardAmts[Math.Min(9, item.Ward[i])].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        }
        if (item.ElemGrade > 0)
            lines.Add(string.Format(LangManager.Get("P.ElemGemLine"),
                LangManager.Get(Strings.Gyro.ElemGrade + item.ElemGrade.ToString()), LangManager.Get("Ward." + item.ElemType)));
        if (item.BonusSet > 0)
            lines.Add(string.Format(LangManager.Get("ItemSet.Bonus"), item.BonusSet));
        // All lines are joined with commas into one string, which is empty when no line applies.
        return string.Join(", ", lines);
    }

    /// <summary>Total qty across all inventory stacks with this id.</summary>
    static int InvCount(string id)
    {
        // Sums every stack with the id. Returns 0 when there are none.
        return Inventory.Where(x => x.ItemId == id).Sum(x => x.Quantity);
    }

    /// <summary>
    /// Picks the stone needed to reach a level: levels up to 6 use the base stone, 7 to 9 the mid
    /// stone, and 10 and above the high stone. For example, an item at +6 needs EnhanceItem(7), the
    /// mid stone.
    /// </summary>
    static string EnhanceItem(int level) => level <= 6 ? "we_enhancement_base_01"
        : level <= 9 ? Strings.Item.EnhanceIdMid : Strings.Item.EnhanceIdHigh;

    /// <summary>Gear menu: upgrade stones + ward slots for a piece.</summary>
    void ShowGear(int confIndex)
    {
        // Looks the piece up by inventory slot. A missing item or unknown template leaves the
        // current menu unchanged.
        var item = Inventory.Find(x => x.SlotIndex == confIndex);
        var tpl = item == null ? null : ClientItemManager.GetTemplate(item.ItemId);
        if (item == null || tpl == null) return;
        var m = new GameMenu(string.Format(LangManager.Get(Strings.Menu.ItemOptionsTitle), ItemLabel(item))) { ToggleAction = Strings.Act.ActUI };
        // Below +15, offers the next stone with the count held. The final argument is true when
        // none is held. At +15, a no-op maxed line is shown instead.
        if (item.Enhance < 15)
        {
            string nextId = EnhanceItem(item.Enhance + 1);
            int have = InvCount(nextId);
            m.AddItem(string.Format(LangManager.Get(Strings.Menu.EnhanceStoneFmt), item.Enhance, item.Enhance + 1, ClientItemManager.GetItemName(nextId), have),
                "", $"{Strings.Packet.Invuse}{confIndex}{Strings.Packet.EnhanceInv}", have <= 0);
        }
        else
            m.AddItem(LangManager.Get(Strings.Menu.EnhanceMaxed), "", Strings.Act.NoneAction, false);
        // Ward lines appear only for armor, one per slot. A slot at 9 or above is shown as maxed
        // with a no-op action.
        if (tpl.Category == Strings.Label.Armor())
            for (int wi = 0; wi < 4; wi++)
            {
                string sl = SlotNames[wi];
                if (item.Ward[wi] >= 9) { m.AddItem(string.Format(LangManager.Get(Strings.Menu.WardSlotMax), LangManager.Get("Ward." + sl)), "", Strings.Act.NoneAction, false); continue; }
                // The gem id is built from the slot name, lowercased, between the add-on prefix
                // and suffix. WardGemIndex reverses this same mapping.
                string gem = Strings.Gyro.AddonPrefix + sl.ToLowerInvariant() + Strings.Gyro.AddonSuffix;
                int have = InvCount(gem);
                m.AddItem(string.Format(LangManager.Get(Strings.Menu.WardFmt), LangManager.Get("Ward." + sl), item.Ward[wi], item.Ward[wi] + 1, ClientItemManager.GetItemName(gem), have),
                    "", $"{Strings.Packet.Invuse}{confIndex}{Strings.Packet.WardInv}{sl}", have <= 0);
            }
        // Back returns the inventory action for this slot, which HandleSlotCat routes again.
        m.AddItem(LangManager.Get(Strings.Menu.BoardBack), LangManager.Get(Strings.Menu.BoardBackHint), $"{Strings.Act.Inv}{confIndex}", false);
        ApplyInvMenu(m, instant: true, sr: true);
    }

    static bool IsEnhanceStoneId(string id) =>
        id == "we_enhancement_base_01" || id == Strings.Item.EnhanceIdMid || id == Strings.Item.EnhanceIdHigh;

    static int WardGemIndex(string sl)
    {
        // Returns the ward slot whose gem id equals the given id, or -1 when none matches, so -1
        // means the id is not a ward gem.
        return Array.FindIndex(SlotNames, x => Strings.Gyro.AddonPrefix + x.ToLowerInvariant() + Strings.Gyro.AddonSuffix == sl);
    }

    bool TryCarryOver(int confIndex)
    {
        var item = Inventory.Find(x => x.SlotIndex == confIndex);
        // Only enhancement stones and ward gems take this path. For any other item, false is
        // returned and the caller keeps its normal handling.
        if (item == null || (!IsEnhanceStoneId(item.ItemId) && WardGemIndex(item.ItemId) < 0)) return false;
        // _invSel records where to return once the stones run out. It is 0 when no UI menu was
        // active, the board menu's cursor when that menu is open, and otherwise _invTick, floored
        // at 0.
        bool fromMenu = _actMenu != null && _actMenu.IsActive && _actMenu.ToggleAction == Strings.Act.ActUI;
        _invSel = !fromMenu ? 0
            : (_actMenu!.Title == LangManager.Get(Strings.Menu.BoardTitle) ? _actMenu.CurrentIndex : Math.Max(0, _invTick));
        DoInvSelect(item.ItemId, 0);
        return true;
    }

    void DoInvSelect(string id, int keepIdx, bool instant = false)
    {
        // A non-negative ward index switches the list to ward targets. Otherwise the id is treated
        // as an enhancement stone.
        int wardI = WardGemIndex(id);
        int cnt = InvCount(id);
        var m = new GameMenu(string.Format(LangManager.Get(Strings.Menu.InvSelectTitle), ClientItemManager.GetItemName(id), cnt)) { ToggleAction = Strings.Act.ActUI };
        // Only entries with a slot index below 50 are listed. Ids starting with a digit come
        // first, and OrderBy keeps the original order within each group.
        foreach (var ci in Inventory.Where(x => x.SlotIndex < 50)
            .OrderBy(x => char.IsDigit(x.ItemId[0]) ? 0 : 1).ToList())
        {
            var t = ClientItemManager.GetTemplate(ci.ItemId);
            if (t == null) continue;
            bool wpn = t.Slot == ClientEquipSlot.Weapon, arm = t.Category == Strings.Label.Armor();
            if (wardI >= 0)
            {
                // Ward targets must be armor with that ward slot below 9.
                if (!arm || ci.Ward[wardI] >= 9) continue;
                m.AddItem(string.Format(LangManager.Get(Strings.Menu.InvWardFmt),
                    ItemLabel(ci), LangManager.Get("Ward." + SlotNames[wardI]), ci.Ward[wardI], ci.Ward[wardI] + 1),
                    "", $"{Strings.Packet.Invuse}{ci.SlotIndex}{Strings.Packet.WardInv}{SlotNames[wardI]}", false);
            }
            else
            {
                // Enhancement targets must be weapon or armor below +15, and their next level must
                // need exactly this stone. For example, a +6 piece is listed only for the mid
                // stone.
                if ((!wpn && !arm) || ci.Enhance >= 15 || EnhanceItem(ci.Enhance + 1) != id) continue;
                m.AddItem(string.Format(LangManager.Get(Strings.Menu.InvEnhanceFmt), ItemLabel(ci), ci.Enhance + 1),
                    "", $"{Strings.Packet.Invuse}{ci.SlotIndex}{Strings.Packet.EnhanceInv}", false);
            }
        }
        // An empty list gets a no-op placeholder, and Back is always appended, so the menu is
        // never empty.
        if (m.Items.Count == 0) m.AddItem(LangManager.Get(Strings.Menu.InvNothingToUse), "", Strings.Act.NoneAction, false);
        m.AddItem(LangManager.Get(Strings.Menu.BoardBack), LangManager.Get(Strings.Menu.BoardBackHint), Strings.Act.Back, false);
        // These fields let HandleSlotCat's Back and HandleInvUpdated recognize and rebuild this
        // picker.
        _invMenu = m;
        _invCat = id;
        // The flags are inverted. A first open shows the menu with speech. A refresh applies it
        // silently and then restores the cursor below.
        ApplyInvMenu(m, instant: !instant, sr: !instant);
        if (instant && _actMenu != null)
        {
            // The kept index is clamped to the new item count, because the list can shrink after a
            // use.
            _actMenu.CurrentIndex = Math.Clamp(keepIdx, 0, Math.Max(0, m.Items.Count - 1));
            WireSelectionFeedback();
        }
    }

    bool HandleSlotCat(string selId)
    {
        // Action strings are split on '|'. The first field chooses the kind of action, and the
        // others are its arguments.
        string[] sw = selId.Split('|');
        if (sw[0] == Strings.Packet.Inv && sw.Length > 1 && int.TryParse(sw[1], out int invIdx))
        {
            ShowGear(invIdx);
            return true;
        }
        // A use action needs at least three fields. Fields 1 and 2 are sent joined by an
        // underscore, and the menu is only rebuilt when the server's update arrives.
        if (sw[0] == Strings.Packet.InvUse && sw.Length > 2)
        {
            AudioManager.Play2D(Strings.Asset.ChatGom, 1f);
            NetworkManager.SendPacket($"{Strings.Packet.InvQb}{sw[1]}_{sw[2]}");
            return true;
        }
        if (selId == Strings.Act.Back)
        {
            // Back: from the target picker to the stone's item menu; any other menu closes.
            var stone = _actMenu != null && _actMenu == _invMenu ? Inventory.Find(x => x.ItemId == _invCat) : null;
            if (stone != null) OpenItemActionMenu(stone.SlotIndex); else CloseGameMenu(true);
            return true;
        }
        return false;
    }

    bool HandleInvUpdated(string ev, string[] p)
    {
        // Returns false only for other events or short payloads, so those can go to other
        // handlers.
        if (ev != Strings.Packet.InvUpdated || p.Length < 4) return false;
        string act = p[1];
        if (act == Strings.Act.EquipError)
        {
            AudioManager.Play2D(Strings.Sound.Error, 1f);
            // For an error, field 3 is a language key and the optional field 4 is its argument.
            ScreenReader.Announce(string.Format(LangManager.Get(p[3]), p.Length > 4 ? p[4] : ""));
            return true;
        }
        if (p.Length < 7) return true; // need slot-id + label for the messages below
        string sl = p[3];
        // Field 3 is the slot label. When field 4 is present, it names a ward whose localized name
        // is added to the label.
        string itemName = string.IsNullOrEmpty(p[4]) ? sl : string.Format(LangManager.Get(Strings.Menu.EquipEvent), sl, LangManager.Get("Ward." + p[4]));
        // An act with no matching format is announced as its raw code. Each act also picks its own
        // sound name.
        string msg = act switch
        {
            Strings.Act.EquipOk => string.Format(LangManager.Get(Strings.Menu.EquipOk), itemName, p[5]),
            Strings.Act.UnequipOk => string.Format(LangManager.Get(Strings.Menu.UnequipOk), itemName),
            Strings.Act.EnhanceOk => string.Format(LangManager.Get(Strings.Menu.EnhanceOk), itemName),
            Strings.Act.WardOk => string.Format(LangManager.Get(Strings.Menu.WardOk), itemName, p[6]),
            Strings.Act.HellSlainOk => string.Format(LangManager.Get(Strings.Menu.HellSlainOk), itemName),
            _ => act
        };
        AudioManager.Play2D(Strings.Asset.ChatInvPrefix + act + Strings.Asset.Gom, 1f);
        ScreenReader.Announce(msg);
        UpdateProfile(msg);
        // While the stone picker is open, it is rebuilt in place if stones remain. Otherwise the
        // inventory root opens at the index saved in _invSel.
        if (_actMenu != null && _actMenu == _invMenu)
        {
            if (InvCount(_invCat) > 0)
                DoInvSelect(_invCat, _actMenu.CurrentIndex, instant: true);
            else OpenInventoryMenu(preserveIndex: true, silentRefresh: true, restoreIndex: _invSel); // no carryover -> back to inventory root
            return true;
        }
        // The item-options menu is recognized by the title text before the first '{' of its format
        // string, and field 2 must parse as the slot index.
        if (_actMenu != null && _actMenu.Title.StartsWith(LangManager.Get(Strings.Menu.ItemOptionsTitle).Split('{')[0])
            && int.TryParse(p[2], out int ci)) // equip/ward done from item menu -> back to item menu (refreshed)
        {
            // If the piece is gone, or the act was HellSlainOk, the gear menu is not rebuilt, and
            // the inventory opens at its start.
            if (Inventory.Any(x => x.SlotIndex == ci) && act != Strings.Act.HellSlainOk)
                ShowGear(ci);
            else OpenInventoryMenu(preserveIndex: false);
        }
        return true;
    }

    void HandleAction(object? sender, string actCode)
    {
        bool shift = (GetAsyncKeyState((int)VirtualKey.Shift) < 0) || InputManager.ActiveKeys.Contains(VirtualKey.Shift)
            || InputManager.ActiveKeys.Contains(VirtualKey.LeftShift) || InputManager.ActiveKeys.Contains(VirtualKey.RightShift);

        // Scroll keys set browsing mode before the dispatch below, which also sends them on to
        // ScrollChat.
        if (actCode == Strings.Key.ChatScrollUp || actCode == Strings.Key.ChatScrollDown) _chatBrowsing = true;

        if (actCode == Strings.Key.CurrentPosition) { DoCurrentPosition(); return; }
        if (actCode == Strings.Key.Copy) { CopyLastSpoken(); return; }
        if (actCode == Strings.Key.Paste) { PasteLastSpoken(); return; }
        if (actCode == Strings.Key.Facing)
        {
            string dir = PlayerController.GetFacingDirectionString();
            // Falls back to the built-in unit when the lookup returns the missing-text value.
            string unit = LangManager.Get(Strings.Key.Degrees) != Strings.Key.DegreesMissing ? LangManager.Get(Strings.Key.Degrees) : Strings.Key.DegreesFallback;
            ScreenReader.Announce($"{LangManager.Get(Strings.Key.FacingTitle)}{Strings.Label.Colon}{LangManager.Get(Strings.Key.DirPrefix + dir)}{Strings.Label.AngleOpen}{PlayerController.FacingAngle}{Strings.Label.Sep}{unit}{Strings.Label.AngleClose}");
            return;
        }
        if (actCode == Strings.Key.CheckStatus)
        {
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Key.StatusBodyFmt), PlayerController.Hp, PlayerController.MaxHp, PlayerController.Mp, PlayerController.MaxMp, PlayerController.Sp, PlayerController.MaxSp));
            return;
        }
        if (actCode == Strings.Key.FocusLock)
        {
            // Focus lock is sent only when at least one NPC exists on the map. Otherwise the key
            // does nothing.
            if (_mapEntities.Find(x => x.Type == Strings.Target.Npc) != null)
            {
                _focusLocked = true;
                NetworkManager.SendPacket(Strings.Packet.FocusLock, 0);
            }
            return;
        }
        if (actCode == Strings.Key.Attack) { DoAttack(); return; }
        if (actCode == Strings.Key.TargetTypeToggle || actCode == Strings.Key.TargetTypeToggleRev) { CycleTargetType(actCode); return; }
        if (actCode == Strings.Key.MotionMenu) { ToggleGestureMenu(); return; }
        // The remainder of the code after its first seven characters is passed as the scan
        // category.
        if (actCode.StartsWith(Strings.Key.ScanPref)) { PickScanCat(actCode[7..]); return; }
        if (actCode == Strings.Key.Posture) { NetworkManager.SendPacket(Strings.Packet.Sit, 0); return; }
        if (actCode == Strings.Key.ChatChannel) { OpenChatCategory(); return; }
        if (actCode == Strings.Key.ChatCatPrev) { PrevChatCat(); return; }
        if (actCode == Strings.Key.ChatCatNext) { NextChatCat(); return; }
        if (actCode == Strings.Key.ChatScrollUp || actCode == Strings.Key.ChatScrollDown) { ScrollChat(actCode); return; }
        if (actCode == Strings.Key.Run) { DoRun(); return; }
        if (actCode == Strings.Key.Talk) { PlayerController.InteractWithNPC(null); return; }
        if (actCode == Strings.Key.ChatLast) { DoChatLast(); return; }
        if (actCode == Strings.Key.Caption) { DoChatInput(); return; }
        if (actCode == Strings.Key.ChatTab) { DoSelfChatInput(); return; }
        if (actCode == Strings.Key.ReportPause) { DoReportPause(); return; }
        if (actCode == Strings.Key.WinP1) { DoWinP1(); return; }
        // Turning: InputManager's Shift+A/D/S actions (the controls menu's turn_left/right/back).
        if (actCode == c.fx.byi()) { DecreaseFacingAngle(); return; }
        if (actCode == c.fx.byj()) { IncreaseFacingAngle(); return; }
        if (actCode == "ActionShiftS") { TurnAround(); return; }
        // Exact matches are checked before the prefix matches, and any code left unmatched goes on
        // to HandleWorldAction.
        if (IsKnownUIAction(actCode)) { ToggleUI(actCode); return; }
        if (actCode.StartsWith(Strings.Packet.Acc)) { DoAcc(actCode); return; }
        if (actCode.StartsWith(Strings.Key.BoardJoin)) { DoBoardJoin(actCode); return; }
        HandleWorldAction(actCode);
    }

    void DoCurrentPosition()
    {
        // Speaks the X, Y and Z coordinates, the zone name at the player's position, and the
        // localized map name.
        ScreenReader.Announce($"{PlayerController.X}{Strings.Label.C}{PlayerController.Y}{Strings.Label.C}{PlayerController.Z}{Strings.Label.Sep}{MapManager.ZoneDisplayName(MapManager.CheckCollision(PlayerController.X, PlayerController.Y, PlayerController.Z))}{Strings.Label.Sep}{LangManager.Get(Strings.Key.MapPrefix + MapManager.CurrentMapName)}");
    }

    void CopyLastSpoken()
    {
        if (!string.IsNullOrEmpty(ScreenReader.LastSpokenText))
        {
            // The text is copied to a local before the main-thread dispatch, so speech that
            // happens in the meantime does not change what is shown.
            string text = ScreenReader.LastSpokenText;
            MainThread.BeginInvokeOnMainThread(() => {
                ShowCaptionWindow(LangManager.Get(Strings.Key.CapCopy), text);
            });
        }
    }

    void PasteLastSpoken()
    {
        if (!string.IsNullOrEmpty(ScreenReader.LastSpokenText))
        {
            string text = ScreenReader.LastSpokenText;
            MainThread.BeginInvokeOnMainThread(() => {
                ShowCaptionWindow("Paste", text);
            });
        }
    }

    void DoAttack()
    {
        var t = _currentTarget;
        // When the attack call returns false and the target is a player still on the map, that
        // player's HP percentage is spoken instead.
        if (!AttackTarget(t) && t != null && t.Type == Strings.Target.Player && _mapEntities.Contains(t))
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.Key.AttackHpFmt), t.HpPct));
    }

    void CycleTargetType(string actCode)
    {
        // Clears any named target, so cycling always starts from the type alone.
        _targetName = "";
        string[] types = { Strings.Target.All, Strings.Target.Player, Strings.Target.Npc, Strings.Target.Monster, Strings.Target.Item };
        int i = Array.IndexOf(types, _targetType);
        // An unknown stored type is treated as All. The forward key then moves to Player.
        if (i == -1) i = 0;
        if (actCode == Strings.Key.TargetTypeToggle)
            i = (i + 1) % types.Length;
        else
            i = (i - 1 + types.Length) % types.Length;
        _targetType = types[i];
        // The chosen type is saved in preferences. Chat browsing is also reset.
        Preferences.Default.Set(Strings.Pref.TargetType, _targetType);
        _chatBrowsing = false;
        _chatScroll = -1;
        // Uses the localized type name unless the lookup returns its missing marker, in which case
        // the raw type code is spoken.
        string label = LangManager.Get(Strings.Key.TargetTypePrefix + _targetType) != Strings.Key.TargetTypeMissing + _targetType + "]"
            ? LangManager.Get(Strings.Key.TargetTypePrefix + _targetType)
            : _targetType;
        ScreenReader.Announce(LangManager.Get(Strings.Key.TargetTypeTitle) + Strings.Label.Sep + label);
    }

    void OpenChatCategory()
    {
        _chatScroll = -1;
        string cat = _chatCats[_chatCatIndex];
        // The All category has no log window of its own, so it opens nothing.
        if (cat == Strings.Key.ChatCatAll) return;
        MainThread.BeginInvokeOnMainThread(() => ShowChatLog(cat));
    }

    void PrevChatCat()
    {
        // Does not wrap. At the first category it plays the edge sound and leaves the index
        // unchanged.
        if (_chatCatIndex > 0)
        {
            _chatCatIndex--;
            _chatScroll = -1;
            ScreenReader.Announce(LangManager.Get(Strings.Key.ChatCatPrefix + _chatCats[_chatCatIndex]));
            return;
        }
        AudioManager.Play2D(Strings.Sound.Edge, 1f);
    }

    void NextChatCat()
    {
        // Does not wrap. At the last category it plays the edge sound.
        if (_chatCatIndex < _chatCats.Length - 1)
        {
            _chatCatIndex++;
            _chatScroll = -1;
            ScreenReader.Announce(LangManager.Get(Strings.Key.ChatCatPrefix + _chatCats[_chatCatIndex]));
            return;
        }
        AudioManager.Play2D(Strings.Sound.Edge, 1f);
    }

    void ScrollChat(string actCode)
    {
        // _chatScroll is an index into this category's messages, and -1 means the newest message.
        string cat = _chatCats[_chatCatIndex];
        var msgs = _chatMessages.FindAll(x => x.Channel == cat);
        if (msgs.Count == 0)
        {
            ScreenReader.Announce(LangManager.Get(Strings.Key.ChatEmpty) != Strings.Key.ChatEmptyMissing
                ? LangManager.Get(Strings.Key.ChatEmpty)
                : Strings.Key.ChatEmptyFallback);
            return;
        }
        if (actCode == Strings.Key.ChatScrollUp)
        {
            if (_chatScroll == -1)
            {
                // The first step up from the newest message skips to the one before it. With 5
                // messages the index becomes 3. With a single message, -1 is clamped to 0.
                _chatScroll = msgs.Count - 2;
                if (_chatScroll < 0) _chatScroll = 0;
            }
            else if (_chatScroll > 0)
                _chatScroll--;
            else
                AudioManager.Play2D(Strings.Sound.Edge, 1f);
        }
        else if (actCode == Strings.Key.ChatScrollDown)
        {
            // Moving down past the last message returns to newest mode (-1) and plays the edge
            // sound.
            if (_chatScroll != -1 && _chatScroll < msgs.Count - 1)
                _chatScroll++;
            else
            {
                _chatScroll = -1;
                AudioManager.Play2D(Strings.Sound.Edge, 1f);
            }
        }
        // Clamps a stale index when the category has fewer messages than before.
        if (_chatScroll >= msgs.Count) _chatScroll = msgs.Count - 1;
        var m = msgs[_chatScroll != -1 ? _chatScroll : msgs.Count - 1];
        // The sender is localized unless the lookup returns its missing marker. With no sender,
        // only the text and the optional timestamp are spoken.
        string sender = LangManager.Get(m.Sender) != Strings.Label.MissingPrefix + m.Sender + "]" ? LangManager.Get(m.Sender) : m.Sender;
        string ts = _showTimestamps && !string.IsNullOrEmpty(m.Timestamp) ? Strings.Label.TimestampOpen + m.Timestamp + "]" : "";
        AnnounceChat(m, string.IsNullOrEmpty(m.Sender) ? m.Text + ts : sender + Strings.Label.Colon + m.Text + ts);
    }
}
