/*
 * Builds the friend-manager, friend-option, yes/no and character-sheet menus as GameMenu objects,
 * and routes their string action ids back to handlers. A row's action id is usually a prefix with
 * a player name appended. HandleFriendManagerAction tries three handlers in turn, and the matching
 * one reads the name back out, then closes or rebuilds a menu, plays a sound, announces text or
 * sends a packet through NetworkManager. Shared fields drive the rebuilds: _friendManagerScope
 * picks which list ShowFriendManagerMenu shows, and the pending attribute counters with
 * _freeStatusPoints hold unsent stat changes that AdjustExpSliderValue edits and ShowExpMenu
 * displays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace Client;

public partial class MainPage
{
    /// <summary>
    /// Builds a strict modal yes/no prompt for one name. The name is appended to the confirm id,
    /// the cancel id and both row actions, so HandleFriendPromptAction can read it back from any of
    /// them. Yes sends ToggleForceReply for that name, and No reopens ShowManagedFriendOptions for
    /// that name.
    /// </summary>
    private void HideForceReplyPrompt(string name)
    {
        // The localized title is used as a format string, and string.Format puts the name into its
        // placeholder.
        var prompt = new GameMenu(string.Format(LangManager.Get(UIStrings.HideForceReplyPromptTitle), name));
        // The confirm and cancel ids are the same strings as the Yes and No row actions added
        // below.
        prompt.ConfirmActionId = UIMenuActions.PromptYesToggleForceReply + name;
        prompt.CancelActionId = UIMenuActions.PromptNoToggleForceReply + name;
        prompt.IsStrictModalRequest = true;

        string yesLabel = LangManager.Get(UIStrings.Yes);
        string noLabel = LangManager.Get(UIStrings.No);

        prompt.AddItem(yesLabel, UIStrings.EmptyString, UIMenuActions.PromptYesToggleForceReply + name, false);
        prompt.AddItem(noLabel, UIStrings.EmptyString, UIMenuActions.PromptNoToggleForceReply + name, false);

        // The prompt stays a plain yes/no menu with exactly two rows and no Back row.
        OpenGameMenu(prompt, true, true);
    }

    /// <summary>
    /// Rebuilds the manager menu from the current _friendManagerScope. Rows always come in this
    /// order: the two command rows, then the list or a single placeholder row, then Back. It is
    /// called again after a scope change, after Back from the category menu and after Back from
    /// either options menu, so the scope a user picked survives those trips.
    /// </summary>
    void ShowFriendManagerMenu(bool isReload = false)
    {
        // The title suffix follows the current scope in _friendManagerScope. An unknown scope leaves the brackets
        // empty.
        string scopeTitle = _friendManagerScope switch
        {
            UIMenuActions.FriendManagerScopeFriends => LangManager.Get("menu_friends_managerfriends"),
            UIMenuActions.FriendManagerScopeServerRequests => LangManager.Get("menu_friends_managerrequestsserver"),
            UIMenuActions.FriendManagerScopeAccountRequests => LangManager.Get("menu_friends_managerrequestsaccount"),
            _ => UIStrings.EmptyString
        };

        string title = LangManager.Get(UIStrings.MenuFriendManager) + UIStrings.FriendManagerScopeOpen + scopeTitle + UIStrings.FriendManagerScopeClose;
        var menu = new GameMenu(title)
        {
            ToggleAction = UIMenuActions.ToggleBackFriends
        };

        string emailLabel = LangManager.Get(UIStrings.FriendManagerEmailRequests);
        // In HandleFriendManagerMenuAction, the StartEmailFriendRequest action opens the category
        // menu, which is where the scope is chosen.
        menu.AddItem(emailLabel, UIStrings.EmptyString, UIMenuActions.StartEmailFriendRequest, false);

        string refreshLabel = LangManager.Get(UIStrings.FriendManagerRefreshLists);
        // This row opens a text entry, and what is typed there is handed to
        // SubmitManagedFriendName.
        menu.AddItem(refreshLabel, UIStrings.EmptyString, UIMenuActions.RefreshManagedFriendLists, false);

        // The account-request scope lists the entries of _blockedNames directly. The other scopes list _friendNames,
        // and the server-request scope keeps only names that pass IsPendingServerRequest.
        if (_friendManagerScope == UIMenuActions.FriendManagerScopeAccountRequests)
        {
            // An empty list still gets one row, with the Blank action, so the menu never jumps
            // straight from the command rows to Back.
            if (_blockedNames.Count == 0)
            {
                string emptyKey = "menu_friends_no_account_requests";
                menu.AddItem(LangManager.Get(emptyKey), UIStrings.EmptyString, UIMenuActions.Blank, false);
            }
            else
            {
                foreach (string requester in _blockedNames)
                {
                    // Account-request rows use OpenFriendAccountRequest, which leads to
                    // ShowManagedBlockedOptions and its reduced Unblock-only menu instead of the
                    // full friend options.
                    string actionId = UIMenuActions.OpenFriendAccountRequest + requester;
                    menu.AddItem(requester, UIStrings.EmptyString, actionId, false);
                }
            }
        }
        else
        {
            // The server scope builds a new filtered list with ToList. The friends scope uses the
            // _friendNames list itself, so rows appear in that list's current order.
            List<string> namesToRender = _friendManagerScope == UIMenuActions.FriendManagerScopeServerRequests
                ? _friendNames.Where(IsPendingServerRequest).ToList()
                : _friendNames;

            if (namesToRender.Count == 0)
            {
                // The placeholder text depends on the scope: a filtered server list that comes out
                // empty gets its own message rather than the general empty-list one.
                string emptyKey = _friendManagerScope == UIMenuActions.FriendManagerScopeServerRequests
                    ? "menu_friends_no_server_pending"
                    : "menu_friends_empty";

                menu.AddItem(LangManager.Get(emptyKey), UIStrings.EmptyString, UIMenuActions.Blank, false);
            }
            else
            {
                foreach (string friendName in namesToRender)
                {
                    bool favorite;
                    // _friendOnlineStatus holds the online flag the server reports; a name missing from it (not yet
                    // reported) reads as offline.
                    string favSuffix = _friendOnlineStatus.TryGetValue(friendName, out favorite) && favorite
                        ? LangManager.Get("menu_friends_online_suffix")
                        : LangManager.Get("menu_friends_offline_suffix");

                    // The blocked suffix is added on top of the online suffix, so one row can
                    // show both.
                    string blockSuffix = _blockedNames.Contains(friendName)
                        ? LangManager.Get("menu_friends_blocked_suffix")
                        : UIStrings.EmptyString;

                    // The label is the name followed by the online or offline suffix, then the
                    // blocked suffix or nothing. For example, a blocked friend who is online reads
                    // as name + online suffix + blocked suffix.
                    string itemLabel = friendName + favSuffix + blockSuffix;
                    // The row's action is OpenManagedFriend with the bare name, without the
                    // suffixes, so the handler gets back the exact list entry.
                    string actionId = UIMenuActions.OpenManagedFriend + friendName;

                    menu.AddItem(itemLabel, UIStrings.EmptyString, actionId, false);
                }
            }
        }

        // Back is added after the list in every scope, so it is always the last row.
        menu.AddItem(LangManager.Get(UIStrings.Back), LangManager.Get(UIStrings.HintBack), UIMenuActions.CloseMenuBack, false);

        // A reload passes false as OpenGameMenu's second argument, and a first open passes true.
        OpenGameMenu(menu, !isReload, true);
    }

    /// <summary>
    /// Lists the three scopes as rows. Its Back row leads to ShowFriendManagerMenu without touching
    /// _friendManagerScope, so the previous scope is shown again.
    /// </summary>
    void ShowFriendManagerCategoryMenu()
    {
        var menu = new GameMenu(LangManager.Get(UIStrings.FriendManagerCategories));
        menu.AddItem(LangManager.Get(UIStrings.FriendManagerCategoryFriendsLabel), UIStrings.EmptyString, UIMenuActions.FriendManagerCategoryFriends, false);
        menu.AddItem(LangManager.Get(UIStrings.FriendManagerCategoryServerRequestsLabel), UIStrings.EmptyString, UIMenuActions.FriendManagerCategoryServerRequests, false);
        menu.AddItem(LangManager.Get(UIStrings.FriendManagerCategoryAccountRequestsLabel), UIStrings.EmptyString, UIMenuActions.FriendManagerCategoryAccountRequests, false);
        menu.AddItem(LangManager.Get(UIStrings.Back), LangManager.Get(UIStrings.HintBack), UIMenuActions.BackFromFriendManagerCategories, false);
        OpenGameMenu(menu, true, true);
    }

    /// <summary>
    /// Opens the options for one friend. Each row's action id ends in the friend's name, so the
    /// handlers need no other state to know who the row is about.
    /// </summary>
    void ShowManagedFriendOptions(string friendName)
    {
        var menu = new GameMenu(LangManager.Get(UIStrings.ManagedFriendOptionsTitle) + UIStrings.TitleNameSeparator + friendName) { ToggleAction = UIMenuActions.ToggleBackFriends };
        menu.AddItem(LangManager.Get(UIStrings.FriendListDirectMessage), UIStrings.EmptyString, UIMenuActions.ManagedFriendDirectMessage + friendName, false);
        menu.AddItem(LangManager.Get(UIStrings.ViewProfilePlayerOptions), UIStrings.EmptyString, UIMenuActions.ManagedFriendViewProfile + friendName, false);
        menu.AddItem(LangManager.Get(UIStrings.PartyInvitePlayerOptions), UIStrings.EmptyString, UIMenuActions.ManagedFriendPartyInvite + friendName, false);
        // Only one of Block or Unblock is offered, chosen by whether the name is in _blockedNames.
        if (_blockedNames.Contains(friendName))
        {
            menu.AddItem(LangManager.Get(UIStrings.Unblock), UIStrings.EmptyString, UIMenuActions.ManagedFriendUnblock + friendName, false);
        }
        else
        {
            menu.AddItem(LangManager.Get(UIStrings.BlockPlayerOptions), UIStrings.EmptyString, UIMenuActions.ManagedFriendBlock + friendName, false);
        }
        // The force-reply row does nothing at once. It opens HideForceReplyPrompt, and only that
        // prompt's Yes sends a packet.
        menu.AddItem(LangManager.Get(UIStrings.ManagedFriendHideForceReply), UIStrings.EmptyString, UIMenuActions.OpenHideForceReplyPrompt + friendName, false);
        // BackFromManagedFriendOptions carries no name. It rebuilds the manager menu with the
        // current scope.
        menu.AddItem(LangManager.Get(UIStrings.Back), LangManager.Get(UIStrings.HintBack), UIMenuActions.BackFromManagedFriendOptions, false);
        OpenGameMenu(menu, true, true);
    }

    /// <summary>
    /// The options menu for an account-request entry. It shares its title format and Back action
    /// with ShowManagedFriendOptions but offers only Unblock.
    /// </summary>
    void ShowManagedBlockedOptions(string name)
    {
        var menu = new GameMenu(LangManager.Get(UIStrings.ManagedFriendOptionsTitle) + UIStrings.TitleNameSeparator + name) { ToggleAction = UIMenuActions.ToggleBackFriends };
        menu.AddItem(LangManager.Get(UIStrings.Unblock), UIStrings.EmptyString, UIMenuActions.ManagedFriendUnblock + name, false);
        menu.AddItem(LangManager.Get(UIStrings.Back), LangManager.Get(UIStrings.HintBack), UIMenuActions.BackFromManagedFriendOptions, false);
        OpenGameMenu(menu, true, true);
    }

    /// <summary>
    /// Tries the prompt handler, then the menu handler, then the player-options handler. The first
    /// one that returns true ends the search. False means none of the three recognised the action,
    /// so the caller can try other handlers.
    /// </summary>
    private bool HandleFriendManagerAction(string action)
    {
        if (HandleFriendPromptAction(action))
        {
            return true;
        }
        if (HandleFriendManagerMenuAction(action))
        {
            return true;
        }
        if (HandlePlayerOptionsAction(action))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles actions coming from the friend prompts. Most branches read the name as field [1] of
    /// Split('|'). That gives the whole name only when the prefix holds exactly one '|', at its
    /// end, and the name holds none. For example, a prefix ending in '|' followed by a name splits
    /// into the prefix text and the name.
    /// </summary>
    private bool HandleFriendPromptAction(string action)
    {
        if (action.StartsWith(UIMenuActions.ManagedFriendRequestAccept))
        {
            string name = action.Split('|')[1];
            CloseMenu(true);
            AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(UIStrings.FriendRequestAccepted));
            // The accept is announced to the screen reader before the packet is sent, so the
            // feedback does not wait for a server reply.
            NetworkManager.SendPacket(ClientOutboundActions.FriendRequestAccept + name, 0, true);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendAdd))
        {
            string name = action.Split('|')[1];
            CloseMenu(true);
            AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(UIStrings.FriendAdded) + UIStrings.Space + name);
            // The name is added to _friendNames at once, so the Friends scope shows it on the next
            // rebuild. The Contains guard keeps a repeated add from listing the name twice.
            if (!_friendNames.Contains(name))
            {
                _friendNames.Add(name);
            }
            NetworkManager.SendPacket(ClientOutboundActions.FriendAdd + name, 0, true);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendRequestDecline))
        {
            CloseMenu(true);
            // A decline id without the delimiter only closes the menu and sends nothing. With the
            // delimiter, the name in field [1] is declined.
            if (action.Contains(UIStrings.ActionDelimiter))
            {
                string name = action.Split('|')[1];
                NetworkManager.SendPacket(ClientOutboundActions.FriendRequestDecline + name, 0, true);
            }
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendRequestCancel))
        {
            string name = action.Split('|')[1];
            CloseMenu(true);
            AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(ClientOutboundActions.FriendRequestCancel + name, 0, true);
            return true;
        }
        // Dismiss is checked by prefix, so any id that starts with it just closes the menu.
        if (action.StartsWith(UIMenuActions.ManagedFriendPromptDismiss))
        {
            CloseMenu(true);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendPromptBack))
        {
            // Going back does not call CloseMenu first. ShowManagedFriendOptions opens the options
            // menu for the name carried in the id.
            string name = action.Split('|')[1];
            ShowManagedFriendOptions(name);
            return true;
        }
        if (action.StartsWith(UIMenuActions.PromptYesToggleForceReply))
        {
            string name = action.Split('|')[1];
            CloseMenu(true);
            AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(ClientOutboundActions.ToggleForceReply + name, 0, true);
            return true;
        }
        // Answering No sends no packet and goes back to that friend's options menu.
        if (action.StartsWith(UIMenuActions.PromptNoToggleForceReply))
        {
            string name = action.Split('|')[1];
            ShowManagedFriendOptions(name);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles the rows of the manager, category and option menus. Exact-match ids are compared
    /// with ==, and ids that carry a name are matched with StartsWith and then parsed.
    /// </summary>
    private bool HandleFriendManagerMenuAction(string action)
    {
        if (action == UIMenuActions.RefreshManagedFriendLists)
        {
            AudioManager.Play2D(SoundPaths.SfxTextEntryOpen, 1f, false, SoundGroup.Sfx);
            SemanticProperties.SetDescription(age, LangManager.Get(UIStrings.FriendManagerNameEntryHint));
            // Opens the text entry with an empty initial text. SubmitManagedFriendName receives
            // what is submitted, and the entry is given int.MaxValue as its last argument.
            ShowTextInput(LangManager.Get(UIStrings.FriendManagerRefreshLists), LangManager.Get(UIStrings.FriendManagerNameEntryHint), UIStrings.EmptyString, false, SubmitManagedFriendName, null, null, int.MaxValue);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendPartyInvite))
        {
            // Substring takes everything after the prefix. So, unlike the Split-based branches, a
            // name that contains '|' is kept whole here.
            string friendName = action.Substring(UIMenuActions.ManagedFriendPartyInvite.Length);
            CloseMenu(true);
            // Without a party (_isInParty false), the create-party prompt opens with _newPartySetting1 reset to 0 and _newPartySetting2
            // set to 4 before the invite target is passed on. When a party exists, the invite is
            // sent here only if _isPartyLeader is set. Otherwise the menu just closes.
            if (!_isInParty)
            {
                _newPartySetting1 = 0;
                _newPartySetting2 = 4;
                ShowCreatePartyPrompt(friendName, false);
            }
            else if (_isPartyLeader)
            {
                AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get(UIStrings.PartyInviteSent));
                NetworkManager.SendPacket(ClientOutboundActions.PartyInvite + friendName, 0, true);
            }
            return true;
        }
        if (action == UIMenuActions.StartEmailFriendRequest)
        {
            ShowFriendManagerCategoryMenu();
            return true;
        }
        if (action.StartsWith(UIMenuActions.FriendManagerCategoryPrefix))
        {
            // The category action carries the new scope in its second field. It is stored in _friendManagerScope
            // before the rebuild, because ShowFriendManagerMenu reads _friendManagerScope for both its title and
            // its list.
            _friendManagerScope = action.Split('|')[1];
            ShowFriendManagerMenu(false);
            return true;
        }
        if (action == UIMenuActions.BackFromFriendManagerCategories)
        {
            ShowFriendManagerMenu(false);
            return true;
        }
        if (action.StartsWith(UIMenuActions.OpenManagedFriend))
        {
            // The name from the list row is passed on as it is, so the options menu and every
            // action it builds refer to that same entry.
            string friendName = action.Split('|')[1];
            ShowManagedFriendOptions(friendName);
            return true;
        }
        if (action.StartsWith(UIMenuActions.OpenFriendAccountRequest))
        {
            string name = action.Split('|')[1];
            ShowManagedBlockedOptions(name);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendDirectMessage))
        {
            string friendName = action.Split('|')[1];
            // The menu is closed before the whisper chat opens for the friend.
            CloseMenu(true);
            OpenWhisperChatForTarget(friendName);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendViewProfile))
        {
            // The profile opens without CloseMenu being called first.
            ShowPlayerProfile(action.Split('|')[1]);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendBlock))
        {
            string friendName = action.Split('|')[1];
            // This path passes true to ShowBlockPrompt. The player-options path below passes
            // false.
            ShowBlockPrompt(friendName, true);
            return true;
        }
        if (action.StartsWith(UIMenuActions.ManagedFriendUnblock))
        {
            string name = action.Split('|')[1];
            CloseMenu(true);
            AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
            // The unblock is only sent to the server, and _blockedNames is not changed here.
            NetworkManager.SendPacket(ClientOutboundActions.FriendUnblock + name, 0, true);
            return true;
        }
        if (action.StartsWith(UIMenuActions.OpenHideForceReplyPrompt))
        {
            string friendName = action.Split('|')[1];
            HideForceReplyPrompt(friendName);
            return true;
        }
        if (action == UIMenuActions.BackFromManagedFriendOptions)
        {
            // Returns to the manager list in the scope that was open before the options menu.
            ShowFriendManagerMenu(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles player-option actions. The first four branches get the name with Replace, which
    /// removes the prefix wherever it appears in the id, not only at the start.
    /// </summary>
    private bool HandlePlayerOptionsAction(string action)
    {
        if (action.StartsWith(UIMenuActions.PlayerOptionsMessage))
        {
            string playerName = action.Replace(UIMenuActions.PlayerOptionsMessage, UIStrings.EmptyString);
            CloseMenu(true);
            ShowPlayerMessageMenu(playerName);
            return true;
        }
        if (action.StartsWith(UIMenuActions.PlayerOptionsFriendRequest))
        {
            string playerName = action.Replace(UIMenuActions.PlayerOptionsFriendRequest, UIStrings.EmptyString);
            CloseMenu(true);
            SendFriendRequestTo(playerName);
            return true;
        }
        if (action.StartsWith(UIMenuActions.PlayerOptionsPartyInvite))
        {
            string playerName = action.Replace(UIMenuActions.PlayerOptionsPartyInvite, UIStrings.EmptyString);
            CloseMenu(true);
            // Without a party, the create-party prompt opens with the same two setting values the
            // managed-friend invite uses. Once in a party, the invite packet is sent at once.
            if (!_isInParty)
            {
                _newPartySetting1 = 0;
                _newPartySetting2 = 4;
                ShowCreatePartyPrompt(playerName, false);
            }
            else
            {
                AudioManager.Play2D(SoundPaths.SfxMenuConfirm, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get(UIStrings.PartyInviteSent));
                NetworkManager.SendPacket(ClientOutboundActions.PartyInvite + playerName, 0, true);
            }
            return true;
        }
        if (action.StartsWith(UIMenuActions.PlayerOptionsBlock))
        {
            string playerName = action.Replace(UIMenuActions.PlayerOptionsBlock, UIStrings.EmptyString);
            CloseMenu(true);
            ShowBlockPrompt(playerName, false);
            return true;
        }
        if (action.StartsWith(UIMenuActions.PlayerOptionsSelection))
        {
            // This id must have at least four '|'-separated fields: the prefix, the player, the
            // option and the value, in that order.
            string[] parts = action.Split('|');
            string playerName = parts[1];
            string option = parts[2];
            string value = parts[3];
            CloseMenu(true);
            HandlePlayerOptionSelection(playerName, option, value);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the character sheet: read-only stat rows, then the free-point row, the five attribute
    /// rows, an optional confirm row and Back. A first open starts a new allocation. A reload keeps
    /// the pending counters and the cursor position, so each adjustment step can rebuild the sheet
    /// without losing work.
    /// </summary>
    void ShowExpMenu(bool isReload)
    {
        // The counters are reset on a first open, and also on a reload whenever vm is null.
        if (!isReload || vm == null)
        {
            _pendingStrPoints = 0;
            _pendingDexPoints = 0;
            _pendingIntPoints = 0;
            _pendingVitPoints = 0;
            _pendingStmPoints = 0;
            // The free pool starts from the server's StatusPoints. From then on, adjustments move
            // points between this pool and the pending counters until the sheet is opened fresh
            // again.
            _freeStatusPoints = PlayerController.StatusPoints;
        }

        // The current index is read before OpenGameMenu replaces the menu, so it can be restored
        // afterwards.
        int sel = isReload && vm != null ? vm.CurrentIndex : 0;

        GameMenu menu = new GameMenu(LangManager.Get(UIStrings.GameMenuCharacter)) { ToggleAction = UIMenuActions.ToggleBackAttributesMenu };

        // Every row in the read-only section uses AttributesNoop, so choosing it does nothing.
        // Faction, gender and name colour are localized through LangManager keys taken from
        // PlayerController values.
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsName) + UIStrings.Space + PlayerController.CharName +
             UIStrings.NameClassOpen + ClientItemManager.ClassDisplayName(PlayerController.ClassName) + UIStrings.NameClassClose +
             LangManager.Get(UIStrings.CharacterDetailsPlayerId) + UIStrings.Space + PlayerController.PlayerId + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsFaction) + UIStrings.Space + LangManager.Get(PlayerController.Faction) + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsGender) + UIStrings.Space + LangManager.Get(PlayerController.Gender) + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsLevel) + UIStrings.Space + PlayerController.Level, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);

        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsExperience) + UIStrings.Space + PlayerController.Exp + UIStrings.Separator + PlayerController.MaxExp + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsKarma) + UIStrings.Space + PlayerController.Karma, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);

        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsHealth) + UIStrings.Space + PlayerController.Hp + UIStrings.Separator + PlayerController.MaxHp + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsMana) + UIStrings.Space + PlayerController.Mp + UIStrings.Separator + PlayerController.MaxMp + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsStamina) + UIStrings.Space + PlayerController.Sp + UIStrings.Separator + PlayerController.MaxSp, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);

        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsAttackWithWeapon) + UIStrings.Space + PlayerController.MinAtk + UIStrings.RangeSeparator + PlayerController.MaxAtk + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsAttackWithSpell) + UIStrings.Space + PlayerController.MinMatk + UIStrings.RangeSeparator + PlayerController.MaxMatk, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);

        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsDefenseWithWeapon) + UIStrings.Space + PlayerController.Def + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsDefenseWithSpell) + UIStrings.Space + PlayerController.Mdef, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsAccuracy) + UIStrings.Space + PlayerController.Acc + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsEvasion) + UIStrings.Space + PlayerController.Eva, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsPhysicalDamageReduction) + UIStrings.Space + PlayerController.CritPct + UIStrings.MenuDamageReductionSeparator +
             LangManager.Get(UIStrings.CharacterDetailsCriticalDefense) + UIStrings.Space + PlayerController.CritDefPct + UIStrings.MenuDamageReductionSeparator +
             LangManager.Get(UIStrings.CharacterDetailsArmorPenetration) + UIStrings.Space + PlayerController.ArmorPenPct + UIStrings.StatValueSuffix, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsNameColor) + UIStrings.Space +
             LangManager.Get(UIStrings.NameColorKeyPrefix + PlayerController.NameColor) + UIStrings.DetailsSeparator +
             LangManager.Get(UIStrings.CharacterDetailsPK) + UIStrings.Space +
             LangManager.Get(PlayerController.PkMode ? UIStrings.CharacterDetailsEnabled : UIStrings.CharacterDetailsDisabled), UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsResistance), UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsResistanceHeat) + UIStrings.Space + PlayerController.ResHeat + UIStrings.MenuDamageReductionSeparator +
             LangManager.Get(UIStrings.CharacterDetailsResistanceCold) + UIStrings.Space + PlayerController.ResCold + UIStrings.StatValueSuffix, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsResistanceElectric) + UIStrings.Space + PlayerController.ResElectric + UIStrings.MenuDamageReductionSeparator +
             LangManager.Get(UIStrings.CharacterDetailsResistanceChemical) + UIStrings.Space + PlayerController.ResChemical + UIStrings.StatValueSuffix, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        menu.AddItem(LangManager.Get(UIStrings.CharacterDetailsResistanceStatus) + UIStrings.Space + PlayerController.ResStatus + UIStrings.StatValueSuffix, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);
        // Shows the pool left after the pending allocations, not PlayerController.StatusPoints.
        menu.AddItem(UIStrings.AttributePointsPrefix + LangManager.Get(UIStrings.StatusPointsLabel) + UIStrings.Space + _freeStatusPoints + UIStrings.StatusPointsSuffix, UIStrings.EmptyString, UIMenuActions.AttributesNoop, false);

        // Any pending counter above zero counts as a change. That decides whether the attribute
        // rows get a hint and what the confirm row is given.
        bool hasChanges = _pendingStrPoints > 0 || _pendingDexPoints > 0 || _pendingIntPoints > 0 || _pendingVitPoints > 0 || _pendingStmPoints > 0;
        // The five attribute rows get the allocate hint only when there are points to spend or
        // points to take back.
        string statusHint = _freeStatusPoints > 0 || hasChanges ? LangManager.Get(UIStrings.StatusPointsAllocateHint) : UIStrings.EmptyString;

        // A pending amount is shown inside the open and close markers only when it is above zero.
        // For example, 2 pending points on STR add the open marker, 2 and the close marker after
        // the current value.
        menu.AddItem(LangManager.Get(UIStrings.StrAttribute) + UIStrings.Space + PlayerController.Pow + UIStrings.Space + (_pendingStrPoints > 0 ? UIStrings.PendingPointsOpen + _pendingStrPoints + UIStrings.PendingPointsClose : UIStrings.EmptyString), statusHint, UIMenuActions.CharacterDetailsStrBinary, false);
        menu.AddItem(LangManager.Get(UIStrings.DexAttribute) + UIStrings.Space + PlayerController.Dex + UIStrings.Space + (_pendingDexPoints > 0 ? UIStrings.PendingPointsOpen + _pendingDexPoints + UIStrings.PendingPointsClose : UIStrings.EmptyString), statusHint, UIMenuActions.CharacterDetailsDexBinary, false);
        menu.AddItem(LangManager.Get(UIStrings.IntAttribute) + UIStrings.Space + PlayerController.Int + UIStrings.Space + (_pendingIntPoints > 0 ? UIStrings.PendingPointsOpen + _pendingIntPoints + UIStrings.PendingPointsClose : UIStrings.EmptyString), statusHint, UIMenuActions.CharacterDetailsIntBinary, false);
        menu.AddItem(LangManager.Get(UIStrings.VitAttribute) + UIStrings.Space + PlayerController.Vit + UIStrings.Space + (_pendingVitPoints > 0 ? UIStrings.PendingPointsOpen + _pendingVitPoints + UIStrings.PendingPointsClose : UIStrings.EmptyString), statusHint, UIMenuActions.CharacterDetailsVitBinary, false);
        menu.AddItem(LangManager.Get(UIStrings.StmAttribute) + UIStrings.Space + PlayerController.Stm + UIStrings.Space + (_pendingStmPoints > 0 ? UIStrings.PendingPointsOpen + _pendingStmPoints + UIStrings.PendingPointsClose : UIStrings.EmptyString), statusHint, UIMenuActions.CharacterDetailsStmBinary, false);

        // The confirm row appears when the player has status points or there are pending changes.
        // Its last argument is true only when nothing is pending.
        if (PlayerController.StatusPoints > 0 || hasChanges)
        {
            menu.AddItem(LangManager.Get(UIStrings.ConfirmAllocation), LangManager.Get(UIStrings.HintConfirmAllocation), UIMenuActions.ExpTransferConfirmAttributes, !hasChanges);
        }

        menu.AddItem(LangManager.Get(UIStrings.Back), LangManager.Get(UIStrings.HintBack), UIMenuActions.CloseMenuBack, false);

        // Adjust input on this menu goes to AdjustExpMenuValue.
        menu.OnAdjust = AdjustExpMenuValue;
        // A reload passes false for both flags, and a first open passes true for both.
        OpenGameMenu(menu, !isReload, !isReload);
        if (isReload && vm != null)
        {
            // The restored index is capped at the last item because the confirm row is
            // conditional, so the item count can change between builds. For example, an index of
            // 19 in a rebuilt menu with 19 items lands on 18.
            vm.CurrentIndex = Math.Min(sel, vm.Items.Count - 1);
            AnnounceCurrentItemAsync();
        }
    }

    /// <summary>
    /// Moves one point for one attribute. expAction names the attribute, and previousAction gives
    /// the direction. At most one counter moves per call, and the sheet is rebuilt only when
    /// something moved.
    /// </summary>
    void AdjustExpSliderValue(string expAction, string previousAction)
    {
        bool changed = false;

        // Both the decrease action and MinMapExpSlider move one point out of the free pool (_freeStatusPoints)
        // into the pending counter for the chosen attribute. The pool check keeps _freeStatusPoints from going
        // below zero, so the pending total plus _freeStatusPoints always equals the StatusPoints captured when
        // the sheet was opened.
        if (previousAction == UIMenuActions.AdjustExpSliderDecrease || previousAction == UIMenuActions.MinMapExpSlider)
        {
            if (_freeStatusPoints > 0)
            {
                if (expAction == UIMenuActions.AdjustStr) _pendingStrPoints++;
                else if (expAction == UIMenuActions.AdjustDex) _pendingDexPoints++;
                else if (expAction == UIMenuActions.AdjustInt) _pendingIntPoints++;
                else if (expAction == UIMenuActions.AdjustVit) _pendingVitPoints++;
                else if (expAction == UIMenuActions.AdjustStm) _pendingStmPoints++;
                else return;
                // _freeStatusPoints drops only when an attribute counter was raised; any other row spends nothing.
                _freeStatusPoints--;
                changed = true;
            }
            else
            {
                // With the pool empty, the toggle sound plays and nothing changes.
                AudioManager.Play2D(SoundPaths.SfxItemToggle, 1f, false, SoundGroup.Sfx);
            }
        }
        else if (previousAction == UIMenuActions.AdjustExpSliderIncrease || previousAction == UIMenuActions.MinMapExpSliderBack)
        {
            // In this direction, an unknown expAction matches no branch. hasPoints stays false, so
            // it also plays the toggle sound.
            bool hasPoints = false;
            if (expAction == UIMenuActions.AdjustStr && _pendingStrPoints > 0) { _pendingStrPoints--; hasPoints = true; }
            else if (expAction == UIMenuActions.AdjustDex && _pendingDexPoints > 0) { _pendingDexPoints--; hasPoints = true; }
            else if (expAction == UIMenuActions.AdjustInt && _pendingIntPoints > 0) { _pendingIntPoints--; hasPoints = true; }
            else if (expAction == UIMenuActions.AdjustVit && _pendingVitPoints > 0) { _pendingVitPoints--; hasPoints = true; }
            else if (expAction == UIMenuActions.AdjustStm && _pendingStmPoints > 0) { _pendingStmPoints--; hasPoints = true; }

            // hasPoints is set only when a counter really dropped. This keeps _freeStatusPoints from growing
            // beyond what was handed out. For example, if STR has 2 pending and _freeStatusPoints is 3, one step
            // gives STR 1 pending and _freeStatusPoints 4.
            if (hasPoints)
            {
                _freeStatusPoints++;
                changed = true;
            }
            else
            {
                AudioManager.Play2D(SoundPaths.SfxItemToggle, 1f, false, SoundGroup.Sfx);
            }
        }

        // The rebuild calls ShowExpMenu(true), which keeps the counters only while vm is non-null.
        // With vm null, the rebuild resets them and refills the pool from StatusPoints.
        if (changed)
        {
            ShowExpMenu(true);
            // UpdateAdjustValue runs after the rebuild, so it works on the newly built menu.
            UpdateAdjustValue();
        }
    }
}
