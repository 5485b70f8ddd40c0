/*
 * Sends text to the user's screen reader: NVDA through its controller DLL when it answers,
 * otherwise JAWS through a COM object, otherwise the platform announcer on the main thread. The
 * JAWS COM object and a cached JAWS process check are static state shared by every call to Speak
 * and CancelSpeech. Initialize logs a line and starts a background copy of dictionary files into
 * the NVDA and JAWS configuration folders that already exist. TimeStampedTextWriter wraps another
 * writer and puts the local time in front of each line.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Accessibility;

namespace Client;

public static class ScreenReader
{
    // Written to the console log in place of text that must stay out of it.
    private const string HiddenLogPlaceholder = "(chat message)";

    // ---------- NVDA ----------
    [DllImport("nvdaControllerClient64.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int nvdaController_testIfRunning();

    /// <summary>
    /// NVDA controller calls return zero on success; only testIfRunning's result is checked.
    /// </summary>
    [DllImport("nvdaControllerClient64.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int nvdaController_speakText(string text);

    [DllImport("nvdaControllerClient64.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int nvdaController_cancelSpeech();

    [DllImport("nvdaControllerClient64.dll", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern int nvdaController_brailleMessage(string text);

    /// <summary>
    /// Speak sets this for every non-blank text it accepts, including text that is kept out of the
    /// log.
    /// </summary>
    public static string LastSpokenText { get; private set; } = AppStrings.InitialSpokenText;

    private static bool NvdaAvailable()
    {
        // Any exception, such as the DLL not being found, counts as NVDA not running, so Speak
        // moves on to JAWS or the platform announcer.
        try { return nvdaController_testIfRunning() == 0; } catch { return false; }
    }

    #region JAWS (COM automation)

    /// <summary>
    /// Created at most once per process; jawsAttempted stays true after the first try, so a failed
    /// creation is never retried, even if JAWS starts later.
    /// </summary>
    private static object? jaws;
    private static bool jawsAttempted = false;
    private static readonly object jawsLock = new();

    // Looking up the JAWS process is expensive, so its result is reused for five seconds.
    private static long jawsLastProbeTickMs = long.MinValue;
    private static bool jawsLastProbeResult = false;

    private static bool JawsProcessRunning()
    {
        long now = Environment.TickCount64;

        // The long.MinValue sentinel makes the first call probe; after a probe at tick 10000,
        // calls up to 14999 reuse the result and 15000 probes again.
        if (jawsLastProbeTickMs != long.MinValue && now - jawsLastProbeTickMs < 5000)
            return jawsLastProbeResult;

        jawsLastProbeTickMs = now;
        try
        {
            // Errors while listing processes count as JAWS not running.
            jawsLastProbeResult = System.Diagnostics.Process.GetProcessesByName("jfw").Length > 0;
        }
        catch
        {
            jawsLastProbeResult = false;
        }
        return jawsLastProbeResult;
    }

    private static bool JawsAvailable()
    {
        // The process check comes first, so an existing COM object is not used while no JAWS
        // process is seen.
        if (!JawsProcessRunning())
            return false;

        if (jaws != null)
            return true;

        // Fast path without the lock once creation has been tried.
        if (jawsAttempted)
            return false;

        lock (jawsLock)
        {
            // Rechecked under the lock because another thread may have finished the attempt while
            // this one waited.
            if (jawsAttempted)
                return jaws != null;

            // Set before creation so a throwing or null result still counts as the one attempt.
            jawsAttempted = true;

            try
            {
                var t = Type.GetTypeFromProgID("FreedomSci.JawsApi");
                if (t != null)
                {
                    jaws = Activator.CreateInstance(t);
                    return jaws != null;
                }
            }
            catch { }

            return false;
        }
    }

    #endregion

    public static void Initialize()
    {
        Console.WriteLine(AppStrings.ScreenReaderInitialized);
        EnsureProfilesInstalled();
    }

    /// <summary>
    /// Ensures NVDA and JAWS dictionary profiles are in place.
    /// </summary>
    public static void EnsureProfilesInstalled()
    {
        // Runs on the thread pool, so Initialize returns at once; failures are only logged.
        Task.Run(() =>
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var nvdaSystemConfig = Path.Combine(appData, AppStrings.NvdaConfigFolder);
                // The NVDA folder is never created; dictionaries are written only when it already
                // exists.
                if (Directory.Exists(nvdaSystemConfig))
                {
                    var targetDir = Path.Combine(nvdaSystemConfig, AppStrings.NvdaDictionaryFolder);
                    Directory.CreateDirectory(targetDir);
                    string content = AppStrings.NvdaDictionaryContent;
                    // The same content goes to all four file names; comparing first avoids
                    // rewriting files that already match.
                    foreach (var file in new[] { AppStrings.NvdaDictionaryFile1, AppStrings.NvdaDictionaryFile2, AppStrings.NvdaDictionaryFile3, AppStrings.NvdaDictionaryFile4 })
                    {
                        var path = Path.Combine(targetDir, file);
                        // Only write if missing or content differs
                        if (!File.Exists(path) || File.ReadAllText(path) != content)
                        {
                            File.WriteAllText(path, content);
                            Console.WriteLine(AppStrings.NvdaDictionaryWrittenLog + file);
                        }
                    }
                }

                var jawsConfig = Path.Combine(appData, AppStrings.JawsVendorFolder, AppStrings.JawsProductFolder);
                if (Directory.Exists(jawsConfig))
                {
                    var jawsContent = AppStrings.JawsDictionaryContent;
                    // Each subfolder of the JAWS product folder is searched for the settings
                    // folder, and every subfolder inside that folder gets both files.
                    foreach (var verDir in Directory.GetDirectories(jawsConfig))
                    {
                        var confDir = Path.Combine(verDir, AppStrings.JawsSettingsFolder);
                        if (Directory.Exists(confDir))
                        {
                            foreach (var compDir in Directory.GetDirectories(confDir))
                            {
                                // This per-folder catch lets one unwritable folder be skipped
                                // without stopping the rest.
                                try
                                {
                                    var path1 = Path.Combine(compDir, AppStrings.JawsDictionaryFile1);
                                    if (!File.Exists(path1) || File.ReadAllText(path1) != jawsContent)
                                    {
                                        File.WriteAllText(path1, jawsContent);
                                        Console.WriteLine(AppStrings.JawsDictionaryWrittenLog + path1);
                                    }
                                    var path2 = Path.Combine(compDir, AppStrings.JawsDictionaryFile2);
                                    if (!File.Exists(path2) || File.ReadAllText(path2) != jawsContent)
                                    {
                                        File.WriteAllText(path2, jawsContent);
                                        Console.WriteLine(AppStrings.JawsDictionaryWrittenLog + path2);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-folder catch, such as in the NVDA stage, end the whole
                // run, so the JAWS stage may not run.
                Console.WriteLine(AppStrings.ProfileInstallFailedLog + ex.Message);
            }
        });
    }

    /// <summary>
    /// Speak user-facing text. The text is written to the console log unless logText is false.
    /// Pass logText: false and a meaningful hiddenLogPlaceholder (e.g. "(chat message)") for sensitive content.
    /// </summary>
    public static void Speak(string text, bool interrupt = true, bool logText = true, string? hiddenLogPlaceholder = HiddenLogPlaceholder)
    {
        // Blank text or a closing app does nothing and leaves LastSpokenText unchanged.
        if (string.IsNullOrWhiteSpace(text) || App.IsExiting) return;
        LastSpokenText = text;
        // Three log cases: logText true logs the text; false with a placeholder logs the
        // placeholder; false with null logs nothing.
        if (logText)
            Console.WriteLine(AppStrings.SpeakLogPrefix + text);
        else if (hiddenLogPlaceholder != null)
            Console.WriteLine(AppStrings.SpeakLogPrefix + hiddenLogPlaceholder);
        try
        {
            // With NVDA, interrupt means cancelling current speech first; JAWS gets interrupt as
            // the second argument of its call.
            if (NvdaAvailable())
            {
                if (interrupt) nvdaController_cancelSpeech();
                nvdaController_speakText($"{text}");
                return;
            }
            else if (JawsAvailable() && jaws != null)
            {
                jaws.GetType().InvokeMember(AppStrings.JawsSayStringMethod, System.Reflection.BindingFlags.InvokeMethod, null, jaws, new object[] { $"{text}", interrupt });
                return;
            }
        }
        catch (Exception ex) { Console.WriteLine(AppStrings.SpeakErrorLog + ex.Message); }

        // Reached when neither screen reader is available or either call threw, so the text can
        // still be spoken by the platform.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Checked again because the app may start closing between queueing and running on
                // the main thread.
                if (App.IsExiting) return;
                SemanticScreenReader.Announce(text);
            }
            catch (Exception ex)
            {
                Console.WriteLine(AppStrings.AnnounceErrorLog + ex.Message);
            }
        });
    }

    /// <summary>
    /// Stops only NVDA or JAWS speech; announcements already queued for the platform announcer are
    /// not cancelled, and errors are ignored.
    /// </summary>
    public static void CancelSpeech()
    {
        try
        {
            if (NvdaAvailable())
                nvdaController_cancelSpeech();
            else if (JawsAvailable() && jaws != null)
                jaws.GetType().InvokeMember(AppStrings.JawsStopSpeechMethod, System.Reflection.BindingFlags.InvokeMethod, null, jaws, null);
        }
        catch { }
    }

    // Backward-compatible helpers
    public static void Announce(string text) => Speak(text, true, true, AppStrings.ChatLogPlaceholder);
    /// <summary>
    /// Chat text is spoken in full but only the placeholder reaches the log.
    /// </summary>
    public static void AnnounceChat(string text) => Speak(text, interrupt: true, logText: false, hiddenLogPlaceholder: AppStrings.ChatLogPlaceholder);
    /// <summary>
    /// A null placeholder keeps password text out of the log entirely.
    /// </summary>
    public static void AnnouncePassword(string text) => Speak(text, interrupt: true, logText: false, hiddenLogPlaceholder: null);
}

/// <summary>
/// Prefixes every line written through it with the current time.
/// </summary>
public class TimeStampedTextWriter : TextWriter
{
    private readonly TextWriter _originalWriter;
    /// <summary>
    /// True when the next character written starts a new line and needs a time prefix.
    /// </summary>
    private bool _isStartOfLine = true;
    public TimeStampedTextWriter(TextWriter originalWriter) => _originalWriter = originalWriter;
    public override System.Text.Encoding Encoding => _originalWriter.Encoding;
    public override void Write(char value)
    {
        // For Write('a'), Write('\n'), Write('b'), a prefix is written before 'a' and again before
        // 'b'.
        if (_isStartOfLine) { _originalWriter.Write($"{AppStrings.LogTimePrefix}{DateTime.Now:HH:mm:ss}{AppStrings.LogTimeSuffix}"); _isStartOfLine = false; }
        _originalWriter.Write(value);
        if (value == '\n') _isStartOfLine = true;
    }
    public override void Write(string? value)
    {
        if (value == null) return;
        if (_isStartOfLine) { _originalWriter.Write($"{AppStrings.LogTimePrefix}{DateTime.Now:HH:mm:ss}{AppStrings.LogTimeSuffix}"); _isStartOfLine = false; }
        _originalWriter.Write(value);
        // Only a line break at the end of the string starts a new line; breaks inside it get no
        // prefix.
        if (value.EndsWith(AppStrings.LineBreak)) _isStartOfLine = true;
    }
    public override void WriteLine(string? value)
    {
        // Always stamped, whatever _isStartOfLine says, since this call starts its own output and
        // ends the line.
        _originalWriter.WriteLine($"{AppStrings.LogTimePrefix}{DateTime.Now:HH:mm:ss}{AppStrings.LogTimeSuffix}{value}");
        _isStartOfLine = true;
    }
    /// <summary>
    /// Disposing this writer also disposes the wrapped writer.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _originalWriter.Dispose(); base.Dispose(disposing); }
}
