// Stand-in for the provider's customer portal: the JSON API (API.md) over HTTP on 127.0.0.1, the add-in's update files,
// and what Outlook's Send/Receive fetches from the mail server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using EvlaRio.Core.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvlaRio.Server
{
    internal sealed partial class Portal
    {
        /// <summary>Welcher gebuchte Baustein hinter einem Pfad steht, und sein Name für die Meldung.</summary>
        private static readonly Dictionary<string, string[]> Modules = new Dictionary<string, string[]>
        {
            { "vacation", new[] { "abwesenheit", "Abwesenheitsnotiz" } },
            { "shared", new[] { "gruppen", "Gruppenpostfächer" } },
            { "mailbox-sharing", new[] { "freigaben", "Postfach-Freigaben" } },
            { "calendars", new[] { "kalender", "Kalender" } },
            { "contacts", new[] { "adressbuch", "Adressbuch" } },
            { "directory", new[] { "adressbuch", "Adressbuch" } },
            { "archive", new[] { "archiv", "GoBD-Archiv" } },
            { "scheduled", new[] { "senden", "Zeitversetztes Senden" } },
            { "followups", new[] { "wiedervorlage", "Wiedervorlage" } },
            { "signature", new[] { "signatur", "Signatur" } },
            { "phishing", new[] { "warnung", "Phishing-Warnung" } },
            { "cloud", new[] { "cloud", "Firmen-Cloud" } },
        };

        private readonly Store _store;
        private readonly MailServer _mail;
        private readonly string _base;
        private readonly HttpListener _listener = new HttpListener();

        public Portal(Store store, MailServer mail, int port)
        {
            _store = store;
            _mail = mail;
            _base = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(_base + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        private sealed class Call
        {
            public string Method, Bearer;
            public string[] Path, Api;
            public NameValueCollection Query;
            public byte[] Data;
            public Token Token;
            public Mailbox Me;

            public T Body<T>()
            {
                try
                {
                    var body = JsonConvert.DeserializeObject<T>(Data.Length == 0 ? "{}" : Encoding.UTF8.GetString(Data), Store.Json);
                    if (body != null) return body;
                }
                catch (JsonException)
                {
                }
                throw new Refused(422, "Die Anfrage ist ungültig.");
            }

            public long Long(string name)
            {
                long value;
                return long.TryParse(Query[name], out value) ? value : 0;
            }
        }

        private sealed class Refused : Exception
        {
            public readonly int Status;

            public Refused(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        /// <summary>Eine Antwort aus Bytes statt JSON.</summary>
        private sealed class Raw
        {
            public int Status = 200;
            public byte[] Data;
            public string Type = "application/octet-stream", Name;
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var raw = request.RawUrl.Split('?')[0];
            var call = new Call
            {
                Method = request.HttpMethod,
                Path = raw.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
                Query = request.QueryString,
                Bearer = (request.Headers["Authorization"] ?? string.Empty).StartsWith("Bearer ") ? request.Headers["Authorization"].Substring(7).Trim() : null,
            };
            call.Api = call.Path.Skip(3).ToArray();
            object answer;
            int status = 200;
            try
            {
                using (var data = new MemoryStream())
                {
                    request.InputStream.CopyTo(data);
                    call.Data = data.ToArray();
                }
                lock (_store)
                {
                    answer = Route(call);
                    if (call.Method != "GET") _store.Save();
                }
            }
            catch (Refused e)
            {
                status = e.Status;
                answer = new { error = e.Message };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                status = 500;
                answer = new { error = "Fehler im Portal: " + e.Message };
            }
            Console.WriteLine(call.Method + " " + raw + " → " + (answer is Raw ? ((Raw)answer).Status : status));
            try
            {
                var bytes = answer as Raw ?? new Raw
                {
                    Status = status,
                    Data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, Store.Json)),
                    Type = "application/json; charset=utf-8",
                };
                var response = context.Response;
                response.StatusCode = bytes.Status;
                response.ContentType = bytes.Type;
                if (bytes.Name != null) response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(bytes.Name));
                response.ContentLength64 = bytes.Data.Length;
                response.OutputStream.Write(bytes.Data, 0, bytes.Data.Length);
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                // Der Aufrufer ist schon weg.
            }
        }

        private static bool Is(Call c, string pattern)
        {
            var parts = pattern.Split(' ');
            var path = parts[1].Split('/');
            if (c.Method != parts[0] || path.Length != c.Api.Length) return false;
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i] != "*" && path[i] != c.Api[i]) return false;
            }
            return true;
        }

        private object Route(Call c)
        {
            var p = c.Path;
            if (p.Length == 0) return Page(200, "EvlaRio Kundenportal", "Bitte melden Sie sich über das Add-in in Outlook an.");
            if (p[0] == "addin" && c.Method == "GET") return AddinFile(p);
            if (p[0] == "portal" && p.Length == 2 && p[1] == "login") return Login(c.Query["ticket"]);
            if (p[0] == "s" && p.Length == 2) return Download(c, p[1]);
            if (p[0] == "mail" && p.Length == 2 && c.Method == "GET") return Mail(_store.Find(p[1]) ?? throw new Refused(404, "Unbekanntes Postfach."));
            if (p.Length < 4 || p[0] != "api" || p[1] != "v1" || p[2] != "portal") throw new Refused(404, "Unbekannte Adresse.");

            if (Is(c, "POST addin/register")) return Register(c);
            c.Token = _store.Tokens.FirstOrDefault(t => c.Bearer != null && t.Value == c.Bearer && !t.Revoked && t.ExpiresAt > Store.Now());
            c.Me = c.Token == null ? null : _store.Find(c.Token.Email);
            if (c.Me == null) throw new Refused(401, "Ihr Zugang ist abgelaufen oder wurde entfernt. Bitte registrieren Sie das Add-in erneut.");
            string[] module;
            if (Modules.TryGetValue(c.Api[0], out module) && c.Me.Modules != null && !c.Me.Modules.Contains(module[0]))
                throw new Refused(403, "„" + module[1] + "“ ist für Ihre Firma nicht gebucht. Bitte wenden Sie sich an GALVAVO.");

            var a = c.Api;
            var me = c.Me;
            if (Is(c, "POST addin/logout")) { c.Token.Revoked = true; return new { }; }
            if (Is(c, "POST addin/portal-link")) return PortalLink(me);
            if (Is(c, "GET me"))
            {
                return new MeInfo
                {
                    Email = me.Address, Name = me.Name, Domain = Domain(me.Address), Modules = me.Modules,
                    Quota = new Quota { Used = _store.Archive.Where(x => Same(x.Mailbox, me.Address)).Sum(x => Size(x.File)), Limit = me.QuotaLimit },
                };
            }
            if (Is(c, "GET vacation")) return Vacation(me);
            if (Is(c, "PUT vacation")) return SaveVacation(me, c.Body<VacationRequest>());
            if (Is(c, "GET colleagues")) return Colleagues(me);
            if (Is(c, "GET shared")) return Shared(me);
            if (Is(c, "PUT shared"))
            {
                var wanted = c.Body<JObject>()["enabled"]?.ToObject<List<string>>() ?? new List<string>();
                var wrong = wanted.FirstOrDefault(x => !Groups(me).Any(g => Same(g.Address, x)));
                if (wrong != null) throw new Refused(422, "„" + wrong + "“ ist kein Gruppenpostfach, das Sie nutzen dürfen.");
                me.Shown = wanted;
                return Shared(me);
            }
            if (Is(c, "GET mailbox-sharing"))
            {
                return new MailboxSharing
                {
                    SharedWithMe = _store.Mailboxes.Where(m => m != me && m.MailboxShares.ContainsKey(me.Address))
                        .Select(m => new MailboxGrant { Address = m.Address, Level = m.MailboxShares[me.Address] }).ToList(),
                };
            }
            if (Is(c, "GET calendars")) return Calendars(me);
            if (Is(c, "PUT calendars/subscriptions"))
            {
                var owners = c.Body<JObject>()["owners"]?.ToObject<List<string>>() ?? new List<string>();
                var wrong = owners.FirstOrDefault(x => !Calendars(me).Any(k => k.Kind == "colleague" && Same(k.Owner, x)));
                if (wrong != null) throw new Refused(422, "„" + wrong + "“ hat Ihnen keinen Kalender freigegeben.");
                me.Subscribed = owners;
                return owners;
            }
            if (a[0] == "calendars" && a.Length >= 3)
            {
                var owner = _store.Find(a[1]) ?? throw new Refused(404, "Kalender nicht gefunden.");
                int level = Level(owner, me);
                if (level < 0) throw new Refused(403, "Dieser Kalender ist für Sie nicht freigegeben.");
                var events = List(_store.Calendars, owner.Address);
                if (Is(c, "GET calendars/*/changes")) return new { level, cursor = _store.Seq, events = Changes(events, c.Long("since")) };
                if (level < 3 && (Is(c, "PUT calendars/*/events/*") || Is(c, "DELETE calendars/*/events/*")))
                    throw new Refused(403, "Den Kalender von " + owner.Name + " dürfen Sie nur lesen.");
                if (Is(c, "PUT calendars/*/events/*"))
                {
                    var ev = c.Body<CalendarEvent>();
                    if (ev.End < ev.Start) throw new Refused(422, "Der Termin endet vor seinem Beginn.");
                    return Put(events, a[3], ev);
                }
                if (Is(c, "DELETE calendars/*/events/*")) return Drop(events, a[3], "Termin");
            }
            if (Is(c, "GET contacts")) return new { cursor = _store.Seq, contacts = Changes(List(_store.Contacts, me.Address), c.Long("since")) };
            if (Is(c, "PUT contacts/*")) return Put(List(_store.Contacts, me.Address), a[1], c.Body<Contact>());
            if (Is(c, "DELETE contacts/*")) return Drop(List(_store.Contacts, me.Address), a[1], "Kontakt");
            if (Is(c, "GET directory"))
            {
                return _store.Mailboxes.Select(m => new DirectoryEntry
                {
                    Address = m.Address, Name = m.Name, Type = m.Type == "alias" ? "alias" : "mailbox", Group = m.Type == "group",
                }).ToList();
            }
            if (a[0] == "archive") return Archive(c);
            if (Is(c, "POST scheduled/*/cancel")) return new ScheduledCancelResult { Status = _mail.Cancel(a[1]) };
            if (Is(c, "GET followups")) return Followups(me);
            if (Is(c, "POST followups")) return AddFollowup(me, c.Body<FollowupRequest>());
            if (Is(c, "GET signature")) return Signature(me);
            if (Is(c, "GET phishing")) return new PhishingInfo { Domains = _store.Domains, Colleagues = Colleagues(me) };
            if (Is(c, "POST phishing/report"))
            {
                var body = c.Body<JObject>();
                var sender = ((string)body["sender"] ?? string.Empty).Trim();
                if (sender.Length == 0) throw new Refused(422, "Kein Absender angegeben.");
                var report = new Report { By = me.Address, Sender = sender, Subject = (string)body["subject"], At = Store.Now(), Blocked = !Own(sender) };
                _store.Reports.Add(report);
                return new PhishingReportResult { Blocked = report.Blocked };
            }
            if (a[0] == "cloud") return Cloud(c);
            throw new Refused(404, "Unbekannte Anfrage.");
        }

        // ---- Zugang und Portal -------------------------------------------

        private RegisterResult Register(Call c)
        {
            var body = c.Body<JObject>();
            var me = _store.Find((string)body["email"]);
            if (me == null || me.Password == null || me.Password != (string)body["password"])
                throw new Refused(401, "E-Mail-Adresse oder Kennwort ist falsch.");
            var token = new Token { Value = Store.Random(24), Email = me.Address, Device = (string)body["device"], ExpiresAt = Store.Now() + 365 * 86400L };
            _store.Tokens.Add(token);
            return new RegisterResult
            {
                Token = token.Value, Email = me.Address, Name = me.Name,
                ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(token.ExpiresAt).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            };
        }

        private object PortalLink(Mailbox me)
        {
            var ticket = new Token { Value = Store.Random(16), Email = me.Address, ExpiresAt = Store.Now() + 300 };
            _store.Tickets.Add(ticket);
            return new { url = _base + "/portal/login?ticket=" + ticket.Value };
        }

        /// <summary>Der Einmal-Link ins Portal gilt genau einmal.</summary>
        private Raw Login(string value)
        {
            var ticket = _store.Tickets.FirstOrDefault(t => value != null && t.Value == value && !t.Revoked && t.ExpiresAt > Store.Now());
            if (ticket == null) return Page(403, "EvlaRio Kundenportal", "Dieser Anmeldelink ist abgelaufen oder wurde schon benutzt.");
            ticket.Revoked = true;
            _store.Save();
            var me = _store.Find(ticket.Email);
            return Page(200, "EvlaRio Kundenportal", "Angemeldet als " + WebUtility.HtmlEncode(me.Name + " <" + me.Address + ">") + ".");
        }

        private static Raw Page(int status, string title, string html)
        {
            var page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body><h1>" + title + "</h1><p>" + html + "</p></body></html>";
            return new Raw { Status = status, Data = Encoding.UTF8.GetBytes(page), Type = "text/html; charset=utf-8" };
        }

        /// <summary>Die Dateien der Add-in-Veröffentlichung liegen in <c>addin/</c> des Datenordners.</summary>
        private Raw AddinFile(string[] path)
        {
            var relative = string.Join("/", path.Skip(1));
            var file = _store.PathOf("addin/" + relative);
            if (path.Length < 2 || path.Skip(1).Any(s => s == ".." || s == ".") || !File.Exists(file))
                return new Raw { Status = 404, Data = Encoding.UTF8.GetBytes("Nicht gefunden"), Type = "text/plain; charset=utf-8" };
            return new Raw { Data = File.ReadAllBytes(file), Type = relative.EndsWith(".txt") ? "text/plain; charset=utf-8" : "application/octet-stream" };
        }

        // ---- Postfächer ----------------------------------------------------

        private VacationInfo Vacation(Mailbox me)
        {
            var v = me.Vacation ?? new VacationInfo();
            return new VacationInfo
            {
                Address = me.Address, Active = v.Active, Subject = v.Subject, Text = v.Text, From = v.From, Until = v.Until,
                Expired = v.Until != null && string.CompareOrdinal(v.Until, DateTime.Today.ToString("yyyy-MM-dd")) < 0,
                ForwardTo = v.ForwardTo,
            };
        }

        private VacationInfo SaveVacation(Mailbox me, VacationRequest r)
        {
            var forward = (r.ForwardTo ?? new List<string>()).Select(x => (x ?? string.Empty).Trim().ToLowerInvariant())
                .Where(x => x.Length > 0).Distinct().ToList();
            if (forward.Count > 5) throw new Refused(422, "Höchstens 5 Weiterleitungen sind möglich.");
            var foreign = forward.FirstOrDefault(x => !Own(x));
            if (foreign != null)
                throw new Refused(422, "„" + foreign + "“ gehört nicht zu Ihrer Firma. Weitergeleitet wird nur an Adressen von " + string.Join(", ", _store.Domains) + ".");
            DateTime day;
            foreach (var date in new[] { r.From, r.Until })
            {
                if (date != null && !DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out day))
                    throw new Refused(422, "Ungültiges Datum „" + date + "“.");
            }
            if (r.From != null && r.Until != null && string.CompareOrdinal(r.Until, r.From) < 0)
                throw new Refused(422, "Das Ende der Abwesenheit liegt vor ihrem Beginn.");
            me.Vacation = new VacationInfo { Active = r.Active, Subject = r.Subject, Text = r.Text, From = r.From, Until = r.Until, ForwardTo = forward };
            return Vacation(me);
        }

        private List<Colleague> Colleagues(Mailbox me)
            => _store.Mailboxes.Where(m => m != me).Select(m => new Colleague { Address = m.Address, Name = m.Name, Type = m.Type }).ToList();

        private IEnumerable<Mailbox> Groups(Mailbox me)
            => _store.Mailboxes.Where(m => m.Type == "group" && m.MailboxShares.ContainsKey(me.Address));

        private List<SharedMailbox> Shared(Mailbox me)
            => Groups(me).Select(g => new SharedMailbox { Address = g.Address, Name = g.Name, Enabled = me.Shown.Any(x => Same(x, g.Address)) }).ToList();

        /// <summary>
        /// Was Outlooks Senden/Empfangen beim Mailserver abholt: die eingeblendeten Gruppenpostfächer und die Mails in
        /// <c>mailboxes/</c> des eigenen Postfachs und dieser Gruppenpostfächer, letztere unter „Shared/&lt;Adresse&gt;“.
        /// </summary>
        private object Mail(Mailbox me)
        {
            var shown = Groups(me).Where(g => me.Shown.Any(x => Same(x, g.Address))).Select(g => g.Address.ToLowerInvariant()).ToList();
            var root = _store.PathOf("mailboxes");
            var mails = new List<object>();
            foreach (var box in shown.Prepend(me.Address.ToLowerInvariant()))
            {
                var dir = Path.Combine(root, box);
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir, "*.eml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var folder = Path.GetDirectoryName(file).Substring(dir.Length).Trim(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                    mails.Add(new
                    {
                        id = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                        folder = shown.Contains(box) ? "Shared/" + box + "/" + folder : folder,
                        eml = Convert.ToBase64String(File.ReadAllBytes(file)),
                    });
                }
            }
            return new { shared = shown, mails };
        }

        // ---- Kalender und Kontakte -----------------------------------------

        /// <summary>Die Stufe auf dem Kalender von <paramref name="owner"/>: 5 der eigene, sonst wie freigegeben; -1 keine.</summary>
        private static int Level(Mailbox owner, Mailbox me)
        {
            int level;
            if (owner == me) return 5;
            if (owner.CalendarShares.TryGetValue(me.Address, out level)) return level;
            return owner.Type == "group" && owner.MailboxShares.TryGetValue(me.Address, out level) ? level : -1;
        }

        private List<CalendarInfo> Calendars(Mailbox me)
        {
            return _store.Mailboxes.Where(m => Level(m, me) >= 0).OrderBy(m => m == me ? 0 : 1).Select(m => new CalendarInfo
            {
                Owner = m.Address, Name = m.Name, Level = Level(m, me),
                Kind = m == me ? "own" : m.Type == "group" ? "group" : "colleague",
                Subscribed = m == me || m.Type == "group" || me.Subscribed.Any(x => Same(x, m.Address)),
            }).ToList();
        }

        private static List<JObject> List(Dictionary<string, List<JObject>> all, string key)
        {
            List<JObject> list;
            if (!all.TryGetValue(key, out list)) all[key] = list = new List<JObject>();
            return list;
        }

        /// <summary>Ab 0 alle lebenden Einträge, sonst alle Änderungen nach dem Cursor, Löschungen eingeschlossen.</summary>
        private static List<JObject> Changes(List<JObject> items, long since)
            => items.Where(i => since == 0 ? (bool?)i["deleted"] != true : ((long?)i["version"] ?? 0) > since).ToList();

        private JObject Put(List<JObject> items, string uid, object item)
        {
            var saved = JObject.FromObject(item, JsonSerializer.Create(Store.Json));
            saved.Remove("uid");
            saved.AddFirst(new JProperty("uid", uid));
            saved["deleted"] = false;
            saved["version"] = _store.Next();
            items.RemoveAll(i => (string)i["uid"] == uid);
            items.Add(saved);
            return saved;
        }

        private object Drop(List<JObject> items, string uid, string what)
        {
            var item = items.FirstOrDefault(i => (string)i["uid"] == uid) ?? throw new Refused(404, what + " nicht gefunden.");
            if ((bool?)item["deleted"] != true)
            {
                items.Remove(item);
                items.Add(new JObject { ["uid"] = uid, ["deleted"] = true, ["version"] = _store.Next() });
            }
            return new { };
        }

        // ---- Wiedervorlage und Signatur ------------------------------------

        private FollowupList Followups(Mailbox me)
        {
            return new FollowupList
            {
                Items = _store.Followups.Where(f => Same(f.Owner, me.Address)).OrderBy(f => f.Due).Select(f => new Followup
                {
                    Id = f.Id, Kind = f.Kind, MessageId = f.MessageId, Subject = f.Subject, Due = f.Due,
                    Status = f.Due <= Store.Now() ? "fällig" : "offen",
                }).ToList(),
            };
        }

        private FollowupList AddFollowup(Mailbox me, FollowupRequest r)
        {
            if (r.Kind != "mail" && r.Kind != "noreply") throw new Refused(422, "Unbekannte Art der Wiedervorlage.");
            if (string.IsNullOrWhiteSpace(r.MessageId)) throw new Refused(422, "Die Mail hat keine Kennung (Message-ID).");
            if (r.Due <= 0) throw new Refused(422, "Kein Termin für die Wiedervorlage angegeben.");
            _store.Followups.RemoveAll(f => Same(f.Owner, me.Address) && f.MessageId == r.MessageId && f.Kind == r.Kind);
            _store.Followups.Add(new FollowupRow
            {
                Id = _store.Next(), Owner = me.Address, Kind = r.Kind, MessageId = r.MessageId, Subject = r.Subject, Due = r.Due, Recipient = r.Recipient,
            });
            return Followups(me);
        }

        /// <summary>Die Vorlage mit Name und Adresse des Nutzers; die Version ist der Prüfwert des Ergebnisses.</summary>
        private SignatureInfo Signature(Mailbox me)
        {
            var t = _store.Signature;
            if (string.IsNullOrEmpty(t.Html)) return new SignatureInfo { Available = false };
            Func<string, string> fill = s => (s ?? string.Empty).Replace("{{NAME}}", me.Name).Replace("{{EMAIL}}", me.Address);
            var logo = t.LogoFile == null ? null : Convert.ToBase64String(File.ReadAllBytes(_store.PathOf("signature/" + t.LogoFile)));
            var info = new SignatureInfo { Available = true, Name = t.Name, Html = fill(t.Html), Text = fill(t.Text), Logo = logo, LogoFile = t.LogoFile };
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(info.Name + "\n" + info.Html + "\n" + info.Text + "\n" + logo));
                info.Version = BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
            }
            return info;
        }

        // ---- Hilfen ----------------------------------------------------------

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string Domain(string address)
        {
            var value = address ?? string.Empty;
            int open = value.LastIndexOf('<');
            if (open >= 0) value = value.Substring(open + 1).TrimEnd('>', ' ');
            return value.Substring(value.LastIndexOf('@') + 1).Trim().ToLowerInvariant();
        }

        private bool Own(string address) => _store.Domains.Any(d => Same(d, Domain(address)));

        private long Size(string file) => new FileInfo(_store.PathOf(file)).Length;
    }
}
