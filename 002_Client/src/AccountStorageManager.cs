/*
 * Keeps account records and saved passwords as files in an account folder under the app data
 * directory. LoadAccounts rebuilds the shared EmailList and LastUsedEmail from that folder, and
 * through QuickPatch rewrites any matching file that does not start with the expected header.
 * SaveAccount writes a fresh header-plus-JSON record and then marks that email as last used.
 * Passwords are written through LocalSecretProtector. LoadPasswordLocally also reads the older
 * IV-plus-AES layout and re-saves such a password in the protector's format. Every public method
 * lowercases and trims the email before using it in a file name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Client;
public static class AccountStorageManager
{
    public class SingleAccountStructure
    {
        public string Email { get; set; } = string.Empty;
        public bool IsPinSet { get; set; } = false;
        public string SaveDate { get; set; } = string.Empty;
    }

    public static string LastUsedEmail { get; set; } = string.Empty;
    public static List<string> EmailList { get; set; } = new List<string>();
    private const string InvalidName = "NSA1";

    /// <summary>
    /// Salt for the PBKDF2 derivation in GetLocalKey; changing it changes the key, and older
    /// password files would no longer decrypt.
    /// </summary>
    private static readonly byte[] LocalKeySalt = Encoding.UTF8.GetBytes("AO_Sound_Client_Secret_Data_Prot01");

    /// <summary>
    /// Creates the folder when it is missing, so callers can write into the returned path without
    /// checking it first.
    /// </summary>
    private static string GetAccountDirectory()
    {
        var dir = Path.Combine(FileSystem.AppDataDirectory, DirectoryNames.UserAccounts);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return dir;
    }

    public static void LoadAccounts()
    {
        // Both shared values are reset first, so calling LoadAccounts again does not duplicate
        // entries or keep a stale last-used email.
        EmailList.Clear();
        LastUsedEmail = string.Empty;
        var dir = GetAccountDirectory();
        var files = Directory.GetFiles(dir);
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            // A file counts as an account only when its name holds both the account name and the
            // prefix, and does not end in the password extension or the excluded suffix.
            if (fileName.Contains(FileExtensionsAndPrefixes.AccountFileName) && fileName.Contains(FileExtensionsAndPrefixes.AccountFilePrefix) && !fileName.EndsWith(FileExtensionsAndPrefixes.PasswordExtension) && !fileName.EndsWith(FileExtensionsAndPrefixes.ExcludedAccountFileSuffix))
            {
                EmailList.Add(fileName);
                // Each listed file may be rewritten here, with its file name stored as the email.
                QuickPatch(file, fileName);
            }
        }

        var lastUsedPath = Path.Combine(dir, FileExtensionsAndPrefixes.LastUsedAccountFilePrefix);
        if (File.Exists(lastUsedPath))
        {
            try
            {
                // Trim drops surrounding whitespace such as a trailing newline; a read failure
                // leaves LastUsedEmail empty.
                LastUsedEmail = File.ReadAllText(lastUsedPath).Trim();
            }
            catch (Exception) { }
        }

    }

    /// <summary>
    /// Replaces the whole file with a new record dated now.
    /// </summary>
    private static void QuickPatch(string filename, string email, bool isPinSet)
    {
        var account = new SingleAccountStructure
        {
            Email = email,
            IsPinSet = isPinSet,
            SaveDate = DateTime.Now.ToString(FormatStrings.AccountDateFormat)
        };

        // The encoding is written without a byte-order mark, so the file begins with the header
        // bytes themselves, which the two-argument overload compares against the magic.
        File.WriteAllText(filename, FileExtensionsAndPrefixes.AccountFileHeader + JsonSerializer.Serialize(account), new UTF8Encoding(false));
    }

    /// <summary>
    /// Leaves a file alone when its first bytes equal the magic; otherwise it overwrites the file
    /// with a default record whose IsPinSet is false. Errors are logged rather than thrown, so one
    /// unreadable file does not stop LoadAccounts.
    /// </summary>
    private static void QuickPatch(string filename, string email)
    {
        try
        {
            byte[] buffer = new byte[FileExtensionsAndPrefixes.AccountFileMagic.Length];
            int bytesRead;
            using (FileStream fs = File.OpenRead(filename))
            {
                // Read can return fewer bytes than requested; a file shorter than the magic fails
                // the bytesRead check below and is rewritten.
                bytesRead = fs.Read(buffer, 0, buffer.Length);
            }

            if (bytesRead == buffer.Length && Encoding.ASCII.GetString(buffer) == FileExtensionsAndPrefixes.AccountFileMagic)
            {
                return;
            }

            QuickPatch(filename, email, false);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ErrorMessages.PatchErrorPrefix + ex.Message);
        }
    }

    public static bool SaveAccount(string email, string password, bool isPinSet = false)
    {
        email = email.ToLower().Trim();
        string dir = GetAccountDirectory();
        try
        {
            QuickPatch(Path.Combine(dir, email), email, isPinSet);
            // This runs after the record is written, so if the record write throws, the last-used
            // file keeps its previous email; any exception makes the method return false.
            File.WriteAllText(Path.Combine(dir, FileExtensionsAndPrefixes.LastUsedAccountFilePrefix), email);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(UIMessages.Error + LangManager.Get(LangKeys.FailedToSaveAccount) + UIMessages.ColonSeparator + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Key of the older IV-plus-AES password files, read only so that they move to the protector's
    /// format. It is derived with PBKDF2-SHA256 over 50000 iterations into 32 bytes, an AES-256
    /// key. It is recomputed on every call.
    /// </summary>
    private static byte[] GetLocalKey()
    {
        return Rfc2898DeriveBytes.Pbkdf2(SecretKeys.LocalKeyPassphrase, LocalKeySalt, 50000, HashAlgorithmName.SHA256, 32);
    }
    public static void SavePasswordLocally(string email, string password)
    {
        // The email is normalised the same way as in LoadPasswordLocally, so both methods use the
        // same file.
        email = email.ToLower().Trim();
        string dir = GetAccountDirectory();
        try
        {
            byte[] pwdData = Encoding.UTF8.GetBytes(password);
            byte[] blob = LocalSecretProtector.Protect(pwdData);
            // Without the protector the password is not saved: the older layout's key is built
            // into the program, so anyone with the program could read it.
            if (blob != null)
            {
                File.WriteAllBytes(Path.Combine(dir, email + FileExtensionsAndPrefixes.PasswordExtension), blob);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ErrorMessages.SavePasswordErrorPrefix + ex.Message);
        }
    }

    /// <summary>
    /// Returns an empty string when the file is missing, too short, or fails to decrypt, since
    /// every exception is caught.
    /// </summary>
    public static string LoadPasswordLocally(string email)
    {
        email = email.ToLower().Trim();
        string dir = GetAccountDirectory();
        string filePath = Path.Combine(dir, email + FileExtensionsAndPrefixes.PasswordExtension);
        if (!File.Exists(filePath)) return string.Empty;
        try
        {
            byte[] inData = File.ReadAllBytes(filePath);
            // Files in the protector's format are detected by their magic and never go through the
            // older AES path.
            if (LocalSecretProtector.HasMagic(inData))
            {
                byte[] pt = LocalSecretProtector.Unprotect(inData);
                return pt != null ? Encoding.UTF8.GetString(pt) : string.Empty;
            }
            // In the older layout, the first 16 bytes (one AES block) are the IV and the rest is
            // ciphertext. A file shorter than 16 bytes cannot hold an IV.
            if (inData.Length < 16) return string.Empty;
            byte[] iv = new byte[16];
            Array.Copy(inData, 0, iv, 0, 16);
            byte[] cipherBytes = new byte[inData.Length - 16];
            Array.Copy(inData, 16, cipherBytes, 0, cipherBytes.Length);
            byte[] key = GetLocalKey();
            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            using ICryptoTransform decryptor = aes.CreateDecryptor();
            // Aes.Create defaults to CBC with PKCS7 padding; a wrong key or damaged data usually
            // throws here and the catch returns an empty string.
            byte[] decBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            string decPwd = Encoding.UTF8.GetString(decBytes);
            if (!string.IsNullOrEmpty(decPwd))
            {
                // Re-saving overwrites the same path in the protector's format. When Protect
                // returns null nothing is written, and the older file stays as it is.
                SavePasswordLocally(email, decPwd);
            }
            return decPwd;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static void ClearPasswordLocally(string email)
    {
        email = email.ToLower().Trim();
        string dir = GetAccountDirectory();
        string filePath = Path.Combine(dir, email + FileExtensionsAndPrefixes.PasswordExtension);
        if (File.Exists(filePath))
        {
            // A failed delete is ignored, so the password file may remain.
            try { File.Delete(filePath); } catch (Exception) { }
        }
    }
}
