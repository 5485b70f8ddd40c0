/*
 * Builds the list row used for each character and routes menu, dropdown, focus and language
 * actions to the page's handlers. HandleActionAsync and HandleEscapeMenuActionWrapper form one
 * ordered chain: each check either consumes the action and returns, or passes it on, so the order
 * of checks decides which handler gets a given action. The main-menu methods share page state.
 * _selectedMenuIndex picks the page to open, and _isChoosingLanguage with _languageIndex holds the
 * language picker between ActivateSelectedMenuItem and ApplySelectedLanguage. _isReturningFocus
 * keeps ReturnFocusToGame from overlapping itself.
 */
using Microsoft.Maui.Platform;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Shapes;
using System.Numerics;

namespace Client
{
    /// <summary>PageModes: 0=Login, 1=CreateAccount, 2=ForgotPassword.</summary>
    public partial class MainPage : ContentPage
    {
        /// <summary>Builds the row shown for each character: a play button and a delete button.</summary>
        private DataTemplate CreateCharacterItemTemplate()
        {
            // The factory runs once per displayed item, so the converter lookup and the button
            // wiring repeat for every row.
            return new DataTemplate(() =>
            {
                // The page's own Resources are checked first, then the application's. A null
                // result leaves the text bindings without a converter.
                var converter = (IValueConverter?)(Resources.TryGetValue(CharacterConverterKey, out var resource)
                    ? resource
                    : Application.Current?.Resources[CharacterConverterKey]);

                // The star column gives the play button all the width that is left. The auto
                // column sizes itself to the delete button's 44-unit width request plus its 5-unit
                // left margin.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto)
                    }
                };

                var playButton = new Button
                {
                    BackgroundColor = Color.FromArgb("#1A1A1A"),
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.Fill
                };
                Grid.SetColumn(playButton, 0);
                // Text and the screen-reader description both go through the converter.
                // CommandParameter is bound without it, so the button keeps the unconverted bound
                // item rather than its display text.
                playButton.SetBinding(Button.TextProperty, new Binding(CharacterBindingPath, converter: converter));
                playButton.Clicked += OnPlayCharacterClicked;
                playButton.SetBinding(Button.CommandParameterProperty, new Binding(CharacterBindingPath));
                playButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding(CharacterBindingPath, converter: converter));
                grid.Children.Add(playButton);

                var deleteButton = new Button
                {
                    Text = DeleteCharacterText,
                    BackgroundColor = Color.FromArgb("#CC0033"),
                    TextColor = Colors.White,
                    FontAttributes = FontAttributes.Bold,
                    WidthRequest = 44,
                    Margin = new Thickness(5, 0, 0, 0)
                };
                // The delete button's text and description are fixed. Only its CommandParameter is
                // bound, to the same path as the play button.
                Grid.SetColumn(deleteButton, 1);
                deleteButton.Clicked += OnDeleteCharacterClicked;
                deleteButton.SetBinding(Button.CommandParameterProperty, new Binding(CharacterBindingPath));
                SemanticProperties.SetDescription(deleteButton, DeleteCharacterDescription);
                grid.Children.Add(deleteButton);

                return grid;
            });
        }

        /// <summary>Routes a menu action to the first handler that accepts it.</summary>
        private async void HandleActionAsync(string? action)
        {
            // The first handler that returns true ends the chain, so an action one of these
            // accepts never reaches the checks below.
            if (HandleCharacterAction(action)) return;
            if (HandleGuildAction(action)) return;
            if (HandleSetsAction(action)) return;
            if (HandleFriendsAction(action)) return;
            if (HandleShopAction(action)) return;
            if (HandleHouseAction(action)) return;
            if (HandleBoardAction(action)) return;
            if (HandleRankingAction(action)) return;
            if (HandleMarketAction(action)) return;
            if (HandleSettingsAction(action)) return;
            if (HandleMailAction(action)) return;
            
            // Logout is checked after the mail handler and before the trade, wedding and duel
            // handlers. Here it only turns on the loading state.
            if (action == CultureKeys.BtnPlayLogout)
            {
                SetLoading(true);
                return;
            }

            if (HandleTradeMenuAction(action)) return;
            if (HandleWeddingMenuAction(action)) return;
            if (HandleDuelMenuAction(action)) return;

            // Any action starting with the profile prefix goes to HandleProfileAction, and the
            // chain stops whatever that handler does with it.
            if (action.StartsWith(CultureKeys.BtnProfile)) { HandleProfileAction(action); return; }
            if (HandleInventoryActionWrapper(action)) return;
            if (HandleProfileMenuActionWrapper(action)) return;
            // This is the only awaited step in the chain. The checks after it run only once the
            // escape-menu wrapper has returned false.
            if (await HandleEscapeMenuActionWrapper(action)) return;
            if (HandleChatAction(action)) return;
            if (HandleQuestAction(action)) return;
            if (HandlePartyAction(action)) return;
            
            // Resume is routed through OpenEscapeMenu.
            if (action == CultureKeys.EscMenuResume) { OpenEscapeMenu(); return; }
            if (action == CultureKeys.BtnPlay) { AudioManager.Play2D(SfxPlay, 1f, false, SoundGroup.Sfx); return; }
            if (action == CultureKeys.EscMenuMainMenu)
            {
                SetLoading(true);
                ReturnToMainMenu();
                return;
            }
            // An action that matches nothing up to this last check is ignored.
            if (action == CultureKeys.BtnCreateAccount)
            {
                OpenCustomRegisterMenu();
            }
        }

        private async Task<bool> HandleEscapeMenuActionWrapper(string action)
        {
            // This prefix check runs before the exact matches below. HudMenuFriends,
            // HudMenuInventory and HudMenuMap reach their own branches only if they do not start
            // with HudMenuPrefix.
            if (action.StartsWith(CultureKeys.HudMenuPrefix)) { HandleHudMenuAction(action); return true; }

            if (action == CultureKeys.HudMenuFriends)
            {
                OpenEscapeMenu_Friends();
                return true;
            }

            if (action == CultureKeys.PlayMenuProfile) { SetGuildMenuVisible(false); return true; }
            if (action == CultureKeys.FriendsMenuBack) { SetFriendsMenuVisible(false); return true; }
            if (action == CultureKeys.ShopMenuBack) { SetShopMenuVisible(false); return true; }
            if (action == CultureKeys.HouseMenuBack) { SetHouseMenuVisible(false); return true; }
            if (action == CultureKeys.SettingsMenuBack) { SetSettingsMenuVisible(false); return true; }
            if (action == CultureKeys.MarketMenuBack) { SetMarketMenuVisible(false); return true; }
            if (action == CultureKeys.GuildMenuBack) { SetGuildMenuVisible(false); return true; }
            if (action == CultureKeys.HudMenuInventory) { OpenEscapeMenu_Inventory(); return true; }
            if (action == CultureKeys.HudMenuMap) { OpenEscapeMenu_Map(); return true; }
            if (action == CultureKeys.EscMenuSettings)
            {
                AudioManager.Play2D(SfxOpen, 1f, false, SoundGroup.Sfx);
                SetSettingsMenuVisible(true);
                return true;
            }
            // Friend, market, shop and guild-member entries are matched by prefix. The rest of the
            // string is left for the per-entry handler to read.
            if (action.StartsWith(CultureKeys.FriendActionPrefix)) { HandleFriendEntryAction(action); return true; }
            if (action.StartsWith(CultureKeys.MarketItemPrefix)) { HandleMarketItemAction(action); return true; }
            if (action.StartsWith(CultureKeys.ShopItemPrefix)) { HandleShopItemAction(action); return true; }
            if (action.StartsWith(CultureKeys.GuildMemberPrefix)) { HandleGuildMemberAction(action); return true; }
            if (action == CultureKeys.ShopMenuClose) { SetShopMenuVisible(false); return true; }
            // Returning false lets HandleActionAsync go on to the chat, quest and party handlers.
            return false;
        }

        /// <summary>Selects a server from the dropdown and closes the panel.</summary>
        private async void OnServerSelected(object? sender, EventArgs e)
        {
            AudioManager.Play2D(SfxNav, 1f, false, SoundGroup.Sfx);
            // The loading state is set only when vm exists. The dropdown, its backdrop and the
            // open flag are cleared in every case.
            if (vm != null) SetLoading(true);
            if (_serverDropdownBackdrop is not null) _serverDropdownBackdrop.IsVisible = false;
            _serverDropdown.IsVisible = false;
            _isServerDropdownOpen = false;
            // With no saved accounts, the login form is shown directly and the email entry
            // animates in. Otherwise the view scrolls to the account list.
            if (_savedAccounts.Count == 0)
            {
                _isAccountListVisible = false;
                if (_loginLayout is not null) _loginLayout.IsVisible = true;
                AnimateIn(_emailEntry, 25, 30, false);
            }
            else ScrollToList(null);
        }

        /// <summary>Hands keyboard input back to the game or to the open chat panel.</summary>
        private async void ReturnFocusToGame()
        {
            // This is a re-entry guard. A call made while an earlier one is still inside its 115
            // ms delay returns at once.
            if (_isReturningFocus) return;
            _isReturningFocus = true;
            try
            {
                UpdateStatusText(null, "");
                // When the chat panel is visible, game mode is turned off so keystrokes go to the
                // chat entry. Otherwise game mode is turned on and focus goes to the catcher.
                if (_chatPanel is not null && _chatPanel.IsVisible)
                {
                    InputManager.IsGameMode = false;
                    FocusChatEntry();
                }
                else
                {
                    InputManager.IsGameMode = true;
                    FocusCatcher();
                }
                // The guard stays set for 115 ms, so repeated triggers in that window are dropped.
                // The finally block clears it even if focusing throws.
                await Task.Delay(115);
            }
            finally
            {
                _isReturningFocus = false;
            }
        }

        /// <summary>Opens the page that belongs to the selected main menu entry.</summary>
        private async void ActivateSelectedMenuItem()
        {
            // While the language picker is active, activation confirms the language instead of
            // opening a menu entry.
            if (_isChoosingLanguage)
            {
                ConfirmLanguageSelection();
                return;
            }

            AudioManager.Play2D(SfxConfirm, 1f, false, SoundGroup.Sfx);
            var mainMenu = this.FindByName<StackLayout>(MainMenuStackName);

            // Index 0 opens login, 1 create account, 2 forgot password, 3 the language picker, 4
            // settings and 5 exit. Any other index only plays the confirm sound.
            if (_selectedMenuIndex == 0)
            {
                // The form is prefilled only when the email field is empty and a last-used email
                // is stored. The remember box is ticked exactly when a saved password was loaded.
                if (string.IsNullOrEmpty(_emailEntry.Text) && !string.IsNullOrEmpty(AccountStorageManager.LastUsedEmail))
                {
                    _emailEntry.Text = AccountStorageManager.LastUsedEmail;
                    _passwordEntry.Text = AccountStorageManager.LoadPasswordLocally(_emailEntry.Text);
                    _rememberPasswordCheckBox.IsChecked = !string.IsNullOrEmpty(_passwordEntry.Text);
                }
                if (mainMenu is not null) mainMenu.IsVisible = false;
                if (_loginLayout is not null) _loginLayout.IsVisible = true;
                UpdateNavigationState();
                AnimateIn(_emailEntry, 25, 30, true);
            }
            else if (_selectedMenuIndex == 1)
            {
                // The registration fields are cleared every time the page opens, so no input from
                // an earlier visit remains.
                var emailEntry = this.FindByName<Entry>(RegisterEmailEntryName);
                var passwordEntry = this.FindByName<Entry>(RegisterPasswordEntryName);
                var confirmEntry = this.FindByName<Entry>(RegisterConfirmEntryName);
                if (emailEntry is not null) emailEntry.Text = "";
                if (passwordEntry is not null) passwordEntry.Text = "";
                if (confirmEntry is not null) confirmEntry.Text = "";
                if (mainMenu is not null) mainMenu.IsVisible = false;
                if (_createAccountLayout is not null) _createAccountLayout.IsVisible = true;
                UpdateNavigationState();
                AnimateIn(emailEntry, 25, 30, true);
            }
            else if (_selectedMenuIndex == 2)
            {
                var recoveryEntry = this.FindByName<Entry>(ForgotEmailEntryName);
                if (recoveryEntry is not null) recoveryEntry.Text = "";
                if (mainMenu is not null) mainMenu.IsVisible = false;
                if (_forgotPasswordLayout is not null) _forgotPasswordLayout.IsVisible = true;
                UpdateNavigationState();
                AnimateIn(recoveryEntry, 25, 30, true);
            }
            else if (_selectedMenuIndex == 3)
            {
                _isChoosingLanguage = true;
                // If the current language is not in _languageCodes, IndexOf gives -1 and the
                // picker starts at index 0. _languageNames is read at that same index, so the
                // first name is announced.
                _languageIndex = Array.IndexOf(_languageCodes, LangManager.CurrentLang);
                if (_languageIndex == -1) _languageIndex = 0;
                ScreenReader.Announce(_languageNames[_languageIndex]);
            }
            else if (_selectedMenuIndex == 4)
            {
                OpenSettingsMenu(false);
            }
            else if (_selectedMenuIndex == 5)
            {
                ScreenReader.Announce(LangManager.Get(CultureKeys.MainMenuExiting));
                // The one-second wait gives the announcement time to be heard. The network is shut
                // down before the application quits.
                await Task.Delay(1000);
                NetworkManager.Shutdown();
                Application.Current?.Quit();
            }
        }

        /// <summary>Loads the chosen language and refreshes the menu texts.</summary>
        private async void ApplySelectedLanguage()
        {
            AudioManager.Play2D(SfxConfirm, 1f, false, SoundGroup.Sfx);
            // The load is awaited before the picker closes and the menu texts refresh, so the
            // refresh reads strings from the newly loaded language.
            await LangManager.LoadLanguage(_languageCodes[_languageIndex]);
            ExitLanguageSelection();
            RefreshMenuTexts(true, null);
        }
    }
}
