using System.Reflection;
using System.Runtime.CompilerServices;

namespace Client.Tests;

/// <summary>
/// The rules the nearby-entity, navigation, combat and death jobs rest on, through the page's own code: path-finding, the beacon's reach
/// and beep interval, the entity and stats packets the dispatcher hands on, and the low-health cue.
/// </summary>
public class NearbyRuleTests
{
    static NearbyRuleTests() => Inline.Install();
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly string Row = ",0,0,0,grass,,,,,,,,,0,0,0,0";

    private static object? Call(object? page, string name, params object[] args) =>
        typeof(MainPage).GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length
            && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType()))).Invoke(page, args);
    private static object? Get(object? page, string name) => typeof(MainPage).GetField(name, Any)!.GetValue(page);
    private static void Set(object? page, string name, object? value) => typeof(MainPage).GetField(name, Any)!.SetValue(page, value);

    /// <summary>The page as the dispatcher sees it, with the lists these handlers fill.</summary>
    private static MainPage Page()
    {
        var page = (MainPage)RuntimeHelpers.GetUninitializedObject(typeof(MainPage));
        Set(page, "_mapEntities", new List<MapEntity>());
        Set(page, "_nearbyPlayers", new List<MapEntity>());
        Set(page, "chatMessages", new List<ChatMessage>());
        return page;
    }

    /// <summary>10×10 walkable with a wall at x=5 from y=1 to 8; the player at (2,2).</summary>
    private static void WalledMap()
    {
        MapManager.SetServerMapData("rules", "1", 10, 10, $"0,field,walkable,rect,1,10,1,10{Row};0,wall,wall,rect,5,5,1,8{Row}");
        MapManager.LoadMap("rules");
        PlayerController.SyncPosition(2, 2, 0);
    }

    [Fact]
    public void PathFindingGoesRoundWallsInSingleStepsWithoutCuttingCornersWithinItsLimit()
    {
        WalledMap();
        var path = (List<(int x, int y)>)Call(null, "findPathTo", 8, 2, 0.0, 40)!;
        var (x, y) = (2, 2);
        foreach (var step in path)
        {
            Assert.True(Math.Abs(step.x - x) <= 1 && Math.Abs(step.y - y) <= 1, $"jump to {step}");
            Assert.True(PlayerController.IsPathWalkable(step.x, step.y), $"through {step}");
            // A diagonal step needs both tiles beside it walkable.
            Assert.True(PlayerController.IsPathWalkable(step.x, y) && PlayerController.IsPathWalkable(x, step.y), $"corner cut at {step}");
            (x, y) = step;
        }
        Assert.Equal((8, 2), (x, y));
        Assert.Contains(path, s => s.y == 9);                                  // round the wall's end
        Assert.Null(Call(null, "findPathTo", 8, 2, 0.0, 5));                   // the depth limit
        Assert.Empty((List<(int x, int y)>)Call(null, "findPathTo", 3, 3, 2.0, 40)!); // already in range
        Assert.Null(Call(null, "findPathTo", 20, 2, 0.0, 40));                 // off the map
    }

    [Fact]
    public void TheBeaconBeepsFasterNearerIsOutOfReachBeyondTwentyAndStopsOnArrival()
    {
        WalledMap();
        var target = new MapEntity { Name = "wolf", X = 7, Y = 2 };
        Set(null, "_navTargetEntity", target);
        Set(null, "_beaconStartMap", MapManager.CurrentMapName);
        Set(null, "_beaconLoopCts", new CancellationTokenSource());
        try
        {
            Call(null, "UpdateSonarBeaconDistance");
            Assert.Equal(200.0, (double)Get(null, "_beaconIntervalMs")!);                     // 100 + 20 per tile
            Assert.False((bool)Get(null, "_isTargetOutOfReach")!);
            target.X = 30;
            Call(null, "UpdateSonarBeaconDistance");
            Assert.True((bool)Get(null, "_isTargetOutOfReach")!);                               // 28 away: out of reach
            Assert.Equal(660.0, (double)Get(null, "_beaconIntervalMs")!);
            target.X = 2;
            Call(null, "UpdateSonarBeaconDistance");
            Assert.Null(Get(null, "_navTargetEntity"));                                      // arrived: navigation ends
        }
        finally { Call(null, "StopNavigation", false); }
    }

    [Fact]
    public void EntityPacketsAddMoveUpdateAndRemoveEntitiesAndGroundItemLoops()
    {
        PlayerController.SyncPosition(2, 2, 0);
        var page = Page();
        var entities = (List<MapEntity>)Get(page, "_mapEntities")!;
        var ground = (Dictionary<string, MapEntity>)Get(null, "_activeGroundItems")!;
        Call(page, "DispatchPacket", "OBJECT_SEEN|coin|item|x|0|3|4|0");
        Call(page, "DispatchPacket", "OBJECT_SEEN|coin|item|x|0|3.5|4|0");
        var coin = Assert.Single(entities);
        Assert.Equal(3.5, coin.PX);
        Assert.Same(coin, ground["coin"]);
        Call(page, "DispatchPacket", "OBJECT_SEEN|wolf|monster|x|0|6|6|0");
        Call(page, "DispatchPacket", "MOV|wolf|40|red|1");
        Call(page, "DispatchPacket", "MOV|wolf");                                         // short: taken, nothing changes
        var wolf = entities.Single(e => e.Name == "wolf");
        Assert.Equal((40, "red", true), (wolf.HpPct, wolf.NameColor, wolf.IsEnemy));
        Call(page, "DispatchPacket", "CMP|wolf|30");
        Assert.Equal(30, wolf.HpPct);
        Call(page, "DispatchPacket", "ENTITYHEALTH|wolf|20|6|6");
        Assert.Equal(20, wolf.HpPct);
        Call(page, "DispatchPacket", "ENTITYDEAD|wolf|6|6|0");
        Assert.Equal(0, wolf.HpPct);
        Call(page, "DispatchPacket", "ENTITYREMOVED|coin|3|4|0");
        Assert.DoesNotContain(coin, entities);
        Assert.False(ground.ContainsKey("coin"));
        var soundPaths = (Dictionary<string, bool>)Get(null, "debugSoundPathCache")!;
        Call(page, "DispatchPacket", $"OBJECT_SEEN|{c.fx.bzt()}Rex@Bob|{c.fx.cad()}|x|0|4|4|0");
        Call(page, "DispatchPacket", $"OBJECT_SEEN|{c.fx.bzt()}Rex@Bob|{c.fx.cad()}|x|0|4|5|0");   // a pet's step: its own step sound is looked up
        Assert.Contains(soundPaths.Keys, path => path.Contains("rex") && path.Contains(c.fx.edg()));
    }

    [Theory]
    [InlineData(50, 0)]
    [InlineData(29, 1)]
    [InlineData(19, 2)]
    [InlineData(9, 3)]
    public void TheLowHealthCueFollowsTheStatsPacketByTenthsOfHealth(int hp, int level)
    {
        var page = Page();
        Set(page, "_lowHealthWarningEnabled", true);
        try
        {
            Call(page, "DispatchPacket", $"PLAYER_STATS|{hp}|100|10|10|10|10");
            Assert.Equal(level, (int)Get(page, "_lowHealthWarningLevel")!);
        }
        finally { PlayerController.Hp = PlayerController.MaxHp = 0; }
    }
}
