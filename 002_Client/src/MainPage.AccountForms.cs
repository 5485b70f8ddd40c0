/*
 * Handles two jobs for the page: looping pickup sounds for nearby ground items, and the account
 * screens for login, registration, password reset and one-time codes. The ground-item methods
 * share three collections guarded by _groundItemSyncLock, and they call AudioManager only after
 * releasing that lock. The account screens work two ways. The Submit*Form methods read MAUI Entry
 * controls, while the OpenCustom*Menu builders list GameMenu items whose actions
 * ExecuteCustomAction sends to text prompts or to the Execute* methods. Both routes record
 * _pendingEmail, _pendingPassword and _otpFlowAction before sending a request, and code submission
 * and resend later branch on that flow value. Every failed check plays the error sound and
 * announces a localized message.
 */
using Silk.NET.OpenAL;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;

namespace Client
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Keeps a looping pickup sound on at most the eight nearest ground items on the player's
        /// floor, starting and stopping only the difference from the previous set. For example, if
        /// A and B were playing and the nearest set is now B and C, only A is stopped and only C is
        /// started.
        /// </summary>
        public static void RefreshGroundItemSounds()
        {
            List<string> staleTags = new List<string>();
            List<MapEntity> newTags = new List<MapEntity>();

            // Both lists are filled inside the lock and acted on after it. This keeps audio calls
            // out of the critical section while still working from one consistent view of the
            // collections.
            lock (_groundItemSyncLock)
            {
                // Nothing is active and nothing is playing, so there is nothing to add or stop.
                if (_activeGroundItems.Count == 0 && _aliveGroundItemTags.Count == 0)
                {
                    return;
                }

                // The player's coordinates are truncated to whole numbers before the distance
                // sort. Z is compared exactly, so items on other floors never qualify.
                int playerX = (int)PlayerController.PosX;
                int playerY = (int)PlayerController.PosY;
                int playerZ = PlayerController.Z;

                // Names are compared case-insensitively, so tags that differ only in case count as
                // the same item. OrderBy is stable, so items at equal distance keep their
                // dictionary order when the cut at eight falls between them.
                HashSet<string> wanted =
                    new HashSet<string>(
                        _activeGroundItems.Values
                            .Where(item => item.Z == playerZ)
                            .OrderBy(item => DistanceSquared(item, playerX, playerY))
                            .Take(8)
                            .Select(item => item.Name),
                        StringComparer.OrdinalIgnoreCase);

                // Stale tags are collected first and removed in a second loop, because removing
                // entries from the set while enumerating it would throw.
                foreach (string existing in _aliveGroundItemTags)
                {
                    if (!wanted.Contains(existing))
                    {
                        staleTags.Add(existing);
                    }
                }

                foreach (string staleTag in staleTags)
                {
                    _aliveGroundItemTags.Remove(staleTag);
                }

                // HashSet.Add returns false for tags that are already playing. As a result, only
                // newly wanted items are looked up by name and queued to start.
                foreach (string wantedTag in wanted)
                {
                    if (_aliveGroundItemTags.Add(wantedTag))
                    {
                        newTags.Add(_activeGroundItems[wantedTag]);
                    }
                }
            }

            // A sound's tag is the shared prefix plus the item name. Play3D below uses the same
            // string, which lets StopTagged find the loop it started.
            foreach (string staleTag in staleTags)
            {
                AudioManager.StopTagged(SoundTags.GroundItemPrefix + staleTag);
            }

            foreach (MapEntity newTag in newTags)
            {
                // The position takes the item's PX and PY with a fixed height of zero.
                AudioManager.Play3D(
                    SoundPaths.GroundPickup,
                    new Vector3((float)newTag.PX, (float)newTag.PY, 0f),
                    0.8f,
                    2f,
                    30f,
                    true,
                    SoundGroup.Sfx,
                    SoundTags.GroundItemPrefix + newTag.Name,
                    DistanceFalloff.Linear);
            }
        }

        /// <summary>
        /// Drops one item from all three collections. Audio is touched only if the item actually
        /// had a playing loop.
        /// </summary>
        private static void RemoveGroundItem(string tag)
        {
            bool removed;
            lock (_groundItemSyncLock)
            {
                _spawnedTags.Remove(tag);
                _activeGroundItems.Remove(tag);
                removed = _aliveGroundItemTags.Remove(tag);
            }

            // An item that was never among the nearest eight has no sound to stop, and removing it
            // cannot open a slot.
            if (!removed)
            {
                return;
            }

            AudioManager.StopTagged(SoundTags.GroundItemPrefix + tag);
            // A slot among the eight has just been freed, so the refresh can start the
            // next-nearest item on the same floor.
            RefreshGroundItemSounds();
        }

        /// <summary>
        /// Empties every ground-item collection and stops every loop that was playing.
        /// </summary>
        private static void ClearGroundItems()
        {
            List<string> looping;
            lock (_groundItemSyncLock)
            {
                // The playing tags are copied before the clear so their sounds can still be
                // stopped after the lock is released.
                looping = _aliveGroundItemTags.ToList();
                _spawnedTags.Clear();
                _activeGroundItems.Clear();
                _aliveGroundItemTags.Clear();
            }

            foreach (string tag in looping)
            {
                AudioManager.StopTagged(SoundTags.GroundItemPrefix + tag);
            }
        }

        /// <summary>
        /// Stops and forgets every queued sound.
        /// </summary>
        private void ClearQueuedSounds()
        {
            // Changing _soundGeneration means any code holding a previously read value will now
            // see a different number.
            _soundGeneration++;

            foreach (string snd in _soundQueue)
                AudioManager.StopSound(snd);
            _soundQueue.Clear();
        }

        /// <summary>
        /// Login from the page's Entry controls. The email is trimmed, but the password is taken
        /// exactly as typed. A password made only of whitespace is still rejected by the check
        /// below.
        /// </summary>
        private void SubmitLoginForm() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            string email = loginEmailEntry.Text?.Trim() ?? string.Empty;
            string pwd = loginPasswordEntry.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_email_required"));
                return;
            }
            if (string.IsNullOrWhiteSpace(pwd)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_required"));
                return;
            }
            // The email is the account's the session plays (a new character is created for it).
            // With remember-me on, the password is stored locally. With it off, any stored
            // password for that email is cleared.
            AccountStorageManager.LastUsedEmail = email;
            if (rememberMeCheckBox.IsChecked) {
                AccountStorageManager.SavePasswordLocally(email, pwd);
            } else {
                AccountStorageManager.ClearPasswordLocally(email);
            }
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            // The login packet is the action prefix, the email, the separator and then the
            // password.
            NetworkManager.SendPacket(AppConstants.ActionLogin + email + AppConstants.PacketSeparator + pwd, 0, true);
        }

        /// <summary>
        /// Registration from controls found by name. A missing control gives null through the ?.
        /// chain, which becomes an empty string and then fails the required-field check.
        /// </summary>
        private void SubmitRegisterForm() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            string email = ((Microsoft.Maui.Controls.Entry)FindByName(AppConstants.AuthRegEmailEntry))?.Text?.Trim() ?? string.Empty;
            string pwd = ((Microsoft.Maui.Controls.Entry)FindByName(AppConstants.AuthRegPasswordEntry))?.Text ?? string.Empty;
            string repeat = ((Microsoft.Maui.Controls.Entry)FindByName(AppConstants.AuthRegPasswordRepeatEntry))?.Text ?? string.Empty;
            // The format check below only needs the at-sign and dot markers to appear somewhere in
            // the string. Their order and position are not checked.
            if (string.IsNullOrWhiteSpace(email)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_email_required"));
                return;
            }
            // Basic email format validation
            if (!email.Contains(AppConstants.EmailAt) || !email.Contains(AppConstants.EmailDot)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_invalid_email"));
                return;
            }
            if (string.IsNullOrWhiteSpace(pwd)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_required"));
                return;
            }
            // Length counts characters, so "12345" is rejected and "123456" passes.
            if (pwd.Length < 6) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_too_short"));
                return;
            }
            if (pwd != repeat) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_mismatch"));
                return;
            }
            // Only the email and language go out now. The password waits in _pendingPassword until
            // the code step sends it with ActionOtpRegister, and _otpFlowAction tells that step
            // which packet to build.
            _pendingEmail = email;
            _pendingPassword = pwd;
            _otpFlowAction = AppConstants.FlowRegister;
            _recentClientRequests.Clear();
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(AppConstants.ActionRegister + _pendingEmail + AppConstants.PacketSeparator + LangManager.CurrentLang, 0, true);
        }

        /// <summary>
        /// Starts a password reset for the typed email. It sets the reset flow so the following
        /// code and new-password steps use _pendingEmail.
        /// </summary>
        private void SubmitResetForm() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            var emailEntry = FindByName(AppConstants.AuthResetEmailEntry) as Microsoft.Maui.Controls.Entry;
            string email = emailEntry?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_email_required"));
                return;
            }
            if (!email.Contains(AppConstants.EmailAt) || !email.Contains(AppConstants.EmailDot)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_invalid_email"));
                return;
            }
            _pendingEmail = email;
            _otpFlowAction = AppConstants.FlowReset;
            _recentClientRequests.Clear();
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(AppConstants.ActionReset + _pendingEmail + AppConstants.PacketSeparator + LangManager.CurrentLang, 0, true);
        }

        /// <summary>
        /// Sends the typed code using whichever flow was last started. If _otpFlowAction matches
        /// none of the three flows, the bell and "verifying" announcement still play but no packet
        /// is sent.
        /// </summary>
        private void SubmitOtpForm() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            string input = ((Microsoft.Maui.Controls.Entry)FindByName(AppConstants.AuthOtpEntry))?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(input)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_otp_required"));
                return;
            }

            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get("menu_otp_verifying"));

            if (_otpFlowAction == AppConstants.FlowRegister) {
                NetworkManager.SendPacket(AppConstants.ActionOtpRegister + _pendingEmail + AppConstants.PacketSeparator + _pendingPassword + AppConstants.PacketSeparator + input, 0, true);
            } else if (_otpFlowAction == AppConstants.FlowReset) {
                // The reset code is kept so SubmitNewPasswordForm can send it again together with
                // the new password.
                _verifiedResetOtp = input;
                NetworkManager.SendPacket(AppConstants.ActionOtpReset + _pendingEmail + AppConstants.PacketSeparator + _verifiedResetOtp, 0, true);
            } else if (_otpFlowAction == AppConstants.FlowLogin) {
                // The login flow identifies the account by _pendingOtpEmail rather than
                // _pendingEmail.
                NetworkManager.SendPacket(AppConstants.ActionOtpLogin + _pendingOtpEmail + AppConstants.PacketSeparator + input, 0, true);
            }
        }

        /// <summary>
        /// Sets the new password at the end of a reset. It depends on _pendingEmail and
        /// _verifiedResetOtp, which are stored by the earlier reset and code steps.
        /// </summary>
        private void SubmitNewPasswordForm() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            string p1 = ((Microsoft.Maui.Controls.Entry)FindByName(AppConstants.AuthNewPassPhase1Entry))?.Text ?? string.Empty;
            string p2 = ((Microsoft.Maui.Controls.Entry)FindByName(AppConstants.AuthNewPassPhase2Entry))?.Text ?? string.Empty;
            // An empty or whitespace-only first field returns with no sound or announcement.
            if (string.IsNullOrWhiteSpace(p1)) {
                return;
            }
            if (p1.Length < 6) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_too_short"));
                return;
            }
            if (p1 != p2) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_mismatch"));
                return;
            }

            _recentClientRequests.Clear();
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            // The field order is email, new password, then the reset code.
            NetworkManager.SendPacket(AppConstants.ActionNewPassword + _pendingEmail + AppConstants.PacketSeparator + p1 + AppConstants.PacketSeparator + _verifiedResetOtp, 0, true);
        }

        /// <summary>
        /// Combines the flow with both pending emails and lowercases the result. This ties a
        /// cooldown to one flow and address, regardless of letter case.
        /// </summary>
        private string BuildCooldownKey() {
            return (_otpFlowAction + AppConstants.PacketSeparator + _pendingEmail + AppConstants.PacketSeparator + _pendingOtpEmail).ToLowerInvariant();
        }

        /// <summary>
        /// Records which flow and address the cooldown applies to and when it ends, using UTC so
        /// local clock-zone changes do not shift it.
        /// </summary>
        private void StartResendCooldown(TimeSpan duration) {
            _resendCooldownKey = BuildCooldownKey();
            _resendCooldownUntil = DateTime.UtcNow + duration;
        }

        /// <summary>
        /// Returns zero if the flow or either email has changed since the cooldown started. For
        /// example, switching from registering to resetting the same address is not blocked.
        /// </summary>
        private TimeSpan GetResendCooldownRemaining() {
            if (_resendCooldownKey != BuildCooldownKey()) {
                return TimeSpan.Zero;
            }
            TimeSpan remaining = _resendCooldownUntil - DateTime.UtcNow;
            // Both an exact zero and a negative remainder (an expired cooldown) give zero.
            if (!(remaining > TimeSpan.Zero)) {
                return TimeSpan.Zero;
            }
            return remaining;
        }

        /// <summary>
        /// Chooses a minutes or seconds message and always rounds up. For example, 61 s becomes
        /// 1.02 min, which shows as 2 minutes, while exactly 60 s shows as 1 minute.
        /// </summary>
        private static string GetCooldownMessage(TimeSpan remaining) {
            if (remaining.TotalSeconds >= 60d) {
                return string.Format(LangManager.Get("error_resend_cooldown_minutes"), (int)Math.Ceiling(remaining.TotalMinutes));
            }
            // Anything under a minute is rounded up to whole seconds, with a floor of 1. For
            // example, 0.2 s shows as 1 second and 59.4 s shows as 60 seconds.
            return string.Format(LangManager.Get("error_resend_cooldown_seconds"), Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds)));
        }

        /// <summary>
        /// Asks the server to send the code again, unless a cooldown for the current flow and
        /// address is still running. The handler does not start a cooldown itself.
        /// </summary>
        private void OnResendOtpClicked(object sender, EventArgs e) {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            TimeSpan resendRemaining = GetResendCooldownRemaining();
            if (resendRemaining > TimeSpan.Zero) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(GetCooldownMessage(resendRemaining));
                return;
            }

            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get("menu_otp_resend_announce"));

            // A register or reset resend reuses the same packet as the original request.
            if (_otpFlowAction == AppConstants.FlowRegister) {
                NetworkManager.SendPacket(AppConstants.ActionRegister + _pendingEmail + AppConstants.PacketSeparator + LangManager.CurrentLang, 0, true);
            } else if (_otpFlowAction == AppConstants.FlowReset) {
                NetworkManager.SendPacket(AppConstants.ActionReset + _pendingEmail + AppConstants.PacketSeparator + LangManager.CurrentLang, 0, true);
            } else if (_otpFlowAction == AppConstants.FlowLogin) {
                // The login resend puts the language before the email, which is the reverse of the
                // other two flows.
                NetworkManager.SendPacket(AppConstants.ActionLoginOtpResend + LangManager.CurrentLang + AppConstants.PacketSeparator + _pendingOtpEmail, 0, true);
            }
        }

        /// <summary>
        /// Builds the login menu. On the first opening with no email in memory, the last used email
        /// and any stored password are loaded into both the fields and the Entry controls.
        /// </summary>
        public void OpenCustomLoginMenu(bool preserveIndex = false)
        {
            if (string.IsNullOrEmpty(_savedEmail) && !string.IsNullOrEmpty(AccountStorageManager.LastUsedEmail))
            {
                _savedEmail = AccountStorageManager.LastUsedEmail;
                _savedPassword = AccountStorageManager.LoadPasswordLocally(_savedEmail);
                // Remember-me starts on only when a password was actually stored for that email.
                _rememberMe = !string.IsNullOrEmpty(_savedPassword);
                loginEmailEntry.Text = _savedEmail;
                loginPasswordEntry.Text = _savedPassword;
                rememberMeCheckBox.IsChecked = _rememberMe;
            }

            // The text-input callbacks reopen the menu with preserveIndex set, so the cursor stays
            // on the field just edited instead of jumping to the top.
            int idx = (preserveIndex && _activeMenu != null) ? _activeMenu.CurrentIndex : 0;
            GameMenu m = new GameMenu(LangManager.Get("title_account"));

            // The password is shown as one asterisk per character, for example "secret" as six
            // asterisks. An empty password gives an empty string, which is then replaced by the
            // "not set" label.
            string maskedPass = new string('*', _savedPassword.Length);
            if (string.IsNullOrEmpty(maskedPass)) maskedPass = LangManager.Get("menu_not_set");

            string emailDisplay = string.IsNullOrEmpty(_savedEmail) ? LangManager.Get("menu_not_set") : _savedEmail;

            m.AddItem($"{LangManager.Get("menu_email")}: {emailDisplay}", LangManager.Get("action_change"), "btn_login_email", false);
            m.AddItem($"{LangManager.Get("menu_password")}: {maskedPass}", LangManager.Get("action_change"), "btn_login_pass", false);
            string remStatus = LangManager.Get("menu_remember") + ": " + (_rememberMe ? AppConstants.MenuOnLabel : AppConstants.MenuOffLabel);
            m.AddItem(remStatus, LangManager.Get("menu_toggle"), "btn_login_remember", false);
            m.AddItem(LangManager.Get("title_account"), LangManager.Get("hint_login"), "btn_login_submit", false);

            m.CurrentIndex = idx;
            OpenMenu(m, true, true);
        }

        /// <summary>
        /// Registration menu with an email, a password and a repeat field plus submit, all masked
        /// the same way as in the login menu.
        /// </summary>
        public void OpenCustomRegisterMenu(bool preserveIndex = false)
        {
            int idx = (preserveIndex && _activeMenu != null) ? _activeMenu.CurrentIndex : 0;
            GameMenu m = new GameMenu(LangManager.Get("menu_register"));

            string regEmailDisplay = string.IsNullOrEmpty(_registerEmail) ? LangManager.Get("menu_not_set") : _registerEmail;
            string regPassMasked = new string('*', _registerPassword.Length);
            if (string.IsNullOrEmpty(regPassMasked)) regPassMasked = LangManager.Get("menu_not_set");
            string regPasswordRepeatMasked = new string('*', _registerPasswordRepeat.Length);
            if (string.IsNullOrEmpty(regPasswordRepeatMasked)) regPasswordRepeatMasked = LangManager.Get("menu_not_set");

            m.AddItem($"{LangManager.Get("menu_email")}: {regEmailDisplay}", LangManager.Get("action_change"), "btn_reg_email", false);
            m.AddItem($"{LangManager.Get("menu_password")}: {regPassMasked}", LangManager.Get("action_change"), "btn_reg_pass", false);
            m.AddItem($"{LangManager.Get("menu_password_repeat")}: {regPasswordRepeatMasked}", LangManager.Get("action_change"), "btn_reg_pass_repeat", false);
            m.AddItem(LangManager.Get("menu_register"), LangManager.Get("hint_register"), "btn_reg_submit", false);

            m.CurrentIndex = idx;
            OpenMenu(m, true, true);
        }

        /// <summary>
        /// Reset menu with an email field and a submit item that requests a code.
        /// </summary>
        public void OpenCustomResetPassMenu(bool preserveIndex = false)
        {
            int idx = (preserveIndex && _activeMenu != null) ? _activeMenu.CurrentIndex : 0;
            GameMenu m = new GameMenu(LangManager.Get("menu_reset_password"));
            // The email shown here is the one ExecuteResetRequest later validates and copies into
            // _pendingEmail.
            string resetEmailDisplay = string.IsNullOrEmpty(_postOtpResetEmail) ? LangManager.Get("menu_not_set") : _postOtpResetEmail;
            m.AddItem($"{LangManager.Get("menu_email")}: {resetEmailDisplay}", LangManager.Get("action_change"), "btn_reset_email", false);
            m.AddItem(LangManager.Get("title_request_code"), LangManager.Get("hint_title_request_code"), "btn_reset_submit", false);

            m.CurrentIndex = idx;
            OpenMenu(m, true, true);
        }

        /// <summary>
        /// Code entry menu with the entered code, submit and resend.
        /// </summary>
        public void OpenCustomOtpMenu(bool preserveIndex = false)
        {
            int idx = (preserveIndex && _activeMenu != null) ? _activeMenu.CurrentIndex : 0;
            GameMenu m = new GameMenu(LangManager.Get("menu_otp").ToUpper());

            // Unlike the password fields, the code is shown in plain text.
            string otpDisplay = string.IsNullOrEmpty(_currentOtp) ? LangManager.Get("menu_not_set") : _currentOtp;

            m.AddItem(AppConstants.OtpInputPrefix + otpDisplay, LangManager.Get("action_change"), "btn_otp_entry", false);
            m.AddItem(LangManager.Get("menu_otp"), LangManager.Get("hint_otp"), "btn_otp_submit", false);
            m.AddItem(LangManager.Get("menu_resend_otp"), LangManager.Get("hint_resend"), "btn_otp_resend", false);

            m.CurrentIndex = idx;
            OpenMenu(m, true, true);
        }

        /// <summary>
        /// New-password menu with two masked fields whose values ExecuteNewPassSubmit compares.
        /// </summary>
        public void OpenCustomNewPassMenu(bool preserveIndex = false)
        {
            int idx = (preserveIndex && _activeMenu != null) ? _activeMenu.CurrentIndex : 0;
            GameMenu m = new GameMenu(LangManager.Get("menu_new_password_title").ToUpper());

            string p1Masked = new string('*', _newPassPhase1.Length);
            if (string.IsNullOrEmpty(p1Masked)) p1Masked = LangManager.Get("menu_not_set");
            string p2Masked = new string('*', _newPassPhase2.Length);
            if (string.IsNullOrEmpty(p2Masked)) p2Masked = LangManager.Get("menu_not_set");

            m.AddItem(AppConstants.NewPassInputPrefix + p1Masked, LangManager.Get("action_change"), "btn_newpass_p1", false);
            m.AddItem(AppConstants.NewPassRepeatInputPrefix + p2Masked, LangManager.Get("action_change"), "btn_newpass_p2", false);
            m.AddItem(LangManager.Get("menu_reset_password"), LangManager.Get("hint_new_password_submit"), "btn_newpass_submit", false);

            m.CurrentIndex = idx;
            OpenMenu(m, true, true);
        }

        /// <summary>
        /// Maps a menu action string to its handler and returns true when one matches, or false
        /// when the action is none of these. Field actions open a text prompt whose callback stores
        /// the answer and rebuilds the same menu.
        /// </summary>
        private bool ExecuteCustomAction(string action) {
            if (action == AppConstants.BtnLoginEmailAction) {
                ShowTextInput(LangManager.Get("title_account"), LangManager.Get("menu_email"), _savedEmail, false, (res) => {
                    // A whitespace-only answer becomes empty. Other answers are kept as typed and
                    // are not trimmed, unlike the form path.
                    string val = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    _savedEmail = val;
                    // With remember-me on, the stored password is saved again under the new email.
                    if (_rememberMe) AccountStorageManager.SavePasswordLocally(_savedEmail, _savedPassword);
                    // The last used email is updated even when remember-me is off, so the next
                    // login menu starts with this address.
                    AccountStorageManager.LastUsedEmail = _savedEmail;
                    OpenCustomLoginMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnLoginPassAction) {
                ShowTextInput(LangManager.Get("title_account"), LangManager.Get("menu_password"), _savedPassword, true, (res) => {
                    string val = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    _savedPassword = val;
                    // With remember-me on, the stored password is updated straight after every
                    // edit.
                    if (_rememberMe) AccountStorageManager.SavePasswordLocally(_savedEmail, _savedPassword);
                    OpenCustomLoginMenu(true);
                });
                return true;
            }

            // Toggling only flips the flag and mirrors it to the checkbox. Nothing is saved or
            // cleared in storage at this step.
            if (action == AppConstants.BtnLoginRememberAction) {
                _rememberMe = !_rememberMe;
                rememberMeCheckBox.IsChecked = _rememberMe;
                OpenCustomLoginMenu(true);
                return true;
            }

            if (action == AppConstants.BtnLoginSubmitAction) {
                ExecuteLogin();
                return true;
            }

            if (action == AppConstants.BtnRegEmailAction) {
                ShowTextInput(LangManager.Get("menu_register"), LangManager.Get("menu_email"), _registerEmail, false, (res) => {
                    _registerEmail = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomRegisterMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnRegPassAction) {
                ShowTextInput(LangManager.Get("menu_register"), LangManager.Get("menu_password"), _registerPassword, true, (res) => {
                    _registerPassword = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomRegisterMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnRegPassRepeatAction) {
                // The fourth argument to ShowTextInput is true for every password field and false
                // for the email and code fields. The ?? supplies a default prompt if the lookup
                // yields null.
                ShowTextInput(LangManager.Get("menu_register"), LangManager.Get("menu_password_repeat")??AppConstants.DefaultPasswordRepeat, _registerPasswordRepeat, true, (res) => {
                    _registerPasswordRepeat = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomRegisterMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnRegSubmitAction) {
                ExecuteRegister();
                return true;
            }

            if (action == AppConstants.BtnResetEmailAction) {
                ShowTextInput(LangManager.Get("menu_reset_password"), LangManager.Get("menu_email"), _postOtpResetEmail, false, (res) => {
                    _postOtpResetEmail = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomResetPassMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnResetSubmitAction) {
                ExecuteResetRequest();
                return true;
            }

            if (action == AppConstants.BtnOtpEntryAction) {
                // The code prompt falls back to a default text the same way, and the answer goes
                // into _currentOtp, which ExecuteOtpSubmit reads.
                ShowTextInput(LangManager.Get("menu_otp"), LangManager.Get("hint_otp_title") ?? AppConstants.DefaultOtpPrompt, _currentOtp, false, (res) => {
                    _currentOtp = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomOtpMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnOtpResendAction) {
                OnResendOtpClicked(null, EventArgs.Empty);
                return true;
            }

            if (action == AppConstants.BtnOtpSubmitAction) {
                ExecuteOtpSubmit();
                return true;
            }

            if (action == AppConstants.BtnNewPassP1Action) {
                ShowTextInput(LangManager.Get("menu_new_password_title"), LangManager.Get("menu_password"), _newPassPhase1, true, (res) => {
                    _newPassPhase1 = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomNewPassMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnNewPassP2Action) {
                ShowTextInput(LangManager.Get("menu_new_password_title"), LangManager.Get("menu_password_repeat") ?? AppConstants.DefaultPasswordRepeat, _newPassPhase2, true, (res) => {
                    _newPassPhase2 = string.IsNullOrWhiteSpace(res) ? string.Empty : res;
                    OpenCustomNewPassMenu(true);
                });
                return true;
            }

            if (action == AppConstants.BtnNewPassSubmitAction) {
                ExecuteNewPassSubmit();
                return true;
            }

            // The action matched none of the account buttons, so it is left unhandled.
            return false;
        }

        // --- BACKEND ACTIONS ---
        private void ExecuteLogin() {
            // Sends a login request from the menu fields. Unlike SubmitLoginForm, it does not
            // touch stored credentials, because the field callbacks have already saved them.
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            if (string.IsNullOrWhiteSpace(_savedEmail)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_email_required"));
                return;
            }
            if (string.IsNullOrWhiteSpace(_savedPassword)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_required"));
                return;
            }
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(AppConstants.ActionLogin + _savedEmail + AppConstants.PacketSeparator + _savedPassword, 0, true);
        }

        /// <summary>
        /// Menu version of registration. It applies the same checks to the menu fields and leaves
        /// the same pending state for the code step.
        /// </summary>
        private void ExecuteRegister() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            if (string.IsNullOrWhiteSpace(_registerEmail)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_email_required"));
                return;
            }
            // Basic email format validation
            if (!_registerEmail.Contains(AppConstants.EmailAt) || !_registerEmail.Contains(AppConstants.EmailDot)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_invalid_email"));
                return;
            }
            if (string.IsNullOrWhiteSpace(_registerPassword)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_required"));
                return;
            }
            if (_registerPassword.Length < 6) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_too_short"));
                return;
            }
            if (_registerPassword != _registerPasswordRepeat) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_password_mismatch"));
                return;
            }
            // These three assignments set up what ExecuteOtpSubmit and OnResendOtpClicked need for
            // the register flow.
            _pendingEmail = _registerEmail;
            _pendingPassword = _registerPassword;
            _otpFlowAction = AppConstants.FlowRegister;
            _recentClientRequests.Clear();
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(AppConstants.ActionRegister + _pendingEmail + AppConstants.PacketSeparator + LangManager.CurrentLang, 0, true);
        }

        /// <summary>
        /// Menu version of the reset request. It uses the email typed into the reset menu.
        /// </summary>
        private void ExecuteResetRequest() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            if (string.IsNullOrWhiteSpace(_postOtpResetEmail)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_email_required"));
                return;
            }
            if (!_postOtpResetEmail.Contains(AppConstants.EmailAt) || !_postOtpResetEmail.Contains(AppConstants.EmailDot)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_invalid_email"));
                return;
            }
            _pendingEmail = _postOtpResetEmail;
            _otpFlowAction = AppConstants.FlowReset;
            _recentClientRequests.Clear();
            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            NetworkManager.SendPacket(AppConstants.ActionReset + _pendingEmail + AppConstants.PacketSeparator + LangManager.CurrentLang, 0, true);
        }

        /// <summary>
        /// Menu version of code submission. It reads _currentOtp and branches on the flow in the
        /// same way as SubmitOtpForm.
        /// </summary>
        private void ExecuteOtpSubmit() {
            if (!NetworkManager.IsConnected) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_connection_required"));
                return;
            }
            if (string.IsNullOrWhiteSpace(_currentOtp)) {
                AudioManager.Play2D(SoundPaths.Error, 1f, false, SoundGroup.Sfx);
                ScreenReader.Announce(LangManager.Get("error_otp_required"));
                return;
            }

            AudioManager.Play2D(SoundPaths.Bell, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get("menu_otp_verifying"));

            // In the register flow the held password travels with the code. In the reset flow the
            // code is stored for the new-password step, and in the login flow only the OTP email
            // and code are sent.
            if (_otpFlowAction == AppConstants.FlowRegister) {
                NetworkManager.SendPacket(AppConstants.ActionOtpRegister + _pendingEmail + AppConstants.PacketSeparator + _pendingPassword + AppConstants.PacketSeparator + _currentOtp, 0, true);
            } else if (_otpFlowAction == AppConstants.FlowReset) {
                _verifiedResetOtp = _currentOtp;
                NetworkManager.SendPacket(AppConstants.ActionOtpReset + _pendingEmail + AppConstants.PacketSeparator + _verifiedResetOtp, 0, true);
            } else if (_otpFlowAction == AppConstants.FlowLogin) {
                NetworkManager.SendPacket(AppConstants.ActionOtpLogin + _pendingOtpEmail + AppConstants.PacketSeparator + _currentOtp, 0, true);
            }
        }
    }
}
