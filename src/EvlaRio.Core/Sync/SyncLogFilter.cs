/*
 * Recognises Outlook sync-log messages. IsSyncLog checks for a German or English subject prefix.
 * IsHarmless reads the body line by line, keeps the most recent quoted folder name and tests each
 * bracketed error code against a small tolerated set. Any code outside that set makes the log not
 * harmless at once. HarmlessCode is tolerated only when the current folder's last path segment is
 * 'Shared' or a bare email address.
 */
using System;
using System.Text.RegularExpressions;

namespace EvlaRio.Core.Sync
{
    /// <summary>
    /// Erkennt Synchronisierungsprotokolle, die Outlook als Nachricht ablegt, und ob sie
    /// nur tolerierte Fehlercodes enthalten. Der Ordnername steht in Anführungszeichen,
    /// der Code in eckigen Klammern.
    /// </summary>
    public static class SyncLogFilter
    {
        /// <summary>
        /// Tolerated only after a folder line that IsContainerOnly accepts.
        /// </summary>
        public const string HarmlessCode = "8004DF03-0-0-560";
        /// <summary>
        /// Tolerated on its own or with any '-' suffix, in any folder.
        /// </summary>
        public const string GoneCode = "8004010F";

        /// <summary>
        /// Any straight or typographic quote mark may open or close the name, and the first quoted
        /// run on a line wins.
        /// </summary>
        private static readonly Regex FolderLine = new Regex(
            "[\"„“”'‚‘’»«]([^\"„“”'‚‘’»«]+)[\"„“”'‚‘’»«]",
            RegexOptions.Compiled);
        /// <summary>
        /// Eight hex digits followed by optional groups of hex digits separated by '-', all inside
        /// brackets.
        /// </summary>
        private static readonly Regex CodeLine = new Regex(
            @"\[([0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]+)*)\]",
            RegexOptions.Compiled);
        private static readonly Regex Address = new Regex(
            @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$",
            RegexOptions.Compiled);

        public static bool IsSyncLog(string subject)
        {
            var trimmed = (subject ?? "").Trim();
            return trimmed.StartsWith("Synchronisierungsprotokoll", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Synchronization Log",        StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsHarmless(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return false;

            string folder = null;
            int gemeldet = 0, genannt = 0;
            foreach (var raw in body.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;

                // The folder stays in effect for all following codes until the next folder line,
                // and a code on the same line already sees it.
                var f = FolderLine.Match(line);
                if (f.Success) folder = f.Groups[1].Value.Trim();

                var c = CodeLine.Match(line);
                if (c.Success)
                {
                    var code = c.Groups[1].Value;
                    bool toleriert = code.StartsWith(GoneCode + "-", StringComparison.OrdinalIgnoreCase)
                                  || code.Equals(GoneCode, StringComparison.OrdinalIgnoreCase)
                                  || (code.Equals(HarmlessCode, StringComparison.OrdinalIgnoreCase)
                                      && IsContainerOnly(folder));
                    if (!toleriert) return false;   // ein Fehler, den der Admin sehen soll
                    gemeldet++;
                    continue;
                }

                // Zeilen, die einen Fehler oder eine Warnung nennen, zählen mit: es dürfen
                // nicht mehr Fehler genannt sein als Codes gefunden werden.
                if (line.IndexOf("Fehler",  StringComparison.OrdinalIgnoreCase) >= 0
                 || line.IndexOf("Error",   StringComparison.OrdinalIgnoreCase) >= 0
                 || line.IndexOf("Warnung", StringComparison.OrdinalIgnoreCase) >= 0
                 || line.IndexOf("Warning", StringComparison.OrdinalIgnoreCase) >= 0)
                    genannt++;
            }
            // The log is harmless only with at least one tolerated code and no more error or
            // warning mentions than codes.
            return gemeldet > 0 && genannt <= gemeldet;
        }

        private static bool IsContainerOnly(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Splits on both slash kinds, so paths written with '/' or '\' both work.
            var parts = (name ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            var last = parts[parts.Length - 1].Trim();
            return last.Equals("Shared", StringComparison.OrdinalIgnoreCase)
                || Address.IsMatch(last);
        }
    }
}
