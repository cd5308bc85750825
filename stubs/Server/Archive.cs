// Stand-in for the provider's customer portal: the GoBD archive over the stored messages in <data>/archive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvlaRio.Core.Api;
using Newtonsoft.Json.Linq;

namespace EvlaRio.Server
{
    internal sealed partial class Portal
    {
        private const string RestoreFolder = "Aus dem GoBD-Archiv";

        private object Archive(Call c)
        {
            var me = c.Me;
            var boxes = _store.Mailboxes.Where(m => m == me || m.MailboxShares.ContainsKey(me.Address)).Select(m => m.Address).ToList();
            var all = _store.Archive.Where(x => boxes.Any(b => Same(b, x.Mailbox)))
                .Select(x => new Archived(x, Mime.Parse(File.ReadAllText(_store.PathOf(x.File), Mime.Latin1)))).ToList();

            if (Is(c, "GET archive/mailboxes"))
            {
                return all.GroupBy(x => x.Entry.Mailbox.ToLowerInvariant()).Select(g => new ArchiveMailbox
                {
                    Mailbox = g.Key, Messages = g.Count(), Bytes = g.Sum(x => Size(x.Entry.File)), Since = g.Min(x => x.Date),
                }).ToList();
            }
            if (Is(c, "GET archive"))
            {
                var box = c.Query["mailbox"];
                if (!string.IsNullOrEmpty(box) && !boxes.Any(b => Same(b, box))) throw new Refused(403, "Das Postfach " + box + " ist für Sie nicht freigegeben.");
                var words = (c.Query["q"] ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long from = c.Long("from"), to = c.Long("to");
                int offset = (int)Math.Max(0, c.Long("offset")), limit = c.Query["limit"] == null ? 100 : (int)Math.Min(500, Math.Max(0, c.Long("limit")));
                var found = all.Where(x => (string.IsNullOrEmpty(box) || Same(x.Entry.Mailbox, box))
                                           && (from == 0 || x.Date >= from) && (to == 0 || x.Date < to)
                                           && words.All(w => x.Searchable.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    .OrderByDescending(x => x.Date).ToList();
                return new ArchiveSearchResult
                {
                    Total = found.Count,
                    Items = found.Skip(offset).Take(limit).Select(x => new ArchiveHit
                    {
                        Id = x.Entry.Id, Mailbox = x.Entry.Mailbox, Direction = x.Entry.Direction, Date = x.Date,
                        From = x.Mail.Header("From"), To = x.Mail.Header("To"), Subject = x.Mail.Header("Subject"), Size = Size(x.Entry.File),
                        Attachments = string.Join(", ", x.Mail.Attachments().Select(p => p.FileName)),
                    }).ToList(),
                };
            }
            if (Is(c, "POST archive/restore"))
            {
                var ids = c.Body<JObject>()["ids"]?.ToObject<List<long>>() ?? new List<long>();
                var chosen = ids.Select(id => Find(all, id.ToString())).ToList();
                // Zurück ins Postfach des Nutzers auf dem Mailserver, jedes Mal als neue Mail; Outlook holt sie beim nächsten Senden/Empfangen.
                foreach (var x in chosen)
                {
                    var target = _store.PathOf("mailboxes/" + me.Address.ToLowerInvariant() + "/" + RestoreFolder + "/" + x.Entry.Id + "-" + Guid.NewGuid().ToString("N") + ".eml");
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(_store.PathOf(x.Entry.File), target, true);
                }
                return new ArchiveRestoreResult { Restored = chosen.Count, Folder = RestoreFolder };
            }
            var one = c.Api.Length >= 2 ? Find(all, c.Api[1]) : null;
            if (Is(c, "GET archive/*"))
            {
                var hash = _store.Hash(one.Entry.File);
                return new ArchiveMessage
                {
                    Id = one.Entry.Id, Mailbox = one.Entry.Mailbox, Direction = one.Entry.Direction, Date = one.Date, ArchivedAt = one.Entry.ArchivedAt,
                    From = one.Mail.Header("From"), To = one.Mail.Header("To"), Cc = one.Mail.Header("Cc"), Subject = one.Mail.Header("Subject"),
                    Text = one.Mail.Text(), Sha256 = hash, Verified = hash == one.Entry.Sha256,
                    Attachments = one.Mail.Attachments().Select(p => new ArchiveAttachment { Name = p.FileName, Type = p.Type, Size = p.Decoded.Length }).ToList(),
                };
            }
            if (Is(c, "GET archive/*/eml"))
            {
                var name = Regex.Replace(one.Mail.Header("Subject") ?? "Nachricht", @"[\\/:*?""<>|\r\n\t]+", " ").Trim();
                return new ArchiveEml
                {
                    Id = one.Entry.Id, Name = (name.Length == 0 ? "Nachricht" : name) + ".eml", Date = one.Date,
                    Eml = Convert.ToBase64String(File.ReadAllBytes(_store.PathOf(one.Entry.File))),
                };
            }
            throw new Refused(404, "Unbekannte Anfrage.");
        }

        private static Archived Find(List<Archived> all, string id)
            => all.FirstOrDefault(x => x.Entry.Id.ToString() == id) ?? throw new Refused(404, "Archiveintrag " + id + " nicht gefunden.");

        private sealed class Archived
        {
            public readonly ArchiveEntry Entry;
            public readonly Mime Mail;
            public readonly long Date;

            public Archived(ArchiveEntry entry, Mime mail)
            {
                Entry = entry;
                Mail = mail;
                Date = mail.Date() > 0 ? mail.Date() : entry.ArchivedAt;
            }

            /// <summary>Worin die Suche sucht: Betreff, Absender, Empfänger, Text und Anhangnamen.</summary>
            public string Searchable
            {
                get
                {
                    return string.Join("\n", new[] { Mail.Header("Subject"), Mail.Header("From"), Mail.Header("To"), Mail.Header("Cc"), Mail.Text() }
                        .Concat(Mail.Attachments().Select(p => p.FileName)));
                }
            }
        }
    }
}
