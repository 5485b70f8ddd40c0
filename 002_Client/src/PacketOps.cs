namespace Client;

/// <summary>
/// Packet ops of the guild ("rankings"), guild board ("market") and server-notice messages
/// (MainPage.GuildAndMarket.cs). Inbound ops are compared with the message type; outbound ops that take
/// fields end with the field separator, since callers append the fields directly.
/// </summary>
public static class PacketOps
{
    // Inbound (case labels of HandleUtilityPacket, so they are constants).
    public const string Rankings = "GUILD_INFO";
    public const string MarketOpen = "BOARD_OPEN";
    public const string MarketList = "BOARD_ENTRY";
    public const string CasinoChat = "CASINO_CHAT";
    public const string BuildingResource = "BUILDING_RESOURCE";
    public const string ServerEvent = "SERVER_EVENT";
    public const string ServerAnnouncement = "SERVER_ANNOUNCEMENT";
    public const string ServerAnnouncementContinued = "SERVER_ANNOUNCEMENT_CONT";
    public const string ServerEventNotice = "SERVER_EVENT_NOTICE";
    public const string Whisper = "WHISPER";
    public const string ErrorMessage = "ERROR_MESSAGE";

    // Outbound.
    public const string RequestRickandom = "GUILD_REQUEST_INFO";
    public const string GuildDisband = "GUILD_DISBAND";
    public const string GuildRequestAccept = "GUILD_REQUEST_RESPOND|";
    public const string GuildRequestAcceptSuffix = "|1";
    public const string GuildLeave = "GUILD_LEAVE";
    public const string GuildInvite = "GUILD_INVITE|";
    public const string GuildRespond = "GUILD_INVITE_RESPOND|";
    public const string GuildSetPermission = "GUILD_SET_PERMISSION|";
    public const string GuildCoLeader = "GUILD_COLEADER|";
    public const string GuildTransfer = "GUILD_TRANSFER|";
    public const string GuildKick = "GUILD_KICK|";
    public const string RequestMarket = "BOARD_REQUEST";
    public const string MarketPost = "BOARD_POST|";
    public const string MarketDelete = "BOARD_DELETE|";

    // Field separator: menu action ids built with it are split on '|' again (MainPage.GuildAndMarket.cs:326 → 366),
    // and message text split on '|' is re-joined with it (MainPage.GuildAndMarket.cs:404, 412).
    public const string PartDelim = "|";
}
