namespace Client;

/// <summary>
/// The client's texts. Each language is a plain file Lang/&lt;code&gt;.txt (one "key=text" per line,
/// '#' starts a comment) compiled into the client. Get returns the current language's text, or the
/// key itself when the language has none; callers test for a missing text by comparing with the key.
/// </summary>
public static class LangManager
{
    private const string DefaultLang = "en";

    private static Dictionary<string, string> texts = Read(DefaultLang);

    /// <summary>Setting it switches every later Get to that language's texts.</summary>
    public static string CurrentLang
    {
        get => field;
        set { texts = Read(value); field = value; }
    } = DefaultLang;

    public static Task LoadLanguage(string code)
    {
        CurrentLang = code;
        return Task.CompletedTask;
    }

    public static string Get(string key) => key != null && texts.TryGetValue(key, out var text) ? text : key ?? "";

    public static bool Has(string key) => key != null && texts.ContainsKey(key);

    private static Dictionary<string, string> Read(string code)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(LangManager).Assembly.GetManifestResourceStream($"Lang.{code}.txt");
        if (stream == null) return result;
        using var reader = new StreamReader(stream);
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            int eq = line.IndexOf('=');
            if (line.StartsWith('#') || eq <= 0) continue;
            result[line[..eq]] = line[(eq + 1)..];
        }
        return result;
    }
}
