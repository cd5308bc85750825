// Stand-in for the provider's customer portal: its data (accounts, calendars, archive, cloud …), kept in <data>/portal.json.
#pragma warning disable CS0649 // Felder werden aus portal.json gefüllt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EvlaRio.Core.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace EvlaRio.Server
{
    internal sealed class Store
    {
        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new Fields { NamingStrategy = new CamelCaseNamingStrategy() },
        };

        /// <summary>Von Core-DTOs gehen nur die Datenfelder hinaus, nicht ihre abgeleiteten Anzeige-Eigenschaften.</summary>
        private sealed class Fields : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization serialization)
            {
                var property = base.CreateProperty(member, serialization);
                if (!property.Writable && member.DeclaringType.Assembly == typeof(MeInfo).Assembly) property.Ignored = true;
                return property;
            }
        }

        public List<string> Domains = new List<string>();
        public List<Mailbox> Mailboxes = new List<Mailbox>();
        public CloudAddinInfo Cloud = new CloudAddinInfo();
        public SignatureInfo Signature = new SignatureInfo();
        public List<ArchiveEntry> Archive = new List<ArchiveEntry>();
        public List<Node> Nodes = new List<Node>();
        public Dictionary<string, List<JObject>> Calendars = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<JObject>> Contacts = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        public List<Token> Tokens = new List<Token>();
        public List<Token> Tickets = new List<Token>();
        public List<Held> Scheduled = new List<Held>();
        public List<FollowupRow> Followups = new List<FollowupRow>();
        public List<Report> Reports = new List<Report>();
        public List<Link> Links = new List<Link>();
        public List<Upload> Uploads = new List<Upload>();
        public List<CloudDriveAccess> Drives = new List<CloudDriveAccess>();

        /// <summary>Zähler für neue Ids, Versionen und den Abgleich-Cursor.</summary>
        public long Seq;

        [JsonIgnore] public string Dir;

        /// <summary>Beim ersten Start wird der Ausgangsbestand in den leeren Datenordner kopiert.</summary>
        public static Store Open(string dir, string seed)
        {
            if (!Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                foreach (var file in Directory.GetFiles(seed, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(dir, file.Substring(seed.Length).TrimStart(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
            }
            var store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(Path.Combine(dir, "portal.json")), Json);
            store.Dir = dir;
            // Der Prüfwert eines Archiveintrags wird beim Archivieren festgehalten.
            foreach (var entry in store.Archive.Where(a => a.Sha256 == null)) entry.Sha256 = store.Hash(entry.File);
            store.Save();
            return store;
        }

        public void Save()
        {
            var path = Path.Combine(Dir, "portal.json");
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(this, Formatting.Indented, Json));
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        public string PathOf(string relative) => Path.Combine(Dir, relative.Replace('/', Path.DirectorySeparatorChar));

        public string Hash(string relative)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(PathOf(relative)))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        public long Next() => ++Seq;

        public Mailbox Find(string address)
            => Mailboxes.FirstOrDefault(m => string.Equals(m.Address, (address ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string Random(int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    /// <summary>Ein Postfach der Firma: Person („mailbox“), Gruppenpostfach („group“) oder Verteiler („alias“).</summary>
    internal sealed class Mailbox
    {
        public string Address, Name, Type = "mailbox";
        /// <summary>Nur Postfächer mit Kennwort können das Add-in registrieren.</summary>
        public string Password;
        /// <summary>Gebuchte Module; null = alle.</summary>
        public List<string> Modules;
        public long QuotaLimit;
        /// <summary>Wer dieses Postfach mitbenutzt (bei Gruppen: die Mitglieder) und mit welcher Stufe.</summary>
        public Dictionary<string, int> MailboxShares = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> CalendarShares = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public VacationInfo Vacation;
        public List<string> Shown = new List<string>();
        public List<string> Subscribed = new List<string>();
    }

    internal sealed class ArchiveEntry
    {
        public long Id, ArchivedAt;
        public string Mailbox, Direction, File, Sha256;
    }

    internal sealed class Node
    {
        public long Id, Parent, LockedSince, LockedUntil;
        public string View, Owner, Name, Kind = "file", LockedBy;
        /// <summary>Für wen der Eintrag (samt Inhalt) freigegeben ist: „lesen“ oder „schreiben“.</summary>
        public Dictionary<string, string> Shares = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Fassungen, die neueste zuerst.</summary>
        public List<Revision> Revisions = new List<Revision>();
    }

    internal sealed class Revision
    {
        public long Id, Size, At;
        public string By, File, Scan;
    }

    internal sealed class Token
    {
        public string Value, Email, Device;
        public long ExpiresAt;
        public bool Revoked;
    }

    internal sealed class Held
    {
        public string Id, From, File, Status;
        public List<string> To = new List<string>();
        public long Due;
    }

    internal sealed class FollowupRow
    {
        public long Id, Due;
        public string Owner, Kind, MessageId, Subject, Recipient;
    }

    internal sealed class Report
    {
        public string By, Sender, Subject;
        public long At;
        public bool Blocked;
    }

    internal sealed class Link
    {
        public long Id, Node, Expires;
        public string Token, Password, By;
        public bool Attachment;
    }

    internal sealed class Upload
    {
        public string Id, By, View, Name;
        public long Node, Parent, Size;
        public int PartSize, Parts;
    }
}
