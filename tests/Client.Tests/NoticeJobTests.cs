/*
 * Each test drives one scripted client session: it presses keys, pushes server messages, and
 * checks both the spoken text and the messages the client sends. The script given to WorldSession
 * pairs a message the client sends, left of the arrow, with the reply it gets. Tests with an empty
 * script supply every reply through Push. The Guild script and the PetStatus string are shared by
 * several tests. The guild menu rows come from the GUILD_INFO reply, so OpenGuild runs before any
 * guild menu key and again wherever the client asks for the info anew.
 */
namespace Client.Tests;

/// <summary>
/// The guild, notice, pet, tutorial and dialog jobs through the client as the host starts it (WorldSession: in the world as
/// Ann): the guild menu with its member menu and board, server notices and errors; the pet status
/// menu and pet events; the tutorial and its key reports; the text-input dialog and the inquiry.
/// </summary>
public class NoticeJobTests
{
    // Ann leads the guild Wolves (founded 2023-11-14, level 12, rank 3); Bob may kick, Cid is
    // offline; Dan asks to join. The board holds Bob's post and one of Ann's own.
    private const string Guild = """
        GUILD_REQUEST_INFO => GUILD_INFO|level|12|Ann|3|Wolves|1700000000|Ann|Ann,1,;Bob,1,k;Cid,0,|Dan
        BOARD_REQUEST => BOARD_OPEN|2|1
        BOARD_REQUEST => BOARD_ENTRY|7|Bob|1700000000|0|sale|at the gate
        BOARD_REQUEST => BOARD_ENTRY|8|Ann|1700000000|1|mine
        """;

    /// <summary>
    /// Sends the same key the given number of times; a count of zero or less sends none, so row
    /// moves in the tests read as plain counts.
    /// </summary>
    private static void Press(WorldSession s, string key, int times)
    {
        for (int i = 0; i < times; i++) s.Key(key);
    }

    /// <summary>
    /// G must send the info request first, and the guild menu is built from the scripted GUILD_INFO
    /// answer, so Sync is called before any guild menu key is pressed.
    /// </summary>
    private static void OpenGuild(WorldSession s)
    {
        s.Key("G");
        s.Got("GUILD_REQUEST_INFO");
        s.Sync();
    }

    [Fact]
    public void GuildMenuMemberMenuBoardAndNotices()
    {
        using var s = new WorldSession(Guild);
        OpenGuild(s);
        s.Key("Down");
        s.Said("Guild board");
        s.Key("Up");
        // The summary counts the member list: Ann,1,;Bob,1,k;Cid,0, splits on semicolons into
        // three entries, so 3 members; level 12 and rank 3 come from the 12 and 3 in the reply.
        Assert.Equal("Ann: level 12, 3 members, guild rank 3", s.Said("members"));
        Press(s, "Down", 3);
        // Bob's entry Bob,1,k yields online from its 1 and may Kick from its k.
        s.Said("Bob, officer, may Kick, online");
        s.Key("Enter");
        s.Said("Invite, off");
        s.Key("Enter");
        // Invite was off, so Enter on it sends Bob's permission i with the value 1, turning it on.
        Assert.Equal("GUILD_SET_PERMISSION|Bob|i|1", s.Got("GUILD_SET_PERMISSION"));
        Press(s, "Down", 5);
        s.Said("Kick Bob");
        s.Key("Enter");
        s.Said("Kick Bob from the guild?");
        s.Key("Enter");
        Assert.Equal("GUILD_KICK|Bob", s.Got("GUILD_KICK"));

        // After the kick the client asks for the guild info again, and the script answers with the
        // same reply as before.
        s.Got("GUILD_REQUEST_INFO");
        s.Sync();
        s.Key("Down");
        s.Said("Guild board");
        s.Key("Enter");
        s.Got("BOARD_REQUEST");
        s.Said("Guild board, Write a post");
        s.Key("Down");
        // Entry 7's title and body are spoken joined by the pipe they had in the message, then the
        // author and its time; Local gives the clock part for 1700000000 in the machine's own
        // zone, so the assertion holds anywhere.
        Assert.Equal("sale|at the gate, by Bob, 14/11 " + Local(1700000000), s.Said("sale"));
        s.Key("Down");
        s.Said("mine, by Ann");
        // Two rows up from Ann's post is Write a post again.
        Press(s, "Up", 2);
        s.Key("Enter");
        // Typing starts only after the text dialog has had time to open.
        s.Key("wait 300");
        s.Key("type selling swords");
        s.Key("Enter");
        Assert.Equal("BOARD_POST|selling swords", s.Got("BOARD_POST"));

        s.Push("SERVER_ANNOUNCEMENT|Maintenance at noon");
        s.Said("Server announcement: Maintenance at noon");
        s.Push("CASINO_CHAT|Zed|big|win");
        // The casino line keeps every field after the sender as one spoken text, the pipe
        // included.
        s.Said("Casino, Zed: big|win");
        // An err_ key with a known text is spoken as that text, not as the raw key.
        s.Push("ERROR_MESSAGE|err_inventory_full");
        s.Said("Your inventory is full");
        s.Push("WHISPER|Lee|hall3");
        s.Said("Lee whispers to");
        s.Key("Down");
        s.Key("Enter");                                                         // Reply: the chat box, to Lee
        s.Said("Chat Lee");
        s.Key("type see you");
        s.Key("Enter");
        Assert.Equal("fw Lee", s.Got("fw "));
    }

    // Rex, level 5, 40 of 100 exp, summoned, skills 1 and 3 on, auto delay 30, following.
    private const string PetStatus = "fx.edj|Rex|0|5|40|100|80|100|fx.bvt|0|1010|30|fx.bvt|fx.bvt";

    [Fact]
    public void PetStatusMenuActionsAndEvents()
    {
        using var s = new WorldSession("");
        s.Key("U");
        s.Got("fx.cic");
        // A status reply with no fields after its type gets only a spoken answer; the second U
        // sends the same request again.
        s.Push("fx.edj");
        s.Said("fx.edm");
        s.Key("U");
        s.Got("fx.cic");
        s.Push(PetStatus);
        s.Said("fx.een, fx.eep");
        Press(s, "Down", 2);
        s.Said("fx.eeu");
        s.Key("Enter");
        Assert.Equal("fx.efhfx.efgfx.eev", s.Got("fx.efh"));
        Press(s, "Down", 6);
        s.Said("fx.efbfx.boa30fx.cbd");
        s.Key("Enter");
        Assert.Equal("fx.efi0", s.Got("fx.efi"));

        s.Push("fx.edn|fx.edo");
        s.Said("fx.edz");
        // Fields after the event name are read like a notice: guild_kick with Bob gives the same
        // Kick Bob text as in the notices test.
        s.Push("fx.edn|fx.edy|guild_kick|Bob");
        s.Said("Kick Bob");
    }

    [Fact]
    public void TutorialStepsHintsAndKeyReports()
    {
        using var s = new WorldSession("");
        // Said returns the whole spoken line, and the assertion checks it in full, not only its
        // ending.
        s.Push("fx.ekp|1|0");
        Assert.Equal("fx.eksfx.bqofxeku1", s.Said("fxeku1"));
        // While the tutorial runs, each of O, Shift+A and M sends a report, and the reports come
        // in the order the keys were pressed.
        s.Key("O");
        Assert.Equal("fx.ekzfx.eky", s.Got("fx.ekz"));
        s.Key("Shift+A");
        Assert.Equal("fx.ekzfx.ekx", s.Got("fx.ekz"));
        s.Key("M");
        Assert.Equal("fx.ekzMap", s.Got("fx.ekz"));
        s.Push("fx.ekp|1|6");
        Assert.Equal("fxeku1fx.ekv2fx.bqofxeku1fx.ekv4", s.Said("fx.ekv"));
        s.Push("fx.ekp|2|0");
        Assert.Equal("fx.ektfx.bqofx.eksfx.bqofxeku2", s.Said("fxeku2"));
        s.Push("fx.ekp|done|0");
        s.Said("fx.ekr");
        // With the tutorial over, keys are no longer reported.
        s.Key("O");
        s.Key("G");
        // O was pressed first, yet the first message Got returns is G's info request, so O sent no
        // report once the tutorial was done.
        Assert.Equal("GUILD_REQUEST_INFO", s.Got(""));
    }

    [Fact]
    public void TextInputDialogInquiryAndInfo()
    {
        using var s = new WorldSession(Guild);
        OpenGuild(s);
        s.Key("Down");
        s.Key("Enter");
        s.Got("BOARD_REQUEST");
        s.Said("Guild board, Write a post");
        // Cancel by Tab to the cancel button and Enter; then Escape; then confirm from the button.
        s.Key("Enter");
        s.Key("wait 300");
        s.Key("type first try");
        s.Key("Tab"); s.Key("Tab");
        s.Key("Enter");
        s.Key("Enter");
        s.Key("wait 300");
        s.Key("type second try");
        s.Key("Escape");
        s.Key("Enter");
        s.Key("wait 300");
        // 249 characters and then 250 more are typed, 499 in all, but the field stops at 250 and
        // speaks Limit reached; the post below carries exactly 250.
        s.Key("type " + new string('x', 249));
        s.Key("type " + new string('x', 250));
        s.Said("Limit reached");
        s.Key("Tab");
        s.Key("Enter");
        // The expected post is the third attempt's text, not the text of either cancelled attempt.
        Assert.Equal("BOARD_POST|" + new string('x', 250), s.Got("BOARD_"));

        // This dialog message carries six fields after its first number; the test checks only its
        // spoken title.
        s.Push("fx.ekn|0|a|b|c|d|e|f");
        s.Said("fx.eko");
        s.Key("Escape");
        s.Key("Escape");
        Press(s, "Down", 2);
        s.Said("Contact the developers");
        s.Key("Enter");
        s.Said("Contact the developers, Send a report");
        s.Key("Enter");
        // The inquiry is sent as one string split by # rather than by the pipe the other messages
        // use.
        Assert.Equal("Inquiry#Player report#Sent from the in-game menu", s.Got("Inquiry#"));
        s.Said("Report sent");
    }

    [Fact]
    public void GuildMenusFollowTheRoleAndThePermissions()
    {
        // Bob leads; Ann may kick, so she manages Cid (no permissions) but not Eve (board).
        using var s = new WorldSession("GUILD_REQUEST_INFO => GUILD_INFO|kills|40|Ann|2|Wolves|1700000000|Bob|Bob,1,c;Ann,1,k;Cid,0,;Eve,1,b|");
        OpenGuild(s);
        s.Key("Down"); s.Key("Up");
        Assert.Equal("Ann: kills 40, 4 members, guild rank 2", s.Said("members"));
        Press(s, "Down", 4);
        s.Said("Cid, member, offline");
        s.Key("Enter");
        // Ann's k flag gives Cid's row a Kick action, even though Cid is offline.
        s.Said("Cid, member, offline, Kick Cid");
        s.Key("Enter");
        s.Said("Kick Cid from the guild?");
        // Down then Enter takes the confirmation's second choice; the next message expected is a
        // fresh info request, not a GUILD_KICK.
        s.Key("Down");
        s.Key("Enter");
        s.Got("GUILD_REQUEST_INFO");
        s.Sync();
        Press(s, "Down", 6);
        // The reply's last field is empty, so no join request is listed.
        s.Said("No join requests");
        s.Key("Down");
        s.Said("Leave the guild");
        s.Key("Enter");
        s.Said("Leave the guild?");
        s.Key("Enter");
        // Ann is not the leader, so she gets the plain leave question and GUILD_LEAVE follows; the
        // leader gets an extra question in the join-request test.
        Assert.Equal("GUILD_LEAVE", s.Got("GUILD_"));
    }

    [Fact]
    public void ThePlayerMenusGuildRowInvitesToTheGuild()
    {
        // The character info the server sends for Bob allows a guild invite (field 10).
        using var s = new WorldSession("fx.ekmBob => O.pa|Bob|0|0|x|y|a|b|c|d|O.vu");
        // The pushed guild info gives the client the guild name Wolves used in the invite
        // question.
        s.Push("GUILD_INFO|level|12|Ann|3|Wolves|1700000000|Ann|Ann,1,|");
        s.Push("OBJECT_SEEN|Bob|player|x|0|10|12|0");
        s.Sync();
        s.Key("O");
        s.Said("Bob");
        s.Key("Enter");
        s.Said("Player, Bob");
        Press(s, "Up", 5);
        s.Said("Invite to guild");
        s.Key("Enter");
        s.Said("Invite Bob to Wolves?");
        s.Key("Enter");
        Assert.Equal("GUILD_INVITE|Bob", s.Got("GUILD_INVITE"));
    }

    [Fact]
    public void LeaderRowsAnswerRequestsAndTheBoardDeletesOwnPosts()
    {
        using var s = new WorldSession(Guild);
        OpenGuild(s);
        Press(s, "Down", 6);
        // The founding row speaks 1700000000 as a local long date; the expected text is computed
        // the same way, so it holds in any zone.
        Assert.Equal("Guild Wolves, founded " + DateTimeOffset.FromUnixTimeSeconds(1700000000).ToLocalTime().ToString("D"), s.Said("founded"));
        s.Key("Down");
        s.Key("Enter");
        s.Said("Accept the join request to Wolves");
        s.Key("Enter");
        // Accepting Dan's request sends his name with 1.
        Assert.Equal("GUILD_REQUEST_RESPOND|Dan|1", s.Got("GUILD_REQUEST_RESPOND"));
        OpenGuild(s);
        Press(s, "Down", 9);
        s.Said("Leave the guild");
        s.Key("Enter");
        // Ann leads here, so leaving asks the extra question, and Escape backs out of it.
        s.Said("You lead the guild. Leave it anyway?");
        s.Key("Escape");

        OpenGuild(s);
        s.Key("Down");
        s.Key("Enter");
        s.Said("Guild board, Write a post");
        Press(s, "Down", 2);
        s.Said("mine, by Ann");
        s.Key("Enter");
        s.Said("Delete this post?");
        s.Key("Enter");
        // The delete names the id from the entry 8 line, not the post's place in the list.
        Assert.Equal("BOARD_DELETE|8", s.Got("BOARD_DELETE"));
        // The empty board reply replaces the list; Up then Down moves off the row and back onto
        // it, so the row is spoken anew.
        s.Push("BOARD_OPEN|0|0");
        s.Sync();
        s.Key("Up"); s.Key("Down");
        s.Said("No posts");
    }

    [Fact]
    public void ServerNoticesErrorsAndWhispersAreSpoken()
    {
        using var s = new WorldSession("");
        // Each pushed message must be spoken exactly as its paired text. The pairs cover keys with
        // arguments, an unknown key spoken raw, and an event notice with no fields.
        foreach (var (message, text) in new[]
        {
            ("ALERT|err_bank_full", "Your bank is full"),
            ("SYSTEM_CHAT|guild_kick|Bob", "Kick Bob"),
            ("ANNOUNCE|server_announcement|hi", "Server announcement: hi"),
            ("ANNOUNCE|Restart in|5|minutes", "Restart in 5 minutes"),          // no text: the raw words
            ("PERSONAL_SHOP|you_are_in_shop_with|Bob", "Shop: in a shop with Bob"),
            ("PERSONAL_SHOP|has_leave|Bob", "Shop: Bob has left"),
            ("INFO|guild_kick|:guild_online", "Kick online"),
            ("ERROR_MESSAGE|guild_kick_confirm|guild_online", "Kick online from the guild?"),
            ("ERROR_MESSAGE|err_unknown", "err_unknown"),
            ("SERVER_EVENT_NOTICE", "A server event has begun"),
            ("SERVER_ANNOUNCEMENT_CONT|more to come", "more to come"),
            ("BUILDING_RESOURCE|guild_transfer_confirm|Bob|x", "Hand the guild to Bob?"),
        })
        {
            s.Push(message);
            Assert.Equal(text, s.Said(text));
        }
        // A whisper that carries a room name opens a menu. Two rows down is the join row; the row
        // above it opens the chat box to the sender.
        s.Push("WHISPER|Bob|tower7");
        s.Said("Bob whispers to Ann, Share data");
        Press(s, "Down", 2);
        s.Said("Join room tower7");
        s.Key("Up");
        s.Key("Enter");
        s.Said("Chat Bob");
    }

    [Fact]
    public void PetMenuRowsTogglesBackAndQuietEvents()
    {
        // Here the script answers the status request, so U opens the menu without a Push.
        using var s = new WorldSession("fx.cic => " + PetStatus);
        s.Key("U");
        s.Said("fx.een, fx.eep");
        Press(s, "Down", 4);
        s.Said("fx.eej0fx.boafx.dli");
        s.Key("Enter");
        Assert.Equal("fx.efhfx.efgfx.efa0", s.Got("fx.efh"));
        Press(s, "Up", 5);
        s.Said("fx.bup");
        s.Key("Up");
        s.Said("fx.efefx.boafx.dli");
        s.Key("Enter");
        Assert.Equal("fx.efhfx.efgfx.eff", s.Got("fx.efh"));
        // The status reply refreshes the open menu in place; Back closes it, so the next reply
        // opens it afresh.
        s.Push(PetStatus);
        s.Key("Down");
        s.Said("fx.bup");
        s.Key("Enter");
        s.Key("U");
        s.Said("fx.een, fx.eep");
        // A reply without a pet closes the open menu.
        s.Push("fx.edj");
        s.Said("fx.edm");
        // This event is expected to give no speech at all, unlike the event after it.
        s.Push("fx.edn|fx.cpg");
        s.Silent();
        s.Push("fx.edn|fx.eds|pot");
        s.Said("fx.eek");
    }

    [Fact]
    public void InteractingWithAPetDescribesItFromTheStatusReplyWhenItIsOwn()
    {
        using var s = new WorldSession("fx.cic => " + PetStatus);
        // The seen object's name ends in Rex@Ann, and the object list speaks it only as Rex.
        s.Push("OBJECT_SEEN|fxbztRex@Ann|player|x|0|10|12|0");
        s.Sync();
        s.Key("O");
        s.Said("Rex");
        s.Key("Enter");
        s.Got("fx.cic");
        s.Said("fx.edk");
        // The describe reply opens no menu: Down stays in the game and walks.
        s.Key("Down");
        s.Got("fx.fax");
    }

    /// <summary>
    /// Formats unix seconds as local HH:mm, so the expected texts follow the test machine's time
    /// zone.
    /// </summary>
    private static string Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("HH:mm");
}
