namespace Client.Tests;

/// <summary>Keys typed into the host reach the title menu and, in the world, InputManager.</summary>
public sealed class KeysTests : IDisposable
{
    private readonly HostRun run = new();

    public void Dispose() => run.Dispose();

    [Fact]
    public void TitleMenuArrowsAndEnterThenGameBindingsModifiersRepeatAndEscapeHeldExits()
    {
        run.Serve("login => fx.dpx|Ann");
        // Map is rebound from M to N (78) in the saved preferences.
        Directory.CreateDirectory(Path.Combine(run.AppRoot, "Settings"));
        File.WriteAllText(Path.Combine(run.AppRoot, "Settings", "preferences.dat"), """{"":{"KeyBinding_Map":"78"}}""");
        string map = c.fx.cjw(), escapeMenu = "Game menu";

        var (said, took) = run.Run([
            .. HostRun.Connected, "Down", "Down", "Up", "Up", .. HostRun.LogInAndPlay[HostRun.Connected.Length..],
            "M", "Shift+N", "Ctrl+N", "wait 300",      // the old key and other modifiers: nothing
            "hold N 1500", "wait 300", "N", "wait 300", // opens once while held (repeats ignored), then closes
            "Escape", "until " + escapeMenu, "wait 3500", // a short press opens the escape menu and does not quit
            "hold Escape 4500", "wait 8000", "N", "wait 500"]);

        Assert.Equal(["Main menu, Log in", "Create account", "Forgot password", "Create account", "Log in"],
            said.Where(s => s != "Connected to the server").Take(5));
        var inGame = said.SkipWhile(s => s != "Press F1 for help").Skip(1).ToList();
        Assert.Equal(map, inGame[0].Split(',')[0]);
        Assert.Equal([escapeMenu, escapeMenu], inGame.Skip(1).Select(s => s.Split(',')[0]));
        Assert.Equal(3, inGame.Count);
        Assert.True(took - run.Reached < TimeSpan.FromSeconds(11), $"ran {took - run.Reached} after the escape menu: still running after Escape was held 3 s");
    }
}
