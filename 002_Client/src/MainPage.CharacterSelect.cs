/*
 * Drives the account screens after connecting: it checks and sends the login request, runs a
 * screen-reader character menu with create and logout entries, and steps through character
 * creation with chained GameMenu modals that end in a name entry. It also sends the delete and
 * enter-world requests, handles logout, and runs the inquiry confirm menu. It routes keys inside
 * an open modal and opens UI screens through the static ModalActionRegistry. Most actions play a
 * short sound and speak a localized string through ScreenReader. Shared fields such as
 * _characterMenuIndex, _isDeleteCharacterArmed, _isCreatingCharacter and the _newChar* choices
 * carry state between calls.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace Client
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The checks run in a fixed order: connection, blank password, length under 6, mismatch
        /// with the repeat field. Only input that passes all of them reaches the send. The packet
        /// is '#'-separated in the order Login, email, password, extra field.
        /// </summary>
        private void OnPlayButtonClickedAction()
        {
            if (!NetworkManager.IsConnected)
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("ui_not_connected"));
                return;
            }

            // A blank or whitespace-only password returns with no sound and no announcement,
            // unlike the other rejections.
            if (string.IsNullOrWhiteSpace(_newPassword))
                return;

            if (_newPassword.Length < 6)
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("ui_password_too_short"));
                return;
            }
            if (_newPassword != _newPasswordRepeat)
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("ui_passwords_do_not_match"));
                return;
            }

            // _recentClientRequests is cleared only after every check passes, so a rejected
            // attempt leaves it as it was.
            _recentClientRequests.Clear();
            AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket($"Login#{_loginEmail}#{_newPassword}#{_loginExtraField}");
        }

        /// <summary>
        /// Opens character select. It sets the open flag, closes certain modals, hides the other
        /// panels, rebuilds the bound list, queues OnCharacterSelectionShown, speaks the first
        /// entry and lowers the theme volume.
        /// </summary>
        private void StartCharacterSelection(string successMessage = null)
        {
            _isCharacterSelectOpen = true;


            // The modal is closed only when vm's Title equals one of these localized strings; any
            // other open modal stays open. Two keys are compared upper-cased, so those titles must
            // have been set upper-cased to match. ui_okay and ui_appearance are the titles of the
            // creation menus built below.
            if (vm != null && (vm.Title == LangManager.Get("char_creation_failed") ||
                              vm.Title == LangManager.Get("char_creation_in_progress") ||
                              vm.Title == LangManager.Get("char_creation_timeout") ||
                              vm.Title == LangManager.Get("char_delete_failed").ToUpper() ||
                              vm.Title == LangManager.Get("info_generic").ToUpper() ||
                              vm.Title == LangManager.Get("ui_okay") ||
                              vm.Title == LangManager.Get("ui_appearance") ||
                              vm.Title == LangManager.Get("ui_hair_type")))
            {
                CloseModal(true);
            }

            if (agb != null) agb.IsVisible = false;

            // Navigation restarts at index 0 each time the menu opens, which matches the entry
            // announced further down.
            _characterMenuIndex = 0;


            // Local aliases for the panel fields; each one is null-checked before use.
            var charSelectPanel = ady;
            var registerPanel = adq;
            var loginFormPanel = adt;
            var settingsPanel = aeh;
            var creationPanel = aeo;
            var deletionPanel = aet;
            var signupConfirmPanel = aez;
            var recoveryPanel = aff;

            // Every panel in this group is hidden except loginFormPanel (adt), which is made
            // visible.
            if (charSelectPanel != null) charSelectPanel.IsVisible = false;
            if (registerPanel != null) registerPanel.IsVisible = false;
            if (settingsPanel != null) settingsPanel.IsVisible = false;
            if (creationPanel != null) creationPanel.IsVisible = false;
            if (deletionPanel != null) deletionPanel.IsVisible = false;
            if (signupConfirmPanel != null) signupConfirmPanel.IsVisible = false;
            if (recoveryPanel != null) recoveryPanel.IsVisible = false;
            if (loginFormPanel != null) loginFormPanel.IsVisible = true;

            // This refreshes only the visual list. The spoken menu reads _characterEntries
            // directly through GetCharacterMenuEntries.
            UpdateCharacterList();

            // The task is discarded, not awaited, so the continuation runs about 100 ms later,
            // after this method has returned and after the announcement below.
            _ = Task.Delay(100).ContinueWith(OnCharacterSelectionShown);

            // The first entry is announced immediately with the optional success message as a
            // prefix, in step with _characterMenuIndex being reset to 0 above.
            AnnounceCharacterSelectionMenuItem(0, successMessage);

            // The theme is turned down to 0.7 only if it is already playing. Any exception from
            // the audio calls is swallowed so that opening the menu still completes.
            try { if (AudioManager.IsSoundPlaying("menu_theme.mp3")) AudioManager.SetSoundVolume("menu_theme.mp3", 0.7f); } catch (Exception) { }
        }

        private void OnCharacterEntryTapped(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds the spoken menu: non-blank character entries, then a create-character sentinel
        /// only while _characterEntries holds fewer than 3 entries, then the logout sentinel last. With 2
        /// characters the list is [c1, c2, create, logout], and with 3 it is [c1, c2, c3, logout].
        /// Blank entries are skipped but still count toward the limit of 3.
        /// </summary>
        private List<string> GetCharacterMenuEntries()
        {
            var entries = new List<string>();
            foreach (string characterEntry in _characterEntries)
            {
                if (!string.IsNullOrWhiteSpace(characterEntry))
                {
                    entries.Add(characterEntry);
                }
            }

            if (_characterEntries.Count < 3)
            {
                entries.Add("__create_character__");
            }

            entries.Add("__logout__");
            return entries;
        }

        /// <summary>
        /// A null or empty prefix returns the text unchanged. For example, ("Saved", "Logout")
        /// gives "Saved: Logout".
        /// </summary>
        private static string CombineAnnouncement(string prefix, string text)
        {
            if (!string.IsNullOrEmpty(prefix))
            {
                return prefix + ": " + text;
            }

            return text;
        }

        /// <summary>
        /// Speaks one entry of the list from GetCharacterMenuEntries: a localized label for each
        /// sentinel, otherwise the described character followed by the select hint. An optional
        /// prefix is joined on through CombineAnnouncement.
        /// </summary>
        private void AnnounceCharacterSelectionMenuItem(int index, string prefix = null)
        {
            List<string> entries = GetCharacterMenuEntries();
            // An out-of-range index is silently ignored, which covers a list that shrank after _characterMenuIndex
            // was set.
            if (index < 0 || index >= entries.Count)
                return;

            string entry = entries[index];
            if (entry == "__create_character__")
            {
                ScreenReader.Announce(CombineAnnouncement(prefix, LangManager.Get("ui_create_new_character")));
                return;
            }

            if (entry == "__logout__")
            {
                ScreenReader.Announce(CombineAnnouncement(prefix, LangManager.Get("ui_logout")));
                return;
            }

            // For a character the spoken form is Describe(entry) + ". " + hint. For example, with
            // prefix "Done" this becomes "Done: <description>. <hint>".
            ScreenReader.Announce(CombineAnnouncement(prefix, CharacterEntryText.Describe(entry) + ". " + LangManager.Get("ui_character_select_hint")));
        }

        /// <summary>
        /// Left and right arm and disarm delete mode for the focused character. Sentinel entries
        /// never enter delete mode. Pressing right twice does nothing more, because _isDeleteCharacterArmed is already
        /// set.
        /// </summary>
        private void HandleCharacterMenuAdjust(string action)
        {
            List<string> entries = GetCharacterMenuEntries();
            if (_characterMenuIndex < 0 || _characterMenuIndex >= entries.Count)
                return;

            // Entry is read by _characterMenuIndex, so the index must have been kept in step with
            // the list built just above.
            string entry = entries[_characterMenuIndex];
            if (entry == "__create_character__" || entry == "__logout__")
                return;

            if (action == "MENU_RIGHT" && !_isDeleteCharacterArmed)
            {
                _isDeleteCharacterArmed = true;
                AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx);
                // The name is the last space-separated word of the entry, which is what the
                // confirm prompt shows.
                string characterName = ExtractCharacterName(entry);
                // A result equal to the key itself is treated as a missing translation, and the
                // English fallback is used instead. In either case {0} is replaced by the
                // character name.
                string format = LangManager.Get("ui_delete_character_confirm") != "ui_delete_character_confirm"
                    ? LangManager.Get("ui_delete_character_confirm")
                    : "Delete {0}? Press Enter to confirm.";
                ScreenReader.Announce(string.Format(format, characterName));
                return;
            }

            // Left disarms and speaks the plain description without the hint. Any other action, or
            // right while already armed, does nothing.
            if (action == "MENU_LEFT" && _isDeleteCharacterArmed)
            {
                _isDeleteCharacterArmed = false;
                AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx);
                ScreenReader.Announce(CharacterEntryText.Describe(entry));
            }
        }

        /// <summary>
        /// Every call disarms delete mode first, even for an action that does not move, so moving
        /// away always cancels a pending deletion.
        /// </summary>
        private void MoveCharacterSelection(string action)
        {
            _isDeleteCharacterArmed = false;
            List<string> entries = GetCharacterMenuEntries();
            if (entries.Count == 0)
                return;

            // Both directions wrap around. Any other action value leaves _characterMenuIndex unchanged but still
            // plays the sound and re-announces the current entry.
            if (action == "MENU_NEXT")
            {
                _characterMenuIndex++;
                if (_characterMenuIndex >= entries.Count) _characterMenuIndex = 0;
            }
            else if (action == "MENU_PREV")
            {
                _characterMenuIndex--;
                if (_characterMenuIndex < 0) _characterMenuIndex = entries.Count - 1;
            }

            AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx);
            AnnounceCharacterSelectionMenuItem(_characterMenuIndex, null);
        }

        /// <summary>
        /// The sentinels are checked before the delete flag. An armed character entry deletes
        /// instead of entering the world, and only an unarmed character entry starts the game.
        /// </summary>
        private void ActivateSelectedCharacterEntry()
        {
            List<string> entries = GetCharacterMenuEntries();
            if (_characterMenuIndex < 0 || _characterMenuIndex >= entries.Count)
                return;

            string entry = entries[_characterMenuIndex];
            if (entry == "__create_character__")
            {
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
                StartCharacterCreationProcess();
                return;
            }

            if (entry == "__logout__")
            {
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
                OnLogoutButtonClickedAction();
                return;
            }

            if (_isDeleteCharacterArmed)
            {
                // No sound here, because ConfirmDeleteSelectedCharacter plays its own.
                ConfirmDeleteSelectedCharacter();
                return;
            }

            AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
            string characterName = ExtractCharacterName(entry);
            // The connecting message is spoken before EnterWorldWithCharacter switches input to
            // game mode.
            ScreenReader.Announce(LangManager.Get("ui_connecting_to") + ": " + characterName);
            EnterWorldWithCharacter(characterName);
        }

        /// <summary>
        /// Repeats the bounds and sentinel checks so it is correct even when called on its own. A
        /// sentinel under the index sends nothing and plays nothing.
        /// </summary>
        private void ConfirmDeleteSelectedCharacter()
        {
            List<string> entries = GetCharacterMenuEntries();
            if (_characterMenuIndex < 0 || _characterMenuIndex >= entries.Count)
                return;

            string entry = entries[_characterMenuIndex];
            if (entry != "__create_character__" && entry != "__logout__")
            {
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
                string characterName = ExtractCharacterName(entry);
                SendDeletePacket(characterName);
            }
        }

        /// <summary>
        /// Stores the pending name and sets _otpFlowAction to "DeleteCharacter" before sending, so
        /// both are already set when any reply arrives. Neither is cleared here. The packet is
        /// DeleteChar#&lt;current language&gt;#&lt;name&gt;.
        /// </summary>
        private void SendDeletePacket(string characterName)
        {
            _deletingCharacterName = characterName;
            _otpFlowAction = "DeleteCharacter";
            _recentClientRequests.Clear();
            NetworkManager.SendPacket("DeleteChar#" + LangManager.CurrentLang + "#" + _deletingCharacterName);
        }

        private void UpdateCharacterList()
        {
            // Setting the source to null first forces the bindable layout to rebuild even when _characterEntries
            // is the same list instance with changed contents.
            BindableLayout.SetItemsSource(charListContainer, null);
            BindableLayout.SetItemsSource(charListContainer, _characterEntries);

            if (layoutEmptyCreateChar != null)
            {
                // The empty create slot is shown while fewer than 3 entries exist, the same count
                // GetCharacterMenuEntries uses for the create sentinel, blank entries included.
                layoutEmptyCreateChar.IsVisible = _characterEntries.Count < 3;
            }
        }

        /// <summary>
        /// Works only when the sender is a Button whose CommandParameter is a string; any other
        /// sender is ignored with no sound. The last word of that string is used as the name.
        /// </summary>
        public void OnPlayCharacterClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is string selectedName)
            {
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);

                string enteredCharName = ExtractCharacterName(selectedName);

                ScreenReader.Announce(LangManager.Get("ui_connecting_to") + ": " + enteredCharName);
                EnterWorldWithCharacter(enteredCharName);
            }
        }

        /// <summary>
        /// Unlike the keyboard path, this sends the delete request at once, with no arming step.
        /// </summary>
        public void OnDeleteCharacterClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is string selectedName)
            {
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);

                string enteredCharName = ExtractCharacterName(selectedName);
                SendDeletePacket(enteredCharName);
            }
        }

        public void OnCreateCharSlotClicked(object sender, EventArgs e)
        {
            AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
            StartCharacterCreationProcess();
        }

        /// <summary>
        /// Sets _isCreatingCharacter and resets gender, hair style and hair type to empty, so
        /// choices from an earlier attempt do not carry into the new packet. It then hides the
        /// select panels and opens the gender menu.
        /// </summary>
        private void StartCharacterCreationProcess()
        {
            _isCreatingCharacter = true;


            _newCharGender = string.Empty;
            _newCharHairStyle = string.Empty;
            _newCharHairType = string.Empty;


            var charSelectPanel = this.FindByName<StackLayout>("CharacterSelectPanel");
            if (charSelectPanel != null) charSelectPanel.IsVisible = false;
            if (aff != null) aff.IsVisible = false;

            ShowCreationMenu();
        }

        // Creation Step 1: Gender (Menu)
        private void ShowCreationMenu()
        {
            // Its title key, ui_okay, is one of the titles StartCharacterSelection closes. The
            // cancel row and CancelActionId both use OpenSettings_Language, which
            // HandleSelectionMenuAction sends to OnCancelCreateClicked.
            var menu = new GameMenu(LangManager.Get("ui_okay"));

            menu.AddItem(LangManager.Get("sex_male"), LangManager.Get("sex_male_desc"), "CreateGender_Male");
            menu.AddItem(LangManager.Get("sex_female"), LangManager.Get("sex_female_desc"), "CreateGender_Female");
            menu.AddItem(LangManager.Get("ui_cancel"), LangManager.Get("desc_cancel"), "OpenSettings_Language");
            menu.CancelActionId = "OpenSettings_Language";

            SetModal(menu, true, true);
        }

        private void ShowAppearanceMenu()
        {
            // Its title key, ui_appearance, is also on the close list in StartCharacterSelection.
            // The back id returns to the gender menu through HandleSelectionMenuAction.
            var menu = new GameMenu(LangManager.Get("ui_appearance"));


            menu.AddItem(LangManager.Get("appearance_skin"), LangManager.Get("appearance_skin_desc"), "CreateSkin_Open");
            menu.AddItem(LangManager.Get("appearance_hair"), LangManager.Get("appearance_hair_desc"), "CreateHair_OpenStyle");
            menu.AddItem(LangManager.Get("act_back"), LangManager.Get("desc_cancel"), "CreateAppearance_Back");

            menu.CancelActionId = "CreateAppearance_Back";

            SetModal(menu, true, true);
        }

        private void ShowHairTypeMenu()
        {
            // The HairType_* rows set the hair type and move on to the name entry. The
            // HairStyle_None row instead sets the style to "None" and reopens this same menu, so a
            // type can still be picked afterwards.
            var menu = new GameMenu(LangManager.Get("ui_hair_type"));

            menu.AddItem(LangManager.Get("hair_type_long"), LangManager.Get("hair_type_long_desc"), "HairType_Long");
            menu.AddItem(LangManager.Get("hair_type_short"), LangManager.Get("hair_type_short_desc"), "HairType_Short");
            menu.AddItem(LangManager.Get("hair_type_braid"), LangManager.Get("hair_type_braid_desc"), "HairType_Braid");
            menu.AddItem(LangManager.Get("hair_style_none"), LangManager.Get("hair_style_none_desc"), "HairStyle_None");
            menu.AddItem(LangManager.Get("act_back"), LangManager.Get("desc_cancel"), "CreateHair_Back");
            menu.CancelActionId = "CreateHair_Back";

            SetModal(menu, true, true);
        }

        /// <summary>
        /// Sets the field's semantic description and opens the text entry with
        /// TryStartCharacterCreation as its submit callback, prefilled with value. The maximum
        /// length passed is int.MaxValue, so the 4–16 limit is applied only by
        /// TryStartCharacterCreation. An error is spoken as "error: hint".
        /// </summary>
        private void AnnounceCreateCharEntryNameFocus(string value = "", string errorMessage = null)
        {
            string label = LangManager.Get("ui_char_name");
            string hint = LangManager.Get("text_entry_type_name_hint");

            SemanticProperties.SetDescription(entryCreateCharName, hint);

            ShowTextEntry(
                label,
                hint,
                value,
                false,
                TryStartCharacterCreation,
                LangManager.Get("ui_confirm"),
                LangManager.Get("ui_cancel"),
                int.MaxValue);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                ScreenReader.Announce(errorMessage + ": " + hint);
                return;
            }

            ScreenReader.Announce(hint);
        }

        /// <summary>
        /// Each rejection plays the rejection sound and reopens the entry with the trimmed name
        /// kept, so the player can edit it rather than retype it. Only a name that passes every
        /// check is sent.
        /// </summary>
        private void TryStartCharacterCreation(string rawName)
        {
            string name = (rawName ?? string.Empty).Trim();

            // Length is measured after trimming. For example, "  Bob " becomes "Bob", which has 3
            // characters and is rejected.
            if (name.Length < 4 || name.Length > 16)
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                AnnounceCreateCharEntryNameFocus(name, LangManager.Get("ui_name_length_invalid"));
                return;
            }

            // Only ASCII letters and digits are accepted, so spaces inside a name or accented
            // letters fail here.
            if (!Regex.IsMatch(name, "^[A-Za-z0-9]+$"))
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                AnnounceCreateCharEntryNameFocus(name, LangManager.Get("ui_name_invalid_chars"));
                return;
            }

            string lowered = name.ToLowerInvariant();
            string[] forbiddenPatterns =
            {
                "gm", "admin", "mod", "server", "npc", "player", "moderator", "staff", "system"
            };

            // A substring test on the lower-cased name, so the patterns match anywhere in it. For
            // example, "Sigma1" becomes "sigma1", which contains "gm" and is rejected.
            foreach (var pattern in forbiddenPatterns)
            {
                if (lowered.Contains(pattern))
                {
                    AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                    AnnounceCreateCharEntryNameFocus(
                        name,
                        LangManager.Get("ui_name_invalid_chars"));

                    return;
                }
            }

            // Connection is checked last, so every local problem with the name is reported before
            // a connection problem.
            if (!NetworkManager.IsConnected)
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                AnnounceCreateCharEntryNameFocus(name, LangManager.Get("ui_not_connected"));
                return;
            }

            AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get("ui_creating_character"));

            // The account email is taken from AccountStorageManager.LastUsedEmail, not from the
            // login fields.
            string email = AccountStorageManager.LastUsedEmail;
            // Field order is email, name, gender, hair type, hair style. The hair type goes in first, which
            // differs from the order in which they are chosen.
            NetworkManager.SendPacket($"NewChar#{email}#{name}#{_newCharGender}#{_newCharHairType}#{_newCharHairStyle}");
        }

        /// <summary>
        /// Action must not be null, because StartsWith on a null string throws. Ids the code does
        /// not recognize fall through every branch and do nothing.
        /// </summary>
        private void HandleSelectionMenuAction(string action)
        {
            // The creation menus' ids in the forms below: a gender opens the appearance menu, the
            // hair row the hair menu with its style (HairStyle_*), a hair type the name entry.
            if (action.StartsWith("CreateGender_")) action = "Open_Appearance#" + action.Substring(13);
            else if (action == "CreateHair_OpenStyle" || action.StartsWith("HairStyle_")) action = "Open_Hair#" + (action.StartsWith("HairStyle_") ? action.Substring(10) : _newCharHairStyle);
            else if (action.StartsWith("HairType_")) action = "Set_Hair#" + action.Substring(9);
            if (action.StartsWith("Open_Appearance#"))
            {
                _newCharGender = action.Substring("Open_Appearance#".Length);
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
                ShowAppearanceMenu();
            }
            else if (action.StartsWith("Open_Hair#"))
            {
                // Opening from CreateHair_OpenStyle keeps the current _newCharHairStyle, which is
                // empty after StartCharacterCreationProcess until a HairStyle_* row is chosen.
                _newCharHairStyle = action.Substring("Open_Hair#".Length);
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
                ShowHairTypeMenu();
            }
            else if (action.StartsWith("Set_Hair#"))
            {
                _newCharHairType = action.Substring("Set_Hair#".Length);
                AudioManager.Play2D("perform.wav", 1.0f, false, SoundGroup.Sfx);
                // The hair menu closes under the name entry, or its Enter would run this row again.
                CloseModal(false);
                AnnounceCreateCharEntryNameFocus(string.Empty, null);
            }
            else if (action == "CreateAppearance_Back") { AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx); ShowCreationMenu(); }
            else if (action == "CreateHair_Back") { AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx); ShowAppearanceMenu(); }
            else if (action == "OpenSettings_Language") { OnCancelCreateClicked(null, EventArgs.Empty); }
        }

        /// <summary>
        /// Form-based creation that reads the name entry and three pickers. It checks the
        /// connection, that all four values are non-empty, and that the name is 4 to 16 characters
        /// long. It then sends the same NewChar field layout as TryStartCharacterCreation.
        /// </summary>
        public void OnConfirmCreateClicked(object sender, EventArgs e)
        {
            if (!NetworkManager.IsConnected)
            {
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("ui_not_connected"));
                return;
            }

            string name = entryCharNameForm.Text?.Trim() ?? string.Empty;
            string gender = pickerGender.SelectedItem?.ToString() ?? string.Empty;
            string hairType = pickerHairType.SelectedItem?.ToString() ?? string.Empty;
            string hairStyle = pickerHairStyle.SelectedItem?.ToString() ?? string.Empty;

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(gender) ||
                string.IsNullOrEmpty(hairType) || string.IsNullOrEmpty(hairStyle))
            {
                string announce = LangManager.Get("ui_fill_all_fields");
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                // A translation result equal to its key is treated as missing, and the English
                // text is spoken instead.
                ScreenReader.Announce((announce != "ui_fill_all_fields") ? announce : "All fields must be filled");
                return;
            }
            if (name.Length < 4 || name.Length > 16)
            {
                string announce = LangManager.Get("ui_name_length_invalid");
                AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                ScreenReader.Announce((announce != "ui_name_length_invalid") ? announce : "Name must be 4-16 characters");
                return;
            }

            string email = AccountStorageManager.LastUsedEmail;
            NetworkManager.SendPacket($"NewChar#{email}#{name}#{gender}#{hairType}#{hairStyle}");
        }

        /// <summary>
        /// The card flip is awaited before the creation container is hidden. The stopwatch is
        /// reset, creation mode ends, and character select is rebuilt from scratch.
        /// </summary>
        public async void OnCancelCreateClicked(object sender, EventArgs e)
        {
            await AnimateCardFlipToBack(formContainer_Fixed);
            containerCharCreate.IsVisible = false;

            if (containerCharSelect != null)
            {
                containerCharSelect.IsVisible = true;
            }

            _charCreationStopwatch.Reset();
            // Creation is over (as the created reply ends it): keys reach character select again.
            _isCreatingCharacter = false;

            StartCharacterSelection();
        }


        public void OnLogoutButtonClicked(object sender, EventArgs e)
        {
            OnLogoutButtonClickedAction();
        }

        /// <summary>
        /// Tears down the session: it stops sounds, closes chat, and clears the bank authorization,
        /// map name and game mode before disconnecting. It then shows the login screen, ends the
        /// chat log, and clears the chat state.
        /// </summary>
        private void OnLogoutButtonClickedAction()
        {
            AudioManager.Play2D("logout.wav", 1.0f, false, SoundGroup.Sfx);
            AudioManager.StopAllSounds();

            CloseChatBoxUI();
            ClearSoundPoses();

            ScreenReader.Announce(LangManager.Get("ui_logged_out"));

            IsBankSessionAuthorized = false;
            MapManager.CurrentMapName = string.Empty;
            InputManager.IsGameMode = false;

            NetworkManager.Disconnect();

            ShowLoginScreen(false, null);

            EndChatLogForCharacter();

            // _chatScroll set to -1 marks no selection, as opposed to index 0.
            chatMessages.Clear();
            _chatCatIndex = 0;
            _chatScroll = -1;
        }
        /// <summary>
        /// Marks select closed, stops the menu theme, hides the panel, switches input to game mode,
        /// speaks the start hint, and resets party state. It sends BeginGame last.
        /// </summary>
        private void EnterWorldWithCharacter(string characterName)
        {
            _isCharacterSelectOpen = false;


            // Errors from stopping the theme are swallowed so entering the world is not
            // interrupted.
            try { AudioManager.StopSound("menu_theme.mp3"); } catch (Exception) { }


            var panel = this.FindByName<StackLayout>("CharacterSelectPanel");
            if (panel != null) panel.IsVisible = false;


            // Active keys are cleared before game mode is switched on, so game mode starts with no
            // key marked active.
            InputManager.ClearActiveKeys();
            InputManager.IsGameMode = true;


            string announcement = LangManager.Get("in_game_hotkeys_desc");
            // A missing translation, detected when the result equals the key, falls back to the
            // English hint.
            if (announcement == "in_game_hotkeys_desc") announcement = "Press F1 for help";
            ScreenReader.Speak(announcement, true, true, "GameStart");

            // A second discarded delayed continuation, like the one in StartCharacterSelection; it
            // runs after this method has returned.
            _ = Task.Delay(100).ContinueWith(OnGameStartDelayElapsed);


            PlayerController.CharName = characterName;
            BeginChatLogForCharacter(characterName);


            // Per-session state is reset before BeginGame is sent, so any reply handling starts
            // from a clean state. _enteredWorldAt records the request time in UTC.
            _isInParty = false;
            _isPartyLeader = false;
            _partyLeaderName = string.Empty;
            _partyMembers.Clear();
            _enteredWorldAt = DateTime.UtcNow;

            NetworkManager.SendPacket("BeginGame#" + characterName);
            System.Console.WriteLine("Sending request to enter the game as character: " + characterName + ".");
        }

        /// <summary>
        /// Returns the text after the last space, trimmed. For example, "Lv5 Bob" gives "Bob" and
        /// "Bob" gives "Bob". With a trailing space, "Bob " gives an empty string, because the last
        /// space is the final character. Null or empty input gives an empty string.
        /// </summary>
        private string ExtractCharacterName(string rawName)
        {
            if (string.IsNullOrEmpty(rawName)) return string.Empty;
            int lastIndex = rawName.LastIndexOf(' ');
            if (lastIndex < 0) return rawName.Trim();
            return rawName.Substring(lastIndex + 1).Trim();
        }

        /// <summary>
        /// Builds the two-row inquiry menu. The yes row triggers CloseServerFeedback and the back
        /// row triggers CancelInquiry, and both are handled by HandleInquiryMenuAction.
        /// </summary>
        private void ExecuteServerFeedback(bool confirmed)
        {
            // _isInquiryFromEscapeMenu records whether the inquiry came from the escape menu. AnnounceModalConfirm uses
            // it to decide whether to reopen that menu afterwards.
            _isInquiryFromEscapeMenu = confirmed;

            GameMenu menu = new GameMenu(LangManager.Get("title_inquiry"));
            menu.AddItem(LangManager.Get("inquiry_yes"), LangManager.Get("inquiry_yes_desc"), "CloseServerFeedback", false);
            menu.AddItem(LangManager.Get("act_back"), string.Empty, "CancelInquiry", false);
            SetModal(menu, true, true);
        }

        /// <summary>
        /// Returns true when the id belongs to the inquiry flow, so the caller can stop
        /// dispatching, and false for any other id. OpenInquiry passes true, so the escape menu is
        /// reopened afterwards.
        /// </summary>
        private bool HandleInquiryMenuAction(string action)
        {
            if (action == "OpenInquiry")
            {
                ExecuteServerFeedback(true);
                return true;
            }

            if (action == "CloseServerFeedback")
            {
                if (TrySubmitInquiry("inquiry_subject", "inquiry_body"))
                {
                    AnnounceModalConfirm(LangManager.Get("inquiry_sent"));
                }
                else
                {
                    AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get("inquiry_failed"));
                }
                return true;
            }

            if (action == "CancelInquiry")
            {
                AnnounceModalConfirm(null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Closes the current modal, then builds optional feedback. From the escape menu, it
        /// reopens that menu and uses its title and focused item. Otherwise, when adq is visible,
        /// it uses the current register field text.
        /// </summary>
        private void AnnounceModalConfirm(string prefix = null)
        {
            CloseModal(true);

            string feedback = string.Empty;

            if (_isInquiryFromEscapeMenu)
            {
                OpenEscapeMenu();
                if (vm != null && vm.Items.Count > 0)
                {
                    // Math.Min clamps CurrentIndex to the last item, so an index past the end
                    // still reads a valid row.
                    GameMenuItem selectedItem = vm.Items[Math.Min(vm.CurrentIndex, vm.Items.Count - 1)];
                    feedback = vm.Title + ". " + selectedItem.Name;
                }
            }
            else if (adq?.IsVisible ?? false)
            {
                feedback = _registerFieldTexts[_registerFieldIndex];
            }

            // With a prefix, the prefix is spoken, followed by ". feedback" when feedback exists;
            // for example "Sent. Menu. Resume". Without a prefix, feedback is spoken only outside
            // the escape-menu case.
            if (!string.IsNullOrEmpty(prefix))
            {
                ScreenReader.Announce(string.IsNullOrEmpty(feedback) ? prefix : prefix + ". " + feedback);
            }
            else if (!_isInquiryFromEscapeMenu && !string.IsNullOrEmpty(feedback))
            {
                ScreenReader.Announce(feedback);
            }
        }

        /// <summary>
        /// Routes one input action within the open modal held in vm, and does nothing when vm is
        /// null. A strict request ignores MENU_ACTIVATE and ignores adjust keys unless OnAdjust is
        /// set. UI_CONFIRM still works there.
        /// </summary>
        private void HandleModalNavigation(string action)
        {
            if (vm == null)
            {
                return;
            }

            bool isAdjustAction = action == "MENU_LEFT" || action == "UI_HORIZONTAL_PREVIOUS" ||
                                  action == "MENU_RIGHT" || action == "UI_HORIZONTAL_NEXT";

            if (vm.IsStrictModalRequest)
            {
                if (action == "MENU_ACTIVATE") return;
                if (isAdjustAction && vm.OnAdjust == null) return;
            }

            if (action == "MENU_PREV" || action == "UI_VERTICAL_PREVIOUS")
            {
                if (vm.Items.Count == 0) return;
                // The current readout is stopped before the index changes, so speech for the old
                // item does not overlap the new one. Movement wraps: from 0, PREV goes to Count −
                // 1.
                StopCurrentItemReadout();
                vm.CurrentIndex--;
                if (vm.CurrentIndex < 0) vm.CurrentIndex = vm.Items.Count - 1;
                vm.OnIndexChanged?.Invoke(vm);
                AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx);
                UpdateModalUi();
                UpdateModalAccessibility();
            }
            else if (action == "MENU_NEXT" || action == "UI_VERTICAL_NEXT")
            {
                if (vm.Items.Count == 0) return;
                StopCurrentItemReadout();
                vm.CurrentIndex++;
                if (vm.CurrentIndex >= vm.Items.Count) vm.CurrentIndex = 0;
                vm.OnIndexChanged?.Invoke(vm);
                AudioManager.Play2D("buy.wav", 1.0f, false, SoundGroup.Sfx);
                UpdateModalUi();
                UpdateModalAccessibility();
            }
            else if (isAdjustAction)
            {
                // When OnAdjust exists it fully owns left and right, and no sound is played here.
                // Without it, menu_edge.wav is played and nothing changes.
                if (vm.OnAdjust != null)
                {
                    vm.OnAdjust(vm, action);
                    return;
                }

                AudioManager.Play2D("menu_edge.wav", 1.0f, false, SoundGroup.Sfx);
            }
            else if (vm.ToggleAction == "OpenAchievements" &&
                     vm.Title == LangManager.Get("menu_achievements"))
            {
                HandleAchievementsNavigation(action);
            }
            else if (!HandleMagicListNavigation(action))
            {
                if (action == "UI_CONFIRM" || (!vm.IsStrictModalRequest && action == "MENU_ACTIVATE"))
                {
                    if (vm.Items.Count == 0) return;

                    var (confirmAction, cancelAction) = vm.GetConfirmAndCancelActions();
                    if (!string.IsNullOrEmpty(confirmAction) && !string.IsNullOrEmpty(cancelAction))
                    {
                        // With both ids set, only two outcomes exist: the cancel id if the focused
                        // row carries it, otherwise the confirm id. So with items [InfoText,
                        // Confirm, Cancel], confirming on the InfoText row runs the confirm
                        // action. The disabled check below is skipped on this path.
                        ExecuteMenuAction(vm.Items[vm.CurrentIndex].ActionId == cancelAction ? cancelAction : confirmAction);
                        return;
                    }

                    GameMenuItem selectedItem = vm.Items[vm.CurrentIndex];
                    if (selectedItem.IsDisabled)
                    {
                        AudioManager.Play2D("menu_loop.wav", 1.0f, false, SoundGroup.Sfx);
                        ScreenReader.Announce(LangManager.Get("ui_item_disabled"));
                        return;
                    }

                    ExecuteMenuAction(selectedItem.ActionId);
                }
                else if (action == "UI_BACK")
                {
                    // Back tries the cancel id first, unless it is "NoAction", then the menu's
                    // back action, and closes the modal only when neither exists.
                    string fallbackAction = vm.GetConfirmAndCancelActions().Item2;
                    if (!string.IsNullOrEmpty(fallbackAction) && fallbackAction != "NoAction")
                    {
                        ExecuteMenuAction(fallbackAction);
                        return;
                    }

                    string backAction = vm.GetBackAction();
                    if (!string.IsNullOrEmpty(backAction))
                    {
                        ExecuteMenuAction(backAction);
                        return;
                    }

                    CloseModal(true);
                }
            }
        }

        /// <summary>
        /// Builds the menu but does not show it; the caller passes it to SetModal. Because it is
        /// strict, MENU_ACTIVATE is ignored and only UI_CONFIRM or back act. The optional info row
        /// comes first, then Confirm, then Cancel.
        /// </summary>
        public GameMenu CreateModalConfirmation(string title, string confirmActionId, string cancelActionId, string infoText = null)
        {
            var menu = new GameMenu(title);
            menu.ConfirmActionId = confirmActionId;
            menu.CancelActionId = cancelActionId;
            menu.IsStrictModalRequest = true;

            if (!string.IsNullOrEmpty(infoText))
            {
                menu.AddItem(infoText, string.Empty, "InfoText");
            }

            menu.AddItem(LangManager.Get("ui_confirm"), string.Empty, confirmActionId);
            menu.AddItem(LangManager.Get("ui_cancel"), string.Empty, cancelActionId);
            return menu;
        }

        /// <summary>
        /// A later registration under the same action replaces the earlier handler.
        /// </summary>
        public static void RegisterUIAction(string action, Action<MainPage> openHandler)
        {
            ModalActionRegistry[action] = openHandler;
        }

        /// <summary>
        /// The _builtInUiActionsRegistered flag makes the built-in registration happen once per page instance.
        /// ModalActionRegistry is static, so a second page would overwrite these entries with
        /// handlers bound to itself.
        /// </summary>
        private void EnsureBuiltInUiActionHandlersRegistered()
        {
            if (_builtInUiActionsRegistered)
            {
                return;
            }

            _builtInUiActionsRegistered = true;
            RegisterUIAction("OpenStats", OpenStatsUi);
            RegisterUIAction("OpenAchievements", OpenAchievementsUi);
            RegisterUIAction("OpenQuests", OpenQuestsUi);
            RegisterUIAction("OpenFriends", OpenFriendsUi);
            RegisterUIAction("OpenMail", OpenMailUi);
            RegisterUIAction("OpenMap", OpenMapUi);
            RegisterUIAction("OpenInventory", OpenInventoryUi);
            // InputManager names the inventory key (I) and the equipment key (Shift+I) by these actions.
            RegisterUIAction("GlanceSelf", OpenInventoryUi);
            RegisterUIAction("ActionShiftI", OpenInventoryUi);
            // InputManager names the party key (P) and the friends key (F) by these actions.
            RegisterUIAction("Cancel", page => page.ShowPartyMenu(false));
            RegisterUIAction("Friendlist", OpenFriendsUi);
            RegisterUIAction("OpenSkills", OpenSkillsUi);
            RegisterUIAction("OpenBank", OpenBankUi);
        }

        /// <summary>
        /// Null or empty returns false. Otherwise the action is known if it is registered here or
        /// if InputManager reports it as a UI action.
        /// </summary>
        public static bool IsKnownUIAction(string action)
        {
            if (string.IsNullOrEmpty(action)) return false;
            return ModalActionRegistry.ContainsKey(action) || InputManager.IsUIAction(action);
        }

        /// <summary>
        /// Returns true only when an action was opened or dispatched. It refuses while afq, agb or
        /// any modal activity panel is visible. Registration happens lazily on the first call.
        /// </summary>
        public bool ToggleUI(string action)
        {
            if (string.IsNullOrEmpty(action)) return false;


            EnsureBuiltInUiActionHandlersRegistered();

            if ((afq?.IsVisible ?? false) ||
                (agb?.IsVisible ?? false) ||
                IsAnyModalActivityPanelVisible())
            {
                return false;
            }

            // This branch runs only when afw is visible and vm is set. A strict request blocks
            // every toggle, and an unknown action returns false with the modal left open. If afw
            // is visible but vm is null, the else branch opens the action directly.
            if ((afw?.IsVisible ?? false) && vm != null)
            {
                if (vm.IsStrictModalRequest) return false;

                // A managed dispatch closes the modal after it succeeds. A known action closes the
                // modal first and then opens the new UI.
                if (TryDispatchManagedUiAction(vm, action))
                {
                    CloseModal(true);
                    return true;
                }
                if (IsKnownUIAction(action))
                {
                    CloseModal(true);
                    OpenUIAction(action);
                    return true;
                }
            }
            else if (IsKnownUIAction(action))
            {
                OpenUIAction(action);
                return true;
            }

            return false;
        }
    }
}
