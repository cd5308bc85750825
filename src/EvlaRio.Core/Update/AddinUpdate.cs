/*
 * Decides whether a server-published Outlook add-in is newer than the installed one and which of
 * its files to fetch. ManifestVersion reads the version from the manifest XML, and IsNewer
 * compares it with the local version. Files filters a newline-separated list down to that
 * version's files, and LocalPath maps each kept path into a local folder, refusing any path that
 * escapes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace EvlaRio.Core.Update
{
    /// <summary>
    /// Das Outlook-Add-In aktualisiert sich nach der Einrichtung nicht mehr anhand der lokalen
    /// ClickOnce-Abrufdatei, sondern anhand des Server-Manifests.
    /// </summary>
    public static class AddinUpdate
    {
        public const string Manifest = "EvlaRio.Outlook.vsto";

        /// <summary>
        /// Only direct children of the root are searched, matched by local name so any namespace is
        /// accepted. Malformed XML, a missing element or attribute, or an unparsable version all
        /// give null.
        /// </summary>
        public static Version ManifestVersion(string xml)
        {
            try
            {
                var root = XDocument.Parse(xml).Root;
                var identity = root?.Elements().FirstOrDefault(e => e.Name.LocalName == "assemblyIdentity");
                return Parse((string)identity?.Attribute("version"));
            }
            catch (XmlException)
            {
                return null;
            }
        }

        public static Version Parse(string text)
        {
            return Version.TryParse((text ?? string.Empty).Trim(), out var version) ? version : null;
        }

        /// <summary>
        /// A missing local version counts as older, and a missing remote version is never newer.
        /// </summary>
        public static bool IsNewer(Version remote, Version local)
        {
            return remote != null && (local == null || remote > local);
        }

        /// <summary>Listet alle Dateien eines Veröffentlichungsstands; unsichere Pfade verhindern die Aktualisierung.</summary>
        public static List<string> Files(string list, Version version)
        {
            if (list == null || version == null) return null;
            var prefix = "Application Files/EvlaRio.Outlook_" + version.ToString().Replace('.', '_') + "/";
            var files = new List<string>();
            foreach (var item in list.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var path = item.Trim().Replace('\\', '/');
                if (path.Length == 0) continue;
                // An absolute, colon-containing, empty-segment, dot or dot-dot path rejects the
                // whole list, not just that line.
                if (path.StartsWith("/", StringComparison.Ordinal) || path.Contains(":") || path.Split('/').Any(p => p.Length == 0 || p == "." || p == ".."))
                    return null;
                // Because && binds tighter than ||, the prefix test applies only to the second
                // alternative. Files of other versions under Application Files reject the list,
                // and any other path is silently skipped.
                if (path == Manifest || path.StartsWith(prefix, StringComparison.Ordinal) && path.Length > prefix.Length)
                    files.Add(path);
                else if (path.StartsWith("Application Files/", StringComparison.Ordinal))
                    return null;
            }
            // The list counts only if it holds the manifest plus at least one versioned file.
            return files.Contains(Manifest) && files.Count > 1 ? files : null;
        }

        /// <summary>Erlaubt nur Dateien unterhalb des vorbereiteten Veröffentlichungsordners.</summary>
        public static string LocalPath(string root, string path)
        {
            var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            var directory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // The separator appended to the root stops a sibling folder such as root2 from passing
            // the prefix check; the comparison ignores case.
            if (!full.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Pfad außerhalb des Ordners: " + path);
            return full;
        }
    }
}
