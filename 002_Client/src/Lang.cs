namespace Client;

/// <summary>Language keys of the trade, wedding, password and nearby-player texts (MainPage.Trade).</summary>
public static class Lang
{
    public const string ActionMenuClose = "action_menu_close";
    public const string NearbyHigh = "nearby_high";
    /// <summary>{0} = HP percent</summary>
    public const string NearbyHpPercent = "nearby_hp_percent";
    /// <summary>{0} = level</summary>
    public const string NearbyLevel = "nearby_level";
    public const string NearbyLow = "nearby_low";
    public const string NearbyPlayerStronger = "nearby_player_stronger";
    public const string NearbyPlayerWeaker = "nearby_player_weaker";
    public const string NearbyTargetGone = "nearby_target_gone";
    public const string PasswordReveal = "password_reveal";
    public const string TradeActionsHeader = "trade_actions_header";
    public const string TradeAddItem = "trade_add_item";
    /// <summary>{0} = stack size</summary>
    public const string TradeAmountInputPrompt = "trade_amount_input_prompt";
    public const string TradeAmountInputTitle = "trade_amount_input_title";
    /// <summary>
    /// TradeCancel, TradeConfirm and TradeOfferCoins also exist in CommonPackets as packet texts,
    /// so qualify the name where both classes are in scope.
    /// </summary>
    public const string TradeCancel = "trade_cancel";
    public const string TradeCancelConfirmNotice = "trade_cancel_confirm_notice";
    public const string TradeCoinsHeader = "trade_coins_header";
    public const string TradeCoinsLabel = "trade_coins_label";
    /// <summary>{0} = coins owned</summary>
    public const string TradeCoinsPrompt = "trade_coins_prompt";
    public const string TradeCoinsUnit = "trade_coins_unit";
    public const string TradeConfirm = "trade_confirm";
    public const string TradeConfirmHint = "trade_confirm_hint";
    public const string TradeConfirmNo = "trade_confirm_no";
    /// <summary>{0} = player</summary>
    public const string TradeConfirmRequest = "trade_confirm_request";
    public const string TradeConfirmYes = "trade_confirm_yes";
    public const string TradeDeclined = "trade_declined";
    public const string TradeEditCoinsHint = "trade_edit_coins_hint";
    public const string TradeHintWhenDone = "trade_hint_when_done";
    public const string TradeNoItems = "trade_no_items";
    public const string TradeOfferByInspect = "trade_offer_by_inspect";
    public const string TradeOfferCoins = "trade_offer_coins";
    public const string TradePartnerHint = "trade_partner_hint";
    public const string TradePartnerOfferHeader = "trade_partner_offer_header";
    /// <summary>{0} = player, {1} = status</summary>
    public const string TradePartnerStatus = "trade_partner_status";
    public const string TradeRemoveHint = "trade_remove_hint";
    public const string TradeReopenHint = "trade_reopen_hint";
    public const string TradeSelectCancelHint = "trade_select_cancel_hint";
    public const string TradeSelectItemNone = "trade_select_item_none";
    public const string TradeSelectItemTitle = "trade_select_item_title";
    /// <summary>{0} = player, {1} = status</summary>
    public const string TradeStatus = "trade_status";
    public const string TradeStatusConfirmed = "trade_status_confirmed";
    public const string TradeStatusWaiting = "trade_status_waiting";
    public const string TradeTitle = "trade_title";
    public const string TradeTooFarApproach = "trade_too_far_approach";
    public const string TradeWaitingPartner = "trade_waiting_partner";
    public const string WeddingProposeDeclined = "wedding_propose_declined";
}
