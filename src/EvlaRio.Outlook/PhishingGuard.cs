/*
 * Shows a top-docked task pane with a warning bar above suspicious mail, in the Explorer and in
 * each opened mail window, and lets the user report that mail. Selection changes and new mail
 * windows lead to Show, which analyses the mail and creates, reuses or hides the pane kept per
 * window in _slots. Nothing appears until Update supplies info, and null info hides every bar. A
 * report goes through the injected callback, then the mail moves to its store's junk folder.
 * Outlook event handlers run inside Guard, and Dispose unhooks all events and removes every pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Core.Phishing;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    // Zeigt über verdächtigen Mails eine Warnleiste und meldet sie auf Wunsch als Phishing.
    // Die Erkennung selbst ist in EvlaRio.Core, hier nur die Bedienung.
    internal sealed class PhishingGuard : IDisposable
    {
        // MAPI-Eigenschaft mit den Kopfzeilen der Mail, erst als Unicode, sonst als ANSI.
        private const string HeadersUnicode = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";
        private const string HeadersAnsi = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        private readonly Outlook.Application _app;
        private readonly Action<string> _log;
        /// <summary>
        /// Receives the sender address and subject and returns whether the sender was blocked. An
        /// exception it throws is logged and shown, and the mail is still moved.
        /// </summary>
        private readonly Func<string, string, Task<PhishingReportResult>> _report;
        private readonly Outlook.Explorer _explorer;
        private readonly Outlook.Inspectors _inspectors;
        /// <summary>
        /// Keyed by the window COM object, either an Explorer or an Inspector. Entries are added by
        /// Show and removed by Remove.
        /// </summary>
        private readonly Dictionary<object, Slot> _slots;

        // Jedes Fenster bekommt die Leiste in einem eigenen Slot, es gibt also welche für den
        // Explorer und welche für jede Mail im eigenen Fenster.
        private sealed class Slot
        {
            public WarningBar Bar;
            /// <summary>
            /// The mail the bar currently warns about, which ReportAsync acts on. Hide clears it,
            /// so a report click on a hidden bar does nothing.
            /// </summary>
            public Outlook.MailItem Mail;
            public Microsoft.Office.Tools.CustomTaskPane Pane;

            // Ob der Titel eingerückt ist, weil die Leiste unter der Navigation liegt.
            public bool TitleInset;
        }

        /// <summary>
        /// Null until Update supplies domains and colleagues. While it is null, Show hides bars
        /// instead of analysing mail.
        /// </summary>
        private PhishingInfo _info;

        // Je beobachtetem Mailfenster das Abmelden seiner Ereignisse.
        private readonly Dictionary<Outlook.Inspector, System.Action> _watched;

        public PhishingGuard(Outlook.Application app, Action<string> log, Func<string, string, Task<PhishingReportResult>> report)
        {
            // Only the Explorer that is active at construction is watched. Without one, no
            // selection bar appears, but new mail windows are still caught through Inspectors, and
            // both sources are kept in fields for the life of this object.
            _app = app;
            _log = log;
            _report = report;
            _explorer = app.ActiveExplorer();
            _inspectors = app.Inspectors;
            _slots = new Dictionary<object, Slot>();
            _watched = new Dictionary<Outlook.Inspector, System.Action>();
            if (_explorer != null)
            {
                _explorer.SelectionChange += OnSelectionChange;
            }
            _inspectors.NewInspector += OnNewInspector;
        }

        public void Dispose()
        {
            if (_explorer != null)
            {
                _explorer.SelectionChange -= OnSelectionChange;
            }
            _inspectors.NewInspector -= OnNewInspector;
            // The unhook delegates are called from a copy of the values.
            foreach (System.Action unhook in _watched.Values.ToList())
            {
                unhook();
            }
            _watched.Clear();
            // Keys are copied first because Remove deletes entries from _slots.
            foreach (object window in _slots.Keys.ToList())
            {
                Remove(window);
            }
        }

        // Ohne Angaben wird jede Leiste ausgeblendet. Kommen sie zum ersten Mal, wird die
        // aktuelle Auswahl sofort geprüft.
        public void Update(PhishingInfo info)
        {
            // The first non-null info after null triggers an immediate check of the current
            // selection. A later non-null info only replaces the data, so bars that are open keep
            // their result until the next selection or window.
            bool wasIdle = _info == null;
            _info = info;
            if (info == null)
            {
                foreach (Slot slot in _slots.Values)
                {
                    Hide(slot);
                }
            }
            else if (wasIdle)
            {
                OnSelectionChange();
            }
        }

        private void OnSelectionChange()
        {
            Guard(delegate
            {
                if (_explorer == null)
                {
                    return;
                }

                Outlook.MailItem mail = null;
                try
                {
                    Outlook.Selection selection = _explorer.Selection;
                    // Only a single selected MailItem gets a bar. Zero items, several items or a
                    // non-mail item pass null to Show, which hides the Explorer's bar.
                    if (selection != null && selection.Count == 1)
                    {
                        // Outlook collections are 1-based, so the only item is at index 1.
                        mail = selection[1] as Outlook.MailItem;
                    }
                }
                catch (Exception)
                {
                }
                Show(_explorer, mail);
            });
        }

        private void OnNewInspector(Outlook.Inspector inspector)
        {
            Guard(delegate
            {
                // A non-mail item gives null, and Show then creates no bar.
                Outlook.MailItem mail = inspector.CurrentItem as Outlook.MailItem;
                // Show returns false only when the pane couldn't be created. done records this, so
                // Activate retries until it works once.
                bool done = Show(inspector, mail);

                // Hat die Leiste beim Öffnen nicht geklappt, wird sie beim Aktivieren nachgezogen.
                Outlook.InspectorEvents_10_ActivateEventHandler activate = delegate
                {
                    Guard(delegate
                    {
                        if (done)
                        {
                            return;
                        }
                        done = Show(inspector, mail);
                    });
                };
                Outlook.InspectorEvents_10_CloseEventHandler close = delegate
                {
                    Guard(delegate
                    {
                        // The stored unhook runs before the entry and the pane are dropped, so no
                        // handler stays attached to the closed inspector.
                        _watched[inspector]();
                        _watched.Remove(inspector);
                        Remove(inspector);
                    });
                };
                ((Outlook.InspectorEvents_10_Event)inspector).Activate += activate;
                ((Outlook.InspectorEvents_10_Event)inspector).Close += close;
                // The unhook captures the exact handler instances, because an anonymous handler
                // can only be detached with the same delegate instance.
                _watched[inspector] = delegate
                {
                    ((Outlook.InspectorEvents_10_Event)inspector).Activate -= activate;
                    ((Outlook.InspectorEvents_10_Event)inspector).Close -= close;
                };
            });
        }

        /// <summary>
        /// Returns false only when Create could not attach a pane. Missing info, no mail or an
        /// own-sender result hide an existing slot without creating one, and all of these return
        /// true.
        /// </summary>
        private bool Show(object window, Outlook.MailItem mail)
        {
            Slot slot;
            _slots.TryGetValue(window, out slot);

            if (_info == null || mail == null)
            {
                if (slot != null)
                {
                    Hide(slot);
                }
                return true;
            }

            // Analysis runs before any slot is created, so mail from an own sender never creates a
            // pane.
            PhishingResult result = Analyze(mail);
            if (result.Level == PhishingLevel.OwnSender)
            {
                if (slot != null)
                {
                    Hide(slot);
                }
                return true;
            }

            if (slot == null)
            {
                slot = Create(window);
                if (slot == null)
                {
                    return false;
                }
                _slots[window] = slot;
            }

            // An existing slot is reused, and its mail is replaced by the one now shown.
            slot.Mail = mail;
            slot.Bar.Show(result);

            // The pane height is set on every show: the bar height plus a DPI-scaled 30.
            slot.Pane.Height = WarningBar.BarHeight + Dpi.S(30);
            slot.Pane.Visible = true;

            return true;
        }

        /// <summary>
        /// Returns null when adding the pane to this window throws InvalidCastException. The bar
        /// control is then disposed, since nothing else holds it.
        /// </summary>
        private Slot Create(object window)
        {
            var slot = new Slot();
            slot.Bar = new WarningBar(window is Outlook.Explorer);
            // The handler captures this slot, so the report acts on whatever mail the slot holds
            // at click time.
            slot.Bar.ReportClicked += async delegate
            {
                await ReportAsync(slot);
            };

            // Ändert sich die Lage der Leiste, wird der Bereich neu angelegt, sobald Outlook frei ist.
            slot.Bar.PlacementChanged += delegate
            {
                // BeginInvoke defers the rebuild until the current message is done, so the pane
                // isn't removed while its own bar is still raising the event.
                slot.Bar.BeginInvoke((System.Action)delegate
                {
                    Guard(delegate
                    {
                        Recreate(window, slot);
                    });
                });
            };

            // Im Explorer rückt der Titel ein, wenn die Leiste unter der Navigation liegt.
            slot.TitleInset = (window is Outlook.Explorer) && WarningBar.UnderNavigation;

            try
            {
                // The title gets the inset prefix when TitleInset is set, and the pane is bound to
                // the given window.
                slot.Pane = Globals.ThisAddIn.CustomTaskPanes.Add(
                    slot.Bar, (slot.TitleInset ? TitleInset : string.Empty) + "EvlaRio – Absender prüfen", window);
            }
            catch (InvalidCastException)
            {
                slot.Bar.Dispose();
                return null;
            }
            // Docked at the top and locked there, so the bar stays above the mail.
            slot.Pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionTop;
            slot.Pane.DockPositionRestrict = Microsoft.Office.Core.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoChange;
            return slot;
        }

        // Outlook setzt den Titel nur beim Anlegen. Passt die Einrückung nicht mehr zur Lage der
        // Leiste, wird der Bereich deshalb neu angelegt.
        private void Recreate(object window, Slot old)
        {
            Slot slot;
            // Nothing happens when the window's slot is gone or was replaced, or when the inset
            // already matches the placement, for example TitleInset true and UnderNavigation true.
            if (!_slots.TryGetValue(window, out slot) || slot != old || slot.TitleInset == WarningBar.UnderNavigation)
            {
                return;
            }

            // Mail and visibility are read before Remove drops the slot. Show then builds a fresh
            // slot with the current inset, and only if the bar was visible.
            Outlook.MailItem mail = slot.Mail;
            bool visible = slot.Pane.Visible;
            Remove(window);
            if (mail != null && visible)
            {
                Show(window, mail);
            }
        }

        private PhishingResult Analyze(Outlook.MailItem mail)
        {
            // Each fact is read through Try, so a read that fails leaves only that fact null.
            var facts = new MailFacts
            {
                SenderAddress = Try(delegate
                {
                    return SenderAddress(mail);
                }),
                SenderName = Try(delegate
                {
                    return mail.SenderName;
                }),
                Headers = Try(delegate
                {
                    // The ANSI headers are read only when the Unicode read failed or didn't return
                    // a string.
                    return mail.PropertyAccessor.GetProperty(HeadersUnicode) as string;
                }) ?? Try(delegate
                {
                    return mail.PropertyAccessor.GetProperty(HeadersAnsi) as string;
                }),
                HtmlBody = Try(delegate
                {
                    if (mail.BodyFormat != Outlook.OlBodyFormat.olFormatHTML)
                    {
                        // Reiner Text hat keine Links zum Verbergen.
                        return null;
                    }
                    return mail.HTMLBody;
                })
            };

            // Bei gleichem Namen gewinnt die erste Adresse.
            var colleagues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Names compare case-insensitively, so "Sales" and "SALES" count as one. Blank names
            // are dropped.
            foreach (Colleague colleague in _info.Colleagues.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
            {
                if (!colleagues.ContainsKey(colleague.Name))
                {
                    colleagues[colleague.Name] = colleague.Address;
                }
            }

            return PhishingCheck.Analyze(facts, _info.Domains, colleagues);
        }

        private async Task ReportAsync(Slot slot)
        {
            // The mail is taken from the slot at click time; null means the bar was hidden in the
            // meantime.
            Outlook.MailItem mail = slot.Mail;
            if (mail == null)
            {
                return;
            }

            string sender = null, subject = null;
            Guard(delegate
            {
                sender = Try(delegate
                {
                    return SenderAddress(mail);
                });
                subject = Try(delegate
                {
                    return mail.Subject;
                });
            });

            // A sender without '@' is refused before the confirmation, so the callback never
            // receives an address that can't be used.
            if (string.IsNullOrWhiteSpace(sender) || !sender.Contains("@"))
            {
                Ui.Warn("Die Absenderadresse dieser Mail ist nicht lesbar, sie kann nicht gemeldet werden.");
                return;
            }

            if (!Ui.Confirm(
                "Diese Mail als Phishing melden?" + Environment.NewLine + Environment.NewLine
                + "Der Absender " + sender + " wird für Ihre Firma gesperrt, die Mail wandert in den "
                + "Ordner „Junk-E-Mail“, und der Spamfilter lernt daraus."))
            {
                return;
            }

            // Die Leiste zeigt die Meldung sofort, egal wie der Server antwortet.
            slot.Bar.Reported();

            PhishingReportResult report = null;

            try
            {
                // If the callback throws, report stays null. Then neither the blocked note nor the
                // not-blocked hint appears, but the mail is still moved.
                report = await _report(sender, subject);
            }
            catch (Exception ex)
            {
                _log("Phishing melden: " + ex.Message);
                Ui.Warn("Die Meldung hat nicht geklappt: " + ex.Message
                    + Environment.NewLine + "Die Mail wird trotzdem nach Junk-E-Mail verschoben.");
            }

            bool moved = false;
            Guard(delegate
            {
                Outlook.MAPIFolder junk = JunkOf(mail);
                if (junk == null)
                {
                    Ui.Warn("Der Ordner „Junk-E-Mail“ wurde nicht gefunden. Bitte verschieben Sie die Mail selbst dorthin.");
                    return;
                }
                // A failure in Move is logged by Guard and leaves moved false.
                mail.Move(junk);
                moved = true;

                _log("Phishing gemeldet: " + sender + (report != null && report.Blocked ? " (gesperrt)" : ""));
            });

            // Only a report that succeeded without blocking leads to this hint. The hint mentions
            // the move only if the move happened.
            if (report != null && !report.Blocked)
            {
                Ui.Info("Gemeldet" + (moved ? " und nach Junk-E-Mail verschoben" : string.Empty) + ". Der Absender gehört zu Ihrer "
                    + "eigenen Firma und wurde deshalb nicht gesperrt. Bitte informieren Sie Ihre "
                    + "IT, das Konto könnte gehackt sein.");
            }
        }

        // Die Namen, unter denen der Junk-Ordner in der Ablage der Mail gesucht wird. Der erste
        // Treffer gewinnt.
        private static readonly string[] JunkNames = { "Junk-E-Mail", "Junk", "Spam", "Junk E-Mail" };

        // Sieben Geviertleerzeichen rücken den Titel ein.
        private static readonly string TitleInset = new string('\u2003', 7);

        /// <summary>
        /// Looks in the mail's own store. Top-level folders are tried by name in JunkNames order,
        /// so "Junk-E-Mail" wins over "Spam" if both exist; then the store's default junk folder. A
        /// mail whose parent isn't a folder gets null.
        /// </summary>
        private static Outlook.MAPIFolder JunkOf(Outlook.MailItem mail)
        {
            Outlook.MAPIFolder folder = mail.Parent as Outlook.MAPIFolder;
            if (folder == null)
            {
                return null;
            }
            Outlook.Store store = folder.Store;
            Outlook.MAPIFolder root = store != null ? store.GetRootFolder() : null;

            if (root != null)
            {
                foreach (string name in JunkNames)
                {
                    // Only direct children of the store root are searched; nested folders are not.
                    foreach (Outlook.MAPIFolder f in root.Folders)
                    {
                        if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return f;
                        }
                    }
                }
            }

            // Sonst der Standard-Junk-Ordner der Ablage.
            try
            {
                return store != null ? store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderJunk) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Hides the pane but keeps it and the slot for reuse by Show.
        /// </summary>
        private static void Hide(Slot slot)
        {
            slot.Mail = null;
            if (slot.Pane != null)
            {
                slot.Pane.Visible = false;
            }
        }

        /// <summary>
        /// Drops the slot and detaches its pane from the add-in; errors while removing the pane are
        /// ignored.
        /// </summary>
        private void Remove(object window)
        {
            Slot slot;
            if (!_slots.TryGetValue(window, out slot))
            {
                return;
            }
            _slots.Remove(window);

            try
            {
                Globals.ThisAddIn.CustomTaskPanes.Remove(slot.Pane);
            }
            catch (Exception)
            {
            }
        }

        // Die SMTP-Adresse des Absenders, bei einem Exchange-Konto die des Exchange-Benutzers.
        private static string SenderAddress(Outlook.MailItem mail)
        {
            // An "EX" sender type is resolved through the Exchange user. If that user can't be
            // found, the result is null.
            return mail.SenderEmailType == "EX"
                ? mail.Sender?.GetExchangeUser()?.PrimarySmtpAddress
                : mail.SenderEmailAddress;
        }

        // Jede Eigenschaft der Mail wird für sich gelesen, damit eine fehlende nicht alle anderen
        // mitnimmt.
        private static string Try(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Logs and swallows any exception, so an error in a handler does not propagate out of the
        /// Outlook event.
        /// </summary>
        private void Guard(System.Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _log("Phishing-Warnung: " + ex.Message);
            }
        }
    }
}
