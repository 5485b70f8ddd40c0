/*
 * Checks how ConfigManager chooses between config.json in the test's base directory and the one in
 * its Client subfolder, and how it rewrites them. The constructor calls Dispose, so every test
 * starts with neither file present, and Dispose removes both again afterwards.
 */
namespace Client.Tests;

public class ConfigManagerTests : IDisposable
{
    private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Main = Path.Combine(Base, "config.json");
    private static readonly string InClientDir = Path.Combine(Base, "Client", "config.json");

    public ConfigManagerTests() => Dispose();

    public void Dispose()
    {
        File.Delete(Main);
        if (Directory.Exists(Path.GetDirectoryName(InClientDir))) Directory.Delete(Path.GetDirectoryName(InClientDir)!, true);
    }

    [Fact]
    public void ClientFolderConfigWinsAndAHostNameIsKept()
    {
        File.WriteAllText(Main, """{"ServerIP":"other.example","ServerPort":1}""");
        Directory.CreateDirectory(Path.GetDirectoryName(InClientDir)!);
        File.WriteAllText(InClientDir, """{"ServerIP":"localhost","ServerPort":40001}""");

        // With both files present, the loaded values come from the Client folder copy, and the
        // main file keeps its own host.
        ConfigManager.LoadConfig();

        Assert.Equal("localhost", ConfigManager.Config.ServerIP);
        Assert.Equal(40001, ConfigManager.Config.ServerPort);
        Assert.Contains("other.example", File.ReadAllText(Main));
    }

    [Fact]
    public void ALegacyAddressIsRewrittenInEveryConfigFile()
    {
        const string legacy = "127.0.0.1";
        File.WriteAllText(Main, $$"""{"ServerIP":"{{legacy}}","ServerPort":40000}""");
        Directory.CreateDirectory(Path.GetDirectoryName(InClientDir)!);
        File.WriteAllText(InClientDir, $$"""{"ServerIP":"{{legacy}}","ServerPort":40002}""");

        ConfigManager.LoadConfig();

        // The old address is replaced on load, and the replacement is written to both files.
        Assert.Equal("203.0.113.10", ConfigManager.Config.ServerIP);
        Assert.Contains("203.0.113.10", File.ReadAllText(InClientDir));
        Assert.Contains("203.0.113.10", File.ReadAllText(Main));
        // Port 40002 came only from the Client folder file, so the main file is overwritten with
        // the whole loaded config, not patched.
        Assert.Contains("40002", File.ReadAllText(Main)); // both files get the loaded config
    }

    [Fact]
    public void MissingConfigIsWrittenOut()
    {
        ConfigManager.LoadConfig();

        Assert.True(File.Exists(Main));
        // The file written is indented JSON, with a space after each colon, holding the defaults
        // that were loaded.
        Assert.Contains($"\"ServerPort\": {ConfigManager.Config.ServerPort}", File.ReadAllText(Main));
    }
}
