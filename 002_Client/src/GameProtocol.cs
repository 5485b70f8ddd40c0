namespace Client;

/// <summary>
/// Message types, sub-codes, language keys, sounds and menu ids of the notice, trade, wedding and
/// auction handlers (MainPage.ExchangePackets.cs). Used as case labels, so all are constants.
/// </summary>
public static class GameProtocol
{
    // Incoming message types.
    public const string MSG_ALERT = "ALERT";
    public const string MSG_ANNOUNCE = "ANNOUNCE";
    public const string MSG_AUCTION_CLOSED = "AUCTION_CLOSED";
    public const string MSG_AUCTION_INFO = "AUCTION_INFO";
    public const string MSG_AUCTION_ITEMS = "AUCTION_ITEMS";
    public const string MSG_AUCTION_MENU = "AUCTION_MENU";
    public const string MSG_AUCTION_RESULT = "AUCTION_RESULT";
    public const string MSG_AUCTION_UPKEEP = "AUCTION_UPKEEP";
    public const string MSG_INFO = "INFO";
    public const string MSG_PERSONAL_SHOP = "PERSONAL_SHOP";
    public const string MSG_PROPOSE = "PROPOSE";
    public const string MSG_SYSTEM_CHAT = "SYSTEM_CHAT";
    public const string MSG_TRADE_CANCELLED = "TRADE_CANCELLED";
    public const string MSG_TRADE_DONE = "TRADE_DONE";
    public const string MSG_TRADE_NOTICE = "TRADE_NOTICE";
    public const string MSG_TRADE_PROMPT = "TRADE_PROMPT";
    public const string MSG_TRADE_REQUEST = "TRADE_REQUEST";
    public const string MSG_TRADE_START_ACK = "TRADE_START";
    public const string MSG_TRADE_UPDATE = "TRADE_UPDATE";
    public const string MSG_WED_FOUND = "WED_FOUND";
    public const string MSG_WED_MARRY_START = "WED_MARRY_START";

    // Sub-codes and server keys.
    public const string CLOSE_EXPIRED = "EXPIRED";
    public const string CLOSE_REFUND = "REFUND";
    public const string CLOSE_SOLD = "SOLD";
    public const string CLOSE_TAX = "TAX";
    public const string CLOSE_WON = "WON";
    public const string EMPTY_OFFERS = "-";
    public const string FLAG_TRUE = "1";
    public const string KEY_ERROR = "ERROR";
    public const string KEY_NO_SOUND_1 = "sys_quiet_1";
    public const string KEY_NO_SOUND_2 = "sys_quiet_2";
    public const string KEY_SHOP_DEFAULT = "shop_notice";
    /// <summary>Compared with the notice key of a personal-shop message.</summary>
    public const string MSG_HAS_LEAVE = "has_leave";
    /// <summary>5 characters: FormatServerString strips it with Substring(5).</summary>
    public const string MSG_LANG_KEY = "lang:";
    /// <summary>Compared with the notice key of a personal-shop message.</summary>
    public const string MSG_LEAVE_GROUP = "leave_group";
    public const string RES_BID = "BID";
    public const string RES_HOST_BID = "HOST_BID";
    public const string RES_SOLD = "SOLD";
    public const string RES_WON = "WON";
    public const string SUB_ADD = "ADD";
    public const string SUB_CANCEL = "CANCEL";
    public const string SUB_COIN = "COIN";
    public const string SUB_COIN_REMOVE = "COIN_REMOVE";
    public const string SUB_GIVE = "GIVE";
    public const string SUB_RUPEES = "RUPEES";

    // Language keys.
    public const string MENU_SELECT_ITEM = "menu_select_item";
    public const string TXT_AUCTION_BALANCE = "auction_balance";
    public const string TXT_AUCTION_BID_ALT = "auction_bid_alt";
    public const string TXT_AUCTION_BID_HOSTING = "auction_bid_hosting";
    public const string TXT_AUCTION_BID_RESULT = "auction_bid_result";
    /// <summary>A row kind (p[0]) as well as its text key.</summary>
    public const string TXT_AUCTION_CLOSED_SHOP = "closed_shop";
    public const string TXT_AUCTION_CLOSED_SOLD = "auction_closed_sold";
    public const string TXT_AUCTION_CLOSED_WON = "auction_closed_won";
    public const string TXT_AUCTION_EMPTY = "auction_empty";
    public const string TXT_AUCTION_ENDS = "auction_ends";
    public const string TXT_AUCTION_ERROR = "auction_error";
    public const string TXT_AUCTION_EXPIRE = "auction_expire";
    /// <summary>Prefix of the row kind (p[0]).</summary>
    public const string TXT_AUCTION_MY_ITEM = "auction_kind_";
    /// <summary>A row kind (p[0]) as well as its text key.</summary>
    public const string TXT_AUCTION_MY_SHOP = "my_shop";
    public const string TXT_AUCTION_ONGOING = "auction_ongoing";
    /// <summary>Prefix of the expiry reason key.</summary>
    public const string TXT_AUCTION_REASON = "auction_reason_";
    public const string TXT_AUCTION_REFUND = "auction_refund";
    public const string TXT_AUCTION_SELL = "auction_sell";
    public const string TXT_AUCTION_TAX = "auction_tax";
    public const string TXT_AUCTION_TITLE = "auction_title";
    public const string TXT_AUCTION_WINNER = "auction_winner";
    public const string TXT_AUCTION_WON = "auction_won";
    public const string TXT_BOUND = "bound";
    /// <summary>Prefix of the tax reason key.</summary>
    public const string TXT_CLOSE_TAX = "auction_tax_";
    public const string TXT_HAS_LEFT = "has_left";
    public const string TXT_HAS_LEFT_GROUP = "has_left_group";
    public const string TXT_MARRY_START = "marry_start";
    public const string TXT_NO_AUCTIONS = "no_auctions";
    public const string TXT_NO_COINS = "no_coins";
    public const string TXT_NO_ITEMS = "no_items";
    public const string TXT_PROPOSAL_INFO = "proposal_info";
    public const string TXT_PROPOSAL_TITLE = "proposal_title";
    public const string TXT_PROPOSE_NO = "propose_no";
    public const string TXT_PROPOSE_YES = "propose_yes";
    public const string TXT_QTY_AUC = "qty_auc";
    public const string TXT_QTY_AUC_TITLE = "qty_auc_title";
    public const string TXT_REQ_LV = "req_lv";
    public const string TXT_RETURN = "return";
    public const string TXT_RETURN_DESC = "return_desc";
    public const string TXT_SHOP_EMPTY = "shop_empty";
    public const string TXT_SHOP_STATUS = "shop_status";
    public const string TXT_TARGET_FOUND = "target_found";
    public const string TXT_TRADE_ACCEPT = "trade_accept";
    public const string TXT_TRADE_ADDED = "trade_added";
    public const string TXT_TRADE_CANCELLED = "trade_cancelled";
    public const string TXT_TRADE_CANCEL_NOTICE = "trade_cancel_notice";
    public const string TXT_TRADE_COIN_ADD = "trade_coin_add";
    public const string TXT_TRADE_COIN_REMOVE = "trade_coin_remove";
    public const string TXT_TRADE_COMPLETE = "trade_complete";
    public const string TXT_TRADE_GAVE = "trade_gave";
    public const string TXT_TRADE_MENU_TITLE = "trade_menu_title";
    public const string TXT_TRADE_REJECT = "trade_reject";
    public const string TXT_TRADE_REQUEST_TITLE = "trade_request_title";
    public const string TXT_TRADE_REQUEST_YOU = "trade_request_you";
    public const string TXT_TRADE_RUPEES_SET = "trade_rupees_set";
    public const string TXT_VALUE_COIN = "value_coin";
    public const string TXT_YOU_ARE_IN_GROUPSHOP_WITH = "you_are_in_groupshop_with";
    public const string TXT_YOU_ARE_IN_SHOP_WITH = "you_are_in_shop_with";

    // Sound paths.
    public const string SND_ALERT = "Audio/Ui/alert.mp3";
    public const string SND_ANNOUNCE = "Audio/Ui/announce.mp3";
    public const string SND_CHAT_SYSTEM = "Audio/Ui/chat_system.mp3";
    public const string SND_CLAIM_READY = "Audio/Ui/claim_ready.mp3";
    public const string SND_CLOSE = "Audio/Ui/close.mp3";
    public const string SND_COIN = "Audio/Ui/coin.mp3";
    public const string SND_SHOP_BACK = "Audio/Ui/shop_back.mp3";
    public const string SND_TRADE_ADD = "Audio/Ui/trade_add.mp3";
    public const string SND_TRADE_RUPEES = "Audio/Ui/trade_rupees.mp3";

    // Menu toggle and action ids.
    /// <summary>Back row: MenuEngine.GetBackAction takes ids ending in "_back".</summary>
    public const string ACTION_BACK = "auction_back";
    /// <summary>Inert row: MenuEngine never takes "none" as confirm, cancel or back.</summary>
    public const string ACTION_NONE = "none";
    public const string ACT_INV_AUCTION = "auction_inventory_menu";
    public const string ACT_SHOP_GROUP = "auction_list_menu";
    /// <summary>ToggleAction of the trade menu (CommonActions.TradeMenuToggle must be this value).</summary>
    public const string ACT_TRADE = "trade_menu";
    public const string ACT_TRADE_REQUEST = "trade_request_menu";
    /// <summary>Prefix of the accept row + requester (CommonActions.TradeAccept must be this value).</summary>
    public const string PAYLOAD_ACCEPT = "trade_accept|";
    /// <summary>CommonActions.WeddingProposeAccept must be this value.</summary>
    public const string PAYLOAD_ACCEPT_MARRY = "wedding_accept|";
    public const string PAYLOAD_AUCTION_DETAIL = "auction_detail|";
    public const string PAYLOAD_AUCTION_GROUP = "auction_group|";
    /// <summary>A shop row is `PAYLOAD_AUCTION_ITEM + shop|item|price`, the id
    /// MainPage.ShopFollowPets's HandleShopAction buys from (first '|' field == c.fx.ecf()).</summary>
    public static readonly string PAYLOAD_AUCTION_ITEM = c.fx.ecf() + c.fx.bqn();
    public const string PAYLOAD_INV = "auction_sell|";
    public const string PAYLOAD_NONE = "";
    /// <summary>Prefix of the reject row + requester (CommonActions.TradeDecline must be this value).</summary>
    public const string PAYLOAD_REJECT = "trade_decline|";
    /// <summary>CommonActions.WeddingProposeDecline must be this value.</summary>
    public const string PAYLOAD_REJECT_MARRY = "wedding_decline|";

    // Separators, formats, chat metadata and log prefixes.
    public const string APOS = "'";
    public const string BRACKET_CLOSE = "]";
    public const string BRACKET_OPEN = "[";
    public const string CHANNEL_STATUS = "status";
    /// <summary>Arguments starting with it are language keys (FormatServerArg).</summary>
    public const string COLON = ":";
    public const string COUNT_X = " x";
    public const string FORMAT_D = "N0";
    public const string LOG_CHAT_PARSE_ERR = "[Chat] format error: ";
    public const string LOG_MSG_PARSE_ERR = "[Notice] format error: ";
    /// <summary>4 characters: the system-chat handler strips it with Substring(4).</summary>
    public const string PREFIX_ALERT = "!!! ";
    public const string SENDER_ALERT = "chat_sender_alert";
    public const string SENDER_SYSTEM = "chat_sender_system";
    /// <summary>
    /// The message field separator: the dispatcher (DispatchPacket) splits every message on '|', so the
    /// auction menu data, which may hold it, is rejoined with it; the auction rows' action ids
    /// carry their fields with it too. Item entries keep their commas inside one field.
    /// </summary>
    public const string SEP_COMMA = "|";
    public const string SEP_LABEL = ": ";
    public const string SEP_SPACE = " ";
    public const string SUFFIX_STOCK_COIN = " (stack)";
    public const string TIME_FMT = "HH:mm";
}
