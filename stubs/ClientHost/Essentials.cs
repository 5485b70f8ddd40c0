// Stand-ins for the MAUI Essentials implementations a Windows host brings (not the real ones):
// preferences in a file, the app's data/cache folders and package files, the clipboard, and the
// system screen-reader announcer, which prints `say: <text>` on the host's standard output.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace ClientHost;

static class Essentials
{
    /// <summary>Installs the implementations through the internal SetDefault/SetCurrent a platform
    /// build calls itself, and points MainThread at the UI loop.</summary>
    public static void Install(UiLoop loop)
    {
        var files = new HostFileSystem();
        Set(typeof(FileSystem), "SetCurrent", files);
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(files.AppRoot, "Settings", "preferences.dat")));
        Set(typeof(Clipboard), "SetDefault", new HostClipboard());
        Set(typeof(SemanticScreenReader), "SetDefault", new ConsoleScreenReader());
        Set(typeof(MainThread), "SetCustomImplementation", () => !loop.IsDispatchRequired, (Action<Action>)(a => loop.Dispatch(a)));
    }

    private static void Set(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);
}

/// <summary>As an unpackaged Windows app: LocalApplicationData/&lt;company&gt;/&lt;app&gt;/Data and /Cache;
/// package files are the files of the output folder.</summary>
sealed class HostFileSystem : IFileSystem
{
    public readonly string AppRoot;

    public HostFileSystem()
    {
        var app = typeof(Client.App).Assembly;
        string company = app.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? app.GetName().Name!;
        AppRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), company, app.GetName().Name!);
    }

    public string AppDataDirectory => Created(Path.Combine(AppRoot, "Data"));
    public string CacheDirectory => Created(Path.Combine(AppRoot, "Cache"));

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));

    private static string PackagePath(string filename) =>
        Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));

    private static string Created(string dir) { Directory.CreateDirectory(dir); return dir; }
}

/// <summary>Preferences kept as one JSON file of string values per shared name, rewritten on each change.</summary>
sealed class FilePreferences : IPreferences
{
    private readonly string path;
    private readonly Dictionary<string, Dictionary<string, string>> data;

    public FilePreferences(string path)
    {
        this.path = path;
        data = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new() : new();
    }

    public bool ContainsKey(string key, string? sharedName = null) { lock (data) return Shared(sharedName).ContainsKey(key); }

    public void Remove(string key, string? sharedName = null) { lock (data) { Shared(sharedName).Remove(key); Save(); } }

    public void Clear(string? sharedName = null) { lock (data) { Shared(sharedName).Clear(); Save(); } }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (data)
        {
            if (value is null) Shared(sharedName).Remove(key);
            else Shared(sharedName)[key] = value switch
            {
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)!,
            };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? s;
        lock (data) if (!Shared(sharedName).TryGetValue(key, out s)) return defaultValue;
        try
        {
            object v = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(s, CultureInfo.InvariantCulture))
                : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture)
                : Convert.ChangeType(s, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
            return (T)v;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return defaultValue; }
    }

    private Dictionary<string, string> Shared(string? name)
    {
        if (!data.TryGetValue(name ?? "", out var d)) data[name ?? ""] = d = new();
        return d;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(data));
    }
}

/// <summary>MAUI's clipboard over the same system clipboard the WinUI stand-in keeps.</summary>
sealed class HostClipboard : IClipboard
{
    public bool HasText => !string.IsNullOrEmpty(Windows.ApplicationModel.DataTransfer.Clipboard.Text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(text ?? "");
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(Windows.ApplicationModel.DataTransfer.Clipboard.Text);
}

/// <summary>The system announcer: what a screen-reader user would hear, one `say:` line each.</summary>
sealed class ConsoleScreenReader : ISemanticScreenReader
{
    public void Announce(string text) => Program.Say(text);
}
