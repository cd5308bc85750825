// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): mail, post, report, meeting and contact items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    /// <summary>What every item kind shares: identity, place, MAPI properties, Save, Move, Delete, Display.</summary>
    [Serializable]
    public abstract class OutlookItem
    {
        /// <summary>Outlook's date for "none" (4501-01-01).</summary>
        public static readonly DateTime None = new DateTime(4501, 1, 1);

        [NonSerialized] internal OutlookApplication AppRef;
        internal OutlookFolder Folder;
        internal Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        protected OutlookItem(string messageClass)
        {
            MessageClass = messageClass;
            CreationTime = LastModificationTime = DateTime.Now;
        }

        internal static OutlookItem New(OlItemType type, OutlookApplication app, OutlookFolder folder)
        {
            OutlookItem item;
            switch (type)
            {
                case OlItemType.olAppointmentItem: item = new OutlookAppointment(); break;
                case OlItemType.olContactItem: item = new OutlookContact(); break;
                case OlItemType.olPostItem: item = new OutlookPost(); break;
                default: item = new OutlookMail(); break;
            }
            item.AppRef = app;
            item.Folder = folder;
            return item;
        }

        internal OutlookApplication App => Folder?.StoreRef.Session?.App ?? AppRef;
        internal bool Stored => EntryID.Length > 0;

        /// <summary>Empty until the item is saved; a new one on every move.</summary>
        public string EntryID { get; internal set; } = "";
        public string MessageClass { get; set; }
        public string Subject { get; set; } = "";
        public virtual string Body { get; set; } = "";
        public DateTime CreationTime { get; internal set; }
        public DateTime LastModificationTime { get; internal set; }
        public object Parent => Folder;
        public PropertyAccessor PropertyAccessor => new Accessor(Props);

        /// <summary>The default folder an item without a folder is saved into.</summary>
        protected virtual OlDefaultFolders Home => OlDefaultFolders.olFolderInbox;

        public virtual void Save()
        {
            if (!Stored)
            {
                Folder = Folder ?? (App ?? throw Err.Fail("Kein Ordner für das Element.")).Session.Mailbox.Default(Home);
                EntryID = Err.NewId("00000000A1B2C3D4E5F60718293A4B5C6D7E8F90");
                Folder.Contents.Add(this);
            }
            LastModificationTime = DateTime.Now;
            Folder.Persist();
        }

        /// <summary>Raises BeforeItemMove on the item's folder; null when a handler cancelled.</summary>
        public virtual object Move(MAPIFolder DestFldr)
        {
            var target = DestFldr as OutlookFolder ?? throw Err.Fail("Kein Zielordner.");
            if (Stored && Folder.CancelMove(this, target)) return null;
            Place(target);
            return this;
        }

        internal void Place(OutlookFolder target)
        {
            Detach();
            Folder = target;
            EntryID = Err.NewId("00000000A1B2C3D4E5F60718293A4B5C6D7E8F90");
            target.Contents.Add(this);
            target.Persist();
        }

        internal void Detach()
        {
            if (!Stored) return;
            Folder.Contents.Remove(this);
            Folder.Persist();
            EntryID = "";
        }

        /// <summary>Into the store's „Gelöschte Elemente“; removed for good when already there.</summary>
        public virtual void Delete()
        {
            if (!Stored) return;
            var trash = Folder.StoreRef.Default(OlDefaultFolders.olFolderDeletedItems);
            var final = trash == null || Folder.IsWithin(trash);
            if (Folder.CancelMove(this, final ? null : trash)) return;
            if (!final)
            {
                Place(trash);
                return;
            }
            Detach();
            Folder = null;
        }

        /// <summary>
        /// The Modal argument is ignored here and the item is always opened the same way, whereas
        /// Outlook shows the inspector modally when Modal is true.
        /// </summary>
        public void Display(object Modal = null) => (App ?? throw Err.Fail("Kein Outlook-Fenster.")).Open(this);

        /// <summary>A property by its Outlook name (Subject, SentOn …) or MAPI schema name, for tables and sorting.</summary>
        internal object Value(string name)
        {
            var property = GetType().GetProperty(name);
            if (property != null) return property.GetValue(this);
            return Accessor.IsSchema(name) && Props.TryGetValue(Accessor.Key(name), out var value) ? value : null;
        }

        internal virtual OutlookItem Copy()
        {
            var copy = (OutlookItem)MemberwiseClone();
            copy.Props = new Dictionary<string, object>(Props, StringComparer.OrdinalIgnoreCase);
            copy.EntryID = "";
            copy.Folder = null;
            copy.AppRef = App;
            return copy;
        }
    }

    internal sealed class Accessor : PropertyAccessor
    {
        private const string Prefix = "http://schemas.microsoft.com/mapi/";
        private readonly Dictionary<string, object> _props;

        public Accessor(Dictionary<string, object> props)
        {
            _props = props;
        }

        internal static bool IsSchema(string name) => name != null && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        // An ANSI string tag (…001E) reads the same value as its Unicode twin (…001F).
        internal static string Key(string name)
        {
            if (!IsSchema(name)) throw Err.Fail("Ungültiger Eigenschaftsname: " + name);
            return name.EndsWith("001E", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 1) + "F" : name;
        }

        public object GetProperty(string SchemaName) => _props.TryGetValue(Key(SchemaName), out var value) ? value
            : throw Err.NotFound("Die Eigenschaft „" + SchemaName + "“ ist unbekannt oder kann nicht gefunden werden.");

        public void SetProperty(string SchemaName, object Value) => _props[Key(SchemaName)] = Value;

        public void DeleteProperty(string SchemaName) => _props.Remove(Key(SchemaName));
    }

    [Serializable]
    public sealed class OutlookMail : OutlookItem, MailItem
    {
        internal const string MessageIdTag = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        internal const string HeadersTag = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";
        internal const string ContentIdTag = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        internal const string HiddenTag = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";
        private const string InternetHeaders_ = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/";

        private string _html;
        private OlBodyFormat _format = OlBodyFormat.olFormatHTML;
        private string _account;
        internal List<OutlookRecipient> Recips = new List<OutlookRecipient>();
        internal List<OutlookAttachment> Atts = new List<OutlookAttachment>();
        [NonSerialized] private ItemEvents_10_ReplyEventHandler _reply;
        [NonSerialized] private ItemEvents_10_ReplyAllEventHandler _replyAll;
        [NonSerialized] private ItemEvents_10_ForwardEventHandler _forward;

        public OutlookMail() : base("IPM.Note") { }

        protected override OlDefaultFolders Home => OlDefaultFolders.olFolderDrafts;

        /// <summary>Setting the text of an HTML mail replaces its HTML with the text.</summary>
        public override string Body
        {
            get => base.Body;
            set
            {
                base.Body = value ?? "";
                _html = null;
            }
        }

        public string HTMLBody
        {
            get => _html ?? "<html><body>" + WebUtility.HtmlEncode(Body).Replace("\r\n", "\n").Replace("\n", "<br>") + "</body></html>";
            set
            {
                _html = value ?? "";
                base.Body = TextOf(_html);
                _format = OlBodyFormat.olFormatHTML;
            }
        }

        public OlBodyFormat BodyFormat
        {
            get => _format;
            set
            {
                if (value != OlBodyFormat.olFormatHTML) _html = null;
                _format = value;
            }
        }

        /// <summary>
        /// What Outlook's mail editor does with the user's typing: in an HTML mail the part of the text that changed is
        /// replaced in the HTML where it stands (HTML-encoded, line breaks as &lt;br&gt;), so pictures and links stay.
        /// </summary>
        public void Edit(string text, int caret)
        {
            string Lines(string part) => part.Replace("\r\n", "\n").Replace("\n", "\r\n");
            text = text ?? "";
            var head = Lines(text.Substring(0, Math.Min(caret, text.Length)));
            text = head + Lines(text.Substring(Math.Min(caret, text.Length)));
            if (_html == null)
            {
                Body = text;
                return;
            }
            var old = base.Body;
            var map = TextMap(_html);
            int start = 0, end = 0;
            // The change ends at the caret: the unchanged end is matched up to it, then the unchanged start.
            while (end < old.Length && end < text.Length - head.Length && old[old.Length - 1 - end] == text[text.Length - 1 - end]) end++;
            while (start < old.Length - end && start < text.Length - end && old[start] == text[start]) start++;
            var body = Regex.Match(_html, "<body[^>]*>", RegexOptions.IgnoreCase);
            var from = start < old.Length - end ? map[start].start
                : start > 0 ? map[start - 1].end
                : Math.Min(body.Success ? body.Index + body.Length : 0, map.Count > 0 ? map[0].start : _html.Length);
            var to = start < old.Length - end ? map[old.Length - end - 1].end : from;
            var typed = WebUtility.HtmlEncode(text.Substring(start, text.Length - start - end)).Replace("\r\n", "<br>");
            HTMLBody = _html.Substring(0, from) + typed + _html.Substring(to);
        }

        private static string TextOf(string html) => new string(TextMap(html).Select(x => x.c).ToArray());

        private static readonly Regex Piece = new Regex(@"\G(?:<(style|script|head)\b[\s\S]*?</\1>|(<(?:br\s*/?|/p|/div|/tr|/h\d)>)|<[^>]*>" +
                                                         @"|(\s*\r?\n\s*)|(&(?:#\d+|#x[0-9a-f]+|[a-z][a-z0-9]*);)|[\s\S])", RegexOptions.IgnoreCase);

        /// <summary>The text of HTML with the span of HTML that each character comes from: br and block ends are line breaks, tags go, entities are decoded.</summary>
        private static List<(char c, int start, int end)> TextMap(string html)
        {
            var map = new List<(char c, int start, int end)>();
            for (var at = 0; at < html.Length;)
            {
                var m = Piece.Match(html, at);
                var end = m.Index + m.Length;
                var text = m.Groups[2].Success ? "\r\n" : m.Groups[3].Success ? " " : m.Groups[4].Success ? WebUtility.HtmlDecode(m.Value)
                    : m.Length > 1 ? "" : m.Value;
                if (m.Groups[4].Success && text == m.Value)
                {
                    text = "&";
                    end = at + 1;
                }
                foreach (var c in text) map.Add((c, at, end));
                at = end;
            }
            return map;
        }

        public Recipients Recipients => new RecipientList(this);
        public Attachments Attachments => new AttachmentCollection(this);
        public string To { get => Names(1); set => SetNames(1, value); }
        public string CC { get => Names(2); set => SetNames(2, value); }
        public string BCC { get => Names(3); set => SetNames(3, value); }

        private string Names(int type) => string.Join("; ", Recips.Where(r => r.Type == type).Select(r => r.Name));

        private void SetNames(int type, string value)
        {
            Recips.RemoveAll(r => r.Type == type);
            foreach (var part in (value ?? "").Split(';', ','))
                if (part.Trim().Length > 0) Recips.Add(OutlookRecipient.Parse(part, type));
        }

        // Read only in Outlook; the host sets them for received mail.
        public string SenderName { get; set; } = "";
        public string SenderEmailAddress { get; set; } = "";
        public string SenderEmailType { get; set; } = "";
        public bool Sent { get; set; }
        public DateTime SentOn { get; set; } = None;
        public DateTime ReceivedTime { get; set; } = None;
        public string SentOnBehalfOfName { get; set; } = "";

        public AddressEntry Sender
        {
            get => string.IsNullOrEmpty(SenderEmailAddress) ? null : new OutlookAddressEntry(SenderName, SenderEmailAddress, SenderEmailType);
            set
            {
                SenderName = value?.Name ?? "";
                SenderEmailAddress = value?.Address ?? "";
                SenderEmailType = value?.Type ?? "";
            }
        }

        public Account SendUsingAccount
        {
            get
            {
                var account = App?.Session.Account;
                return account != null && string.Equals(account.SmtpAddress, _account, StringComparison.OrdinalIgnoreCase) ? account : null;
            }
            set => _account = value?.SmtpAddress;
        }

        /// <summary>PR_INTERNET_MESSAGE_ID, or null.</summary>
        public string MessageId => Props.TryGetValue(MessageIdTag, out var id) ? id as string : null;

        /// <summary>The named properties of the internet-headers set (e.g. X-IDO-Send-At), as the mail's headers.</summary>
        public IDictionary<string, string> InternetHeaders() => Props
            .Where(p => p.Key.StartsWith(InternetHeaders_, StringComparison.OrdinalIgnoreCase) && p.Value != null)
            .ToDictionary(p => p.Key.Substring(InternetHeaders_.Length).Split('/')[0], p => Convert.ToString(p.Value, CultureInfo.InvariantCulture));

        public OutlookAttachment AddAttachment(string fileName, byte[] data)
        {
            var attachment = new OutlookAttachment(this, fileName, data);
            Atts.Add(attachment);
            return attachment;
        }

        event ItemEvents_10_ReplyEventHandler ItemEvents_10_Event.Reply { add => _reply += value; remove => _reply -= value; }
        event ItemEvents_10_ReplyAllEventHandler ItemEvents_10_Event.ReplyAll { add => _replyAll += value; remove => _replyAll -= value; }
        event ItemEvents_10_ForwardEventHandler ItemEvents_10_Event.Forward { add => _forward += value; remove => _forward -= value; }

        /// <summary>
        /// The prefixes and the quoted header are fixed German text in this stub, while Outlook
        /// uses those of its own interface language.
        /// </summary>
        public MailItem Reply() => Respond("AW: ", false, false);
        public MailItem ReplyAll() => Respond("AW: ", true, false);
        public MailItem Forward() => Respond("WG: ", false, true);

        private MailItem Respond(string prefix, bool all, bool forward)
        {
            var response = new OutlookMail { AppRef = App, _format = _format, _account = _account };
            response.Subject = Subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? Subject : prefix + Subject;
            var quote = "-----Ursprüngliche Nachricht-----\r\nVon: " + SenderName + " <" + SenderEmailAddress + ">\r\nGesendet: "
                + SentOn.ToString("dddd, d. MMMM yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")) + "\r\nAn: " + To
                + (CC.Length > 0 ? "\r\nCc: " + CC : "") + "\r\nBetreff: " + Subject + "\r\n\r\n";
            if (_format == OlBodyFormat.olFormatHTML)
            {
                var inner = Regex.Match(HTMLBody, @"<body[^>]*>([\s\S]*)</body>", RegexOptions.IgnoreCase);
                response.HTMLBody = "<html><body><p></p><hr>" + WebUtility.HtmlEncode(quote).Replace("\r\n", "<br>")
                    + (inner.Success ? inner.Groups[1].Value : HTMLBody) + "</body></html>";
            }
            else
            {
                response.Body = "\r\n\r\n" + quote + Body;
            }
            if (forward)
            {
                response.Atts = Atts.Select(a => a.CopyFor(response)).ToList();
            }
            else
            {
                response.Recips.Add(new OutlookRecipient(SenderName, SenderEmailAddress, 1));
                var own = App?.Session.Account.SmtpAddress;
                if (all)
                    foreach (var r in Recips.Where(r => r.Type != 3 && !Same(r.Address, own) && !Same(r.Address, SenderEmailAddress)))
                        response.Recips.Add(new OutlookRecipient(r.Name, r.Address, r.Type));
            }
            var cancel = false;
            if (forward) _forward?.Invoke(response, ref cancel);
            else if (all) _replyAll?.Invoke(response, ref cancel);
            else _reply?.Invoke(response, ref cancel);
            return cancel ? null : response;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool Resolves(string address)
        {
            try { return new System.Net.Mail.MailAddress(address).Address == address; }
            catch (System.Exception e) when (e is FormatException || e is ArgumentException) { return false; }
        }

        /// <summary>
        /// Raises ItemSend (a cancel throws, as Outlook does), hands the sent copy to the host's transport, files it
        /// under „Gesendete Elemente“, removes the draft and closes its inspectors.
        /// </summary>
        public void Send()
        {
            var app = App ?? throw Err.Fail("Kein Outlook.");
            if (Sent) throw Err.Fail("Die Nachricht wurde bereits gesendet.");
            if (Recips.Count == 0) throw Err.Fail("Im Feld „An“, „Cc“ oder „Bcc“ muss mindestens ein Name stehen.");
            // Outlook resolves the recipients before ItemSend; a name that is no address stops the send.
            if (Recips.Any(r => !Resolves(r.Address)))
                throw new COMException("Outlook erkennt mindestens einen Namen nicht.", unchecked((int)0x80040700));
            if (app.CancelSend(this)) throw Err.Fail("Der Vorgang wurde abgebrochen.");
            var account = app.Session.Account;
            var copy = (OutlookMail)Copy();
            var now = DateTime.Now;
            copy.Sent = true;
            copy.SentOn = copy.ReceivedTime = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            copy.SenderName = account.DisplayName;
            copy.SenderEmailAddress = account.SmtpAddress;
            copy.SenderEmailType = "SMTP";
            copy._account = account.SmtpAddress;
            if (copy.MessageId == null)
                copy.Props[MessageIdTag] = "<" + Guid.NewGuid().ToString("N") + "@" + account.SmtpAddress.Split('@').Last() + ">";
            app.Transport?.Invoke(copy);
            copy.Folder = app.Session.Mailbox.Default(OlDefaultFolders.olFolderSentMail);
            copy.Save();
            Detach();
            Folder = null;
            foreach (var inspector in app.Inspectors.List.Where(i => i.CurrentItem == this).ToList())
                inspector.Close(OlInspectorClose.olDiscard);
        }

        /// <summary>olTemplate only: a file that Application.CreateItemFromTemplate reads back as a new draft.</summary>
        public void SaveAs(string Path, object Type = null)
        {
            // Only olTemplate is accepted here and the file is written with BinaryFormatter,
            // whereas Outlook also writes formats such as olMSG, olTXT and olHTML, and writes its
            // own template format.
            var type = Err.Missing(Type) ? OlSaveAsType.olMSG : (OlSaveAsType)Convert.ToInt32(Type);
            if (type != OlSaveAsType.olTemplate) throw Err.Fail("Dieses Format wird nicht unterstützt: " + type);
            var copy = (OutlookMail)Copy();
            copy.Sent = false;
            copy.SentOn = copy.ReceivedTime = None;
            using (var file = File.Create(Path)) new BinaryFormatter().Serialize(file, copy);
        }

        internal override OutlookItem Copy()
        {
            var copy = (OutlookMail)base.Copy();
            copy.Recips = Recips.Select(r => new OutlookRecipient(r.Name, r.Address, r.Type)).ToList();
            copy.Atts = Atts.Select(a => a.CopyFor(copy)).ToList();
            copy._reply = null;
            copy._replyAll = null;
            copy._forward = null;
            return copy;
        }

        /// <summary>A .msg file (as MsgKit writes it) opened as a mail without a folder.</summary>
        internal static OutlookMail FromMsg(string path, OutlookApplication app)
        {
            if (!File.Exists(path)) throw Err.NotFound(path);
            using (var msg = new MsgReader.Outlook.Storage.Message(path))
            {
                var mail = new OutlookMail
                {
                    AppRef = app,
                    Subject = msg.Subject ?? "",
                    SenderName = msg.Sender?.DisplayName ?? "",
                    SenderEmailAddress = msg.Sender?.Email ?? "",
                    SenderEmailType = "SMTP",
                    Sent = true,
                    SentOn = msg.SentOn?.LocalDateTime ?? None,
                    ReceivedTime = (msg.ReceivedOn ?? msg.SentOn)?.LocalDateTime ?? None
                };
                if (!string.IsNullOrEmpty(msg.BodyHtml)) mail.HTMLBody = msg.BodyHtml;
                else
                {
                    mail.Body = msg.BodyText ?? "";
                    mail._format = OlBodyFormat.olFormatPlain;
                }
                foreach (var r in msg.Recipients)
                    mail.Recips.Add(new OutlookRecipient(r.DisplayName, r.Email,
                        r.Type == MsgReader.Outlook.RecipientType.Cc ? 2 : r.Type == MsgReader.Outlook.RecipientType.Bcc ? 3 : 1));
                foreach (var a in msg.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>())
                {
                    var attachment = mail.AddAttachment(a.FileName, a.Data);
                    if (!string.IsNullOrEmpty(a.ContentId)) attachment.Props[ContentIdTag] = a.ContentId;
                    if (a.Hidden) attachment.Props[HiddenTag] = true;
                }
                if (!string.IsNullOrEmpty(msg.Id)) mail.Props[MessageIdTag] = msg.Id;
                if (!string.IsNullOrEmpty(msg.TransportMessageHeaders)) mail.Props[HeadersTag] = msg.TransportMessageHeaders;
                return mail;
            }
        }
    }

    [Serializable]
    public sealed class OutlookPost : OutlookItem, PostItem
    {
        public OutlookPost() : base("IPM.Post") { }
    }

    [Serializable]
    public sealed class OutlookReport : OutlookItem, ReportItem
    {
        public OutlookReport() : base("REPORT.IPM.Note.NDR") { }
    }

    [Serializable]
    public sealed class OutlookMeeting : OutlookItem, MeetingItem
    {
        public OutlookMeeting() : base("IPM.Schedule.Meeting.Request") { }
    }

    [Serializable]
    public sealed class OutlookContact : OutlookItem, ContactItem
    {
        private string _first = "", _last = "", _full = "";

        public OutlookContact() : base("IPM.Contact") { }

        protected override OlDefaultFolders Home => OlDefaultFolders.olFolderContacts;

        /// <summary>Follows first and last name whenever one of them is set; the Subject follows it.</summary>
        public string FullName { get => _full; set { _full = value ?? ""; Subject = _full; } }
        public string FirstName { get => _first; set { _first = value ?? ""; FullName = (_first + " " + _last).Trim(); } }
        public string LastName { get => _last; set { _last = value ?? ""; FullName = (_first + " " + _last).Trim(); } }
        public string CompanyName { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public string Email1Address { get; set; } = "";
        public string Email2Address { get; set; } = "";
        public string Email3Address { get; set; } = "";
        public string BusinessTelephoneNumber { get; set; } = "";
        public string MobileTelephoneNumber { get; set; } = "";
        public string HomeTelephoneNumber { get; set; } = "";
        public string BusinessFaxNumber { get; set; } = "";
        public string BusinessAddressStreet { get; set; } = "";
        public string BusinessAddressPostalCode { get; set; } = "";
        public string BusinessAddressCity { get; set; } = "";
        public string BusinessAddressCountry { get; set; } = "";
        public string WebPage { get; set; } = "";
    }

    [Serializable]
    public sealed class OutlookAttachment : Attachment
    {
        internal OutlookMail Mail;
        internal Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal OutlookAttachment(OutlookMail mail, string fileName, byte[] data)
        {
            Mail = mail;
            FileName = DisplayName = fileName;
            Data = data ?? new byte[0];
        }

        public byte[] Data { get; set; }
        public string FileName { get; }
        public string DisplayName { get; set; }
        public int Size => Data.Length;
        public int Index => Mail.Atts.IndexOf(this) + 1;
        /// <summary>
        /// Every attachment reports olByValue in this stub, while Outlook reports the kind the
        /// attachment really is, such as olEmbeddeditem for an attached Outlook item.
        /// </summary>
        public OlAttachmentType Type => OlAttachmentType.olByValue;
        public PropertyAccessor PropertyAccessor => new Accessor(Props);

        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, Data);

        public void Delete() => Mail.Atts.Remove(this);

        internal OutlookAttachment CopyFor(OutlookMail mail) => new OutlookAttachment(mail, FileName, Data)
        {
            DisplayName = DisplayName,
            Props = new Dictionary<string, object>(Props, StringComparer.OrdinalIgnoreCase)
        };
    }

    internal sealed class AttachmentCollection : OlList<Attachment>, Attachments
    {
        private readonly OutlookMail _mail;

        public AttachmentCollection(OutlookMail mail) : base(() => mail.Atts)
        {
            _mail = mail;
        }

        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // Only a path to an existing file is accepted and Type and Position are ignored,
            // whereas Outlook also accepts an Outlook item as Source and attaches it as an
            // embedded item.
            if (!(Source is string path) || !File.Exists(path)) throw Err.NotFound("Datei " + Source);
            var attachment = _mail.AddAttachment(Path.GetFileName(path), File.ReadAllBytes(path));
            if (DisplayName is string name) attachment.DisplayName = name;
            return attachment;
        }

        /// <summary>
        /// An index out of range raises the ArgumentOutOfRangeException of List.RemoveAt here,
        /// rather than the COMException Outlook raises.
        /// </summary>
        public void Remove(int Index) => _mail.Atts.RemoveAt(Index - 1);
    }

    /// <summary>The attachments a user marked in a mail, the context of the attachment context menu.</summary>
    public sealed class AttachmentList : OlList<Attachment>, AttachmentSelection
    {
        public AttachmentList(IEnumerable<Attachment> attachments) : this(attachments.ToList()) { }

        private AttachmentList(List<Attachment> list) : base(() => list) { }
    }

    [Serializable]
    public sealed class OutlookRecipient : Recipient
    {
        public OutlookRecipient(string name, string address, int type)
        {
            Name = string.IsNullOrEmpty(name) ? address : name;
            Address = address;
            Type = type;
        }

        /// <summary>"Name &lt;address&gt;" or a bare address.</summary>
        internal static OutlookRecipient Parse(string text, int type)
        {
            var match = Regex.Match(text.Trim(), @"^(.*?)\s*<([^>]+)>$");
            return match.Success ? new OutlookRecipient(match.Groups[1].Value.Trim('"', ' '), match.Groups[2].Value, type)
                : new OutlookRecipient(null, text.Trim(), type);
        }

        public string Name { get; }
        public string Address { get; }
        public int Type { get; set; }
    }

    internal sealed class RecipientList : OlList<Recipient>, Recipients
    {
        private readonly OutlookMail _mail;

        public RecipientList(OutlookMail mail) : base(() => mail.Recips, r => r.Name)
        {
            _mail = mail;
        }

        public Recipient Add(string Name)
        {
            var recipient = OutlookRecipient.Parse(Name, 1);
            _mail.Recips.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) => _mail.Recips.RemoveAt(Index - 1);
    }

    internal sealed class OutlookAddressEntry : AddressEntry, ExchangeUser
    {
        public OutlookAddressEntry(string name, string address, string type)
        {
            Name = name;
            Address = address;
            Type = type;
        }

        public string Name { get; }
        public string Address { get; }
        public string Type { get; }
        public string PrimarySmtpAddress => Address;

        public ExchangeUser GetExchangeUser() => Type == "EX" ? this : null;
    }
}
