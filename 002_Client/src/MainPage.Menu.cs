/*
 * Builds, shows, announces and closes the overlay game menus, and routes the menu action ids they
 * produce. OnMenuItemClicked sends each id to a registered handler, to the notice handler, or to
 * one of the screens opened by the built-in switch. OpenGameMenu and CloseGameMenu share
 * _activeGameMenu, the overlay visibility, the input mode and the overlay z-order; every menu
 * built here is shown through OpenGameMenu. The duel screen keeps its settings in fields and is
 * rebuilt after each change. The inventory screen keeps the selected equipment slot in static
 * indexes, so a rebuild can keep the cursor where it was.
 */
using Client.Utility;
using Microsoft.Maui.Controls.Shapes;
using Constants = Client.Utility.Constants;

namespace Client;

public partial class MainPage
{
    
    /// <summary>
    /// Resolves an action id in a fixed order: the _menuActionHandlers table first, then
    /// HandleNoticeMenuAction, then the built-in switch. An id that none of these match is ignored.
    /// </summary>
    private void OnMenuItemClicked(string actionId)
    {
        NotifyMenuInteraction();

        // A registered handler wins over the switch below, so registering an id that is also a
        // switch case replaces the built-in behaviour for that id.
        if (_menuActionHandlers.TryGetValue(actionId, out Action<MainPage>? handler))
        {
            handler(this);
            return;
        }
        if (HandleNoticeMenuAction(actionId)) return;

        // The id is upper-cased before it is compared, so a case label can only match if its
        // constant is upper-case.
        switch (actionId.ToUpper())
        {
            case Constants.MENU_ACTION_ESCAPE:
                ToggleEscapeMenu(false);
                break;

            case Constants.MENU_ACTION_INVENTORY:
                OpenInventoryMenu();
                break;

            case Constants.MENU_ACTION_LEVELUP:
                OpenLevelUpMenu(false);
                break;

            case Constants.MENU_ACTION_CASHSHOP:
                OpenCashShop();
                break;

            case Constants.MENU_ACTION_LOGOUT:
                // Logout sends the quit request reliably before the delay overlay is shown; the
                // overlay ends the session a moment later, once the request has gone out.
                NetworkManager.SendPacket(PacketHelper.CreateQuitRequestString(), 0, true);
                ShowLogoutDelayOverlay(false);
                break;

            case Constants.MENU_ACTION_GAMEOPTION:
                OpenGameOptionsMenu(false);
                break;

            case Constants.MENU_ACTION_CONFIRM_QUIT:
                ReturnToTitle(false);
                break;

            case Constants.MENU_ACTION_MAP_NAV:
                OpenWorldMapMenu(false);
                break;

            case Constants.MENU_ACTION_MAP:
                OpenMapNavigationMenu(false);
                break;
        }
    }

    /// <summary>
    /// Reports whether the given menu already shows the screen that actionId opens. A null menu or
    /// an empty id gives false. A matching ToggleAction, compared without regard to case, is
    /// enough. Otherwise the menu's title is compared with the localized title for that action. For
    /// LEVELUP, a title that starts with the points-left text also counts, so a stats title
    /// followed by a number still matches.
    /// </summary>
    private bool IsActiveExclusiveMenu(GameMenu? menu, string actionId)
    {
        if (menu == null || string.IsNullOrEmpty(actionId)) return false;

        if (!string.IsNullOrEmpty(menu.ToggleAction) &&
            menu.ToggleAction.Equals(actionId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        switch (actionId.ToUpper())
        {
            case Constants.MENU_ACTION_MAP:
                return menu.Title == LangManager.Get(Constants.MENU_TITLE_MAP);

            case Constants.MENU_ACTION_LEVELUP:
                return menu.Title == LangManager.Get(Constants.MENU_TITLE_STATS) ||
                       menu.Title == LangManager.Get(Constants.MENU_TITLE_STATS_ERROR) ||
                       menu.Title.StartsWith(LangManager.Get(Constants.MENU_TITLE_STATS_POINTS_LEFT));

            case Constants.MENU_ACTION_INVENTORY:
                // The inventory screen built in OpenInventoryMenu gives each item row an action
                // that starts with the inspect prefix. Because of that, a menu with any such row
                // counts as the inventory, even if its title differs.
                return menu.Title == LangManager.Get(Constants.MENU_TITLE_INVENTORY) ||
                       menu.Items.Any(item => item.Action?.StartsWith(Constants.MENU_ACTION_INSPECT_ITEM_PREFIX) == true);

            case Constants.MENU_ACTION_ESCAPE:
                return menu.Title == LangManager.Get(Constants.MENU_TITLE_ESC);

            case Constants.MENU_ACTION_MAP_NAV:
                return menu.Title.StartsWith(LangManager.Get(Constants.MENU_TITLE_MAP_NAV)) ||
                       menu.Title.StartsWith(LangManager.Get(Constants.MENU_TITLE_MAP_NAV_WORLD)) ||
                       menu.Title == LangManager.Get(Constants.MENU_TITLE_MAP_LOADING);

            default:
                return false;
        }
    }

    /// <summary>
    /// Returns true while any dialog is visible, chat is active, or any of the listed text entries
    /// has focus. A control that is null counts as hidden and unfocused.
    /// </summary>
    private bool IsAnyDialogVisible()
    {
        return (AnswerDialog?.IsVisible ?? false) ||
               (AlertDialog?.IsVisible ?? false) ||
               (RequestDialog?.IsVisible ?? false) ||
               (TradeDialog?.IsVisible ?? false) ||
               (PasswordDialog?.IsVisible ?? false) ||
               _isChatting ||
               (AdiEntry?.IsFocused ?? false) ||
               (HChatEntry?.IsFocused ?? false) ||
               (QuestReqEntry?.IsFocused ?? false) ||
               (QuestReqAmountEntry?.IsFocused ?? false) ||
               (AlertDialogInput?.IsFocused ?? false) ||
               (PasswordDialogInput?.IsFocused ?? false) ||
               (RequestDialogInput?.IsFocused ?? false) ||
               (TradeAmountEntry?.IsFocused ?? false) ||
               (NpcEntry?.IsFocused ?? false) ||
               (NameEntry?.IsFocused ?? false);
    }

    /// <summary>
    /// Makes the menu the active one and shows it. While the connection is lost, only the
    /// connection-lost menu may open. While the server-message UI is locked and its menu is active,
    /// no other menu can replace it. A strict modal request hides the dim backdrop; every other
    /// menu shows it. The method then moves input out of game mode, redraws the rows, shows the
    /// overlay, and may play a sound and announce the menu.
    /// </summary>
    private void OpenGameMenu(GameMenu? menu, bool playSound = true, bool announce = true)
    {
        if (ConnectionLost && _connectionLostMenu != null && menu != _connectionLostMenu)
        {
            return;
        }

        if (_isServerMessageUiLocked && _serverMessageCenterMenu is not null && _activeGameMenu == _serverMessageCenterMenu && menu != _serverMessageCenterMenu)
        {
            return;
        }

        _activeGameMenu = menu;

        if (_activeGameMenu != null && _activeGameMenu.IsStrictModalRequest)
        {
            if (GameMenuDimOverlay != null) GameMenuDimOverlay.IsVisible = false;
            ApplyGameMenuMirroredState(GameMenuDimOverlay, false);
        }
        else
        {
            if (GameMenuDimOverlay != null) GameMenuDimOverlay.IsVisible = true;
            ApplyGameMenuMirroredState(GameMenuDimOverlay, true);
        }

        _activeGameMenu.IsActive = true;
        InputManager.IsGameMode = false;
        RefreshGameMenuOverlayVisuals();
        GameMenuOverlay!.IsVisible = true;

        if (playSound)
        {
            // Throttles the cursor sound to at most one every 200 ms. For example, opens at 1000
            // and 1150 ms play the sound once; another open at 1200 ms plays it again.
            long now = Environment.TickCount64;
            if (now - _lastGameMenuNavSoundTime >= 200)
            {
                _lastGameMenuNavSoundTime = now;
                AudioManager.Play2D(Constants.SOUND_CURSOR, group: SoundGroup.Sfx);
            }
        }

        // The announcement is the title, then the selected item's name, then its description if it
        // has one, joined with TTS_DELIMITER. CurrentIndex must be a valid index into Items when
        // the list is not empty.
        string currentSpeech = _activeGameMenu.Title;
        if (_activeGameMenu.Items.Count > 0)
        {
            var selectedItem = _activeGameMenu.Items[_activeGameMenu.CurrentIndex];
            currentSpeech += Constants.TTS_DELIMITER + selectedItem.Name;
            if (!string.IsNullOrEmpty(selectedItem.Description))
                currentSpeech += Constants.TTS_DELIMITER + selectedItem.Description;
        }

        if (announce) ScreenReader.Announce(currentSpeech);
    }

    /// <summary>
    /// Closes the active menu, unless ShouldPreventGameMenuClose says not to or the locked
    /// server-message menu is active. The method first decides the input mode from the menu's
    /// title, then clears the active menu and hides the overlay and backdrop. About 100 ms later it
    /// restores the overlay z-order.
    /// </summary>
    private void CloseGameMenu(bool playSound = true)
    {
        if (ShouldPreventGameMenuClose())
            return;

        if (_isServerMessageUiLocked && _serverMessageCenterMenu is not null && _activeGameMenu == _serverMessageCenterMenu)
            return;

        bool shouldForceGameMode = false;
        if (_activeGameMenu != null)
        {
            // Region-select, map-navigation, map-loading, warp and upper-cased region-select
            // titles return the player straight to game mode. This does not happen while the
            // client waits for input or chat is active.
            if (_activeGameMenu.Title == LangManager.Get(Constants.MENU_TITLE_RSEL) ||
                _activeGameMenu.Title == LangManager.Get(Constants.MENU_TITLE_MAP_NAV) ||
                _activeGameMenu.Title == LangManager.Get(Constants.MENU_TITLE_MAP_LOADING) ||
                _activeGameMenu.Title == LangManager.Get(Constants.MENU_TITLE_RSEL).ToUpper() ||
                _activeGameMenu.Title == LangManager.Get(Constants.MENU_TITLE_WARP).ToUpper())
            {
                if (!_isAppleWaitingForInput && !_isChatting)
                {
                    shouldForceGameMode = true;
                }
            }
        }

        if (_activeGameMenu != null)
        {
            _activeGameMenu.IsActive = false;
            _activeGameMenu = null;
        }

        GameMenuOverlay!.IsVisible = false;

        if (GameMenuDimOverlay != null) GameMenuDimOverlay.IsVisible = false;
        ApplyGameMenuMirroredState(GameMenuDimOverlay, false);

        // Forced titles go through SetGameMode. An unknown frame that is visible, a pending input
        // or active chat keeps input out of game mode. In every other case the player gets game
        // mode back.
        if (shouldForceGameMode)
        {
            InputManager.IsGameMode = false;
            SetGameMode(true, null);
        }
        else if (AdiUnknownFrame.IsVisible || _isAppleWaitingForInput || _isChatting)
        {
            InputManager.IsGameMode = false;
        }
        else
        {
            InputManager.IsGameMode = true;
        }

        if (playSound)
            AudioManager.Play2D(Constants.SOUND_CLOSE_MENU, group: SoundGroup.Sfx);

        // The continuation runs off the UI thread, so each overlay change is passed to the main
        // thread. While the connection is lost and its overlays are up, the connection-lost
        // overlays are shown again if GameMenu.Stack is empty and the message center is hidden. If
        // the stack is not empty, the top menu's overlay is raised to 400. Otherwise the default
        // order is restored: the game menu overlay at 450, above the bottom overlay at 400.
        Task.Delay(100).ContinueWith(_ =>
        {
            if (ConnectionLost && _connectionLostOverlaysVisible)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var topMenu = GameMenu.Stack.LastOrDefault();
                    if (topMenu == null)
                    {
                        if (ConnectionLost && MessageCenterOverlay?.IsVisible == false)
                        {
                            ShowConnectionLostOverlays(isInitialShow: false);
                        }
                    }
                    else if (topMenu.IsBottomAnchored)
                    {
                        BottomMenuOverlay!.ZIndex = 400;
                    }
                    else
                    {
                        GameMenuOverlay!.ZIndex = 400;
                    }
                });
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    GameMenuOverlay!.ZIndex = 450;
                    BottomMenuOverlay!.ZIndex = 400;
                });
            }
        });
    }

    /// <summary>
    /// Rebuilds every row from nothing on each call, so any change to Items or CurrentIndex needs a
    /// new call. The selected row gets a cyan border, a lighter background and bold yellow text. A
    /// disabled item's text is grey whether or not it is selected. Nothing is drawn when no menu is
    /// active.
    /// </summary>
    private void RefreshGameMenuOverlayVisuals()
    {
        if (_activeGameMenu == null) return;

        GameMenuTitle!.Text = _activeGameMenu.Title.ToUpper();
        GameMenuItemsContainer!.Children.Clear();

        for (int i = 0; i < _activeGameMenu.Items.Count; i++)
        {
            var item = _activeGameMenu.Items[i];
            bool isSelected = i == _activeGameMenu.CurrentIndex;

            var itemBorder = new Border
            {
                HeightRequest = 45,
                HorizontalOptions = LayoutOptions.Fill,
                StrokeThickness = isSelected ? 1.5 : 0,
                Stroke = isSelected ? Brush.Cyan : Brush.Transparent,
                BackgroundColor = isSelected ? new Color(0.35f, 0.35f, 0.35f, 0.8f) : new Color(0.25f, 0.25f, 0.25f, 0.8f),
                Margin = new Thickness(0, 2),
                StrokeShape = new RoundRectangle { CornerRadius = 6 }
            };

            var itemLabel = new Label
            {
                Text = item.Name,
                TextColor = item.IsDisabled ? new Color(0.5f, 0.5f, 0.5f, 1f) : (isSelected ? new Color(1f, 1f, 0f, 1f) : Colors.White),
                FontSize = 15,
                FontAttributes = isSelected ? FontAttributes.Bold : FontAttributes.None,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(15, 0)
            };

            itemBorder.Content = itemLabel;
            GameMenuItemsContainer.Children.Add(itemBorder);
        }
    }

    /// <summary>
    /// Speaks only the selected item's name and description, without the title. The menu must have
    /// at least one item, because CurrentIndex is used directly.
    /// </summary>
    private void AnnounceCurrentMenuItem()
    {
        if (_activeGameMenu == null) return;

        var selectedItem = _activeGameMenu.Items[_activeGameMenu.CurrentIndex];
        string speech = selectedItem.Name;

        if (!string.IsNullOrEmpty(selectedItem.Description))
            speech += Constants.TTS_DELIMITER + selectedItem.Description;

        ScreenReader.Announce(speech);
    }

    /// <summary>
    /// A click on the backdrop closes the menu with its sound. A strict modal request ignores the
    /// click, so it can only end through its own items.
    /// </summary>
    public void OnCloseGameMenuOverlayClicked(object? sender, EventArgs e)
    {
        if (_activeGameMenu != null && _activeGameMenu.IsStrictModalRequest)
        {
            return;
        }

        CloseGameMenu(true);
    }

    #region Escape Menu

    /// <summary>
    /// Builds the escape menu with six items. None of them sends a response, and each action id is
    /// handled on the client.
    /// </summary>
    public void OpenEscapeMenu()
    {
        GameMenu menu = new GameMenu(LangManager.Get(Constants.MENU_TITLE_ESC));
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CLOSE_MENU), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_RESUME_GAME, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_VIEW_RULE_PAGE), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_VIEW_RULE_PAGE, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_DEV_PAGE), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_DEV_PAGE, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_BACK_TO_TITLE), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_LOGOUT, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CONFIG_ADJUST), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_GAMEOPTION, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_INVENTORY), Constants.MENU_DEFAULT_DESC, CultureKeys.HudMenuInventory, sendResponse: false);

        OpenGameMenu(menu, playSound: true, announce: true);
    }

    #endregion

    #region Duel Menu

    /// <summary>
    /// Joins the localized label, LABEL_VALUE_SEPARATOR and the localized on or off word.
    /// </summary>
    private static string FormatDuelToggle(string labelKey, bool enabled)
    {
        return LangManager.Get(labelKey) + Constants.LABEL_VALUE_SEPARATOR + LangManager.Get(enabled ? Constants.LANG_ON : Constants.LANG_OFF);
    }

    /// <summary>
    /// Rebuilds the duel setup menu from the duel fields. The title depends on _duelMode and is
    /// formatted with the opponent's name. When refresh is true, the cursor stays on the row it was
    /// on and the rebuild makes no sound or announcement.
    /// </summary>
    private void OpenDuelMenu(bool refresh)
    {
        // The index has to be read before OpenGameMenu replaces _activeGameMenu with the new menu.
        int previousIndex = refresh && _activeGameMenu != null ? _activeGameMenu.CurrentIndex : 0;

        string titleKey = _duelMode == 1 ? Constants.MENU_TITLE_DUEL_MODE_1 : _duelMode == 2 ? Constants.MENU_TITLE_DUEL_MODE_2 : Constants.MENU_TITLE_DUEL;
        GameMenu menu = new GameMenu(string.Format(LangManager.Get(titleKey), _duelOpponentName))
        {
            ToggleAction = Constants.MENU_ACTION_DUEL_MENU
        };

        string adjustHint = LangManager.Get(Constants.MENU_DESC_DUEL_ADJUST);
        menu.AddItem(string.Format(LangManager.Get(Constants.MENU_ITEM_DUEL_PRIMARY), _duelOptionLabels[_duelPrimaryIndex]), adjustHint, Constants.MENU_ACTION_DUEL_PRIMARY, sendResponse: false);
        menu.AddItem(string.Format(LangManager.Get(Constants.MENU_ITEM_DUEL_SECONDARY), _duelOptionLabels[_duelSecondaryIndex]), adjustHint, Constants.MENU_ACTION_DUEL_SECONDARY, sendResponse: false);
        menu.AddItem(FormatDuelToggle(Constants.DUEL_OPTION_FIRST_FLAG, _duelFirstFlag), adjustHint, Constants.DUEL_OPTION_FIRST_FLAG, sendResponse: false);
        menu.AddItem(FormatDuelToggle(Constants.DUEL_OPTION_SECOND_FLAG, _duelSecondFlag), adjustHint, Constants.DUEL_OPTION_SECOND_FLAG, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CONFIRM), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_DUEL_CONFIRM, sendResponse: false);
        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CANCEL), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_CANCEL, sendResponse: false);

        menu.ConfirmActionId = Constants.MENU_ACTION_DUEL_CONFIRM;
        menu.CancelActionId = Constants.MENU_ACTION_CANCEL;
        menu.OnAdjust = OnDuelMenuAdjust;

        if (refresh)
        {
            // Setting the index before opening makes OpenGameMenu draw the highlight on the right
            // row. Min keeps it in range: with six rows, index 7 becomes 5.
            menu.CurrentIndex = Math.Min(previousIndex, menu.Items.Count - 1);
        }

        // A refresh is silent because AdjustDuelSetting announces the changed value itself.
        OpenGameMenu(menu, !refresh, !refresh);

        // After opening, the index is applied again to whichever menu is now active, and its rows
        // are redrawn.
        if (refresh && _activeGameMenu != null)
        {
            _activeGameMenu.CurrentIndex = Math.Min(previousIndex, _activeGameMenu.Items.Count - 1);
            RefreshGameMenuOverlayVisuals();
        }
    }

    /// <summary>
    /// Resets all duel options to their defaults for a new opponent. DUEL_MODE_1 maps to 1 and
    /// DUEL_MODE_2 to 2; any other mode maps to 0, which selects the plain duel title.
    /// </summary>
    private void StartDuelSetup(string opponentName, string mode)
    {
        _duelOpponentName = opponentName;
        _duelMode = mode == Constants.DUEL_MODE_1 ? 1 : mode == Constants.DUEL_MODE_2 ? 2 : 0;
        _duelPrimaryIndex = 0;
        _duelSecondaryIndex = 0;
        _duelFirstFlag = true;
        _duelSecondFlag = false;
        OpenDuelMenu(false);
    }

    /// <summary>
    /// Right or increase gives a step of +1, left or decrease gives -1, and any other direction
    /// does nothing. The two option indexes are clamped to _duelOptionLabels. The two flags flip
    /// whichever way the step points. For example, primary at 0 with a left step gives Clamp(-1, 0,
    /// n-1) = 0, so nothing changes and only the click sound plays.
    /// </summary>
    private void AdjustDuelSetting(string action, string direction)
    {
        int step = direction == Constants.INPUT_RIGHT || direction == Constants.INPUT_INCREASE ? 1
                 : direction == Constants.INPUT_LEFT || direction == Constants.INPUT_DECREASE ? -1
                 : 0;
        if (step == 0) return;

        bool changed;
        if (action == Constants.MENU_ACTION_DUEL_PRIMARY)
        {
            int next = Math.Clamp(_duelPrimaryIndex + step, 0, _duelOptionLabels.Length - 1);
            changed = next != _duelPrimaryIndex;
            _duelPrimaryIndex = next;
        }
        else if (action == Constants.MENU_ACTION_DUEL_SECONDARY)
        {
            int next = Math.Clamp(_duelSecondaryIndex + step, 0, _duelOptionLabels.Length - 1);
            changed = next != _duelSecondaryIndex;
            _duelSecondaryIndex = next;
        }
        else if (action == Constants.DUEL_OPTION_FIRST_FLAG)
        {
            _duelFirstFlag = !_duelFirstFlag;
            changed = true;
        }
        else if (action == Constants.DUEL_OPTION_SECOND_FLAG)
        {
            _duelSecondFlag = !_duelSecondFlag;
            changed = true;
        }
        else
        {
            return;
        }

        if (!changed)
        {
            AudioManager.Play2D(Constants.SOUND_BUTTON_CLICK, group: SoundGroup.Sfx);
            return;
        }

        AudioManager.Play2D(Constants.SOUND_ADJUST, group: SoundGroup.Sfx);
        OpenDuelMenu(true);

        // Only the new value is spoken, because the refreshed menu was opened silently.
        string speech = action == Constants.MENU_ACTION_DUEL_PRIMARY ? _duelOptionLabels[_duelPrimaryIndex]
                      : action == Constants.MENU_ACTION_DUEL_SECONDARY ? _duelOptionLabels[_duelSecondaryIndex]
                      : LangManager.Get((action == Constants.DUEL_OPTION_FIRST_FLAG ? _duelFirstFlag : _duelSecondFlag) ? Constants.LANG_ON : Constants.LANG_OFF);
        ScreenReader.Announce(speech);
    }

    /// <summary>
    /// Returns true when the action id belongs to the duel flow and has been handled. Challenge,
    /// accept and decline ids carry a name after their prefix, and that name goes into the packet.
    /// </summary>
    public bool HandleDuelMenuAction(string actionId)
    {
        if (string.IsNullOrEmpty(actionId)) return false;

        if (actionId.StartsWith(Constants.MENU_ACTION_DUEL_CHALLENGE_PREFIX))
        {
            string targetName = actionId.Substring(Constants.MENU_ACTION_DUEL_CHALLENGE_PREFIX.Length);
            // The distance check only runs when the challenged name matches _duelTarget, ignoring
            // case. A gap of exactly 5 still passes: dx 3 and dy 4 give 5, which is not above 5.
            if (_duelTarget != null && string.Equals(_duelTarget.Name, targetName, StringComparison.OrdinalIgnoreCase))
            {
                double dx = _duelTarget.PX - PlayerController.PosX;
                double dy = _duelTarget.PY - PlayerController.PosY;
                if (Math.Sqrt(dx * dx + dy * dy) > 5d)
                {
                    ShowDuelError(LangManager.Get(Constants.MSG_DUEL_TARGET_TOO_FAR));
                    return true;
                }
            }

            // The menu is closed without a sound before the challenge is sent.
            CloseGameMenu(false);
            NetworkManager.SendPacket(Constants.PACKET_DUEL_CHALLENGE_PREFIX + targetName, 0, true);
            return true;
        }

        if (actionId == Constants.MENU_ACTION_DUEL_CONFIRM)
        {
            // Fields are opponent, primary index, secondary index, first flag and second flag,
            // with each flag sent as 1 or 0. For example, Bob with indexes 2 and 0 and flags on
            // and off gives prefix, Bob, 2, 0, 1, 0, joined by PACKET_FIELD_SEPARATOR.
            string packet = $"{Constants.PACKET_DUEL_SETTINGS_PREFIX}{_duelOpponentName}{Constants.PACKET_FIELD_SEPARATOR}{_duelPrimaryIndex}{Constants.PACKET_FIELD_SEPARATOR}{_duelSecondaryIndex}{Constants.PACKET_FIELD_SEPARATOR}{(_duelFirstFlag ? 1 : 0)}{Constants.PACKET_FIELD_SEPARATOR}{(_duelSecondFlag ? 1 : 0)}";
            NetworkManager.SendPacket(packet, 0, true);
            CloseGameMenu(true);
            return true;
        }

        if (actionId.StartsWith(Constants.MENU_ACTION_DUEL_ACCEPT_PREFIX))
        {
            NetworkManager.SendPacket(Constants.PACKET_DUEL_RESPONSE_PREFIX + actionId.Substring(Constants.MENU_ACTION_DUEL_ACCEPT_PREFIX.Length) + Constants.PACKET_DUEL_ACCEPT_SUFFIX, 0, true);
            CloseGameMenu(true);
            return true;
        }

        if (actionId.StartsWith(Constants.MENU_ACTION_DUEL_DECLINE_PREFIX))
        {
            NetworkManager.SendPacket(Constants.PACKET_DUEL_RESPONSE_PREFIX + actionId.Substring(Constants.MENU_ACTION_DUEL_DECLINE_PREFIX.Length) + Constants.PACKET_DUEL_DECLINE_SUFFIX, 0, true);
            CloseGameMenu(true);
            ScreenReader.Announce(LangManager.Get(Constants.MSG_DUEL_DECLINED));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Closes any open menu silently, then plays the error sound and speaks the message.
    /// </summary>
    private void ShowDuelError(string message)
    {
        if (_activeGameMenu != null)
        {
            CloseGameMenu(false);
        }

        AudioManager.Play2D(Constants.SOUND_ERROR, group: SoundGroup.Sfx);
        ScreenReader.Announce(message);
    }

    #endregion

    #region Inventory Menu

    /// <summary>
    /// Records the cursor only when the active menu is the inventory, matched by its localized
    /// title.
    /// </summary>
    private void RememberInventoryIndex()
    {
        if (_activeGameMenu != null && _activeGameMenu.Title == LangManager.Get(Constants.MENU_TITLE_INVENTORY))
        {
            _lastInventoryIndex = _activeGameMenu.CurrentIndex;
        }
    }

    /// <summary>
    /// Row 0 is the main equipment and row 1 the extra equipment. Then come a currency row and a
    /// count row, then the unequipped items or an empty row, and last a close row. Without
    /// preserveIndex the slot cursors are reset and the slot rows list every slot. With it, only
    /// the selected slot is described and the cursor is kept, from restoreIndex if it is 0 or more,
    /// otherwise from the active menu.
    /// </summary>
    public void OpenInventoryMenu(bool preserveIndex = false, bool silentRefresh = false, int restoreIndex = -1)
    {
        GameMenu menu = new GameMenu(LangManager.Get(Constants.MENU_TITLE_INVENTORY))
        {
            ToggleAction = Constants.MENU_ACTION_INVENTORY
        };

        if (!preserveIndex)
        {
            _mainEquipSlotIndex = 0;
            _extraEquipSlotIndex = 0;
        }

        // Items already shown in a slot are collected here so the list below skips them.
        var equippedSlotIndexes = new HashSet<int>();
        foreach (ClientEquipSlot slot in GetMainEquipSlots().Concat(GetExtraEquipSlots()))
        {
            ClientInventoryItem? equipped = FindEquippedItem(slot);
            if (equipped != null)
            {
                equippedSlotIndexes.Add(equipped.SlotIndex);
            }
        }

        menu.AddItem(preserveIndex ? DescribeSelectedMainSlot() : DescribeSlots(GetMainEquipSlots()), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_EQUIP_MAIN, sendResponse: false);
        menu.AddItem(preserveIndex ? DescribeSelectedExtraSlot() : DescribeSlots(GetExtraEquipSlots()), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_EQUIP_EXTRA, sendResponse: false);
        menu.OnIndexChanged = OnInventoryIndexChanged;
        menu.OnAdjust = OnInventoryAdjust;

        string currencyLine = LangManager.Get(Constants.LABEL_COINS) + Constants.LABEL_VALUE_SEPARATOR + PlayerController.Coins.ToString(Constants.CURRENCY_FORMAT) +
                              Constants.CURRENCY_SEPARATOR +
                              LangManager.Get(Constants.LABEL_GOLD) + Constants.LABEL_VALUE_SEPARATOR + PlayerController.Gold.ToString(Constants.CURRENCY_FORMAT);
        menu.AddItem(currencyLine, Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_NONE, sendResponse: false);
        // The count uses IsCountedInventoryItem, so it can be smaller than Inventory.Count.
        menu.AddItem(string.Format(LangManager.Get(Constants.MENU_ITEM_INVENTORY_COUNT), Inventory.Count(IsCountedInventoryItem), _inventoryCapacity), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_NONE, sendResponse: false);

        // Only a truly empty inventory gets the empty row. If every item is equipped, no rows
        // appear between the count row and the close row.
        if (Inventory.Count == 0)
        {
            menu.AddItem(LangManager.Get(Constants.MENU_ITEM_INVENTORY_EMPTY), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_CANCEL, sendResponse: false);
        }
        else
        {
            // A sorted copy is used, so the order of Inventory itself is not changed.
            var sortedItems = new List<ClientInventoryItem>(Inventory);
            sortedItems.Sort(CompareInventoryItems);

            foreach (ClientInventoryItem item in sortedItems)
            {
                if (equippedSlotIndexes.Contains(item.SlotIndex)) continue;

                string label = ItemLabel(item);
                // An unknown-item label is replaced by the raw item id.
                if (label.StartsWith(Constants.UNKNOWN_LABEL_PREFIX) && label.EndsWith(Constants.UNKNOWN_LABEL_SUFFIX))
                {
                    label = item.ItemId;
                }

                string quantitySuffix = Constants.MENU_DEFAULT_DESC;
                // && binds tighter than ||. An unequipped item shows its quantity when it has more
                // than one, or when it never expires and its type shows a count. A single
                // non-expiring counted item therefore still gets a suffix.
                if (!item.IsEquipped && (item.Quantity > 1 || item.ExpireAt == 0L && ClientItemManager.ShowsCount(item.ItemId)))
                {
                    quantitySuffix = $"{Constants.QUANTITY_PREFIX}{item.Quantity}";
                }

                string text = label + quantitySuffix;

                ClientItemTemplate? template = ClientItemManager.GetTemplate(item.ItemId);
                if (template != null && template.IsEquipment && !item.IsEquipped)
                {
                    string missing = ClientItemManager.GetMissingRequirement(template);
                    if (!string.IsNullOrEmpty(missing))
                        text += Constants.TTS_DELIMITER + missing;
                }

                string remaining = ClientItemManager.DescribeRemaining(item.ExpireAt);
                if (!string.IsNullOrEmpty(remaining))
                    text += Constants.TTS_DELIMITER + remaining;

                // The action id is the inspect prefix plus the slot index. IsActiveExclusiveMenu
                // also relies on this prefix to recognize the inventory.
                menu.AddItem(text, Constants.MENU_DEFAULT_DESC, $"{Constants.MENU_ACTION_INSPECT_ITEM_PREFIX}{item.SlotIndex}", sendResponse: false);
            }
        }

        menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CLOSE), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_CANCEL, sendResponse: false);

        if (preserveIndex && (_activeGameMenu != null || restoreIndex >= 0))
        {
            int index = restoreIndex >= 0 ? restoreIndex : _activeGameMenu!.CurrentIndex;
            // The index is clamped to the new row count. For example, 12 with 8 rows becomes 7.
            menu.CurrentIndex = Math.Clamp(index, 0, Math.Max(0, menu.Items.Count - 1));
            OpenGameMenu(menu, false, !silentRefresh);
            return;
        }

        // A fresh open always plays the sound and announces the menu, even when silentRefresh is
        // set.
        OpenGameMenu(menu, true, true);
    }

    /// <summary>
    /// Returns a new list of 14 slots on each call. The main-slot index counts positions in this
    /// order, so reordering the list moves what a stored index points at.
    /// </summary>
    private static List<ClientEquipSlot> GetMainEquipSlots()
    {
        return new List<ClientEquipSlot>
        {
            ClientEquipSlot.Weapon,
            ClientEquipSlot.Head,
            ClientEquipSlot.Shirt,
            ClientEquipSlot.Pants,
            ClientEquipSlot.Gloves,
            ClientEquipSlot.Shoes,
            ClientEquipSlot.Necklace,
            ClientEquipSlot.BraceletLeft,
            ClientEquipSlot.BraceletRight,
            ClientEquipSlot.RingLeft,
            ClientEquipSlot.RingRight,
            ClientEquipSlot.EarringLeft,
            ClientEquipSlot.EarringRight,
            ClientEquipSlot.WeddingRing
        };
    }

    /// <summary>
    /// Holds three or four slots. The ammunition slot is left out for the two listed class names,
    /// compared without regard to case. A null class name is replaced with MENU_DEFAULT_DESC before
    /// the comparison.
    /// </summary>
    private static List<ClientEquipSlot> GetExtraEquipSlots()
    {
        var slots = new List<ClientEquipSlot>();
        string className = PlayerController.ClassName ?? Constants.MENU_DEFAULT_DESC;
        if (!className.Equals(Constants.CLASS_NAME_NO_AMMO_1, StringComparison.OrdinalIgnoreCase) &&
            !className.Equals(Constants.CLASS_NAME_NO_AMMO_2, StringComparison.OrdinalIgnoreCase))
        {
            slots.Add(ClientEquipSlot.AmmunitionFocus);
        }

        slots.Add(ClientEquipSlot.Revive);
        slots.Add(ClientEquipSlot.ProtectScroll);
        slots.Add(ClientEquipSlot.Pet);
        return slots;
    }

    /// <summary>
    /// Sorts a copy of the inventory with CompareEquipCandidates and returns the first item
    /// equipped in the slot. If several items match, the comparer decides which one is shown. Each
    /// call sorts again, so describing all slots sorts once per slot.
    /// </summary>
    private static ClientInventoryItem? FindEquippedItem(ClientEquipSlot slot)
    {
        var items = new List<ClientInventoryItem>(Inventory);
        items.Sort(CompareEquipCandidates);
        return items.Find(item => IsEquippedInSlot(item, slot));
    }

    /// <summary>
    /// Clamps the shared static index to the slot count and stores it back, then returns the item
    /// in that slot, or null.
    /// </summary>
    private static ClientInventoryItem? GetSelectedMainEquipItem()
    {
        List<ClientEquipSlot> slots = GetMainEquipSlots();
        if (slots.Count == 0) return null;

        _mainEquipSlotIndex = Math.Clamp(_mainEquipSlotIndex, 0, slots.Count - 1);
        return FindEquippedItem(slots[_mainEquipSlotIndex]);
    }

    private static ClientInventoryItem? GetSelectedExtraEquipItem()
    {
        List<ClientEquipSlot> slots = GetExtraEquipSlots();
        if (slots.Count == 0) return null;

        _extraEquipSlotIndex = Math.Clamp(_extraEquipSlotIndex, 0, slots.Count - 1);
        return FindEquippedItem(slots[_extraEquipSlotIndex]);
    }

    /// <summary>
    /// The clamp matters because the extra list length depends on the class. An index of 3 with
    /// only three slots becomes 2.
    /// </summary>
    private static string DescribeSelectedExtraSlot()
    {
        List<ClientEquipSlot> slots = GetExtraEquipSlots();
        _extraEquipSlotIndex = Math.Clamp(_extraEquipSlotIndex, 0, slots.Count - 1);
        return DescribeEquipSlot(slots[_extraEquipSlotIndex]);
    }

    private static string DescribeSlots(List<ClientEquipSlot> slots)
    {
        return string.Join(Constants.TTS_DELIMITER, slots.Select(DescribeEquipSlot));
    }

    private static string DescribeSelectedMainSlot()
    {
        List<ClientEquipSlot> slots = GetMainEquipSlots();
        _mainEquipSlotIndex = Math.Clamp(_mainEquipSlotIndex, 0, slots.Count - 1);
        return DescribeEquipSlot(slots[_mainEquipSlotIndex]);
    }

    /// <summary>
    /// Formats the slot's display name with a label. The label is the empty-slot text, or the item
    /// label with the unknown-item fallback and a quantity suffix when the quantity is above one.
    /// </summary>
    private static string DescribeEquipSlot(ClientEquipSlot slot)
    {
        ClientInventoryItem? item = FindEquippedItem(slot);
        string label;
        if (item == null)
        {
            label = LangManager.Get(Constants.LABEL_EMPTY_SLOT);
        }
        else
        {
            label = ItemLabel(item);
            if (label.StartsWith(Constants.UNKNOWN_LABEL_PREFIX) && label.EndsWith(Constants.UNKNOWN_LABEL_SUFFIX))
            {
                label = item.ItemId;
            }

            if (item.Quantity > 1)
            {
                label += $"{Constants.QUANTITY_PREFIX}{item.Quantity}";
            }
        }

        return string.Format(LangManager.Get(Constants.MENU_ITEM_EQUIP_SLOT), ClientItemManager.GetSlotDisplayName(slot), label);
    }

    #endregion
}
