/*
 * Drives the client through WorldSession. Push feeds it a message as if from the server, Key
 * presses keys, Said returns the spoken line it matched, and Got returns the next sent packet that
 * starts with the given prefix. Each test pushes the data a menu needs first, such as the
 * catalogue, the bag or a player, and then walks the menus with counted Down and Up presses.
 * Adding or moving a menu row therefore shifts these counts.
 */
namespace Client.Tests;

/// <summary>
/// The chat, trade and duel jobs through the client as the host starts it (WorldSession: in the world as Ann):
/// chat on two channels, as a whisper and from the history; trade with both players' offers;
/// the duel setup, challenge and answers; then the rules they rest on.
/// </summary>
public class ChatTradeDuelTests
{
    /// <summary>
    /// Builds one catalogue row of 28 comma-separated fields, all "0" except field 4, which is
    /// empty; each pair then overwrites a field, so (1, "Potion") sets the second field.
    /// </summary>
    private static string Row(params (int Index, string Value)[] set)
    {
        var p = Enumerable.Repeat("0", 28).ToArray();
        p[4] = "";                                     // no class restriction
        foreach (var (i, v) in set) p[i] = v;
        return string.Join(",", p);
    }

    /// <summary>
    /// Two rows joined by a semicolon after the header: the sword sets fields 0 to 3 and the potion
    /// sets field 21 to 20. The trade menus name items such as Iron Sword and Potion from this
    /// data.
    /// </summary>
    private static readonly string Catalogue = "O.vd|v1|" + Row((0, "sword1"), (1, "Iron Sword"), (2, "Weapon"), (3, "weapon"))
        + ";" + Row((0, "pot"), (1, "Potion"), (2, "Consumable"), (21, "20"));

    private static void OpenChat(WorldSession s, string text)
    {
        // Shift+Tab opens the chat box, whose prompt is spoken as Chat to.
        s.Key("Shift+Tab");
        s.Said("Chat to");
        s.Key("wait 300");                  // the box takes the focus a moment after it is spoken
        s.Key("type " + text);
        s.Key("Enter");
    }

    /// <summary>Replaces the text a prompt opened with (one character here) and confirms it.</summary>
    private static void Answer(WorldSession s, string text)
    {
        // The wait lets the prompt take the focus before Back reaches it.
        s.Key("wait 300");
        s.Key("Back");
        s.Key("type " + text);
        s.Key("Enter");
    }

    [Fact]
    public void ChatSendsOnThePartyTabNotOnAllAsWhisperAndFromHistory()
    {
        using var s = new WorldSession("");
        s.Sync();
        OpenChat(s, "hello all");                                               // the All tab sends nothing
        // Two PageDown presses move from All through Whisper to the party tab, whose name is
        // spoken as the string asserted below.
        s.Key("PageDown");
        s.Said("Whisper");
        s.Key("PageDown");
        s.Said("chat_cat_fx.cay");
        OpenChat(s, "meet at the gate");
        // A party line is sent as gu, a dash, then the text.
        Assert.Equal("gu -meet at the gate", s.Got("gu "));
        OpenChat(s, "!Bob");
        // A ! with a name but no message gets the spoken usage hint.
        s.Said("Type ! and the name, a space, then the message");
        OpenChat(s, "!Bob psst");
        Assert.Equal("fw Bob", s.Got("fw "));

        s.Key("Shift+Tab");
        s.Said("Chat to");
        s.Key("wait 300");
        // Down in the empty box walks the history, newest first, and it keeps every line entered,
        // including the unsent ones. Of the four lines, 1 of 4 is !Bob psst, 2 of 4 is !Bob and 3
        // of 4 is meet at the gate.
        s.Key("Down");
        s.Said("!Bob psst, 1 of 4");
        s.Key("Down");
        s.Key("Down");
        s.Said("meet at the gate, 3 of 4");
        // Enter on a history line sends it as if it had been typed, so the party packet goes out
        // again.
        s.Key("Enter");
        Assert.Equal("gu -meet at the gate", s.Got("gu "));

        // The player menu's whisper row whispers whatever the channel.
        s.Push("O.pa|Bob|0|0|x|y");
        s.Said("Player, Bob");
        s.Key("Enter");
        s.Said("Chat Bob");
        s.Key("type hi");
        s.Key("Enter");
        Assert.Equal("fw Bob", s.Got("fw "));
        s.Key("Shift+Tab");
        s.Said("Chat to");
        s.Key("wait 300");
        s.Key("Enter");                                                         // an empty line: the keys come back
        // C is answered with speech again, so keys reach the game once more and no longer go to
        // the chat box.
        s.Key("C");
        s.Said("10, 10, 0");
    }

    [Fact]
    public void ChatOpsAreHeardOnTheirTabUnlessTheSenderIsBlocked()
    {
        using var s = new WorldSession("");
        s.Sync();
        // This push marks Zed as blocked, so Zed's next line is not spoken, as Silent checks.
        s.Push("O.mf|Zed");
        s.Push("fx.dqo|Zed|spam");
        s.Silent();
        s.Push("fx.dqo|Cat|hi|there");
        // Everything after the sender is kept whole in the spoken line, including the pipe inside
        // the text.
        Assert.StartsWith("Catfx.boahi|there", s.Said("Cat"));
        s.Push("fx.dqp|Dan|party up");
        // Some ops put a prefix before the sender, and the one with an extra server field (Srv2)
        // speaks that field too; the other ops start with the sender.
        Assert.StartsWith("fx.bvofx.dfgfx.dqwDanfx.boaparty up", s.Said("Dan"));
        s.Push("fx.dqq|Eve|area news");
        s.Said("Evefx.boaarea news");
        s.Push("fx.dqr|Srv2|Gus|global news");
        Assert.StartsWith("fx.bvofx.dfkfx.bqoSrv2fx.dqwGusfx.boaglobal news", s.Said("Gus"));
        s.Push("fx.dqs|Hal|room line");
        s.Said("Halfx.boaroom line");
        s.Push("fx.dqt|Fay|pvp line");
        Assert.StartsWith("Fayfx.boapvp line", s.Said("Fay"));
        s.Push("fx.dqu|Ivy|group line");
        Assert.StartsWith("Ivyfx.boagroup line", s.Said("Ivy"));

        // On the party tab only party lines are spoken.
        s.Key("PageDown");
        s.Key("PageDown");
        s.Said("chat_cat_fx.cay");
        s.Push("fx.dqq|Eve|area again");
        s.Push("fx.dqo|Cat|room again");
        s.Silent();
        // A random tag lets the log check below find this run's line rather than one already in
        // the day's log.
        string tag = Guid.NewGuid().ToString("N")[..8];
        s.Push("fx.dqp|Dan|party " + tag);
        s.Said("party " + tag);

        // Every line received lands in the character's log of the day.
        string log = Path.Combine(s.AppDataDirectory, "Logs", "chat", "ann", DateTime.Now.ToString("yyyyMMdd") + ".txt");
        // The line may reach the file later, so the file is polled up to 30 times at 100 ms, about
        // three seconds, before the final assert.
        for (int i = 0; i < 30 && !(File.Exists(log) && File.ReadAllText(log).Contains("Dan]party " + tag)); i++) Thread.Sleep(100);
        Assert.Contains("Dan]party " + tag, File.ReadAllText(log));
    }

    [Fact]
    public void TradeOffersOfBothPlayersCoinsConfirmAndDone()
    {
        using var s = new WorldSession("");
        s.Push(Catalogue);
        // The bag as slot:item:count entries: slot 0 holds one sword1 and slot 1 five pot, which
        // the offer menu lists below.
        s.Push("O.ve|0:sword1:1:0;1:pot:5:0|20");
        s.Push("TRADE_REQUEST|Bob");
        s.Said("Bob wants to trade with you");
        // Down and then Enter accepts the request.
        s.Key("Down");
        s.Key("Enter");
        Assert.Equal("TRADE_RESPONSE|Bob|accept", s.Got("TRADE_RESPONSE"));

        s.Push("TRADE_START|Bob");
        s.Said("Trade: Bob");
        // Four Down presses reach the add-item row of the trade screen.
        for (int i = 0; i < 4; i++) s.Key("Down");
        s.Said("Add an item, Choose an item from your bag");
        s.Key("Enter");
        s.Said("Offer which item?, Iron Sword");
        s.Key("Enter");
        // The offer names the bag slot and the count: slot 0, one sword.
        Assert.Equal("TRADE_OFFER_ADD|0|1", s.Got("TRADE_OFFER_ADD"));
        s.Said("Trade: Bob");
        for (int i = 0; i < 4; i++) s.Key("Down");
        s.Key("Enter");
        s.Said("Offer which item?");
        s.Key("Down");
        s.Said("Potion x 5");
        s.Key("Enter");
        // Answer replaces the prompt's text with 3, so three of the five potions in slot 1 are
        // offered.
        Answer(s, "3");
        Assert.Equal("TRADE_OFFER_ADD|1|3", s.Got("TRADE_OFFER_ADD"));
        s.Said("Trade: Bob");

        // Both sides: own offers can be taken back, the partner's only read.
        s.Push("TRADE_UPDATE|Ann|0|0|0:sword1:1;1:pot:3|Bob|0|120|4:pot:2");
        s.Said("Trade: Bob");
        // Three Down presses reach Ann's first offer and five more reach Bob's coins; the five Up
        // presses go back to the sword row.
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Said("Iron Sword, Enter to take it back");
        for (int i = 0; i < 5; i++) s.Key("Down");
        s.Said("Coins: 120");
        Assert.Equal("Potion x 2", s.Said("Potion x 2"));
        for (int i = 0; i < 5; i++) s.Key("Up");
        s.Key("Enter");
        // Taking an offer back names its bag slot, 0 for the sword.
        Assert.Equal("TRADE_OFFER_REMOVE|0", s.Got("TRADE_OFFER_REMOVE"));

        // Coins: a word is no amount and sends nothing; then 40.
        for (int i = 0; i < 8; i++) s.Key("Down");
        s.Said("Coins: 0 coins, Enter to change");
        s.Key("Enter");
        Answer(s, "lots");
        s.Said("Trade: Bob");
        // Enter on the same row reopens the coins prompt.
        s.Key("Enter");
        Answer(s, "40");
        Assert.Equal("TRADE_OFFER_COINS|40", s.Got("TRADE_OFFER_COINS"));
        // The confirm row is two rows below the coins.
        s.Key("Down");
        s.Key("Down");
        s.Said("Confirm the trade");
        s.Key("Enter");
        Assert.Equal("TRADE_CONFIRM", s.Got("TRADE_CONFIRM"));
        // Ann's flag is now 1, her coins are 40 and the sword is gone, so her confirm row changes
        // to waiting.
        s.Push("TRADE_UPDATE|Ann|1|40|1:pot:3|Bob|0|120|4:pot:2");
        s.Said("Trade: Bob");
        // Up and then Down re-enter the row so that its new text is spoken.
        s.Key("Up");
        s.Key("Down");
        s.Said("Waiting for the partner");
        s.Push("TRADE_DONE");
        s.Said("Trade complete");
    }

    [Fact]
    public void TradeDeclineCancelWeddingAnswersAndAuctionMenu()
    {
        using var s = new WorldSession("");
        s.Push(Catalogue);
        s.Push("TRADE_REQUEST|Cid");
        s.Said("Cid wants to trade with you");
        // Escape on a request answers decline, sends it and speaks the notice.
        s.Key("Escape");
        Assert.Equal("TRADE_RESPONSE|Cid|decline", s.Got("TRADE_RESPONSE"));
        s.Said("You declined the trade");
        s.Push("TRADE_START|Bob");
        s.Said("Trade: Bob");
        // Escape in an open trade sends a cancel, and the closing notice is spoken only after
        // TRADE_CANCELLED arrives.
        s.Key("Escape");
        Assert.Equal("TRADE_CANCEL", s.Got("TRADE_CANCEL"));
        s.Push("TRADE_CANCELLED");
        s.Said("Trade cancelled");

        s.Push("PROPOSE|Bob");
        s.Said("Bob asks to marry you");
        s.Key("Down");
        // As with trade, Down and then Enter accepts a proposal.
        s.Key("Enter");
        Assert.Equal("WEDDING_RESPONSE|Bob|accept", s.Got("WEDDING_RESPONSE"));
        s.Push("PROPOSE|Cid");
        s.Said("Cid asks to marry you");
        s.Key("Escape");
        Assert.Equal("WEDDING_RESPONSE|Cid|decline", s.Got("WEDDING_RESPONSE"));
        s.Said("You declined the proposal");

        // Menu data holding the field separator is rejoined with it.
        s.Push("AUCTION_MENU|auc_main|value_coin~5|000~none");
        s.Said("auc_main, 5|000 coins");
    }

    [Fact]
    public void DuelSetupAdjustedByLeftRightThenChallengeAndAnswers()
    {
        using var s = new WorldSession("");
        s.Push("DUEL_SETUP|Bob|1");
        // The setup opens on its first option, whose value is 1.
        s.Said("Duel with Bob, mode 1, First setting: 1");
        s.Key("Left");                                 // at the first option: only the click
        s.Key("Right");
        // Right raises the first setting from 1 to 2, and the new value is spoken.
        Assert.Equal("2", s.Said("2"));
        s.Key("Down");
        s.Key("Down");
        // The rule two rows down is shown as on or off, and Right toggles it.
        s.Said("First rule: on");
        s.Key("Right");
        s.Said("off");
        s.Key("Enter");
        Assert.Equal("DUEL_SETTINGS|Bob|1|0|0|0", s.Got("DUEL_SETTINGS"));

        s.Push("OBJECT_SEEN|Bob|player|x|0|10|20|0");
        s.Push("O.pa|Bob|0|0|x|y");
        s.Said("Player, Bob");
        // The duel challenge is the fourth row of the player menu.
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Key("Enter");
        s.Said("Too far away for a duel");                           // Bob stands 10 away
        // At 13 rather than 20, Bob is three away, and the same row now sends the challenge.
        s.Push("OBJECT_SEEN|Bob|player|x|0|10|13|0");
        s.Push("O.pa|Bob|0|0|x|y");
        s.Said("Player, Bob");
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Key("Enter");
        Assert.Equal("DUEL_CHALLENGE|Bob", s.Got("DUEL_CHALLENGE"));

        s.Push("DUEL_REQUEST|Cid");
        s.Said("Cid challenges you to a duel");
        // Enter alone accepts a duel request, while a trade request needed Down first.
        s.Key("Enter");
        Assert.Equal("DUEL_RESPONSE|Cid|accept", s.Got("DUEL_RESPONSE"));
        s.Push("DUEL_REQUEST|Dee");
        s.Said("Dee challenges you to a duel");
        s.Key("Escape");
        Assert.Equal("DUEL_RESPONSE|Dee|decline", s.Got("DUEL_RESPONSE"));
        s.Said("You declined the duel");
    }
}
