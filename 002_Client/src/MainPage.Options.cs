using Constants = Client.Utility.Constants;

namespace Client;

/// <summary>
/// The rows of the options menu (MainPage.PartyMenus's ShowOptionsMenu) and of its sub-menus
/// (MainPage.OptionsAndBindings), and the escape menu's rows no other handler takes.
/// </summary>
public partial class MainPage
{
    private bool HandleOptionsMenuAction(string actionId)
    {
        if (actionId == c.fx.ddn()) ShowMainOptionsMenu(false);
        else if (actionId == c.fx.ddp()) ShowGameplayOptionsMenu(false);
        else if (actionId == c.fx.ddr()) ShowMiscOptionsMenu(false);
        else if (actionId == c.fx.ddt()) ShowLanguageMenu(false);
        else if (actionId == c.fx.ddu()) ShowControlsMenu(false);
        else if (actionId == "menu_options") OpenOptionsMenu();
        else if (actionId == c.fx.ddv()) LeaveOptionsMenu();
        else if (actionId.StartsWith("rebind_")) StartKeyRecording(actionId);
        else if (actionId.StartsWith("lang_")) ConfirmLanguageSelect(actionId);
        else if (actionId == "ActionResetAllBindings") ShowResetBindingsConfirm();
        else if (actionId == "ActionConfirmResetBindings") ResetAllBindings();
        else if (actionId == "ActionCancelResetBindings") ShowControlsMenu(false);
        // Enter on a toggle row flips it, as Left/Right do (OnGameplayToggled, OnMiscToggled).
        else if (vm?.OnAdjust == OnGameplayToggled) HandleGameplayToggle(actionId);
        else if (vm?.OnAdjust == OnMiscToggled) HandleMiscToggle(actionId);
        else if (actionId == Constants.MENU_ACTION_RESUME_GAME) CloseGameMenu(true);
        else if (actionId == Constants.MENU_ACTION_VIEW_RULE_PAGE) ShowRulesPage();
        else if (actionId == CultureKeys.HudMenuInventory) OpenEscapeMenu_Inventory();
        else return false;
        return true;
    }

    /// <summary>The options menu; Escape there leaves it as its back row does.</summary>
    private void OpenOptionsMenu()
    {
        ShowOptionsMenu(false);
        if (vm != null) vm.CancelActionId = c.fx.ddv();
    }

    /// <summary>Back from the options: to the escape menu in the world, else to the title menu.</summary>
    private void LeaveOptionsMenu()
    {
        if (!string.IsNullOrEmpty(MapManager.CurrentMapName)) { OpenEscapeMenu(); return; }
        CloseGameMenu(true);
        InputManager.IsGameMode = false;
        RefreshMenuTexts(true, null);
    }

    /// <summary>The rules, one row per line of their text; back returns to the escape menu.</summary>
    private void ShowRulesPage()
    {
        var menu = new GameMenu(LangManager.Get(Constants.MENU_ITEM_VIEW_RULE_PAGE));
        foreach (string rule in LangManager.Get("rules_page").Split('|'))
            menu.AddItem(rule, string.Empty, Constants.MENU_ACTION_NONE);
        menu.AddItem(LangManager.Get("menu_back"), string.Empty, Constants.MENU_ACTION_ESCAPE);
        OpenGameMenu(menu, true, true);
    }
}
