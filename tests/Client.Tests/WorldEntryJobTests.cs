namespace Client.Tests;

// The sound, map, movement and world-entry jobs through the client as the host starts it (HostRun, WorldSession).

public class AudioJobTest
{
    [Fact]
    public void TitleSoundsDecodeFromSoundPacksAndThePackageAndPlay()
    {
        using var run = new HostRun();
        byte[] ogg = File.ReadAllBytes(Path.Combine(HostRun.Repo, "tests/Client.Tests/silence.ogg"));
        Directory.CreateDirectory(Path.Combine(run.Client, "SoundPacks"));
        // The file in SoundPacks is stored with every byte XOR-ed with 0x8A, while the one in the
        // package is plain; both have to decode.
        File.WriteAllBytes(Path.Combine(run.Client, "SoundPacks", "buy.wav"), ogg.Select(b => (byte)(b ^ 0x8A)).ToArray()); // scrambled
        File.WriteAllBytes(Path.Combine(run.Client, "menu_theme.mp3"), ogg);                                             // in the package
        // OpenAL Soft uses its null backend, so no audio device is needed; the finally resets it
        // for the other tests in the process.
        Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
        try { run.Run([.. HostRun.Started, "Down", "wait 700", "Up", "wait 700"]); }
        finally { Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", null); }
        // A decoded buffer handed to an OpenAL source (the second pass of Play2D, once loaded).
        Assert.Contains("Play2D requested async memory buffer clone: 'menu_theme.mp3' | Vol: 0.7 | Loop: False | Group: Music", run.Log);
        Assert.Contains("Play2D requested async memory buffer clone: 'buy.wav'", run.Log);
    }
}

public class WorldAndMovementJobTest
{
    // z,name,type,shape,minX,maxX,minY,maxY,cx,cy,r,footstep,wall,door,ambDay,ambNight,beacon,range,pitch,map,tx,ty,tz,lock,th,en
    private const string Town = "O.mj|town|1|20|20|" +
        "0,square,walkable,rect,1,20,1,7,0,0,0,,,,,,,,,,0,0,0,0,,Town square;" +
        "0,garden,walkable,rect,1,20,9,20,0,0,0,,,,,,,,,,0,0,0,0,,Garden;" +
        "0,fence,wall,rect,1,20,8,8,0,0,0,,sfx/wall.ogg,,,,,,,,0,0,0,0,,Fence;" +
        "0,gate,door,rect,5,5,8,8,0,0,0,,,sfx/door.ogg,,,,,,,0,0,0,0,,Gate;" +
        "0,cellar,warp,rect,5,5,11,11,0,0,0,,,,,,,,,fields,2,2,0,7,,Cellar stairs";

    [Fact]
    public void SpawnWalkBumpTurnCrossTheGateHitALockedWarpThenWarp()
    {
        // Both replies answer the step onto the cellar tile at (5,11).
        using var s = new WorldSession("fx.fax5|11|0 => O.mj|fields|1|30|30|0,meadow,walkable,rect,1,30,1,30,0,0,0,,,,,,,,,,0,0,0,0,,Meadow\n" +
                                       "fx.fax5|11|0 => O.ml|2|2|0|fields|O.nl|9\n");
        s.Push(Town);
        s.Push("O.ml|3|6|0|town|O.nl|4");
        s.Said("Town square");                                   // spawned: the zone is spoken
        // The position packet echoes the sequence 4 given by the server's position packet.
        Assert.Equal("fx.fax3|6|0|3|6|4", s.Got("fx.fax3|6"));   // and the position sent with the server's sequence
        s.Key("W");
        Assert.Equal("fx.fax3|7|0|3|7|4", s.Got("fx.fax"));
        foreach (var key in new[] { "wait 300", "W", "Shift+D", "Shift+D", "wait 300", "Up" }) s.Key(key);   // bump the fence, face east, walk
        Assert.Equal("fx.fax4|7|0|4|7|4", s.Got("fx.fax"));      // the bump moved nothing
        // From (4,7), Up reaches (5,7); turning back north, W steps onto the gate at (5,8), then
        // the garden at (5,9), then the cellar at (5,11).
        foreach (var key in new[] { "wait 300", "Up", "Shift+A", "Shift+A", "wait 300", "W" }) s.Key(key);
        s.Said("Gate");
        foreach (var key in new[] { "wait 300", "W" }) s.Key(key);
        s.Said("Garden");
        foreach (var key in new[] { "wait 300", "W", "wait 300", "W" }) s.Key(key);
        s.Said("This passage is locked");                        // lock 7
        // Once lock 7 is pushed, the same step onto the cellar warps.
        s.Push("O.vt|7");
        s.Sync();
        foreach (var key in new[] { "wait 300", "W" }) s.Key(key);
        s.Said("Meadow");                                        // through the warp: the server moves the player
        s.Said("map_fields");
        // The sequence is now 9, taken from the server's new position.
        Assert.Equal("fx.fax2|2|0|2|2|9", s.Got("fx.fax2"));
    }
}

public class DayPhaseJobTest
{
    [Fact]
    public void TheZonesDayAmbienceLoopsAndTheServersNightPhaseSwapsInItsNightClip()
    {
        using var s = new WorldSession("");
        byte[] ogg = File.ReadAllBytes(Path.Combine(HostRun.Repo, "tests/Client.Tests/silence.ogg"));
        Directory.CreateDirectory(Path.Combine(s.Client, "SoundPacks", "amb"));
        foreach (var clip in new[] { "day", "night", "loft", "loftnight" }) File.WriteAllBytes(Path.Combine(s.Client, "SoundPacks", "amb", clip + ".ogg"), ogg);
        // Both zones cover the same rectangle on floors 0 and 1, so the player's floor alone picks
        // the clip.
        s.Push("O.mj|town|1|20|20|0,square,walkable,rect,1,20,1,20,0,0,0,,,,amb/day.ogg,amb/night.ogg,,,,,0,0,0,0,,Square;1,loft,walkable,rect,1,20,1,20,0,0,0,,,,amb/loft.ogg,amb/loftnight.ogg,,,,,0,0,0,0,,Loft");
        s.Push("O.ml|3|3|0|town");
        s.Said("Square");
        s.Logged("'amb/day.ogg' | Vol: 0.6 | Loop: True | Group: Ambience");
        s.Push("DAY_PHASE|fx.fal");
        s.Logged("'amb/night.ogg' | Vol: 0.6 | Loop: True | Group: Ambience");
        // The night phase is kept across the floor change, so the loft's night clip plays at once.
        s.Push("O.ml|3|3|1|town");                               // up to the loft: the next phase is the loft's
        s.Logged("'amb/loftnight.ogg' | Vol: 0.6 | Loop: True | Group: Ambience");
        s.Push("DAY_PHASE|day");
        s.Logged("'amb/loft.ogg' | Vol: 0.6 | Loop: True | Group: Ambience");
    }
}

public class WhereAmIJobTest
{
    [Fact]
    public void PositionFacingStatusAndTheLocationAfterATeleport()
    {
        using var s = new WorldSession("");
        s.Key("C");
        // Every session starts at (10,10) on floor 0 of map1.
        s.Said("10, 10, 0, Floor, map_map1");
        s.Key("V");
        s.Said("Facing: dir_fx.fan (0, degrees)");
        // Each Shift+D turns 45 degrees.
        s.Key("Shift+D");
        s.Key("V");
        s.Said("Facing: dir_fx.fao (45, degrees)");
        s.Push("O.pb|Knight|5|80|100|20|30|10|12");
        s.Sync();
        s.Key("R");
        s.Said("HP 80 of 100, MP 20 of 30, SP 10 of 12");
        // The readout must follow a teleport even when the map stays the same.
        s.Push("O.ml|20|25|0|map1|O.nl");                        // a teleport on the same map
        s.Said("map_map1");
        s.Key("C");
        s.Said("20, 25, 0, Floor, map_map1");
    }
}

public class NpcJobTest
{
    [Fact]
    public void NpcTilesBlockAndNpcDialogsAreSpoken()
    {
        using var s = new WorldSession("");
        // The keeper's npc tile at (10,11) is directly ahead, so W leaves the player at (10,10).
        s.Push("O.mj|map1|2|40|40|0,field,walkable,rect,1,40,1,40,0,0,0,,,,,,,,,,0,0,0,0;0,keeper,npc,rect,10,10,11,11,0,0,0,,,,,,,,,,0,0,0,0,,Keeper");
        s.Sync();
        s.Key("W");                                              // the keeper stands in front
        s.Key("C");
        s.Said("10, 10, 0");
        s.Push("DIALOG|NOTICE|The keeper nods");
        s.Said("The keeper nods");
        // A dialog with fewer than three fields is dropped, so the next line spoken is the later
        // notice.
        s.Push("DIALOG|NOTICE");                                 // too short: not a dialog
        s.Push("DIALOG|NOTICE|Come back at night");
        Assert.Equal("Come back at night", s.Said("night"));
        s.Push("DIALOG|OPEN_MENU_ID|x|INVENTORY|0");             // a dialog that opens a menu by its id
        s.Said("O.da");
    }
}
