/*
 * Shows the group mailboxes assigned to the user as a checklist and saves the checked set through
 * SharedBackend. LoadAsync starts once the form is shown and hands the result to Fill, which
 * rebuilds the checkboxes. SaveAsync sends the checked addresses, passes the server's answer to
 * the backend's Saved callback and closes the form. While a request runs, _busy and UpdateStates
 * keep Save and the list disabled, and Done releases them. A rejected token closes the form and
 * goes to the backend's Rejected callback; other API errors show their user message, and any other
 * exception is logged and shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>The checklist of group mailboxes the signed-in employee may use.</summary>
    internal sealed class SharedMailboxesForm : Form
    {
        private const int ContentWidth = 480;

        /// <summary>
        /// Supplies Load and Save plus the optional Log, Saved and Rejected callbacks used below.
        /// </summary>
        private readonly SharedBackend _backend;
        /// <summary>
        /// Set for the duration of a load or save; it disables the controls and makes SaveAsync
        /// return early.
        /// </summary>
        private bool _busy;
        private readonly FlowLayoutPanel _list = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = Padding.Empty,
            Size = new Size(448, 200),
        };
        private readonly Label _status = Look.Status(448);
        private readonly Button _save = Look.Primary("Speichern");
        private readonly Button _cancel = Look.Plain("Abbrechen");

        /// <summary>
        /// The last loaded mailboxes; while this list is empty, Save stays disabled.
        /// </summary>
        private List<SharedMailbox> _items = new List<SharedMailbox>();

        public SharedMailboxesForm(SharedBackend backend)
        {
            _backend = backend;

            Look.Dialog(this, "Gruppenpostfächer", Icons.People(32));

            var header = Look.Header("Gruppenpostfächer",
                                     "Haken Sie an, welche Gruppenpostfächer in Outlook erscheinen sollen. Nach dem Speichern tauchen sie unter „Shared“ in Ihrem Postfach auf; ohne Haken verschwinden sie wieder.",
                                     Icons.People(32), ContentWidth);

            var card = Look.Card(ContentWidth, "Ihnen zugewiesen", _list,
                                 Look.Hint("Zuweisen und entziehen kann nur Ihr Administrator. Antworten, Weiterleiten und neue Mails aus einem Gruppenpostfach gehen automatisch mit dessen Adresse als Absender raus.", 448));

            var body = Look.Body(_status, card);

            var footer = Look.Footer(null, _save, _cancel);

            Look.Compose(this, header, body, footer);

            AcceptButton = _save;
            CancelButton = _cancel;

            _cancel.Click += (s, e) => Close();
            _save.Click += async (s, e) => await SaveAsync();
            Shown += async (s, e) => await LoadAsync();

            // At this point _items is empty, so Save starts disabled until a load returns
            // mailboxes.
            UpdateStates();
        }

        private async Task LoadAsync()
        {
            UiThread.Ensure();
            _busy = true;
            UseWaitCursor = true;
            UpdateStates();
            Look.Say(_status, "Wird geladen …", false);

            try
            {
                var loaded = await _backend.Load();

                // The form may have been closed while the request was pending, so it stops before
                // touching its controls.
                if (IsDisposed)
                    return;

                Fill(loaded ?? new List<SharedMailbox>());
                Look.Say(_status, null, true);
            }
            catch (ApiException ex) when (ex.TokenRejected)
            {
                Rejected(ex);
            }
            catch (ApiException ex)
            {
                if (!IsDisposed)
                    Look.Say(_status, ex.UserMessage, true);
            }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Gruppenpostfächer laden: " + ex);

                if (!IsDisposed)
                    Look.Say(_status, "Fehler: " + ex.Message, true);
            }
            finally
            {
                Done();
            }
        }

        private void Fill(List<SharedMailbox> items)
        {
            // Replaces _items so UpdateStates can enable Save once there is at least one mailbox.
            _items = items;

            _list.SuspendLayout();
            _list.Controls.Clear();

            // With no mailboxes, only this note is added and the loop below adds nothing.
            if (items.Count == 0)
            {
                _list.Controls.Add(Look.Note("Ihnen ist noch kein Gruppenpostfach zugewiesen. Das richtet Ihr Administrator in der Verwaltung von EvlaRio ein.", 440,
                                             Look.Muted, Padding.Empty));
            }

            foreach (var mailbox in items)
            {
                _list.Controls.Add(new CheckBox
                {
                    Text = mailbox.Display,
                    Checked = mailbox.Enabled,
                    Tag = mailbox.Address,
                    AutoSize = true,
                    MaximumSize = new Size(424, 0),
                    Margin = new Padding(0, 0, 0, 8),
                    ForeColor = Look.Ink,
                });
            }

            _list.ResumeLayout();
        }

        private async Task SaveAsync()
        {
            // A second save request is ignored while a load or save is still running.
            if (_busy)
                return;

            UiThread.Ensure();

            // The checked addresses are collected before the list is disabled; unchecked mailboxes
            // are left out of the request.
            var enabled = _list.Controls.OfType<CheckBox>()
                .Where(c => c.Checked)
                .Select(c => (string)c.Tag)
                .ToList();

            _busy = true;
            UseWaitCursor = true;
            UpdateStates();
            Look.Say(_status, "Wird gespeichert – Freigaben werden auf dem Mailserver eingerichtet …", false);

            try
            {
                var items = await _backend.Save(enabled);

                if (IsDisposed)
                    return;

                // A null answer is passed on as an empty list so the callback always receives a
                // list.
                _backend.Saved?.Invoke(items ?? new List<SharedMailbox>());
                Close();
            }
            catch (ApiException ex) when (ex.TokenRejected)
            {
                Rejected(ex);
            }
            catch (ApiException ex)
            {
                if (!IsDisposed)
                    Look.Say(_status, ex.UserMessage, true);
            }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Gruppenpostfächer speichern: " + ex);

                if (!IsDisposed)
                    Look.Say(_status, "Fehler beim Speichern: " + ex.Message, true);
            }
            finally
            {
                Done();
            }
        }

        /// <summary>
        /// Clears the busy state after every load or save, unless the form has already been
        /// disposed.
        /// </summary>
        private void Done()
        {
            if (IsDisposed)
                return;

            _busy = false;
            UseWaitCursor = false;
            UpdateStates();
        }

        private void UpdateStates()
        {
            _save.Enabled = !_busy && _items.Count > 0;
            _list.Enabled = !_busy;
        }

        /// <summary>
        /// Closes the dialog before handing the exception to the backend's Rejected callback;
        /// nothing happens if the form is already gone.
        /// </summary>
        private void Rejected(ApiException ex)
        {
            if (IsDisposed)
                return;

            Close();
            _backend.Rejected?.Invoke(ex);
        }
    }
}
