namespace Client.Tests;

/// <summary>Announcements reach the system announcer; chat and passwords stay out of the log.</summary>
public sealed class SpeechTests : IDisposable
{
    private readonly HostRun run = new();

    public void Dispose() => run.Dispose();

    [Fact]
    public void ChatIsSpokenAndThePasswordAndChatTextAreNotLogged()
    {
        run.Serve("login => fx.dpx|Ann", "BeginGame => fx.dqo|Bob|hello there");

        // Waiting until the chat line is spoken makes sure it passed through the announcer before
        // the log is read.
        var (said, _) = run.Run([.. HostRun.LogInAndPlay, "until hello there", "wait 500"]);

        Assert.Contains("Press F1 for help", said);
        // Only the ends are checked, since the text spoken between sender and message is not fixed
        // here.
        Assert.Contains(said, s => s.StartsWith("Bob") && s.EndsWith("hello there"));
        Assert.Contains("Speak: Press F1 for help", run.Log);
        Assert.DoesNotContain("secret1", run.Log);
        Assert.DoesNotContain("hello there", run.Log);
    }
}
