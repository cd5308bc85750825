// Stand-in for Outlook itself: opens the mailbox, writes the profile, loads the add-in and sends over SMTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using EvlaRio.Outlook;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using OutlookStandIn;

namespace OutlookHost
{
    internal static class Program
    {
        private const string Prop = "http://schemas.microsoft.com/mapi/proptag/";

        internal static OutlookApplication App;
        internal static TaskPanes Panes;
        internal static ThisAddIn AddIn;
        internal static IRibbonExtensibility Ribbon;
        private static readonly Dictionary<string, (XElement ui, RibbonUI handle)> Loaded = new Dictionary<string, (XElement, RibbonUI)>();

        [STAThread]
        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            options.TryGetValue("--profile", out var profile);
            options.TryGetValue("--account", out var account);
            options.TryGetValue("--smtp", out var smtp);
            if (profile == null || account == null || smtp == null || smtp.LastIndexOf(':') < 1)
            {
                Console.Error.WriteLine("Aufruf: mono OutlookHost.exe --profile <Ordner> --account <Adresse> [--name <Anzeigename>] " +
                                        "[--eml <Ordner mit .eml-Dateien>] --smtp <Host:Port> [--receive <Adresse des Mailservers>]");
                return 2;
            }
            options.TryGetValue("--name", out var name);
            options.TryGetValue("--eml", out var eml);
            options.TryGetValue("--receive", out var receive);

            System.Windows.Forms.Application.EnableVisualStyles();
            Load(profile, account, name, eml, smtp, receive);
            System.Windows.Forms.Application.Run(new ExplorerForm());
            return 0;
        }

        /// <summary>Opens the mailbox, writes the profile and loads the add-in; Startup follows once the message loop runs.</summary>
        internal static void Load(string profile, string account, string name, string eml, string smtp, string receive)
        {
            Loaded.Clear();
            App = new OutlookApplication(Path.GetFullPath(profile), account, name ?? account);
            var received = Path.Combine(profile, account + ".received");
            if (App.IsFirstStart)
            {
                File.Delete(received);
                if (eml != null) Import((OutlookFolder)App.Session.Mailbox.GetRootFolder(), Path.GetFullPath(eml));
            }
            if (receive != null)
            {
                App.SendAndReceiveRequested += () => Receive(receive, account, received);
                try { Receive(receive, account, received); }
                catch (System.Net.WebException e) { Console.Error.WriteLine("Senden/Empfangen: " + e.Message); }
            }
            using (var key = Registry.CurrentUser.CreateSubKey(AccountKey))
            {
                key.SetValue("Email", Encoding.Unicode.GetBytes(account + "\0"), RegistryValueKind.Binary);
            }
            App.Transport = mail => Send(mail, smtp, account);

            // The setup's part: the deployment manifest of the loaded add-in in its install folder, which the update reads.
            var manifest = Path.Combine(AddinUpdater.InstallDirectory, "EvlaRio.Outlook.vsto");
            if (!File.Exists(manifest))
            {
                XNamespace v1 = "urn:schemas-microsoft-com:asm.v1";
                Directory.CreateDirectory(AddinUpdater.InstallDirectory);
                // The manifest holds only the assembly identity's name and version, far less than
                // a real VSTO deployment manifest.
                new XDocument(new XElement(v1 + "assembly", new XAttribute("manifestVersion", "1.0"),
                    new XElement(v1 + "assemblyIdentity", new XAttribute("name", "EvlaRio.Outlook.vsto"),
                        new XAttribute("version", AddinController.RunningVersion)))).Save(manifest);
            }

            Panes = new TaskPanes();
            AddIn = new ThisAddIn { Application = App, CustomTaskPanes = Panes };
            Globals.ThisAddIn = AddIn;
            Ribbon = AddIn.CreateRibbonExtensibilityObject();
            App.Displayed += inspector => (inspector.CurrentItem is OutlookMail ? (Form)new InspectorForm(inspector) : new ItemForm(inspector)).Show();
        }

        private static string AccountKey => @"Software\Microsoft\Office\16.0\Outlook\Profiles\" + App.Session.CurrentProfileName +
                                            @"\9375CFF0413111d3B88A00104B2A6676\00000001";

        /// <summary>
        /// What Outlook puts into a new mail (<paramref name="reply"/>: a reply or forward): the account's default signature
        /// („New Signature“ or „Reply-Forward Signature“ in the profile) from the Signatures folder, its pictures inline.
        /// </summary>
        internal static MailItem Sign(MailItem mail, bool reply)
        {
            string name;
            using (var key = Registry.CurrentUser.OpenSubKey(AccountKey))
                name = key?.GetValue(reply ? "Reply-Forward Signature" : "New Signature") is byte[] value ? Encoding.Unicode.GetString(value).TrimEnd('\0') : null;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
            var html = mail?.BodyFormat == OlBodyFormat.olFormatHTML;
            var file = Path.Combine(folder, name + (html ? ".htm" : ".txt"));
            if (mail == null || string.IsNullOrEmpty(name) || !File.Exists(file)) return mail;
            if (!html)
            {
                mail.Body = "\r\n\r\n" + File.ReadAllText(file) + mail.Body;
                return mail;
            }
            var body = Regex.Match(File.ReadAllText(file), @"<body[^>]*>([\s\S]*)</body>", RegexOptions.IgnoreCase);
            var signature = Regex.Replace(body.Groups[1].Value, "src=\"([^\":]+)\"", m =>
            {
                var picture = Path.Combine(folder, Uri.UnescapeDataString(m.Groups[1].Value));
                if (!File.Exists(picture)) return m.Value;
                var cid = Guid.NewGuid().ToString("N") + "@" + Path.GetFileName(picture);
                var attachment = ((OutlookMail)mail).AddAttachment(Path.GetFileName(picture), File.ReadAllBytes(picture));
                attachment.PropertyAccessor.SetProperty(Prop + "0x3712001F", cid);
                attachment.PropertyAccessor.SetProperty(Prop + "0x7FFE000B", true);
                return "src=\"cid:" + cid + "\"";
            });
            mail.HTMLBody = new Regex("<body[^>]*>", RegexOptions.IgnoreCase).Replace(mail.HTMLBody, m => m.Value + "<p></p>" + signature, 1);
            return mail;
        }

        /// <summary>The add-in's customUI for one ribbon ID, asked for once as Office does; its onLoad gets the IRibbonUI.</summary>
        internal static XElement CustomUI(string ribbonId, out RibbonUI handle)
        {
            if (!Loaded.TryGetValue(ribbonId, out var entry))
            {
                var xml = Ribbon?.GetCustomUI(ribbonId);
                Loaded[ribbonId] = entry = (string.IsNullOrEmpty(xml) ? null : XElement.Parse(xml), new RibbonUI());
                var onLoad = (string)entry.ui?.Attribute("onLoad");
                if (onLoad != null) RibbonItems.Call(onLoad, entry.handle);
            }
            handle = entry.handle;
            return entry.ui;
        }

        /// <summary>Runs a user's command; what goes wrong is shown as Outlook shows it.</summary>
        internal static void Guard(IWin32Window owner, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                MessageBox.Show(owner, e.Message, "Outlook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Fills the new mailbox: each subfolder of <paramref name="dir"/> is a folder, each .eml file a received mail.</summary>
        private static void Import(OutlookFolder root, string dir)
        {
            foreach (var file in Directory.GetFiles(dir, "*.eml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Deliver(FolderAt(root, Path.GetDirectoryName(file).Substring(dir.Length)), File.ReadAllBytes(file));
            }
        }

        /// <summary>
        /// Outlook's Send/Receive: brings the mailbox in line with what the mail server shows for the account. A group
        /// mailbox that is no longer shown leaves „Shared“ (and forgets its mails); each mail on the server arrives once.
        /// </summary>
        private static void Receive(string server, string account, string receivedFile)
        {
            JObject answer;
            using (var web = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                answer = JObject.Parse(web.DownloadString(server.TrimEnd('/') + "/mail/" + Uri.EscapeDataString(account)));
            var root = (OutlookFolder)App.Session.Mailbox.GetRootFolder();
            var received = new HashSet<string>(File.Exists(receivedFile) ? File.ReadAllLines(receivedFile) : new string[0]);
            var shown = answer["shared"].Select(a => (string)a).ToList();
            var shared = root.Children.FirstOrDefault(f => f.Name == "Shared");
            foreach (var group in shared?.Children.Where(g => !shown.Contains(g.Name, StringComparer.OrdinalIgnoreCase)).ToList() ?? new List<OutlookFolder>())
            {
                var current = App.Explorer.CurrentFolder.FolderPath;
                if (current == group.FolderPath || current.StartsWith(group.FolderPath + @"\")) App.Explorer.CurrentFolder = App.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                group.Delete();
                received.RemoveWhere(id => id.StartsWith(group.Name + "/", StringComparison.OrdinalIgnoreCase));
            }
            if (shared != null && shared.Children.Count == 0) shared.Delete();
            foreach (var mail in answer["mails"].Where(m => received.Add((string)m["id"])))
            {
                Deliver(FolderAt(root, (string)mail["folder"]), Convert.FromBase64String((string)mail["eml"]));
            }
            File.WriteAllLines(receivedFile, received);
        }

        /// <summary>The folder at a path below <paramref name="root"/> ('/' or '\\' between the names), created where missing.</summary>
        private static OutlookFolder FolderAt(OutlookFolder root, string path)
        {
            var folder = root;
            foreach (var part in path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.Children.FirstOrDefault(f => f.Name == part) ?? (OutlookFolder)folder.Folders.Add(part);
            }
            return folder;
        }

        /// <summary>Files one received message (.eml) into <paramref name="folder"/>, with its internet headers and Message-ID.</summary>
        private static void Deliver(OutlookFolder folder, byte[] eml)
        {
            var message = new MsgReader.Mime.Message(eml);
            var headers = message.Headers;
            var mail = (OutlookMail)folder.Items.Add(OlItemType.olMailItem);
            mail.SenderEmailAddress = headers.From?.Address;
            mail.SenderName = string.IsNullOrEmpty(headers.From?.DisplayName) ? headers.From?.Address : headers.From.DisplayName;
            mail.SenderEmailType = "SMTP";
            string Names(IEnumerable<MsgReader.Mime.Header.RfcMailAddress> list) =>
                string.Join("; ", list.Select(a => string.IsNullOrEmpty(a.DisplayName) ? a.Address : a.DisplayName + " <" + a.Address + ">"));
            mail.To = Names(headers.To);
            mail.CC = Names(headers.Cc);
            mail.Subject = headers.Subject;
            // Both times are the Date header, whereas Outlook sets ReceivedTime to the time of
            // delivery.
            mail.SentOn = mail.ReceivedTime = headers.DateSent.LocalDateTime;
            mail.Sent = true;
            if (message.HtmlBody != null) mail.HTMLBody = message.HtmlBody.GetBodyAsText();
            else
            {
                mail.Body = message.TextBody?.GetBodyAsText() ?? "";
                mail.BodyFormat = OlBodyFormat.olFormatPlain;
            }
            foreach (var attachment in message.Attachments)
            {
                var added = mail.AddAttachment(attachment.FileName, attachment.Body);
                if (!string.IsNullOrEmpty(attachment.ContentId)) added.PropertyAccessor.SetProperty(Prop + "0x3712001F", attachment.ContentId);
            }
            var raw = Encoding.UTF8.GetString(eml).Replace("\r\n", "\n");
            var end = raw.IndexOf("\n\n", StringComparison.Ordinal);
            mail.PropertyAccessor.SetProperty(Prop + "0x007D001F", (end < 0 ? raw : raw.Substring(0, end + 1)).Replace("\n", "\r\n"));
            if (!string.IsNullOrEmpty(headers.MessageId)) mail.PropertyAccessor.SetProperty(Prop + "0x1035001F", "<" + headers.MessageId.Trim('<', '>') + ">");
            mail.Save();
        }

        /// <summary>Hands a sent mail to the company mail server, with the internet headers the add-in set.</summary>
        private static void Send(OutlookMail mail, string server, string account)
        {
            var colon = server.LastIndexOf(':');
            using (var client = new SmtpClient(server.Substring(0, colon), int.Parse(server.Substring(colon + 1))))
            using (var message = new MailMessage())
            {
                var from = mail.SendUsingAccount?.SmtpAddress ?? account;
                // MailAddress needs SentOnBehalfOfName to be an address and throws on a bare
                // display name, which Outlook would resolve against the address book.
                message.From = new MailAddress(string.IsNullOrEmpty(mail.SentOnBehalfOfName) ? from : mail.SentOnBehalfOfName);
                if (!string.IsNullOrEmpty(mail.SentOnBehalfOfName)) message.Sender = new MailAddress(from);
                foreach (Recipient r in mail.Recipients)
                {
                    (r.Type == (int)OlMailRecipientType.olCC ? message.CC : r.Type == (int)OlMailRecipientType.olBCC ? message.Bcc : message.To).Add(r.Address);
                }
                message.Subject = mail.Subject ?? "";
                message.SubjectEncoding = message.BodyEncoding = Encoding.UTF8;
                message.IsBodyHtml = mail.BodyFormat == OlBodyFormat.olFormatHTML;
                message.Body = message.IsBodyHtml ? mail.HTMLBody : mail.Body;
                foreach (OutlookAttachment a in mail.Attachments)
                {
                    var attachment = new System.Net.Mail.Attachment(new MemoryStream(a.Data), a.FileName, System.Web.MimeMapping.GetMimeMapping(a.FileName));
                    // A picture of the HTML (one with a content id) goes out inline with that id, as Outlook sends it.
                    try
                    {
                        attachment.ContentId = (string)a.PropertyAccessor.GetProperty(Prop + "0x3712001F");
                        attachment.ContentDisposition.Inline = true;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                    }
                    message.Attachments.Add(attachment);
                }
                if (mail.MessageId != null) message.Headers.Add("Message-ID", mail.MessageId);
                foreach (var header in mail.InternetHeaders()) message.Headers.Add(header.Key, header.Value);
                client.Send(message);
            }
        }
    }
}
