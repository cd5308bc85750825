using System;
using System.Text.RegularExpressions;
using EvlaRio.Core.Api;

namespace EvlaRio.Core.Signature
{
    /// <summary>
    /// Dateinamen und HTML-Inhalt der Firmensignatur.
    /// </summary>
    public static class SignatureFiles
    {
        /// <summary>Platzhalter in der HTML-Vorlage, an dessen Stelle der relative Pfad
        /// zum Logo tritt.</summary>
        public const string LogoPlaceholder = "{{LOGO_SRC}}";

        /// <summary>
        /// Removes the characters Windows forbids in file names. If nothing remains, the name is
        /// "Firmensignatur".
        /// </summary>
        public static string SafeName(string name)
        {
            var clean = Regex.Replace(name ?? "", @"[\\/:*?""<>|]+", "").Trim();
            return clean.Length == 0 ? "Firmensignatur" : clean;
        }

        /// <summary>Unterordner, in den die zur Signatur gehörenden Dateien kommen.</summary>
        public static string FilesFolder(string name)
        {
            return SafeName(name) + "-Dateien";
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '.', '_' and '-', so the result holds no path
        /// separators. An empty result or one starting with a dot gives "logo.png".
        /// </summary>
        public static string LogoName(SignatureInfo info)
        {
            var clean = Regex.Replace(info.LogoFile ?? "", @"[^A-Za-z0-9._-]", "");
            return clean.Length == 0 || clean.StartsWith(".", StringComparison.Ordinal) ? "logo.png" : clean;
        }

        /// <summary>Die Layout-Vorlage mit eingesetztem Logo als vollständiges
        /// HTML-Dokument. Der Ordnername wird URL-kodiert.</summary>
        public static string Html(SignatureInfo info)
        {
            // The folder is escaped because it may contain spaces, e.g. "Max Muster-Dateien"
            // becomes "Max%20Muster-Dateien". The logo name needs no escaping. Every placeholder
            // occurrence is replaced.
            var path = System.Uri.EscapeDataString(FilesFolder(info.Name)) + "/" + LogoName(info);
            var text = (info.Html ?? "").Replace(LogoPlaceholder, path);
            return "<html>\r\n<head>\r\n"
                 + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">\r\n"
                 + "</head>\r\n<body>\r\n"
                 + text
                 + "\r\n</body>\r\n</html>\r\n";
        }
    }
}
