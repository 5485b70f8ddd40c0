// Runs the launcher the way the README starts it (mono EvreVo.exe, on the X display the test run
// has) in a temp install folder, against the update-server stand-in on 127.0.0.1:8080, and
// presses keys on its window through XTest.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

internal sealed class LauncherRun : IDisposable
{
    public const string LocalConfig = "{\"ServerIP\":\"127.0.0.1\",\"Language\":\"en\"}";
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    public string Install => Path.Combine(Root, "install");
    public string Served => Path.Combine(Root, "served");
    public readonly StringWriter ServerLog = new StringWriter();
    private readonly List<string> _output = new List<string>();
    private UpdateServer? _server;
    private Process? _launcher;

    public LauncherRun(string? config = LocalConfig)
    {
        Directory.CreateDirectory(Path.Combine(Install, "GameData"));
        Directory.CreateDirectory(Served);
        foreach (var file in Directory.GetFiles(Bin).Where(f => f.Contains("EvreVo.exe") || Path.GetFileName(f).StartsWith("System.") || f.EndsWith("AsyncInterfaces.dll")))
            File.Copy(file, Path.Combine(Install, Path.GetFileName(file)));
        if (config != null) File.WriteAllText(Path.Combine(Install, "config.json"), config);
    }

    // A folder of game files as installed: the placeholder client plus the given data files.
    public string Game(string version, bool withClient, params string[] pathsAndTexts)
    {
        string dir = Path.Combine(Root, "game-" + version);
        Directory.CreateDirectory(Path.Combine(dir, "GameData"));
        if (withClient) File.Copy(Path.Combine(Bin, "Client.exe"), Path.Combine(dir, "GameData", "Client.exe"));
        for (int i = 0; i < pathsAndTexts.Length; i += 2) Write(Path.Combine(dir, pathsAndTexts[i]), pathsAndTexts[i + 1]);
        return dir;
    }

    public void Publish(string gameDir, string version) =>
        UpdateServer.Build(gameDir, version, Served, Path.Combine(Bin, "update-signer.pfx"));

    // A version that is both published and installed (the install is up to date).
    public void Current(string version, bool withClient, params string[] pathsAndTexts)
    {
        string game = Game(version, withClient, pathsAndTexts);
        Publish(game, version);
        InstallGame(game, version);
    }

    // Installs a game folder as the full game download would: its files and version.txt.
    public void InstallGame(string gameDir, string version)
    {
        foreach (var file in Directory.GetFiles(gameDir, "*", SearchOption.AllDirectories))
        {
            string target = Install + file.Substring(gameDir.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        File.WriteAllText(Path.Combine(Install, "version.txt"), version);
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public string Read(string relPath) => File.ReadAllText(Path.Combine(Install, relPath));
    public string ServedFile(string text) => Path.Combine(Served, "windows", "files", Sha256(text));
    public static string Sha256(string text)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    public void Serve() => _server = new UpdateServer(Served, ServerLog);

    public void Start()
    {
        var info = new ProcessStartInfo("mono", "EvreVo.exe")
        {
            WorkingDirectory = Install,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        _launcher = new Process { StartInfo = info };
        _launcher.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _launcher.ErrorDataReceived += (_, _) => { };
        _launcher.Start();
        _launcher.BeginOutputReadLine();
        _launcher.BeginErrorReadLine();
    }

    public string Transcript { get { lock (_output) return string.Join("\n", _output) + "\n--- server\n" + ServerLog; } }

    // What was spoken through SAPI ("say: " lines of the stand-in) or NVDA ("nvda: ").
    public List<string> Said => Spoken("say: ");
    public List<string> Spoken(string voice) { lock (_output) return _output.Where(l => l.StartsWith(voice)).Select(l => l.Substring(voice.Length)).ToList(); }

    // Waits until the launcher has spoken the text (30 s at most).
    public bool WaitSaid(string text, int seconds = 30, string voice = "say: ")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (Spoken(voice).Contains(text)) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    public bool Exited(int seconds = 15) => _launcher!.WaitForExit(seconds * 1000);

    // The placeholder client runs on after the launcher closes; it writes its mark in a moment.
    public bool ClientStarted(int seconds = 10)
    {
        string mark = Path.Combine(Install, "GameData", "client_started.txt");
        for (int i = 0; i < seconds * 20 && !File.Exists(mark); i++) Thread.Sleep(50);
        return File.Exists(mark);
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] private static extern UIntPtr XStringToKeysym(string name);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, ulong delay);
    private static readonly Lazy<IntPtr> Display = new Lazy<IntPtr>(() => XOpenDisplay(null));

    // Presses and releases a key (an X keysym name: Return, Escape, c, Up) on the focused window.
    public void Key(string keysym)
    {
        byte code = XKeysymToKeycode(Display.Value, XStringToKeysym(keysym));
        XTestFakeKeyEvent(Display.Value, code, true, 0);
        XTestFakeKeyEvent(Display.Value, code, false, 0);
        XFlush(Display.Value);
    }

    public void Dispose()
    {
        try { if (_launcher != null && !_launcher.HasExited) _launcher.Kill(); } catch (Exception) { }
        _launcher?.WaitForExit(5000);
        _server?.Dispose();
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }
}
