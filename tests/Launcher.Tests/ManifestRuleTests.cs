// The signed game manifest rules every update and repair rests on (UpdaterForm.TryParseGameManifest).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Launcher;
using Xunit;

public class ManifestRuleTests
{
    /// <summary>
    /// Hashes are 64 characters long; B is upper case to show that hashes are lowered.
    /// </summary>
    private static readonly string A = new string('a', 64), B = new string('B', 64), C = new string('c', 64);

    /// <summary>
    /// Signs the text with the test certificate unless sign is given, calls the private static
    /// TryParseGameManifest through reflection, reads its two out arguments back from args[3] and
    /// args[4], and turns each entry into "RelPath Size Hash".
    /// </summary>
    private static (bool Ok, string Error, string[] Entries) Parse(string text, string version, Func<byte[], byte[]>? sign = null)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        byte[] signature = (sign ?? (d => UpdateServer.Sign(d, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-signer.pfx"))))(data);
        var method = typeof(UpdaterForm).GetMethod("TryParseGameManifest", BindingFlags.NonPublic | BindingFlags.Static)!;
        var args = new object?[] { data, signature, Version.Parse(version), null, null };
        bool ok = (bool)method.Invoke(null, args)!;
        var entries = ((IEnumerable)args[3]!).Cast<object>().Select(e => string.Join(" ", new[] { "RelPath", "Size", "Hash" }.Select(p => e.GetType().GetProperty(p)!.GetValue(e)))).ToArray();
        return (ok, (string)args[4]!, entries);
    }

    [Fact]
    public void KeepsOnlyGameDataEntries_NormalisesPathsAndHashes()
    {
        // A BOM, CRLF line ends, a blank line and backslashes are all accepted; of six entries
        // only two remain, in input order, while the Launcher, custom, parent-folder and
        // config.json entries are dropped.
        var r = Parse("\uFEFFversion=1.2.0\r\n\r\n" +
                      $"{B} 5 GameData\\maps\\a b.txt\r\n" +
                      $"{A} 6 Launcher/EvreVo.exe\n" +
                      $"{A} 7 GameData/custom/mine.txt\n" +
                      $"{A} 8 GameData/../evil.txt\n" +
                      $"{A} 9 GameData/config.json\n" +
                      $"{C} 10 GameData/Client.exe\n", "1.2.0");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(new[] { $"GameData/maps/a b.txt 5 {B.ToLowerInvariant()}", $"GameData/Client.exe 10 {C}" }, r.Entries);
    }

    /// <summary>
    /// Each case fails the whole manifest with that exact error: a version other than the installed
    /// one, no version= line, and a three-character hash.
    /// </summary>
    [Theory]
    [InlineData("version=1.0.1\n", "1.0.0", "game_manifest version 1.0.1 does not match installed 1.0.0")]
    [InlineData("1.0.0\n", "1.0.0", "game_manifest has no version line")]
    [InlineData("version=1.0.0\nabc 5 GameData/x.txt\n", "1.0.0", "bad game_manifest line: abc 5 GameData/x.txt")]
    public void RejectsTheWholeManifest(string text, string installed, string error)
    {
        var r = Parse(text, installed);
        Assert.False(r.Ok);
        Assert.Equal(error, r.Error);
    }

    [Fact]
    public void RejectsBytesTheSignerDidNotSign()
    {
        // The signature covers these bytes, but one extra newline is parsed, so even that change
        // after signing is rejected.
        string signed = $"version=1.0.0\n{A} 5 GameData/x.txt\n";
        var r = Parse(signed + "\n", "1.0.0", _ => UpdateServer.Sign(Encoding.UTF8.GetBytes(signed), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-signer.pfx")));
        Assert.False(r.Ok);
        Assert.Equal("game_manifest signature is not valid", r.Error);
    }
}
