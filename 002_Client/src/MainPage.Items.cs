using Constants = Client.Utility.Constants;

namespace Client;

/// <summary>
/// The item menus: the rows of the inventory, item-action, upgrade, ground-loot and shop menus
/// reach their handlers (MainPage.ItemAndTitleMenus, MainPage.ActionsAndInventory,
/// MainPage.SkillsAndHotkeys, MainPage.ShopFollowPets).
/// </summary>
public partial class MainPage
{
    /// <summary>
    /// A menu row's action when it belongs to an item menu: the item actions (inventory and equipment rows, use,
    /// inspect, bind, hotkey, sell), the upgrade picker rows, the ground-loot rows and the shop rows.
    /// </summary>
    private bool HandleItemMenuAction(string actionId)
    {
        // Worn items are listed only in the equipment rows: Enter there opens the item menu of the
        // item under the slot cursor (its Unequip is reached nowhere else).
        if (actionId == Constants.MENU_ACTION_EQUIP_MAIN || actionId == Constants.MENU_ACTION_EQUIP_EXTRA)
        {
            var worn = actionId == Constants.MENU_ACTION_EQUIP_MAIN ? GetSelectedMainEquipItem() : GetSelectedExtraEquipItem();
            if (worn != null) OpenItemActionMenu(worn.SlotIndex);
            return true;
        }
        if (actionId.StartsWith(HotkeySelectPrefix)) { HandleInventoryExtraAction(actionId); return true; }
        if (actionId.StartsWith(SellDialogPrefix)) { SellInventoryItem(actionId); return true; }
        return HandleItemActionMenuClick(actionId) || HandleSlotCat(actionId) || HandleLootMenuAction(actionId) || HandleShopAction(actionId);
    }

    /// <summary>The item menu's Sell is the shop's sell dialog for the slot's stack (MainPage.ShopFollowPets: quantity 1 or all).</summary>
    private void SellInventoryItem(string actionId)
    {
        var item = int.TryParse(actionId.Split('|')[1], out int slot) ? Inventory.Find(i => i.SlotIndex == slot) : null;
        if (item != null) HandleShopAction($"{c.fx.ech()}|{_shopId}|{item.ItemId}|{item.Quantity}");
    }
}
