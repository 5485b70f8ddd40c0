namespace Client;

/// <summary>
/// Menu action ids of the trade and wedding menus (MainPage.Trade). The ids are tested with
/// StartsWith in a fixed order, so none is a prefix of another.
/// </summary>
public static class CommonActions
{
    public const string GameMenuCancel = "game_menu_cancel";
    // MainPage.ExchangePackets.cs refreshes the open trade menu when its ToggleAction is GameProtocol.ACT_TRADE.
    public const string TradeMenuToggle = GameProtocol.ACT_TRADE;
    // MainPage.ExchangePackets.cs builds the incoming-request rows as PAYLOAD_ACCEPT/PAYLOAD_REJECT + name.
    public const string TradeAccept = GameProtocol.PAYLOAD_ACCEPT;
    public const string TradeDecline = GameProtocol.PAYLOAD_REJECT;
    // MainPage.ExchangePackets.cs builds the proposal rows as PAYLOAD_ACCEPT_MARRY/PAYLOAD_REJECT_MARRY + name.
    public const string WeddingProposeAccept = GameProtocol.PAYLOAD_ACCEPT_MARRY;
    public const string WeddingProposeDecline = GameProtocol.PAYLOAD_REJECT_MARRY;
    public const string TradeRequestTargetPrefix = "trade_target|";
    public const string TradeRequestAcceptPrefix = "trade_request_yes|";
    public const string TradeRequestDecline = "trade_request_no";
    public const string TradeRequestConfirmToggle = "trade_request_confirm";
    public const string TradeResponseAccept = "trade_response_accept";
    public const string TradeConfirmYes = "trade_confirm_yes";
    public const string TradeAddItem = "trade_add_item";
    public const string TradeOfferSlotPrefix = "trade_offer_slot|";
    public const string TradeRemovePrefix = "trade_remove|";
    public const string TradeEditCoins = "trade_edit_coins";
    public const string TradeConfirm = "trade_confirm";
    public const string TradeReopen = "trade_reopen";
    public const string TradeMenuCancel = "trade_menu_cancel";
    public const string TradeSelectToggle = "trade_select_menu";
    public const string TradeSelectCancel = "trade_select_cancel";
}
