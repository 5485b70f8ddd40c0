namespace Client;

/// <summary>Folder of the saved accounts under the app data folder.</summary>
public static class DirectoryNames
{
    public const string UserAccounts = "accounts";
}

/// <summary>
/// Names in the accounts folder. An account file is named by its lower-cased e-mail, so
/// LoadAccounts lists a file when its name holds both AccountFileName and AccountFilePrefix
/// (every e-mail address has an '@' and a '.'); the last-used file has no '@', so it is never
/// listed. An account file starts with AccountFileHeader, which starts with AccountFileMagic.
/// </summary>
public static class FileExtensionsAndPrefixes
{
    public const string AccountFileName = "@";
    public const string AccountFilePrefix = ".";
    public const string PasswordExtension = ".pwd";
    public const string ExcludedAccountFileSuffix = ".tmp";
    public const string LastUsedAccountFilePrefix = "last_used";
    public const string AccountFileMagic = "EVACC1";
    public const string AccountFileHeader = AccountFileMagic + "\n";
}

public static class FormatStrings
{
    public const string AccountDateFormat = "yyyy-MM-dd HH:mm:ss";
}

public static class ErrorMessages
{
    public const string PatchErrorPrefix = "Account file check failed: ";
    public const string SavePasswordErrorPrefix = "Saving the password failed: ";
}

public static class LangKeys
{
    public const string FailedToSaveAccount = "error_save_account";
}

public static class SecretKeys
{
    /// <summary>Pass phrase of the older password files' key (PBKDF2), read only to move them to LocalSecretProtector.</summary>
    public const string LocalKeyPassphrase = "Client.LocalPasswordKey.v1";
}
