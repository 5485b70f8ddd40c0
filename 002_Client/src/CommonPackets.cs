/*
 * Packet ops the client sends for trading and weddings, each a fixed string, plus the separators
 * its trade menu texts are joined with. An op ending in "|" is a prefix with its fields following
 * it, while TRADE_CONFIRM, TRADE_REOPEN and TRADE_CANCEL carry no field and stand alone.
 */
namespace Client;

/// <summary>Trade and wedding packets the client sends, and the separators of the trade texts.</summary>
public static class CommonPackets
{
    public const string PacketLineSeparator = "|";
    public const string TradeOfferSeparator = "|";
    public const string TradeAccept = "TRADE_ACCEPT|";
    public const string TradeAcceptUpdate = "TRADE_ACCEPT_UPDATE|";
    public const string TradeRequestResponse = "TRADE_RESPONSE|";
    /// <summary>
    /// These two begin with the separator rather than end with it, so they close a packet as its
    /// last field.
    /// </summary>
    public const string TradeResponseAccept = "|accept";
    public const string TradeResponseDecline = "|decline";
    public const string TradeOfferAdd = "TRADE_OFFER_ADD|";
    public const string TradeOfferRemove = "TRADE_OFFER_REMOVE|";
    public const string TradeOfferCoins = "TRADE_OFFER_COINS|";
    public const string TradeConfirm = "TRADE_CONFIRM";
    public const string TradeReopen = "TRADE_REOPEN";
    public const string TradeCancel = "TRADE_CANCEL";
    public const string WeddingPropose = "WEDDING_RESPONSE|";

    public const string MenuHeaderSeparator = ": ";
    public const string FolderSeparator = ", ";
    public const string ColonSeparator = ": ";
    public const string LineSeparator = ". ";
    public const string CoinsUnitPrefix = " ";
    /// <summary>
    /// Empty, so nothing follows a coin amount.
    /// </summary>
    public const string CoinsUnitSuffix = "";
    // Language-key prefix of a player's race line.
    public const string NearbyRacePrefix = "race_";
}
