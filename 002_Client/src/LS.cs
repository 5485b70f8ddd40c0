namespace Client;

/// <summary>
/// Language keys of the guild ("rankings"), guild board ("market"), whisper and server-notice
/// texts (MainPage.GuildAndMarket.cs). Level and Err are compared with packet data instead.
/// </summary>
public static class LS
{
    // Packet values: the rankings type that means "level", and the prefix of error keys.
    public const string Level = "level";
    /// <summary>
    /// Every error key below starts with this prefix, so a prefix check on packet data matches them
    /// too.
    /// </summary>
    public const string Err = "err_";

    // Errors that play the warning sound.
    public const string ErrorMissingResource = "err_missing_resource";
    public const string FullInventoryError = "err_inventory_full";
    public const string FullBankError = "err_bank_full";
    public const string TradeFullInventoryError = "err_trade_inventory_full";
    public const string TradeFullBankError = "err_trade_bank_full";
    public const string CraftTooHeavyError = "err_craft_too_heavy";

    public const string ServerAnnouncement = "server_announcement";
    /// <summary>
    /// This starts with the text of ServerAnnouncement, so a StartsWith test on that key also
    /// matches this one.
    /// </summary>
    public const string ServerContinued = "server_announcement_continued";
    public const string ServerEventNotice = "server_event_notice";

    /// <summary>
    /// The Rankings constants name guild_ keys.
    /// </summary>
    public const string RankingsLevel = "guild_type_level";
    public const string RankingsKills = "guild_type_kills";
    public const string RankingsTop10 = "guild_menu_title";
    public const string RankingsEmpty = "guild_none";
    public const string RankingsUserRow = "guild_summary";
    public const string RankingsTop10Entries = "guild_board";
    public const string RankingsSelectedRickandoms = "guild_requests_list";
    public const string RankingsSelectedNone = "guild_requests_none";
    public const string RankingsGuildTitle = "guild_founded";
    public const string RankingsNotGuilded = "guild_not_founded";

    public const string GuildPendingRequests = "guild_pending_requests";
    public const string GuildDisband = "guild_disband";
    public const string GuildLeave = "guild_leave";
    public const string GuildDisbandConfirm = "guild_disband_confirm";
    public const string GuildLeaveConfirm = "guild_leave_confirm";
    public const string GuildLeaveLeaderConfirm = "guild_leave_leader_confirm";
    public const string GuildPromptTitle = "guild_prompt_title";
    public const string GuildPromptInfo = "guild_prompt_info";
    public const string GuildRequestTitle = "guild_request_title";
    public const string GuildInviteConfirm = "guild_invite_confirm";
    // Followed by the permission letter.
    public const string GuildPermissionPrefix = "guild_permission_";
    public const string GuildRoleLeader = "guild_role_leader";
    public const string GuildRoleOfficer = "guild_role_officer";
    public const string GuildRoleMember = "guild_role_member";
    public const string GuildPermissionsList = "guild_permissions_list";
    public const string GuildOnline = "guild_online";
    public const string GuildOffline = "guild_offline";
    /// <summary>
    /// These two, and GuildPermissionToggleInfo, also begin with GuildPermissionPrefix, so a prefix
    /// test would count them as permission keys.
    /// </summary>
    public const string GuildPermissionOn = "guild_permission_on";
    public const string GuildPermissionOff = "guild_permission_off";
    public const string GuildPermissionToggleInfo = "guild_permission_toggle_info";
    public const string GuildCoLeaderRemoveInfo = "guild_coleader_remove_info";
    public const string GuildCoLeaderSetInfo = "guild_coleader_set_info";
    public const string GuildTransferLeadership = "guild_transfer_leadership";
    public const string GuildKick = "guild_kick";
    public const string GuildTransferConfirm = "guild_transfer_confirm";
    public const string GuildKickConfirm = "guild_kick_confirm";

    // The keys MenuEngine reads as back, yes and no rows.
    public const string MenuBack = "menu_back";
    public const string MenuBackInfo = "menu_back_info";
    /// <summary>
    /// Unlike the other menu keys, these two have no menu_ prefix.
    /// </summary>
    public const string MenuYes = "yes_button";
    public const string MenuNo = "no_button";

    public const string WhisperIncoming = "whisper_incoming";
    public const string WhisperShareData = "whisper_share";
    public const string WhisperReply = "whisper_reply";
    public const string WhisperJoinRoom = "whisper_join_room";

    public const string CasinoChatMessage = "casino_chat_message";
    /// <summary>
    /// The Market constants name guild_board_ keys, which begin with guild_ just like the Rankings
    /// ones.
    /// </summary>
    public const string MarketDate = "guild_board_date";
    public const string MarketTitle = "guild_board_title";
    public const string MarketEmpty = "guild_board_empty";
    public const string MarketEntry = "guild_board_entry";
    public const string MarketDeleteInfo = "guild_board_delete_info";
    public const string MarketPostInfo = "guild_board_post_info";
    public const string MarketDeleteConfirm = "guild_board_delete_confirm";

    public const string InputLimitReached = "input_limit_reached";
}
