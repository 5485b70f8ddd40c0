/*
 * Handles the client side of skills, hotkeys, ground loot pickup and several server notifications
 * on the main page. Server packets arrive as split string arrays: HandleSkillPacket rebuilds the
 * static skill catalog, the learned skill list and the hotkey table, and passes DIALOG subtypes to
 * OpenNpcDialogueIfNeeded, which mostly speaks text through the screen reader. Key presses go
 * through UseHotkey to UseSkill or a USE_ITEM packet, while AssignNumberHotkey and
 * AssignFunctionHotkey bind the selected menu entry to a NumPad or F key. Ground loot goes from a
 * MENU:SEARCH result into a GameMenu whose LOOT actions either pick up at once or ask for an
 * amount limited by the stored gold. When the player's own attack is seen, some packets are queued
 * briefly and replayed together by a delayed flush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

#pragma warning disable ETT010
#pragma warning disable MA0069

namespace Client;

public partial class MainPage
{
    /// <summary>
    /// Exposes the shared list itself, so callers see the in-place Clear and Add done by
    /// SKILL_LIST.
    /// </summary>
    public static List<ClientSkill> Skills => _skills;

    /// <summary>
    /// Also exposes the live list; SKILL_CATALOG clears and refills it in place.
    /// </summary>
    public static List<ClientSkillInfo> SkillCatalog => _skillCatalog;

    /// <summary>
    /// Only this class writes the value, from the first field of a SKILL_LIST packet; a field that
    /// does not parse sets it to 0.
    /// </summary>
    public static int SkillPoints
    {
        get => _skillPoints;
        private set => _skillPoints = value;
    }

    /// <summary>
    /// Builds menu text for MenuTextKind; any other value returns the fixed key text skillMenuBack.
    /// </summary>
    private static string GetMenuText(MenuTextKind action)
    {
        // The upper bound is exclusive, so tier is 1 or 2.
        int tier = Random.Shared.Next(1, 3);
        // In the interpolated strings each doubled brace pair gives one literal brace, so with
        // tier 2 the Tum case yields {{sesTum2}} followed by &TUM;.
        return action switch
        {
            MenuTextKind.Tum => $"{{{{sesTum{tier}}}}}&TUM;",
            MenuTextKind.Sonrasi => $"Son {{{{sesSon{tier}}}}}&TUM;",
            _ => "skillMenuBack",
        };
    }

    /// <summary>
    /// Returns true only for MENU:SEARCH with at least a gold field; parts[2] optionally holds item
    /// entries separated by ';', each as id,cost[,count].
    /// </summary>
    private bool OpenItemOptionsIfNeeded(string text, string[] parts)
    {
        if (text == "MENU:SEARCH" && parts.Length >= 2)
        {
            // Stores the gold for later amount checks; text that does not parse leaves 0, so
            // ShowLootAmountMenu then rejects any priced pickup.
            _ = long.TryParse(parts[1], out var parsedGold);
            _groundLootGold = parsedGold;
            // Parses again only to show thousands separators; on failure the raw text is shown
            // instead.
            var total = long.TryParse(parts[1], out var goldTotal) ? goldTotal.ToString("N0") : parts[1];
            var menu = new GameMenu(string.Format(LangManager.Get("menuGround"), total));
            if (parts.Length >= 3)
            {
                foreach (var entry in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var item = entry.Split(',');
                    if (item.Length >= 2)
                    {
                        _ = long.TryParse(item[1], out var itemCost);
                        // Count defaults to 1 and is raised to at least 1, so a count of 0 or a
                        // negative count shows as 1.
                        var count = item.Length >= 3 && int.TryParse(item[2], out var parsedCount) ? Math.Max(1, parsedCount) : 1;
                        // The bracketed count is shown for stacks above one, or for any item whose
                        // type always shows a count.
                        var suffix = count > 1 || ClientItemManager.ShowsCount(item[0]) ? " [" + count.ToString("N0") + "]" : string.Empty;
                        // The action id packs id, parsed cost and count with '|' so
                        // HandleLootMenuAction can split them again; the label shows the raw cost
                        // text.
                        menu.AddItem(ClientItemManager.GetItemName(item[0]) + suffix + "&TUM;" + string.Format(LangManager.Get("itemCost"), item[1]), ClientItemManager.GetItemDescription(item[0]), $"LOOT:|{item[0]}|{itemCost}|{count}", false);
                    }
                }
            }
            // The back entry is always added, so the menu has at least one item and the clamp
            // below has a valid upper bound.
            menu.AddItem(LangManager.Get("back"), LangManager.Get("backDescription"), "CLOSE", false);
            // A refresh is when the menu on screen is the earlier ground menu, which is marked by
            // an empty shop id.
            var update = vm != null && ReferenceEquals(vm, _shopMenu) && _shopId.Length == 0;
            if (update)
            {
                // Keeps the cursor on the same position after a refresh; e.g. index 5 in a new
                // menu of 3 items becomes 2.
                menu.CurrentIndex = Math.Clamp(vm!.CurrentIndex, 0, menu.Items.Count - 1);
            }
            _shopMenu = menu;
            _shopId = string.Empty;
            // Both flags are false on a refresh and true for a first opening.
            OpenGameMenu(menu, !update, !update);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Routes actions from the ground menu; returns false for action ids it does not handle.
    /// </summary>
    private bool HandleLootMenuAction(string actionId)
    {
        if (actionId.StartsWith("LOOT_ID:"))
        {
            var parts = actionId.Split('|');
            // Expects LOOT_ID:|a|b; with fewer fields no packet is sent, but the menu still
            // closes.
            if (parts.Length >= 3) NetworkManager.SendPacket("PICKUP:" + parts[1] + "," + parts[2]);
            CloseGameMenu(false);
            return true;
        }
        // Tells the server the pickup session ended before closing the menu.
        if (actionId == "CLOSE") { NetworkManager.SendPacket("PICKUP_CLOSE"); CloseGameMenu(true); return true; }
        if (actionId.StartsWith("LOOT:"))
        {
            var payload = actionId.Split('|');
            var itemId = payload.Length > 1 ? payload[1] : string.Empty;
            // A missing or unparsable cost becomes 0, which ShowLootAmountMenu treats as free.
            var cost = payload.Length > 2 && long.TryParse(payload[2], out var parsedCost) ? parsedCost : 0L;
            var requestedCount = payload.Length > 3 && int.TryParse(payload[3], out var parsedCount) ? Math.Max(1, parsedCount) : 1;
            var template = ClientItemManager.GetTemplate(itemId);
            // Unknown, non-stacking or rental items are picked up at once with no count; only
            // stackable items ask for an amount.
            if (template == null || template.MaxStack <= 1 || template.RentalDays > 0) NetworkManager.SendPacket($"PICKUP:{itemId}");
            else ShowLootAmountMenu(itemId, cost, requestedCount);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Works out how many units the stored gold covers and prompts for a number; displayedCount is
    /// at least 1 on the paths above.
    /// </summary>
    private void ShowLootAmountMenu(string itemId, long totalCost, int displayedCount)
    {
        var count = displayedCount;
        var itemName = ClientItemManager.GetItemName(itemId);

        // Integer division: 5000 gold at cost 20 gives 250; a cost of 0 counts as 999.
        var affordable = totalCost > 0 ? _groundLootGold / totalCost : 999;
        if (affordable > 999) affordable = 999;
        // Keeps the affordable amount times the stack count at or below 9999; e.g. 250 with count
        // 50 is 12500, so it drops to 9999 / 50 = 199.
        if (affordable * count > 9999) affordable = 9999 / count;
        // Zero affordable units plays an error sound, speaks a message and shows no prompt.
        if (affordable < 1) { AudioManager.Play2D("buzon", 1f, false); ScreenReader.Announce(LangManager.Get("lootCannotAfford")); return; }

        var description = string.Format(LangManager.Get("lootAffordableAmounts"), totalCost.ToString("N0"), count.ToString("N0"), _groundLootGold.ToString("N0"), affordable.ToString("N0"));
        var title = string.Format(LangManager.Get("menuPickUpItem"), itemName);
        ShowTextInput(title, description, "1", false, value =>
        {
            // Input that is not a number is read as 1.
            if (!long.TryParse(value, out var parsedRequested)) parsedRequested = 1;

            // Caps at affordable, but never below 1: with affordable 199, input 500 sends 199 and
            // input -5 sends 1.
            var max = (int)Math.Min(affordable, Math.Max(1L, parsedRequested));
            parsedRequested = Math.Clamp(parsedRequested, 1, max);
            NetworkManager.SendPacket($"PICKUP:{itemId},{(int)parsedRequested}");
        });
    }

    private bool ApplyItemMenuResult(string serverResult, string[] parameters)
    {
        // Handles only the trade-request result; parameters[1] picks the message, and an unknown
        // subtype or one with too few fields is spoken as raw text.
        if (serverResult == "P2P:TRADE_REQUEST" && parameters.Length >= 2)
        {
            var message = parameters[1] switch
            {
                "busy" => LangManager.Get("tradeBusy"),
                "offer" when parameters.Length >= 4 => string.Format(LangManager.Get("tradeOffer"), parameters[2], parameters[3]),
                "done" when parameters.Length >= 5 => string.IsNullOrEmpty(parameters[4])
                    ? string.Format(LangManager.Get("tradeDone"), parameters[2], parameters[3])
                    : string.Format(LangManager.Get("tradeDoneItem"), parameters[2], parameters[3], LangManager.Get("Item_" + parameters[4])),
                _ => parameters[1],
            };
            // The message is played, spoken and also written to chat.
            AudioManager.Play2D("messenger", 0.8f, false);
            ScreenReader.Announce(message);
            AddSystemChatMessage(message);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears per-map client state, including the deferred packet queue and both deferral ticks, so
    /// no deferral window carries over.
    /// </summary>
    private void ResetInventoryMenuState()
    {
        agj(false);
        ClearQueuedSounds();
        ClearGroundItems();
        akx();
        ys?.Stop();
        ys = null;
        yr.Clear();
        _mapEntities.Clear();
        _deferredPackets.Clear();
        _deferWindowEndTick = 0L;
        _deferredFlushTick = 0L;
        yy = false;
        ze?.Stop();
        PlayerController.ResetZoneAmbienceState();
    }

    /// <summary>
    /// Opens a deferral window only for the player's own objects, only when state is attack, and
    /// only for animations of at least 80 ms.
    /// </summary>
    private void StoreSkillObjectCooldown(string objectName, string objectType, string state)
    {
        if (state != "attack" || !IsSelf(objectName)) return;
        if (!_attackAnimationDurations.TryGetValue(objectType, out var durationMs) || durationMs < 80) return;
        var now = Environment.TickCount64;
        // Packets arriving in the next 150 ms are queued by TryDeferPacket.
        _deferWindowEndTick = now + 150L;
        // The flush waits for the animation but never more than 600 ms: 400 ms flushes at now +
        // 400, 1000 ms at now + 600.
        _deferredFlushTick = now + Math.Min(durationMs, 600);
    }

    /// <summary>
    /// Returns true when the packet was queued and must not be handled now.
    /// </summary>
    private bool TryDeferPacket(string packet)
    {
        if (!IsDeferrablePacket(packet)) return false;
        // Once the window has closed, packets are still queued while the queue is not empty, so a
        // late packet cannot overtake earlier queued ones.
        if (!(Environment.TickCount64 < _deferWindowEndTick) && _deferredPackets.Count == 0) return false;
        _deferredPackets.Enqueue(packet);
        ScheduleDeferredFlush();
        return true;
    }

    /// <summary>
    /// Deferrable packets are the listed ops plus SOUND packets whose name starts with hit,
    /// compared by ordinal.
    /// </summary>
    private static bool IsDeferrablePacket(string packet)
    {
        var parts = packet.Split('|');
        if (_deferrablePacketOps.Contains(parts[0])) return true;
        return parts[0] == "SOUND" && parts.Length >= 2 && parts[1].StartsWith("hit", StringComparison.Ordinal);
    }

    private void ScheduleDeferredFlush()
    {
        // The flag allows only one pending flush however many packets are queued.
        if (_isDeferredFlushScheduled) return;
        _isDeferredFlushScheduled = true;
        // A flush tick already in the past gives a delay of 0, so the flush runs on the next
        // dispatcher turn.
        var delay = Math.Max(0L, _deferredFlushTick - Environment.TickCount64);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(delay), FlushDeferredPackets);
    }

    private void FlushDeferredPackets()
    {
        // Cleared before draining so that a later deferral can schedule a new flush.
        _isDeferredFlushScheduled = false;
        while (_deferredPackets.Count > 0)
        {
            // Replays in arrival order through the normal packet path.
            DispatchPacket(_deferredPackets.Dequeue());
        }
    }

    /// <summary>
    /// Prefers the learned skill's name, then the catalog name, and falls back to the id itself.
    /// </summary>
    private static string SkillName(string skillId)
    {
        return Skills.FirstOrDefault(entry => entry.Id == skillId)?.Name
            ?? SkillCatalog.FirstOrDefault(entry => entry.Id == skillId)?.Name
            ?? skillId;
    }

    private static string EffectName(string effectId)
    {
        return LangManager.Get("effect_" + effectId);
    }

    /// <summary>
    /// Returns true when the packet was handled; some cases return false when the field count is
    /// too small.
    /// </summary>
    private bool HandleSkillPacket(string packet, string[] parameters)
    {
        switch (packet)
        {
            case "SKILL_CATALOG":
            {
                // The catalog is emptied even when the packet has no payload, so an empty packet
                // clears it.
                SkillCatalog.Clear();
                if (parameters.Length >= 2)
                {
                    foreach (var entry in parameters[1].Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var fields = entry.Split(',');
                        // Field order: id, line, type, required level, required stat, max level,
                        // prerequisites, name; entries with fewer than 8 fields are skipped.
                        if (fields.Length < 8) continue;
                        var info = new ClientSkillInfo { Id = fields[0], Line = fields[1], Type = fields[2], Name = fields[7] };
                        // A number that fails to parse leaves 0 in the field.
                        int.TryParse(fields[3], out info.ReqLevel);
                        int.TryParse(fields[4], out info.ReqStat);
                        int.TryParse(fields[5], out info.MaxLevel);
                        // Prerequisites are id:level pairs joined by '/'; pairs that are malformed
                        // or have a non-numeric level are dropped.
                        foreach (var prerequisite in fields[6].Split('/', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var pair = prerequisite.Split(':');
                            if (pair.Length == 2 && int.TryParse(pair[1], out var requiredLevel))
                                info.Prereq.Add((pair[0], requiredLevel));
                        }
                        SkillCatalog.Add(info);
                    }
                }
                return true;
            }
            case "SKILL_LIST":
            {
                // With no points field the current list is kept and the packet is not handled.
                if (parameters.Length < 2) return false;
                int.TryParse(parameters[1], out var points);
                SkillPoints = points;
                Skills.Clear();
                var now = Environment.TickCount64;
                if (parameters.Length >= 3)
                {
                    foreach (var entry in parameters[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var fields = entry.Split(',');
                        // Entries need 11 fields: id, level, max level, type, MP, SP, cooldown
                        // text, range, cast text, cooldown left in ms, name.
                        if (fields.Length < 11) continue;
                        var skill = new ClientSkill { Id = fields[0], Type = fields[3], Cooldown = fields[6], Range = fields[7], Cast = fields[8], Name = fields[10] };
                        int.TryParse(fields[1], out skill.Level);
                        int.TryParse(fields[2], out skill.MaxLevel);
                        int.TryParse(fields[4], out skill.Mp);
                        int.TryParse(fields[5], out skill.Sp);
                        int.TryParse(fields[9], out skill.CooldownLeftMs);
                        skill.NeedsEnemy = fields.Length > 11 && fields[11] == "1";
                        // Optional fields 11 and 12; when field 12 is missing FaceTarget copies
                        // NeedsEnemy, so a 12-field entry with field 11 set to 1 makes both true.
                        skill.FaceTarget = fields.Length > 12 ? fields[12] == "1" : skill.NeedsEnemy;
                        // Turns the server's remaining time into a local tick deadline that
                        // UseSkill compares against.
                        skill.CooldownUntilTick = now + skill.CooldownLeftMs;
                        Skills.Add(skill);
                    }
                }
                // Rebuilds the skills menu only when it is the menu on screen.
                if (vm != null && vm.ToggleAction == "SKILLS") ShowSkillsMenu();
                return true;
            }
            case "SKILL_HOTKEYS":
            {
                _hotkeyBindings.Clear();
                if (parameters.Length >= 2)
                {
                    foreach (var entry in parameters[1].Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var fields = entry.Split(':');
                        // Each entry is key:kind:id and is stored as key mapped to kind:id; a
                        // repeated key keeps the last entry, and other shapes are dropped.
                        if (fields.Length == 3) _hotkeyBindings[fields[0]] = fields[1] + ":" + fields[2];
                    }
                }
                return true;
            }
            case "DIALOG":
            {
                // The length check guarantees parts[2] exists for every subtype in
                // OpenNpcDialogueIfNeeded.
                if (parameters.Length < 3) return false;
                OpenNpcDialogueIfNeeded(parameters);
                return true;
            }
            case "OBJECT_SEEN":
            {
                if (parameters.Length < 8) return false;
                // Coordinates are parsed with the invariant culture so a decimal point works under
                // any locale; text that is not a number throws.
                var position = new Vector3(float.Parse(parameters[5], CultureInfo.InvariantCulture), float.Parse(parameters[6], CultureInfo.InvariantCulture), 0f);
                var focusFirst = IsSelf(parameters[1]);
                RecordSeenObject(parameters[1], parameters[2], position);
                StoreSkillObjectCooldown(parameters[1], parameters[2], parameters[4]);
                // Objects that are the player's own are never announced; underscores in the type
                // are read as spaces.
                if (!focusFirst && parameters[4] == "1")
                    ScreenReader.Announce(string.Format(LangManager.Get("skillDetected"), parameters[1], parameters[2].Replace('_', ' ')));
                return true;
            }
            case "ACTION_RESULT":
            {
                if (parameters.Length < 4) return false;
                // Any result other than ok counts as failure; field 5 is optional in the success
                // text.
                var succeeded = parameters[1] == "ok";
                var message = succeeded
                    ? string.Format(LangManager.Get("actionDone"), parameters[3], parameters.Length > 5 ? parameters[5] : string.Empty)
                    : string.Format(LangManager.Get("actionFailed"), parameters[3]);
                AudioManager.Play2D(succeeded ? "cizzz" : "error", 0.7f, false);
                ScreenReader.Announce(message);
                return true;
            }
            case "EFFECT":
            {
                if (parameters.Length < 5) return false;
                var self = IsSelf(parameters[3]);
                // Any status other than ok or end, resist included, uses the other keys; each key
                // has a form for the player's own entity.
                var key = parameters[1] switch
                {
                    "ok" => self ? "effectAppliedSelf" : "effectApplied",
                    "end" => self ? "effectEndedSelf" : "effectEnded",
                    _ => self ? "effectOtherSelf" : "effectOther",
                };
                if (parameters[1] == "resist")
                {
                    AudioManager.Play2D("resist", 0.8f, false);
                }
                else if (parameters[1] == "ok")
                {
                    AudioManager.Play2D("sfx_effect_" + parameters[2], 0.9f, false);
                    // A timed effect starts only when the duration parses as an int.
                    if (int.TryParse(parameters[4], out var durationMs)) StartTimedEffect(parameters[2], parameters[3], durationMs);
                }
                else if (parameters[1] == "end")
                {
                    EndTimedEffect(parameters[2], parameters[3]);
                }
                // The duration field is passed as the third argument to every message key.
                ScreenReader.Announce(string.Format(LangManager.Get(key), EffectName(parameters[2]), EntityNameKey(parameters[3]), parameters[4]));
                return true;
            }
            case "EFFECT_SOUND":
            {
                if (parameters.Length < 5) return false;
                // Plays the hit at the parsed x,y on the ground plane with inverse distance
                // falloff; field 4 is only checked for presence.
                AudioManager.Play3D("effect_hit", new Vector3(float.Parse(parameters[2], CultureInfo.InvariantCulture), float.Parse(parameters[3], CultureInfo.InvariantCulture), 0f), 0.8f, 2f, 120f, false, SoundGroup.Sfx, null, DistanceFalloff.Inverse);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Handles DIALOG subtypes in parts[1]; unknown subtypes are ignored.
    /// </summary>
    private void OpenNpcDialogueIfNeeded(string[] parts)
    {
        switch (parts[1])
        {
            case "SELL_LOOT":
            {
                AudioManager.Play2D("buzon", 0.8f, false);
                // Fields after the message key become format arguments.
                var args = parts.Skip(3).Cast<object>().ToArray();
                var sellDialog = LangManager.Get(parts[2]);
                try
                {
                    // With no arguments the text is formatted with 30; a format error leaves the
                    // unformatted text, which is then spoken.
                    sellDialog = string.Format(sellDialog, args.Length == 0 ? new object[] { 30 } : args);
                }
                catch (FormatException)
                {
                }
                ScreenReader.Announce(sellDialog);
                return;
            }
            // Needs menu fields in parts[3] and parts[4]; shorter packets do nothing.
            case "OPEN_MENU_ID":
                if (parts.Length >= 5) OpenMenuById(parts[3], parts[4]);
                return;
            case "NOTICE":
                if (parts.Length >= 3) ScreenReader.Announce(string.Format(LangManager.Get("dialogNotice"), parts[2]));
                return;
            case "SKILL_USE":
                if (parts.Length < 4) return;
                AudioManager.Play2D("button-3", 0.8f, false);
                ScreenReader.Announce(string.Format(LangManager.Get("dialogSkillUse"), parts[3]));
                return;
            case "ITEM_CONSUME":
                if (parts.Length < 5) return;
                AudioManager.Play2D("cizzz", 1f, false);
                ScreenReader.Announce(string.Format(LangManager.Get("dialogItemConsume"), parts[3], parts[4]));
                return;
            case "COOLDOWN":
            {
                if (parts.Length < 4) return;
                var skill = Skills.FirstOrDefault(entry => entry.Id == parts[2]);
                // Only a learned skill and a numeric time update the local cooldown deadline.
                if (skill == null || !int.TryParse(parts[3], out var remainingMs)) return;
                skill.CooldownUntilTick = Environment.TickCount64 + remainingMs;
                return;
            }
            case "SKILL_CASTING":
                AudioManager.Play2D("sound_skillbegin", 0.8f, false);
                ScreenReader.Announce(string.Format(LangManager.Get("dialogSkillCasting"), SkillName(parts[2])));
                return;
            case "1":
            {
                if (parts.Length < 4) return;
                int.TryParse(parts[3], out var sp);
                // SP arrives in thousandths and is shown with at most one decimal: 2500 reads 2.5
                // and 3000 reads 3.
                ScreenReader.Announce(string.Format(LangManager.Get("dialogNeedSp"), SkillName(parts[2]), (sp / 1000.0).ToString("0.#")));
                return;
            }
            case "SKILL_REFRESH":
                if (parts.Length < 4) return;
                ScreenReader.Announce(string.Format(LangManager.Get("dialogSkillRefresh"), parts[2], parts[3]));
                return;
            case "SKILL_READY":
                if (parts.Length < 4) return;
                ScreenReader.Announce(string.Format(LangManager.Get("dialogSkillReady"), parts[2], parts[3]));
                return;
            case "SKILL_INFO":
                if (parts.Length < 4) return;
                ScreenReader.Announce(string.Format(LangManager.Get("dialogSkillInfo"), parts[2], parts[3]));
                return;
            case "SKILL_LOST":
                ScreenReader.Announce(string.Format(LangManager.Get("dialogSkillLost"), parts[2]));
                return;
        }
    }

    /// <summary>
    /// An active beacon's entity wins; otherwise only a monster or player target still present in
    /// the map list counts, else an empty string.
    /// </summary>
    private string CurrentTargetName()
    {
        if (IsBeaconActive && !string.IsNullOrEmpty(BeaconEntityName)) return BeaconEntityName;
        var target = _currentTarget;
        if (target == null || (target.Type != "monster" && target.Type != "player") || !_mapEntities.Contains(target)) return string.Empty;
        return target.Name;
    }

    private void UseHotkey(string key)
    {
        // Hotkeys do nothing while the player is dead.
        if (isPlayerDead) return;
        if (!_hotkeyBindings.TryGetValue(key, out var binding))
        {
            ScreenReader.Announce(string.Format(LangManager.Get("hotkeyEmpty"), HotkeyDisplayName(key)));
            return;
        }
        // Bindings are kind:id as stored by SKILL_HOTKEYS; kinds other than skill or item are
        // ignored.
        var parts = binding.Split(':');
        if (parts[0] == "skill")
        {
            UseSkill(parts[1]);
            return;
        }
        if (parts[0] == "item")
        {
            // Uses the first inventory slot holding that item id; no packet is sent if none holds
            // it.
            var item = Inventory.FirstOrDefault(entry => entry.ItemId == parts[1]);
            if (item == null) return;
            // Skipped while that slot is busy with a quantity use, an equip or an unequip.
            if (!IsItemQuantityUsing(item.SlotIndex) && !IsEquippingItem(item.SlotIndex) && !IsUnequippingItem(item.SlotIndex))
                NetworkManager.SendPacket($"USE_ITEM:{item.SlotIndex}");
        }
    }

    /// <summary>
    /// Cooldown and missing MP or SP return silently without sound or speech.
    /// </summary>
    private void UseSkill(string skillId)
    {
        var skill = Skills.FirstOrDefault(entry => entry.Id == skillId);
        if (skill == null) return;
        if (Environment.TickCount64 < skill.CooldownUntilTick) return;
        if (PlayerController.Mp < skill.Mp || PlayerController.Sp < skill.Sp) return;
        // When the walk helper returns true the skill is not sent now.
        if ((skill.NeedsEnemy || skill.FaceTarget) && TryWalkToSkillTarget(skill)) return;
        if (skill.FaceTarget)
        {
            var targetName = CurrentTargetName();
            var target = string.IsNullOrEmpty(targetName) ? null : _mapEntities.Find(entity => entity.Name == targetName);
            // Faces the target's position before sending, so the angle in the packet points at it.
            if (target != null) lookAtPosition(target.PX, target.PY);
        }
        SendSkillUse(skillId);
    }

    private void SendSkillUse(string skillId)
    {
        // Two decimals in the invariant culture keep the comma-separated packet parsable whatever
        // the locale.
        var angle = PlayerController.FacingAngle.ToString("0.00", CultureInfo.InvariantCulture);
        NetworkManager.SendPacket($"USE_SKILL:{skillId},{CurrentTargetName()},{angle}");
    }

    /// <summary>
    /// Does not update _hotkeyBindings itself; it sends the request and then confirms by sound and
    /// speech.
    /// </summary>
    private void AssignHotkey(string kind, string id, string key)
    {
        NetworkManager.SendPacket($"SET_HOTKEY:{key},{kind},{id}");
        AudioManager.Play2D("cizzz", 1f, false);
        ScreenReader.Announce(string.Format(LangManager.Get("hotkeyAssigned"), HotkeyBindingName(kind + ":" + id), HotkeyDisplayName(key)));
    }

    /// <summary>
    /// Returns false only for keys other than NumPad0 to NumPad9; every NumPad key counts as
    /// handled, even when nothing is bound.
    /// </summary>
    private bool AssignNumberHotkey(string key)
    {
        if (key.Length != 7 || !key.StartsWith("NumPad") || !char.IsDigit(key[6])) return false;
        if (vm == null || vm.CurrentIndex < 0 || vm.CurrentIndex >= vm.Items.Count) return true;
        var actionId = vm.Items[vm.CurrentIndex].ActionId ?? string.Empty;
        // Only inventory entries whose action id is INV: followed by a slot number can be bound.
        if (!actionId.StartsWith("INV:") || !int.TryParse(actionId.Substring("INV:".Length), out var slot)) return true;
        var item = Inventory.Find(entry => entry.SlotIndex == slot);
        if (item == null) return true;
        // Equipped items and equipment templates are refused.
        if (item.IsEquipped || (ClientItemManager.GetTemplate(item.ItemId)?.IsEquipment ?? false))
        {
            AudioManager.Play2D("buzon", 1f, false);
            ScreenReader.Announce(LangManager.Get("hotkeyEquipmentDenied"));
            return true;
        }
        var digit = key[6] - '0';
        // NumPad0 becomes N10 and the others N1 to N9; e.g. NumPad3 gives N3.
        AssignHotkey("item", item.ItemId, "N" + (digit == 0 ? 10 : digit).ToString());
        return true;
    }

    private bool AssignFunctionHotkey(string key)
    {
        // && binds tighter than ||, so this also returns false whenever _skillsMenuSubState is not empty and does
        // not start with SKILL.
        if (vm == null || vm.ToggleAction != "SKILLS" || _skillsMenuSubState != string.Empty && !_skillsMenuSubState.StartsWith("SKILL")) return false;
        // Accepts F1 to F12 only; F0, F13 or F with letters return false and leave the key
        // unhandled.
        if (key.Length < 2 || key[0] != 'F' || !int.TryParse(key.Substring(1), out var number) || number < 1 || number > 12) return false;
        if (vm.CurrentIndex < 0 || vm.CurrentIndex >= vm.Items.Count) return true;
        var actionId = vm.Items[vm.CurrentIndex].ActionId ?? string.Empty;
        // Skill upgrade entries are refused with a sound and a message rather than bound.
        if (actionId.StartsWith("SKILLUP:"))
        {
            AudioManager.Play2D("buzon", 1f, false);
            ScreenReader.Announce(LangManager.Get("hotkeyUpgradeDenied"));
            return true;
        }
        if (!actionId.StartsWith("SKILL:")) return true;
        var skillId = actionId.Substring("SKILL:".Length);
        var skill = Skills.FirstOrDefault(entry => entry.Id == skillId);
        if (skill == null) return true;
        // Only skills of type active can be bound.
        if (skill.Type != "active")
        {
            AudioManager.Play2D("buzon", 1f, false);
            ScreenReader.Announce(LangManager.Get("hotkeyPassiveDenied"));
            return true;
        }
        AssignHotkey("skill", skillId, "F" + number.ToString());
        return true;
    }

    /// <summary>
    /// F keys are shown as they are; other keys lose their first letter, and N10 reads 0, so N3
    /// reads 3.
    /// </summary>
    private static string HotkeyDisplayName(string key)
    {
        if (key.StartsWith("F")) return "F" + key.Substring(1);
        return key == "N10" ? "0" : key.Substring(1);
    }
}
