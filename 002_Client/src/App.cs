/*
 * Prepares the client process. It sets the working directory, sends console output to a log file,
 * starts audio setup and update-backup cleanup in the background, and sets up the screen reader.
 * The constructor copies the previous client.log to client_last.log, opens a new log, and routes
 * Console output and errors through a timestamped writer, so later Console.WriteLine calls
 * anywhere in the client land in that file. CreateWindow ties the keyboard hook and held-key state
 * to window activation and shuts networking down when the window is destroyed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Client;

/// <summary>
/// MAUI application entry point; owns window lifecycle callbacks and client initialization.
/// </summary>
public partial class App : Application
{
	/// <summary>
	/// Set to true in the window's Destroying handler, before the keyboard hook and networking are
	/// stopped.
	/// </summary>
	public static bool IsExiting { get; set; } = false;
	private static string LogDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LogDirPath);
	// The log sits one folder above the client (GameData), beside the launcher, whose executable
	// CleanupOldUpdateBackup restores into the same folder.
	private const string LogDirPath = "..";
	private const string LogFileName = "client.log";
	private const string LogFileLast = "client_last.log";
	private const string LogFileFallbackFormat = "client_{0}.log";

	public App()
	{
		// Relative paths then resolve against the executable's folder rather than wherever the
		// process was started from.
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

		InitializeComponent();
		try
		{
			string logDir = LogDir;
			string logPath = Path.Combine(logDir, LogFileName);
			try
			{
				// The copy must run before the FileMode.Create below truncates client.log.
				if (File.Exists(logPath)) File.Copy(logPath, Path.Combine(LogDir, LogFileLast), true);
			}
			catch (Exception) { }

			FileStream fs;
			try
			{
				// FileShare.Read lets other readers open the log while it is being written. An
				// IOException, for example because another running client already holds the file,
				// leads to the fallback name.
				fs = new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.Read);
			}
			catch (IOException)
			{
				// For example, with process id 4120 the log becomes client_4120.log.
				logPath = Path.Combine(LogDir, string.Format(LogFileFallbackFormat, Environment.ProcessId));
				fs = new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.Read);
			}

			// AutoFlush makes each line reach disk as it is written, so the log stays complete if
			// the process ends abruptly.
			var stream = new StreamWriter(fs) { AutoFlush = true };
			var writer = new TimeStampedTextWriter(stream); Console.SetOut(writer); Console.SetError(writer);
			Console.WriteLine(LogMessages.LogStarted);
		}
		catch (Exception) { }

		// Audio setup and backup cleanup run on pool threads so the constructor does not wait for
		// them.
		Task.Run(() => { AudioManager.Initialize(); });
		Task.Run(() => { CleanupOldUpdateBackup(); });
		ScreenReader.Initialize();
	}

	/// <summary>
	/// Runs only when an update backup executable exists in the base folder. It copies the backup
	/// over the main executable in the parent folder, then deletes leftover update files and the
	/// backup itself.
	/// </summary>
	private static void CleanupOldUpdateBackup()
	{
		try
		{
			string baseDir = AppDomain.CurrentDomain.BaseDirectory;
			string backupFile = Path.Combine(baseDir, FileNames.UpdateBackupExe);
			if (!File.Exists(backupFile)) return;
			string appDir = Path.GetFullPath(Path.Combine(baseDir, LogDirPath));
			// Waits at most 10 × 300 ms = 3 seconds for processes named as the main client to end;
			// after that the copy is attempted anyway.
			for (int i = 0; i < 10; i++)
			{
				if (Process.GetProcessesByName(ProcessNames.MainClient).Length == 0) break;
				System.Threading.Thread.Sleep(300);
			}
			string restored = Path.Combine(appDir, FileNames.MainClientExe);
			File.Copy(backupFile, restored, true);
			var rf = new FileInfo(restored); var bf = new FileInfo(backupFile);
			// Matching non-zero lengths serve as the check that the copy worked; otherwise the
			// backup is kept for the next start.
			if (rf.Exists && rf.Length == bf.Length && rf.Length > 0)
			{
				foreach (string f in new[] { Path.Combine(appDir, FileNames.MainClientExeNew), Path.Combine(appDir, FileNames.MainClientVersion), Path.Combine(appDir, FileNames.DataVersion), Path.Combine(appDir, FileNames.DataChecksums) })
				{
					try { if (File.Exists(f)) { File.Delete(f); Console.WriteLine(LogMessages.CleanupRemoved + Path.GetFileName(f)); } }
					catch (Exception ex) { Console.WriteLine(LogMessages.Cleanupfailed + Path.GetFileName(f) + UIMessages.ColonSeparator + ex.Message); }
				}
				try { File.Delete(backupFile); Console.WriteLine(LogMessages.RestoredRemoved); }
				catch (Exception ex) { Console.WriteLine(LogMessages.RemovefailedPrefix + ex.Message); }
			}
		}
		catch (Exception ex) { Console.WriteLine(LogMessages.CleanupErrorPrefix + ex.Message); }
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		var window = new Window(new MainPage()) { Title = AppSettings.AppTitle };
		window.Created += (s, e) =>
		{
			ScreenReader.EnsureProfilesInstalled();
			KeyboardHook.Start();
		};

		window.Destroying += (s, e) =>
		{
			IsExiting = true;
			KeyboardHook.Stop();
			NetworkManager.Shutdown();
			NetworkManager.Deinitialize();
		};

		window.Activated += (s, e) =>
		{
			// Clearing held keys on activation and deactivation keeps a key released while the
			// window was in the background from staying pressed.
			InputManager.ClearActiveKeys();
			KeyboardHook.Start();
			Client.MainPage.Instance?.FocusCatcher();
		};

		window.Deactivated += (s, e) =>
		{
			InputManager.ClearActiveKeys();
			KeyboardHook.Stop();
		};

		return window;
	}
}
