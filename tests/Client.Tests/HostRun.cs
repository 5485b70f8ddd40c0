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
    private readonly int port = FreeUdpPort();
    private Process? server;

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
    }

    /// <summary>Runs the client with these stdin lines (then end of input, which closes it); returns
    /// what it said (the host's `say:` lines, without the prefix) and how long it ran.</summary>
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
        var said = new List<string>();
        p.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("say: ") == true) lock (said) said.Add(e.Data[5..]); };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            foreach (var line in script) p.StandardInput.WriteLine(line);
            p.StandardInput.Close();
        }
        catch (IOException) { }                        // the client ended before the script did
        if (!p.WaitForExit(60_000)) { p.Kill(); Assert.Fail("the client did not end"); }
        p.WaitForExit();
        lock (said) return (said.ToList(), clock.Elapsed);
    }

    /// <summary>Opens "Log in" on the title menu, logs in and enters the world with the first character.</summary>
    public static readonly string[] LogInAndPlay =
    [
        "wait 2000", "Enter", "wait 300", "type ann@example.com", "Tab", "type secret1", "Tab", "Tab", "Enter", "wait 1500", "Enter", "wait 500",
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
