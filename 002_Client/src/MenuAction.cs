namespace Client;

/// <summary>
/// Menu action ids and toggle ids of the guild ("rankings") and guild board ("market") menus
/// (MainPage.GuildAndMarket.cs). The handlers split an action on '|' and switch on the first field, so each
/// *Prefix id is its case id followed by '|'.
/// </summary>
public static class MenuAction
{
    // Inert row: MenuEngine never takes "none" as a confirm, cancel or back row.
    public const string NoAction = "none";

    // Toggle ids of the open menu.
    public const string Rankings = "guild_menu";
    public const string MarketList = "guild_board_menu";
    public const string GuildMemberMenu = "guild_member_menu";

    public const string GuildDisband = "guild_disband";
    public const string GuildDisbandConfirmed = "guild_disband_confirmed";
    public const string GuildRequestAccept = "guild_request_accept";
    public const string GuildLeave = "guild_leave";
    public const string GuildLeaveConfirmed = "guild_leave_confirmed";
    public const string OpenRankingsMenu = "guild_open";
    public const string GuildInvite = "guild_invite";
    public const string GuildInviteSend = "guild_invite_send";
    public const string GuildRespond = "guild_respond";
    public const string GuildMember = "guild_member";
    public const string GuildSetPermission = "guild_set_permission";
    public const string GuildCoLeader = "guild_coleader";
    public const string GuildTransfer = "guild_transfer";
    public const string GuildTransferConfirmed = "guild_transfer_confirmed";
    public const string GuildKick = "guild_kick";
    public const string GuildKickConfirmed = "guild_kick_confirmed";
    public const string OpenMarket = "guild_board_open";
    // Also the language key of the post row and prompt title (MainPage.GuildAndMarket.cs:437, 463).
    public const string MarketPost = "guild_board_post";
    public const string MarketDelete = "guild_board_delete";
    public const string MarketDeleteConfirmed = "guild_board_delete_confirmed";

    public const string GuildMemberPrefix = GuildMember + "|";
    public const string GuildSetPermissionPrefix = GuildSetPermission + "|";
    public const string GuildCoLeaderPrefix = GuildCoLeader + "|";
    public const string GuildTransferPrefix = GuildTransfer + "|";
    public const string GuildTransferConfirmedPrefix = GuildTransferConfirmed + "|";
    public const string GuildKickPrefix = GuildKick + "|";
    public const string GuildKickConfirmedPrefix = GuildKickConfirmed + "|";
    public const string GuildRequestAcceptPrefix = GuildRequestAccept + "|";
    public const string GuildInviteSendPrefix = GuildInviteSend + "|";
    public const string MarketDeletePrefix = MarketDelete + "|";
    public const string MarketDeleteConfirmedPrefix = MarketDeleteConfirmed + "|";

    // Back row of the guild menus ("_back" makes it the menu's back action in MenuEngine).
    public const string OpenCitizenMenu = "guild_back";
    public const string OpenGuildRequests = "guild_requests";
    public const string OpenRecentChars = "whisper_menu";
    public const string OpenShareWhisper = "whisper_share|";
    public const string OpenReplyWhisper = "whisper_reply|";
    public const string OpenTowerRoom = "whisper_room|";
}
