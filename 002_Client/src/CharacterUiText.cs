using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls;

namespace Client;

/// <summary>各界面共用：服务器 char_select_entry 行 -> 可读标题（本机化已经 L()，勿对整行 L）。</summary>
public static class CharacterEntryText
{
    private const string EntryKey = "char_select_entry";

    /// <summary>服务器行：Lv{等级} | {职业} | HP {数值}。</summary>
    private static readonly Regex EntryPattern = new(
        """^Lv(\d+)\s*\|\s*(\S+)\s*\|\s*HP\s*(.+)$""",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Describe(string serverEntry)
    {
        if (string.IsNullOrEmpty(serverEntry)) return string.Empty;
        // The regex anchors the whole line, so outer whitespace must go first or "Lv" at the start
        // would not match.
        var m = EntryPattern.Match(serverEntry.Trim());
        // A line that does not match is shown unchanged rather than blank.
        if (!m.Success) return serverEntry;

        var levelDigit = m.Groups[1].Value;
        var enumName = m.Groups[2].Value;
        var classKey = "class_name_" + enumName;
        // An unknown class falls back to the raw name from the server line.
        var classText = LangManager.Has(classKey) ? LangManager.Get(classKey) : enumName;
        // The localized template takes HP as {0}, class as {1} and level as {2}, so translations
        // may reorder them.
        return string.Format(
            LangManager.Get(EntryKey),
            m.Groups[3].Value.Trim(),
            classText,
            levelDigit);
    }
}

/// <summary>
/// One-way binding converter; a non-string value becomes an empty string.
/// </summary>
public class CharacterEntryTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => CharacterEntryText.Describe(value as string);
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// The text after the last space of a picker item (the whole text when it has none), such as the
    /// code that ends a display entry. trimInput drops outer spaces first, so a trailing space does
    /// not hide the last word; trimResult trims the part returned.
    /// </summary>
    public static string ExtractFinalCharactersAfterLastSpaceDelimiter(string text, bool trimInput, bool trimResult)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (trimInput) text = text.Trim();
        string last = text[(text.LastIndexOf(' ') + 1)..];
        return trimResult ? last.Trim() : last;
    }
}
