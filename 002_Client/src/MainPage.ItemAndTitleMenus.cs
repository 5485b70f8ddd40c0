/*
 * Builds the action menu for one inventory slot, speaks item details, turns the resulting action
 * strings into packets, prompts and announcements, and runs the title menu. Item actions are
 * strings made of a prefix plus a slot index (or an item id for hotkeys).
 * HandleItemActionMenuClick parses them by splitting on '|', and HandleInventoryMenuClick maps
 * keys on the highlighted inventory entry to those same strings through HandleMenuClick. The two
 * halves share Inventory, inventMenu and selectedInventoryIndex. The title menu keeps its own
 * cursor state (mainMenuIndex, subMenuIndex, subMenuActive), which OpenMainMenu resets and the
 * Select methods wrap around mainMenuData and subMenuOptions.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

#pragma warning disable CA1416

namespace Client;

public partial class MainPage
{
    /// <summary>
    /// Item action dialog for a single inventory slot:
    /// - Unequip / Equip / Use, depending on the item
    /// - Hotkey assignment for items that are not equipment
    /// - Sell for weapons and equipment
    /// - Inspect, Bind (when allowed) and Cancel
    /// </summary>
    public void OpenItemActionMenu(int slotIndex)
    {
        // Find returns the first stack in that slot. If the slot is now empty, the inventory menu
        // is reopened instead of showing a menu for a missing item.
        var stack = Inventory.Find(i => i.SlotIndex == slotIndex);
        if (stack == null)
        {
            // A restoreIndex of -1 is passed here, whereas the back handler below restores
            // savedBackpackIndex.
            OpenInventoryMenu(preserveIndex: true, restoreIndex: -1);
            return;
        }

        var name = ItemLabel(stack);
        // A label wrapped in square brackets is replaced by the raw item id, so the menu title
        // never shows that bracketed form.
        if (name.StartsWith("[") && name.EndsWith("]")) name = stack.ItemId;

        // The menu's toggle action is set to close the inventory menu, so toggling while this menu
        // is open closes the inventory.
        var itemActionMenu = new GameMenu(name)
        {
            ToggleAction = "CloseInventoryMenu"
        };

        // Unequip, Equip and Use all emit the same UseItemPrefix + slot action; only the label
        // differs. The handler sends the same use packet for each.
        if (stack.IsEquipped)
        {
            itemActionMenu.AddItem(
                LangManager.Get("MenuUnequip"),
                string.Empty,
                $"{UseItemPrefix}{slotIndex}");
        }
        else if (ClientItemManager.GetTemplate(stack.ItemId)?.IsEquipment == true)
        {
            // A null template makes the comparison false, so items with an unknown template fall
            // to the Use branch.
            itemActionMenu.AddItem(
                LangManager.Get("MenuEquip"),
                string.Empty,
                $"{UseItemPrefix}{slotIndex}");
        }
        else
        {
            // Consumables (and anything that isn't equippable) get "Use" instead of "Equip".
            itemActionMenu.AddItem(
                LangManager.Get("MenuUse"),
                string.Empty,
                $"{UseItemPrefix}{slotIndex}");

            // The hotkey entry carries the item id rather than the slot index, so the assignment
            // is keyed by item type.
            itemActionMenu.AddItem(
                LangManager.Get("PlayerHotkeys"),
                string.Empty,
                $"{HotkeySelectPrefix}{stack.ItemId}");
        }

        // Sell — only for weapons and equipment.
        var itemTemplate = ClientItemManager.GetTemplate(stack.ItemId);
        // Without a template there is no slot or category to check, so no Sell entry is added.
        if (itemTemplate != null)
        {
            // Either test is enough: a weapon-slot template or an equipment-category template
            // qualifies for selling.
            if (itemTemplate.Slot == ClientEquipSlot.Weapon ||
                itemTemplate.Category == ItemCategoryEquipment)
            {
                itemActionMenu.AddItem(
                    LangManager.Get("MenuSell"),
                    string.Empty,
                    $"{SellDialogPrefix}{slotIndex}");
            }
        }

        // Inspect is always available.
        itemActionMenu.AddItem(
            LangManager.Get("s_Inspect"),
            string.Empty,
            $"{InspectItemSlotPrefix}{slotIndex}");

        // Bind is offered only for items that are neither equipped nor already bound.
        if (!stack.IsEquipped && !stack.Bound)
        {
            // The handler for BindSelectPrefix checks equipped and bound state again, because the
            // item can change between opening the menu and choosing Bind.
            itemActionMenu.AddItem(
                LangManager.Get("MenuBind"),
                string.Empty,
                $"{BindSelectPrefix}{slotIndex}");
        }
        // Cancel emits MenuBackSentinel, which HandleItemActionMenuClick handles by returning to
        // the inventory or backpack list.
        itemActionMenu.AddItem(LangManager.Get("dialog_Cancel"), string.Empty, MenuBackSentinel);

        ToggleInventoryMenu(itemActionMenu, true, true);
    }

    /// <summary>
    /// Read the item template description for <paramref name="slotIndex"/> and speak it,
    /// followed by a stat comparison vs the equipped item of the same slot if applicable.
    /// </summary>
    public void AnnounceItemDetailsWithComparison(int slotIndex)
    {
        // The method returns silently when the slot is empty; nothing is played or spoken.
        var stack = Inventory.Find(i => i.SlotIndex == slotIndex);
        if (stack == null) return;

        // GetItemName is used here rather than ItemLabel, with the same bracket-to-item-id
        // fallback as the action menu.
        var name = ClientItemManager.GetItemName(stack.ItemId);
        if (name.StartsWith("[") && name.EndsWith("]")) name = stack.ItemId;

        var desc = ClientItemManager.GetItemDescription(stack.ItemId);

        // Equipment with a slot is prefixed with the slot's display name.
        var template = ClientItemManager.GetTemplate(stack.ItemId);
        string categoryPrefix = string.Empty;
        // The slot prefix is added only for equipment that has a real slot. Other items, and items
        // whose slot display name is empty, get no prefix.
        if (template != null && template.IsEquipment && template.Slot != ClientEquipSlot.None)
        {
            var slotDisplay = ClientItemManager.GetSlotDisplayName(template.Slot);
            if (!string.IsNullOrEmpty(slotDisplay))
                categoryPrefix = CategoryPrefixOpen + slotDisplay + CategoryPrefixClose;
        }

        // Stat comparison preview
        var comparison = ClientItemManager.GetStatComparison(stack, Inventory);

        // For example, name "Sword", slot display "Weapon", a description and a comparison give
        // "Sword" + CategoryPrefixOpen + "Weapon" + CategoryPrefixClose + ": " + description +
        // ComparisonSeparator + comparison. Empty parts are left out.
        string announcement = $"{name}{categoryPrefix}";
        if (!string.IsNullOrEmpty(desc))
            announcement += $": {desc}";
        if (!string.IsNullOrEmpty(comparison))
            announcement += ComparisonSeparator + comparison;

        // The selection sound is played just before the announcement.
        AudioManager.Play2D("editor_select.ogg", 1.0f, loop: false, SoundGroup.Sfx);
        ScreenReader.Announce(announcement);
    }

    private void OpenBindConfirmation(int slotIndex, string itemName, int quantity)
    {
        // The bind confirmation menu is built on the main thread through BeginInvokeOnMainThread.
        // This method returns before the menu is shown.
        MainThread.BeginInvokeOnMainThread(() => ShowBindConfirmationMenu(slotIndex, itemName, quantity));
    }

    // ────────────────────────────────────────────────────────────────────────
    // Item-in-inventory sub-menu dispatch — Use / Inspect / Bind / Cancel on a single
    // inventory slot.
    // ────────────────────────────────────────────────────────────────────────

    private bool HandleItemActionMenuClick(string action)
    {
        // Returns true when this handler consumed the action and false otherwise, so the caller
        // can try other handlers. Back returns to the backpack at its saved position when the
        // backpack menu is the current inventory menu, and otherwise to the main inventory with
        // restoreIndex -1.
        if (action == MenuBackSentinel)
        {
            if (inventMenu != null && inventMenu == backpackMenu)
                OpenInventoryMenu(preserveIndex: true, restoreIndex: savedBackpackIndex);
            else
                OpenInventoryMenu(preserveIndex: true, restoreIndex: -1);
            return true;
        }

        // Detail actions are split on both '|' and ':'. The second field must parse as the slot
        // number, or nothing opens, but the action still counts as handled.
        if (action.StartsWith(ItemDetailsPrefix))
        {
            var parts = action.Split('|', ':');
            if (parts.Length >= 2 && int.TryParse(parts[1], out int detailSlot))
            {
                // The current item action menu is cleared before the menu for the parsed slot is
                // opened.
                ClearItemActionMenu();
                OpenItemActionMenu(detailSlot);
            }
            return true;
        }

        if (action.StartsWith(UseItemPrefix))
        {
            // The slot is expected as the second '|'-separated field. A missing or non-numeric
            // field sends nothing.
            var parts = action.Split('|');
            if (parts.Length >= 2 && int.TryParse(parts[1], out int useSlot))
            {
                // The use packet is sent only when no quantity-use, equip or unequip is in
                // progress for that slot, so repeated presses do not queue duplicate requests.
                if (!IsItemQuantityUsing(useSlot) && !IsEquippingItem(useSlot) && !IsUnequippingItem(useSlot))
                    NetworkManager.SendPacket($"{UseItemPacketPrefix}{useSlot}", 0, true);
            }
            return true;
        }

        if (action.StartsWith(InspectItemSlotPrefix))
        {
            var parts = action.Split('|');
            if (parts.Length >= 2 && int.TryParse(parts[1], out int inspectSlot))
            {
                // Inspect builds one spoken line in this order: description (or the name when the
                // description is empty), an equipped marker in front, the spoken comparison, the
                // instance detail, then the remaining time. Each part is joined with
                // SpeechSeparator.
                var stack = Inventory.Find(i => i.SlotIndex == inspectSlot);
                if (stack != null)
                {
                    string speech = ClientItemManager.GetItemDescription(stack.ItemId);
                    if (string.IsNullOrEmpty(speech))
                        speech = ClientItemManager.GetItemName(stack.ItemId);

                    if (stack.IsEquipped)
                        speech = LangManager.Get(EquippedLangKey) + SpeechSeparator + speech;

                    string comparison = ClientItemManager.GetSpokenComparison(stack, Inventory);
                    if (!string.IsNullOrEmpty(comparison))
                        speech = speech + SpeechSeparator + comparison;

                    // The second argument is true when there is no comparison or the item is
                    // enhanced (Enhance > 0).
                    string detail = ItemInstanceDetail(stack, string.IsNullOrEmpty(comparison) || stack.Enhance > 0);
                    if (!string.IsNullOrEmpty(detail))
                        speech = speech + SpeechSeparator + detail;

                    // DescribeRemaining is given ExpireAt, and an empty result adds nothing to the
                    // speech.
                    string remaining = ClientItemManager.DescribeRemaining(stack.ExpireAt);
                    if (!string.IsNullOrEmpty(remaining))
                        speech = speech + SpeechSeparator + remaining;

                    ScreenReader.Announce(speech);
                }
            }
            return true;
        }

        if (action.StartsWith(BindSelectPrefix))
        {
            var parts = action.Split('|');
            if (parts.Length >= 2 && int.TryParse(parts[1], out int bindSlot))
            {
                // A missing item ends the action quietly. The menu is cleared only after the item
                // is found, so the two denial paths below also leave it cleared.
                var bindItem = Inventory.Find(i => i.SlotIndex == bindSlot);
                if (bindItem == null)
                    return true;

                ClearItemActionMenu();

                // Equipped and already-bound items are rejected here with the denied sound and a
                // spoken reason, even though the menu normally hides Bind for them.
                if (bindItem.IsEquipped)
                {
                    AudioManager.Play2D(DeniedSound, 1f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get(BindEquippedLangKey));
                    return true;
                }

                if (bindItem.Bound)
                {
                    AudioManager.Play2D(DeniedSound, 1f, false, SoundGroup.Sfx);
                    ScreenReader.Announce(LangManager.Get(BindAlreadyBoundLangKey));
                    return true;
                }

                var bindName = ClientItemManager.GetItemName(bindItem.ItemId);
                if (bindName.StartsWith("[") && bindName.EndsWith("]")) bindName = bindItem.ItemId;

                // Stacks larger than one first ask how many to bind; the prompt text is formatted
                // with the current stack size. The callback captures this bindItem and bindName
                // for OnBindQuantityEntered.
                if (bindItem.Quantity > 1)
                {
                    OpenTextPrompt(
                        LangManager.Get(BindQuantityTitleKey),
                        string.Format(LangManager.Get(BindQuantityPromptKey), bindItem.Quantity),
                        BindQuantityDefaultText,
                        false,
                        input => OnBindQuantityEntered(bindSlot, bindItem, bindName, input));
                }
                else
                {
                    // A single item skips the prompt and goes straight to confirmation with
                    // quantity 1.
                    OpenBindConfirmation(bindSlot, bindName, 1);
                }
            }
            return true;
        }

        if (action.StartsWith(SlotQuantityPrefix))
        {
            var parts = action.Split('|');
            // Three '|'-separated fields are required: prefix, slot, quantity. For example, a
            // third field of 2 after slot 4 sends SlotQuantityPacketPrefix + "4" +
            // SlotQuantitySeparator + "2".
            if (parts.Length >= 3 && int.TryParse(parts[1], out int quantitySlot) && int.TryParse(parts[2], out int quantity))
            {
                AudioManager.Play2D("editor_select.ogg", 1f, false, SoundGroup.Sfx);
                NetworkManager.SendPacket($"{SlotQuantityPacketPrefix}{quantitySlot}{SlotQuantitySeparator}{quantity}", 0, true);
                // Math.Max clamps an unset selection of -1 to 0, so the inventory reopens on its
                // first entry.
                OpenInventoryMenu(preserveIndex: true, restoreIndex: Math.Max(0, selectedInventoryIndex));
            }
            return true;
        }

        if (action == ReturnToInventoryAction)
        {
            AudioManager.Play2D(ReturnToInventorySound, 1f, false, SoundGroup.Sfx);
            // Same restore rule as the quantity action: a negative selectedInventoryIndex reopens
            // at entry 0.
            OpenInventoryMenu(preserveIndex: true, restoreIndex: Math.Max(0, selectedInventoryIndex));
            return true;
        }
        // Unrecognised actions return false so the caller can route them elsewhere.
        return false;
    }

    /// <summary>
    /// Dispatch actions owned by the <c>inventMenu</c> when that branch is active.
    /// Falls through for any action this class does not own.
    /// </summary>
    private void HandleInventoryMenuClick(string action)
    {
        // Nothing is handled, not even the forward to HandleInventoryExtraAction, while no
        // inventory menu exists.
        if (inventMenu == null) return;

        if (action == HotkeysAction)
        {
            // The hotkeys action opens the hotbar assignment menu and handles nothing else.
            OpenHotbarAssignMenu(true);
            return;
        }

        if (action == AllowSelectAction || action == AllowInspectAction)
        {
            // Select and inspect act on the highlighted entry, and only when CurrentIndex is below
            // the item count.
            if(inventMenu?.Items.Count > 0 && inventMenu.CurrentIndex < inventMenu.Items.Count)
            {
                var menuItem = inventMenu.Items[inventMenu.CurrentIndex];
                ClientInventoryItem? invItem = null;

                // Soul status and outer-parts entries have no slot in their action id, so their
                // inventory item comes from dedicated lookups. Ordinary entries take the slot from
                // the text after ItemDetailsPrefix.
                if (menuItem.ActionId == SoulStatusAction)
                    invItem = GetSoulStatusInventoryItem();
                else if (menuItem.ActionId == OuterParts1Action)
                    invItem = GetOuterParts1InventoryItem();
                else if (menuItem.ActionId.StartsWith(ItemDetailsPrefix) && int.TryParse(menuItem.ActionId.Substring(ItemDetailsPrefix.Length), out int parsedSlot))
                {
                    invItem = Inventory.Find(i => i.SlotIndex == parsedSlot);
                }
                else if (menuItem.ActionId == BackPackAction || menuItem.ActionId == MenuBackSentinel)
                {
                    // Backpack and back entries are passed through as ordinary clicks instead of
                    // being inspected.
                    HandleMenuClick(menuItem.ActionId);
                    return;
                }

                // Inspection reuses the InspectItemSlotPrefix path through HandleMenuClick, so
                // speech is built in one place.
                if (invItem != null)
                    HandleMenuClick($"{InspectItemSlotPrefix}{invItem.SlotIndex}");
            }
            return;
        }

        // IsAlternateUseAction always returns false, so this branch runs only for EquipItemAction.
        if (action == EquipItemAction || IsAlternateUseAction(action))
        {
            if(inventMenu?.Items.Count > 0 && inventMenu.CurrentIndex < inventMenu.Items.Count)
            {
                var menuItem = inventMenu.Items[inventMenu.CurrentIndex];
                if (menuItem.ActionId == SoulStatusAction)
                {
                    var invItem = GetSoulStatusInventoryItem();
                    if (invItem != null)
                        HandleMenuClick($"{UseItemPrefix}{invItem.SlotIndex}");
                    return;
                }
                if (menuItem.ActionId == OuterParts1Action)
                {
                    var invItem = GetOuterParts1InventoryItem();
                    if (invItem != null)
                        HandleMenuClick($"{UseItemPrefix}{invItem.SlotIndex}");
                    return;
                }
                if (menuItem.ActionId.StartsWith(ItemDetailsPrefix))
                {
                    // int.Parse here requires the text after ItemDetailsPrefix to be a whole slot
                    // number.
                    int slot = int.Parse(menuItem.ActionId.Substring(ItemDetailsPrefix.Length));
                    HandleMenuClick($"{UseItemPrefix}{slot}");
                    return;
                }
            }
            return;
        }

        // Binding works only on ordinary item-detail entries; special entries and back entries
        // fall through to the plain return.
        if (action == BindItemAction || action == AllowBindAction)
        {
            if (inventMenu.Items.Count > 0 && inventMenu.CurrentIndex < inventMenu.Items.Count)
            {
                var menuItem = inventMenu.Items[inventMenu.CurrentIndex];
                if (menuItem.ActionId.StartsWith(ItemDetailsPrefix))
                {
                    int slot = int.Parse(menuItem.ActionId.Substring(ItemDetailsPrefix.Length));
                    HandleMenuClick($"{BindSelectPrefix}{slot}");
                    return;
                }
            }
            return;
        }

        // Every action not matched above is forwarded to HandleInventoryExtraAction.
        HandleInventoryExtraAction(action);
    }

    private static bool IsAlternateUseAction(string action)
    {
        // Returns false for every input.
        return false;
    }

    // ────────────────────────────────────────────────────────────────────────
    // Title menu
    // ────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Show the title menu: hide the other screens, refresh the localized texts,
    /// optionally announce the current option and start the menu music.
    /// </summary>
    private void OpenMainMenu(bool announce, string customMessage = null)
    {
        // The cursor and the sub-menu and double-press flags are reset, so the title menu always
        // opens on its first option with no sub-menu active.
        mainMenuIndex = 0;
        subMenuActive = false;
        pressedSecond = false;
        allowDoubleLeft = false;

        ((VisualElement)mainLayout).IsVisible = true;

        // The listed screens are hidden only when their fields are non-null, so a screen that was
        // never created is skipped.
        if (mainMenu != null)
            ((VisualElement)mainMenu).IsVisible = false;
        if (nameScreen != null)
            ((VisualElement)nameScreen).IsVisible = false;
        if (createScreen != null)
            ((VisualElement)createScreen).IsVisible = false;
        if (extendScreen != null)
            ((VisualElement)extendScreen).IsVisible = false;
        if (connectingScreen != null)
            ((VisualElement)connectingScreen).IsVisible = false;
        if (registerScreen != null)
            ((VisualElement)registerScreen).IsVisible = false;

        ShowLoadingScreen();

        // charRow is looked up by name on each call and hidden when found.
        StackLayout charRow = this.FindByName<StackLayout>("charRow");
        if (charRow != null)
            ((VisualElement)charRow).IsVisible = false;

        // Texts are refreshed before the announcement below, because it reads mainMenuData.
        ApplyMainMenuTexts();

        // The continuation runs on a thread-pool thread about 100 ms later and is not awaited, so
        // this method continues without waiting for OnMainMenuShown.
        Task.Delay(100).ContinueWith(OnMainMenuShown);

        if (announce)
        {
            // The announcement is the custom message, or the localized main-menu title when none
            // is given, followed by a brief pause and the first option.
            ScreenReader.Announce(string.IsNullOrEmpty(customMessage)
                ? LangManager.Get("JT2_MENU_MAIN") + UiFormat.BriefPause + mainMenuData[mainMenuIndex]
                : customMessage + UiFormat.BriefPause + mainMenuData[mainMenuIndex]);
        }

        // Audio errors are caught and ignored, so a sound failure cannot stop the title menu from
        // opening.
        try
        {
            StopAmbientSounds();
            // Music already playing is only set to 0.7 volume rather than restarted.
            if (!AudioManager.IsSoundPlaying(MenuMusicSound))
                AudioManager.Play2D(MenuMusicSound, 0.7f, false, SoundGroup.Music);
            else
                AudioManager.SetSoundVolume(MenuMusicSound, 0.7f);
        }
        catch (Exception)
        {
        }
    }

    private void SelectNextMainMenuItem()
    {
        // While a sub-menu is active, the sub-menu cursor moves instead of the main one.
        AudioManager.Play2D(MenuMoveSound, 1f, false, SoundGroup.Sfx);
        if (subMenuActive)
        {
            // The cursor wraps around. For example, with three options, index 2 becomes 3 and
            // wraps to 0. subMenuLabels must be at least as long as subMenuOptions, because it is
            // indexed with the same cursor.
            subMenuIndex++;
            if (subMenuIndex >= subMenuOptions.Length)
                subMenuIndex = 0;
            ScreenReader.Announce(subMenuLabels[subMenuIndex]);
            return;
        }

        mainMenuIndex++;
        if (mainMenuIndex >= mainMenuData.Length)
            mainMenuIndex = 0;
        ScreenReader.Announce(mainMenuData[mainMenuIndex]);
    }

    private void SelectPreviousMainMenuItem()
    {
        AudioManager.Play2D(MenuMoveSound, 1f, false, SoundGroup.Sfx);
        if (subMenuActive)
        {
            // Moving back from 0 wraps to the last sub-menu option.
            subMenuIndex--;
            if (subMenuIndex < 0)
                subMenuIndex = subMenuOptions.Length - 1;
            ScreenReader.Announce(subMenuLabels[subMenuIndex]);
            return;
        }

        // For example, with six entries, index 0 becomes -1 and wraps to 5.
        mainMenuIndex--;
        if (mainMenuIndex < 0)
            mainMenuIndex = mainMenuData.Length - 1;
        ScreenReader.Announce(mainMenuData[mainMenuIndex]);
    }

    /// <summary>
    /// Refresh the title menu options and every title screen label, button and entry
    /// from the current language pack.
    /// </summary>
    private void ApplyMainMenuTexts()
    {
        // The six options are filled in a fixed order, so mainMenuData must hold at least six
        // entries, and the menu selection code relies on these positions.
        mainMenuData[0] = LangManager.Get("s_Host");
        mainMenuData[1] = LangManager.Get("s_Join");
        mainMenuData[2] = LangManager.Get("s_IPJoin");
        mainMenuData[3] = LangManager.Get("RegisterClick");
        mainMenuData[4] = LangManager.Get("Options");
        mainMenuData[5] = LangManager.Get("s_Quit");

        // Each control is looked up by name and skipped when absent, so a layout without a control
        // needs no change here.
        var titleLabel = this.FindByName<Label>(TitleLabelName);
        if (titleLabel != null)
            titleLabel.Text = LangManager.Get(TitleLangKey) != TitleLangKeyMissing ? LangManager.Get(TitleLangKey) : TitleFallback;

        var subtitleLabel = this.FindByName<Label>(SubtitleLabelName);
        if (subtitleLabel != null)
            subtitleLabel.Text = LangManager.Get(SubtitleLangKey);

        var hostHeader = this.FindByName<Label>(HostHeaderLabelName);
        // Section headers use the upper-cased form of the same strings that the buttons show.
        if (hostHeader != null)
            hostHeader.Text = LangManager.Get("s_Host").ToUpper();

        var joinHeader = this.FindByName<Label>(JoinHeaderLabelName);
        if (joinHeader != null)
            joinHeader.Text = LangManager.Get("s_Join").ToUpper();

        var ipJoinHeader = this.FindByName<Label>(IpJoinHeaderLabelName);
        if (ipJoinHeader != null)
            ipJoinHeader.Text = LangManager.Get("s_IPJoin").ToUpper();

        var createHeader = this.FindByName<Label>(CreateHeaderLabelName);
        if (createHeader != null)
            createHeader.Text = LangManager.Get(CreateLangKey).ToUpper();

        var extendHeader = this.FindByName<Label>(ExtendHeaderLabelName);
        if (extendHeader != null)
            extendHeader.Text = LangManager.Get(ExtendLangKey).ToUpper();

        var connectingHeader = this.FindByName<Label>(ConnectingHeaderLabelName);
        if (connectingHeader != null)
            connectingHeader.Text = LangManager.Get(ConnectingLangKey).ToUpper();

        var nameHint = this.FindByName<Label>(NameHintLabelName);
        if (nameHint != null)
            nameHint.Text = LangManager.Get(NameHintLangKey);

        var createHint = this.FindByName<Label>(CreateHintLabelName);
        if (createHint != null)
            createHint.Text = LangManager.Get(CreateHintLangKey);

        var extendHint = this.FindByName<Label>(ExtendHintLabelName);
        if (extendHint != null)
            extendHint.Text = LangManager.Get(ExtendHintLangKey);

        // One localized back label is shared by every back button below.
        string backText = LangManager.Get(BackLangKey);

        var nameBack = this.FindByName<Button>(NameBackButtonName);
        if (nameBack != null)
            nameBack.Text = backText;

        var createBack = this.FindByName<Button>(CreateBackButtonName);
        if (createBack != null)
            createBack.Text = backText;

        var extendBack = this.FindByName<Button>(ExtendBackButtonName);
        if (extendBack != null)
            extendBack.Text = backText;

        var connectingBack = this.FindByName<Button>(ConnectingBackButtonName);
        if (connectingBack != null)
            connectingBack.Text = backText;

        var registerBack = this.FindByName<Button>(RegisterBackButtonName);
        if (registerBack != null)
            registerBack.Text = backText;

        var hostButton = this.FindByName<Button>(HostButtonName);
        if (hostButton != null)
            hostButton.Text = LangManager.Get("s_Host");

        var joinButton = this.FindByName<Button>(JoinButtonName);
        if (joinButton != null)
            joinButton.Text = LangManager.Get("s_Join");

        var continueButton = this.FindByName<Button>(ContinueButtonName);
        if (continueButton != null)
            continueButton.Text = LangManager.Get(ContinueLangKey);

        var createButton = this.FindByName<Button>(CreateButtonName);
        if (createButton != null)
            createButton.Text = LangManager.Get(CreateLangKey);

        var extendButton = this.FindByName<Button>(ExtendButtonName);
        if (extendButton != null)
            extendButton.Text = LangManager.Get(ExtendButtonLangKey);

        var ipJoinButton = this.FindByName<Button>(IpJoinButtonName);
        if (ipJoinButton != null)
            ipJoinButton.Text = LangManager.Get("s_IPJoin");

        var accountLabel = this.FindByName<Label>(AccountLabelName);
        if (accountLabel != null)
        {
            string accountText = LangManager.Get(AccountLangKey);
            accountLabel.Text = accountText;

            var accountRow = this.FindByName<StackLayout>(AccountRowName);
            if (accountRow != null)
            {
                if (accountRow.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement rowView)
                    Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(rowView, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            }

            if (accountHeaderLayout != null)
            {
                // The account text is applied both as a MAUI semantic description and as the
                // native automation name, so the header is announced with that text.
                SemanticProperties.SetDescription(accountHeaderLayout, accountText);
                if (accountHeaderLayout.Handler?.PlatformView is Microsoft.UI.Xaml.DependencyObject headerView)
                    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(headerView, accountText);
            }
        }

        var optionsButton = this.FindByName<Button>(OptionsButtonName);
        if (optionsButton != null)
            optionsButton.Text = LangManager.Get(OptionsButtonLangKey) != OptionsButtonLangKeyMissing ? LangManager.Get(OptionsButtonLangKey) : OptionsButtonFallback;

        var accountBack = this.FindByName<Button>(AccountBackButtonName);
        if (accountBack != null)
            accountBack.Text = backText;

        var emailEntry = this.FindByName<Entry>(EmailEntryName);
        if (emailEntry != null)
        {
            string emailPlaceholder = LangManager.Get(EmailPlaceholderKey);
            emailEntry.Placeholder = emailPlaceholder;
            // The email placeholder doubles as its semantic description; the password entry gets
            // only a placeholder.
            SemanticProperties.SetDescription(emailEntry, emailPlaceholder);
        }

        var passwordEntry = this.FindByName<Entry>(PasswordEntryName);
        if (passwordEntry != null)
            passwordEntry.Placeholder = LangManager.Get(PasswordPlaceholderKey);

        var loginButton = this.FindByName<Button>(LoginButtonName);
        if (loginButton != null)
        {
            // Login and register use the same missing-key fallback as the title, and each also
            // gets a separate localized semantic description.
            loginButton.Text = LangManager.Get(LoginLangKey) != LoginLangKeyMissing ? LangManager.Get(LoginLangKey) : LoginFallback;
            SemanticProperties.SetDescription(loginButton, LangManager.Get(LoginDescriptionKey));
        }

        var registerButton = this.FindByName<Button>(RegisterButtonName);
        if (registerButton != null)
        {
            registerButton.Text = LangManager.Get(RegisterLangKey) != RegisterLangKeyMissing ? LangManager.Get(RegisterLangKey) : RegisterFallback;
            SemanticProperties.SetDescription(registerButton, LangManager.Get(RegisterDescriptionKey));
        }

        // These two controls are fields rather than name lookups, but they are checked for null
        // the same way.
        if (closeButton != null)
            closeButton.Text = LangManager.Get(CloseLangKey);

        if (backButton != null)
            backButton.Text = backText;
    }

    private void OnTitleBackClicked(object sender, EventArgs e)
    {
        // The back button shows the title screen, passing null as its argument.
        ShowTitleScreen(null);
    }
}
#pragma warning restore CA1416
