/*
 * Copies user data from an older install folder under local application data into the parent of
 * the current app data directory. The copy runs only when the old folder exists and is a different
 * path from the new one. The new folder must also lack the marker file and hold no files matching
 * the existing-data pattern. Files already present are never overwritten, the marker is written
 * only after the copy finishes, and every exception is swallowed.
 */
using System.Runtime.CompilerServices;

namespace Client.Patch;

/// <summary>
/// Runtime data migration system. Moves user data from the old AppID path to the new one
/// without deleting the old folder (so the old installed build still works).
/// </summary>
static class PatchManager
{
	private const string MigrationMarkerFileName = "migrated_from_old_appid.txt";

	public static void MigrateLegacyData()
	{
		try
		{
			string oldInstallRoot = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				PatchStrings.LegacyVendorFolder, PatchStrings.LegacyAppFolder);

			if (!Directory.Exists(oldInstallRoot)) return;

			// Trimming the trailing separator makes GetDirectoryName return the parent of the app
			// data folder rather than that folder itself.
			var currentRoot = Path.GetDirectoryName(FileSystem.AppDataDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
			if (string.IsNullOrEmpty(currentRoot)) return;
			// Paths are compared ignoring case and trailing backslashes, so the same folder
			// written two ways still counts as equal.
			if (string.Equals(Path.GetFullPath(oldInstallRoot).TrimEnd('\\'), Path.GetFullPath(currentRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;

			if (Directory.Exists(currentRoot))
			{
				if (File.Exists(Path.Combine(currentRoot, PatchStrings.MigrationMarkerFile))) return;
				// Any matching file anywhere under the new root counts as existing data, and
				// migration is skipped.
				if (Directory.EnumerateFiles(currentRoot, PatchStrings.ExistingDataSearchPattern, SearchOption.AllDirectories).Any()) return;
			}

			CopyDirectoryRecursive(oldInstallRoot, currentRoot);
			// If the copy throws, no marker is written and a later call can try again.
			File.WriteAllText(Path.Combine(currentRoot, PatchStrings.MigrationMarkerFile), PatchStrings.MigratedFromLabel + oldInstallRoot + PatchStrings.MigratedAtLabel + DateTime.UtcNow.ToString(PatchStrings.MigrationDateFormat));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Recreates the directory tree under destDir, copying only files that are missing there and
	/// keeping existing ones.
	/// </summary>
	private static void CopyDirectoryRecursive(string sourceDir, string destDir)
	{
		Directory.CreateDirectory(destDir);

		foreach (string file in Directory.GetFiles(sourceDir))
		{
			string destFile = Path.Combine(destDir, Path.GetFileName(file));
			if (!File.Exists(destFile))
			{
				File.Copy(file, destFile);
			}
		}

		foreach (string subDir in Directory.GetDirectories(sourceDir))
		{
			CopyDirectoryRecursive(subDir, Path.Combine(destDir, Path.GetFileName(subDir)));
		}
	}
}
