namespace Client;

/// <summary>Window title.</summary>
public static class AppSettings
{
    public const string AppTitle = "Game";
}

/// <summary>
/// Texts of the speech layer (SpeechManager.cs): log lines, the NVDA and JAWS folders and the
/// dictionaries written into them, the JAWS automation methods, and the log's time stamp.
/// </summary>
public static class AppStrings
{
    /// <summary>Nothing spoken yet: callers test LastSpokenText with string.IsNullOrEmpty.</summary>
    public const string InitialSpokenText = "";
    public const string ScreenReaderInitialized = "Screen reader initialized";

    // NVDA keeps its user configuration in %APPDATA%\nvda; the speech dictionaries live in
    // speechDicts. The files carry names of their own, so no dictionary of the user's is replaced.
    public const string NvdaConfigFolder = "nvda";
    public const string NvdaDictionaryFolder = "speechDicts";
    public const string NvdaDictionaryContent = "# Game speech dictionary\r\n";
    public const string NvdaDictionaryFile1 = "game.dic";
    public const string NvdaDictionaryFile2 = "game-espeak.dic";
    public const string NvdaDictionaryFile3 = "game-onecore.dic";
    public const string NvdaDictionaryFile4 = "game-sapi5.dic";
    public const string NvdaDictionaryWrittenLog = "NVDA dictionary written: ";

    // JAWS: %APPDATA%\Freedom Scientific\JAWS\<version>\Settings\<language>\, one application
    // dictionary for the client and one for the launcher, each named after its executable.
    public const string JawsVendorFolder = "Freedom Scientific";
    public const string JawsProductFolder = "JAWS";
    public const string JawsSettingsFolder = "Settings";
    public const string JawsDictionaryContent = "; Game speech dictionary\r\n";
    public const string JawsDictionaryFile1 = "Client.jdf";
    public const string JawsDictionaryFile2 = ProcessNames.MainClient + ".jdf";
    public const string JawsDictionaryWrittenLog = "JAWS dictionary written: ";
    public const string JawsSayStringMethod = "SayString";
    public const string JawsStopSpeechMethod = "StopSpeech";

    public const string ProfileInstallFailedLog = "Screen reader profile install failed: ";
    public const string SpeakLogPrefix = "Speak: ";
    public const string SpeakErrorLog = "Speech failed: ";
    public const string AnnounceErrorLog = "Announcement failed: ";
    /// <summary>Same role as ScreenReader's HiddenLogPlaceholder.</summary>
    public const string ChatLogPlaceholder = "(chat message)";

    public const string LogTimePrefix = "[";
    public const string LogTimeSuffix = "] ";
    public const string LineBreak = "\n";
}

/// <summary>Log lines of App (start and the clean-up after a launcher self-update).</summary>
public static class LogMessages
{
    public const string LogStarted = "Client log started";
    public const string CleanupRemoved = "Update clean-up removed ";
    public const string Cleanupfailed = "Update clean-up could not remove ";
    public const string RestoredRemoved = "Launcher restored; update backup removed";
    public const string RemovefailedPrefix = "Update backup could not be removed: ";
    public const string CleanupErrorPrefix = "Update clean-up failed: ";
}

/// <summary>Pieces of log and error lines.</summary>
public static class UIMessages
{
    public const string Error = "Error: ";
    public const string ColonSeparator = ": ";
}

/// <summary>
/// The launcher's files that App's update clean-up handles. The launcher (MainClientExe, one folder
/// above the client's GameData folder) cannot replace itself, so it leaves its new build as
/// GameData/LauncherUpdate.tmp; the client copies it over the launcher once the launcher has
/// exited and removes the leftovers of older update schemes.
/// </summary>
public static class FileNames
{
    public const string UpdateBackupExe = "LauncherUpdate.tmp";
    public const string MainClientExe = "EvreVo.exe";
    public const string MainClientExeNew = "EvreVo.exe.new";
    public const string MainClientVersion = "launcher_version.txt";
    public const string DataVersion = "data_version.txt";
    public const string DataChecksums = "data_checksums.txt";
}

/// <summary>The launcher's process, awaited before its executable is replaced.</summary>
public static class ProcessNames
{
    public const string MainClient = "EvreVo";
}
