/*
 * Keeps a per-character chat log as one text file per day. Append turns a message into a line
 * prefixed with the local date, queues it and pushes a one-shot timer back to 500 ms, so Flush
 * runs once a burst goes quiet. Flush drains the queue under a lock into the file each date names.
 * BeginCharacter flushes before switching directory and pruning old files; after EndCharacter,
 * Append drops messages.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Maui.Storage;

namespace Client;

/// <summary>
/// 聊天日志本地持久化（按角色名区分目录）。
/// 每条消息以一行纯文本追加到 YYYYMMDD.txt，只保留最近 30 天的文件。
/// </summary>
public static class ChatLogStore
{
    private const int KeepDays = 30; // 只保留最近 30 天

    private static readonly ConcurrentQueue<string> Queue = new();
    private static readonly object FlushLock = new();
    private static Timer? FlushTimer;
    private static bool Hooked;
    private static string CharDir = string.Empty;

    /// <summary>
    /// Trims, lowercases and replaces invalid file-name characters with '_', so "  Ann " maps to
    /// the folder "ann".
    /// </summary>
    private static string Dir(string name)
    {
        // 简单的文件名清洗
        var safe = name.Trim().ToLowerInvariant();
        foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
        return Path.Combine(FileSystem.AppDataDirectory, "Logs", "chat", safe);
    }

    /// <summary>登录后角色全名确定时调用：切换目录、清理过期。</summary>
    public static void BeginCharacter(string charName)
    {
        // Queued lines are written while CharDir still points at the previous character; otherwise
        // they would land in the new one.
        Flush(); // 先把上一个角色的队列写掉
        if (string.IsNullOrWhiteSpace(charName)) { CharDir = string.Empty; return; }
        try
        {
            CharDir = Dir(charName);
            Directory.CreateDirectory(CharDir);
            // Only files whose names parse as yyyyMMdd and fall strictly before this cutoff are
            // deleted; any other .txt file is kept.
            var cutoff = DateTime.Now.Date.AddDays(-KeepDays);
            foreach (var f in Directory.GetFiles(CharDir, "*.txt"))
            {
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d < cutoff)
                    File.Delete(f);
            }
        }
        catch { }
        // Hooked keeps repeated logins from adding more than one exit handler.
        if (!Hooked) { Hooked = true; AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush(); }
    }

    /// <summary>追加一条消息（入队，500ms 后批量落盘）。</summary>
    public static void Append(ChatMessage msg)
    {
        if (msg == null || string.IsNullOrEmpty(CharDir)) return;
        // 一行一条：日期|时间戳|[发送者]内容，日期决定写入的文件
        string line;
        if (string.IsNullOrEmpty(msg.Sender))
        {
            // As in sender lines, line breaks in system text become '|', so one message stays one
            // line in the file.
            line = $"{DateTime.Now:yyyyMMdd}|{msg.Timestamp}|{msg.Text}"
                .Replace("\r\n", "|").Replace("\n", "|");
        }
        else // 发言内容里的换行替换掉，保证一条一行
        {
            // The date prefix is taken when the line is queued and picks the file; Flush splits on
            // the first '|', which the date never contains.
            line = $"{DateTime.Now:yyyyMMdd}|{msg.Timestamp}|[{msg.Sender}]{msg.Text}"
                .Replace("\r\n", "|").Replace("\n", "|");
        }
        
        Queue.Enqueue(line);
        // Change resets the due time on every append, and Infinite means it fires once.
        FlushTimer ??= new Timer(_ => Flush());
        FlushTimer.Change(500, Timeout.Infinite);
    }

    /// <summary>把队列里的消息批量追加到对应日期的文件。</summary>
    public static void Flush()
    {
        lock (FlushLock)
        {
            if (string.IsNullOrEmpty(CharDir))
            {
                // With no current character, queued lines are discarded, not kept for the next
                // one.
                while (Queue.TryDequeue(out _)) { }
                return;
            }
            try
            {
                while (Queue.TryDequeue(out var line))
                {
                    // line 格式：日期|其余内容
                    var idx = line.IndexOf('|');
                    // For "D|T|[A]hi", "T|[A]hi" is appended to D.txt.
                    var day = line[..idx];
                    var rest = line[(idx + 1)..];
                    var path = Path.Combine(CharDir, day + ".txt");
                    File.AppendAllText(path, rest + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }
    }

    /// <summary>登出时卸载当前角色，后续不再写盘。</summary>
    public static void EndCharacter()
    {
        Flush();
        CharDir = string.Empty;
    }
}
