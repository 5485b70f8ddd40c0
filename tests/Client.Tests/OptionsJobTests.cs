using System.Reflection;
using Microsoft.Maui.Storage;

namespace Client.Tests;

// The options job and the escape menu and quit job through the client as the host starts it, and
// the key-binding rules they rest on.

public sealed class OptionsJobTests : IDisposable
{
    private readonly HostRun run = new();

    public void Dispose() => run.Dispose();

    private static readonly string[] Map =
    [
        "login => fx.dpx|Ann",
        "BeginGame => O.mj|map1|1|40|40|0,field,walkable,rect,1,40,1,40,0,0,0,grass,,,,,,,,,0,0,0,0",
        "BeginGame => O.ml|10|10|0|map1",
    ];

    // Escape, then the escape menu's config row: the options menu.
    private static readonly string[] Options = ["Escape", "wait 300", "Down", "Down", "Down", "Down", "Enter", "wait 300"];

    [Fact]
    public void VolumeChatSpeechAndTwoRebindsOneRefusedPersistAndTakeEffect()
    {
        // Bob speaks at spawn; Cat once the player has stepped north (after speech was turned off).
        run.Serve([.. Map, "fx.fax10|10 => fx.dqo|Bob|before", "fx.fax10|11 => fx.dqo|Cat|after"]);
        var (said, _) = run.Run([.. HostRun.LogInAndPlay, "wait 300", .. Options,
            "Enter", "Left", "Escape",                                               // music 100% -> 95%
            "Down", "Enter", .. Enumerable.Repeat("Down", 7), "Left", "Escape",      // speech for room chat off
            "Down", "Down", "Down", "Down", "Enter", .. Enumerable.Repeat("Down", 12),
            "Enter", "N", "wait 300", "Down", "Enter", "N", "wait 300",              // Position -> N; Facing -> N refused
            "Escape", "Escape", "Escape", "wait 300", "W", "wait 500", "N", "wait 300", "Shift+F5", "wait 300"]);   // music 94%
        Assert.Contains("95 percent", said);
        Assert.Contains("\"MusicVolume\":\"0.94\"", File.ReadAllText(Path.Combine(run.AppRoot, "Settings", "preferences.dat")));
        Assert.Contains(said, s => s.StartsWith("Bob"));
        Assert.Contains("Speech for room chat - off", said);
        Assert.Contains("Key saved", said);
        Assert.Contains("Position, N", said);
        Assert.Contains("N is already used for Position", said);
        Assert.Contains("10, 11, 0, Floor, map_map1", said);                      // W stepped (Cat's line came), N spoke
        Assert.DoesNotContain(said, s => s.StartsWith("Cat"));

        // Read back at the next start: no speech for Bob; C does nothing, N speaks the position;
        // reset all puts C back.
        (said, _) = run.Run([.. HostRun.LogInAndPlay, "wait 300", "C", "wait 300", "Escape", "wait 300", "Escape", "N", "wait 300",
            .. Options, "Down", "Down", "Down", "Down", "Enter", "Up", "Up", "Enter", "wait 200", "Enter", "wait 300",
            "Escape", "Escape", "Escape", "wait 300", "C", "wait 300"]);
        Assert.DoesNotContain(said, s => s.StartsWith("Bob"));
        int menu = said.IndexOf("Game menu, Resume");
        Assert.Equal([menu + 1, said.Count - 1], Enumerable.Range(0, said.Count).Where(i => said[i].StartsWith("10, 10, 0")));
        Assert.Contains("All keys reset", said);
    }

    [Fact]
    public void EscapeMenuClosesResumesShowsRulesLogsOutToTheTitleAndQuitEndsTheProgram()
    {
        run.Serve([.. Map, "Logout => TIK|9"]);
        var (said, took) = run.Run([.. HostRun.LogInAndPlay, "wait 300",
            "Escape", "wait 300", "Escape", "C", "wait 300",                   // opens, closes: C reaches the game
            "Escape", "wait 300", "Enter", "C", "wait 300",                    // resume
            "Escape", "wait 300", "Down", "Enter", "wait 300", "Escape", "wait 300",   // rules, back
            "Down", "Down", "Down", "Enter", "wait 2000",                      // back to title
            "Down", "Down", "Down", "Down", "Down", "Enter", "wait 20000"]);    // exit
        // In the world (the zone and the greeting may come in either order).
        var after = said.SkipWhile(s => s != "Press F1 for help").Skip(1).Where(s => s != "Floor" && s != "map_map1").ToList();
        Assert.Equal(["Game menu, Resume", "10, 10, 0, Floor, map_map1", "Game menu, Resume", "10, 10, 0, Floor, map_map1",
            "Game menu, Resume", "Rules", "Rules, Be kind to other players", "Game menu, Resume",
            "Rules", "Contact the developers", "Back to title", "Logging out", "9 seconds left", "Logged out", "Main menu, Log in"], after.Take(15));
        Assert.Equal("Exiting", after.Last());
        Assert.True(took < TimeSpan.FromSeconds(20), $"ran {took}: Exit did not end the program");
    }
}

/// <summary>The controls menu's rules: restricted keys, keys another action holds, one preference name.</summary>
public class KeyBindingRuleTests
{
    static KeyBindingRuleTests() => Inline.Install();

    private static string? Conflict(string action, int key) =>
        (string?)typeof(MainPage).GetMethod("GetBindingConflict", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [action, key]);

    [Fact]
    public void EscapeEnterAndTheArrowsAreReservedAndAKeyAnotherActionHoldsIsRefused()
    {
        Assert.Equal("Esc is reserved", Conflict("move_up", 0x1B));
        Assert.Equal("Shift+Esc is reserved", Conflict("move_up", InputManager.ShiftFlag | 0x1B));
        Assert.Equal("Enter is reserved", Conflict("map", 0x0D));
        Assert.Equal("Left is reserved", Conflict("map", 0x25));
        Assert.Equal("S is already used for Move back", Conflict("move_up", 'S'));
        Assert.Null(Conflict("move_up", 'W'));                                 // its own key
        Assert.Null(Conflict("move_up", InputManager.ShiftFlag | 'W'));        // Shift+W is free
        // The unmodified chat key (Tab) also takes its Shift form.
        Assert.Equal("Shift+Tab is already used for Chat", Conflict("help", InputManager.ShiftFlag | 0x09));
    }

    [Fact]
    public void TheMenuAndInputManagerStoreABindingUnderOneName()
    {
        InputManager.SetCombinedBinding("move_up", 'N');
        try
        {
            Assert.Equal('N', Preferences.Default.Get("KeyBinding_MoveUp", 0));
            Assert.Equal('N', InputManager.GetCombinedBinding("MoveUp", 'W'));
            Assert.Equal("N is already used for Move forward", Conflict("camera_left", 'N'));
        }
        finally { Preferences.Default.Remove("KeyBinding_MoveUp"); }
        Assert.Equal("Backspace", InputManager.GetKeyName(0x08));
    }
}
