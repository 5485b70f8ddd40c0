/*
 * Holds the client's server address and port and loads them from a JSON file beside the executable
 * the first time ConfigManager is touched, because the static constructor seeds defaults and then
 * calls LoadConfig. A file under a Client subfolder is preferred over one in the base folder, and
 * if neither exists the defaults are written out. After loading, a server IP that matches a fixed
 * set of values is replaced with the default and saved back to every config file that exists. Read
 * failures are printed and write failures are ignored, so a failure leaves Config at its previous
 * value.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Client
{
    public class ClientConfig
    {
        /// <summary>
        /// These defaults also apply when the JSON omits a property, because the deserializer
        /// starts from a new ClientConfig and sets only the properties it finds.
        /// </summary>
        private string _serverIP = "203.0.113.10";
        public string ServerIP { get => _serverIP; set => _serverIP = value; }
        private ushort _serverPort = 40000;
        public ushort ServerPort { get => _serverPort; set => _serverPort = value; }
    }

    public static class ConfigManager
    {
        public static ClientConfig Config { get; private set; }

        static ConfigManager()
        {
            // Created before loading, so Config is never null, even when LoadConfig fails or the
            // file deserializes to null.
            Config = new ClientConfig();
            LoadConfig();
        }

        public static void LoadConfig()
        {
            try
            {
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                string clientPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client", "config.json");
                string pathToUse = configPath;

                // Client/config.json wins when both files exist; otherwise pathToUse stays the
                // base-folder path, which is also where the defaults get written.
                if (File.Exists(clientPath))
                {
                    pathToUse = clientPath;
                }

                if (File.Exists(pathToUse))
                {
                    var json = File.ReadAllText(pathToUse);
                    var loadedConfig = JsonSerializer.Deserialize<ClientConfig>(json);
                    // A file holding just the JSON literal null yields null, and the current
                    // Config is then kept.
                    if (loadedConfig != null)
                    {
                        Config = loadedConfig;
                    }
                }
                else
                {
                    // Save default if missing
                    SaveConfig(pathToUse);
                }

                // Migrate anyone who saved a previously-shipped hardcoded IP so the new default takes effect.
                // We only fire when the saved value matches a known prior hardcoded value.
                if (!string.IsNullOrEmpty(Config.ServerIP))
                {
                    // The trimmed copy is used only for the comparison.
                    var ip = Config.ServerIP.Trim();
                    bool isMigratable = ip.StartsWith("100.66.108.") ||
                                        ip.Equals("203.0.113.10", StringComparison.OrdinalIgnoreCase) ||
                                        ip.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
                    if (isMigratable)
                    {
                        Config.ServerIP = "203.0.113.10";
                        // Writes pathToUse and then each of the two paths that exists, so both
                        // copies agree after migration; pathToUse may be written twice.
                        SaveConfig(pathToUse);
                        if (File.Exists(clientPath)) SaveConfig(clientPath);
                        if (File.Exists(configPath)) SaveConfig(configPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading config: " + ex.Message);
            }
        }

        private static void SaveConfig(string path)
        {
            try
            {
                // Writes indented JSON; any exception from serializing or writing is discarded, so
                // callers cannot tell whether the file was saved.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(Config, options);
                File.WriteAllText(path, json);
            }
            catch (Exception)
            {
                // Safe skip if restricted folder
            }
        }
    }
}
