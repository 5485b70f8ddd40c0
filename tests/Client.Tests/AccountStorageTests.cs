/*
 * Exercises the account store against the temporary app-data folder that an AppData instance sets
 * up for each test. The tests save accounts and passwords, list accounts on load, read passwords
 * back, and cover a failing protector and an altered password file. Each test calls
 * AccountStorageManager's static methods and then checks both what they return and the raw files
 * in the user-accounts folder. Dispose deletes the folder afterwards.
 */
using System.Text;

namespace Client.Tests;

public class AccountStorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty app-data
    /// folder.
    /// </summary>
    private readonly AppData appData = new();
    /// <summary>
    /// The tests read the per-account files and the password files beside them directly from here.
    /// </summary>
    private string Accounts => Path.Combine(appData.Dir, DirectoryNames.UserAccounts);

    public void Dispose() => appData.Dispose();

    [Fact]
    public void SavedAccountIsListedAndItsPasswordComesBack()
    {
        Assert.True(AccountStorageManager.SaveAccount(" Ann@Example.com ", "unused", isPinSet: true));
        AccountStorageManager.SavePasswordLocally("ann@example.com", "s3cret pw");

        AccountStorageManager.LoadAccounts();

        Assert.Equal(["ann@example.com"], AccountStorageManager.EmailList);
        Assert.Equal("ann@example.com", AccountStorageManager.LastUsedEmail);
        // The email is looked up in a different case than it was saved in, so loading has to
        // normalise it the same way saving does.
        Assert.Equal("s3cret pw", AccountStorageManager.LoadPasswordLocally("ANN@example.com"));
        byte[] stored = File.ReadAllBytes(Path.Combine(Accounts, "ann@example.com" + FileExtensionsAndPrefixes.PasswordExtension));
        // The stored bytes carry the protector's marker and do not contain the password text.
        Assert.True(LocalSecretProtector.HasMagic(stored));
        Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(stored));
        // The PIN flag passed to SaveAccount is written into the account file's JSON as IsPinSet.
        Assert.Contains("\"IsPinSet\":true", File.ReadAllText(Path.Combine(Accounts, "ann@example.com")));

        AccountStorageManager.ClearPasswordLocally("ann@example.com");
        // Once the password is cleared, loading it gives an empty string, not null.
        Assert.Equal("", AccountStorageManager.LoadPasswordLocally("ann@example.com"));
    }

    [Fact]
    public void WithoutTheProtectorNoPasswordIsSavedAndAnOlderFileIsReadAndMovedToIt()
    {
        // A key file the protector cannot use makes it fail: the password is not written with the
        // program's own key.
        string keyFile = Path.Combine(appData.Dir, "local_secret.key");
        File.WriteAllBytes(keyFile, new byte[5]);
        AccountStorageManager.SavePasswordLocally("bob@example.com", "old format");
        string pwdFile = Path.Combine(Accounts, "bob@example.com" + FileExtensionsAndPrefixes.PasswordExtension);
        // The failing protector leaves no password file behind.
        Assert.False(File.Exists(pwdFile));

        // A file of the older layout (a 16-byte IV, then AES under that key) is still read.
        var key = (byte[])typeof(AccountStorageManager).GetMethod("GetLocalKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!;
        // The older layout is built by hand: AES-CBC with its IV written first, keyed by what the
        // private GetLocalKey returns, reached through reflection.
        using (var aes = System.Security.Cryptography.Aes.Create())
        {
            aes.Key = key;
            File.WriteAllBytes(pwdFile, [.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes("old format"), aes.IV)]);
        }
        // Deleting the unusable key file lets the protector work again for the read below.
        File.Delete(keyFile);
        Assert.Equal("old format", AccountStorageManager.LoadPasswordLocally("bob@example.com"));
        // After one read the file carries the marker, so it was rewritten in the protected layout;
        // the second read shows the rewritten file gives the same password.
        Assert.True(LocalSecretProtector.HasMagic(File.ReadAllBytes(pwdFile)));
        Assert.Equal("old format", AccountStorageManager.LoadPasswordLocally("bob@example.com"));
    }

    [Fact]
    public void TamperedPasswordFileGivesNoPassword()
    {
        AccountStorageManager.SavePasswordLocally("cy@example.com", "pw");
        string pwdFile = Path.Combine(Accounts, "cy@example.com" + FileExtensionsAndPrefixes.PasswordExtension);
        byte[] blob = File.ReadAllBytes(pwdFile);
        // XOR with 0x55 changes the last byte, so the file no longer holds what the protector
        // wrote.
        blob[^1] ^= 0x55;
        File.WriteAllBytes(pwdFile, blob);

        // A file that fails its check gives an empty password, the same result as a missing file.
        Assert.Equal("", AccountStorageManager.LoadPasswordLocally("cy@example.com"));
    }

    [Fact]
    public void LoadingListsOnlyAccountFilesAndRepairsOnesWithoutTheHeader()
    {
        AccountStorageManager.SaveAccount("kept@example.com", "", isPinSet: true);
        AccountStorageManager.SavePasswordLocally("kept@example.com", "pw");
        File.WriteAllText(Path.Combine(Accounts, "broken@example.com"), "{\"Email\":\"x\"}");
        File.WriteAllText(Path.Combine(Accounts, "notes.txt"), "not an account");

        AccountStorageManager.LoadAccounts();

        // The list is sorted before comparing because the order the files are read in is not
        // fixed.
        Assert.Equal(["broken@example.com", "kept@example.com"], AccountStorageManager.EmailList.Order());
        string repaired = File.ReadAllText(Path.Combine(Accounts, "broken@example.com"));
        Assert.StartsWith(FileExtensionsAndPrefixes.AccountFileHeader, repaired);
        // Repair adds the header and replaces the Email field with the file name.
        Assert.Contains("\"Email\":\"broken@example.com\"", repaired);
        Assert.Contains("\"IsPinSet\":true", File.ReadAllText(Path.Combine(Accounts, "kept@example.com")));
    }
}
