/*
 * Handles the main page's chat, item-text, quantity and purchase prompts, plus helpers for focus
 * and main-thread timing. Opening chat sets the InputManager flags and fills the overlay, then
 * queues focus and a screen reader announcement on the UI dispatcher. The quantity callbacks check
 * typed input and either reopen the same prompt on error or move to the next step. The focus retry
 * loop and the lag probe run their work through MainThread.BeginInvokeOnMainThread, while the
 * focus announcer waits on a background task first.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Client;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Makes several focus passes spaced delayMs apart; the loop bound is inclusive, so attempts =
    /// 5 gives six passes, about 300 ms with the defaults. A successful focus does not end the loop
    /// by itself; a later pass ends it through the checks below, for example once control.IsFocused
    /// is true with no focusOwner.
    /// </summary>
    private void RetryGivingFocusToControl(VisualElement control, VisualElement? focusOwner = null, bool forceFocus = false, int delayMs = 50, int attempts = 5)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            for (int attempt = 0; attempt <= attempts; attempt++)
            {
                // When this reports a pending apply confirmation, the loop stops without touching
                // focus.
                bool applyCandidate = GetApplyConfirmationToHandle(control);
                System.Console.WriteLine($"[FOCUS DEBUG] Attempt {attempt}: IsApplyConfirmationCandidate={applyCandidate}, chatInputEntry.IsFocused={control.IsFocused}");

                if (applyCandidate)
                {
                    System.Console.WriteLine($"[FOCUS DEBUG] Skipping focus reassertion during APPLY confirmation on attempt {attempt}");
                    break;
                }

                // With an owner given, the loop stops as soon as that owner holds focus, unless
                // forceFocus asks to take it anyway.
                if (focusOwner != null && HasLegitimateFocus(focusOwner) && !forceFocus)
                {
                    System.Console.WriteLine("[FOCUS DEBUG] Skipping focus steal: Send button has legitimate focus.");
                    break;
                }
                // With no owner, the control already being focused counts as done, again unless
                // forceFocus is set.
                if (focusOwner == null && control.IsFocused && !forceFocus)
                {
                    System.Console.WriteLine("[FOCUS DEBUG] Skipping focus steal: Send button has legitimate focus.");
                    break;
                }
                bool success = false;
                // On the WinUI platform view, the wrapper is unpacked first and the inner control
                // is focused; the view itself is focused only when unpacking yields null and it is
                // already a Control.
                if (control.Handler?.PlatformView is Microsoft.UI.Xaml.DependencyObject nativeControl)
                {
                    // Unpack the ScreenReader wrapper if it exists
                    var actualControl = GetUnpackedWrapper(nativeControl);

                    if (actualControl != null)
                    {
                        success = actualControl.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                        System.Console.WriteLine($"[FOCUS DEBUG] Native unpacked focus result: {success} on {actualControl.GetType().Name} (attempt {attempt})");
                    }
                    else if (nativeControl is Microsoft.UI.Xaml.Controls.Control directNative)
                    {
                        success = directNative.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                        System.Console.WriteLine($"[FOCUS DEBUG] Direct DependencyObject is already a Control: {success} (attempt {attempt})");
                    }
                }
                else
                {
                    System.Console.WriteLine("[FOCUS DEBUG] Fell back to MAUI control.Focus() (Handler or PlatformView null)");
                }

                // Always also call MAUI focus as backup
                bool mauiFocus = control.Focus();
                System.Console.WriteLine($"[FOCUS DEBUG] MAUI control.Focus() returned: {mauiFocus}");

                // The combined result is used only for logging; it does not change the loop's
                // course.
                success = success || mauiFocus;

                if (success)
                {
                    System.Console.WriteLine($"[FOCUS DEBUG] focus successful on attempt {attempt}");
                }

                // Awaiting inside the main-thread callback frees the UI thread between passes
                // instead of blocking it.
                await Task.Delay(delayMs);
            }
        });
    }

    /// <summary>
    /// Polls every 30 ms while IsHeadlessActive() is true, for at most 2000 ms, then posts
    /// announceFocus to the main thread in either case, so it also runs after a timeout.
    /// </summary>
    private void StartFocusAnnouncerOnce(Action announceFocus)
    {
        _ = Task.Run(async () =>
        {
            var st = Stopwatch.StartNew();
            while (st.ElapsedMilliseconds < 2000 && IsHeadlessActive())
                await Task.Delay(30);

            MainThread.BeginInvokeOnMainThread(announceFocus);
        });
    }

    private void OpenChatInput(string channel, string target)
    {
        InputManager.IsGameMode = false;
        // The 250-character limit and empty text are reset on every open, so a longer limit left
        // by an earlier private chat does not carry over.
        chatInputEntry.MaxLength = 250;
        chatInputEntry.Text = "";
        chatInputOverlay.IsVisible = true;
        InputManager.IsChatVisible = true;

        if (channel == Strings.PrivateChannel)
        {
            chatPromptLabel.Text = string.Concat(LangManager.Get(Strings.Chat.Title), Strings.ChatLabelSeparator, LangManager.Get(Strings.PrivateMessage), Strings.ChatLabelSuffix);
            chatTargetEntry.IsVisible = false;
            // Raises the limit by the prefilled target's length plus 2, so a three-character
            // target gives 255.
            chatInputEntry.MaxLength = 250 + target.Length + 2;
            chatInputEntry.Text = string.Concat(Strings.PrivateMessagePrefix, target, Strings.PrivateMessageSeparator);
            RefreshChatInputLayout();
            // Focus, caret and announcement are deferred to the dispatcher so they run after the
            // overlay becomes visible and is laid out.
            Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
            {
                chatInputEntry.Focus();
                // The caret goes to the end so typing continues after the prefilled prefix and
                // target.
                chatInputEntry.CursorPosition = chatInputEntry.Text.Length;
                ScreenReader.Announce(LangManager.Get(Strings.Chat.Title) + Strings.ChatAnnounceSeparator + target);
            });
            return;
        }

        chatTargetMode = 1;
        chatPromptLabel.Text = string.Concat(LangManager.Get(Strings.Chat.Title), Strings.ChatLabelSeparator, LangManager.Get(Strings.ChatTarget), Strings.ChatLabelSuffix);
        chatTargetEntry.Text = target;
        chatTargetEntry.IsVisible = true;
        RefreshChatInputLayout();
        Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() =>
        {
            chatInputEntry.Focus();
            ScreenReader.Announce($"{LangManager.Get(Strings.Chat.Title)}{Strings.Space}{LangManager.Get(Strings.ChatTarget)}{Strings.Space}{target}");
        });
    }

    private void ShowItemTextPrompt()
    {
        // Blank, whitespace-only or null text is announced as a cancel; anything else is trimmed
        // and sent after the item-text packet prefix. Any open prompt is closed before either
        // outcome.
        ShowTextPrompt(LangManager.Get(Strings.ItemTextTitle), LangManager.Get(Strings.ItemTextMessage), "", false, text =>
        {
            if (activePrompt != null)
                ClosePrompt(false);

            string value = (text ?? "").Trim();
            if (value.Length == 0)
            {
                ScreenReader.Announce(LangManager.Get(Strings.Cancel));
                return;
            }
            NetworkManager.SendPacket(string.Concat(Strings.ItemTextPacket, value), 0, true);
        }, null, null, 250);
    }

    private void OnQuantityEntered(string? input, string itemId, string itemName, long itemValue, long maxQuantity)
    {
        // Thousands separators are stripped before parsing. Non-numeric text, zero, negatives and
        // values beyond int range all fail here, play the error sound and reopen the prompt
        // without a quantity.
        if (!int.TryParse((input ?? "").Replace(Strings.ThousandsSeparator, "").Trim(), out int quantity) || quantity < 1)
        {
            AudioManager.Play2D(Strings.ErrorSound, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(Strings.InvalidQuantity));
            PromptQuantity(itemId, itemName, itemValue);
            return;
        }
        if (quantity > maxQuantity)
        {
            AudioManager.Play2D(Strings.ErrorSound, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.QuantityAboveMaximum), maxQuantity.ToString(Strings.NumberFormat)));
            PromptQuantity(itemId, itemName, itemValue);
            return;
        }
        // A valid quantity reopens the prompt through the overload that carries it forward.
        PromptQuantity(itemId, itemName, itemValue, quantity);
    }

    private void OnPurchaseQuantityEntered(string? input, string itemId, long price, int bundleSize, long maxQuantity, string itemName)
    {
        // Same checks as OnQuantityEntered, but failures reopen the purchase prompt with its price
        // and bundle size.
        if (!int.TryParse((input ?? "").Replace(Strings.ThousandsSeparator, "").Trim(), out int quantity) || quantity < 1)
        {
            AudioManager.Play2D(Strings.ErrorSound, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(Strings.InvalidQuantity));
            PromptPurchaseQuantity(itemId, price, bundleSize);
            return;
        }
        if (quantity > maxQuantity)
        {
            AudioManager.Play2D(Strings.ErrorSound, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(string.Format(LangManager.Get(Strings.PurchaseAboveMaximum), maxQuantity.ToString(Strings.NumberFormat)));
            PromptPurchaseQuantity(itemId, price, bundleSize);
            return;
        }

        GameMenu menu = new GameMenu(LangManager.Get(Strings.ConfirmPurchase));
        // Units and cost are computed as long so large orders do not overflow int; quantity 3,
        // bundleSize 10 and price 50 show 30 units and a cost of 150.
        string confirmText = string.Format(LangManager.Get(Strings.ConfirmPurchaseText),
            itemName,
            quantity.ToString(Strings.NumberFormat),
            ((long)quantity * bundleSize).ToString(Strings.NumberFormat),
            (price * quantity).ToString(Strings.NumberFormat));
        // Choosing the confirmation sends the buy command built from the item id and quantity;
        // Cancel only closes the menu.
        menu.AddItem(confirmText, "", $"{Strings.BuyCommand}{itemId}{Strings.BuyCommandSeparator}{quantity}", false);
        menu.AddItem(LangManager.Get(Strings.Cancel), "", Strings.CloseMenuCommand, false);
        OpenGameMenu(menu, true, true);
    }

    private bool AnnouncePartyMember(string name)
    {
        // Speaks the first party member whose name matches, or the not-found text when
        // DescribePartyMember returns null; the method always returns false.
        SpeakText(DescribePartyMember(partyMembers.FirstOrDefault(m => NamesMatch(m.Name, name))) ?? Strings.PartyMemberNotFound);
        return false;
    }

    /// <summary>
    /// Subscribes to the timer's ticks but does not start it, so the caller must start it. Each
    /// tick posts a callback to the main thread and logs when it runs more than 250 ms after
    /// posting.
    /// </summary>
    private static void WatchMainThreadLag(System.Timers.Timer timer)
    {
        long startedAt = Environment.TickCount64;
        timer.Elapsed += (sender, e) =>
        {
            // After 180000 ms (three minutes) from subscription, the probe stops and disposes its
            // own timer.
            if (Environment.TickCount64 - startedAt > 180000)
            {
                timer.Stop();
                timer.Dispose();
                return;
            }

            long postedAt = Environment.TickCount64;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                long lag = Environment.TickCount64 - postedAt;
                if (lag > 250)
                {
                    System.Console.WriteLine($"{Strings.MainThreadLagPrefix}{lag}{Strings.MainThreadLagSuffix}");
                }
            });
        };
    }
}
