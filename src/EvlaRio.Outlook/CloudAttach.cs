/*
 * Takes over the sending of the user's own mails when their file attachments are too large for the
 * company cloud limit, and saves selected attachments to the cloud on request. Intercept filters
 * the attachments through Candidates and lets CloudAttachments.Select choose which ones go to the
 * cloud. A 50 ms timer then runs Process outside the current send. Process shows the dialog, saves
 * and uploads each file, and creates a link for it. Rewrite then removes those attachments and
 * inserts the links, and resend restarts the send. Both upload paths work in their own subfolder
 * of _temp and delete it afterwards, and the constructor clears leftover subfolders that are more
 * than a day old.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Firmen-Cloud als Anhang-Ziel: Übersteigen Dateianhänge die vom Cloud-Dienst gemeldete
    /// Grenze, werden die Dateien nach dem Klick auf „Senden" in die Firmen-Cloud hochgeladen
    /// und als Links in die Mail gesetzt; danach wird die Mail erneut gesendet.
    /// </summary>
    internal sealed class CloudAttach
    {
        // Verborgener Anhang und Content-ID; steht die Content-ID im HTML-Text, ist der Anhang inline.
        private const string HiddenProperty = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";
        private const string ContentIdProperty = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";

        /// <summary>
        /// Factory for API clients; every use wraps a fresh client in a using block, so it is
        /// disposed after each operation.
        /// </summary>
        private readonly Func<ApiClient> _client;
        /// <summary>
        /// Decides whether a mail counts as the user's own; Intercept leaves other mails alone.
        /// </summary>
        private readonly Func<Outlook.MailItem, bool> _isOwn;
        private readonly Action<string> _log;
        /// <summary>
        /// Base folder for temporary copies; each operation uses a subfolder named with a new GUID.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "EvlaRio", "Cloud");

        public CloudAttach(Func<ApiClient> client, Func<Outlook.MailItem, bool> isOwn, Action<string> log)
        {
            _client = client;
            _isOwn = isOwn;
            _log = log;
            // Leftover subfolders from earlier runs are removed at construction; any failure here
            // is ignored.
            Cleanup();
        }

        /// <summary>
        /// Null disables both features; each method reads it once into a local so all its checks
        /// use the same settings.
        /// </summary>
        public CloudAddinInfo Info { get; set; }

        /// <summary>Hält einen Sendevorgang an, wenn Anhänge die Firmen-Cloud-Grenze
        /// übersteigen. resend startet das Senden danach erneut; true = abgefangen.</summary>
        public bool Intercept(Outlook.MailItem mail, Action resend)
        {
            try
            {
                var info = Info;
                // Returning false lets Outlook continue the original send unchanged.
                if (info == null || !info.Configured || !info.LinksAllowed || !_isOwn(mail))
                {
                    return false;
                }

                var candidates = Candidates(mail, info);
                if (candidates.Count == 0)
                {
                    return false;
                }

                // Select receives the sizes in candidate order and returns positions in that list,
                // which are mapped back to the candidates.
                var chosen = CloudAttachments.Select(candidates.Select(c => c.Size).ToList(), info.AttachMb)
                    .Select(i => candidates[i]).ToList();
                if (chosen.Count == 0)
                {
                    return false;
                }

                // Dialog, Hochladen, Anpassen der Mail und erneutes Senden laufen
                // kurz verzögert außerhalb des laufenden Sendevorgangs.
                var later = new Timer { Interval = 50 };
                // The timer stops and disposes itself on its first tick, so Process runs exactly
                // once per interception.
                later.Tick += delegate { later.Stop(); later.Dispose(); Process(mail, chosen, info, resend); };
                later.Start();
                // True tells the caller the send has been taken over; only resend will send the
                // mail later.
                return true;
            }
            catch (Exception ex)
            {
                // Any error during checking falls back to a normal send, so a fault here never
                // blocks mail.
                _log("Firmen-Cloud: Anhänge nicht geprüft (" + ex.Message + ")");
                return false;
            }
        }

        /// <summary>Dateianhänge eines Entwurfs, die weder verborgen noch inline noch
        /// als Dateityp gesperrt sind.</summary>
        private static List<Candidate> Candidates(Outlook.MailItem mail, CloudAddinInfo info)
        {
            var found = new List<Candidate>();
            // Nur HTML-Mails führen Content-IDs im Text.
            var html = mail.BodyFormat != Outlook.OlBodyFormat.olFormatHTML
                ? string.Empty
                : (Try(delegate { return mail.HTMLBody; }) ?? string.Empty);
            // Outlook collections are 1-based; Candidate.Index keeps this position for saving and
            // deleting later.
            var attachments = mail.Attachments;
            for (var i = 1; i <= attachments.Count; i++)
            {
                var a = attachments[i];
                // Only embedded file copies can be uploaded; other attachment types stay in the
                // mail.
                if (a.Type != Outlook.OlAttachmentType.olByValue)
                {
                    continue;
                }
                // A missing or unreadable hidden flag makes TryFlag return null, so the attachment
                // is treated as visible.
                if (TryFlag(delegate { return a.PropertyAccessor.GetProperty(HiddenProperty) as bool?; }) == true)
                {
                    continue;
                }
                var cid = Try(delegate { return a.PropertyAccessor.GetProperty(ContentIdProperty) as string; });
                // An attachment is inline only if "cid:<id>" appears in the HTML, ignoring case; a
                // content ID that is not referenced still leaves it a candidate.
                if (!string.IsNullOrEmpty(cid) && html.IndexOf("cid:" + cid, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                var name = Try(delegate { return a.FileName; }) ?? string.Empty;
                var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                // The extension is compared lowercase without its dot, so "Bericht.EXE" is checked
                // as "exe"; a name without an extension is never blocked, and an empty name is
                // always skipped.
                if (name.Length == 0 || (ext.Length > 0 && info.Blocked.Contains(ext)))
                {
                    continue;
                }
                found.Add(new Candidate { Index = i, Name = name, Size = a.Size });
            }
            return found;
        }

        /// <summary>Dialog zeigt die Anhänge und den Fortschritt beim Hochladen; danach werden
        /// die Anhänge durch Links ersetzt und die Mail erneut gesendet.</summary>
        private void Process(Outlook.MailItem mail, List<Candidate> chosen, CloudAddinInfo info, Action resend)
        {
            UiThread.Ensure();
            var shared = new List<SharedFile>();
            // Verlangt die Firma ein Passwort, wird es dem Absender nach dem Senden angezeigt.
            var password = info.PasswordRequired ? CloudAttachments.NewPassword() : null;
            // Default expiry date for the text; a positive server expiry replaces it, and with
            // several files the last link's date wins.
            var until = DateTime.Today.AddDays(info.LinkDays);
            var sizes = chosen.Select(c => c.Name + " (" + CloudAttachments.Size(c.Size) + ")").ToList();
            CloudForm.Choice choice;
            try
            {
                // The dialog runs this upload delegate; shared is cleared first, so a repeated run
                // does not duplicate links.
                choice = CloudForm.AskSend(sizes, info.AttachMb, info.Force, async delegate (IProgress<double> progress, System.Threading.CancellationToken ct)
                {
                    shared.Clear();
                    // A fresh subfolder per run keeps parallel or repeated uploads apart.
                    var dir = Path.Combine(_temp, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    try
                    {
                        // Zuerst alle Anhänge speichern, dann hochladen - Fortschritt je Datei.
                        var files = new List<string>();
                        for (var i = 0; i < chosen.Count; i++)
                        {
                            // The index prefix keeps equal names apart, so two "a.pdf" become
                            // "0_a.pdf" and "1_a.pdf".
                            var path = Path.Combine(dir, i + "_" + Safe(chosen[i].Name));
                            // Uses the 1-based positions recorded by Candidates when the send was
                            // intercepted.
                            mail.Attachments[chosen[i].Index].SaveAsFile(path);
                            files.Add(path);
                        }
                        // At least 1 avoids division by zero when every size is 0.
                        var total = Math.Max(1, chosen.Sum(c => c.Size));
                        long done = 0;
                        using (var client = _client())
                        {
                            for (var i = 0; i < chosen.Count; i++)
                            {
                                var candidate = chosen[i];
                                var before = done;
                                // Maps per-file progress to overall progress. With sizes 300 and
                                // 100 (total 400), the second file at p = 0.5 reports (300 + 50) /
                                // 400 = 0.875.
                                var steps = new Progress<double>(p => progress.Report((before + p * candidate.Size) / total));
                                var item = await client.CloudUploadAsync(files[i], candidate.Name, "anhaenge", 0, steps, ct);
                                var link = await client.CloudLinkAsync(item.Id, info.LinkDays, password, true, ct);
                                if (link.Expires > 0)
                                {
                                    until = DateTimeOffset.FromUnixTimeSeconds(link.Expires).LocalDateTime.Date;
                                }
                                // The server's size is preferred when it reports one above zero.
                                shared.Add(new SharedFile { Name = candidate.Name, Size = item.Size > 0 ? item.Size : candidate.Size, Url = link.Url });
                                done += candidate.Size;
                            }
                        }
                    }
                    finally
                    {
                        // The saved copies are deleted even when the upload fails or is cancelled.
                        TryDelete(dir);
                    }
                });
            }
            catch (Exception ex)
            {
                _log("Firmen-Cloud: " + ex.ToString());
                // A dialog failure is treated as Other, so the mail is sent below with its
                // original attachments.
                choice = CloudForm.Choice.Other;
            }
            // Cancel returns without resending; the mail stays unsent and unchanged.
            if (choice == CloudForm.Choice.Cancel)
            {
                _log("Firmen-Cloud: Senden abgebrochen");
                return;
            }
            if (choice == CloudForm.Choice.Done)
            {
                try
                {
                    // Rewrite runs only for Done, when every chosen file has a link.
                    Rewrite(mail, chosen, shared, until);
                }
                catch (Exception ex)
                {
                    _log("Firmen-Cloud: Mail nicht angepasst: " + ex.ToString());
                    Ui.Warn("Die Dateien sind in der Firmen-Cloud, aber die Mail konnte nicht angepasst werden: "
                        + ex.Message + " Sie bleibt offen; bitte prüfen Sie Anhänge und Text.");
                    // Returns without resending so the user can fix the mail; the uploaded files
                    // stay in the cloud.
                    return;
                }
                _log("Firmen-Cloud: " + shared.Count + " Anhang/Anhänge als Link");
            }
            try
            {
                // Runs for Done and for every other non-cancel choice; in the latter case the mail
                // keeps its attachments.
                resend();
            }
            catch (Exception ex)
            {
                _log("Firmen-Cloud: Senden fehlgeschlagen: " + ex.ToString());
                Ui.Warn("Die Mail konnte nicht gesendet werden: " + ex.Message);
                return;
            }
            // The link password is shown only after a successful send that used links.
            if (choice == CloudForm.Choice.Done && password != null)
            {
                CloudForm.ShowPassword(password, true);
            }
        }

        /// <summary>Löscht die hochgeladenen Anhänge (nach Position, sonst nach Name und Größe)
        /// und fügt den Link-Abschnitt ein.</summary>
        private static void Rewrite(Outlook.MailItem mail, List<Candidate> chosen, List<SharedFile> shared, DateTime until)
        {
            var attachments = mail.Attachments;
            // Deleting from the highest position down keeps the lower positions still to be
            // handled valid.
            foreach (var c in chosen.OrderByDescending(c => c.Index))
            {
                // The recorded position is used only if the file name there still matches exactly.
                if (c.Index <= attachments.Count
                    && string.Equals(Try(delegate { return attachments[c.Index].FileName; }), c.Name, StringComparison.Ordinal))
                {
                    attachments[c.Index].Delete();
                    continue;
                }
                // Otherwise the search runs from the end for the same name and size and deletes
                // the first match; if nothing matches, the attachment stays.
                for (var i = attachments.Count; i >= 1; i--)
                {
                    if (string.Equals(Try(delegate { return attachments[i].FileName; }), c.Name, StringComparison.Ordinal)
                        && attachments[i].Size == c.Size)
                    {
                        attachments[i].Delete();
                        break;
                    }
                }
            }
            // Links are inserted after the deletions, so the body change does not disturb the
            // attachment positions.
            InsertLinks(mail, shared, until);
        }

        /// <summary>Link-Abschnitt in den Mailtext einfügen; Nur-Text-Mails erhalten ihn vorangestellt,
        /// andere Formate werden zu HTML.</summary>
        public static void InsertLinks(Outlook.MailItem mail, IList<SharedFile> shared, DateTime until)
        {
            // Plain-text mails get the text block placed before the body.
            if (mail.BodyFormat == Outlook.OlBodyFormat.olFormatPlain)
            {
                mail.Body = CloudAttachments.Text(shared, until) + mail.Body;
                return;
            }
            if (mail.BodyFormat != Outlook.OlBodyFormat.olFormatHTML)
            {
                // Formats other than plain text and HTML are switched to HTML before the HTML
                // section is inserted.
                mail.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
            }
            mail.HTMLBody = CloudAttachments.InsertHtml(mail.HTMLBody, CloudAttachments.Html(shared, until));
        }

        /// <summary>Gewählte Anhänge in der Firmen-Cloud ablegen.</summary>
        public async void SaveSelection(Outlook.AttachmentSelection selection)
        {
            UiThread.Ensure();
            var info = Info;
            // Saving needs only a configured cloud, not permission for links.
            if (info == null || !info.Configured)
            {
                Ui.Info("Die Firmen-Cloud ist für Ihre Firma noch nicht eingerichtet.");
                return;
            }
            // The folder is created inside the try, so the finally block removes it on every path.
            var dir = Path.Combine(_temp, Guid.NewGuid().ToString("N"));
            var files = new List<KeyValuePair<string, string>>();
            try
            {
                Directory.CreateDirectory(dir);
                for (var i = 1; i <= selection.Count; i++)
                {
                    var a = selection[i];
                    if (a.Type != Outlook.OlAttachmentType.olByValue)
                    {
                        continue;
                    }
                    var name = Try(delegate { return a.FileName; });
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    // The prefix counts files saved so far, so equal names cannot overwrite each
                    // other.
                    var path = Path.Combine(dir, files.Count + "_" + Safe(name));
                    a.SaveAsFile(path);
                    files.Add(new KeyValuePair<string, string>(path, name));
                }
                // If no file was saved, the method leaves here; the finally block still deletes
                // the empty folder.
                if (files.Count == 0)
                {
                    Ui.Info("Bitte markieren Sie einen Dateianhang.");
                    return;
                }
                List<CloudFolder> folders;
                using (var client = _client())
                {
                    // Folders are loaded with a client that is disposed before the dialog opens;
                    // the upload creates its own.
                    folders = await client.CloudFoldersAsync();
                }
                var sizes = files.Select(f => f.Value + " (" + CloudAttachments.Size(new FileInfo(f.Key).Length) + ")").ToList();
                // Holds the temporary paths already uploaded, so a repeated run skips them and
                // counts only the rest in its total.
                var saved = new List<string>();
                var choice = CloudForm.Save(sizes, folders, async delegate (CloudFolder folder, IProgress<double> progress, System.Threading.CancellationToken ct)
                {
                    var total = Math.Max(1, files.Where(y => !saved.Contains(y.Key)).Sum(y => new FileInfo(y.Key).Length));
                    long done = 0;
                    using (var client = _client())
                    {
                        foreach (var f in files)
                        {
                            if (saved.Contains(f.Key))
                            {
                                continue;
                            }
                            var size = new FileInfo(f.Key).Length;
                            var before = done;
                            var steps = new Progress<double>(p => progress.Report((before + p * size) / total));
                            // The view "geteilt" is uploaded as "firma"; every other view is
                            // passed unchanged.
                            await client.CloudUploadAsync(f.Key, f.Value, folder.View == "geteilt" ? "firma" : folder.View, folder.Id, steps, ct);
                            saved.Add(f.Key);
                            done += size;
                        }
                    }
                });
                if (choice == CloudForm.Choice.Done)
                {
                    _log("Firmen-Cloud: " + files.Count + " Anhang/Anhänge gespeichert");
                    // The count covers all selected files, including those uploaded in earlier
                    // runs of the delegate.
                    NoticeForm.Notify("Firmen-Cloud", files.Count == 1
                        ? "„" + files[0].Value + "“ ist gespeichert."
                        : files.Count + " Dateien sind gespeichert.");
                }
            }
            catch (ApiException ex)
            {
                _log("Firmen-Cloud: " + ex.Message);
                Ui.Warn("Die Firmen-Cloud ist nicht erreichbar: " + ex.Message);
            }
            catch (Exception ex)
            {
                _log("Firmen-Cloud: Anhang nicht gespeichert: " + ex.ToString());
                Ui.Warn("Der Anhang konnte nicht gespeichert werden: " + ex.Message);
            }
            finally
            {
                TryDelete(dir);
            }
        }

        /// <summary>
        /// Replaces every invalid file-name character with '_' and keeps the last 120 characters,
        /// so a 150-character name loses its first 30 but keeps its extension.
        /// </summary>
        private static string Safe(string name)
        {
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(ch, '_');
            }
            return name.Length > 120 ? name.Substring(name.Length - 120) : name;
        }

        private void Cleanup()
        {
            try
            {
                if (!Directory.Exists(_temp))
                {
                    return;
                }
                foreach (var dir in Directory.GetDirectories(_temp))
                {
                    // A subfolder counts as stale when its last write time is more than 24 hours
                    // before now.
                    if (Directory.GetLastWriteTime(dir) < DateTime.Now.AddDays(-1))
                    {
                        TryDelete(dir);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes recursively and swallows errors, such as files that are still locked.
        /// </summary>
        private static void TryDelete(string dir)
        {
            try { if (Directory.Exists(dir)) { Directory.Delete(dir, true); } }
            catch (Exception) { }
        }

        /// <summary>
        /// Only COM errors become null; other exceptions reach the caller.
        /// </summary>
        private static T Try<T>(Func<T> read) where T : class
        {
            try { return read(); } catch (COMException) { return null; }
        }

        /// <summary>
        /// Same as Try, for nullable flags, which the class constraint of Try does not allow.
        /// </summary>
        private static bool? TryFlag(Func<bool?> read)
        {
            try { return read(); } catch (COMException) { return null; }
        }

        /// <summary>
        /// Index is the 1-based attachment position when the send was intercepted; Size is the byte
        /// count reported by Outlook.
        /// </summary>
        private sealed class Candidate
        {
            public int Index;
            public string Name;
            public long Size;
        }
    }
}
