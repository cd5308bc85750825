using System;
using System.IO;
using System.Threading.Tasks;

namespace EvlaRio.Outlook
{
    /// <summary>Nachladen eines neuen Add-in-Standes im Hintergrund, ohne Outlook-Neustart.</summary>
    internal static class AddinUpdater
    {
        /// <summary>Installationsordner des Add-ins.</summary>
        public static string InstallDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvlaRio", "Outlook-Add-in");

        /// <summary>Add-in-Stand auf dem Server, wenn er neuer ist als der eingesetzte (oder <c>null</c>).</summary>
        public static Task<Version> AvailableAsync(string serverUrl) =>
            Task.Run(async () =>
            {
                var manifest = Path.Combine(InstallDirectory, Core.Update.AddinUpdate.Manifest);
                if (string.IsNullOrEmpty(serverUrl) || !File.Exists(manifest)) return null;
                var local = Core.Update.AddinUpdate.ManifestVersion(File.ReadAllText(manifest));
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(1) })
                {
                    var remote = Core.Update.AddinUpdate.Parse(await GetTextAsync(http, serverUrl.TrimEnd('/') + "/addin/version.txt"));
                    return Core.Update.AddinUpdate.IsNewer(remote, local) ? remote : null;
                }
            });

        /// <summary>Eingesetzter Add-in-Stand nach dem Manifest im Installationsordner (<c>null</c>, wenn nicht ermittelbar).</summary>
        public static Version InstalledVersion()
        {
            try
            {
                var manifest = Path.Combine(InstallDirectory, Core.Update.AddinUpdate.Manifest);
                return File.Exists(manifest) ? Core.Update.AddinUpdate.ManifestVersion(File.ReadAllText(manifest)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Zieht einen neueren Add-in-Stand vom Server in den eigenen Installationsordner
        /// (wird beim nächsten Outlook-Start wirksam). <paramref name="serverUrl"/> leer → nichts.
        /// Meldung für die Taskleiste (<c>null</c> = nichts tun).
        /// </summary>
        public static Task<string> CheckAsync(string serverUrl) =>
            Task.Run(() => CheckCoreAsync(serverUrl));

        /// <summary>
        /// Runs on the thread pool through CheckAsync. It returns null when there is nothing newer,
        /// and download errors fault the returned task.
        /// </summary>
        private static async Task<string> CheckCoreAsync(string serverUrl)
        {
            var root = InstallDirectory;
            var manifest = Path.Combine(root, Core.Update.AddinUpdate.Manifest);
            if (string.IsNullOrEmpty(serverUrl) || !File.Exists(manifest)) return null;
            var local = Core.Update.AddinUpdate.ManifestVersion(File.ReadAllText(manifest));
            // A trailing slash on serverUrl is dropped so the path never contains "//".
            var baseUrl = serverUrl.TrimEnd('/') + "/addin/";
            // This client downloads every listed file, so it gets two minutes; the version-only
            // check gets one.
            using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            {
                var remote = Core.Update.AddinUpdate.Parse(await GetTextAsync(http, baseUrl + "version.txt"));
                if (!Core.Update.AddinUpdate.IsNewer(remote, local)) return null;
                var files = Core.Update.AddinUpdate.Files(await GetTextAsync(http, baseUrl + "files.txt"), remote);
                if (files == null) return "Add-in: Version " + remote + " auf dem Server, aber ohne gültige Dateiliste – bitte das Setup installieren.";

                // Zunächst alles in einen Vorrat: ein Abbruch mitten im Laden lässt nichts
                // Halbes am Platz, und das Manifest kommt erst zum Schluss.
                var staging = Path.Combine(root, ".update");
                // A staging folder left by an interrupted run is deleted first, so files from an
                // older download are never copied into the install folder.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);   // Rest eines Abbruchs
                foreach (var f in files)
                {
                    var target = Core.Update.AddinUpdate.LocalPath(staging, f);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Each segment of the listed path is escaped on its own so that the '/'
                    // separators survive, e.g. "a b/c.dll" becomes "a%20b/c.dll".
                    var data = await GetBytesAsync(http, baseUrl + string.Join("/", Array.ConvertAll(f.Split('/'), Uri.EscapeDataString)));
                    File.WriteAllBytes(target, data);
                }
                // Das geladene Manifest muss zu der Version gehören, die der Server angekündigt hat.
                if (!Equals(Core.Update.AddinUpdate.ManifestVersion(File.ReadAllText(Path.Combine(staging, Core.Update.AddinUpdate.Manifest))), remote))
                {
                    Directory.Delete(staging, true);
                    return "Add-in: geladenes Manifest passt nicht zu Version " + remote + " – übersprungen.";
                }
                foreach (var f in files)
                    if (f != Core.Update.AddinUpdate.Manifest)
                    {
                        var target = Core.Update.AddinUpdate.LocalPath(root, f);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(Core.Update.AddinUpdate.LocalPath(staging, f), target, true);
                    }
                // The manifest is excluded from the loop and copied last. The install folder
                // therefore names the new version only after every other file is already in place.
                File.Copy(Path.Combine(staging, Core.Update.AddinUpdate.Manifest), manifest, true);   // zuletzt: erst jetzt ist die neue Version abrufbar
                Directory.Delete(staging, true);
                RemoveOldVersions(root, remote);
                // When no installed version could be read, the old version is shown as
                // "unbekannt".
                return "Add-in: Version " + remote + " geladen (bisher " + (local?.ToString() ?? "unbekannt") + ") – aktiv nach dem nächsten Start von Outlook.";
            }
        }

        private static async Task<string> GetTextAsync(System.Net.Http.HttpClient http, string url)
        {
            // A non-success status yields null instead of an exception. The parsers receive that
            // null.
            using (var response = await http.GetAsync(url))
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }

        private static async Task<byte[]> GetBytesAsync(System.Net.Http.HttpClient http, string url)
        {
            using (var response = await http.GetAsync(url))
            {
                // Unlike GetTextAsync, a failed file download throws. The loop then stops before
                // anything in the install folder is touched, and the partial staging folder is
                // removed by the next run that downloads again.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>Entfernt bekannte alte Ausgaben. Ordner in <c>Application Files</c>, die nicht von uns kommen, bleiben unangetastet.</summary>
        private static void RemoveOldVersions(string root, Version current)
        {
            var keep = "EvlaRio.Outlook_" + current.ToString().Replace('.', '_');
            var appFiles = Path.Combine(root, "Application Files");
            if (!Directory.Exists(appFiles)) return;
            // Only folders with this prefix are considered, and the comparison with the kept name
            // ignores case.
            foreach (var dir in Directory.GetDirectories(appFiles, "EvlaRio.Outlook_*"))
                if (!string.Equals(Path.GetFileName(dir), keep, StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(dir, true); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Ein gesperrter Ordner bleibt liegen – kein Fehler dieses Laufs
                    }
        }
    }
}
