/*
 * Keeps a game install current before starting it. On load it removes leftover files and staging
 * folders, closes a game client running from this folder, and reads the language and server
 * address from config.json. It then asks every candidate source for version.txt and records those
 * that answer in _reachableSources, which every later manifest fetch and download reads, so the
 * version probe must run first. A newer version is installed from its signed game manifest:
 * changed files are downloaded by hash into a staging folder, program signatures are checked,
 * files are copied into place and only then is version.txt rewritten. When the version is current,
 * the installed files are checked against the manifest and repaired the same way. On success
 * GameData/Client.exe is started and the form closes; otherwise Retry and Exit buttons appear, and
 * each status message is shown and spoken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Launcher
{
    /// <summary>
    /// A WinForms window whose Load handler drives the whole flow. Work after each await resumes on
    /// the UI thread, while hashing and copying run on the thread pool and reach the controls only
    /// through RunOnUi.
    /// </summary>
    public class UpdaterForm : Form
    {
        // --- Configuration ---
        // Download mirror, the game server's update folder and the game server's default address.
        private const string CloudflareBase = "https://downloads.example/download/windows/";
        private const string ServerUpdateFolder = "windows/";
        private const string DefaultServerHost = "play.example";

        // Thumbprint of the only certificate whose signatures are accepted.
        private const string TrustedSignerThumbprint = "FC6EB95E837AC5FC366B8FAB6E0521E7237752B2";

        // The certificate that matches TrustedSignerThumbprint, so a machine
        // that has never imported it can still check files the server signed.
        private const string TrustedSignerCertBase64 = "MIIDSDCCAjCgAwIBAgIUCbb2vosM2SJ1j7Nu/X3611UJTeswDQYJKoZIhvcNAQELBQAwITEfMB0GA1UEAwwWU3RhbmQtaW4gdXBkYXRlIHNpZ25lcjAeFw0yNjEyMTQwMjM5NDVaFw0zNjEyMTEwMjM5NDVaMCExHzAdBgNVBAMMFlN0YW5kLWluIHVwZGF0ZSBzaWduZXIwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQCJ9ZFXNYzUziYsc0QJ+raEgQOt3ExSCr/X5vFoXMTmQn8+f7wuT85mTJSOPFbrxvc6OufjCykGcg3ymDoG14UnT6eNFAbJ8ZNhGoUsG6H8yyVnHzv2ptExxsdNEo0hLfRzOvn270qMJtzNDIkNMIYZA/9c8DEpp9Fc30lrxmGEG1rAcsn/PMeD7zdE1xHkjKcpFsJmqhNm+B0wu+zL2MxgqFe+PdmvhCjKoiCsU8fEE4QyXGMTPnCGAqev97BaJlOi5ZBOzODreYAHHGrfGEK92+LhzFMgzvcrh3NwD/sWtC8TXISRzlnYGPyt+ksKh22iv0ZciFTIUMgf05O1+G5bAgMBAAGjeDB2MB0GA1UdDgQWBBSTuNtEh0f0j/LLuMl+18Gnn828ozAfBgNVHSMEGDAWgBSTuNtEh0f0j/LLuMl+18Gnn828ozAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIHgDATBgNVHSUEDDAKBggrBgEFBQcDAzANBgkqhkiG9w0BAQsFAAOCAQEACI3KyLyZkCt+VDA365jDwDRuqemFnTpqIxqw9xCx/1BqF9qBwqVBnyW2UGfUBPHvavue9CPQqyLooDproFLTR0XCg3q7ACIs/vkAkokiWTDbRFYcWOYQLPPlUNhdYG+A+01nJurWzpDEGgOKTImgj6+WzQ3PCsm43zncEBPPgH7/4JCvs1F2wO4/gMfD2hp9PWAuYc1We9ZXTzSe4pLaU/7v9OWMWmdfaKEyGHJm+lcQadkPR9p02kT4QkR2HZBxR2MX0IhNdP3AZcoRaitPw5Lut59D6lo0Cjwgy1Bqjri4Uej9cPvN5Xo6wGMZv543PMSma3mtqkFgqY/PaNt/gA==";

        // The retired patch manifest, and the signed game manifest.
        private const string PatchManifestName = "update_manifest.txt";
        /// <summary>
        /// The two retired patch names are only used so CleanupUnexpectedFiles can delete them.
        /// </summary>
        private const string PatchSignatureName = "update_manifest.sig";
        private const string GameManifestName = "game_manifest.txt";
        private const string GameSignatureName = "game_manifest.sig";
        /// <summary>
        /// Each line of this cache is "hash|length|ticks|relative-path". FindDamagedFiles rewrites
        /// it on every check with only the files that passed.
        /// </summary>
        private const string FileCheckCacheName = "file_check_cache.txt";
        /// <summary>
        /// The upper limit on concurrent file downloads passed to Parallel.ForEachAsync.
        /// </summary>
        private const int MaxDownloadThreads = 8;
        /// <summary>
        /// Matched exactly, case-sensitively, against the path field of a manifest line. The
        /// launcher's line is not under GameData/, so TryParseGameManifest drops it and
        /// FindNewerLauncher reads the raw lines to find it.
        /// </summary>
        private const string LauncherManifestPath = "Launcher/EvreVo.exe";
        /// <summary>
        /// A newer launcher is placed here rather than over the running executable. Its file name
        /// is in RequiresSignature's list, so it gets the publisher signature check.
        /// </summary>
        private const string LauncherUpdateRelPath = "GameData/LauncherUpdate.tmp";
        private const string UpdateStagingFolder = "update_staging";
        private const string RepairStagingFolder = "repair_staging";
        /// <summary>
        /// A SHA-256 digest is 32 bytes, so its hex form is 64 characters.
        /// </summary>
        private const int Sha256HexLength = 64;
        private const int ManifestTimeoutSeconds = 10;
        /// <summary>
        /// Each attempt tries every source in order. The pause after attempt n is RetryDelayMs * n:
        /// 1 s, 2 s and 3 s, so a file that fails everywhere costs 6 s of waiting plus the request
        /// time.
        /// </summary>
        private const int DownloadAttemptsPerFile = 3;
        private const int RetryDelayMs = 1000;
        private const int DownloadBufferBytes = 65536;
        /// <summary>
        /// 1024 * 1024. For example, 5,242,880 bytes is shown as "5.00 MB".
        /// </summary>
        private const double BytesPerMegabyte = 1048576.0;
        private const int UpToDateDelayWithReaderMs = 1500;
        private const int UpToDateDelayMs = 300;
        private const int UpdateDoneDelayMs = 1500;
        private const string SupportEmail = "help@desk.example";
        /// <summary>
        /// Applies to a single request to a single source. The download HttpClient has no timeout
        /// of its own, so this token is the only time limit on a file transfer.
        /// </summary>
        private static readonly TimeSpan FileDownloadTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Every path the updater reads, writes or deletes is built from this folder.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private SpeechSynthesizer? synthesizer;
        private TextBox? statusLabel;
        private TextBox? progressLabel;
        private ProgressBar? progressBar;
        /// <summary>
        /// True while the Retry and Exit buttons are offered. It gates the Enter, Escape and C keys
        /// and keeps RetryStart from starting the flow a second time.
        /// </summary>
        private bool _startBlocked;
        private Button? _retryButton;
        private Button? _exitButton;

        // --- Accessibility Interop ---
        [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// Win32 action code that makes SystemParametersInfo write the system screen-reader flag
        /// into the bool passed by reference.
        /// </summary>
        private const int SPI_GETSCREENREADER = 0x0046;

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);
        
        // Screen Reader status cache
        private static bool? _cachedScreenReaderActive = null;
        /// <summary>
        /// The cached screen-reader result is reused for 2 seconds after this time, because the
        /// fallback scans every running process.
        /// </summary>
        private static DateTime _lastScreenReaderCheck = DateTime.MinValue;

        /// <summary>
        /// Messages keyed first by two-letter language code and then by message key. Every key the
        /// code looks up must exist under both languages. repair_start takes one format argument
        /// and update_found takes three, the third shown with two decimals.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Loc = new()
        {
            { "th", new Dictionary<string, string>
                {
                    {"check_update", "กำลังตรวจสอบหาเวอร์ชั่นอัปเดต"},
                    {"no_config", "ไม่พบไฟล์ตั้งค่า config"},
                    {"download_done", "ดาวน์โหลดเสร็จสิ้น กำลังติดตั้ง"},
                    {"update_done", "อัปเดตเสร็จสมบูรณ์ กำลังเข้าสู่เกม"},
                    {"up_to_date", "ตัวเกมเป็นเวอร์ชันล่าสุดแล้ว กำลังเข้าสู่เกม"},
                    {"server_error", "เชื่อมต่อเซิร์ฟเวอร์อัปเดตไม่ได้ จึงเปิดเกมไม่ได้ ตรวจอินเทอร์เน็ตแล้วกด Enter เพื่อลองใหม่ หรือ Escape เพื่อออก ถ้ายังไม่ได้ ติดต่อเราที่ help@desk.example กด C เพื่อคัดลอกอีเมล"},
                    {"update_failed", "อัปเดตไม่สำเร็จ จึงเปิดเกมไม่ได้ กด Enter เพื่อลองใหม่ หรือ Escape เพื่อออก"},
                    {"update_rejected", "ไฟล์อัปเดตไม่ผ่านการตรวจสอบความปลอดภัย จึงเปิดเกมไม่ได้ กด Enter เพื่อลองใหม่ หรือ Escape เพื่อออก"},
                    {"no_client", "ไม่พบไฟล์ตัวเกม Client.exe และซ่อมไม่ได้ กรุณาดาวน์โหลดตัวเกมชุดเต็มใหม่"},
                    {"checking_files", "กำลังตรวจไฟล์เกม"},
                    {"repair_start", "กำลังอัปเดตไฟล์เกม {0} ไฟล์"},
                    {"repair_done", "อัปเดตไฟล์เกมเสร็จแล้ว กำลังเข้าสู่เกม"},
                    {"repair_failed", "ตรวจหรือซ่อมไฟล์เกมไม่สำเร็จ จึงเปิดเกมไม่ได้ กด Enter เพื่อลองใหม่ หรือ Escape เพื่อออก"},
                    {"retry_button", "ลองใหม่"},
                    {"email_copied", "คัดลอกอีเมล help@desk.example แล้ว"},
                    {"exit_button", "ออก"},
                    {"update_found", "พบเวอร์ชันใหม่ {0} ต้องดาวน์โหลด {1} ไฟล์ ขนาด {2:F2} MB"}
                }
            },
            { "en", new Dictionary<string, string>
                {
                    {"check_update", "Checking for update version."},
                    {"no_config", "Configuration file not found."},
                    {"download_done", "Download complete. Installing."},
                    {"update_done", "Update complete. Launching game."},
                    {"up_to_date", "Game is up to date. Launching game."},
                    {"server_error", "Could not reach the update server, so the game cannot open. Check your internet, then press Enter to try again or Escape to exit. If it still fails, contact us at help@desk.example. Press C to copy the email."},
                    {"update_failed", "The update failed, so the game cannot open. Press Enter to try again or Escape to exit."},
                    {"update_rejected", "The update failed a security check, so the game cannot open. Press Enter to try again or Escape to exit."},
                    {"no_client", "Client.exe is missing and could not be repaired. Please download the full game again."},
                    {"checking_files", "Checking game files."},
                    {"repair_start", "Updating {0} game file(s)."},
                    {"repair_done", "Game files updated. Launching game."},
                    {"repair_failed", "The game files could not be checked or repaired, so the game cannot open. Press Enter to try again or Escape to exit."},
                    {"retry_button", "Try again"},
                    {"email_copied", "Copied help@desk.example"},
                    {"exit_button", "Exit"},
                    {"update_found", "Found new version {0}. Downloading {1} file(s), {2:F2} MB."}
                }
            }
        };
        /// <summary>
        /// Set in the Load handler from the UI culture or config.json. Any code without a table in
        /// Loc falls back to "en".
        /// </summary>
        private string currentLang = "en";
        /// <summary>
        /// Assigned by the Load handler only after config.json has been read and any stale address
        /// replaced.
        /// </summary>
        private string _serverIp = DefaultServerHost;

        /// <summary>
        /// KeyPreview lets the form see key presses before the focused control, which may be a
        /// read-only text box or the Retry button.
        /// </summary>
        public UpdaterForm()
        {
            InitializeComponent();
            KeyPreview = true;
            KeyDown += UpdaterForm_KeyDown;
        }

        /// <summary>
        /// Builds the controls in code. The status and progress lines are read-only borderless
        /// TextBoxes with TabStop on, so they can take focus and be read by assistive tools, and
        /// their AccessibleName values are bilingual.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "EvreVo Updater";
            Size = new Size(500, 250);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(15, 15, 20);
            ForeColor = Color.White;
            ShowIcon = false;

            Label title = new Label { Text = "EVREVO", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(20, 20), ForeColor = Color.Cyan };
            Controls.Add(title);

            statusLabel = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(15, 15, 20), ForeColor = Color.White, TabStop = true, Text = "Initializing...", Font = new Font("Segoe UI", 10), Size = new Size(440, 25), Location = new Point(20, 70), AccessibleRole = AccessibleRole.Text, AccessibleName = "Status / สถานะ" };
            Controls.Add(statusLabel);

            progressBar = new ProgressBar { Size = new Size(440, 20), Location = new Point(20, 105), Style = ProgressBarStyle.Continuous, AccessibleRole = AccessibleRole.ProgressBar, AccessibleName = "Progress / ความคืบหน้า" };
            Controls.Add(progressBar);

            progressLabel = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(15, 15, 20), ForeColor = Color.LightGray, TabStop = true, Text = "0.00 MB / 0.00 MB (0%)", Font = new Font("Segoe UI", 9), Size = new Size(440, 25), Location = new Point(20, 135), AccessibleRole = AccessibleRole.Text, AccessibleName = "Progress Percent / เปอร์เซ็นต์" };
            Controls.Add(progressLabel);

            Load += UpdaterForm_Load;
            FormClosing += UpdaterForm_FormClosing;
        }

        /// <summary>
        /// Releases the speech synthesizer created in the Load handler. It is still null if the
        /// window closes before Load runs.
        /// </summary>
        private void UpdaterForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            synthesizer?.Dispose();
        }

        /// <summary>
        /// While the start is blocked, Enter, Escape and C are handled and consumed. At other
        /// times, Up and Down speak the status and progress lines together.
        /// </summary>
        private void UpdaterForm_KeyDown(object? sender, KeyEventArgs e)
        {
            if (HandleStartBlockedKey(e.KeyCode))
            {
                e.Handled = true;
                // Suppressing the key press keeps the handled key from also reaching the focused
                // control, such as the Retry button.
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                Speak(statusLabel!.Text + ". " + progressLabel!.Text, true);
            }
        }

        /// <summary>
        /// Stale files are removed and a running client from this folder is closed before any game
        /// file is checked or replaced. The language and voice are chosen before the first message,
        /// so every announcement uses the selected language.
        /// </summary>
        private async void UpdaterForm_Load(object? sender, EventArgs e)
        {
            CleanupUnexpectedFiles();
            CloseRunningGameClient();
            synthesizer = new SpeechSynthesizer();
            synthesizer.SetOutputToDefaultAudioDevice();

            // Server the running game talks to. Defaults to the built-in
            // address; config.json can override it.
            string serverIp = DefaultServerHost;

            string configPath = Path.Combine(BaseDir, "config.json");
            // The UI culture's two-letter code, lower-cased, for example "th" for a Thai UI.
            string sysLang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            currentLang = sysLang;

            if (File.Exists(configPath))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
                    // If a property is not a string, GetString throws and the outer catch keeps
                    // whatever values were already set.
                    if (doc.RootElement.TryGetProperty("Language", out var langProp)) currentLang = langProp.GetString() ?? sysLang;
                    if (doc.RootElement.TryGetProperty("ServerIP", out var ipProp)) serverIp = ipProp.GetString() ?? DefaultServerHost;
                    // Addresses older installs were shipped with (old LAN, old
                    // dynamic DNS). A stale config line is rewritten instead of kept.
                    if (serverIp == "10.159.34.25" || serverIp.StartsWith("10.159.") || serverIp == "legacy-host.example")
                    {
                        // The stale address is replaced in memory first, so the game uses the
                        // default host even if the file below cannot be rewritten.
                        serverIp = DefaultServerHost;
                        try
                        {
                            // Copies every top-level property of the config unchanged except
                            // ServerIP, which gets the default host. The properties keep their
                            // order, and the file is written back indented.
                            var configRoot = new Dictionary<string, object?>();
                            foreach (var prop in doc.RootElement.EnumerateObject())
                            {
                                configRoot[prop.Name] = prop.Name == "ServerIP" ? DefaultServerHost : prop.Value.Clone();
                            }
                            if (!configRoot.ContainsKey("ServerIP")) configRoot["ServerIP"] = DefaultServerHost;
                            string newConfig = JsonSerializer.Serialize(configRoot, new JsonSerializerOptions { WriteIndented = true });
                            File.WriteAllText(configPath, newConfig);
                        }
                        catch (Exception) { /* keep the fallback in memory even if the file cannot be rewritten */ }
                    }
                }
                catch (Exception) { }
            }
            if (!Loc.ContainsKey(currentLang)) currentLang = "en";

            // Selects the first installed voice whose culture has the same two-letter language. If
            // none matches, the synthesizer keeps its default voice.
            string langCode = currentLang == "th" ? "th" : "en";
            foreach (var vc in synthesizer.GetInstalledVoices())
            {
                if (vc.VoiceInfo.Culture.TwoLetterISOLanguageName == langCode)
                {
                    synthesizer.SelectVoice(vc.VoiceInfo.Name);
                    break;
                }
            }

            // Without a config file, the message is shown for 2 seconds and the flow continues
            // with the UI language and the default host.
            if (!File.Exists(configPath))
            {
                SpeakAndDisplay(Loc[currentLang]["no_config"]);
                await Task.Delay(2000);
            }

            _serverIp = serverIp;
            await StartGameWhenUpToDateAsync();
        }

        // --- Update ---

        private sealed record UpdateSource(string BaseUrl, string RawVersion, Version Version);

        // Addresses that answered with a valid version during this run's
        // version probe. Every later fetch of the manifest or a file walks
        // this list instead of hardcoding one mirror.
        private static List<UpdateSource> _reachableSources = new();
        /// <summary>
        /// RelPath uses forward slashes and is relative to BaseDir, Size is in bytes, and Hash is
        /// lower-case SHA-256 hex. The manifest parsers always store the hash lower-cased.
        /// </summary>
        private sealed record GameFileEntry(string RelPath, long Size, string Hash);

        /// <summary>
        /// Done is changed with Interlocked by the parallel downloads, and goes down again when a
        /// failed download is rolled back. LastAnnounced and LastUi are only read or written while
        /// Lock is held.
        /// </summary>
        private sealed class DownloadProgress
        {
            public long Done;
            public int LastAnnounced;
            public DateTime LastUi = DateTime.MinValue;
            public readonly object Lock = new();
        }

        /// <summary>
        /// The raw manifest and signature bytes are kept so they can be saved as the offline cache.
        /// Sources holds only the sources whose copy of the manifest passed validation.
        /// </summary>
        private sealed record ManifestDownload(
            byte[] Data,
            byte[] Signature,
            List<GameFileEntry> Entries,
            List<UpdateSource> Sources);

        /// <summary>
        /// Null and surrounding whitespace are tolerated, so "1.2.3\r\n" gives 1.2.3 and "abc"
        /// gives null. Version compares components exactly, so 1.2 and 1.2.0 are not equal, and 1.2
        /// counts as lower.
        /// </summary>
        private static Version? ParseVersion(string text) =>
            Version.TryParse((text ?? "").Trim(), out var v) ? v : null;

        // Every address answers "version.txt"; the newest one names the server
        // that has the files that version asks for.
        private static async Task<UpdateSource?> FindNewestSourceAsync(string serverIp)
        {
            // Candidates are the mirror, the configured server on port 8080, the default host when
            // the config names another address, and the local machine when a process named
            // "server" is running.
            var candidates = new List<string>
            {
                // Mirror first: on equal versions the first answer wins.
                CloudflareBase,
                "http://" + serverIp + ":8080/" + ServerUpdateFolder,
            };
            if (!serverIp.Equals(DefaultServerHost, StringComparison.OrdinalIgnoreCase))
            {
                candidates.Add("http://" + DefaultServerHost + ":8080/" + ServerUpdateFolder);
            }
            if (Process.GetProcessesByName("server").Length > 0)
            {
                candidates.Add("http://127.0.0.1:8080/" + ServerUpdateFolder);
            }
            // One client with a 5-second timeout probes all candidates at once. WhenAll returns
            // the results in candidate order, not in the order the answers arrive.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var results = await Task.WhenAll(candidates.Select(async baseUrl =>
            {
                try
                {
                    string raw = (await client.GetStringAsync(baseUrl + "version.txt")).Trim();
                    var version = ParseVersion(raw);
                    // An answer that is not a version is logged and dropped. Network errors and
                    // timeouts drop the source without a log line.
                    if (version == null) { LogLine("updater_error.log", baseUrl + "version.txt is not a version number"); return null; }
                    return new UpdateSource(baseUrl, raw, version);
                }
                catch (Exception) { return null; }
            }));
            // OrderByDescending is stable, so sources with the same version keep candidate order
            // and the mirror stays ahead of the servers.
            _reachableSources = results.Where(r => r != null).Select(r => r!).OrderByDescending(r => r.Version).ToList();
            UpdateSource? best = null;
            foreach (var r in results)
            {
                // The strict greater-than keeps the earliest candidate on ties. For example, if
                // the mirror and the server both report 2.1.0, the mirror is returned.
                if (r != null && (best == null || r.Version > best.Version)) best = r;
            }
            return best;
        }

        /// <summary>
        /// The byte counter is always updated, even when the display is skipped. For example,
        /// 3,145,728 of 10,485,760 bytes gives 30%, the display reads "3.00 MB / 10.00 MB (30%)",
        /// and step 30 is spoken once. LastAnnounced never goes down, so a step already spoken is
        /// not repeated after a failed download is rolled back.
        /// </summary>
        private void ReportProgress(DownloadProgress p, long totalBytes, long added)
        {
            long done = Interlocked.Add(ref p.Done, added);
            // A zero total, such as a list of empty files, updates the counter but never divides
            // by it.
            if (totalBytes <= 0) return;
            lock (p.Lock)
            {
                // The counter is always updated; the display is throttled,
                // except for the final update.
                if (done < totalBytes && (DateTime.UtcNow - p.LastUi).TotalMilliseconds <= 33) return;
                p.LastUi = DateTime.UtcNow;
                int percent = (int)Math.Clamp(done * 100 / totalBytes, 0, 100);
                double doneMB = done / BytesPerMegabyte;
                double totalMB = totalBytes / BytesPerMegabyte;
                RunOnUi(() => { progressBar!.Value = percent; progressLabel!.Text = $"{doneMB:F2} MB / {totalMB:F2} MB ({percent}%)"; });
                int step = percent / 10 * 10;
                if (step > p.LastAnnounced)
                {
                    p.LastAnnounced = step;
                    SpeakAndDisplay((currentLang == "th") ? $"ดาวน์โหลดแล้ว {step} เปอร์เซ็นต์" : $"Downloaded {step} percent", false);
                }
            }
        }

        // --- File-list handling ---
        // Game files are listed in a signed manifest and downloaded from the
        // server by content hash.

        private static bool VerifyManifestSignature(byte[] data, byte[] signature)
        {
            // Only the embedded certificate is used, and it must have the pinned thumbprint. The
            // check is RSA with PKCS#1 v1.5 padding over the SHA-256 of the exact bytes received,
            // so any changed byte fails. Any exception, including bad Base64, returns false.
            try
            {
                using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(TrustedSignerCertBase64));
                if (!cert.Thumbprint.Equals(TrustedSignerThumbprint, StringComparison.OrdinalIgnoreCase)) return false;
                using var rsa = cert.GetRSAPublicKey();
                return rsa != null && rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception) { return false; }
        }

        // First line is "version=M.m.b", the rest are "sha256 length relative-path".
        private static bool TrySplitManifest(byte[] data, out Version? version, out List<string> lines)
        {
            // The text is decoded as UTF-8, a byte-order mark is removed, it is split on '\n' with
            // a trailing '\r' trimmed, and empty lines are dropped. For example,
            // "version=1.4.0\r\n<hash> 1024 GameData/a.dat\r\n" gives version 1.4.0 and one file
            // line. The lines are filled even when the version cannot be parsed, but false is
            // returned then.
            version = null; lines = new List<string>();
            var raw = Encoding.UTF8.GetString(data).TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
            if (raw.Length == 0 || !raw[0].StartsWith("version=", StringComparison.Ordinal)) return false;
            version = ParseVersion(raw[0].Substring("version=".Length));
            lines.AddRange(raw.Skip(1));
            return version != null;
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns lower-case hex. Every
        /// caller passes a newly opened stream, so the whole file is hashed.
        /// </summary>
        private static string HashStream(Stream s) =>
            Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();

        // Signed list of every file the game program uses, with its exact hash.
        private static bool TryParseGameManifest(byte[] data, byte[] signature, Version localVersion, out List<GameFileEntry> entries, out string error)
        {
            // The signature is checked against the raw bytes before any parsing, and the version
            // must equal the one asked for exactly. A malformed line rejects the whole manifest,
            // but a line whose path fails a filter is silently skipped. Only the length of the
            // hash field is checked here.
            entries = new List<GameFileEntry>();
            if (!VerifyManifestSignature(data, signature)) { error = "game_manifest signature is not valid"; return false; }
            if (!TrySplitManifest(data, out var version, out var lines)) { error = "game_manifest has no version line"; return false; }
            if (version != localVersion) { error = $"game_manifest version {version} does not match installed {localVersion}"; return false; }
            // The trailing separator stops a sibling folder from passing the prefix check. For
            // example, C:\Game\ is not a prefix of C:\GameX\a.dat.
            string baseFull = Path.GetFullPath(BaseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var line in lines)
            {
                // The third field keeps the rest of the line, so a path may contain spaces.
                var f = line.Split(' ', 3);
                if (f.Length != 3 || f[0].Length != Sha256HexLength || !long.TryParse(f[1], out long size)) { error = "bad game_manifest line: " + line; return false; }
                string hash = f[0].ToLowerInvariant();
                string rawPath = f[2].Replace('\\', '/');
                // Only paths under GameData/ are kept. Paths containing "..", paths under
                // GameData/custom/, the launcher's own file names and paths that resolve outside
                // BaseDir are all dropped.
                if (!rawPath.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)) continue;
                if (rawPath.Contains("..") || rawPath.StartsWith("GameData/custom/", StringComparison.OrdinalIgnoreCase)) continue;
                string fileName = Path.GetFileName(rawPath);
                if (IsLauncherOwnedFile(fileName)) continue;
                string resolved = Path.GetFullPath(Path.Combine(BaseDir, rawPath.Replace('/', Path.DirectorySeparatorChar)));
                if (!resolved.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) continue;
                entries.Add(new GameFileEntry(rawPath, size, hash));
            }
            error = "";
            return true;
        }

        // Game files that are missing or whose content does not hash to what
        // the signed list says. A size match alone is not enough: a file can be
        // overwritten with different content of the same size. Files already
        // verified by the local cache (size, timestamp and content hash all
        // match) are not read a second time — reading a whole file to hash it
        // is slow, and most of these files never change.
        private static List<GameFileEntry> FindDamagedFiles(List<GameFileEntry> entries)
        {
            // Cache lines that do not split into four fields with numeric length and ticks are
            // ignored, and a missing or unreadable cache only means more hashing. Lookups by path
            // ignore case.
            string cachePath = Path.Combine(BaseDir, FileCheckCacheName);
            var cache = new Dictionary<string, (string Hash, long Size, long Stamp)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(cachePath))
                    foreach (var line in File.ReadAllLines(cachePath))
                    {
                        // The path is the last field, so a path may itself contain '|'.
                        var f = line.Split('|', 4);
                        if (f.Length == 4 && long.TryParse(f[1], out long s) && long.TryParse(f[2], out long st))
                            cache[f[3]] = (f[0], s, st);
                    }
            }
            catch (Exception) { }
            var damaged = new List<GameFileEntry>();
            var verified = new List<string>();
            foreach (var entry in entries)
            {
                string path = Path.Combine(BaseDir, entry.RelPath.Replace('/', Path.DirectorySeparatorChar));
                var info = new FileInfo(path);
                // A missing file or a length mismatch is reported as damaged without reading the
                // file.
                if (!info.Exists || info.Length != entry.Size) { damaged.Add(entry); continue; }
                long stamp = info.LastWriteTimeUtc.Ticks;
                // The cache is trusted only when the length, the last-write ticks and the stored
                // hash all match the current file and the manifest entry. Any change, such as a
                // newer timestamp, forces a full hash.
                bool ok = cache.TryGetValue(entry.RelPath, out var c) && c.Size == info.Length && c.Stamp == stamp
                          && c.Hash.Equals(entry.Hash, StringComparison.OrdinalIgnoreCase);
                if (!ok)
                {
                    try
                    {
                        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        ok = HashStream(fs).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception) { ok = false; }
                }
                // Only files that pass go back into the cache, so a damaged file is hashed again
                // on the next run.
                if (ok) verified.Add($"{entry.Hash}|{info.Length}|{stamp}|{entry.RelPath}");
                else damaged.Add(entry);
            }
            try { File.WriteAllLines(cachePath, verified); } catch (Exception) { }
            return damaged;
        }


        // The launcher's own files, which the game file list never replaces.
        private static bool IsLauncherOwnedFile(string fileName)
        {
            // Only the file name is compared, so a file with one of these names is skipped in any
            // folder.
            string[] owned = { "EvreVo.exe", "EvreVo.dll", "EvreVo.deps.json", "EvreVo.runtimeconfig.json", "System.Speech.dll", "config.json" };
            return owned.Any(f => f.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        // Programs whose publisher signature is checked on top of the hash
        // from the signed list.
        private static bool RequiresSignature(string fileName)
        {
            // Matched by file name only, ignoring case, wherever the file is placed.
            string[] checkedFiles = { "Client.exe", "Client.dll", "LauncherUpdate.tmp" };
            return checkedFiles.Any(f => f.Equals(fileName, StringComparison.OrdinalIgnoreCase));
        }

        // WinTrust must pass, except for an untrusted root, a chaining error or
        // an expired certificate; the signer must then be the pinned certificate.
        private static bool IsSignedByTrustedPublisher(string path, out string reason)
        {
            try
            {
                // A zero result, or one of the three codes the comment above lists, moves on to
                // the signer check. Any other value rejects the file and reports the code in hex.
                uint result = WinTrust.Verify(path);
                if (result != 0
                    && result != 0x800B0109
                    && result != 0x800B010A
                    && result != 0x800B0101)
                {
                    reason = $"WinVerifyTrust 0x{result:X8}";
                    return false;
                }
                // GetCertHashString gives the signing certificate's SHA-1 thumbprint in hex, and
                // it is compared with the pinned value ignoring case.
                string signer = X509Certificate.CreateFromSignedFile(path).GetCertHashString();
                if (!signer.Equals(TrustedSignerThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "Unexpected signer " + signer;
                    return false;
                }
                reason = "";
                return true;
            }
            catch (Exception e)
            {
                reason = e.Message;
                return false;
            }
        }

        // A game client started from this folder would keep its files locked.
        private static void CloseRunningGameClient()
        {
            // Only a process named "Client" whose main module is this install's
            // GameData\Client.exe is killed. A process whose path cannot be read is skipped, and
            // the kill waits at most 2 seconds for the process to exit.
            string clientPath = Path.GetFullPath(Path.Combine(BaseDir, "GameData", "Client.exe"));
            foreach (var proc in Process.GetProcessesByName("Client"))
            {
                using (proc)
                {
                    try
                    {
                        string? running = proc.MainModule?.FileName;
                        if (running == null || !string.Equals(Path.GetFullPath(running), clientPath, StringComparison.OrdinalIgnoreCase)) continue;
                        proc.Kill();
                        proc.WaitForExit(2000);
                    }
                    catch (Exception) { }
                }
            }
        }

        // ---------- Game file repair ----------

        // Checks the game files against a game manifest that is itself signed.
        // Each entry carries the file's content hash, so a file that exists and
        // has the right length can still be reported damaged. Anything found
        // that way is downloaded back the same way a version upgrade downloads
        // them, by hash.
        private async Task<bool> CheckAndRepairGameFilesAsync()
        {
            // The manifest for the installed version is fetched online first and saved as the
            // cache. If no source has it, the cached copy is used, with the same signature and
            // version checks. Offline, the cached copy can still find damaged files, but with no
            // sources any damage returns false.
            string versionPath = Path.Combine(BaseDir, "version.txt");
            if (!File.Exists(versionPath)) { LogLine("updater_error.log", "version.txt missing, game files cannot be checked"); return false; }
            Version? localVersion = ParseVersion(File.ReadAllText(versionPath));
            if (localVersion == null) { LogLine("updater_error.log", "version.txt is not a version number"); return false; }

            string cachedManifest = Path.Combine(BaseDir, GameManifestName);
            string cachedSignature = Path.Combine(BaseDir, GameSignatureName);
            ManifestDownload? fetched = await FetchGameManifestAsync(localVersion);
            List<GameFileEntry>? entries = fetched?.Entries;
            List<UpdateSource> repairSources = fetched?.Sources ?? new List<UpdateSource>();
            if (fetched != null) SaveManifestCache(fetched);
            if (entries == null && File.Exists(cachedManifest) && File.Exists(cachedSignature))
            {
                if (TryParseGameManifest(File.ReadAllBytes(cachedManifest), File.ReadAllBytes(cachedSignature), localVersion, out var cached, out var cachedError))
                    entries = cached;
                else
                    LogLine("updater_error.log", "Cached " + GameManifestName + ": " + cachedError);
            }
            if (entries == null)
            {
                LogLine("updater_error.log", $"No valid {GameManifestName} for version {localVersion}");
                return false;
            }

            RunOnUi(() => statusLabel!.Text = Loc[currentLang]["checking_files"]);
            // Hashing runs on the thread pool so the window stays responsive.
            var damaged = await Task.Run(() => FindDamagedFiles(entries));
            if (damaged.Count == 0) return true;

            // Only the first 20 paths are logged, to keep the log line short.
            LogLine("updater_error.log", $"{damaged.Count} game files missing or damaged: {string.Join(", ", damaged.Take(20).Select(d => d.RelPath))}");
            if (repairSources.Count == 0) return false;
            SpeakAndDisplay(string.Format(Loc[currentLang]["repair_start"], damaged.Count));

            string stagingDir = Path.Combine(BaseDir, RepairStagingFolder);
            int remaining;
            try
            {
                // The count of failed downloads is not checked here. A file that failed has no
                // staged copy, so its File.Copy throws and the file is counted in remaining.
                await DownloadToStagingAsync(damaged, repairSources, stagingDir);
                remaining = await Task.Run(() => PlaceStagedFiles(damaged, stagingDir));
            }
            finally
            {
                // The staging folder is removed even when a download or copy throws.
                TryDeleteDirectory(stagingDir);
            }
            if (remaining > 0) return false;

            SpeakAndDisplay(Loc[currentLang]["repair_done"]);
            await Task.Delay(UpdateDoneDelayMs);
            return true;
        }

        private static bool IsAnyScreenReaderActive()
        {
            // Either check reporting a screen reader is enough.
            return NvdaBridge.IsRunning() || IsScreenReaderActive();
        }

        private static bool IsScreenReaderActive()
        {
            // Within 2 seconds of the last check, the cached result is returned without calling
            // into Windows.
            if (_cachedScreenReaderActive.HasValue && (DateTime.UtcNow - _lastScreenReaderCheck).TotalSeconds < 2)
                return _cachedScreenReaderActive.Value;

            bool active = false;
            // 1. Direct NVDA check
            try { if (FindWindow("nvda", null) != IntPtr.Zero) active = true; } catch { }
            // 2. System flag check (SAPI, JAWS, etc)
            if (!active) {
                try { bool scr = false; SystemParametersInfo(SPI_GETSCREENREADER, 0, ref scr, 0); if (scr) active = true; } catch { }
            }
            // 3. Fallback process search
            if (!active) {
                try {
                    // Process names are compared ignoring case, each Process object is disposed,
                    // and the scan stops at the first match.
                    string[] readers = { "nvda", "jfw", "narrator", "supernova", "zdamned" };
                    foreach (var p in Process.GetProcesses())
                    {
                        using (p)
                        {
                            try { if (readers.Any(sr => p.ProcessName.Equals(sr, StringComparison.OrdinalIgnoreCase))) { active = true; break; } } catch { }
                        }
                    }
                } catch { }
            }
            _cachedScreenReaderActive = active;
            _lastScreenReaderCheck = DateTime.UtcNow;
            return active;
        }

        /// <summary>
        /// Control.AccessibilityNotifyClients is protected, so it is found and called through
        /// reflection to raise a NameChange event with child id 0 after the new name is set. The
        /// control is focused so the event concerns the focused element. If the method is not
        /// found, nothing is raised.
        /// </summary>
        private void NotifyAccessibilityNameChange(Control control, string text)
        {
            try
            {
                control.AccessibleName = text;
                control.Focus();
                var notify = typeof(Control).GetMethod("AccessibilityNotifyClients", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(AccessibleEvents), typeof(int) }, null);
                notify?.Invoke(control, new object[] { AccessibleEvents.NameChange, 0 });
            }
            catch { }
        }

        private void RunOnUi(Action action)
        {
            // Calls made after the window starts closing do nothing. Invoke runs the action
            // synchronously, so the calling thread waits until the UI thread has finished it.
            if (IsDisposed || Disposing) return;
            try
            {
                if (InvokeRequired) Invoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void SpeakAndDisplay(string text, bool interrupt = true)
        {
            RunOnUi(() => statusLabel!.Text = text);
            Speak(text, interrupt);
        }

        /// <summary>
        /// The bridge is tried first. If it does not speak and a screen reader is detected, the
        /// status control's accessible name is changed so the reader announces it. Only when
        /// neither applies is the built-in synthesizer used.
        /// </summary>
        private void Speak(string text, bool interrupt)
        {
            // Direct NVDA bridge
            if (NvdaBridge.TrySpeak(text, interrupt)) return;

            // UIA fallback
            if (IsScreenReaderActive())
            {
                RunOnUi(() => NotifyAccessibilityNameChange(statusLabel!, text));
                return;
            }

            try
            {
                if (synthesizer == null) return;
                // With interrupt set, queued and current speech is cancelled so the new message is
                // heard at once. Progress announcements pass false and wait their turn.
                if (interrupt) synthesizer.SpeakAsyncCancelAll();
                synthesizer.SpeakAsync(text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing client blocks the start with the no_client message. The client starts with
        /// GameData as its working directory, and AllowSetForegroundWindow lets it bring its window
        /// to the front after this form closes.
        /// </summary>
        private void LaunchGame()
        {
            string gameClient = Path.Combine(BaseDir, "GameData", "Client.exe");
            if (!File.Exists(gameClient))
            {
                ShowStartBlocked("no_client");
                return;
            }
            var proc = Process.Start(new ProcessStartInfo { FileName = gameClient, WorkingDirectory = Path.GetDirectoryName(gameClient)! });
            if (proc != null) { try { AllowSetForegroundWindow(proc.Id); } catch (Exception) { } }
            RunOnUi(() => Close());
        }

        private static void LogLine(string fileName, string line)
        {
            // Each line begins with the local time in sortable "s" format. Write errors are
            // ignored, so logging never stops the update.
            try { File.AppendAllText(Path.Combine(BaseDir, fileName), $"{DateTime.Now:s} {line}{Environment.NewLine}"); }
            catch (Exception) { }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        private static void TryDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception) { }
        }

        // Files that do not belong in the game folders: symbol files, the
        // obfuscator's configuration, update archives and leftover staging folders.
        private static void CleanupUnexpectedFiles()
        {
            // Only the top level of BaseDir and GameData is searched. Staging folders left by an
            // interrupted run are removed here, so each run starts with empty staging.
            try
            {
                string gameData = Path.Combine(BaseDir, "GameData");
                foreach (string dir in new[] { BaseDir, gameData })
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string pdb in Directory.GetFiles(dir, "*.pdb")) TryDeleteFile(pdb);
                    foreach (string defn in Directory.GetFiles(dir, "obfuscar.xml")) TryDeleteFile(defn);
                    foreach (string archive in Directory.GetFiles(dir, "*update*.zip")) TryDeleteFile(archive);
                }
                TryDeleteDirectory(Path.Combine(BaseDir, UpdateStagingFolder));
                TryDeleteDirectory(Path.Combine(BaseDir, RepairStagingFolder));
                // Leftovers from the retired patch update.
                TryDeleteFile(Path.Combine(BaseDir, PatchManifestName));
                TryDeleteFile(Path.Combine(BaseDir, PatchSignatureName));
            }
            catch (Exception) { }
        }

        // Updates to the newest version using that version's signed file list,
        // which is the only authority for file names, sizes and hashes. Returns
        // "update_done", "update_failed" or "update_rejected".
        private async Task<string?> UpdateFromManifestAsync(UpdateSource newest, string versionFile)
        {
            // The new version's manifest decides what is needed. FindDamagedFiles returns the
            // files that differ from it, and also rewrites the check cache as a side effect.
            // version.txt is written only after every file is placed, so any failure keeps the old
            // version and the next run tries the update again.
            var manifest = await FetchGameManifestAsync(newest.Version);
            if (manifest == null)
            {
                LogLine("updater_error.log", "No source has a valid " + GameManifestName + " for version " + newest.RawVersion);
                return "update_failed";
            }
            var needed = await Task.Run(() => FindDamagedFiles(manifest.Entries));
            // The launcher is looked up in the raw manifest lines because TryParseGameManifest
            // drops paths outside GameData/.
            GameFileEntry? launcher = await Task.Run(() => FindNewerLauncher(manifest.Data));
            if (launcher != null) needed.Add(launcher);

            // Every file is downloaded to a staging folder first. Program
            // signatures are checked before any file is placed, so a bad
            // signature leaves the installed files untouched.
            string stagingDir = Path.Combine(BaseDir, UpdateStagingFolder);
            TryDeleteDirectory(stagingDir);
            try
            {
                if (needed.Count > 0)
                {
                    // The size counts each distinct download once, while the announced file count
                    // includes entries that share a download.
                    double needMB = DistinctDownloads(needed).Sum(f => f.Size) / BytesPerMegabyte;
                    SpeakAndDisplay(string.Format(Loc[currentLang]["update_found"], newest.RawVersion, needed.Count, needMB));
                    int failed = await DownloadToStagingAsync(needed, manifest.Sources, stagingDir);
                    if (failed > 0) return "update_failed";
                    if (!StagedProgramsAreSigned(needed, stagingDir)) return "update_rejected";
                    SpeakAndDisplay(Loc[currentLang]["download_done"]);
                    int stillThere = await Task.Run(() => PlaceStagedFiles(needed, stagingDir));
                    if (stillThere > 0) return "update_failed";
                }
                // When nothing needed downloading, the version and cache are still updated,
                // because the installed files already match the new manifest.
                File.WriteAllText(versionFile, newest.RawVersion);
                SaveManifestCache(manifest);
                return "update_done";
            }
            finally
            {
                TryDeleteDirectory(stagingDir);
            }
        }

        // Fetches the signed game manifest for a version from every reachable
        // source of that version. The first valid copy is kept; every source
        // with a valid copy may serve files.
        private static async Task<ManifestDownload?> FetchGameManifestAsync(Version version)
        {
            // Only sources whose probed version equals the requested one are asked, one after
            // another. The entries come from the first valid copy, and every source with a valid
            // copy may serve files. Each file is fetched by hash, and a copy whose hash does not
            // match is rejected after download.
            byte[]? firstData = null;
            byte[]? firstSignature = null;
            List<GameFileEntry>? firstEntries = null;
            var validSources = new List<UpdateSource>();
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(ManifestTimeoutSeconds) };
            foreach (var source in _reachableSources.Where(s => s.Version == version))
            {
                try
                {
                    byte[] data = await client.GetByteArrayAsync(source.BaseUrl + GameManifestName);
                    byte[] signature = await client.GetByteArrayAsync(source.BaseUrl + GameSignatureName);
                    if (!TryParseGameManifest(data, signature, version, out var entries, out var error))
                    {
                        LogLine("updater_error.log", source.BaseUrl + GameManifestName + ": " + error);
                        continue;
                    }
                    validSources.Add(source);
                    if (firstEntries == null)
                    {
                        firstData = data;
                        firstSignature = signature;
                        firstEntries = entries;
                    }
                }
                catch (Exception) { }
            }
            if (firstData == null || firstSignature == null || firstEntries == null) return null;
            return new ManifestDownload(firstData, firstSignature, firstEntries, validSources);
        }

        // A failed save only costs the next offline launch its check.
        private static void SaveManifestCache(ManifestDownload manifest)
        {
            try
            {
                // The manifest is written before its signature. If the second write fails, the
                // cached pair no longer verifies, and the offline check logs it and reports
                // failure.
                File.WriteAllBytes(Path.Combine(BaseDir, GameManifestName), manifest.Data);
                File.WriteAllBytes(Path.Combine(BaseDir, GameSignatureName), manifest.Signature);
            }
            catch (Exception e) { LogLine("updater_error.log", "Could not save " + GameManifestName + ": " + e.Message); }
        }

        // The running launcher cannot replace itself, so a newer copy listed in
        // the manifest is downloaded into GameData under a fixed name.
        private static GameFileEntry? FindNewerLauncher(byte[] manifestData)
        {
            // A malformed launcher line means no launcher update. For example, if the listed hash
            // equals the running executable's hash, null is returned. If the executable cannot be
            // read, its hash is "", which never equals a 64-character hash, so the listed launcher
            // is downloaded.
            if (!TrySplitManifest(manifestData, out _, out var lines)) return null;
            foreach (var line in lines)
            {
                var f = line.Split(' ', 3);
                if (f.Length != 3 || f[2] != LauncherManifestPath) continue;
                if (f[0].Length != Sha256HexLength || !f[0].All(Uri.IsHexDigit) || !long.TryParse(f[1], out long size)) return null;
                string hash = f[0].ToLowerInvariant();
                return hash == HashOfRunningLauncher() ? null : new GameFileEntry(LauncherUpdateRelPath, size, hash);
            }
            return null;
        }

        private static string HashOfRunningLauncher()
        {
            try
            {
                string? path = Environment.ProcessPath;
                if (path == null) return "";
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return HashStream(fs);
            }
            catch (Exception) { return ""; }
        }

        // A download is stored under its content hash; programs also get the
        // extension the signature check expects.
        private static string StagedFileName(GameFileEntry entry)
        {
            // For example, "GameData/Client.dll" with hash h is staged as "h.dll", and
            // "GameData/a.dat" as "h". Entries with the same hash and kind share one staged file.
            string name = Path.GetFileName(entry.RelPath);
            if (!RequiresSignature(name)) return entry.Hash;
            return entry.Hash + (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? ".dll" : ".exe");
        }

        /// <summary>
        /// One download per staged name; the first entry of each group stands for the rest.
        /// PlaceStagedFiles still copies that staged file to every entry's path.
        /// </summary>
        private static List<GameFileEntry> DistinctDownloads(List<GameFileEntry> files) =>
            files.GroupBy(StagedFileName, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();

        // Downloads every distinct file into the staging folder, several at a
        // time. Returns how many files could not be downloaded.
        private async Task<int> DownloadToStagingAsync(List<GameFileEntry> files, List<UpdateSource> sources, string stagingDir)
        {
            // The total counts distinct downloads only, so it matches the bytes that will actually
            // arrive. A failure count shared by the parallel tasks is increased with Interlocked.
            Directory.CreateDirectory(stagingDir);
            var downloads = DistinctDownloads(files);
            long totalBytes = downloads.Sum(f => f.Size);
            var progress = new DownloadProgress();
            int failed = 0;
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            await Parallel.ForEachAsync(downloads, new ParallelOptions { MaxDegreeOfParallelism = MaxDownloadThreads }, async (entry, _) =>
            {
                string stagedPath = Path.Combine(stagingDir, StagedFileName(entry));
                if (!await TryDownloadFileAsync(client, entry, sources, stagedPath, progress, totalBytes)) Interlocked.Increment(ref failed);
            });
            return failed;
        }
        /// <summary>
        /// Up to DownloadAttemptsPerFile rounds, each trying every source in order, until one
        /// download matches the manifest's size and hash. For example, with two sources that is at
        /// most 6 requests. Bytes from a failed try are taken back out of the progress counter and
        /// the partial file is deleted.
        /// </summary>
        private async Task<bool> TryDownloadFileAsync(HttpClient client, GameFileEntry entry, List<UpdateSource> sources, string stagedPath, DownloadProgress progress, long totalBytes)
        {
            for (int attempt = 1; attempt <= DownloadAttemptsPerFile; attempt++)
            {
                foreach (var source in sources)
                {
                    long countedBytes = 0;
                    try
                    {
                        using var timeout = new CancellationTokenSource(FileDownloadTimeout);
                        using var response = await client.GetAsync(source.BaseUrl + "files/" + entry.Hash, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                        response.EnsureSuccessStatusCode();
                        using var network = await response.Content.ReadAsStreamAsync(timeout.Token);
                        using var staged = new FileStream(stagedPath, FileMode.Create, FileAccess.Write, FileShare.None);
                        byte[] buffer = new byte[DownloadBufferBytes];
                        int read;
                        while ((read = await network.ReadAsync(buffer.AsMemory(0, buffer.Length), timeout.Token)) > 0)
                        {
                            await staged.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                            countedBytes += read;
                            ReportProgress(progress, totalBytes, read);
                        }
                        // The write stream is closed early because it denies all sharing, so
                        // StagedFileMatches could not open the file otherwise.
                        staged.Dispose();
                        if (StagedFileMatches(stagedPath, entry)) return true;
                        LogLine("extraction_failures.log", "Download from " + source.BaseUrl + " does not match the manifest: " + entry.RelPath);
                    }
                    catch (Exception e) { LogLine("extraction_failures.log", $"Download of {entry.RelPath} from {source.BaseUrl} failed (attempt {attempt}): {e.Message}"); }
                    // Also runs after a completed download that does not match, so the counter
                    // reflects only files that were kept.
                    Interlocked.Add(ref progress.Done, -countedBytes);
                    TryDeleteFile(stagedPath);
                }
                await Task.Delay(RetryDelayMs * attempt);
            }
            return false;
        }

        private static bool StagedFileMatches(string stagedPath, GameFileEntry entry)
        {
            using var fs = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length is compared first, so a file of the wrong size is rejected without being
            // hashed.
            return fs.Length == entry.Size && HashStream(fs).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase);
        }

        // Bad signatures are logged per file; the caller stops before placing any
        // file, so the installed files keep their current content.
        private static bool StagedProgramsAreSigned(List<GameFileEntry> files, string stagingDir)
        {
            // Stops at the first program that fails and logs only that one.
            foreach (var entry in files.Where(f => RequiresSignature(Path.GetFileName(f.RelPath))))
            {
                if (!IsSignedByTrustedPublisher(Path.Combine(stagingDir, StagedFileName(entry)), out string why))
                {
                    LogLine("extraction_failures.log", "Signature check failed for " + entry.RelPath + ": " + why);
                    return false;
                }
            }
            return true;
        }

        // Places whatever is staged; programs are placed after all other files.
        private static int PlaceStagedFiles(List<GameFileEntry> files, string stagingDir)
        {
            int failed = 0;
            // OrderBy on a bool puts false first and keeps the original order within each group,
            // so data files are copied before programs. A failed copy is logged and counted, and
            // the loop carries on.
            foreach (var entry in files.OrderBy(f => RequiresSignature(Path.GetFileName(f.RelPath))))
            {
                try
                {
                    string target = Path.Combine(BaseDir, entry.RelPath.Replace('/', Path.DirectorySeparatorChar));
                    string? dir = Path.GetDirectoryName(target);
                    if (dir != null) Directory.CreateDirectory(dir);
                    File.Copy(Path.Combine(stagingDir, StagedFileName(entry)), target, true);
                }
                catch (Exception e)
                {
                    failed++;
                    LogLine("extraction_failures.log", "Could not place " + entry.RelPath + ": " + e.Message);
                }
            }
            return failed;
        }

        /// <summary>
        /// Any exception from the update flow is logged and shown as a server error. Only a null
        /// result starts the game.
        /// </summary>
        private async Task StartGameWhenUpToDateAsync()
        {
            HideStartBlocked();
            SpeakAndDisplay(Loc[currentLang]["check_update"]);
            string? blocked;
            try
            {
                blocked = await BringGameUpToDateAsync();
            }
            catch (Exception e)
            {
                LogLine("updater_error.log", e.ToString());
                blocked = "server_error";
            }
            if (blocked == null) { LaunchGame(); return; }
            ShowStartBlocked(blocked);
        }

        // Brings the game up to date: the game version first, otherwise the
        // game files against the current file list. Returns null when the game
        // may start, otherwise the message key to show.
        private async Task<string?> BringGameUpToDateAsync()
        {
            string versionFile = Path.Combine(BaseDir, "version.txt");
            // Without version.txt the install counts as 1.0.0. Text that does not parse counts as
            // 0.0, so any valid server version is newer and triggers a full update.
            string current = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "1.0.0";
            Version localVersion = ParseVersion(current) ?? new Version(0, 0);

            var best = await FindNewestSourceAsync(_serverIp);
            if (best == null) { LogLine("updater_error.log", "No update source answered with a valid version.txt"); return "server_error"; }

            // Only a strictly newer version is installed. An equal or older server version goes to
            // the file check, which fetches the manifest of the installed version.
            if (best.Version > localVersion)
            {
                string? outcome;
                try { outcome = await UpdateFromManifestAsync(best, versionFile); }
                catch (Exception e) { LogLine("updater_error.log", $"Update from {best.BaseUrl} failed: {e}"); outcome = "update_failed"; }
                // Any result other than "update_done" is a message key and blocks the start.
                if (outcome != "update_done") return outcome;
                SpeakAndDisplay(Loc[currentLang]["update_done"]);
                await Task.Delay(UpdateDoneDelayMs);
                return null;
            }

            // The version is current. The files are still checked, because a
            // game file can be damaged while the version is current.
            SpeakAndDisplay(Loc[currentLang]["up_to_date"]);
            // A longer pause when a screen reader is running, so the message can be heard before
            // the file check continues.
            await Task.Delay(IsAnyScreenReaderActive() ? UpToDateDelayWithReaderMs : UpToDateDelayMs);
            try { return await CheckAndRepairGameFilesAsync() ? null : "repair_failed"; }
            catch (Exception e) { LogLine("updater_error.log", $"Game file check failed: {e}"); return "repair_failed"; }
        }

        /// <summary>
        /// The flag and buttons are set on the UI thread, and focus goes to Retry so Enter or a
        /// click retries.
        /// </summary>
        private void ShowStartBlocked(string messageKey)
        {
            RunOnUi(() =>
            {
                _startBlocked = true;
                EnsureStartBlockedButtons();
                _retryButton!.Visible = true;
                _exitButton!.Visible = true;
                _retryButton.Focus();
            });
            SpeakAndDisplay(Loc[currentLang][messageKey]);
        }

        private void HideStartBlocked()
        {
            RunOnUi(() =>
            {
                _startBlocked = false;
                if (_retryButton != null) _retryButton.Visible = false;
                if (_exitButton != null) _exitButton.Visible = false;
            });
        }

        /// <summary>
        /// The buttons are created once, labelled in the language active at that moment, and reused
        /// on later failures.
        /// </summary>
        private void EnsureStartBlockedButtons()
        {
            if (_retryButton != null) return;
            _retryButton = MakeStartBlockedButton(Loc[currentLang]["retry_button"], new Point(20, 170));
            _retryButton.Click += (_, _) => RetryStart();
            _exitButton = MakeStartBlockedButton(Loc[currentLang]["exit_button"], new Point(160, 170));
            _exitButton.Click += (_, _) => Close();
        }

        private Button MakeStartBlockedButton(string text, Point location)
        {
            var button = new Button
            {
                Text = text,
                AccessibleName = text,
                Location = location,
                Size = new Size(120, 30),
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false,
            };
            Controls.Add(button);
            return button;
        }

        // Retry repeats the exact same flow from the start: every source is
        // asked again and the game file check runs again.
        private void RetryStart()
        {
            // The flag is cleared before the flow restarts, so a second Enter or click before the
            // buttons hide cannot start it twice.
            if (!_startBlocked) return;
            _startBlocked = false;
            _ = StartGameWhenUpToDateAsync();
        }

        /// <summary>
        /// Returning true tells the key handler to consume the key. Other keys pass through.
        /// </summary>
        private bool HandleStartBlockedKey(Keys key)
        {
            if (!_startBlocked) return false;
            if (key == Keys.Enter) { RetryStart(); return true; }
            if (key == Keys.Escape) { Close(); return true; }
            if (key == Keys.C) { CopySupportEmail(); return true; }
            return false;
        }

        private void CopySupportEmail()
        {
            try
            {
                // The clipboard needs the UI thread, and this method is only reached from the
                // form's key handler. A failure is logged, and the copied message is not spoken.
                System.Windows.Forms.Clipboard.SetText(SupportEmail);
                SpeakAndDisplay(Loc[currentLang]["email_copied"]);
            }
            catch (Exception e) { LogLine("updater_error.log", "Could not copy the support email: " + e.Message); }
        }
    }
}
