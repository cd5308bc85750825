/*
 * Holds the JSON shapes of the cloud API for uploads, listings, versions, links, folders,
 * follow-ups, account and signature data, plus static helpers that act on them. CloudEditing
 * checks a CloudEntry against the current user before in-place editing and decides whether a local
 * copy still counts as open. CloudAttachments picks the attachments that go out as links and
 * renders them as text or HTML. CloudDrive derives the WebDAV path and a drive letter from the
 * server Uri, and FollowupTimes turns fixed choices into local due times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Antwort auf das Freischalten: welche Datei-Links erlaubt sind und wie groß Anhänge sein dürfen.
    public sealed class CloudAddinInfo
    {
        [JsonProperty("configured")]
        public bool Configured { get; set; }

        /// <summary>
        /// The initializers 10, 14 and 90 stay in place when the reply omits these fields, because
        /// Newtonsoft only sets properties that are present in the JSON.
        /// </summary>
        [JsonProperty("attachMb")]
        public int AttachMb { get; set; } = 10;

        [JsonProperty("linkDays")]
        public int LinkDays { get; set; } = 14;

        [JsonProperty("keepDays")]
        public int KeepDays { get; set; } = 90;

        [JsonProperty("force")]
        public bool Force { get; set; }

        [JsonProperty("linksAllowed")]
        public bool LinksAllowed { get; set; }

        [JsonProperty("passwordRequired")]
        public bool PasswordRequired { get; set; }

        [JsonProperty("used")]
        public long Used { get; set; }

        [JsonProperty("limit")]
        public long Limit { get; set; }

        [JsonProperty("blocked")]
        public List<string> Blocked { get; set; } = new List<string>();
    }

    public sealed class CloudUpload
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("partSize")]
        public int PartSize { get; set; }

        [JsonProperty("parts")]
        public int Parts { get; set; }
    }

    public sealed class CloudItem
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("scan")]
        public string Scan { get; set; }
    }

    public sealed class CloudLink
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("expires")]
        public long Expires { get; set; }

        [JsonProperty("password")]
        public bool Password { get; set; }
    }

    public sealed class CloudFolder
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("view")]
        public string View { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// Returns Path, so wherever the folder is turned into text only its path shows; a folder
        /// without a path gives null.
        /// </summary>
        public override string ToString()
        {
            return Path;
        }
    }

    public sealed class CloudFolderList
    {
        [JsonProperty("folders")]
        public List<CloudFolder> Folders { get; set; } = new List<CloudFolder>();
    }

    public sealed class CloudEntry
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("updatedAt")]
        public long UpdatedAt { get; set; }

        [JsonProperty("scan")]
        public string Scan { get; set; }

        [JsonProperty("access")]
        public string Access { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("preview")]
        public bool Preview { get; set; }

        [JsonProperty("lockedBy")]
        public string LockedBy { get; set; }

        [JsonProperty("lockedSince")]
        public long LockedSince { get; set; }

        public bool IsFolder
        {
            get { return Kind == "folder"; }
        }
    }

    // Bürodateien werden nicht heruntergeladen, sondern am Original bearbeitet.
    public static class CloudEditing
    {
        /// <summary>
        /// Matched case-insensitively, so ".DOCX" counts like ".docx". The entries keep their
        /// leading dot because Path.GetExtension returns it with the dot.
        /// </summary>
        private static readonly HashSet<string> Office = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".docm", ".dotx", ".rtf", ".odt",
            ".xls", ".xlsx", ".xlsm", ".ods", ".csv",
            ".ppt", ".pptx", ".pptm", ".odp"
        };

        /// <summary>
        /// A name without an extension gives an empty extension, which is not in the set. So
        /// "Bericht" is false while "Bericht.xlsx" is true.
        /// </summary>
        public static bool IsEditable(string name)
        {
            return !string.IsNullOrEmpty(name) && Office.Contains(Path.GetExtension(name) ?? string.Empty);
        }

        // Warum eine Datei hier nicht aufgeht — oder null, wenn alles in Ordnung ist.
        public static string Refusal(CloudEntry entry, string me)
        {
            // The checks run in a fixed order and the first one that fails wins. Write access
            // needs Access to be exactly "schreiben", so a read-only file that is also infected
            // reports read-only.
            if (entry == null || entry.IsFolder) return "Bitte eine Datei markieren.";
            if (!IsEditable(entry.Name))
                return "Bearbeiten geht für Word-, Excel- und PowerPoint-Dateien. Andere Dateien bitte herunterladen und neu hochladen.";
            if (entry.Access != "schreiben") return "Diese Datei dürfen Sie nur lesen.";
            if (entry.Scan == "infiziert") return "In dieser Datei wurde ein Virus gefunden.";
            // A lock counts only when LockedBy is set and names someone other than me, compared
            // case-insensitively. The message quotes both the file name and the lock holder.
            if (!string.IsNullOrEmpty(entry.LockedBy)
                && !string.Equals(entry.LockedBy, me, StringComparison.OrdinalIgnoreCase))
                return "„" + entry.Name + "“ wird gerade von " + entry.LockedBy + " bearbeitet.";
            return null;
        }

        // Warum die Datei noch als geöffnet gilt — oder null, wenn sie frei ist. Eine
        // Besitzerdatei liegt als "~$<name>" oder als ".~lock.<name>#" daneben.
        public static string OpenReason(IEnumerable<string> files, bool inOffice, bool exclusiveOpenWorks, int heldTicks, int heldLimit = 24)
        {
            // The order decides the reason: a running Office instance beats an owner file, and an
            // owner file beats a failed exclusive open. With the default limit of 24, 23 held
            // ticks still return "belegt", while 24 return null.
            if (inOffice) return "office";
            if (files.Any(IsOwnerFile)) return "besitzer";
            if (!exclusiveOpenWorks && heldTicks < heldLimit) return "belegt";
            return null;
        }

        /// <summary>
        /// Only the file name part is checked. "~$Bericht.docx" and ".~lock.Bericht.odt#" match,
        /// but ".~lock.Bericht.odt" without the trailing # does not. Comparisons are ordinal, so
        /// case matters.
        /// </summary>
        private static bool IsOwnerFile(string path)
        {
            string name = Path.GetFileName(path) ?? string.Empty;
            return name.StartsWith("~$", StringComparison.Ordinal)
                || (name.StartsWith(".~lock.", StringComparison.Ordinal) && name.EndsWith("#", StringComparison.Ordinal));
        }

        /// <summary>
        /// Hashes the stream from its current position to the end with SHA-256. BitConverter writes
        /// pairs like "A1-0F", so removing the dashes leaves 64 uppercase hex characters. The
        /// stream is not disposed here.
        /// </summary>
        public static string Hash(System.IO.Stream content)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", string.Empty);
        }
    }

    public sealed class CloudCrumb
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public sealed class CloudListing
    {
        [JsonProperty("view")]
        public string View { get; set; }

        [JsonProperty("canWrite")]
        public bool CanWrite { get; set; }

        [JsonProperty("crumbs")]
        public List<CloudCrumb> Crumbs { get; set; } = new List<CloudCrumb>();

        [JsonProperty("items")]
        public List<CloudEntry> Items { get; set; } = new List<CloudEntry>();
    }

    public sealed class SharedFile
    {
        public string Name { get; set; }

        public long Size { get; set; }

        public string Url { get; set; }
    }

    // Welche Anhänge als Link statt als Datei mitgehen, und der Text dazu.
    public static class CloudAttachments
    {
        /// <summary>
        /// Returns ascending indexes of the attachments to send as links. The files are walked
        /// largest first. Each one is picked while it alone reaches the threshold, or while the
        /// total still attached exceeds it. Example with threshold 10 and sizes 3, 12, 4, 5 MB: the
        /// rest starts at 24, 12 is picked (rest 12), 5 is picked (rest 7), and then 4 stops the
        /// loop, giving [1, 3].
        /// </summary>
        public static List<int> Select(IList<long> sizes, int thresholdMb)
        {
            // A threshold of zero or below is raised to 1 MB. The multiplication runs in long, so
            // large MB values do not overflow int.
            long threshold = Math.Max(1, thresholdMb) * 1024L * 1024L;
            var order = Enumerable.Range(0, sizes.Count).OrderByDescending(i => sizes[i]).ToList();
            var picked = new List<int>();
            long rest = sizes.Sum();
            foreach (int index in order)
            {
                // Die größte Datei geht weg; kleine bleiben und gehen zusammen erst
                // heraus, wenn auch sie die Grenze reißen würden.
                if (sizes[index] < threshold && rest <= threshold) break;
                picked.Add(index);
                rest -= sizes[index];
            }
            picked.Sort();
            return picked;
        }

        /// <summary>
        /// Builds a 10-character password from 10 random bytes, each picking alphabet[b % 55]; byte
        /// 60 gives index 5, "f". The alphabet leaves out i, l, o, I, O, 0 and 1.
        /// </summary>
        public static string NewPassword()
        {
            var bytes = new byte[10];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            const string alphabet = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        }

        /// <summary>
        /// Uses binary units with German separators. From 1 GiB the value gets one decimal, below
        /// 10 MiB it also gets one decimal, and above that it shows whole MB. Anything smaller is
        /// shown as KB rounded up. Examples: 5,242,880 bytes gives "5,0 MB", 15 MiB gives "15 MB",
        /// and 1,500 bytes gives "2 KB".
        /// </summary>
        public static string Size(long bytes)
        {
            var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", de) + " GB";
            if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString(bytes < 10 * 1024L * 1024 ? "0.0" : "0", de) + " MB";
            // Nie „0 KB": lieber zeigen, dass eine Datei da ist, als eine leere Zeile.
            return Math.Max(1L, (long)Math.Ceiling(bytes / 1024.0)).ToString("#,0", de) + " KB";
        }

        /// <summary>
        /// Writes a heading with the expiry date as dd.MM.yyyy, then one line per file with its
        /// name, formatted size and URL, then a closing empty line, all with CRLF line breaks.
        /// Names and URLs are inserted as they are.
        /// </summary>
        public static string Text(IList<SharedFile> files, DateTime until)
        {
            var builder = new StringBuilder();
            builder.Append("Dateien zum Herunterladen (bis ").Append(until.ToString("dd.MM.yyyy")).Append("):\r\n");
            foreach (var file in files)
            {
                builder.Append(file.Name).Append(" (").Append(Size(file.Size)).Append("): ").Append(file.Url).Append("\r\n");
            }
            return builder.Append("\r\n").ToString();
        }

        /// <summary>
        /// Produces the same list as one styled div. The URL and name go through
        /// WebUtility.HtmlEncode, so a quote or &lt; in them is written as an entity. The size and
        /// date come from fixed formats.
        /// </summary>
        public static string Html(IList<SharedFile> files, DateTime until)
        {
            var builder = new StringBuilder();
            builder.Append("<div style=\"border:1px solid #d0d7e2;border-radius:6px;padding:10px 14px;margin:10px 0;font-family:'Segoe UI',Arial,sans-serif;font-size:10pt;color:#1e232d\">");
            builder.Append("<div style=\"font-weight:bold;margin-bottom:6px\">Dateien zum Herunterladen (bis ").Append(until.ToString("dd.MM.yyyy")).Append(")</div>");
            foreach (var file in files)
            {
                builder.Append("<div>&#128206; <a href=\"").Append(WebUtility.HtmlEncode(file.Url)).Append("\">")
                       .Append(WebUtility.HtmlEncode(file.Name)).Append("</a> <span style=\"color:#69707a\">(")
                       .Append(Size(file.Size)).Append(")</span></div>");
            }
            builder.Append("<div style=\"color:#69707a;font-size:8.5pt;margin-top:6px\">Sicher bereitgestellt über EvlaRio, gespeichert in Deutschland.</div></div>");
            return builder.ToString();
        }

        // Hinter das <body> — und wenn es kein <body> gibt, an den Anfang.
        public static string InsertHtml(string html, string block)
        {
            // A null html becomes empty, so the result is just the block. The first "<body" is
            // found in any case, and the block goes right after the next '>', which keeps the
            // tag's attributes: "<body class=x>Hi" becomes "<body class=x>" + block + "Hi".
            html = html ?? string.Empty;
            int open = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (open < 0) return block + html;
            int close = html.IndexOf('>', open);
            return close < 0 ? block + html : html.Substring(0, close + 1) + block + html.Substring(close + 1);
        }
    }

    public sealed class CloudVersion
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("current")]
        public bool Current { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("by")]
        public string By { get; set; }

        [JsonProperty("at")]
        public long At { get; set; }

        [JsonProperty("scan")]
        public string Scan { get; set; }
    }

    public sealed class CloudVersionList
    {
        [JsonProperty("keepDays")]
        public int KeepDays { get; set; }

        [JsonProperty("max")]
        public int Max { get; set; }

        [JsonProperty("canRestore")]
        public bool CanRestore { get; set; }

        [JsonProperty("versions")]
        public List<CloudVersion> Versions { get; set; } = new List<CloudVersion>();
    }

    // Die Zugangsdaten fürs Verbinden als Netzlaufwerk (WebDAV).
    public sealed class CloudDriveAccess
    {
        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("device")]
        public string Device { get; set; }
    }

    public static class CloudDrive
    {
        // Wohin das Laufwerk zeigt. Über HTTPS mit @SSL.
        public static string Unc(Uri server)
        {
            // A non-default port follows an '@', and https adds "@SSL" before it. Example for host
            // h: https on port 8443 gives \\h@SSL@8443\dav, https on the default port gives
            // \\h@SSL\dav, and http on port 80 gives \\h\dav.
            string port = server.IsDefaultPort ? string.Empty : "@" + server.Port;
            return @"\\" + server.Host + (server.Scheme == "https" ? "@SSL" : string.Empty) + port + @"\dav";
        }

        // Dasselbe als Adresse.
        public static string Url(Uri server)
        {
            // The absolute path "/dav/" replaces any path in server but keeps the scheme, host and
            // port; the result ends with a slash.
            return new Uri(server, "/dav/").ToString();
        }

        public static string MountKey(string unc)
        {
            // Swaps each backslash for '#', so \\h@SSL\dav becomes ##h@SSL#dav.
            return unc.Replace('\\', '#');
        }

        // Steht es auf unseren Server, oder ist eine fremde Freigabe derselbe Buchstabe?
        public static bool IsOurs(string remote, Uri server)
        {
            // A null or empty remote is never ours. Whitespace and trailing slashes or backslashes
            // are removed before a case-insensitive comparison with the UNC form and with the URL
            // without its final slash.
            if (string.IsNullOrEmpty(remote)) return false;
            string trimmed = remote.Trim().TrimEnd('\\', '/');
            return string.Equals(trimmed, Unc(server), StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, Url(server).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        // Ein freier Laufwerksbuchstabe: bevorzugt W, sonst von Z abwärts bis D.
        public static char? FreeLetter(IEnumerable<char> used)
        {
            // Used letters are upper-cased first, so 'w' also blocks W. Letters A to C are never
            // offered, and null means D to Z are all taken.
            var taken = new HashSet<char>(used.Select(char.ToUpperInvariant));
            if (!taken.Contains('W')) return 'W';
            for (char letter = 'Z'; letter >= 'D'; letter--)
            {
                if (!taken.Contains(letter)) return letter;
            }
            return null;
        }
    }

    public sealed class FollowupRequest
    {
        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("due")]
        public long Due { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("recipient")]
        public string Recipient { get; set; }
    }

    public sealed class Followup
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("messageId")]
        public string MessageId { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("due")]
        public long Due { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    public sealed class FollowupList
    {
        [JsonProperty("items")]
        public List<Followup> Items { get; set; } = new List<Followup>();
    }

    // Wann eine Wiedervorlage fällig wird: am gewählten Tag um acht Uhr.
    public static class FollowupTimes
    {
        public const int Hour = 8;

        /// <summary>
        /// Returns the chosen local day at 08:00, with the time of now dropped. "woche" means the
        /// next Monday, never today: from Wednesday (3) the offset is (1 - 3 + 7) % 7 = 5 days, and
        /// on a Monday the 0 becomes 7. Any other choice, null included, throws an
        /// ArgumentException.
        /// </summary>
        public static DateTime Resolve(string choice, DateTime now)
        {
            DateTime today = now.Date;
            switch (choice)
            {
                case "morgen": return today.AddDays(1).AddHours(Hour);
                case "3tage": return today.AddDays(3).AddHours(Hour);
                case "woche":
                    int toMonday = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
                    return today.AddDays(toMonday == 0 ? 7 : toMonday).AddHours(Hour);
                case "2wochen": return today.AddDays(14).AddHours(Hour);
                default: throw new ArgumentException("Unbekannte Auswahl: " + choice);
            }
        }

        /// <summary>
        /// SpecifyKind marks the value as local without shifting it. DateTimeOffset then applies
        /// the machine's offset for that date before counting Unix seconds.
        /// </summary>
        public static long ToUnix(DateTime local)
        {
            // Was der Nutzer wählt, ist Ortszeit.
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeSeconds();
        }
    }

    public sealed class RegisterResult
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("expiresAt")]
        public string ExpiresAt { get; set; }
    }

    public sealed class Quota
    {
        [JsonProperty("used")]
        public long Used { get; set; }

        [JsonProperty("limit")]
        public long Limit { get; set; }
    }

    public sealed class MeInfo
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("quota")]
        public Quota Quota { get; set; }

        // Die Dienste, die beim Betreiber für diesen Account freigeschaltet sind.
        [JsonProperty("modules")]
        public List<string> Modules { get; set; }
    }

    public sealed class PhishingInfo
    {
        [JsonProperty("domains")]
        public List<string> Domains { get; set; } = new List<string>();

        [JsonProperty("colleagues")]
        public List<Colleague> Colleagues { get; set; } = new List<Colleague>();
    }

    public sealed class PhishingReportResult
    {
        [JsonProperty("blocked")]
        public bool Blocked { get; set; }
    }

    public sealed class SignatureInfo
    {
        // Der Betreiber hat eine Vorlage hinterlegt.
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("html")]
        public string Html { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("logo")]
        public string Logo { get; set; }

        [JsonProperty("logoFile")]
        public string LogoFile { get; set; }

        // Wechselt mit jeder Änderung der Vorlage.
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
