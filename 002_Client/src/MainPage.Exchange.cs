using Client.Utility;

namespace Client;

/// <summary>
/// The exchange menus and their messages: the rows of the trade, wedding, duel and
/// auction menus reach their handlers (MainPage.Trade, MainPage.Menu, MainPage.ExchangePackets), and the duel
/// setup and request come from the server.
/// </summary>
public partial class MainPage
{
    // Incoming duel messages: the setup menu for the challenger (opponent, mode) and the request
    // for the challenged player (challenger).
    private const string DuelSetupPacket = "DUEL_SETUP";
    private const string DuelRequestPacket = "DUEL_REQUEST";
    private const string DuelRequestTitle = "msg_duel_request";

    // Native views that already have MainPage.Trade's key handler.
    private readonly HashSet<object> _nativeKeyViews = new();

    /// <summary>A menu row's action when it belongs to the trade, wedding, duel or auction menus.</summary>
    private bool HandleExchangeMenuAction(string actionId)
    {
        if (actionId == Constants.MENU_ACTION_CANCEL && vm?.ToggleAction == Constants.MENU_ACTION_DUEL_MENU)
        {
            CloseGameMenu(true);
            return true;
        }
        return HandleTradeMenuAction(actionId) || HandleWeddingMenuAction(actionId) || HandleDuelMenuAction(actionId) || HandleAuctionMenuAction(actionId);
    }

    /// <summary>
    /// Return closes the shop list; its priced rows are MainPage.ShopFollowPets's buy rows (HandleShopAction).
    /// </summary>
    private bool HandleAuctionMenuAction(string actionId)
    {
        if (actionId != GameProtocol.ACTION_BACK) return false;
        CloseGameMenu(true);
        return true;
    }

    private bool HandleDuelPacket(string type, string[] parts)
    {
        if (type == DuelSetupPacket && parts.Length >= 2)
            StartDuelSetup(parts[1], parts.Length > 2 ? parts[2] : string.Empty);
        else if (type == DuelRequestPacket && parts.Length >= 2)
        {
            string challenger = parts[1];
            var menu = new GameMenu(string.Format(LangManager.Get(DuelRequestTitle), challenger))
            {
                IsStrictModalRequest = true,
                CancelActionId = Constants.MENU_ACTION_DUEL_DECLINE_PREFIX + challenger,
            };
            menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CONFIRM), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_DUEL_ACCEPT_PREFIX + challenger, sendResponse: false);
            menu.AddItem(LangManager.Get(Constants.MENU_ITEM_CANCEL), Constants.MENU_DEFAULT_DESC, Constants.MENU_ACTION_DUEL_DECLINE_PREFIX + challenger, sendResponse: false);
            OpenGameMenu(menu, true, true);
        }
        else
            return false;
        return true;
    }
}
