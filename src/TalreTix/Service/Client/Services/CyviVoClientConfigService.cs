/*
 * Stores a single string, the client token, as a JSON string literal in config.json under the
 * machine-wide application data folder, and reads it back. Worker calls LoadToken first; when it
 * gets null, it calls SaveConfig and then LoadToken again.
 */
using Serilog;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
namespace TalreTix.Service.Client.Services
{
    public static class CyviVoClientConfigService
    {
        public static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), // ProgramData
            "Zenreza",
            "TalreTixService",
            "config.json"
        );

        /// <summary>
        /// Load the configuration
        /// </summary>
        public static string LoadToken()
        {
            string json = null;
            if (File.Exists(ConfigPath))
            {
                json = File.ReadAllText(ConfigPath);
            }

            // A missing, empty or whitespace-only file gives null, which the caller treats as
            // having no token yet.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // File content "abc", with the quotes, yields abc, and a JSON null yields null.
            // Malformed JSON throws JsonException.
            return JsonSerializer.Deserialize<string>(json);
        }

        /// <summary>
        /// Save the configuration
        /// </summary>
        public static void SaveConfig(string config)
        {
            var json = JsonSerializer.Serialize(config);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // FileMode.Create truncates any previous token. File.ReadAllText in LoadToken strips
            // the BOM that Encoding.UTF8 writes here, so the value round-trips.
            using (FileStream fs = new FileStream(ConfigPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
                sw.Write(json);  // Scrivi il JSON nel file
            }
        }
    }
}
