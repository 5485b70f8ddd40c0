/*
 * Opens files bundled in the app package as streams, through MAUI's FileSystem, using paths
 * relative to the package.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace Client;

public static class PackagedAssets
{
    public static bool Exists(string relativePath)
    {
        return false;
    }

    public static async Task<Stream?> OpenAsync(string relativePath)
    {
        return await FileSystem.OpenAppPackageFileAsync(relativePath);
    }
}
