namespace Client.Patch;

/// <summary>
/// The data migration's names: the old app's folder under %LOCALAPPDATA%, the marker written once
/// the copy is done, and the pattern of files whose presence means there is data already.
/// </summary>
static class PatchStrings
{
    public const string LegacyVendorFolder = "Game";
    public const string LegacyAppFolder = "Client";
    public const string MigrationMarkerFile = "migrated_from_old_appid.txt";
    public const string ExistingDataSearchPattern = "*";
    public const string MigratedFromLabel = "Migrated from: ";
    public const string MigratedAtLabel = "\nMigrated at: ";
    public const string MigrationDateFormat = "o";
}
