using System.Reflection;
using System.Runtime.CompilerServices;

namespace Client.Tests;

/// <summary>
/// The rules the party, friend and character-sheet jobs rest on, through the page's own code: the party and friend packets the
/// dispatcher hands on (what the menus list), the settings' Left/Right cycle, and the character
/// sheet's point pool.
/// </summary>
public class SocialRuleTests
{
    /// <summary>
    /// This runs once for the class, before the first test builds a page.
    /// </summary>
    static SocialRuleTests() => Inline.Install();
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    private static object? Call(object? page, string name, params object[] args) =>
        typeof(MainPage).GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length
            && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType()))).Invoke(page, args);
    private static T Get<T>(object page, string name) => (T)typeof(MainPage).GetField(name, Any)!.GetValue(page)!;
    private static void Set(object page, string name, object? value) => typeof(MainPage).GetField(name, Any)!.SetValue(page, value);

    private static MainPage Page()
    {
        // The constructor is skipped, so every field a handler reads must be set below or it stays
        // null.
        var page = (MainPage)RuntimeHelpers.GetUninitializedObject(typeof(MainPage));
        Set(page, "_partyLeaderName", "");
        Set(page, "_partyMembers", new List<PartyMember>());
        Set(page, "_friendNames", new List<string>());
        Set(page, "_blockedNames", new List<string>());
        Set(page, "_friendOnlineStatus", new Dictionary<string, bool>());
        return page;
    }

    private static void Packet(MainPage page, string handler, string message) =>
        Assert.True((bool)Call(page, handler, message.Split('|')[0], message.Split('|'), message)!, message);

    [Fact]
    public void PartyPacketsSetLeaderMembersAndRemoveMembersWhateverTheCase()
    {
        // CharName is static; the leader test matches "ann" to "Ann", so names compare without
        // case.
        PlayerController.CharName = "Ann";
        var page = Page();
        Packet(page, "HandlePartyPacket", "O.nv|ann|1|3|Ann,100,120,map1,O.vu;Bob,80,90,map1,O.vu;Cid,50,60,town,0");
        Assert.True(Get<bool>(page, "_isInParty"));
        Assert.True(Get<bool>(page, "_isPartyLeader"));                                  // the leader's name in another case
        Assert.Equal((1, 3), (Get<int>(page, "_partySetting1"), Get<int>(page, "_partySetting2")));
        // This is the same list instance the later packets change, so removals are seen without
        // fetching it again.
        var members = Get<List<PartyMember>>(page, "_partyMembers");
        Assert.Equal(["Ann", "Bob", "Cid"], members.Select(m => m.Name));
        Assert.Equal([true, true, false], members.Select(m => m.IsOnline));
        Assert.Equal(("map1", 80, 90), (members[1].Map, members[1].Hp, members[1].MaxHp));
        Packet(page, "HandlePartyPacket", "O.nx|BOB");                        // Bob left
        Packet(page, "HandlePartyPacket", "O.nz|cid");                        // Cid kicked
        Assert.Equal(["Ann"], members.Select(m => m.Name));
        Packet(page, "HandlePartyPacket", "O.nv|Bob|0|4|Ann,1,2,map1,O.vu;Bob,3,4,map1,O.vu");
        Assert.False(Get<bool>(page, "_isPartyLeader"));                                  // a member now
        // Being kicked yourself clears the party, the member list and the leader name together.
        Packet(page, "HandlePartyPacket", "O.nz|Ann");                        // kicked: no party left
        Assert.False(Get<bool>(page, "_isInParty"));
        Assert.Empty(members);
        Assert.Equal("", Get<string>(page, "_partyLeaderName"));
    }

    [Fact]
    public void FriendPacketsFillFriendsOnlineFlagsAndBlockList()
    {
        var page = Page();
        // An entry without a colon, like "bad", is skipped.
        Packet(page, "HandleSocialPacket", "O.mb|Bob:O.vu,Cid:0,bad");
        Assert.Equal(["Bob", "Cid"], Get<List<string>>(page, "_friendNames"));
        var online = Get<Dictionary<string, bool>>(page, "_friendOnlineStatus");
        Assert.True(online["Bob"]);
        Assert.False(online["Cid"]);
        Packet(page, "HandleSocialPacket", "O.mc|Cid|O.vu");
        Assert.True(online["Cid"]);
        Packet(page, "HandleSocialPacket", "O.md|Dan|0");
        Packet(page, "HandleSocialPacket", "O.me|Bob");
        Assert.Equal(["Cid", "Dan"], Get<List<string>>(page, "_friendNames"));
        Packet(page, "HandleSocialPacket", "O.mf|Eve,Fay");
        Packet(page, "HandleSocialPacket", "O.mg|Gus");
        Packet(page, "HandleSocialPacket", "O.mh|Eve");
        Assert.Equal(["Fay", "Gus"], Get<List<string>>(page, "_blockedNames"));
        Packet(page, "HandleSocialPacket", "O.mi|Hal");
        Assert.False((bool)Call(page, "HandleSocialPacket", "O.mc", new[] { "O.mc", "Cid" }, "O.mc|Cid")!);  // too short
    }

    [Fact]
    public void PartySettingsCycleBothWaysAndAnUnknownValueStartsOver()
    {
        int[] options = [0, 1, 2, 3, 4];
        // The cycle wraps both ways, 4 + 1 to 0 and 0 - 1 to 4, and a value not in the list starts
        // over at the first option.
        Assert.Equal(0, Call(null, "CycleOption", options, 4, 1));
        Assert.Equal(4, Call(null, "CycleOption", options, 0, -1));
        Assert.Equal(3, Call(null, "CycleOption", options, 2, 1));
        Assert.Equal(0, Call(null, "CycleOption", options, 9, 1));
    }

    [Fact]
    public void AttributePointsComeOnlyFromThePoolAndOnlyAttributeRowsTakeThem()
    {
        var page = Page();
        Set(page, "_freeStatusPoints", 0);
        // None of these three calls may move a point, which leaves nothing pending and the pool at
        // 2.
        Call(page, "AdjustExpSliderValue", UIMenuActions.AdjustStr, UIMenuActions.AdjustExpSliderDecrease);   // empty pool
        Set(page, "_freeStatusPoints", 2);
        Call(page, "AdjustExpSliderValue", UIMenuActions.AttributesNoop, UIMenuActions.AdjustExpSliderDecrease); // not an attribute
        Call(page, "AdjustExpSliderValue", UIMenuActions.AdjustStr, UIMenuActions.AdjustExpSliderIncrease);   // nothing pending
        Assert.Equal((0, 2), (Get<int>(page, "_pendingStrPoints"), Get<int>(page, "_freeStatusPoints")));
    }
}
