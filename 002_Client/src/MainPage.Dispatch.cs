namespace Client;

public partial class MainPage
{
    /// <summary>
    /// The one packet dispatcher: every incoming "type|fields" message (NetworkManager.OnMessageReceived,
    /// on the UI thread) and every deferred packet replayed by FlushDeferredPackets comes through here.
    /// The network's own notices come first; then a packet held back during the player's attack
    /// animation waits; then the page's handler chains are tried in order and the first that
    /// takes the message ends the walk. Their ops are disjoint, so the order decides nothing
    /// except where a handler claims a short message of its own op.
    /// </summary>
    private void DispatchPacket(string packet)
    {
        var parts = packet.Split('|');
        var type = parts[0];
        if (HandleNetworkNotice(packet, type)) return;
        // While FlushDeferredPackets drains the queue (flush no longer pending, packets still
        // queued) a replayed packet must not be queued again, or the drain would never end.
        if (IsDeferrablePacket(packet) && (_isDeferredFlushScheduled || _deferredPackets.Count == 0) && TryDeferPacket(packet)) return;

        // MainPage.AccountKeysAndChat: account and auth replies, chat.
        if (HandleAccountPacket(type, parts, packet)) return;
        if (HandleChatPacket(type, parts, packet)) return;
        // MainPage.GamePackets: items (and INV_UPDATED through HandleInvUpdated), map, movement, party, friends,
        // character info, stats.
        if (HandleItemPacket(type, parts, packet)) return;
        if (HandleMapPacket(type, parts, packet)) return;
        if (type == DayPhasePacket && parts.Length >= 2) { PlayerController.SetDayPhase(parts[1]); return; }
        if (HandleMovementPacket(type, parts, packet)) return;
        if (HandlePartyPacket(type, parts, packet)) return;
        if (HandleSocialPacket(type, parts, packet)) return;
        if (HandleCharacterInfoPacket(type, parts, packet)) return;
        if (HandleStatsPacket(type, parts, packet)) return;
        // MainPage.xaml: entities, combat and status; MainPage: sound notices.
        if (HandleMovementPacket(type, parts)) return;
        if (TryHandleSoundMessage(type, parts)) return;
        // MainPage.ExchangePackets: notices (and INFO), trade, wedding, auction.
        if (HandleNoticePacket(type, parts, packet)) return;
        if (ProcessTradeNetworkPacket(type, parts)) return;
        if (ProcessWeddingNetworkPacket(type, parts)) return;
        if (HandleAuctionPacket(type, parts)) return;
        // MainPage.Exchange: the duel setup and request.
        if (HandleDuelPacket(type, parts)) return;
        // MainPage.GuildAndMarket: guild, board and server notices.
        if (HandleUtilityPacket(type, parts)) return;
        // MainPage.SkillsAndHotkeys: skills, dialogs, objects and effects; ground loot; trade notices.
        if (HandleSkillPacket(type, parts)) return;
        if (OpenItemOptionsIfNeeded(type, parts)) return;
        if (ApplyItemMenuResult(type, parts)) return;
        // MainPage.ShopFollowPets: world sounds, pets; MainPage.FocusRingsAndTutorial: info, tutorial.
        if (HandleWorldSound(type, parts)) return;
        if (HandlePetMessage(type, parts)) return;
        if (TryAnnounceInfo(type, parts)) return;
        if (TryHandleTutorialUpdate(type, parts)) return;
        // The where-is reply checks no op of its own; it answers the where-is request, whose op
        // (MainPage.ShopFollowPets's FollowPlayer sends ecx + name) it carries.
        if (type == c.fx.ecx() && parts.Length >= 3) HandleWhereIsReply(parts);
    }

    /// <summary>
    /// The notices NetworkManager puts into the message stream: connected, not connected (a send
    /// while offline), connection lost with the server's code, and a session whose frame failed
    /// its check. The last two leave the client without a connection for good
    /// (NetworkManager sets connectionLost), so they show the connection-lost menu.
    /// </summary>
    private bool HandleNetworkNotice(string packet, string type)
    {
        if (type == c.fx.eue())
            ScreenReader.Announce(LangManager.Get("ui_connected"));
        else if (type == c.fx.euf())
            ScreenReader.Announce(LangManager.Get("ui_not_connected"));
        else if (packet.StartsWith(c.fx.euj(), StringComparison.Ordinal))
            ShowConnectionLostMenu(string.Format(LangManager.Get("ui_connection_lost_code"), packet.Substring(c.fx.euj().Length)));
        else if (type == c.fx.eul())
            ShowConnectionLostMenu(LangManager.Get("ui_connection_broken"));
        else
            return false;
        return true;
    }

    private const string ConnectionLostExitAction = "ConnectionLostExit";
    /// <summary>DAY_PHASE|phase: the server's day phase (c.fx.fal() is night) picks each zone's ambience.</summary>
    private const string DayPhasePacket = "DAY_PHASE";

    /// <summary>
    /// While ConnectionLost is set only this menu opens and it cannot be closed; Up, Down and Enter
    /// reach it (HandleConnectionLostKey). It reads the reason and offers to leave the game.
    /// </summary>
    private void ShowConnectionLostMenu(string reason)
    {
        RegisterUIAction(ConnectionLostExitAction, page => page.ExitAfterConnectionLost());
        var menu = new GameMenu(LangManager.Get("ui_connection_lost"));
        menu.AddItem(reason, string.Empty, "InfoText", isDisabled: true);
        menu.AddItem(LangManager.Get("s_Quit"), string.Empty, ConnectionLostExitAction);
        _connectionLostMenu = menu;
        ConnectionLost = true;
        // Keys reach the menu through the window content, which a focused text entry would keep
        // Enter from.
        FocusCatcher();
        ShowConnectionLostOverlays(isInitialShow: true);
    }

    /// <summary>Leaves the game the way the title menu's exit does.</summary>
    private async void ExitAfterConnectionLost()
    {
        ScreenReader.Announce(LangManager.Get(CultureKeys.MainMenuExiting));
        await Task.Delay(1000);
        NetworkManager.Shutdown();
        Application.Current?.Quit();
    }
}
