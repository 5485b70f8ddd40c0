/*
 * Runs the client side of player trading, plus a few other page tasks. Each call to OpenTradeMenu
 * rebuilds the trade window from shared fields: the partner name, both confirmation flags, both
 * offer lists and both coin amounts. User choices come back as action ids to HandleTradeConfirm,
 * HandleTradeMenuAction and HandleWeddingMenuAction, which mostly turn them into reliable packets
 * and do not assign the trade fields in their own bodies. ConfigureUiStyle tags the login and
 * registration entries by StyleId and wires them to a native Windows key handler that moves focus
 * on Enter and plays edge sounds. The rest plays throttled positional footstep and walk sounds,
 * speaks nearby-player details and starts a tween timer.
 */
using System.Numerics;

namespace Client;

public partial class MainPage : ContentPage
{
    // -- Trade ---------------------------------------------------------

    private bool HandleTradeConfirm(string actionId)
    {
        // Handles only these two ids and returns false for anything else, so the caller can pass
        // the id on to another handler. The accept response only closes the top menu and sends
        // nothing.
        if (actionId == CommonActions.TradeResponseAccept) { CloseTopMenu(false); return true; }
        if (actionId == CommonActions.TradeConfirmYes)
        {
            AudioManager.Play2D(SoundFx.Menu, 1f, false, SoundGroup.Sfx);
            // The five stored confirm values go out in one packet in fixed order. The update
            // prefix sits directly before the first value, and each later value is preceded by the
            // line separator, so splitting on that separator gives five fields.
            NetworkManager.SendPacket($"{CommonPackets.TradeAcceptUpdate}{_tradeConfirmValue1}{CommonPackets.PacketLineSeparator}{_tradeConfirmValue2}{CommonPackets.PacketLineSeparator}{_tradeConfirmValue3}{CommonPackets.PacketLineSeparator}{_tradeConfirmValue4}{CommonPackets.PacketLineSeparator}{_tradeConfirmValue5}", 0, reliable: true);
            DismissTopMenu(true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Asks whether to send a trade request to targetName. The question line carries the generic
    /// cancel action. Yes embeds the name in its action id, which the accept-prefix branch of
    /// HandleTradeMenuAction decodes. No maps to the decline action, which only dismisses the
    /// dialog.
    /// </summary>
    public void OpenTradeRequestConfirmDialog(string targetName)
    {
        var dialog = new GameMenu(LangManager.Get(Lang.TradeTitle) + CommonPackets.MenuHeaderSeparator + targetName) { ToggleAction = CommonActions.TradeRequestConfirmToggle };
        dialog.AddItem(string.Format(LangManager.Get(Lang.TradeConfirmRequest), targetName), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        dialog.AddItem(LangManager.Get(Lang.TradeConfirmYes), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.TradeRequestAcceptPrefix + targetName, announceHeader: false);
        dialog.AddItem(LangManager.Get(Lang.TradeConfirmNo), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.TradeRequestDecline, announceHeader: false);
        ShowMenu(dialog, true, true);
    }

    /// <summary>
    /// Keeps no menu objects between calls, so any change to offers, coins or confirmation flags
    /// appears only when this runs again.
    /// </summary>
    public void OpenTradeMenu(bool preserveIndex = false)
    {
        // The cursor index is read before ShowMenu replaces _activeMenu, and only from the trade
        // menu itself (the item list or a prompt may be the active menu).
        int previousIndex = preserveIndex && _activeMenu != null && _activeMenu.ToggleAction == CommonActions.TradeMenuToggle ? _activeMenu.CurrentIndex : 0;

        // CancelActionId is the same id as the Cancel entry, which HandleTradeMenuAction answers
        // by sending the cancel packet.
        var menu = new GameMenu(LangManager.Get(Lang.TradeTitle) + CommonPackets.MenuHeaderSeparator + _tradePartner) { ToggleAction = CommonActions.TradeMenuToggle, IsStrictModalRequest = true, CancelActionId = CommonActions.TradeMenuCancel };
        string selfStatus = _tradeSelfConfirmed ? LangManager.Get(Lang.TradeStatusConfirmed) : LangManager.Get(Lang.TradeStatusWaiting);
        string partnerStatus = _tradePartnerConfirmed ? LangManager.Get(Lang.TradeStatusConfirmed) : LangManager.Get(Lang.TradeStatusWaiting);
        // Read-only status, header and hint lines carry the generic menu cancel action rather than
        // a trade action id.
        menu.AddItem(string.Format(LangManager.Get(Lang.TradeStatus), _tradePartner, selfStatus), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        menu.AddItem(string.Format(LangManager.Get(Lang.TradePartnerStatus), PlayerController.CharName, partnerStatus), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        menu.AddItem(LangManager.Get(Lang.TradeHintWhenDone), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);

        if (_tradeSelfOffers.Count == 0)
        {
            menu.AddItem(LangManager.Get(Lang.TradeNoItems), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        }
        else
        {
            foreach (var offer in _tradeSelfOffers)
            {
                // Each own offer's action id is the remove prefix plus its inventory slot. For
                // example, slot 7 gives the prefix followed by "7", which the remove branch parses
                // back to 7.
                menu.AddItem(DescribeTradeOffer(offer, true), LangManager.Get(Lang.TradeRemoveHint), CommonActions.TradeRemovePrefix + offer.SlotIndex, announceHeader: false);
            }
        }

        menu.AddItem(LangManager.Get(Lang.TradeAddItem), LangManager.Get(Lang.TradeOfferByInspect), CommonActions.TradeAddItem, announceHeader: false);

        // N0 formats with group separators and no decimals for the current culture, so 12345 coins
        // read as 12,345 under an English culture.
        string partnerHeader = $"{LangManager.Get(Lang.TradeCoinsLabel)}{CommonPackets.MenuHeaderSeparator}{_tradePartnerCoins:N0}";
        menu.AddItem(partnerHeader, CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        menu.AddItem(LangManager.Get(Lang.TradePartnerOfferHeader), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        if (_tradePartnerOffers.Count == 0)
        {
            menu.AddItem(LangManager.Get(Lang.TradeNoItems), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        }
        else
        {
            foreach (var offer in _tradePartnerOffers)
            {
                // Partner offers are described without instance detail or remaining time and carry
                // no trade action.
                menu.AddItem(DescribeTradeOffer(offer, false), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
            }
        }
        menu.AddItem(LangManager.Get(Lang.TradePartnerHint), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);
        menu.AddItem(LangManager.Get(Lang.TradeCoinsHeader), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);

        // The only editable amount in the menu: its action opens the coin prompt, pre-filled with
        // the current offer.
        menu.AddItem($"{LangManager.Get(Lang.TradeCoinsLabel)}{CommonPackets.MenuHeaderSeparator}{_tradeSelfCoins:N0}{CommonPackets.CoinsUnitPrefix}{LangManager.Get(Lang.TradeCoinsUnit)}{CommonPackets.CoinsUnitSuffix}", LangManager.Get(Lang.TradeEditCoinsHint), CommonActions.TradeEditCoins, announceHeader: false);
        menu.AddItem(LangManager.Get(Lang.TradeActionsHeader), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.GameMenuCancel, announceHeader: false);

        // Once this player has confirmed, the confirm entry is swapped for a reopen entry. The
        // menu never shows both at once.
        if (!_tradeSelfConfirmed) { menu.AddItem(LangManager.Get(Lang.TradeConfirm), LangManager.Get(Lang.TradeConfirmHint), CommonActions.TradeConfirm, announceHeader: false); }
        else { menu.AddItem(LangManager.Get(Lang.TradeWaitingPartner), LangManager.Get(Lang.TradeReopenHint), CommonActions.TradeReopen, announceHeader: false); }
        menu.AddItem(LangManager.Get(Lang.TradeCancel), LangManager.Get(Lang.TradeCancelConfirmNotice), CommonActions.TradeMenuCancel, announceHeader: false);

        if (preserveIndex)
        {
            // The in-place path passes false rather than true as the first flag, and refreshes the
            // help buttons itself after moving the cursor.
            ShowMenu(menu, false, true);
            if (_activeMenu != null)
            {
                // Keeps the old cursor within the new list. If the cursor was at 15 and the
                // rebuilt menu has 12 items, it lands on 11. Math.Max keeps the upper bound at 0
                // for an empty list.
                _activeMenu.CurrentIndex = Math.Clamp(previousIndex, 0, Math.Max(0, menu.Items.Count - 1));
            }
            UpdateMenuHelpButtons();
        }
        else
        {
            ShowMenu(menu, true, true);
        }
    }

    /// <summary>
    /// Wraps the offer in a temporary inventory item so the same label and detail helpers that
    /// describe inventory items describe it too. The temporary item is not added to Inventory.
    /// </summary>
    private static string DescribeTradeOffer(ClientTradeItemOffer offer, bool includeDetail)
    {
        var item = new ClientInventoryItem { SlotIndex = offer.SlotIndex, ItemId = offer.ItemId, Quantity = offer.Quantity, BonusSet = offer.BonusSet, ExpireAt = offer.ExpireAt };
        item.ParseExtra(offer.Extra);
        string label = ItemLabel(item);
        // The quantity suffix appears only above one: 3 items read as the label plus " x 3", and a
        // single item as the bare label.
        if (offer.Quantity > 1)
        {
            label += $" x {offer.Quantity}";
        }

        // Partner offers take this short form; own offers continue on with detail.
        if (!includeDetail)
        {
            return label;
        }

        // Instance detail and remaining time are each appended after the folder separator only
        // when non-empty. An offer with neither gives the same text as the short form.
        string detail = ItemInstanceDetail(item, includeBase: false);
        if (!string.IsNullOrEmpty(detail))
        {
            label += CommonPackets.FolderSeparator + detail;
        }

        string remaining = ClientItemManager.DescribeRemaining(offer.ExpireAt);
        if (!string.IsNullOrEmpty(remaining))
        {
            label += CommonPackets.FolderSeparator + remaining;
        }

        return label;
    }

    /// <summary>
    /// Offers a pick list of inventory items that are droppable, not specialized and not fully
    /// unbound. Choosing one yields the offer-slot action that HandleTradeMenuAction handles.
    /// </summary>
    public void OpenTradeSelectItemMenu()
    {
        var menu = new GameMenu(LangManager.Get(Lang.TradeSelectItemTitle)) { ToggleAction = CommonActions.TradeSelectToggle, IsStrictModalRequest = true, CancelActionId = CommonActions.TradeSelectCancel };
        var candidates = Inventory
            .Where(i => ItemManager.CanBeDroped(i.ItemId) && !ItemManager.IsSpecialized(i.ItemId) && !i.IsFullyUnbound)
            .ToList();
        candidates.Sort(ClientItemManager.CompareInventoryItems);

        // With no candidates, the lone notice line itself returns to the trade menu, so no
        // separate close entry is added.
        if (candidates.Count == 0)
        {
            menu.AddItem(LangManager.Get(Lang.TradeSelectItemNone), CommonMenus.GameDialogNameIsEmptyItem, CommonActions.TradeSelectCancel, announceHeader: false);
        }
        else
        {
            foreach (var item in candidates)
            {
                string label = ItemLabel(item);
                string displayName = item.Quantity > 1 ? $"{label} x {item.Quantity}" : label;
                // The id uses the inventory slot, not the list position, so sorting does not
                // change which item is offered.
                menu.AddItem(displayName, CommonMenus.GameDialogNameIsEmptyItem, CommonActions.TradeOfferSlotPrefix + item.SlotIndex, announceHeader: false);
            }
            menu.AddItem(LangManager.Get(Lang.ActionMenuClose), LangManager.Get(Lang.TradeSelectCancelHint), CommonActions.TradeSelectCancel, announceHeader: false);
        }

        ShowMenu(menu, true, true);
    }

    /// <summary>
    /// Dispatches trade action ids by exact match or prefix, testing top to bottom; the first match
    /// wins. A new id that starts with an earlier prefix would be taken by that branch. Returns
    /// true for every recognised id, even when the branch ends up doing nothing.
    /// </summary>
    public bool HandleTradeMenuAction(string actionId)
    {
        if (string.IsNullOrEmpty(actionId))
        {
            return false;
        }

        if (actionId.StartsWith(CommonActions.TradeRequestTargetPrefix))
        {
            string targetName = actionId[CommonActions.TradeRequestTargetPrefix.Length..];
            // The range check applies only when the stored nearby request names the same player,
            // compared ignoring case. Any other name goes straight to the confirm dialog.
            if (_tradeNearbyRequest != null && string.Equals(_tradeNearbyRequest.Name, targetName, StringComparison.OrdinalIgnoreCase))
            {
                var proximity = _tradeNearbyRequest;
                double tdx = proximity.PX - PlayerController.PosX;
                double tdy = proximity.PY - PlayerController.PosY;
                // Distance uses X and Y only. An offset of 3 by 4 is exactly 5 and still allowed;
                // 4 by 4 is about 5.66 and is refused with a spoken notice.
                if (Math.Sqrt((tdx * tdx) + (tdy * tdy)) > 5d)
                {
                    ShowTemporaryMenu(LangManager.Get(Lang.TradeTooFarApproach));
                    return true;
                }
            }

            OpenTradeRequestConfirmDialog(targetName);
            return true;
        }

        if (actionId.StartsWith(CommonActions.TradeRequestAcceptPrefix))
        {
            string requester = actionId[CommonActions.TradeRequestAcceptPrefix.Length..];
            // The requester name follows the packet prefix with no separator.
            NetworkManager.SendPacket(CommonPackets.TradeAccept + requester, 0, reliable: true);
            DismissTopMenu(true);
            return true;
        }

        if (actionId == CommonActions.TradeRequestDecline)
        {
            DismissTopMenu(true);
            return true;
        }

        // Answers an incoming request: the partner name taken from the id goes between the
        // response prefix and the accept or decline suffix.
        if (actionId.StartsWith(CommonActions.TradeAccept))
        {
            string partner = actionId[CommonActions.TradeAccept.Length..];
            NetworkManager.SendPacket(CommonPackets.TradeRequestResponse + partner + CommonPackets.TradeResponseAccept, 0, reliable: true);
            DismissTopMenu(true);
            return true;
        }

        if (actionId.StartsWith(CommonActions.TradeDecline))
        {
            string partner = actionId[CommonActions.TradeDecline.Length..];
            NetworkManager.SendPacket(CommonPackets.TradeRequestResponse + partner + CommonPackets.TradeResponseDecline, 0, reliable: true);
            DismissTopMenu(true);
            // Only declining plays the error sound and speaks a notice; accepting is silent.
            AudioManager.Play2D(SoundFx.Error, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(Lang.TradeDeclined));
            return true;
        }

        if (actionId == CommonActions.TradeAddItem)
        {
            OpenTradeSelectItemMenu();
            return true;
        }

        if (actionId.StartsWith(CommonActions.TradeOfferSlotPrefix))
        {
            // If the slot fails to parse, is no longer in the inventory, or holds an equipped
            // item, the action is dropped silently and the menu is not reopened.
            if (int.TryParse(actionId.AsSpan(CommonActions.TradeOfferSlotPrefix.Length), out var invSlot))
            {
                var item = Inventory.Find(i => i.SlotIndex == invSlot);
                if (item != null && !item.IsEquipped)
                {
                    if (item.Quantity > 1)
                    {
                        // A stack asks for an amount, pre-filled with the full stack size.
                        ShowInputPrompt(
                            LangManager.Get(Lang.TradeAmountInputTitle),
                            string.Format(LangManager.Get(Lang.TradeAmountInputPrompt), item.Quantity),
                            item.Quantity.ToString(),
                            false,
                            val =>
                            {
                                // A null result leaves everything as is, without reopening the
                                // menu. Otherwise the menu is rebuilt in place whether or not the
                                // amount was usable. Zero, negative or non-numeric amounts send
                                // nothing.
                                string validated = ValidateDialogInput(val);
                                if (validated != null)
                                {
                                    if (int.TryParse(validated, out var qty) && qty > 0)
                                    {
                                        NetworkManager.SendPacket($"{CommonPackets.TradeOfferAdd}{invSlot}{CommonPackets.TradeOfferSeparator}{qty}", 0, reliable: true);
                                    }
                                    OpenTradeMenu(true);
                                }
                            });
                    }
                    else
                    {
                        // A single item skips the prompt and is offered with a quantity of 1.
                        NetworkManager.SendPacket($"{CommonPackets.TradeOfferAdd}{invSlot}{CommonPackets.TradeOfferSeparator}1", 0, reliable: true);
                        OpenTradeMenu(true);
                    }
                }
            }
            return true;
        }

        if (actionId.StartsWith(CommonActions.TradeRemovePrefix))
        {
            if (int.TryParse(actionId.AsSpan(CommonActions.TradeRemovePrefix.Length), out var removeInvSlot))
            {
                // Removal sends only the slot; the trade menu is not rebuilt here.
                NetworkManager.SendPacket($"{CommonPackets.TradeOfferRemove}{removeInvSlot}", 0, reliable: true);
            }
            return true;
        }

        if (actionId == CommonActions.TradeEditCoins)
        {
            string title = LangManager.Get(Lang.TradeOfferCoins);
            string prompt = string.Format(LangManager.Get(Lang.TradeCoinsPrompt), PlayerController.Coins);
            // The prompt shows the player's total coins and starts from the amount already
            // offered. SetTradeOfferCoins receives the entered text.
            ShowInputPrompt(title, prompt, _tradeSelfCoins.ToString(), false, SetTradeOfferCoins);
            return true;
        }

        if (actionId == CommonActions.TradeConfirm)
        {
            // Confirm, reopen and cancel only send their packets. The flags and the menu are left
            // untouched, so the view changes only when OpenTradeMenu runs again.
            NetworkManager.SendPacket(CommonPackets.TradeConfirm, 0, reliable: true);
            return true;
        }

        if (actionId == CommonActions.TradeReopen)
        {
            NetworkManager.SendPacket(CommonPackets.TradeReopen, 0, reliable: true);
            return true;
        }

        if (actionId == CommonActions.TradeMenuCancel)
        {
            NetworkManager.SendPacket(CommonPackets.TradeCancel, 0, reliable: true);
            return true;
        }

        if (actionId == CommonActions.TradeSelectCancel)
        {
            // Rebuilds the trade menu. The kept index is 0 unless the active menu is still the
            // trade menu itself.
            OpenTradeMenu(true);
            return true;
        }

        return false;
    }

    public bool HandleWeddingMenuAction(string actionId)
    {
        // Follows the same accept/decline pattern as trade requests, reusing the trade response
        // suffixes on the propose packet. actionId must be non-null, since StartsWith is called on
        // it directly.
        if (actionId.StartsWith(CommonActions.WeddingProposeAccept))
        {
            string inviter = actionId[CommonActions.WeddingProposeAccept.Length..];
            NetworkManager.SendPacket(CommonPackets.WeddingPropose + inviter + CommonPackets.TradeResponseAccept, 0, reliable: true);
            DismissTopMenu(true);
            return true;
        }

        if (actionId.StartsWith(CommonActions.WeddingProposeDecline))
        {
            string inviter = actionId[CommonActions.WeddingProposeDecline.Length..];
            NetworkManager.SendPacket(CommonPackets.WeddingPropose + inviter + CommonPackets.TradeResponseDecline, 0, reliable: true);
            DismissTopMenu(true);
            // Only a decline is announced.
            ScreenReader.Announce(LangManager.Get(Lang.WeddingProposeDeclined));
            return true;
        }

        return false;
    }

    private void ConfigureUiStyle()
    {
        // Tags each login, registration and character entry with a StyleId, which
        // OnWindowsNativeKeyDown uses to decide where Enter leads. Each call adds another set of
        // click subscriptions, so this must run once per page.
        if (_registerServerAddressEntry != null) _registerServerAddressEntry.StyleId = UiStyle.RegisterServerAddressEntry;
        if (_registerServerPortEntry != null) _registerServerPortEntry.StyleId = UiStyle.RegisterServerPortEntry;

        // An entry looked up by name gets that same name constant as its StyleId, so one constant
        // identifies it in both places.
        var enterBuilder = this.FindByName<Entry>(UiFormAssembler.EnterCharNameFieldName);
        if (enterBuilder != null) enterBuilder.StyleId = UiFormAssembler.EnterCharNameFieldName;
        var enterInvite = this.FindByName<Entry>(UiFormAssembler.EnterInviteFieldName);
        if (enterInvite != null) enterInvite.StyleId = UiFormAssembler.EnterInviteFieldName;
        var enterPass = this.FindByName<Entry>(UiFormAssembler.EnterPasswordFieldName);
        if (enterPass != null) enterPass.StyleId = UiFormAssembler.EnterPasswordFieldName;
        if (_registerConfirmPasswordEntry != null) _registerConfirmPasswordEntry.StyleId = UiStyle.RegisterConfirmPasswordEntry;

        var registerUserField = this.FindByName<Entry>(UiFormAssembler.RegisterUserFieldName);
        if (registerUserField != null) registerUserField.StyleId = UiFormAssembler.RegisterUserFieldName;
        var charNameEntry = this.FindByName<Entry>(UiFormAssembler.CreateCharNameFieldName);
        if (charNameEntry != null) charNameEntry.StyleId = UiFormAssembler.CreateCharNameFieldName;
        var charPassEntry = this.FindByName<Entry>(UiFormAssembler.CreateCharPasswordFieldName);
        if (charPassEntry != null) charPassEntry.StyleId = UiFormAssembler.CreateCharPasswordFieldName;
        var charConfirmEntry = this.FindByName<Entry>(UiFormAssembler.CreateCharConfirmFieldName);
        if (charConfirmEntry != null) charConfirmEntry.StyleId = UiFormAssembler.CreateCharConfirmFieldName;
        if (_registerInviteKeyEntry != null) _registerInviteKeyEntry.StyleId = UiStyle.RegisterInviteKeyField;
        if (_enterInviteKeyEntry != null) _enterInviteKeyEntry.StyleId = UiStyle.EnterInviteKeyField;

        if (_registerConfirmed != null) _registerConfirmed.Clicked += OnRegisterConfirmedClicked;
        if (_enterConfirmed != null) _enterConfirmed.Clicked += OnCharConfirmedClicked;
        if (_registerBackButton != null) _registerBackButton.Clicked += OnRegisterBackClicked;
        if (_loginButton != null) _loginButton.Clicked += OnLoginClicked;
        if (_loginQuitButton != null) _loginQuitButton.Clicked += OnLoginQuitClicked;
        if (_createCharConfirmed != null) _createCharConfirmed.Clicked += OnCreateCharConfirmedClicked;

        // _loginUserEntry is wired for keys here but gets no StyleId in this method.
        var loginEntries = new List<Entry?>
        {
            _registerServerAddressEntry, _registerServerPortEntry, enterBuilder, enterInvite, enterPass, _registerConfirmPasswordEntry,
            registerUserField, charNameEntry, charPassEntry, charConfirmEntry, _loginUserEntry,
            _registerInviteKeyEntry, _enterInviteKeyEntry,
        };
        foreach (var entry in loginEntries)
        {
            if (entry != null) WireEntry(entry);
        }
    }

    private void WireEntry(Entry entry)
    {
        // A native key handler is attached on text change, on focus and when the page first
        // wires the entry. AttachNative also subscribes on HandlerChanged and Loaded, so the
        // platform view gets the handler even if it is created after this call; each native
        // view gets it once.
        entry.TextChanged += (_, _) => AttachWindowsNativeKeyHandler(entry);
        entry.Focused += (_, _) => AttachWindowsNativeKeyHandler(entry);
        // Losing focus detaches the native handler; focusing again goes back through the attach
        // path.
        entry.Unfocused += (_, _) => DetachWindowsNativeKeyHandler(entry);

        AttachWindowsNativeKeyHandler(entry);
    }

    /// <summary>
    /// _nativeKeyViews holds both the MAUI entries and their native elements. HashSet.Add returning
    /// false for an element already present is what keeps each subscription to one.
    /// </summary>
    private void AttachWindowsNativeKeyHandler(Entry entry)
    {
        void AttachNative()
        {
            // Only a platform view that is a WinUI UIElement gets the key handler; the pattern
            // match also skips a missing handler.
            if (entry.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement nativeView && _nativeKeyViews.Add(nativeView))
            {
                nativeView.KeyDown += (sender, e) => OnWindowsNativeKeyDown(entry, sender, e);
            }
        }

        // The entry's own events are subscribed once, however often this runs.
        if (_nativeKeyViews.Add(entry))
        {
            entry.HandlerChanged += (_, _) => AttachNative();
            entry.Loaded += (_, _) => AttachNative();
        }

        // Attaches at once when the native view already exists; otherwise the HandlerChanged or
        // Loaded subscription does it later.
        if (entry.Handler?.PlatformView != null)
        {
            AttachNative();
        }
    }

    private void OnWindowsNativeKeyDown(Entry entry, object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Keys already handled elsewhere are ignored.
        if (e.Handled)
        {
            return;
        }

        // Handle Enter for advancing focus
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Enter is marked handled for every entry, including ones whose StyleId matches no
            // branch, so the native control never receives it. Focus chains: server address to
            // port; char name to invite to password, then submit; create name to password, then
            // submit.
            e.Handled = true;
            if (entry.StyleId == UiStyle.RegisterServerAddressEntry)
            {
                FocusEntry(_registerServerPortEntry);
            }
            else if (entry.StyleId == UiStyle.RegisterServerPortEntry)
            {
                AdvanceFromServerPort();
            }
            else if (entry.StyleId == UiFormAssembler.EnterCharNameFieldName)
            {
                var nextFocus = this.FindByName<Entry>(UiFormAssembler.EnterInviteFieldName);
                FocusEntry(nextFocus);
            }
            else if (entry.StyleId == UiFormAssembler.EnterInviteFieldName)
            {
                var nextFocus = this.FindByName<Entry>(UiFormAssembler.EnterPasswordFieldName);
                FocusEntry(nextFocus);
            }
            else if (entry.StyleId == UiFormAssembler.EnterPasswordFieldName)
            {
                SubmitEnterForm();
            }
            else if (entry.StyleId == UiStyle.RegisterConfirmPasswordEntry)
            {
                AdvanceRegisterFromConfirmPassword();
            }
            else if (entry.StyleId == UiFormAssembler.RegisterUserFieldName)
            {
                AdvanceRegisterFromUser();
            }
            else if (entry.StyleId == UiFormAssembler.CreateCharNameFieldName)
            {
                var nextFocus = this.FindByName<Entry>(UiFormAssembler.CreateCharPasswordFieldName);
                FocusEntry(nextFocus);
            }
            else if (entry.StyleId == UiFormAssembler.CreateCharPasswordFieldName)
            {
                SubmitCreateCharacter();
            }
            return;
        }

        // Audio safety
        string key = entry.StyleId ?? entry.GetType().Name;
        if (entry.IsPassword)
        {
            // len stays null when the sender is neither a PasswordBox nor a TextBox, and then no
            // sound logic runs.
            int? len = (sender is Microsoft.UI.Xaml.Controls.PasswordBox pb) ? pb.Password?.Length ?? 0 :
                       (sender is Microsoft.UI.Xaml.Controls.TextBox tb) ? tb.Text?.Length ?? 0 : null;

            if (len != null)
            {
                int L = len.Value;
                if (!_lastRevealedCount.ContainsKey(key))
                {
                    _lastRevealedCount[key] = L;
                }

                int current = _lastRevealedCount[key];

                // With a 4-character password, the first Left moves the counter from 4 to 3 and
                // speaks the reveal prompt; once it reaches 0, a further Left plays the list-end
                // sound. Left and Right are marked handled, so the native control does not act on
                // them.
                if (e.Key == Windows.System.VirtualKey.Left)
                {
                    if (current <= 0) AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
                    else { _lastRevealedCount[key] = current - 1; ScreenReader.AnnouncePassword(LangManager.Get(Lang.PasswordReveal)); }
                    e.Handled = true;
                }
                else if (e.Key == Windows.System.VirtualKey.Right)
                {
                    if (current >= L) AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
                    else { _lastRevealedCount[key] = current + 1; ScreenReader.AnnouncePassword(LangManager.Get(Lang.PasswordReveal)); }
                    e.Handled = true;
                }
                else if (e.Key == Windows.System.VirtualKey.Back && current == 0)
                {
                    AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
                }
                else if (e.Key == Windows.System.VirtualKey.Delete && current == L)
                {
                    AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
                }
            }
        }
        else if (sender is Microsoft.UI.Xaml.Controls.TextBox tb)
        {
            // Plain text boxes use the real selection, and no key is marked handled, so editing
            // and caret moves proceed normally. Every check requires an empty selection.
            int len = tb.Text?.Length ?? 0;
            int selStart = tb.SelectionStart;
            int selLen = tb.SelectionLength;

            if (e.Key == Windows.System.VirtualKey.Left && selStart <= 1 && selLen == 0)
            {
                AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
            }
            else if (e.Key == Windows.System.VirtualKey.Right && selStart >= len - 1 && selLen == 0)
            {
                AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
            }
            else if (e.Key == Windows.System.VirtualKey.Back && selStart == 0 && selLen == 0)
            {
                AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
            }
            else if (e.Key == Windows.System.VirtualKey.Delete && selStart == len && selLen == 0)
            {
                AudioManager.Play2D(SoundFx.ListEnd, 1f, false, SoundGroup.Sfx);
            }
        }
    }

    private void TryMoveToNearbyPlayer(MapEntity target)
    {
        // Speaks a description of the target: a level-gap prefix, name, level, a low/high band, HP
        // percentage, and a race line when one is found. If the target has left the nearby list,
        // an error sound and a notice play instead.
        if (!_nearbyPlayers.Contains(target))
        {
            AudioManager.Play2D(SoundFx.Error, 1f, false, SoundGroup.Sfx);
            ScreenReader.Announce(LangManager.Get(Lang.NearbyTargetGone));
            return;
        }

        string rawName = StripPlayerNameHp(target.Name);
        string localized = LangManager.Get(rawName);
        // The localized name is used only when the lookup returns a non-empty value that differs
        // from the raw name.
        string displayName = localized != rawName && !string.IsNullOrEmpty(localized) ? localized : rawName;

        // A gap of ten levels either way adds a prefix. Target 25 against player 12 gives +13 and
        // the stronger prefix; target 3 against player 14 gives -11 and the weaker one; a gap of 9
        // gives none.
        int levelDiff = target.Level - PlayerController.Level;
        string diffPrefix = levelDiff >= 10 ? LangManager.Get(Lang.NearbyPlayerStronger) + CommonPackets.ColonSeparator :
                            levelDiff <= -10 ? LangManager.Get(Lang.NearbyPlayerWeaker) + CommonPackets.ColonSeparator :
                            CommonMenus.GameDialogNameIsEmptyItem;
        // The band depends on the target's own level: 10 and below is low, 11 and up is high.
        string levelStr = LangManager.Get(target.Level <= 10 ? Lang.NearbyLow : Lang.NearbyHigh);

        string speech = $"{diffPrefix}{displayName}{CommonPackets.FolderSeparator}{string.Format(LangManager.Get(Lang.NearbyLevel), target.Level)}{CommonPackets.FolderSeparator}{levelStr}{CommonPackets.FolderSeparator}{string.Format(LangManager.Get(Lang.NearbyHpPercent), target.HpPct)}";
        // The race key is the raw name with every character matching the non-alpha pattern
        // removed, placed after the race prefix. The line is added only when the lookup returns
        // non-empty text other than the key.
        string raceKey = CommonPackets.NearbyRacePrefix + System.Text.RegularExpressions.Regex.Replace(rawName, CommonSecurity.NonAlphaCharsPattern, CommonMenus.GameDialogNameIsEmptyItem);
        string raceLabel = LangManager.Get(raceKey);
        if (raceLabel != raceKey && !string.IsNullOrEmpty(raceLabel))
        {
            speech += CommonPackets.LineSeparator + raceLabel;
        }

        ScreenReader.Announce(speech);
    }

    private static string FootstepBaseNameForLookup(string footstepSound)
    {
        // Normalizes a footstep name for the material table: passes it through StripPlayerNameHp,
        // lowercases it, turns spaces into underscores and removes the door entity type text.
        // "Stone Floor" becomes "stone_floor" if the other steps leave it unchanged.
        return StripPlayerNameHp(footstepSound).ToLowerInvariant().Replace(' ', '_').Replace(CommonGameplay.EntityTypeDoor, CommonMenus.GameDialogNameIsEmptyItem);
    }

    private static long NowTicksMs()
    {
        // TickCount64 counts milliseconds since system start in 64 bits, so the time differences
        // used for throttling do not wrap.
        return Environment.TickCount64;
    }

    private static bool IsFootstepOnCooldown(MapEntity entity)
    {
        // True exactly when the entity type equals the player entity type; no time is checked.
        return entity.Type == CommonSecurity.PlayerEntityType;
    }

    private void PlayFootstepAt(string footstepSound, int px, int py, int pz)
    {
        string baseName = FootstepBaseNameForLookup(footstepSound);
        // A name with no known material plays nothing and leaves the throttle untouched.
        if (!_footstepNameToKind.TryGetValue(baseName, out MaterialKind material))
        {
            return;
        }

        long now = NowTicksMs();
        // The cooldown length is set per material, but the timestamp is kept per raw footstep
        // string, so two differently named sounds on the same material are throttled separately.
        if (_footstepLastPlayMs.TryGetValue(footstepSound, out long last) && now - last < _footstepCooldownFor[material])
        {
            return;
        }

        // The time is stored before the sample check, so a missing sample still starts the
        // cooldown.
        _footstepLastPlayMs[footstepSound] = now;

        string materialName = material.ToString().ToLowerInvariant();
        // Next(1, 4) excludes the upper bound, giving variant 1, 2 or 3.
        int variant = Random.Shared.Next(1, 4);
        string sample = CommonAudio.FootstepSfxFolder + materialName + CommonAudio.SampleUnderscore + variant + CommonAudio.OggExtension;
        if (!HasSoundSample(sample))
        {
            return;
        }

        AudioManager.Play3D(sample, new Vector3(px, py, pz),
            volume: 0.8f, refDistance: 1.5f, maxDistance: 40f, loop: false,
            group: SoundGroup.Sfx, tag: null, falloff: DistanceFalloff.Inverse);
    }

    private void PlayWalkSoundAt(string[] packet)
    {
        // Expects packet[1] to be the sound name, with packet[2] and packet[3] passed to
        // PlayerEntityVisibilityGuards for the position; a shorter array throws.
        string footstepSound = packet[1];

        long now = NowTicksMs();
        // A fixed 350 ms throttle per sound name: two packets for the same name 200 ms apart play
        // once, 400 ms apart play twice.
        if (_walkSoundLastPlayMs.TryGetValue(footstepSound, out long last) && now - last < 350)
        {
            return;
        }

        // Stamped before resolving, so an unresolvable name is still throttled.
        _walkSoundLastPlayMs[footstepSound] = now;

        string resolved = ResolveSoundSample(footstepSound, CommonAudio.WalkSampleCategory, CommonMenus.GameDialogNameIsEmptyItem);
        if (resolved == CommonMenus.GameDialogNameIsEmptyItem)
        {
            return;
        }

        AudioManager.Play3D(resolved, PlayerEntityVisibilityGuards(packet[2], packet[3]),
            volume: 1f, refDistance: 2f, maxDistance: 50f, loop: false,
            group: SoundGroup.Sfx, tag: null, falloff: DistanceFalloff.Inverse);
    }


    /// <summary>
    /// Creates and starts the timer only once; later calls return while the field is set. The
    /// dispatcher timer ticks every 1000 ms and runs OnTweenTimerTick on the page's dispatcher.
    /// </summary>
    private void StartTweenTimer()
    {
        if (_tweenTimer != null)
        {
            return;
        }

        _tweenTimer = Dispatcher.CreateTimer();
        _tweenTimer.Interval = TimeSpan.FromMilliseconds(1000);
        _tweenTimer.Tick += OnTweenTimerTick;
        _tweenTimer.Start();
    }
}
