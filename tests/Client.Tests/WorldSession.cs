using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;

namespace Client.Tests;

/// <summary>
/// The client as the README starts it: the game-server stand-in (its rules file answering the
/// client) and the WinUI host stand-in running the client from a copy of its build output (a
/// config.json of its own points it at the server's free port). Keys go to the host's stdin, server
/// pushes to the server's stdin; what the host prints (`say:` lines) and what the server receives
/// (`< ` lines) are waited for. Enter plays the first character of the list the server sends, so a
/// session starts in the world on map1 (40×40 walkable, a warp "gate"), at (10,10) facing +Y. The
/// user's data folder (XDG_DATA_HOME) is the session's own, so no preference or log outlives it.
/// </summary>
internal sealed class WorldSession : IDisposable
{
    private static readonly string Repo = ConnectionTests.Repo;
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string dir = Path.Combine(Path.GetTempPath(), "world-" + Guid.NewGuid().ToString("N"));
    private readonly Process server, host;
    private readonly BlockingCollection<string> said = new(), got = new();

    public WorldSession(string rules)
    {
        int port = ConnectionTests.FreeUdpPort();
        Directory.CreateDirectory(dir);
        string bin = Path.Combine(dir, "net10.0");
        CopyDir(Path.Combine(Repo, "stubs/ClientHost/bin/Debug/net10.0"), bin);
        File.WriteAllText(Path.Combine(bin, "config.json"), $$"""{"ServerIP":"localhost","ServerPort":{{port}}}""");
        File.WriteAllText(Path.Combine(dir, "rules.txt"), rules);
        server = Start(Path.Combine(Repo, "stubs/GameServer/bin/Debug/net10.0/GameServer.dll"), [port.ToString(), "--rules", Path.Combine(dir, "rules.txt")], dir, line =>
        {
            if (line.StartsWith("< ")) got.Add(line[2..]);
            else if (line.StartsWith("* listening")) got.Add(line);
        });
        Assert.StartsWith("* listening", Next(got, "listening"));
        var env = new Dictionary<string, string> { ["ALSOFT_DRIVERS"] = "null", ["XDG_DATA_HOME"] = Path.Combine(dir, "data") };
        host = Start(Path.Combine(bin, "ClientHost.dll"), [], bin, line => { if (line.StartsWith("say: ")) said.Add(line[5..]); }, env);
        Said("Connected");
        Push("fx.dpz|Ann,Bob");
        Said("Ann");
        Key("Enter");
        Got("BeginGame#Ann");
        Push("O.mj|map1|1|40|40|0,field,walkable,rect,1,40,1,40,0,0,0,grass,,,,,,,,,0,0,0,0;0,gate,warp,rect,30,31,30,31,0,0,0,,,,,,,,,,0,0,0,0");
        Push("O.ml|10|10|0|map1");
        Said("map_map1");
    }

    /// <summary>The app data folder of this session (the user's data folder is its own, as in HostRun).</summary>
    public string AppDataDirectory => Path.Combine(dir, "data", "Client", "Client", "Data");
    /// <summary>The folder the client runs from (its SoundPacks/; the log is one folder up).</summary>
    public string Client => Path.Combine(dir, "net10.0");
    public void Key(string key) => host.StandardInput.WriteLine(key);
    private int syncs;
    /// <summary>Waits until the client has taken every message pushed so far (a TIK notice after them is spoken).</summary>
    public void Sync()
    {
        Push($"TIK|{++syncs}");
        Said($"{syncs} seconds left");
    }
    public void Push(string message) => server.StandardInput.WriteLine(message);

    /// <summary>The next spoken line containing <paramref name="part"/> (earlier lines are skipped).</summary>
    public string Said(string part) => Next(said, part);
    /// <summary>The next client message starting with <paramref name="prefix"/>.</summary>
    public string Got(string prefix) => Next(got, prefix, startsWith: true);

    /// <summary>Waits until the client's log holds <paramref name="text"/> (a sound that plays logs its name).</summary>
    public void Logged(string text)
    {
        var deadline = DateTime.UtcNow + Wait;
        string log;
        while (!(log = File.ReadAllText(Path.Combine(dir, "client.log"))).Contains(text) && DateTime.UtcNow < deadline) Thread.Sleep(100);
        Assert.Contains(text, log);
    }

    /// <summary>Nothing spoken within the time (lines already queued count).</summary>
    public void Silent(int ms = 700) => Assert.False(said.TryTake(out var line, ms), $"spoke: {line}");

    private static string Next(BlockingCollection<string> lines, string part, bool startsWith = false)
    {
        var deadline = DateTime.UtcNow + Wait;
        var seen = new List<string>();
        while (lines.TryTake(out var line, Remaining(deadline)))
        {
            if (startsWith ? line.StartsWith(part) : line.Contains(part)) return line;
            seen.Add(line);
        }
        Assert.Fail($"never came: {part}; came: {string.Join(" / ", seen)}");
        return "";
    }

    private static TimeSpan Remaining(DateTime deadline) =>
        deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero;

    public void Dispose()
    {
        foreach (var p in new[] { host, server })
        {
            try { if (!p.HasExited) p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private static Process Start(string dll, string[] args, string cwd, Action<string> onLine, Dictionary<string, string>? env = null)
    {
        var start = new ProcessStartInfo("dotnet", [dll, .. args])
        {
            WorkingDirectory = cwd,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (k, v) in env ?? new()) start.Environment[k] = v;
        var p = Process.Start(start)!;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    private static void CopyDir(string from, string to)
    {
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)));
    }
}
