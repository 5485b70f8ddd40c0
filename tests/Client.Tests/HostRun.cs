using System.Diagnostics;
using System.Net.Sockets;

namespace Client.Tests;

/// <summary>
/// One install of the client started the README's way: the host stand-in's build output copied to
/// Root/GameData (the log goes one folder up, to Root), config.json pointing at a local port, the
/// user's data folder (XDG_DATA_HOME) under Root/data, and a key script on stdin. Optionally the
/// game-server stand-in answers on that port with a rules file.
/// </summary>
public sealed class HostRun : IDisposable
{
    public static readonly string Repo = FindRepo();
    private static readonly string HostOut = Path.Combine(Repo, "stubs/ClientHost/bin/Debug/net10.0");

    public string Root { get; } = Directory.CreateTempSubdirectory("client-run-").FullName;
    public string Client => Path.Combine(Root, "GameData");
    public string Data => Path.Combine(Root, "data");
    /// <summary>The app's own folder (LocalApplicationData/&lt;company&gt;/&lt;app&gt;).</summary>
    public string AppRoot => Path.Combine(Data, "Client", "Client");
    public string Log => File.ReadAllText(Path.Combine(Root, "client.log"));
    /// <summary>When the script's last <c>until</c> line was met, counted from the client's start (see <see cref="Run"/>).</summary>
    public TimeSpan Reached { get; private set; }
    private readonly int port = FreeUdpPort();
    private Process? server;
    private readonly Lines got = new();

    public HostRun()
    {
        if (!File.Exists(Path.Combine(HostOut, "ClientHost.dll")))
            Process.Start("dotnet", ["build", Path.Combine(Repo, "stubs/ClientHost/ClientHost.csproj")])!.WaitForExit(300_000);
        CopyDir(HostOut, Client);
        File.WriteAllText(Path.Combine(Client, "config.json"), $$"""{"ServerIP":"localhost","ServerPort":{{port}}}""");
        Directory.CreateDirectory(Data);
    }

    /// <summary>Starts the game-server stand-in on the client's port with these rules (PREFIX => REPLY lines).</summary>
    public void Serve(params string[] rules)
    {
        string file = Path.Combine(Root, "rules.txt");
        File.WriteAllLines(file, rules);
        var start = new ProcessStartInfo("dotnet", [Path.Combine(Repo, "stubs/GameServer/bin/Debug/net10.0/GameServer.dll"), port.ToString(), "--rules", file])
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        server = Process.Start(start)!;
        Assert.StartsWith("* listening", server.StandardOutput.ReadLine());
        var output = server.StandardOutput;
        new Thread(() => { while (output.ReadLine() is { } line) got.Add(line); }) { IsBackground = true }.Start();
    }

    /// <summary>Runs the client with these stdin lines (then end of input, which closes it); returns
    /// what it said (the host's `say:` lines, without the prefix) and how long it ran.
    /// A line "until TEXT" is the harness's, not the host's: the lines after it are sent once the client
    /// has spoken, since the last other line was sent, a line containing TEXT that no earlier `until` took;
    /// "until &lt; PREFIX" waits so for a message the server received starting with PREFIX, "until * TEXT"
    /// for a server notice containing TEXT (e.g. "handshake reply sent": the client connected again).
    /// The test fails when it does not come in 30 s; <see cref="Reached"/> tells when the last one came.</summary>
    public (List<string> Said, TimeSpan Took) Run(params string[] script)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(Client, "ClientHost.dll")])
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["XDG_DATA_HOME"] = Data;
        var clock = Stopwatch.StartNew();
        using var p = Process.Start(start)!;
        var said = new Lines();
        p.OutputDataReceived += (_, e) => { if (e.Data == null) said.End(); else if (e.Data.StartsWith("say: ")) said.Add(e.Data[5..]); };
        var err = new Lines();
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) err.Add(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            foreach (var line in script)
                if (!line.StartsWith("until ")) { said.Mark(); got.Mark(); p.StandardInput.WriteLine(line); }
                else if (line[6] is '<' or '*' ? got.Take(s => s.StartsWith(line[6..8]) && (line[6] == '*' ? s.Contains(line[8..]) : s.StartsWith(line[6..]))) : said.Take(s => s.Contains(line[6..])))
                    Reached = clock.Elapsed;
                else { try { p.Kill(); } catch (InvalidOperationException) { } Assert.Fail($"never came: {line[6..]}; said: {string.Join(" / ", said.All())}; server: {string.Join(" / ", got.All().TakeLast(6))}; exit {(p.HasExited ? p.ExitCode : "-")}: {string.Join(" / ", err.All().TakeLast(6))}"); }
            p.StandardInput.Close();
        }
        catch (IOException) { }                        // the client ended before the script did
        if (!p.WaitForExit(60_000)) { p.Kill(); Assert.Fail("the client did not end"); }
        p.WaitForExit();
        return (said.All(), clock.Elapsed);
    }

    /// <summary>Lines that came in; an `until` takes the first one since the mark that it matches and no other took.</summary>
    private sealed class Lines
    {
        private readonly List<string> all = [];
        private readonly HashSet<int> taken = [];
        private bool ended;
        private int from;

        public void Add(string line) { lock (all) { all.Add(line); Monitor.PulseAll(all); } }
        public void End() { lock (all) { ended = true; Monitor.PulseAll(all); } }
        public List<string> All() { lock (all) return all.ToList(); }
        public void Mark() { lock (all) from = all.Count; }

        public bool Take(Func<string, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            lock (all)
                for (bool last = false; ; last = ended || DateTime.UtcNow > deadline)
                {
                    for (int i = from; i < all.Count; i++)
                        if (!taken.Contains(i) && match(all[i])) return taken.Add(i);
                    if (last) return false;
                    Monitor.Wait(all, 200);
                }
        }
    }

    /// <summary>Waits for the title menu (it takes keys once it has focused its catcher, 100 ms after it
    /// is spoken) and, with a server, for the connection.</summary>
    public static readonly string[] Started = ["until Main menu, Log in", "wait 500"], Connected = ["until Connected to the server", .. Started];

    /// <summary>Opens "Log in" on the title menu, logs in and enters the world with the first character.</summary>
    public static readonly string[] LogInAndPlay =
    [
        .. Connected, "Enter", "wait 300", "type ann@example.com", "Tab", "type secret1", "Tab", "Tab", "Enter", "until Enter to play", "wait 300", "Enter", "until Press F1 for help", "wait 500",
    ];

    public void Dispose()
    {
        if (server is { HasExited: false }) { server.Kill(); server.WaitForExit(); }
        Directory.Delete(Root, true);
    }

    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    private static int FreeUdpPort()
    {
        using var socket = new UdpClient(0);
        return ((System.Net.IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs/ClientHost/ClientHost.csproj"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
