using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EvlaRio.Core.Api;
using Microsoft.Office.Interop.Outlook;
using Action = System.Action;
using Exception = System.Exception;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// "Undo send" and "Send later" for mails sent from the desktop app, both handled in <c>ItemSend</c>:
    ///
    /// - With the delay on, the mail gets its <c>X-IDO-Send-At</c> header and goes out. A template is saved
    ///   for the undo window and the bar is shown. Undo asks for the held mail back and reopens the template;
    ///   the window running out drops the saved copy.
    /// - With the delay off, a leftover header is removed before the mail goes out.
    ///
    /// Before either, the interceptor may hold the mail for the user (large attachments as cloud links); it
    /// cancels the command and re-sends the mail once the user lets it go.
    /// </summary>
    internal sealed class SendGuard : IDisposable
    {
        /// <summary>
        /// The name lives in the internet-headers property set, so it travels with the mail as the
        /// X-IDO-Send-At header.
        /// </summary>
        private const string HeaderKey = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-" +
                                         "C000-000000000046}/X-IDO-Send-At";

        private readonly Application _app;
        private readonly Func<bool> _active;
        private readonly Func<int> _undoSeconds;
        private readonly Func<string> _email;
        private readonly Func<string, Task<ScheduledCancelResult>> _cancel;
        private readonly Action<string> _log;

        /// <summary>Holds a send before it goes out, for the dialog of <see cref="CloudForm"/>. The callback
        /// sends the mail and only runs when the user decides to let it go.</summary>
        private readonly Func<MailItem, Action, bool> _intercept;
        private readonly string _temp;
        private string _scheduledId;
        private DateTime _scheduledDue;
        private bool _resending;
        private bool _intercepted;

        public SendGuard(Application app, Func<bool> active, Func<int> undoSeconds, Func<string> email,
            Func<string, Task<ScheduledCancelResult>> cancel, Action<string> log, Func<MailItem, Action, bool> intercept)
        {
            _app = app;
            _active = active;
            _undoSeconds = undoSeconds;
            _email = email;
            _cancel = cancel;
            _log = log;
            _intercept = intercept;
            _temp = Path.Combine(Path.GetTempPath(), "EvlaRio", "Senden");
            // This deletes undo templates older than a day left behind by earlier sessions.
            CleanTemp(TimeSpan.FromDays(1));
            ((ApplicationEvents_11_Event)_app).ItemSend += OnItemSend;
        }

        public void Dispose() => ((ApplicationEvents_11_Event)_app).ItemSend -= OnItemSend;

        /// <summary>Whether the mail is sent from the account this add-in is used with.</summary>
        public bool IsOwn(MailItem mail)
        {
            var email = _email();
            if (string.IsNullOrEmpty(email)) return false;

            string address = null;
            try
            {
                address = mail.SendUsingAccount?.SmtpAddress;
            }
            catch (COMException)
            {
            }

            // A mail with no account set goes out from the default account, so that address is
            // compared instead. Only the mail's address is trimmed.
            if (string.IsNullOrEmpty(address)) address = OutlookAccount.DefaultSmtpAddress(_app);
            return string.Equals((address ?? string.Empty).Trim(), email, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends with the delayed-send header, for mails scheduled from the add-in itself. Returns false
        /// when the mail stayed in the composer because the user cancelled the prompt.
        /// </summary>
        public bool SendAt(MailItem mail, DateTime when)
        {
            var id = SendLater.NewId();
            mail.PropertyAccessor.SetProperty(HeaderKey, SendLater.Header(when, id));
            // OnItemSend treats this send as the add-in's own while the header ID matches
            // _scheduledId. It is cleared in the finally block so later user sends are not
            // mistaken for it.
            _scheduledId = id;
            _scheduledDue = when;
            // This is reset so that the flag reflects only this Send call.
            _intercepted = false;
            try
            {
                mail.Send();
            }
            catch (COMException) when (_intercepted)
            {
                // The intercept that interrupted it.
            }
            finally
            {
                _scheduledId = null;
            }

            if (_intercepted) return false;
            _log($"Später senden: geplant für {when:dd.MM.yyyy HH:mm}");
            return true;
        }

        /// <summary>Runs an intercepted send again, re-scheduled with the known time when it had one.</summary>
        private void Resend(MailItem mail, DateTime? due)
        {
            // This keeps the interceptor from catching its own resend again, which would loop.
            _resending = true;
            try
            {
                if (due.HasValue) SendAt(mail, due.Value);
                else mail.Send();
            }
            finally
            {
                _resending = false;
            }
        }

        private void OnItemSend(object item, ref bool cancel)
        {
            // If another handler has already cancelled the send, it is left alone.
            if (cancel) return;
            MailItem mail;
            try
            {
                mail = item as MailItem;
                if (mail == null) return;

                var marker = Read(mail);
                var own = _scheduledId != null && SendLater.IdOf(marker) == _scheduledId;

                // The interceptor checks the mail before anything goes out.
                if (!_resending && _intercept != null)
                {
                    // A held scheduled send keeps its time when resent. A plain send is resent
                    // plainly and goes through the undo path again.
                    var due = own ? (DateTime?)_scheduledDue : null;
                    if (_intercept(mail, () => Resend(mail, due)))
                    {
                        // SendAt reads this flag after Send returns or throws.
                        _intercepted = true;
                        cancel = true;
                        return;
                    }
                }

                // The add-in's own scheduled send goes out untouched.
                if (own)
                {
                    return;
                }

                // The delay applies only when active and sending from the registered account.
                // NormalizeUndo maps the setting onto a choice, and 0 means off.
                var seconds = _active() && IsOwn(mail) ? SendLater.NormalizeUndo(_undoSeconds()) : 0;
                if (seconds <= 0)
                {
                    // Nothing to undo; a leftover marker is removed.
                    if (marker != null)
                        mail.PropertyAccessor.DeleteProperty(HeaderKey);
                    return;
                }

                // For example, a 30-second window on a mail sent at 10:00:00 gives Due 10:00:30.
                var pending = new Pending
                {
                    Id = SendLater.NewId(),
                    Subject = Try(() => mail.Subject) ?? string.Empty,
                    Account = Try(() => mail.SendUsingAccount?.SmtpAddress),
                    SentAt = DateTime.Now,
                    Due = DateTime.Now.AddSeconds(seconds)
                };

                try
                {
                    // The header is removed before SaveAs so the template does not carry an old
                    // schedule. A reopened copy then sends normally.
                    if (marker != null)
                        mail.PropertyAccessor.DeleteProperty(HeaderKey);

                    Directory.CreateDirectory(_temp);
                    pending.Template = Path.Combine(_temp, pending.Id + ".oft");
                    mail.SaveAs(pending.Template, OlSaveAsType.olTemplate);
                }
                catch (Exception ex)
                {
                    // Undo still recalls the mail without a template, but it cannot reopen it.
                    _log("Senden rückgängig: keine Kopie zum Wiederherstellen (" + ex.Message + ")");
                    pending.Template = null;
                }

                // The header is set after the template is saved. It carries the same ID that Undo
                // later passes to _cancel.
                mail.PropertyAccessor.SetProperty(HeaderKey, SendLater.Header(pending.Due, pending.Id));

                // The bar is shown a moment after the command returns.
                var show = new System.Windows.Forms.Timer { Interval = 50 };
                // The timer ticks on the UI thread and disposes itself after the first tick.
                show.Tick += (s, e) =>
                {
                    show.Stop();
                    show.Dispose();
                    UndoSendForm.Show(pending, () => Undo(pending), () => Forget(pending));
                };
                show.Start();
            }
            catch (Exception ex)
            {
                _log("Senden rückgängig: " + ex.Message);
            }
        }

        private static string Read(MailItem mail)
        {
            try { return mail.PropertyAccessor.GetProperty(HeaderKey) as string; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Asks for the held mail back and, when that worked, reopens the saved copy in a composer.
        /// </summary>
        private async void Undo(Pending pending)
        {
            UiThread.Ensure();
            ScheduledCancelResult result;
            try
            {
                result = await _cancel(pending.Id);
            }
            catch (Exception ex)
            {
                _log("Senden rückgängig: " + ex.Message);
                Ui.Warn("Die Mail konnte nicht zurückgeholt werden: " + ex.Message);
                return;
            }

            // Any other status, including a null result, counts as too late and drops the
            // template.
            if (result?.Status != "zurückgeholt")
            {
                Ui.Info($"Zu spät: Die Mail „{pending.Subject}“ ist bereits verschickt.");
                Forget(pending);
                return;
            }

            _log("Senden rückgängig: Mail zurückgeholt");

            try
            {
                if (pending.Template != null && File.Exists(pending.Template))
                {
                    var mail = (MailItem)_app.CreateItemFromTemplate(pending.Template);
                    var account = FindAccount(pending.Account);
                    // The original account is restored so the reopened mail sends from the same
                    // mailbox.
                    if (account != null) mail.SendUsingAccount = account;
                    mail.Display(false);
                }
                else
                {
                    Ui.Info("Die Mail wurde nicht verschickt. Sie liegt unter „Gesendete Elemente“; " +
                            "von dort können Sie sie weiterleiten oder kopieren.");
                }
            }
            catch (Exception ex)
            {
                _log("Senden rückgängig: Entwurf nicht geöffnet (" + ex.Message + ")");
                Ui.Info("Die Mail wurde nicht verschickt. Sie liegt unter „Gesendete Elemente“.");
                Forget(pending);
                return;
            }

            Forget(pending);
            // The sent copy is removed only after a successful recall, whether or not a composer
            // opened.
            RemoveSentCopy(pending, 0);
        }

        /// <summary>Removes the "Sent" copy of a mail that was fetched back. The copy may be filed late,
        /// so a missed pass is retried a few times.</summary>
        private void RemoveSentCopy(Pending pending, int attempt)
        {
            if (TryRemoveSentCopy(pending)) return;
            // There are at most three retries, waiting 5, 10 and 15 seconds after each miss, so
            // there are four attempts in total.
            if (attempt >= 3) return;

            var retry = new System.Windows.Forms.Timer { Interval = 5000 * (attempt + 1) };
            retry.Tick += (s, e) =>
            {
                retry.Stop();
                retry.Dispose();
                RemoveSentCopy(pending, attempt + 1);
            };
            retry.Start();
        }

        private bool TryRemoveSentCopy(Pending pending)
        {
            try
            {
                var account = FindAccount(pending.Account);
                var store = account?.DeliveryStore ?? _app.Session.DefaultStore;
                var sent = store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                var items = sent.Items;
                // The list is sorted newest first. The scan stops after 30 items or at the first
                // mail sent more than two minutes before SentAt.
                items.Sort("[SentOn]", true);

                var seen = 0;
                foreach (var row in items)
                {
                    if (++seen > 30) break;
                    if (!(row is MailItem candidate)) continue;

                    if (candidate.SentOn < pending.SentAt.AddMinutes(-2)) break;
                    // Only the subject identifies the copy. The newest match within the window is
                    // deleted.
                    if (candidate.Subject != pending.Subject) continue;

                    candidate.Delete();
                    _log("Senden rückgängig: Kopie in „Gesendete Elemente“ entfernt");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Not retried.
                _log("Senden rückgängig: Kopie in „Gesendete Elemente“ nicht entfernt (" + ex.Message + ")");
                // Returning true after an error stops the retries.
                return true;
            }

            return false;
        }

        private Account FindAccount(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            try
            {
                foreach (Account account in _app.Session.Accounts)
                {
                    if (string.Equals(account.SmtpAddress, address, StringComparison.OrdinalIgnoreCase))
                        return account;
                }
            }
            catch (COMException)
            {
                // Accounts are not always enumerable.
            }

            return null;
        }

        private void Forget(Pending pending)
        {
            try
            {
                if (pending.Template != null) File.Delete(pending.Template);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void CleanTemp(TimeSpan olderThan)
        {
            try
            {
                if (!Directory.Exists(_temp)) return;
                // Only .oft files are removed. Anything else in the folder is left alone.
                foreach (var file in Directory.GetFiles(_temp, "*.oft"))
                    if (File.GetLastWriteTime(file) < DateTime.Now - olderThan) File.Delete(file);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reading item properties can throw, and a throwing read counts as no value.
        /// </summary>
        private static T Try<T>(Func<T> read) where T : class
        {
            try { return read(); }
            catch (Exception) { return null; }
        }

        internal sealed class Pending
        {
            public string Id;
            public string Subject;
            public string Account;
            /// <summary>The mail without the header, kept so "undo" can reopen it. Null when it could not be saved.</summary>
            public string Template;
            public DateTime SentAt;
            public DateTime Due;
        }
    }
}
