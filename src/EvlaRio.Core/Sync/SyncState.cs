/*
 * Persists per-folder sync bookkeeping as JSON: a server cursor and level, a folder id, and a map
 * of entries holding local id, modification time and version. Load falls back to an empty state
 * when the file is missing or unreadable, and Save writes through a temporary file. SyncResult
 * collects counts and problem messages for one run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvlaRio.Core.Api;
using Newtonsoft.Json;

namespace EvlaRio.Core.Sync
{
    public sealed class LocalItem
    {
        public string LocalId { get; set; }
        public string Uid { get; set; }
        public DateTime ModifiedUtc { get; set; }
    }

    /// <summary>
    /// Short JSON property names keep the stored file compact.
    /// </summary>
    public sealed class SyncEntry
    {
        [JsonProperty("id")] public string LocalId { get; set; }
        [JsonProperty("m")] public DateTime ModifiedUtc { get; set; }
        [JsonProperty("v")] public long Version { get; set; }
    }

    /// <summary>
    /// Lokaler Abgleichstand eines Ordners: Änderungsstand und Zuordnung der Einträge.
    /// </summary>
    public sealed class SyncState
    {
        [JsonProperty("cursor")] public long Cursor { get; set; }
        /// <summary>
        /// Starts at -1 for a fresh state; the remotes report levels 0, 2 and 5.
        /// </summary>
        [JsonProperty("level")] public int Level { get; set; } = -1;
        [JsonProperty("folder")] public string FolderId { get; set; }
        [JsonProperty("items")] public Dictionary<string, SyncEntry> Items { get; set; } = new Dictionary<string, SyncEntry>();

        public static SyncState Load(string file)
        {
            try
            {
                // A file holding the JSON literal null also yields a fresh state.
                if (File.Exists(file))
                    return JsonConvert.DeserializeObject<SyncState>(File.ReadAllText(file, System.Text.Encoding.UTF8)) ?? new SyncState();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                // Eine kaputte lokale Sicherung wird ersetzt; schlimmstenfalls wird der Ordner neu angeglichen.
            }
            // Reached when the file is missing or reading or parsing it failed.
            return new SyncState();
        }

        public void Save(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var temp = file + ".tmp";
            // The file is written without a byte-order mark. Between the delete and the move, only
            // the .tmp file exists.
            File.WriteAllText(temp, JsonConvert.SerializeObject(this), new System.Text.UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }
    }

    /// <summary>Ergebnis des Abgleichs eines Ordners</summary>
    public sealed class SyncResult
    {
        public int Uploaded { get; set; }
        public int Downloaded { get; set; }
        public int DeletedLocal { get; set; }
        public int DeletedRemote { get; set; }
        public List<string> Problems { get; } = new List<string>();
    }
}
