/*
 * Holds the add-in's basic settings and stores them as indented UTF-8 JSON in settings.json, in a
 * directory the caller passes in. DefaultDirectory gives the EvlaRio folder under the roaming
 * application data folder. The token is stored only in protected form: SetToken and Token pass it
 * through an ISecretProtector supplied by the caller. Load falls back to defaults when the file is
 * missing or unreadable. Save writes a temporary file first and then replaces the old file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace EvlaRio.Core.Settings
{
    /// <summary>
    /// Grundeinstellungen in %APPDATA%\EvlaRio\settings.json – ohne Registry.
    /// </summary>
    public sealed class AddinSettings
    {
        public const string DefaultServer = "https://kunden.mailservice.example";

        [JsonProperty("server")] public string Server { get; set; }
        [JsonProperty("email")]  public string Email  { get; set; }
        [JsonProperty("name")]   public string Name   { get; set; }

        /// <summary>Der Token liegt nie im Klartext auf der Platte, sondern über
        /// <see cref="ISecretProtector"/> geschützt.</summary>
        [JsonProperty("token")]         public string ProtectedToken  { get; set; }
        [JsonProperty("token_expires")] public string TokenExpiresAt  { get; set; }

        /// <summary>
        /// These defaults also apply when the JSON lacks the key.
        /// </summary>
        [JsonProperty("updates_automatic")] public bool UpdatesAutomatic { get; set; } = true;
        [JsonProperty("undo_seconds")]      public int  UndoSeconds      { get; set; } = 10;

        /// <summary>
        /// Blank falls back to DefaultServer. Otherwise the value is trimmed and trailing slashes
        /// are removed.
        /// </summary>
        [JsonIgnore]
        public string ServerUrl => string.IsNullOrWhiteSpace(Server)
            ? DefaultServer
            : Server.Trim().TrimEnd('/');

        [JsonIgnore]
        public bool HasToken => !string.IsNullOrEmpty(ProtectedToken);

        public string Token(ISecretProtector protector)
        {
            return string.IsNullOrEmpty(ProtectedToken) ? null : protector.Unprotect(ProtectedToken);
        }

        public void SetToken(ISecretProtector protector, string token)
        {
            // An empty token stores null, so HasToken becomes false.
            ProtectedToken = string.IsNullOrEmpty(token) ? null : protector.Protect(token);
        }

        public void ClearToken()
        {
            ProtectedToken = null;
            TokenExpiresAt = null;
        }

        public static string DefaultDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EvlaRio");
        }

        public static AddinSettings Load(string directory)
        {
            var path = Path.Combine(directory, "settings.json");
            try
            {
                // A file that contains only the JSON value null deserialises to null, hence the
                // fallback.
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<AddinSettings>(File.ReadAllText(path, Encoding.UTF8))
                        ?? new AddinSettings();
            }
            catch (Exception e) when (e is IOException || e is JsonException
                                        || e is UnauthorizedAccessException)
            {
                // Only these exception types are logged and answered with defaults; any other
                // exception propagates.
                Log.Write(directory, "Einstellungen nicht lesbar: " + e.Message);
            }
            return new AddinSettings();
        }

        public void Save(string directory)
        {
            var path = Path.Combine(directory, "settings.json");
            Directory.CreateDirectory(directory);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented),
                              new UTF8Encoding(false));
            // File.Move does not overwrite an existing target, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
