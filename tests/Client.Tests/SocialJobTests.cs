/*
 * Each test runs one long scripted session per job: it presses keys, pushes server messages, and
 * checks the spoken lines and the messages sent. The session's script pairs a message the client
 * sends with the reply it gets. Pushes supply what no sent message triggers, such as join
 * requests, friend lists and the character sheet. Later steps rely on earlier results: the party
 * created first is the one later kicked from and left, and each block or unblock changes what the
 * friend lists show afterwards.
 */
namespace Client.Tests;

// The party, friend and character-sheet jobs through the client as the host starts it (WorldSession), one class each so they run
// side by side. Ann stands at (10,10) on map1; hidden texts are their tokens (fx.*, O.*).

public class PartyJobTest
{
    [Fact]
    public void PartyMenuCreateFollowKickJoinRequestAndLeave()
    {
        // Creating the party is answered with a three-member party led by Ann; Bob shares map1
        // with Ann, while Cid is on town.
        using var s = new WorldSession(
            "fx.ddk => O.nv|Ann|1|3|Ann,100,120,map1,O.vu;Bob,80,90,map1,O.vu;Cid,50,60,town,O.vu\n" +
            "fx.dcxCid => O.nz|cid\n");
        s.Key("P");
        s.Got("fx.dbf");                                                        // the menu asks for the party
        s.Said("O.cy, fx.dbg");                                                 // not in a party
        s.Key("Down");
        s.Key("Enter");                                                         // create: the settings
        s.Said("fx.dbnfx.bqofx.dbo0");
        s.Key("Right");
        s.Said("fx.dbo1");
        s.Key("Down");
        s.Key("Left");
        s.Said("fx.dbq3");
        s.Key("Down");
        s.Key("Enter");
        // The two settings changed above, 0 to 1 and then the second one to 3, are the values this
        // message carries.
        Assert.Equal("fx.ddk1|3", s.Got("fx.ddk"));
        // Bob is seen on Ann's map, unlike Cid, which lets Bob be followed further on.
        s.Push("OBJECT_SEEN|Bob|player|x|0|10|12|0");
        s.Sync();
        s.Key("P");                                                             // the leader's layout
        // The spoken count 3 matches the three members in the reply; after Cid is kicked the same
        // layout says 2.
        Assert.Equal("O.cy, fx.dbkfx.cxwfx.dblfx.bqo3fx.dbm", s.Said("O.cy"));
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Said("fx.dbtAnnfx.cxwfx.dbr100fx.brk120");
        s.Key("Down");
        s.Key("Down");
        s.Said("fx.dbxBobfx.cxwfx.dbr80fx.brk90");
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Said("fx.dbxCidfx.cxwfx.dbs");                                        // online on another map
        s.Key("Down");
        s.Key("Enter");
        s.Said("fx.edb");                                                       // so it cannot be followed
        s.Key("P");
        for (int i = 0; i < 6; i++) s.Key("Down");
        s.Said("fx.dbyfx.bqoBob");
        s.Key("Enter");
        s.Said("fx.ecw");                                                       // following Bob
        s.Key("P");
        for (int i = 0; i < 10; i++) s.Key("Down");
        s.Said("fx.dcafx.bqoCid");
        s.Key("Enter");
        s.Said("fx.dcs");                                                       // kick Cid?
        s.Key("Enter");
        // The script answers the kick with the name in lower case, and the spoken line uses that
        // reply's form of the name.
        s.Got("fx.dcxCid");
        s.Said("cidO.bm32O.nf");                                                // kicked, named in another case
        s.Key("P");
        s.Key("P");
        s.Said("O.cy, fx.dbkfx.cxwfx.dblfx.bqo2fx.dbm");                        // two left
        s.Push("O.nq|Dan");
        s.Said("fx.dcu, fx.bud");                                               // a join request
        s.Key("Down");
        s.Key("Enter");
        // Declining a request sends the same message as the kick, with the requester's name.
        s.Got("fx.dcxDan");                                                     // declined
        // Bob now leads, so Ann gets the member layout, and its first member row gives Bob's 80
        // and 90.
        s.Push("O.nv|Bob|1|3|Ann,100,120,map1,O.vu;Bob,80,90,map1,O.vu");
        s.Sync();
        s.Key("P");
        s.Key("P");                                                             // a member's layout
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Said("fx.dbtBobfx.cxwfx.dbr80fx.brk90");                              // the leader's own health
        s.Key("Down");
        s.Key("Down");
        s.Said("fx.dbxAnnfx.cxwfx.dbr100fx.brk120");
        s.Key("Down");
        s.Key("Enter");
        s.Said("O.can, fx.bud");                                                // leave?
        s.Key("Enter");
        s.Got("fx.dcw");
        s.Push("O.nx|Ann");
        s.Said("O.nc");
        s.Said("O.cy, fx.dbg");                                                 // the menu shows no party
        s.Push("O.nq|Ivy");
        s.Said("fx.dcu, fx.bud");
        s.Key("Enter");                                                         // accepted: back to the party menu
        s.Got("fx.dcw");
        s.Push("O.nv|Ann|1|3|Ann,100,120,map1,O.vu;Ivy,50,60,map1,O.vu");
        s.Sync();
        s.Key("Escape");                                                        // closes it, declining no one
        s.Key("P");
        // The message expected next after P is the party request, so closing the menu with Escape
        // sent nothing in between.
        Assert.Equal("fx.dbf", s.Got(""));
    }
}

public class FriendsJobTest
{
    [Fact]
    public void FriendManagerScopesBlockUnblockForceReplyRequestsAndMessages()
    {
        // The script confirms blocks and unblocks of Cid only; Eve's unblock is confirmed further
        // down by a Push.
        using var s = new WorldSession("FriendBlock|Cid => O.mg|Cid\nFriendUnblock|Cid => O.mh|Cid\n");
        // Bob is listed online and Cid offline from his 0; Eve is blocked but no friend, and Dan
        // has sent a request.
        s.Push("O.mb|Bob:O.vu,Cid:0");
        s.Push("O.mf|Eve");
        s.Push("O.mi|Dan");
        s.Said("O.ow");                                                         // a friend request
        s.Key("F");
        s.Said("O.cv (friends), Show list");
        s.Key("Up");
        s.Said("Back, Back to the previous menu");
        s.Key("Enter");                                                         // closes the manager
        s.Key("F");
        Assert.Equal("O.cv (friends), Show list", s.Said("O.cv"));
        s.Key("Down");
        s.Key("Down");
        s.Said("Bob, online");
        s.Key("Down");
        s.Said("Cid, offline");
        s.Key("Enter");
        s.Said("Friend: Cid, Send a message");
        // Three rows below Send a message is the block action.
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Key("Enter");
        s.Said("Block Cid?");
        s.Key("Enter");
        s.Got("FriendBlock|Cid");
        s.Said("O.ou");
        s.Key("F");
        for (int i = 0; i < 3; i++) s.Key("Down");
        // After the scripted block reply, Cid's row adds blocked to his offline state.
        Assert.Equal("Cid, offline, blocked", s.Said("Cid"));
        s.Key("Enter");
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Said("Unblock");
        s.Key("Enter");
        s.Got("FriendUnblock|Cid");
        s.Said("O.ov");
        s.Key("F");
        s.Key("Down");
        s.Key("Down");
        s.Key("Enter");
        // Four rows into Bob's friend menu is the forced-reply setting, which is toggled by name.
        for (int i = 0; i < 4; i++) s.Key("Down");
        s.Key("Enter");
        s.Said("Hide forced replies from Bob?");
        s.Key("Enter");
        s.Got("ToggleForceReply|Bob");
        s.Key("F");
        s.Key("Enter");
        s.Said("Which list, Friends");
        s.Key("Down");
        s.Key("Down");
        // The second row down in the list chooser opens the blocked list.
        s.Key("Enter");
        s.Said("O.cv (blocked), Show list");
        s.Key("Down");
        s.Key("Down");
        s.Key("Enter");
        s.Said("Friend: Eve, Unblock");                                         // blocked, and no friend
        s.Key("Enter");
        s.Got("FriendUnblock|Eve");
        s.Push("O.mh|Eve");
        s.Said("O.ov");
        s.Key("F");
        s.Key("Down");
        s.Key("Down");
        s.Said("No blocked players");
        s.Key("Up");
        s.Key("Enter");                                                         // add a friend by name
        s.Key("wait 500");
        // Enter with an empty name sends nothing; the only FriendAdd caught below carries Dan.
        s.Key("Enter");                                                         // no name: nothing is sent
        s.Key("wait 500");
        s.Key("Enter");
        s.Key("wait 500");
        s.Key("type Dan");                                                      // answers Dan's request
        s.Key("wait 300");
        s.Key("Enter");
        Assert.Equal("FriendAdd|Dan", s.Got("FriendAdd"));
        s.Said("Friend request sent to Dan");
        s.Key("F");
        s.Key("Enter");
        s.Key("Down");
        s.Key("Enter");
        s.Said("O.cv (sent requests)");
        s.Key("Down");
        s.Key("Down");
        // Dan's name now sits under sent requests and is shown offline, as no friend list has
        // listed him yet.
        s.Said("Dan, offline");                                                 // not answered yet
        s.Key("Up");
        s.Key("Up");
        s.Key("Enter");
        s.Key("Enter");
        s.Said("O.cv (friends)");
        s.Key("Down");
        s.Key("Down");
        s.Key("Enter");
        s.Said("Friend: Bob, Send a message");
        s.Key("Enter");
        Assert.EndsWith(" Bob", s.Said("Bob"));                                 // the chat box, to Bob
    }
}

public class PlayerAndSheetJobTest
{
    [Fact]
    public void PlayerMenuFromEntityAndListInviteBlockDisbandAndAttributePointsSent()
    {
        // The script answers the info request for Bob with a short player reply.
        using var s = new WorldSession("fx.ekmBob => O.pa|Bob|0|0|x|y\n");
        s.Push("OBJECT_SEEN|Bob|player|x|0|10|12|0");
        s.Push("O.pb|warrior|5|100|120|30|40|50|60|1000|2000|10|8|6|7|9|3|5|9|4|3|12|11|1|2|3|4|0|north");
        s.Sync();
        s.Key("O");
        s.Said("Bob");
        s.Key("Enter");
        s.Got("fx.ekmBob");
        // Said returns the whole first line, so the assertion also fixes Whisper as the first row.
        Assert.Equal("Player, Bob, Whisper", s.Said("Player, Bob"));
        s.Key("Down");
        s.Key("Enter");                                                         // add as friend
        s.Got("FriendAdd|Bob");
        s.Key("F");                                                             // from the friend list
        s.Key("Down");
        s.Key("Down");
        s.Key("Enter");
        s.Key("Down");
        s.Key("Enter");                                                         // view profile
        s.Got("fx.ekmBob");
        s.Said("Player, Bob");
        s.Key("Down");
        s.Said("Invite to party");                                              // a friend already
        s.Key("Enter");
        s.Said("fx.cwgfx.bqoBob");                                              // a new party with Bob
        s.Key("Down");
        s.Key("Down");
        s.Key("Enter");
        // Here both party settings are left as they start, unlike the party test, which sent 1|3
        // after changing them.
        s.Got("fx.ddlBob|0|4");
        // The party holds only Ann, and she leads it, so Bob's player menu offers the leader's
        // invite.
        s.Push("O.nv|Ann|0|4|Ann,100,120,map1,O.vu");                          // the party, Bob not in it yet
        s.Sync();
        s.Key("Enter");
        s.Got("fx.ekmBob");
        s.Said("Player, Bob");
        s.Key("Down");
        s.Key("Enter");                                                         // the leader invites
        Assert.Equal("PartyInvite|Bob", s.Got("PartyInvite"));
        s.Said("Party invitation sent");
        s.Key("Enter");
        s.Got("fx.ekmBob");
        s.Said("Player, Bob");
        for (int i = 0; i < 3; i++) s.Key("Down");
        s.Said("Block, No more messages");
        s.Key("Enter");
        s.Said("Block Bob?");
        s.Key("Enter");
        s.Got("FriendBlock|Bob");
        s.Key("P");
        for (int i = 0; i < 4; i++) s.Key("Down");
        s.Key("Enter");
        s.Said("O.cal, fx.bud");                                                // the leader disbands
        s.Key("Enter");
        s.Got("fx.dcv");
        s.Push("O.nw");
        s.Said("O.nb");
        s.Said("O.cy, fx.dbg");
        s.Key("P");
        s.Key("Shift+C");                                                       // the character sheet, 3 points
        s.Said("O.bg, Name Ann (Class_warrior)");
        for (int i = 0; i < 3; i++) s.Key("Up");
        s.Said("STM 9 ,");
        s.Key("Right");
        s.Key("Right");
        // Two presses of Right add two points to STM and Left takes one back, so one of the three
        // points is spent.
        s.Said("STM 9 (+2)");
        s.Key("Left");
        s.Said("STM 9 (+1)");
        s.Key("Up");
        s.Key("Right");
        s.Key("Right");
        // Two points are left for the row above, so its first two Rights land and the third is
        // refused; the message sends 2 for that row and 1 for STM.
        s.Key("Right");                                                         // no point left for a third
        s.Key("Down");
        s.Said("STM 9 (+1)");
        s.Key("Down");
        s.Key("Enter");
        Assert.Equal("AllocateStats|0|0|0|2|1", s.Got("AllocateStats"));
        s.Key("Enter");
        // With every point sent, a second Enter has nothing to confirm.
        s.Said("Not available");                                                // nothing left to confirm
        s.Key("Escape");
        // After the sheet closes, Enter asks for Bob's info again.
        s.Key("Enter");
        s.Got("fx.ekmBob");
        s.Said("Player, Bob");
        s.Key("Enter");
        Assert.EndsWith(" Bob", s.Said("Bob"));                                 // whisper: the chat box, to Bob
    }
}
