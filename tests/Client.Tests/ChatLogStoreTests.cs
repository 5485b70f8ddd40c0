/*
 * Checks the per-character chat log. Messages appended between BeginCharacter and EndCharacter go
 * to a dated text file in a folder named after the character, and BeginCharacter also prunes old
 * dated files. Dispose ends the character before deleting the folder.
 */
using System.Globalization;

namespace Client.Tests;

public class ChatLogStoreTests : IDisposable
{
    private readonly AppData appData = new();

    public void Dispose()
    {
        ChatLogStore.EndCharacter();
        appData.Dispose();
    }

    private string CharDir(string folder) => Path.Combine(appData.Dir, "Logs", "chat", folder);

    [Fact]
    public void MessagesGoToTodaysFileOfTheCharacterOneLineEach()
    {
        // The padded name "Ann/Lee" becomes the folder ann_lee: it is trimmed, lowercased and its
        // slash is replaced.
        ChatLogStore.BeginCharacter(" Ann/Lee ");
        ChatLogStore.Append(new ChatMessage { Sender = "Bob", Text = "hi\nthere", Timestamp = "10:00" });
        ChatLogStore.Append(new ChatMessage { Sender = "", Text = "Server restarts soon", Timestamp = "10:01" });
        ChatLogStore.Flush();

        string file = Path.Combine(CharDir("ann_lee"), DateTime.Now.ToString("yyyyMMdd") + ".txt");
        // A newline inside the text becomes a pipe so that each message stays on one line; a
        // sender is bracketed before the text, and an empty sender leaves only the time and the
        // text.
        Assert.Equal(["10:00|[Bob]hi|there", "10:01|Server restarts soon"], File.ReadAllLines(file));

        ChatLogStore.EndCharacter();
        ChatLogStore.Append(new ChatMessage { Sender = "Bob", Text = "after logout", Timestamp = "10:02" });
        ChatLogStore.Flush();
        // After EndCharacter, appends are not written, so the file still has its two lines.
        Assert.Equal(2, File.ReadAllLines(file).Length);
    }

    [Fact]
    public void DaysOlderThanThirtyAreDeletedWhenTheCharacterStarts()
    {
        string dir = CharDir("ann");
        Directory.CreateDirectory(dir);
        string Day(int daysAgo) => Path.Combine(dir, DateTime.Now.Date.AddDays(-daysAgo).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt");
        foreach (var f in new[] { Day(31), Day(30), Day(1), Path.Combine(dir, "notes.txt") }) File.WriteAllText(f, "x");

        ChatLogStore.BeginCharacter("Ann");

        // A file 31 days old is deleted and one 30 days old is kept; a file whose name is not a
        // date is left alone.
        Assert.False(File.Exists(Day(31)));
        Assert.True(File.Exists(Day(30)));
        Assert.True(File.Exists(Day(1)));
        Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
    }
}
