using Client.Patch;

namespace Client.Scripts;

/// <summary>
/// Start-up work that must be done before the MAUI app is built: user data still in the old app's
/// folder is copied over once, then the saved accounts are read so the login screen can list them.
/// </summary>
public static class AppBootstrap
{
    public static void Initialize()
    {
        PatchManager.MigrateLegacyData();
        AccountStorageManager.LoadAccounts();
    }
}
