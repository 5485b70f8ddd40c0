namespace Client.Tests;

/// <summary>The client starts in the host stand-in as the README says.</summary>
public sealed class StartTests : IDisposable
{
    private readonly HostRun run = new();

    public void Dispose() => run.Dispose();

    [Fact]
    public void StartLogsKeepsThePreviousLogSpeaksTheTitleMenuRestoresTheUpdateAndMigratesOnce()
    {
        // The log from the previous run must move to client_last.log, not be overwritten.
        File.WriteAllText(Path.Combine(run.Root, "client.log"), "previous run");
        string legacy = Path.Combine(run.Data, "Game", "Client");   // the old app's folder (PatchStrings)
        Directory.CreateDirectory(Path.Combine(legacy, "Accounts"));
        File.WriteAllText(Path.Combine(legacy, "Accounts", "ann.txt"), "saved");
        // A backup in the client folder is restored over the main exe in the root, and a leftover
        // new exe is removed.
        File.WriteAllText(Path.Combine(run.Client, FileNames.UpdateBackupExe), "launcher 2");
        File.WriteAllText(Path.Combine(run.Root, FileNames.MainClientExeNew), "left over");

        var (said, _) = run.Run([.. HostRun.Started, "wait 300"]);

        Assert.Equal("Main menu, Log in", said.First());
        Assert.Equal("previous run", File.ReadAllText(Path.Combine(run.Root, "client_last.log")));
        Assert.Contains(LogMessages.LogStarted, run.Log);
        Assert.Equal("launcher 2", File.ReadAllText(Path.Combine(run.Root, FileNames.MainClientExe)));
        Assert.False(File.Exists(Path.Combine(run.Client, FileNames.UpdateBackupExe)));
        Assert.False(File.Exists(Path.Combine(run.Root, FileNames.MainClientExeNew)));
        Assert.Equal("saved", File.ReadAllText(Path.Combine(run.AppRoot, "Accounts", "ann.txt")));

        // The second start keeps the first one's log and copies nothing more from the old folder.
        File.WriteAllText(Path.Combine(legacy, "Accounts", "bob.txt"), "saved later");
        // The old folder is still there on the second start, yet bob.txt is not copied, so the
        // move from it runs only once.
        run.Run([.. HostRun.Started, "wait 300"]);
        Assert.Contains(LogMessages.LogStarted, File.ReadAllText(Path.Combine(run.Root, "client_last.log")));
        Assert.False(File.Exists(Path.Combine(run.AppRoot, "Accounts", "bob.txt")));
    }
}
