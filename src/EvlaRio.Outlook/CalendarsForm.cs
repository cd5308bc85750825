/*
 * Shows the calendars returned by the backend's Load delegate as checkboxes, where only colleague
 * calendars can be toggled and all others stay checked and disabled. Loading starts once the form
 * is shown; saving gathers the owners stored in the Tag of checked boxes, passes them to Save,
 * reports them through Saved and closes. Both paths share the _busy flag, which Done clears and
 * UpdateStates reads to lock the list and the save button while a call is pending. A rejected
 * token closes the dialog before the backend's Rejected callback runs; other errors appear in the
 * status label, and unexpected ones are also logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>Datenzugriff und Rückmeldungen für den Kalender-Dialog.</summary>
    internal sealed class CalendarsBackend
    {
        /// <summary>
        /// The caller supplies these delegates. Load and Save are invoked without a null check,
        /// while Rejected, Saved and Log are called with ?. and may be left unset.
        /// </summary>
        public Func<System.Threading.Tasks.Task<List<CalendarInfo>>> Load;
        public Func<List<string>, System.Threading.Tasks.Task> Save;
        public Action<ApiException> Rejected;
        public Action<List<string>> Saved;
        public Action<string> Log;
    }

    /// <summary>Welche Kalender von Kollegen Outlook einbindet.</summary>
    internal sealed class CalendarsForm : Form
    {
        private const int ContentWidth = 480;

        /// <summary>
        /// Indexed by the calendar's Level, which Fill clamps to 0..5, so a level of 7 shows
        /// "voller Zugriff" and -1 shows the empty first entry.
        /// </summary>
        private static readonly string[] Levels =
            { "", "nur „gebucht“", "Details", "lesen und eintragen", "lesen, eintragen und ändern", "voller Zugriff" };

        private readonly CalendarsBackend _backend;
        private readonly FlowLayoutPanel _list = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Margin = Padding.Empty,
            Size = new System.Drawing.Size(448, 200)
        };
        private readonly Label _status = Look.Status(448);
        private readonly Button _save = Look.Primary("Speichern");
        private readonly Button _cancel = Look.Plain("Abbrechen");
        /// <summary>
        /// Starts empty so that UpdateStates in the constructor finds no colleague calendar and
        /// keeps Save disabled until Load has filled the list.
        /// </summary>
        private List<CalendarInfo> _items = new List<CalendarInfo>();
        private bool _busy;

        public CalendarsForm(CalendarsBackend backend)
        {
            _backend = backend;
            Look.Dialog(this, "Kalender", Icons.Calendar(32));

            var header = Look.Header("Kalender",
                "Ihr Kalender und die Kalender Ihrer Gruppenpostfächer sind immer in Outlook. Kalender von Kollegen blenden Sie hier per Häkchen ein; sie erscheinen unter „Meine Kalender“.", Icons.Calendar(32), ContentWidth);
            var card = Look.Card(ContentWidth, "Kalender in Outlook", _list,
                Look.Hint("Welche Kollegen ihren Kalender für Sie freigeben, legen diese im Kundenportal fest. Ihre eigene Freigabe stellen Sie dort unter „Kalender“ ein.", 448));
            var body = Look.Body(_status, card);
            var footer = Look.Footer(null, _save, _cancel);
            Look.Compose(this, header, body, footer);

            AcceptButton = _save;
            CancelButton = _cancel;
            _cancel.Click += (s, e) => Close();
            _save.Click += async (s, e) => await SaveAsync();

            // Loading waits for Shown so the dialog is already visible, with its wait cursor and
            // status text, while the backend call runs.
            Shown += async (s, e) => await LoadAsync();
            UpdateStates();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            UiThread.Ensure();
            _busy = true;
            UseWaitCursor = true;
            UpdateStates();
            Look.Say(_status, "Wird geladen …", false);
            try
            {
                List<CalendarInfo> items = await _backend.Load();
                // The form may be closed during the await, and its controls must not be touched
                // after that, so the result is dropped.
                if (IsDisposed) return;
                // A null result is treated as an empty list, which shows only the "no colleague"
                // note and keeps Save disabled.
                Fill(items ?? new List<CalendarInfo>());
                Look.Say(_status, null, true);
            }
            catch (ApiException ex) when (ex.TokenRejected) { Rejected(ex); }
            catch (ApiException ex) { if (!IsDisposed) Look.Say(_status, ex.UserMessage, true); }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Kalender laden: " + ex);
                if (!IsDisposed) Look.Say(_status, "Fehler: " + ex.Message, true);
            }
            finally
            {
                // Runs on every exit path, including the early return after disposal, in which
                // case Done returns at once.
                Done();
            }
        }

        private void Fill(List<CalendarInfo> items)
        {
            _items = items;
            _list.SuspendLayout();
            _list.Controls.Clear();
            foreach (CalendarInfo calendar in items)
            {
                // Every kind other than "colleague" counts as own, so "own", "group" and unknown
                // kinds are shown checked and locked. Unknown kinds still take their label from
                // Levels.
                bool own = calendar.Kind != "colleague";
                string role = calendar.Kind == "own" ? "Ihr Kalender"
                    : calendar.Kind == "group" ? "Gruppenpostfach"
                    : Levels[Math.Max(0, Math.Min(Levels.Length - 1, calendar.Level))];
                _list.Controls.Add(new CheckBox
                {
                    Text = calendar.Display + " – " + role,
                    Checked = own || calendar.Subscribed,
                    Enabled = !own,
                    Tag = own ? null : calendar.Owner,
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(424, 0),
                    Margin = new Padding(0, 0, 0, 8),
                    ForeColor = Look.Ink
                });
            }
            // All is true for an empty list, so the note also appears when nothing was loaded.
            if (items.All(i => i.Kind != "colleague"))
            {
                _list.Controls.Add(Look.Note("Bisher hat kein Kollege seinen Kalender für Sie freigegeben.",
                    440, Look.Muted, Padding.Empty));
            }
            _list.ResumeLayout();
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            // _busy is also true while loading, so a save cannot start before Fill has built the
            // boxes.
            if (_busy) return;          // Doppelklick darf nicht zweimal speichern
            UiThread.Ensure();
            // Example: boxes for the own calendar, colleague A (checked) and colleague B
            // (unchecked) yield a list holding only A's Owner. If no colleague is checked, an
            // empty list is sent as it is.
            List<string> wanted = _list.Controls.OfType<CheckBox>()
                .Where(c => c.Checked && c.Tag != null)
                .Select(c => (string)c.Tag)
                .ToList();
            _busy = true;
            UseWaitCursor = true;
            UpdateStates();
            Look.Say(_status, "Wird gespeichert …", false);
            try
            {
                await _backend.Save(wanted);
                // A form disposed during the await does not report Saved, even though the backend
                // call succeeded.
                if (IsDisposed) return;
                _backend.Saved?.Invoke(wanted);
                Close();
            }
            catch (ApiException ex) when (ex.TokenRejected) { Rejected(ex); }
            catch (ApiException ex) { if (!IsDisposed) Look.Say(_status, ex.UserMessage, true); }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Kalender speichern: " + ex);
                if (!IsDisposed) Look.Say(_status, "Fehler beim Speichern: " + ex.Message, true);
            }
            finally
            {
                Done();
            }
        }

        /// <summary>
        /// On a disposed form the control updates are skipped, which leaves _busy set; the form is
        /// not used again after that.
        /// </summary>
        private void Done()
        {
            if (IsDisposed) return;
            _busy = false;
            UseWaitCursor = false;
            UpdateStates();
        }

        private void UpdateStates()
        {
            // Save stays off unless at least one colleague calendar exists, because only those
            // boxes can change.
            _save.Enabled = !_busy && _items.Any(i => i.Kind == "colleague");
            _list.Enabled = !_busy;
        }

        /// <summary>
        /// Close comes before the callback, so the dialog is already closing when the callback
        /// runs.
        /// </summary>
        private void Rejected(ApiException e)
        {
            if (IsDisposed) return;
            Close();
            _backend.Rejected?.Invoke(e);
        }
    }
}
