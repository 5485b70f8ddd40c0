namespace Client;

/// <summary>Account data and checks the start-up and add-character code of the page asks for.</summary>
public interface ISystemInfoService
{
    Label MemoryMeterLabel { get; set; }
    Label CharacterWindowLabel { get; set; }
    List<string> AllCharacterNames { set; }
    string AccountKey { get; }
    Task<List<string>> GetAccountPreferencesAsync();
    (string Code, string Name)[] GetAcademyWithCode();
    /// <summary>
    /// A passing check also stores the name in the account's roster, so calling it changes state.
    /// </summary>
    CharacterInputCheck GetValidCharacterInput(int slotCount, string characterName, string accountName, string academy);
    IDictionary<string, AccountRoster> GetAccountsDictionary();
}

/// <summary>Result of a character-name check.</summary>
public record CharacterInputCheck(bool IsValidInput, string AccountName, string ErrorReason);

/// <summary>The characters of one account (name → academy).</summary>
public class AccountRoster
{
    /// <summary>
    /// Keys ignore case, so a name that differs only in case replaces the earlier entry's academy.
    /// </summary>
    public Dictionary<string, string> Hashtable_CharacterRoster { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Accounts from the local account store; character rosters are kept in memory as characters are
/// added.
/// </summary>
public class SystemInfoService : ISystemInfoService
{
    private readonly Dictionary<string, AccountRoster> _accounts = new Dictionary<string, AccountRoster>(StringComparer.OrdinalIgnoreCase);
    private List<string> _allCharacterNames = new List<string>();

    public Label MemoryMeterLabel { get; set; }
    public Label CharacterWindowLabel { get; set; }
    /// <summary>
    /// Null becomes an empty list, so the name check never sees null.
    /// </summary>
    public List<string> AllCharacterNames { set => _allCharacterNames = value ?? new List<string>(); }
    public string AccountKey => AccountStorageManager.LastUsedEmail ?? string.Empty;

    public Task<List<string>> GetAccountPreferencesAsync() => Task.Run(() =>
    {
        AccountStorageManager.LoadAccounts();
        foreach (var email in AccountStorageManager.EmailList)
        {
            // Rosters already built survive a reload, and only new emails get an empty one.
            if (!_accounts.ContainsKey(email)) _accounts[email] = new AccountRoster();
        }
        return AccountStorageManager.EmailList.ToList();
    });

    // No academy list ships with the client.
    public (string Code, string Name)[] GetAcademyWithCode() => Array.Empty<(string Code, string Name)>();

    public CharacterInputCheck GetValidCharacterInput(int slotCount, string characterName, string accountName, string academy)
    {
        // An empty account name falls back to the last-used account.
        string account = string.IsNullOrEmpty(accountName) ? AccountKey : accountName;
        if (string.IsNullOrWhiteSpace(characterName))
            return new CharacterInputCheck(false, account, LangManager.Get("char_name_empty"));
        // The name is compared, ignoring case, with every known name, not only this account's.
        if (_allCharacterNames.Contains(characterName, StringComparer.OrdinalIgnoreCase))
            return new CharacterInputCheck(false, account, LangManager.Get("char_name_taken"));
        // An account the store does not know gets a roster here too.
        if (!_accounts.TryGetValue(account, out var roster)) _accounts[account] = roster = new AccountRoster();
        roster.Hashtable_CharacterRoster[characterName] = academy ?? string.Empty;
        return new CharacterInputCheck(true, account, string.Empty);
    }

    /// <summary>
    /// This is the live dictionary, not a copy.
    /// </summary>
    public IDictionary<string, AccountRoster> GetAccountsDictionary() => _accounts;
}
