using System.Reflection;
using Microsoft.Maui.Storage;

// The client keeps its state in statics, so its tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests;

/// <summary>
/// Points MAUI's FileSystem.AppDataDirectory at a fresh temporary folder for one test, as the host
/// does for the app (MAUI has no file system of its own on plain net10.0).
/// </summary>
public sealed class AppData : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("client-tests-").FullName;

    public AppData() => typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new Fs(Dir)]);

    public void Dispose() => Directory.Delete(Dir, true);

    private sealed class Fs(string dir) : IFileSystem
    {
        public string CacheDirectory => dir;
        public string AppDataDirectory => dir;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(filename));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(filename));
    }
}
