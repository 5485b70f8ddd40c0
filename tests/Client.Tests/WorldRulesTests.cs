using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Client.Tests;

/// <summary>
/// The rules the sound, map and movement jobs rest on, in the client's own classes: the map data the server
/// sends, Move's wall/door/warp/lock/edge/slide branches, the facing turns, and the OpenAL engine
/// decoding and playing a file (OpenAL Soft's null output when the machine has no sound card).
/// </summary>
public class WorldRulesTests
{
    static WorldRulesTests() => Inline.Install();

    // z,name,type,shape,minX,maxX,minY,maxY,cx,cy,r,footstep,wall,door,ambDay,ambNight,beacon,range,pitch,map,tx,ty,tz,lock[,th,en]
    private static string Row(string name, string type, int x1, int x2, int y1, int y2, int lockId = 0, string shape = "rect", int cx = 0, int cy = 0, int r = 0, string en = "") =>
        $"0,{name},{type},{shape},{x1},{x2},{y1},{y2},{cx},{cy},{r},,,,,,,,,,0,0,0,{lockId}{(en == "" ? "" : ",," + en)}";

    private static readonly string Town = string.Join(";",
        Row("square", "walkable", 1, 10, 1, 4, en: "Town square"),
        Row("garden", "walkable", 1, 10, 6, 10),
        Row("fence", "wall", 1, 10, 5, 5),
        Row("gate", "door", 3, 3, 5, 5),
        Row("cellar", "warp", 8, 8, 8, 8, lockId: 7),
        Row("pond", "walkable", 1, 10, 1, 10, shape: "circle", cx: 9, cy: 2, r: 0).Replace(",walkable,", ",fountain,"), // unknown type: a beacon
        "0,short,wall,rect,1,1,1,1");                                                                                 // under 24 columns: skipped

    private static List<MoveResult> Enter(int x, int y)
    {
        MapManager.UnlockedZones.Clear();
        MapManager.SetServerMapData("Town", "1", 10, 10, Town);
        MapManager.LoadMap("town");
        PlayerController.SyncPosition(x, y, 0);
        PlayerController.ResetCollisionState();
        var steps = new List<MoveResult>();
        PlayerController.OnPlayerStepped += (_, r) => steps.Add(r);
        return steps;
    }

    [Fact]
    public void MapDataRowsBecomeZonesAndTheLastRowWins()
    {
        Enter(1, 1);
        Assert.Equal((10, 10), (MapManager.MapWidth, MapManager.MapHeight));
        Assert.Equal(5, MapManager.Zones.Count);                 // the short row is dropped, the unknown type is a beacon
        Assert.Equal("pond", Assert.Single(MapManager.Beacons).Name);
        Assert.Equal(ZoneType.Door, MapManager.CheckCollision(3, 5, 0).Type);   // the gate overrides the fence
        Assert.Equal(ZoneType.Wall, MapManager.CheckCollision(4, 5, 0).Type);
        Assert.Null(MapManager.CheckCollision(3, 5, 1));                       // another floor
        Assert.Equal("Town square", MapManager.ZoneDisplayName(MapManager.CheckCollision(2, 2, 0)));
        Assert.True(MapManager.IsLockedWarp(MapManager.CheckCollision(8, 8, 0)));
        MapManager.UnlockedZones.Add(7);
        Assert.False(MapManager.IsLockedWarp(MapManager.CheckCollision(8, 8, 0)));
        var bounds = new MapZone("ring", 0, 0, 0, 0, 0, 0, ZoneType.CircleBoundsWall) { IsCircle = true, CX = 5, CY = 5, R = 2 };
        Assert.False(bounds.Contains(5, 6, 0));                                // a bounds circle holds what lies outside it
        Assert.True(bounds.Contains(5, 8, 0));
    }

    [Fact]
    public void MoveBlocksAtWallsEdgesAndLockedWarpsAndPassesDoorsAndOpenWarps()
    {
        var steps = Enter(3, 4);
        PlayerController.AutoStep(0, 1);                          // through the gate
        Assert.Equal((3, 5), (PlayerController.X, PlayerController.Y));
        Assert.Equal(ZoneType.Door, steps[^1].Zone.Type);
        PlayerController.AutoStep(1, 0);                          // along the fence: blocked, first bump
        Assert.False(steps[^1].IsSuccess);
        Assert.True(steps[^1].IsFirstCollision);
        PlayerController.AutoStep(1, 0);                          // the same wall again: no new bump
        Assert.False(steps[^1].IsFirstCollision);
        PlayerController.SyncPosition(5, 4, 0);
        PlayerController.AutoStep(1, 1);                          // diagonal into the fence slides along it (X first)
        Assert.True(steps[^1].IsWallSliding);
        Assert.Equal((6, 4), (PlayerController.X, PlayerController.Y));

        PlayerController.SyncPosition(8, 7, 0);
        PlayerController.AutoStep(0, 1);                          // the cellar is locked (lock 7)
        Assert.Equal((8, 7), (PlayerController.X, PlayerController.Y));
        MapManager.UnlockedZones.Add(7);
        PlayerController.AutoStep(0, 1);
        Assert.Equal((8, 8), (PlayerController.X, PlayerController.Y));

        PlayerController.SyncPosition(1, 9, 0);
        PlayerController.AutoStep(-1, 0);                         // off the map's west edge
        Assert.True(steps[^1].IsEdgeCollision);
        Assert.Equal(1, PlayerController.X);

        // an edge bump sounds the border wall beside it, not the first one listed
        MapManager.SetServerMapData("Edge", "1", 10, 10, "0,west,wall,rect,1,1,1,10,0,0,0,,west.ogg,,,,,,,,0,0,0,0;0,north,wall,rect,1,10,1,1,0,0,0,,north.ogg,,,,,,,,0,0,0,0");
        MapManager.LoadMap("edge");
        Assert.Equal("north.ogg", MapManager.EdgeWallSound(5, 0, 0));
        Assert.Equal("west.ogg", MapManager.EdgeWallSound(0, 5, 0));
    }

    [Fact]
    public void TurnsSnapTo45DegreeStepsAndMovesFollowTheFacing()
    {
        var snap = typeof(MainPage).GetMethod("SnapFacingAngle", BindingFlags.Static | BindingFlags.NonPublic)!;
        Assert.Equal(45f, snap.Invoke(null, [0f, 1]));
        Assert.Equal(315f, snap.Invoke(null, [0f, -1]));           // wraps below 0
        Assert.Equal(45f, snap.Invoke(null, [30f, 1]));            // an off-grid angle goes to the next boundary
        Assert.Equal(0f, snap.Invoke(null, [30f, -1]));
        Assert.Equal((0, 1), PlayerController.GetDirectionVector(0));     // forward at 0° is +Y
        Assert.Equal((1, 0), PlayerController.GetDirectionVector(90));
        Assert.Equal((-1, -1), PlayerController.GetDirectionVector(225));
        Assert.Equal(c.fx.fap(), DirectionAt(90));

        Enter(5, 3);
        PlayerController.FacingAngle = 90;
        InputManager.IsGameMode = true;
        Thread.Sleep(300);                                        // the step gate an earlier move reserved
        InputManager.ActiveKeys.Add(Windows.System.VirtualKey.Up);
        try { PlayerController.ForceImmediateMoveCheck(); }      // a held arrow walks forward, as W does
        finally { InputManager.ActiveKeys.Clear(); InputManager.IsGameMode = false; PlayerController.FacingAngle = 0; }
        Assert.Equal((6, 3), (PlayerController.X, PlayerController.Y));
    }

    [Fact]
    public void SoundsFromSoundPacksAndThePackageDecodeScrambledOrPlainAndPlayThroughOpenAL()
    {
        using var data = new AppData();
        setenv("ALSOFT_DRIVERS", "null", 0);                  // no sound card here: OpenAL Soft's null output
        AudioManager.Initialize();
        byte[] ogg = File.ReadAllBytes(Path.Combine(ConnectionTests.Repo, "tests/Client.Tests/silence.ogg"));
        string packs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoundPacks", "sfx");
        Directory.CreateDirectory(packs);
        File.WriteAllBytes(Path.Combine(packs, "hum.ogg"), ogg.Select(b => (byte)(b ^ 0x8A)).ToArray());   // the code's scrambled form
        File.WriteAllBytes(Path.Combine(data.Dir, "tick.ogg"), ogg);
        File.WriteAllBytes(Path.Combine(packs, "wall.ogg"), ogg);
        File.WriteAllBytes(Path.Combine(packs, "broken.ogg"), [1, 2, 3]);
        try
        {
            AudioManager.Play2D("sfx/hum.ogg", 0.5f, loop: true, SoundGroup.Ambience);
            Assert.True(SpinWait.SpinUntil(() => AudioManager.IsSoundPlaying("sfx/hum.ogg"), 5000));   // an AL source plays it
            AudioManager.StopSound("sfx/hum.ogg");
            Assert.False(AudioManager.IsSoundPlaying("sfx/hum.ogg"));
            Assert.True(AudioManager.LoadSoundAsync(Path.Combine(data.Dir, "tick.ogg")).Result);     // the package file
            Assert.False(AudioManager.LoadSoundAsync("sfx/broken.ogg").Result);                      // not Ogg: nothing plays
            AudioManager.SfxVolume = 0.4f;
            Assert.Equal(0.4f, Preferences.Default.Get("SfxVolume", 1f));                           // a group volume is kept

            AudioController.Initialize();                        // as the page does at start
            Enter(1, 9);
            PlayerController.AutoStep(-1, 0);                     // an edge with no edge wall: the plain wall sound
            Assert.True(SpinWait.SpinUntil(() => AudioManager.HasSound("sfx/wall.ogg"), 5000));
        }
        finally { Directory.Delete(Path.GetDirectoryName(packs)!, true); AudioManager.SfxVolume = 1f; }
    }

    [Fact]
    public void NpcVoicesGreetAndBidFarewellAtTheRadiusAndTalkPicksTheNpcInRange()
    {
        using var data = new AppData();
        setenv("ALSOFT_DRIVERS", "null", 0);
        AudioManager.Initialize();
        var npc = PlayerController.NPCs[0];
        string packs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoundPacks");
        Directory.CreateDirectory(packs);
        byte[] ogg = File.ReadAllBytes(Path.Combine(ConnectionTests.Repo, "tests/Client.Tests/silence.ogg"));
        File.WriteAllBytes(Path.Combine(packs, npc.GreetSound), ogg);
        File.WriteAllBytes(Path.Combine(packs, npc.FarewellSound), ogg);
        try
        {
            MapManager.SetServerMapData(npc.Map, "1", 500, 500, Row("plaza", "walkable", 200, 300, 200, 300));
            MapManager.LoadMap(npc.Map);
            PlayerController.ResetNpcProximity();
            PlayerController.SyncPosition(npc.X, npc.Y - 7, 0);   // out of range: no voice
            PlayerController.InteractWithNPC();
            Assert.Equal(LangManager.Get(c.fx.faw()), ScreenReader.LastSpokenText);
            PlayerController.AutoStep(0, 1);
            PlayerController.AutoStep(0, 1);                      // 5 tiles away: the greeting
            Assert.True(SpinWait.SpinUntil(() => AudioManager.HasSound(npc.GreetSound), 5000));
            PlayerController.InteractWithNPC();                   // talk to the one in range
            Assert.Equal(LangManager.Get(c.fx.fav()) + c.fx.bqo() + LangManager.Get(npc.Name), ScreenReader.LastSpokenText);
            PlayerController.AutoStep(0, -1);                     // leaving: the farewell
            Assert.True(SpinWait.SpinUntil(() => AudioManager.HasSound(npc.FarewellSound), 5000));
        }
        finally { Directory.Delete(packs, true); PlayerController.ResetNpcProximity(); }
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static string DirectionAt(float angle)
    {
        float old = PlayerController.FacingAngle;
        PlayerController.FacingAngle = angle;
        try { return PlayerController.GetFacingDirectionString(); }
        finally { PlayerController.FacingAngle = old; }
    }
}

/// <summary>
/// What the host gives the app, kept in the test process: MainThread work runs at once on the
/// calling thread (no UI loop here) and preferences live in memory.
/// </summary>
internal sealed class Inline : IPreferences
{
    public static void Install()
    {
        var inline = new Inline();
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [(Func<bool>)(() => true), (Action<Action>)(a => a())]);
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [inline]);
    }

    private readonly Dictionary<string, object?> values = new();
    public bool ContainsKey(string key, string? sharedName = null) => values.ContainsKey(key);
    public void Remove(string key, string? sharedName = null) => values.Remove(key);
    public void Clear(string? sharedName = null) => values.Clear();
    public void Set<T>(string key, T value, string? sharedName = null) => values[key] = value;
    public T Get<T>(string key, T defaultValue, string? sharedName = null) => values.TryGetValue(key, out var v) ? (T)v! : defaultValue;
}
