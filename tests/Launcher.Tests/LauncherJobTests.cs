// One test per launcher job, each through the launcher as Program starts it.
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Tests run one at a time, since LauncherRun turns off parallel runs for the assembly and every
/// test uses port 8080.
/// </summary>
public class LauncherJobTests
{
    /// <summary>
    /// Paths are relative to the install folder, the same form LauncherRun.Read and the manifest
    /// entries use.
    /// </summary>
    private const string Map = "GameData/data/map1.txt";
    private const string Sound = "GameData/sounds/step.ogg";
    /// <summary>
    /// Spoken both when nothing listens on the update port and when the server answers version.txt
    /// with 404, so several tests wait for this one prompt.
    /// </summary>
    private const string BlockedServer = "Could not reach the update server, so the game cannot open. Check your internet, then press Enter to try again or Escape to exit. If it still fails, contact us at help@desk.example. Press C to copy the email.";
    /// <summary>
    /// Spoken for a manifest whose signature fails and for a file that cannot be downloaded; in
    /// both cases the installed files and version.txt stay as they were.
    /// </summary>
    private const string UpdateFailed = "The update failed, so the game cannot open. Press Enter to try again or Escape to exit.";

    [Fact]
    public void StartSpeaksTheCheckAndAsksTheServersVersion()
    {
        // Nothing is published, so the served folder is empty and the version request gets a 404,
        // which the launcher treats like an unreachable server.
        using var run = new LauncherRun();
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid(BlockedServer), run.Transcript);
        // The check announcement is the first line spoken, before the failure prompt.
        Assert.Equal("Checking for update version.", run.Said[0]);
        Assert.Contains("GET /windows/version.txt 404", run.ServerLog.ToString());
    }

    [Fact]
    public void UpToDateStartsTheClientAndCloses()
    {
        using var run = new LauncherRun();
        // The same files are published and installed, so every local file matches the manifest.
        run.Current("1.0.0", true, Map, "map one");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid("Game is up to date. Launching game."), run.Transcript);
        Assert.True(run.Exited(), run.Transcript);
        Assert.True(run.ClientStarted(), run.Transcript);
        // No /files/ request shows that nothing is downloaded when version and files already
        // match.
        Assert.DoesNotContain("/files/", run.ServerLog.ToString());
    }

    [Fact]
    public void NewerVersionIsDownloadedInstalledAndStarted()
    {
        using var run = new LauncherRun();
        run.InstallGame(run.Game("1.0.0", true, Map, "map one"), "1.0.0");
        // Against 1.0.0 only the map text changed and the sound is new; the identical Client.exe
        // is not fetched.
        string game = run.Game("1.0.1", true, Map, "map one, version two", Sound, new string('s', 300000));
        // The running launcher is listed as it is, so no launcher update is fetched.
        Directory.CreateDirectory(Path.Combine(game, "Launcher"));
        File.Copy(Path.Combine(run.Install, "EvreVo.exe"), Path.Combine(game, "Launcher", "EvreVo.exe"));
        run.Publish(game, "1.0.1");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid("Update complete. Launching game."), run.Transcript);
        // Two files: the 20-byte map and the 300,000-byte sound, 300,020 bytes, which over
        // 1,048,576 bytes per MB rounds to 0.29.
        Assert.Contains("Found new version 1.0.1. Downloading 2 file(s), 0.29 MB.", run.Said);
        Assert.Contains("Downloaded 100 percent", run.Said);
        Assert.Contains("Download complete. Installing.", run.Said);
        Assert.True(run.Exited(), run.Transcript);
        Assert.True(run.ClientStarted(), run.Transcript);
        Assert.Equal("map one, version two", run.Read(Map));
        Assert.Equal(300000, run.Read(Sound).Length);
        // Both version.txt and the installed manifest name 1.0.1 once the update is in place.
        Assert.Equal("1.0.1", run.Read("version.txt"));
        Assert.StartsWith("version=1.0.1\n", run.Read("game_manifest.txt"));
    }

    [Fact]
    public void NewClientProgramIsRejectedWithoutWindowsSignatureCheck()
    {
        using var run = new LauncherRun();
        run.InstallGame(run.Game("1.0.0", true, Map, "map one"), "1.0.0");
        // withClient is false, but a Client.exe with other bytes is added by path, so the update
        // carries a changed client program.
        string game = run.Game("1.0.1", false, Map, "map two", "GameData/Client.exe", "a changed client");
        run.Publish(game, "1.0.1");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid("The update failed a security check, so the game cannot open. Press Enter to try again or Escape to exit."), run.Transcript);
        // Nothing was installed: the map and version.txt still hold the 1.0.0 content.
        Assert.Equal("map one", run.Read(Map));
        Assert.Equal("1.0.0", run.Read("version.txt"));
    }

    [Fact]
    public void MissingAndAlteredFilesAreRepaired()
    {
        using var run = new LauncherRun();
        run.Current("1.0.0", true, Map, "map one", Sound, "step");
        // Deleting one file and altering another leaves two files to repair at the unchanged
        // published version.
        File.Delete(Path.Combine(run.Install, Sound));
        File.WriteAllText(Path.Combine(run.Install, Map), "map 1!!");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid("Game files updated. Launching game."), run.Transcript);
        // The count covers both the missing sound and the altered map.
        Assert.Contains("Updating 2 game file(s).", run.Said);
        Assert.True(run.Exited(), run.Transcript);
        Assert.True(run.ClientStarted(), run.Transcript);
        Assert.Equal("map one", run.Read(Map));
        Assert.Equal("step", run.Read(Sound));
    }

    [Fact]
    public void UnreachableServer_CCopiesTheAddress_EnterRetriesOnceTheServerIsBack()
    {
        using var run = new LauncherRun();
        run.Current("1.0.0", true, Map, "map one");
        // Start comes before Serve, so nothing listens on the update port and the first check
        // fails.
        run.Start();
        Assert.True(run.WaitSaid(BlockedServer), run.Transcript);
        // c is an X keysym; the launcher copies the support address and speaks that it did.
        run.Key("c");
        Assert.True(run.WaitSaid("Copied help@desk.example"), run.Transcript);
        // Starting the server only now shows that Return runs the check again instead of repeating
        // the old failure.
        run.Serve();
        run.Key("Return");
        Assert.True(run.WaitSaid("Game is up to date. Launching game."), run.Transcript);
        Assert.True(run.Exited(), run.Transcript);
        Assert.True(run.ClientStarted(), run.Transcript);
    }

    [Fact]
    public void BadSignatureRefusesTheUpdate_EscapeExits()
    {
        using var run = new LauncherRun();
        run.InstallGame(run.Game("1.0.0", true, Map, "map one"), "1.0.0");
        run.Publish(run.Game("1.0.1", true, Map, "map two"), "1.0.1");
        // Build signed the manifest before this extra newline, so the served bytes no longer match
        // their signature.
        File.AppendAllText(Path.Combine(run.Served, "windows", "game_manifest.txt"), "\n");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid(UpdateFailed), run.Transcript);
        run.Key("Escape");
        Assert.True(run.Exited(), run.Transcript);
        // One second is enough because the mark is expected never to appear.
        Assert.False(run.ClientStarted(1));
        Assert.Equal("map one", run.Read(Map));
        Assert.Equal("1.0.0", run.Read("version.txt"));
    }

    [Fact]
    public void FailedDownloadRefusesTheUpdate_EnterRetriesOnceTheFileIsServed()
    {
        using var run = new LauncherRun();
        run.InstallGame(run.Game("1.0.0", true, Map, "map one"), "1.0.0");
        run.Publish(run.Game("1.0.1", true, Map, "map two"), "1.0.1");
        // Served files are named by the lowercase SHA-256 hex of their content, so this is the new
        // map's download path.
        string served = run.ServedFile("map two");
        File.Move(served, served + ".away");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid(UpdateFailed), run.Transcript);
        Assert.Equal("1.0.0", run.Read("version.txt"));
        // Putting the file back before Return shows the retry downloads it and completes the
        // update.
        File.Move(served + ".away", served);
        run.Key("Return");
        Assert.True(run.WaitSaid("Update complete. Launching game."), run.Transcript);
        Assert.True(run.Exited(), run.Transcript);
        Assert.Equal("map two", run.Read(Map));
    }

    [Fact]
    public void MissingClientIsReported_EscapeExits()
    {
        using var run = new LauncherRun();
        // Neither the published nor the installed game has Client.exe, so repair has no source for
        // it.
        run.Current("1.0.0", false, Map, "map one");
        run.Serve();
        run.Start();
        Assert.True(run.WaitSaid("Client.exe is missing and could not be repaired. Please download the full game again."), run.Transcript);
        run.Key("Escape");
        Assert.True(run.Exited(), run.Transcript);
    }

    [Fact]
    public void StatusesGoThroughNvdaWhenItRuns()
    {
        using var run = new LauncherRun();
        // With the controller DLL in GameData the launcher speaks through it, and those lines are
        // printed with an nvda: prefix.
        File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "nvda", "nvdaControllerClient64.dll"), Path.Combine(run.Install, "GameData", "nvdaControllerClient64.dll"));
        run.Start();
        Assert.True(run.WaitSaid(BlockedServer, voice: "nvda: "), run.Transcript);
        Assert.Equal("Checking for update version.", run.Spoken("nvda: ")[0]);
        // No say: line appears, so each status goes to one voice only.
        Assert.Empty(run.Said);
    }

    [Fact]
    public void UpAndDownSpeakTheStatusAndProgressAgain()
    {
        using var run = new LauncherRun();
        // A server that takes the connection and never answers keeps the check going.
        var silent = new TcpListener(IPAddress.Loopback, 8080);
        silent.Start();
        try
        {
            run.Start();
            Assert.True(run.WaitSaid("Checking for update version."), run.Transcript);
            // The window may not be mapped yet when the first status is spoken.
            for (int i = 0; i < 8 && !run.WaitSaid("Checking for update version.. 0.00 MB / 0.00 MB (0%)", 1); i++) run.Key("Up");
            // The repeated status adds a progress part, which reads zero while no bytes have
            // arrived.
            Assert.Contains("Checking for update version.. 0.00 MB / 0.00 MB (0%)", run.Said);
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public void ThaiTexts_LegacyAddressRewritten_LeftoversCleaned()
    {
        // No server is started; only the work the launcher does at start-up is checked.
        using var run = new LauncherRun("{\"Language\":\"th\",\"ServerIP\":\"10.159.34.25\",\"Volume\":3}");
        string[] leftovers = { "update_staging/x", "repair_staging/y", "Launcher.pdb", "GameData/obfuscar.xml", "game_update_1.zip", "update_manifest.txt", "update_manifest.sig" };
        foreach (var f in leftovers) LauncherRun.Write(Path.Combine(run.Install, f), "old");
        run.Start();
        // The first status comes out in Thai, so the Language setting is read.
        Assert.True(run.WaitSaid("กำลังตรวจสอบหาเวอร์ชั่นอัปเดต"), run.Transcript);
        var config = run.Read("config.json");
        // The config is rewritten indented with a space after each colon; the server address
        // changes while Volume and Language are kept.
        Assert.Contains("\"ServerIP\": \"play.example\"", config);
        Assert.Contains("\"Volume\": 3", config);
        Assert.Contains("\"Language\": \"th\"", config);
        foreach (var f in leftovers) Assert.False(File.Exists(Path.Combine(run.Install, f)), f);
        // The emptied staging folder is removed as well, not only the file in it.
        Assert.False(Directory.Exists(Path.Combine(run.Install, "update_staging")));
    }
}
