/*
 * Models text menus as titled lists of items, each with a name, description and action id, plus
 * one static stack of open menus that each menu's IsActive setter keeps in sync. Confirm, cancel
 * and back actions are found by checking explicit ids first and then matching action-id patterns,
 * or item names against LangManager strings. IsStrictModalRequest builds on that search.
 */
using System;
using System.Collections.Generic;

namespace Client
{
    public class GameMenuItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ActionId { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>The same id as ActionId, under the name some callers read.</summary>
        public string Action => ActionId;

        public GameMenuItem(string name, string description, string actionId, bool isDisabled = false)
        {
            Name = name;
            Description = description;
            ActionId = actionId;
            IsDisabled = isDisabled;
        }
    }

    public class GameMenu
    {
        public string Title { get; set; }
        public List<GameMenuItem> Items { get; set; } = new List<GameMenuItem>();
        /// <summary>
        /// Nothing in this class keeps CurrentIndex within the bounds of Items or moves it when
        /// items are added.
        /// </summary>
        public int CurrentIndex { get; set; } = 0;
        /// <summary>
        /// Setting true removes the menu and re-adds it at the end, so activating an open menu
        /// brings it to the top; false only removes it. Remove runs before every Add, so the stack
        /// never holds two entries for one menu.
        /// </summary>
        public bool IsActive { get; set { field = value; Stack.Remove(this); if (value) Stack.Add(this); } } = false;
        /// <summary>The open menus, in the order they were opened: the top one is last.</summary>
        public static List<GameMenu> Stack { get; } = new List<GameMenu>();
        /// <summary>Set for a menu shown in the bottom overlay instead of the centred one.</summary>
        public bool IsBottomAnchored { get; set; } = false;
        public string ToggleAction { get; set; } = null;
        public Action<GameMenu, string> OnAdjust { get; set; } = null;
        public Action<GameMenu> OnIndexChanged { get; set; } = null;

        // A backend can mark a prompt as "must answer" with 'y'/'n', even if it no longer supplies named confirm/cancel rows.
        public string ConfirmActionId { get; set; } = null;
        public string CancelActionId { get; set; } = null;
        private bool _isStrictModalRequest = false;
        public bool IsStrictModalRequest
        {
            // Recomputed on every read by scanning Items, so a menu with both a confirm and a
            // cancel item is strict even when the flag is false, and setting false cannot clear
            // that.
            get => _isStrictModalRequest || HasConfirmAndCancelActions();
            set => _isStrictModalRequest = value;
        }

        public bool HasConfirmAndCancelActions()
        {
            var actions = GetConfirmAndCancelActions();
            string confirmAction = actions.Item1;
            string cancelAction = actions.Item2;
            return !string.IsNullOrEmpty(confirmAction) && !string.IsNullOrEmpty(cancelAction);
        }

        /// <summary>
        /// Returns (confirm, cancel). Explicit ids are kept as they are. The scan runs only when
        /// one of them is missing, fills only the missing slot with the first matching item in list
        /// order, and can still leave a slot null or empty.
        /// </summary>
        public (string, string) GetConfirmAndCancelActions()
        {
            string confirmAction = ConfirmActionId;
            string cancelAction = CancelActionId;

            if (string.IsNullOrEmpty(confirmAction) || string.IsNullOrEmpty(cancelAction))
            {
                foreach (var item in Items)
                {
                    // Items with no action, or with the "none" placeholder, are never picked, even
                    // if their name matches.
                    if (string.IsNullOrEmpty(item.ActionId) || item.ActionId == "none")
                        continue;

                    if (string.IsNullOrEmpty(confirmAction))
                    {
                        if (item.ActionId.StartsWith("menu_confirm") ||
                            item.ActionId.StartsWith("day_confirm") ||
                            item.Name.Equals(LangManager.Get("menu_confirm"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("btn_confirm"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("day_confirm"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("yes_button"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("confirm"), StringComparison.OrdinalIgnoreCase))
                        {
                            confirmAction = item.ActionId;
                            // Skipping the cancel test stops one item from filling both slots.
                            // Example: items ("Yes","menu_confirm") and ("Back","back") with no
                            // explicit ids give ("menu_confirm","back").
                            continue;
                        }
                    }

                    if (string.IsNullOrEmpty(cancelAction))
                    {
                        // Cancel also accepts navigation ids such as back, main_menu and day_back,
                        // so a confirm row plus a back row is enough to make a menu strict.
                        if (item.ActionId.StartsWith("menu_cancel") ||
                            item.ActionId.StartsWith("day_cancel") ||
                            item.ActionId == "back" ||
                            item.ActionId == "main_menu" ||
                            item.ActionId == "day_back" ||
                            item.Name.Equals(LangManager.Get("menu_cancel"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("btn_cancel"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("day_cancel"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("no_button"), StringComparison.OrdinalIgnoreCase) ||
                            item.Name.Equals(LangManager.Get("cancel"), StringComparison.OrdinalIgnoreCase))
                        {
                            cancelAction = item.ActionId;
                        }
                    }
                }
            }

            return (confirmAction, cancelAction);
        }

        /// <summary>
        /// Returns the action id of the first usable item that looks like a back action, or null if
        /// none does; for example, back_to_list passes the StartsWith test and shop_back passes the
        /// EndsWith test.
        /// </summary>
        public string GetBackAction()
        {
            foreach (var item in Items)
            {
                if (string.IsNullOrEmpty(item.ActionId) || item.ActionId == "none")
                    continue;

                if (item.Name.Equals(LangManager.Get("menu_back"), StringComparison.OrdinalIgnoreCase) ||
                    item.ActionId.EndsWith("_back") ||
                    item.ActionId.StartsWith("back") ||
                    item.ActionId == "main_menu" ||
                    item.ActionId == "svr_back")
                {
                    return item.ActionId;
                }
            }

            return null;
        }

        public GameMenu(string title)
        {
            Title = title;
        }

        /// <summary>sendResponse and announceHeader are hints some callers pass; no code reads them.</summary>
        public void AddItem(string name, string description, string actionId, bool isDisabled = false, bool sendResponse = true, bool announceHeader = true)
        {
            // Appends to the end of Items and leaves CurrentIndex and IsActive unchanged.
            Items.Add(new GameMenuItem(name, description, actionId, isDisabled));
        }
    }
}
