namespace Client;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Returns false for unknown ids and also for known ids whose packet has too few parts, because
    /// a failed `when` guard falls through to `default`.
    /// </summary>
    private bool HandleUtilityPacket(string id, string[] parts)
    {
        var handled = true;
        switch (id)
        {
            // Layout: type, value, name, guild rank, guild name, founded (Unix seconds), warname,
            // then ';'-separated member entries. An optional tenth part holds ';'-separated
            // rickandom names.
            case PacketOps.Rankings when parts.Length >= 9:
                _rankingsType = parts[1];
                _rankingsValue = parts[2];
                _rankingsName = parts[3];
                // A value that fails to parse leaves 0, the same as ClearRankingsState.
                int.TryParse(parts[4], out _rankingsGuildRank);
                _rankingsGuildName = parts[5];
                long.TryParse(parts[6], out _rankingsGuildFounded);
                _rankingsWarname = parts[7];
                _rankingsEntries.Clear();
                foreach (var entry in parts[8].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = entry.Split(',');
                    // Split always yields at least f[0], so a bare "name" entry is read as offline
                    // with no permissions. Example: "Ann,1,k" gives ("Ann", true, "k").
                    _rankingsEntries.Add((f[0], f.Length > 1 && f[1] == "1", f.Length > 2 ? f[2] : ""));
                }
                // This is cleared even when the optional part is absent, so names from an earlier
                // packet never linger.
                _rickandomEntries.Clear();
                if (parts.Length > 9)
                    _rickandomEntries.AddRange(parts[9].Split(';', StringSplitOptions.RemoveEmptyEntries));
                // Both refreshes redraw only when their menu is the one open. Otherwise the new
                // state is just stored.
                RefreshOpenRankings();
                RefreshOpenCitizenList();
                break;
            case PacketOps.MarketOpen when parts.Length >= 3:
                OpenMarketOpenList(parts);
                break;
            case PacketOps.MarketList when parts.Length >= 6:
                OpenMarketList(parts);
                break;
            case PacketOps.CasinoChat when parts.Length >= 3:
                OpenCasinoChat(parts);
                break;
            case PacketOps.BuildingResource when parts.Length >= 4:
                OpenBuildingResource(parts[1], parts[2], parts[3]);
                break;
            case PacketOps.ServerEvent:
                // Dropping the stored guild data here keeps an open rankings menu from showing
                // data from before the event.
                ClearRankingsState();
                RefreshOpenRankings();
                RefreshOpenBuildingMenuIfNeeded();
                break;
            case PacketOps.ServerAnnouncement when parts.Length >= 2:
                AnnounceCitizenAction(string.Format(LangManager.Get(LS.ServerAnnouncement), parts[1]), SoundRegistry.Packet);
                OpenInGameMenu(false);
                break;
            case PacketOps.ServerAnnouncementContinued when parts.Length >= 2:
                AnnounceCitizenAction(string.Format(LangManager.Get(LS.ServerContinued), parts[1]), SoundRegistry.Notice);
                break;
            case PacketOps.ServerEventNotice:
                ClearRankingsState();
                AnnounceCitizenAction(LangManager.Get(LS.ServerEventNotice), SoundRegistry.Alert);
                RefreshOpenRankings();
                break;
            case PacketOps.Whisper when parts.Length >= 3:
                OpenWhisperMenu(parts[1], parts[2]);
                break;
            case PacketOps.ErrorMessage when parts.Length >= 2:
                var msg = LangManager.Get(parts[1]);
                // If the localized text and the arguments do not fit as a format string, the
                // unformatted text is announced instead of throwing.
                try { msg = string.Format(msg, parts.Skip(2).Select(LocalizeArgument).Cast<object>().ToArray()); } catch (FormatException) { }
                // The conditional operator binds looser than ||, so the whole chain is the
                // condition. Any key starting with LS.Err also gets the warning sound.
                var audio = parts[1] == LS.ErrorMissingResource ||
                    parts[1] == LS.FullInventoryError ||
                    parts[1] == LS.FullBankError ||
                    parts[1] == LS.TradeFullInventoryError ||
                    parts[1] == LS.TradeFullBankError ||
                    parts[1] == LS.CraftTooHeavyError ||
                    parts[1].StartsWith(LS.Err) ? SoundRegistry.Warning : SoundRegistry.Packet;
                AnnounceCitizenAction(msg, audio);
                break;
            default:
                handled = false;
                break;
        }
        return handled;
    }

    private void ClearRankingsState()
    {
        _rankingsType = "";
        _rankingsValue = "";
        _rankingsName = "";
        _rankingsGuildRank = 0;
        _rankingsGuildName = "";
        _rankingsGuildFounded = 0;
        _rankingsWarname = "";
        _rankingsEntries.Clear();
        _rickandomEntries.Clear();
    }

    private void AnnounceCitizenAction(string message, string sound)
    {
        AudioManager.Play2D(sound, 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(message);
        AppendSystemMessage(message);
    }

    private void RefreshOpenRankings()
    {
        if (_menuViewModel != null && _menuViewModel.ToggleAction == MenuAction.Rankings)
            OpenRankingsMenu(true);
    }

    private void RefreshOpenBuildingMenuIfNeeded()
    {
        // The market list is only replaced when it is the open menu. Any prompt overlay is hidden
        // first so it does not stay over the in-game menu.
        if (_menuViewModel == null || _menuViewModel.ToggleAction != MenuAction.MarketList)
            return;

        if (_promptOverlay != null)
            _promptOverlay.IsVisible = false;
        OpenInGameMenu(false);
    }

    private static string RankingTitle(string type)
    {
        return LangManager.Get(type == LS.Level ? LS.RankingsLevel : LS.RankingsKills);
    }

    private void OpenRankingsMenu(bool backToCitizens)
    {
        // On a refresh the cursor position is kept. On a fresh open it starts at 0 and selectBest
        // picks the item.
        var selectedIndex = backToCitizens && _menuViewModel != null ? _menuViewModel.CurrentIndex : 0;
        // Only a user-initiated open sends this request. A refresh driven by an incoming Rankings
        // packet sends nothing more.
        if (!backToCitizens)
            NetworkManager.SendPacket(PacketOps.RequestRickandom, 0, true);

        var menu = new GameMenu(LangManager.Get(LS.RankingsTop10))
        {
            ToggleAction = MenuAction.Rankings
        };
        // Outside a guild the menu has only this placeholder and Back.
        if (!IsInGuild())
        {
            menu.AddItem(LangManager.Get(LS.RankingsEmpty), "", MenuAction.NoAction);
        }
        else
        {
            menu.AddItem(
                string.Format(LangManager.Get(LS.RankingsUserRow), _rankingsValue, RankingTitle(_rankingsType), _rankingsName, _rankingsEntries.Count, _rankingsGuildRank),
                "", MenuAction.NoAction);
            menu.AddItem(LangManager.Get(LS.RankingsTop10Entries), "", MenuAction.OpenMarket);
            foreach (var (name, online, permissions) in _rankingsEntries)
            {
                var canManage = !IsSameName(name, PlayerController.CharName) &&
                    !IsSameName(name, _rankingsWarname) &&
                    (IsGuildLeader() || HasGuildPermission('k') && permissions.Length == 0);
                menu.AddItem(FormatRankingName(name, online, permissions), "", canManage ? MenuAction.GuildMemberPrefix + name : MenuAction.NoAction);
            }
            menu.AddItem(_rickandomEntries.Count > 0
                ? string.Format(LangManager.Get(LS.RankingsSelectedRickandoms), string.Join(", ", _rickandomEntries))
                : LangManager.Get(LS.RankingsSelectedNone), "", MenuAction.NoAction);
            if (IsGuildLeader())
            {
                // The founding date is shown only when a guild name is present. Otherwise
                // _rankingsGuildFounded may still be 0.
                if (_rankingsGuildName.Length > 0)
                    menu.AddItem(string.Format(LangManager.Get(LS.RankingsGuildTitle), _rankingsGuildName, DateTimeOffset.FromUnixTimeSeconds(_rankingsGuildFounded).ToLocalTime().ToString(Culture.InvariantDate)), "", MenuAction.NoAction);
                else
                    menu.AddItem(LangManager.Get(LS.RankingsNotGuilded), "", MenuAction.NoAction);
                if (_rickandomEntries.Count > 0)
                    menu.AddItem(LangManager.Get(LS.GuildPendingRequests), "", MenuAction.OpenGuildRequests);
                menu.AddItem(LangManager.Get(LS.GuildDisband), "", MenuAction.GuildDisband);
            }
            menu.AddItem(LangManager.Get(LS.GuildLeave), "", MenuAction.GuildLeave);
        }
        menu.AddItem(LangManager.Get(LS.MenuBack), LangManager.Get(LS.MenuBackInfo), MenuAction.OpenCitizenMenu);
        ShowMenuInternal(menu, selectBest: !backToCitizens, announceMenu: !backToCitizens);
        if (backToCitizens && _menuViewModel != null)
        {
            // The list may have shrunk since the refresh, so the old index is clamped to the last
            // item. Back is always added, so Count is at least 1.
            _menuViewModel.CurrentIndex = Math.Min(selectedIndex, _menuViewModel.Items.Count - 1);
            ConfirmCurrentSelection();
        }
    }

    private void OpenConfirmMenu(string menuTitle, string confirmAction)
    {
        var menu = new GameMenu(menuTitle);
        menu.AddItem(LangManager.Get(LS.MenuYes), "", confirmAction);
        menu.AddItem(LangManager.Get(LS.MenuNo), "", MenuAction.OpenRankingsMenu);
        ShowMenuInternal(menu, selectBest: true, announceMenu: true);
    }

    private void OpenGuildTextPrompt(string action)
    {
        AudioManager.Play2D(SoundRegistry.MenuMove, 1f, false, SoundGroup.Sfx);
        SemanticProperties.SetDescription(_gameMenu, LangManager.Get(LS.GuildPromptInfo));
        ShowMenu(
            LangManager.Get(LS.GuildPromptTitle),
            LangManager.Get(LS.GuildPromptInfo),
            "",
            false,
            text => HandleNetworkActionPrefixed(action + PacketOps.PartDelim + text.Trim()),
            maxLength: int.MaxValue);
    }

    private void OpenGuildRequestMenu(string characterName)
    {
        // Uses the stored guild name and founding time, so they reflect the last Rankings packet
        // received.
        var menu = new GameMenu(string.Format(LangManager.Get(LS.GuildRequestTitle), _rankingsGuildName, DateTimeOffset.FromUnixTimeSeconds(_rankingsGuildFounded).ToLocalTime().ToString(Culture.InvariantDate)));
        menu.AddItem(LangManager.Get(LS.MenuYes), "", MenuAction.GuildRequestAcceptPrefix + characterName);
        menu.AddItem(LangManager.Get(LS.MenuNo), "", MenuAction.OpenCitizenMenu);
        ShowMenuInternal(menu, selectBest: true, announceMenu: true);
    }

    private void OpenWhisperMenu(string characterName, string roomSlug)
    {
        // The menu is built and shown on the UI thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var menu = new GameMenu(string.Format(LangManager.Get(LS.WhisperIncoming), characterName, _name))
            {
                ToggleAction = MenuAction.OpenRecentChars
            };
            menu.AddItem(LangManager.Get(LS.WhisperShareData), "", MenuAction.OpenShareWhisper + characterName);
            menu.AddItem(LangManager.Get(LS.WhisperReply), "", MenuAction.OpenReplyWhisper + characterName);
            // The room slug and the sender are joined with '|', the separator the action handlers
            // split on.
            if (roomSlug.Length > 0) menu.AddItem(string.Format(LangManager.Get(LS.WhisperJoinRoom), roomSlug), "", MenuAction.OpenTowerRoom + roomSlug + "|" + characterName);
            menu.AddItem(LangManager.Get(LS.MenuBack), "", MenuAction.OpenCitizenMenu);
            ShowMenu(menu, true, true);
        });
    }

    private bool HandleNetworkActionPrefixed(string item)
    {
        // These handlers are tried in order and the first that returns true wins. Each splits on
        // '|' and dispatches on parts[0].
        if (HandleCombatNetworkAction(item) ||
            HandleMailNetworkAction(item) ||
            HandleOtherNetworkActionPrefixed(item))
        {
            return true;
        }

        var parts = item.Split('|');
        switch (parts[0])
        {
            case MenuAction.GuildDisband:
                OpenConfirmMenu(LangManager.Get(LS.GuildDisbandConfirm), MenuAction.GuildDisbandConfirmed);
                return true;
            case MenuAction.GuildDisbandConfirmed:
                NetworkManager.SendPacket(PacketOps.GuildDisband, 0, true);
                OpenInGameMenu(false);
                return true;
            case MenuAction.GuildRequestAccept when parts.Length >= 2:
                NetworkManager.SendPacket(PacketOps.GuildRequestAccept + parts[1] + PacketOps.GuildRequestAcceptSuffix, 0, true);
                OpenInGameMenu(false);
                return true;
            case MenuAction.GuildLeave:
                // A leader whose list holds more than one entry gets a different confirmation
                // text.
                OpenConfirmMenu(LangManager.Get(IsGuildLeader() && _rankingsEntries.Count > 1 ? LS.GuildLeaveLeaderConfirm : LS.GuildLeaveConfirm), MenuAction.GuildLeaveConfirmed);
                return true;
            case MenuAction.GuildLeaveConfirmed:
                NetworkManager.SendPacket(PacketOps.GuildLeave, 0, true);
                OpenInGameMenu(false);
                return true;
            case MenuAction.OpenRankingsMenu:
                OpenRankingsMenu(false);
                return true;
            case MenuAction.GuildInvite when parts.Length >= 2:
                var menu = new GameMenu(string.Format(LangManager.Get(LS.GuildInviteConfirm), parts[1], _rankingsGuildName));
                menu.AddItem(LangManager.Get(LS.MenuYes), "", MenuAction.GuildInviteSendPrefix + parts[1]);
                menu.AddItem(LangManager.Get(LS.MenuNo), "", MenuAction.OpenCitizenMenu);
                ShowMenuInternal(menu, selectBest: true, announceMenu: true);
                return true;
            case MenuAction.GuildInviteSend when parts.Length >= 2:
                NetworkManager.SendPacket(PacketOps.GuildInvite + parts[1], 0, true);
                OpenInGameMenu(false);
                return true;
            case MenuAction.GuildRespond when parts.Length >= 3:
                NetworkManager.SendPacket(PacketOps.GuildRespond + parts[1] + PacketOps.PartDelim + parts[2], 0, true);
                OpenInGameMenu(false);
                return true;
        }

        return false;
    }

    private static string GuildPermissionLabel(char permission)
    {
        return LangManager.Get(LS.GuildPermissionPrefix + permission);
    }

    private string FormatRankingName(string name, bool online, string permissions)
    {
        // The warname is labelled leader whatever its permissions. Any other entry with a
        // permission is an officer.
        var role = IsSameName(name, _rankingsWarname)
            ? LangManager.Get(LS.GuildRoleLeader)
            : permissions.Length > 0 ? LangManager.Get(LS.GuildRoleOfficer) : LangManager.Get(LS.GuildRoleMember);
        var permissionText = permissions.Length <= 0
            ? ""
            : EntrySeparator + string.Format(LangManager.Get(LS.GuildPermissionsList), string.Join(", ", permissions.Select(GuildPermissionLabel)));
        var status = online ? LangManager.Get(LS.GuildOnline) : LangManager.Get(LS.GuildOffline);
        return name + EntrySeparator + role + permissionText + EntrySeparator + status;
    }

    private void OpenGuildMemberMenu(string characterName, bool keepSelection)
    {
        var selectedIndex = keepSelection && _menuViewModel != null ? _menuViewModel.CurrentIndex : 0;
        var member = _rankingsEntries.FirstOrDefault(m => IsSameName(m.Item1, characterName));
        // FirstOrDefault on a tuple list yields a default tuple whose Item1 is null when no member
        // matches. The warname has no member menu either, so both cases fall back to rankings.
        if (member.Item1 == null || IsSameName(member.Item1, _rankingsWarname))
        {
            OpenRankingsMenu(false);
            return;
        }

        // Remembered so RefreshOpenCitizenList can reopen this member after new rankings data
        // arrives.
        _selectedRankingsMember = member.Item1;
        var menu = new GameMenu(FormatRankingName(member.Item1, member.Item2, member.Item3))
        {
            ToggleAction = MenuAction.GuildMemberMenu
        };
        if (IsGuildLeader())
        {
            var granted = LangManager.Get(LS.GuildPermissionOn);
            var denied = LangManager.Get(LS.GuildPermissionOff);
            foreach (var permission in GuildPermissionFlags)
            {
                // Permissions are single characters, so membership is a character search in the
                // string.
                var hasPermission = member.Item3.IndexOf(permission) >= 0;
                menu.AddItem(
                    GuildPermissionLabel(permission) + EntrySeparator + (hasPermission ? granted : denied),
                    LangManager.Get(LS.GuildPermissionToggleInfo),
                    MenuAction.GuildSetPermissionPrefix + member.Item1 + PacketOps.PartDelim + permission + PacketOps.PartDelim + (hasPermission ? 0 : 1));
            }
            var isCoLeader = member.Item3.IndexOf('c') >= 0;
            menu.AddItem(
                GuildPermissionLabel('c') + EntrySeparator + (isCoLeader ? granted : denied),
                LangManager.Get(isCoLeader ? LS.GuildCoLeaderRemoveInfo : LS.GuildCoLeaderSetInfo),
                MenuAction.GuildCoLeaderPrefix + (isCoLeader ? "" : member.Item1));
            menu.AddItem(string.Format(LangManager.Get(LS.GuildTransferLeadership), member.Item1), "", MenuAction.GuildTransferPrefix + member.Item1);
        }
        // Same kick rule as the rankings list: a leader may kick anyone, while a 'k' holder may
        // kick only plain members.
        if (IsGuildLeader() || HasGuildPermission('k') && member.Item3.Length == 0)
            menu.AddItem(string.Format(LangManager.Get(LS.GuildKick), member.Item1), "", MenuAction.GuildKickPrefix + member.Item1);
        menu.AddItem(LangManager.Get(LS.MenuBack), LangManager.Get(LS.MenuBackInfo), MenuAction.OpenRankingsMenu);
        ShowMenuInternal(menu, selectBest: !keepSelection, announceMenu: !keepSelection);
        if (keepSelection && _menuViewModel != null)
        {
            _menuViewModel.CurrentIndex = Math.Min(selectedIndex, _menuViewModel.Items.Count - 1);
            ConfirmCurrentSelection();
        }
    }

    private void RefreshOpenCitizenList()
    {
        // Acts only while a member menu is open and a member has been chosen.
        if (_menuViewModel == null || _menuViewModel.ToggleAction != MenuAction.GuildMemberMenu || _selectedRankingsMember.Length == 0)
            return;

        var before = GetCurrentMenuText();
        OpenGuildMemberMenu(_selectedRankingsMember, true);
        var after = GetCurrentMenuText();
        // The reopen is silent because keepSelection suppresses announcing. Only a changed item
        // under the cursor is read out.
        if (after.Length > 0 && after != before)
            ScreenReader.Announce(after);
    }

    private bool HandleCombatNetworkAction(string item)
    {
        var parts = item.Split('|');
        switch (parts[0])
        {
            case MenuAction.GuildMember when parts.Length >= 2:
                OpenGuildMemberMenu(parts[1], false);
                return true;
            case MenuAction.GuildSetPermission when parts.Length >= 4:
                NetworkManager.SendPacket(PacketOps.GuildSetPermission + parts[1] + PacketOps.PartDelim + parts[2] + PacketOps.PartDelim + parts[3], 0, true);
                return true;
            case MenuAction.GuildCoLeader when parts.Length >= 2:
                NetworkManager.SendPacket(PacketOps.GuildCoLeader + parts[1], 0, true);
                return true;
            case MenuAction.GuildTransfer when parts.Length >= 2:
                OpenConfirmMenu(string.Format(LangManager.Get(LS.GuildTransferConfirm), parts[1]), MenuAction.GuildTransferConfirmedPrefix + parts[1]);
                return true;
            case MenuAction.GuildTransferConfirmed when parts.Length >= 2:
                NetworkManager.SendPacket(PacketOps.GuildTransfer + parts[1], 0, true);
                // After a transfer or kick the rankings menu is reopened with a fresh request
                // instead of returning to a member menu that may no longer apply.
                OpenRankingsMenu(false);
                return true;
            case MenuAction.GuildKick when parts.Length >= 2:
                OpenConfirmMenu(string.Format(LangManager.Get(LS.GuildKickConfirm), parts[1]), MenuAction.GuildKickConfirmedPrefix + parts[1]);
                return true;
            case MenuAction.GuildKickConfirmed when parts.Length >= 2:
                NetworkManager.SendPacket(PacketOps.GuildKick + parts[1], 0, true);
                OpenRankingsMenu(false);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Starts a new listing. Entries then arrive one per MarketList packet.
    /// </summary>
    private void OpenMarketOpenList(string[] parts)
    {
        _marketEntries.Clear();
        // A count that fails to parse becomes 0, and the list is shown at once as empty.
        int.TryParse(parts[1], out _marketExpectedCount);
        _marketCanPost = parts[2] == "1";
        if (_marketExpectedCount <= 0)
            ShowMarketList();
    }

    private void OpenMarketList(string[] parts)
    {
        long.TryParse(parts[1], out var entryId);
        long.TryParse(parts[3], out var postedAt);
        // The message is everything from the sixth part on, rejoined, so a message containing the
        // delimiter survives the split.
        var message = string.Join(PacketOps.PartDelim, parts.Skip(5));
        _marketEntries.Add((entryId, parts[2], postedAt, parts[4] == "1", message));
        // Uses >= so the list is drawn once the expected count is reached and redrawn for any
        // entry beyond it.
        if (_marketEntries.Count >= _marketExpectedCount)
            ShowMarketList();
    }

    private void OpenCasinoChat(string[] parts)
    {
        var text = string.Format(LangManager.Get(LS.CasinoChatMessage), parts[1], string.Join(PacketOps.PartDelim, parts.Skip(2)));
        AudioManager.Play2D(SoundRegistry.CasinoChat, 0.8f, false, SoundGroup.Sfx);
        ScreenReader.Announce(text);
        AppendSystemMessage(text);
    }

    private static string FormatMarketDate(long unixSeconds)
    {
        var date = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
        return string.Format(LangManager.Get(LS.MarketDate), date.Day, date.Month, date.ToString(Culture.ShortTime));
    }

    private void ShowMarketList()
    {
        // Drawn only over the rankings or market menu. Otherwise the entries are kept without
        // opening anything.
        if (_menuViewModel == null ||
            (_menuViewModel.ToggleAction != MenuAction.Rankings && _menuViewModel.ToggleAction != MenuAction.MarketList))
            return;

        // Redrawing an open market list keeps the cursor and stays silent. Coming from rankings
        // announces and selects afresh.
        var refreshing = _menuViewModel.ToggleAction == MenuAction.MarketList;
        var selectedIndex = refreshing ? _menuViewModel.CurrentIndex : 0;
        var menu = new GameMenu(LangManager.Get(LS.MarketTitle))
        {
            ToggleAction = MenuAction.MarketList
        };
        if (_marketCanPost)
            menu.AddItem(LangManager.Get(MenuAction.MarketPost), "", MenuAction.MarketPost);
        if (_marketEntries.Count == 0)
            menu.AddItem(LangManager.Get(LS.MarketEmpty), "", MenuAction.NoAction);
        foreach (var entry in _marketEntries)
        {
            var text = string.Format(LangManager.Get(LS.MarketEntry), entry.Item5, entry.Item2, FormatMarketDate(entry.Item3));
            menu.AddItem(
                text,
                entry.Item4 ? LangManager.Get(LS.MarketDeleteInfo) : "",
                entry.Item4 ? MenuAction.MarketDeletePrefix + entry.Item1 : MenuAction.NoAction);
        }
        menu.AddItem(LangManager.Get(LS.MenuBack), LangManager.Get(LS.MenuBackInfo), MenuAction.OpenRankingsMenu);
        ShowMenuInternal(menu, selectBest: !refreshing, announceMenu: !refreshing);
        if (refreshing && _menuViewModel != null)
        {
            _menuViewModel.CurrentIndex = Math.Min(selectedIndex, _menuViewModel.Items.Count - 1);
            ConfirmCurrentSelection();
        }
    }

    private void OpenMarketPostPrompt()
    {
        AudioManager.Play2D(SoundRegistry.MenuMove, 1f, false, SoundGroup.Sfx);
        // The 250 shown to the user must match the maxLength passed below.
        var description = string.Format(LangManager.Get(LS.MarketPostInfo), 250);
        SemanticProperties.SetDescription(_gameMenu, description);
        ShowMenu(
            LangManager.Get(MenuAction.MarketPost),
            description,
            "",
            false,
            SubmitMarketPost,
            maxLength: 250);
    }

    private bool HandleMailNetworkAction(string item)
    {
        var parts = item.Split('|');
        switch (parts[0])
        {
            case MenuAction.OpenMarket:
                NetworkManager.SendPacket(PacketOps.RequestMarket, 0, true);
                return true;
            case MenuAction.MarketPost:
                OpenMarketPostPrompt();
                return true;
            case MenuAction.MarketDelete when parts.Length >= 2:
                var menu = new GameMenu(LangManager.Get(LS.MarketDeleteConfirm))
                {
                    ToggleAction = MenuAction.MarketList
                };
                menu.AddItem(LangManager.Get(LS.MenuYes), "", MenuAction.MarketDeleteConfirmedPrefix + parts[1]);
                menu.AddItem(LangManager.Get(LS.MenuNo), "", MenuAction.OpenMarket);
                ShowMenuInternal(menu, selectBest: true, announceMenu: true);
                return true;
            case MenuAction.MarketDeleteConfirmed when parts.Length >= 2:
                NetworkManager.SendPacket(PacketOps.MarketDelete + parts[1], 0, true);
                return true;
            default:
                return false;
        }
    }

    private static int LowHealthLevel(int hp, int maxHp)
    {
        // Returning 0 here avoids dividing by zero and means no warning.
        if (maxHp <= 0)
            return 0;

        // Example: hp 15 of maxHp 100 is a ratio of 0.15, which is level 2. A ratio of 0.1 or more
        // but below 0.2 is level 2, and negative hp gives level 3.
        var ratio = (double)hp / maxHp;
        if (ratio < 0.1)
            return 3;
        if (ratio < 0.2)
            return 2;
        if (ratio < 0.3)
            return 1;
        return 0;
    }

    private static string LowHealthSound(int level)
    {
        return level switch
        {
            3 => SoundRegistry.HealthCritical,
            2 => SoundRegistry.HealthLow,
            _ => SoundRegistry.HealthWarning
        };
    }

    private void UpdateLowHealthWarning()
    {
        var level = _lowHealthWarningEnabled && !_isPlayerDead ? LowHealthLevel(PlayerController.Hp, PlayerController.MaxHp) : 0;
        // The warning sound loops, so it is restarted only when the level actually changes.
        if (level == _lowHealthWarningLevel)
            return;

        // Stops the previous level's loop first, because each level plays a different sound.
        // StopLowHealthWarning zeroes the level, so it is set again afterwards.
        StopLowHealthWarning();
        _lowHealthWarningLevel = level;
        if (level > 0)
            AudioManager.Play2D(LowHealthSound(level), 0.8f, true, SoundGroup.Sfx);
    }

    private void StopLowHealthWarning()
    {
        if (_lowHealthWarningLevel > 0)
            AudioManager.StopSound(LowHealthSound(_lowHealthWarningLevel));
        _lowHealthWarningLevel = 0;
    }

    private void PlayDeathCue()
    {
        StopLowHealthWarning();
        if (_lowHealthWarningEnabled)
            AudioManager.Play2D(SoundRegistry.PlayerDeath, 0.8f, false, SoundGroup.Sfx);
    }

    private void ResetLowHealthWarning()
    {
        // Forgets the level without calling StopSound. The next nonzero update then starts the
        // loop again.
        _lowHealthWarningLevel = 0;
    }

    private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        // int.MaxValue marks an unlimited entry, which gets no limit cue.
        if (sender is not Entry entry || entry.MaxLength == int.MaxValue)
            return;

        var oldLength = e.OldTextValue?.Length ?? 0;
        var newLength = e.NewTextValue?.Length ?? 0;
        // Cues only on the change that reaches the limit. With MaxLength 250, going from 249 to
        // 250 cues, while an edit that stays at 250 does not.
        if (oldLength >= entry.MaxLength || newLength < entry.MaxLength)
            return;

        AudioManager.Play2D(SoundRegistry.InputLimit, 1f, false, SoundGroup.Sfx);
        ScreenReader.Announce(LangManager.Get(LS.InputLimitReached));
    }

    private static bool IsArmorSlot(ClientEquipSlot slot)
    {
        return slot == ClientEquipSlot.Head || slot == ClientEquipSlot.Shirt || slot == ClientEquipSlot.Pants || slot == ClientEquipSlot.Gloves;
    }

    private static string GetItemCategorySound(string itemName)
    {
        // Unknown item names get the generic sound instead of throwing.
        var template = ClientItemManager.Templates.TryGetValue(itemName, out var found) ? found : null;
        if (template == null)
            return SoundRegistry.ItemGeneric;
        if (string.Equals(template.Category, ClientItemCategories.Consumable, StringComparison.OrdinalIgnoreCase))
            return SoundRegistry.ItemConsumable;
        if (template.Slot == ClientEquipSlot.Weapon || template.Slot == ClientEquipSlot.AmmunitionFocus)
            return SoundRegistry.ItemWeapon;
        if (IsArmorSlot(template.Slot) || template.Slot == ClientEquipSlot.Shoes)
            return SoundRegistry.ItemArmor;
        return SoundRegistry.ItemGeneric;
    }

    private static string GetEquipSound(string itemName)
    {
        var template = ClientItemManager.Templates.TryGetValue(itemName, out var found) ? found : null;
        if (template == null)
            return SoundRegistry.EquipItem;
        if (template.Slot == ClientEquipSlot.Weapon)
        {
            // Checked in this order, so a weapon listed for several classes uses the first match:
            // Knight, then Mage, then Priest.
            if (template.Classes.Contains(ClassKeys.Knight))
                return SoundRegistry.EquipKnightWeapon;
            if (template.Classes.Contains(ClassKeys.Mage))
                return SoundRegistry.EquipMageWeapon;
            if (template.Classes.Contains(ClassKeys.Priest))
                return SoundRegistry.EquipPriestWeapon;
            return SoundRegistry.EquipWeapon;
        }
        if (template.Slot == ClientEquipSlot.AmmunitionFocus)
            return SoundRegistry.EquipWeapon;
        if (template.Slot == ClientEquipSlot.Shoes)
            return SoundRegistry.EquipShoes;
        if (IsArmorSlot(template.Slot))
            return SoundRegistry.EquipArmor;
        return SoundRegistry.EquipItem;
    }

    private static void PlayEquipSound(string itemName)
    {
        // Records when the last equip sound played. The field is static, so it is shared by all
        // instances.
        _lastEquipSoundTicks = Environment.TickCount64;
        AudioManager.Play2D(GetEquipSound(itemName), 1f, false, SoundGroup.Sfx);
    }
}
