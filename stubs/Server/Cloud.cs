// Stand-in for the provider's customer portal: the company cloud (folders, files and their versions, locks, links, uploads).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using EvlaRio.Core.Api;
using Newtonsoft.Json.Linq;

namespace EvlaRio.Server
{
    internal sealed partial class Portal
    {
        private const int PartSize = 1024 * 1024;
        private const int MaxVersions = 10;
        private const long LockSeconds = 15 * 60;

        private static readonly Dictionary<string, string> Views = new Dictionary<string, string>
        {
            { "meine", "Meine Dateien" }, { "firma", "Firmenordner" }, { "geteilt", "Mit mir geteilt" }, { "anhaenge", "Anhänge" },
        };

        private object Cloud(Call c)
        {
            var a = c.Api;
            var me = c.Me.Address;
            if (Is(c, "GET cloud/addin"))
            {
                _store.Cloud.Configured = true;
                _store.Cloud.Used = Used();
                return _store.Cloud;
            }
            if (Is(c, "GET cloud/folders"))
            {
                var folders = new List<CloudFolder>
                {
                    new CloudFolder { Id = 0, View = "meine", Path = Views["meine"] },
                    new CloudFolder { Id = 0, View = "firma", Path = Views["firma"] },
                };
                folders.AddRange(_store.Nodes.Where(n => n.Kind == "folder" && n.View != "anhaenge" && Access(n, me) == "schreiben")
                    .Select(n => new CloudFolder { Id = n.Id, View = ViewOf(n, me), Path = Views[ViewOf(n, me)] + PathOf(n, me) })
                    .OrderBy(f => f.Path));
                return new CloudFolderList { Folders = folders };
            }
            if (Is(c, "GET cloud")) return Listing(c);
            if (Is(c, "POST cloud/folders"))
            {
                var body = c.Body<JObject>();
                var parent = Target((string)body["view"], (long?)body["parent"] ?? 0, me, out var view);
                var name = Name((string)body["name"]);
                if (Children(parent, view, me).Any(x => Same(x.Name, name))) throw new Refused(422, "Hier gibt es schon einen Eintrag „" + name + "“.");
                var folder = new Node { Id = _store.Next(), Parent = parent?.Id ?? 0, View = view, Owner = OwnerFor(parent, view, me), Name = name, Kind = "folder" };
                _store.Nodes.Add(folder);
                return Entry(folder, me);
            }
            if (Is(c, "GET cloud/files/*/download"))
            {
                var node = Readable(Id(a[2]), me);
                if (node.Revisions.Count == 0) throw new Refused(422, "„" + node.Name + "“ ist keine Datei.");
                return Bytes(node.Revisions[0], null);
            }
            if (Is(c, "GET cloud/versions/*/download")) return Bytes(RevisionOf(a[2], me, out _), null);
            if (Is(c, "GET cloud/nodes/*/versions"))
            {
                var node = Readable(Id(a[2]), me);
                return new CloudVersionList
                {
                    KeepDays = _store.Cloud.KeepDays, Max = MaxVersions, CanRestore = Access(node, me) == "schreiben",
                    Versions = node.Revisions.Select((r, i) => new CloudVersion { Id = r.Id, Current = i == 0, Size = r.Size, By = r.By, At = r.At, Scan = Scan(r) }).ToList(),
                };
            }
            if (Is(c, "POST cloud/versions/*/restore"))
            {
                var old = RevisionOf(a[2], me, out var node);
                Writable(node, me);
                NotLocked(node, me);
                if (old != node.Revisions[0])
                {
                    var copy = new Revision { Id = _store.Next(), Size = old.Size, At = Store.Now(), By = me, Scan = old.Scan };
                    copy.File = "cloud/" + copy.Id;
                    File.Copy(_store.PathOf(old.File), _store.PathOf(copy.File));
                    AddRevision(node, copy);
                }
                return Entry(node, me);
            }
            if (Is(c, "POST cloud/nodes/*/lock"))
            {
                var node = Writable(NodeOf(Id(a[2])), me);
                NotLocked(node, me);
                if (!Same(Locker(node), me)) node.LockedSince = Store.Now();
                node.LockedBy = me;
                node.LockedUntil = Store.Now() + LockSeconds;
                return Entry(node, me);
            }
            if (Is(c, "DELETE cloud/nodes/*/lock"))
            {
                var node = Readable(Id(a[2]), me);
                NotLocked(node, me);
                node.LockedBy = null;
                node.LockedSince = node.LockedUntil = 0;
                return Entry(node, me);
            }
            if (Is(c, "POST cloud/drive"))
            {
                var device = (string)c.Body<JObject>()["name"] ?? "Laufwerk";
                _store.Drives.RemoveAll(d => Same(d.User, me) && d.Device == device);
                var access = new CloudDriveAccess { User = me, Password = Store.Random(8), Device = device };
                _store.Drives.Add(access);
                return access;
            }
            if (Is(c, "POST cloud/links"))
            {
                var body = c.Body<JObject>();
                if (!_store.Cloud.LinksAllowed) throw new Refused(403, "Links nach außen sind für Ihre Firma ausgeschaltet.");
                var node = Readable((long?)body["node"] ?? 0, me);
                if (node.Kind != "file") throw new Refused(422, "Nur Dateien lassen sich als Link weitergeben.");
                var password = (string)body["password"] ?? string.Empty;
                if (_store.Cloud.PasswordRequired && password.Length == 0) throw new Refused(422, "Für Links ist ein Kennwort vorgeschrieben.");
                int days = (int?)body["days"] ?? 0;
                var link = new Link
                {
                    Id = _store.Next(), Token = Store.Random(12), Node = node.Id, By = me, Attachment = (bool?)body["attachment"] ?? false,
                    Expires = Store.Now() + (days > 0 ? days : _store.Cloud.LinkDays) * 86400L, Password = password.Length == 0 ? null : password,
                };
                _store.Links.Add(link);
                return new CloudLink { Id = link.Id, Url = _base + "/s/" + link.Token, Expires = link.Expires, Password = link.Password != null };
            }
            if (Is(c, "POST cloud/uploads")) return StartUpload(c.Body<JObject>(), me);
            if (Is(c, "PUT cloud/uploads/*/*"))
            {
                var up = UploadOf(a[2], me);
                int n;
                if (!int.TryParse(a[3], out n) || n < 0 || n >= up.Parts) throw new Refused(422, "Unbekannter Teil " + a[3] + ".");
                long expected = n < up.Parts - 1 ? up.PartSize : up.Size - (long)up.PartSize * (up.Parts - 1);
                if (c.Data.Length != expected) throw new Refused(422, "Teil " + n + " hat " + c.Data.Length + " statt " + expected + " Bytes.");
                Directory.CreateDirectory(_store.PathOf("cloud/uploads"));
                File.WriteAllBytes(_store.PathOf("cloud/uploads/" + up.Id + "." + n), c.Data);
                return new { };
            }
            if (Is(c, "POST cloud/uploads/*/complete")) return CompleteUpload(UploadOf(a[2], me), me);
            if (Is(c, "DELETE cloud/uploads/*"))
            {
                DropUpload(UploadOf(a[2], me));
                return new { };
            }
            throw new Refused(404, "Unbekannte Anfrage.");
        }

        private CloudListing Listing(Call c)
        {
            var me = c.Me.Address;
            var view = c.Query["view"] ?? "meine";
            var query = (c.Query["q"] ?? string.Empty).Trim();
            if (!Views.ContainsKey(view)) throw new Refused(422, "Unbekannte Ansicht „" + view + "“.");
            Node folder = null;
            if (c.Long("folder") > 0)
            {
                folder = Readable(c.Long("folder"), me);
                if (folder.Kind != "folder") throw new Refused(422, "„" + folder.Name + "“ ist kein Ordner.");
                view = ViewOf(folder, me);
            }
            var items = Children(folder, view, me).ToList();
            if (query.Length > 0)
            {
                // Gesucht wird in allem unterhalb des Ordners.
                var todo = new Queue<Node>(items);
                items = new List<Node>();
                while (todo.Count > 0)
                {
                    var x = todo.Dequeue();
                    if (x.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) items.Add(x);
                    foreach (var child in Children(x, view, me)) todo.Enqueue(child);
                }
            }
            return new CloudListing
            {
                View = view,
                CanWrite = folder == null ? view != "geteilt" : Access(folder, me) == "schreiben",
                Crumbs = folder == null ? new List<CloudCrumb>() : Chain(folder, me).Select(x => new CloudCrumb { Id = x.Id, Name = x.Name }).ToList(),
                Items = items.OrderBy(x => x.Kind != "folder").ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Select(x => Entry(x, me)).ToList(),
            };
        }

        /// <summary>Neue Datei (view, parent, name) oder neue Fassung (node); eine gleichnamige Datei im Ziel bekommt eine neue Fassung.</summary>
        private CloudUpload StartUpload(JObject body, string me)
        {
            long size = (long?)body["size"] ?? -1;
            if (size < 0) throw new Refused(422, "Die Größe der Datei fehlt.");
            var up = new Upload { Id = Store.Random(12), By = me, Size = size, PartSize = PartSize, Parts = (int)Math.Max(1, (size + PartSize - 1) / PartSize) };
            Node node;
            if (body["node"] != null)
            {
                node = Writable(NodeOf((long)body["node"]), me);
                if (node.Kind != "file") throw new Refused(422, "„" + node.Name + "“ ist keine Datei.");
            }
            else
            {
                var parent = Target((string)body["view"], (long?)body["parent"] ?? 0, me, out up.View);
                up.Parent = parent?.Id ?? 0;
                up.Name = Name((string)body["name"]);
                var extension = Path.GetExtension(up.Name).TrimStart('.').ToLowerInvariant();
                if (_store.Cloud.Blocked.Contains(extension)) throw new Refused(422, "Dateien vom Typ ." + extension + " sind in der Firmen-Cloud nicht erlaubt.");
                node = Children(parent, up.View, me).FirstOrDefault(x => Same(x.Name, up.Name));
                if (node != null && node.Kind == "folder") throw new Refused(422, "Hier gibt es schon einen Ordner „" + up.Name + "“.");
            }
            if (node != null)
            {
                NotLocked(node, me);
                up.Node = node.Id;
            }
            if (Used() + size > _store.Cloud.Limit) throw new Refused(422, "Der Speicherplatz der Firmen-Cloud reicht für diese Datei nicht.");
            _store.Uploads.Add(up);
            return new CloudUpload { Id = up.Id, PartSize = up.PartSize, Parts = up.Parts };
        }

        private CloudItem CompleteUpload(Upload up, string me)
        {
            var parts = Enumerable.Range(0, up.Parts).Select(i => _store.PathOf("cloud/uploads/" + up.Id + "." + i)).ToList();
            if (parts.Any(p => !File.Exists(p))) throw new Refused(422, "Es fehlen noch Teile der Datei.");
            var parent = up.Parent > 0 ? NodeOf(up.Parent) : null;
            var node = up.Node > 0 ? NodeOf(up.Node) : Children(parent, up.View, me).FirstOrDefault(x => x.Kind == "file" && Same(x.Name, up.Name));
            if (node == null)
            {
                node = new Node { Id = _store.Next(), Parent = up.Parent, View = up.View, Owner = OwnerFor(parent, up.View, me), Name = up.Name };
                _store.Nodes.Add(node);
            }
            NotLocked(node, me);
            var revision = new Revision { Id = _store.Next(), Size = up.Size, At = Store.Now(), By = me };
            revision.File = "cloud/" + revision.Id;
            using (var target = File.Create(_store.PathOf(revision.File)))
            {
                foreach (var part in parts)
                {
                    using (var source = File.OpenRead(part)) source.CopyTo(target);
                }
            }
            AddRevision(node, revision);
            DropUpload(up);
            return new CloudItem { Id = node.Id, Name = node.Name, Size = revision.Size, Scan = Scan(revision) };
        }

        private void DropUpload(Upload up)
        {
            for (int i = 0; i < up.Parts; i++) File.Delete(_store.PathOf("cloud/uploads/" + up.Id + "." + i));
            _store.Uploads.Remove(up);
        }

        /// <summary>Die neue Fassung kommt nach vorn; Fassungen über <see cref="MaxVersions"/> entfallen.</summary>
        private void AddRevision(Node node, Revision revision)
        {
            node.Revisions.Insert(0, revision);
            foreach (var r in node.Revisions.Skip(MaxVersions).ToList())
            {
                File.Delete(_store.PathOf(r.File));
                node.Revisions.Remove(r);
            }
        }

        /// <summary>Der Download eines Freigabelinks, mit Kennwortabfrage, wenn eins gesetzt ist.</summary>
        private Raw Download(Call c, string token)
        {
            var link = _store.Links.FirstOrDefault(l => l.Token == token && l.Expires > Store.Now());
            var node = link == null ? null : _store.Nodes.FirstOrDefault(n => n.Id == link.Node && n.Revisions.Count > 0);
            if (node == null) return Page(404, "Firmen-Cloud", "Dieser Link ist abgelaufen oder wurde entfernt.");
            if (link.Password != null && c.Query["kennwort"] != link.Password)
                return Page(401, "Firmen-Cloud", WebUtility.HtmlEncode(node.Name) + ": <form>Kennwort <input type=\"password\" name=\"kennwort\"> <button>Herunterladen</button></form>");
            if (Scan(node.Revisions[0]) == "infiziert") return Page(403, "Firmen-Cloud", "In dieser Datei wurde ein Virus gefunden.");
            return Bytes(node.Revisions[0], node.Name);
        }

        private Raw Bytes(Revision revision, string name)
        {
            if (Scan(revision) == "infiziert") throw new Refused(403, "In dieser Datei wurde ein Virus gefunden.");
            return new Raw { Data = File.ReadAllBytes(_store.PathOf(revision.File)), Name = name };
        }

        private string Scan(Revision revision)
            => revision.Scan ?? (revision.Scan = Mime.Latin1.GetString(File.ReadAllBytes(_store.PathOf(revision.File)))
                .Contains("EICAR-STANDARD-ANTIVIRUS-TEST-FILE") ? "infiziert" : "sauber");

        private long Used() => _store.Nodes.SelectMany(n => n.Revisions).Sum(r => r.Size);

        // ---- Einträge, Rechte, Sperren ------------------------------------

        private CloudEntry Entry(Node n, string me)
        {
            var current = n.Revisions.FirstOrDefault();
            var locker = Locker(n);
            var extension = Path.GetExtension(n.Name).ToLowerInvariant();
            return new CloudEntry
            {
                Id = n.Id, Name = n.Name, Kind = n.Kind, Size = current?.Size ?? 0, UpdatedAt = current?.At ?? 0,
                Scan = current == null ? null : Scan(current), Access = Access(n, me), Path = PathOf(n, me),
                Preview = new[] { ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".txt" }.Contains(extension),
                LockedBy = locker, LockedSince = locker == null ? 0 : n.LockedSince,
            };
        }

        private Node NodeOf(long id)
            => _store.Nodes.FirstOrDefault(x => x.Id == id) ?? throw new Refused(404, "Datei oder Ordner nicht gefunden.");

        private static long Id(string text)
        {
            long id;
            return long.TryParse(text, out id) ? id : 0;
        }

        private Node Parent(Node n) => n.Parent == 0 ? null : _store.Nodes.FirstOrDefault(x => x.Id == n.Parent);

        /// <summary>Der Inhalt eines Ordners, ohne Ordner die Wurzel der Ansicht; „geteilt“ zeigt, was andere freigeben.</summary>
        private IEnumerable<Node> Children(Node folder, string view, string me)
        {
            if (folder != null) return _store.Nodes.Where(x => x.Parent == folder.Id);
            if (view == "geteilt") return _store.Nodes.Where(x => x.Owner != null && !Same(x.Owner, me) && x.Shares.ContainsKey(me));
            return _store.Nodes.Where(x => x.Parent == 0 && x.View == view && (view == "firma" || Same(x.Owner, me)));
        }

        /// <summary>„schreiben“ in der Firma und im Eigenen, sonst die Freigabe des Eintrags oder eines Ordners darüber.</summary>
        private string Access(Node n, string me)
        {
            if (n.View == "firma" || Same(n.Owner, me)) return "schreiben";
            for (var x = n; x != null; x = Parent(x))
            {
                string access;
                if (x.Shares.TryGetValue(me, out access)) return access;
            }
            return null;
        }

        private string ViewOf(Node n, string me) => n.View == "firma" || Same(n.Owner, me) ? n.View : "geteilt";

        /// <summary>Der Weg von der obersten sichtbaren Ebene bis zum Eintrag.</summary>
        private List<Node> Chain(Node n, string me)
        {
            var chain = new List<Node>();
            for (var x = n; x != null && Access(x, me) != null; x = Parent(x)) chain.Insert(0, x);
            return chain;
        }

        private string PathOf(Node n, string me) => "/" + string.Join("/", Chain(n, me).Select(x => x.Name));

        private Node Readable(long id, string me)
        {
            var node = NodeOf(id);
            if (Access(node, me) == null) throw new Refused(403, "„" + node.Name + "“ ist für Sie nicht freigegeben.");
            return node;
        }

        private Node Writable(Node node, string me)
        {
            if (Access(node, me) != "schreiben") throw new Refused(403, "„" + node.Name + "“ dürfen Sie nur lesen.");
            return node;
        }

        private string Locker(Node n) => n.LockedBy != null && n.LockedUntil > Store.Now() ? n.LockedBy : null;

        private void NotLocked(Node n, string me)
        {
            var by = Locker(n);
            if (by != null && !Same(by, me)) throw new Refused(403, "„" + n.Name + "“ wird gerade von " + by + " bearbeitet.");
        }

        private Revision RevisionOf(string id, string me, out Node node)
        {
            long value = Id(id);
            node = _store.Nodes.FirstOrDefault(n => n.Revisions.Any(r => r.Id == value)) ?? throw new Refused(404, "Diese Fassung gibt es nicht.");
            Readable(node.Id, me);
            return node.Revisions.First(r => r.Id == value);
        }

        /// <summary>Wohin Neues kommt: in einen beschreibbaren Ordner oder in die Wurzel von „meine“, „firma“ oder „anhaenge“.</summary>
        private Node Target(string view, long parent, string me, out string targetView)
        {
            if (parent > 0)
            {
                var folder = Writable(NodeOf(parent), me);
                if (folder.Kind != "folder") throw new Refused(422, "„" + folder.Name + "“ ist kein Ordner.");
                targetView = folder.View;
                return folder;
            }
            if (view != "meine" && view != "firma" && view != "anhaenge") throw new Refused(422, "Hier dürfen Sie nichts ablegen.");
            targetView = view;
            return null;
        }

        private static string OwnerFor(Node parent, string view, string me)
            => parent != null ? parent.Owner : view == "firma" ? null : me;

        private static string Name(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name == "." || name == "..")
                throw new Refused(422, "Ungültiger Name „" + name + "“.");
            return name;
        }

        private Upload UploadOf(string id, string me)
            => _store.Uploads.FirstOrDefault(u => u.Id == id && Same(u.By, me)) ?? throw new Refused(404, "Diesen Upload gibt es nicht (mehr).");
    }
}
