/*
 * Edits the mailbox's automatic reply through a VacationBackend, whose Load, Colleagues and Save
 * calls do all server work, while the form converts between its controls and
 * VacationInfo/VacationRequest. Loading starts once the window is shown: LoadAsync fetches the
 * settings and the colleague list together, Fill copies them into the controls, and only then does
 * _loaded allow editing. UpdateStates is the one method that sets Enabled on the inputs, reading
 * _loaded, _busy, the period box, the forward count and the list selection, so every handler that
 * changes one of these calls it afterwards. Saving validates the input, builds a request, hands
 * the server's result to the Saved callback and closes; a rejected token closes the form and goes
 * to the Rejected callback instead.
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
    // Postfach-Tools im Webmail-Stil: eine schlanke Kartenfolge.
    internal sealed class OutOfOfficeForm : Form
    {
        /// <summary>
        /// Width of each card; the text boxes use it minus 32, and the client width adds 32 plus a
        /// scrollbar to it, so changing it resizes the window and the text fields together.
        /// </summary>
        const int ContentWidth = 600;

        /// <summary>
        /// Used as the window and header title, and as the subject whenever the loaded or entered
        /// subject is blank.
        /// </summary>
        const string DefaultSubject = "Abwesenheitsnotiz";

        /// <summary>
        /// Cap on forwarding addresses, enforced both by disabling the picker in UpdateStates and
        /// by the count check in AddForward; the hint text shows the same number.
        /// </summary>
        const int MaxForwards = 5;

        readonly VacationBackend _backend;
        /// <summary>
        /// Turns true only after a successful Fill, so a failed load leaves every input and Save
        /// disabled for as long as this form stays open.
        /// </summary>
        bool _loaded;
        /// <summary>
        /// Set while a load or save is running; it disables the inputs and makes SaveAsync return
        /// early, so a second click cannot start another save.
        /// </summary>
        bool _busy;

        readonly Label _chip = Look.Chip();
        readonly Label _address = new Label { AutoSize = true, ForeColor = Look.Muted, Margin = new Padding(0, 6, 0, 0) };

        readonly CheckBox _active = new CheckBox
        {
            Text = "Abwesenheitsnotiz senden", AutoSize = true,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Look.Ink,
            Margin = new Padding(0, 0, 0, 2),
        };
        readonly CheckBox _range = new CheckBox { Text = "Nur in diesem Zeitraum", AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        /// <summary>
        /// ShowCheckBox lets either end of the period stay open; the picker's Checked state, not
        /// its Value, decides whether that date is sent.
        /// </summary>
        readonly DateTimePicker _from = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 140, Margin = new Padding(0, 0, 20, 0) };
        readonly DateTimePicker _until = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Width = 140, Margin = Padding.Empty };
        readonly TextBox _subject = new TextBox { MaxLength = 200, Width = ContentWidth - 32, Margin = new Padding(0, 2, 0, 10) };
        readonly TextBox _text = new TextBox
        {
            Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
            MaxLength = 5000, Width = ContentWidth - 32, Height = 150, Margin = new Padding(0, 2, 0, 0),
        };

        /// <summary>
        /// Editable drop-down: the user can pick a colleague by display text or type anything, and
        /// AddForward resolves the text.
        /// </summary>
        readonly ComboBox _pick = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
            Width = 450, Margin = new Padding(0, 0, 8, 0),
        };
        readonly Button _add = Look.Plain("Hinzufügen");
        readonly ListBox _forwards = new ListBox
        {
            Width = 450, Height = 92, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 8, 8, 0),
        };
        readonly Button _remove = Look.Plain("Entfernen");

        readonly Label _status = new Label
        {
            AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Look.Danger,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 12, 0),
        };
        readonly Button _save = Look.Primary("Speichern");
        readonly Button _cancel = Look.Plain("Abbrechen");

        /// <summary>
        /// Replaced by LoadAsync, then filtered and sorted in Fill; AddForward searches it by text,
        /// not by the drop-down index.
        /// </summary>
        List<Colleague> _colleagues = new List<Colleague>();
        /// <summary>
        /// Domain of the mailbox's own address, set in Fill; stays empty when no own address is
        /// known, which changes AddForward's error message.
        /// </summary>
        string _domain = string.Empty;

        public OutOfOfficeForm(VacationBackend backend)
        {
            _backend = backend;
            Look.Setup(this, DefaultSubject, Icons.Suitcase(32, false));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MinimizeBox = true;
            ShowInTaskbar = true;

            TableLayoutPanel header = Look.Header(DefaultSubject, null, Icons.Suitcase(32, false), ContentWidth, _chip, _address);
            header.Dock = DockStyle.Top;

            TableLayoutPanel body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Location = new Point(16, 14), Padding = Padding.Empty, Margin = Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ContentWidth));

            int inner = ContentWidth - 32;

            body.Controls.Add(Look.Card(ContentWidth, null,
                _active,
                Look.Hint("Läuft auf dem Mailserver – auch wenn Outlook und der PC aus sind.", inner)));

            FlowLayoutPanel period = Look.Row(
                new Label { Text = "Von", AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, _from,
                new Label { Text = "Bis", AutoSize = true, Margin = new Padding(0, 6, 8, 0) }, _until);
            body.Controls.Add(Look.Card(ContentWidth, "Zeitraum",
                _range, period,
                Look.Hint(
                    "Ohne Zeitraum gilt die Notiz, bis Sie sie ausschalten. Von oder Bis kann auch "
                    + "einzeln gesetzt werden.", inner)));

            body.Controls.Add(Look.Card(ContentWidth, "Antwort an Absender",
                Caption("Betreff"), _subject,
                Caption("Nachricht"), _text));

            FlowLayoutPanel picking = Look.Row(_pick, _add);
            _remove.Margin = new Padding(0, 8, 0, 0);
            FlowLayoutPanel addresses = Look.Row(_forwards, _remove);
            body.Controls.Add(Look.Card(ContentWidth, "Weiterleitung während der Abwesenheit",
                picking, addresses,
                Look.Hint(
                    "Bis zu " + MaxForwards + " Adressen Ihrer Domain. "
                    + "Weitergeleitet wird nur, solange die Abwesenheit läuft.", inner),
                Look.Hint(
                    "Eine Kopie bleibt in Ihrem Postfach. Jeder Absender erhält höchstens einmal am Tag eine Antwort.", inner)));
            _add.Margin = Padding.Empty;

            // Scrolling filler, so all cards stay reachable when the window height is capped below
            // the content height.
            Panel pad = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Look.Page, Padding = new Padding(0, 0, 0, 10) };
            pad.Controls.Add(body);
            TableLayoutPanel footer = Look.Footer(_status, new[] { _save, _cancel });
            footer.Dock = DockStyle.Bottom;
            // The filling panel is added before header and footer; WinForms docks the last-added
            // controls first, so header and footer take their edges and the panel gets the space
            // left between them.
            Controls.Add(pad);
            Controls.Add(header);
            Controls.Add(footer);
            CancelButton = _cancel;
            // Height is at most 760, otherwise the working area of the screen under the cursor
            // minus 80; on a 700-pixel working area the window is 620 high and the pad scrolls.
            ClientSize = new Size(
                ContentWidth + 32 + SystemInformation.VerticalScrollBarWidth,
                Math.Min(760, Screen.FromPoint(Cursor.Position).WorkingArea.Height - 80));

            _range.CheckedChanged += (s, e) => UpdateStates();
            _active.CheckedChanged += (s, e) => UpdateStates();
            _forwards.SelectedIndexChanged += (s, e) => UpdateStates();
            // Enter in the combo box adds the typed entry; SuppressKeyPress keeps the control from
            // processing the key any further.
            _pick.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                AddForward();
            };
            _add.Click += (s, e) => AddForward();
            // Removing an entry can drop the count below MaxForwards, so UpdateStates runs to
            // enable the picker again.
            _remove.Click += (s, e) => { if (_forwards.SelectedIndex >= 0) _forwards.Items.RemoveAt(_forwards.SelectedIndex); UpdateStates(); };
            _cancel.Click += (s, e) => Close();
            _save.Click += async (s, e) => await SaveAsync();

            // The chip shows this until Fill or a load error replaces it.
            Look.SetChip(_chip, "Wird geladen …", Look.Neutral, Look.Muted);
            UpdateStates();
            // Loading waits for Shown, so the window appears with disabled inputs while the
            // requests run.
            Shown += async (s, e) => { UiThread.Ensure(); await LoadAsync(); };
        }

        static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = Look.StrongFont(), ForeColor = Look.Ink, Margin = Padding.Empty };
        }

        /// <summary>
        /// Derives all enabled states from the fields: nothing is editable before loading or during
        /// a request, the pickers need the period box, adding stops at MaxForwards entries, and
        /// Remove needs a selection.
        /// </summary>
        void UpdateStates()
        {
            bool ready = _loaded && !_busy;
            _subject.Enabled = _text.Enabled = _range.Enabled = _active.Enabled = ready;
            _from.Enabled = _until.Enabled = ready && _range.Checked;
            _pick.Enabled = _add.Enabled = ready && _forwards.Items.Count < MaxForwards;
            _forwards.Enabled = ready;
            _remove.Enabled = ready && _forwards.SelectedIndex >= 0;
            _save.Enabled = ready;
        }

        /// <summary>
        /// Errors use the danger colour and progress messages the muted one; null empties the
        /// label.
        /// </summary>
        void Say(string text, bool error = true)
        {
            _status.ForeColor = error ? Look.Danger : Look.Muted;
            _status.Text = text ?? string.Empty;
        }

        /// <summary>
        /// The colleague request starts before the settings are awaited, so both run at once. Apart
        /// from a rejected token, its errors never get here, because LoadColleaguesAsync turns them
        /// into an empty list.
        /// </summary>
        async Task LoadAsync()
        {
            _busy = true;
            UseWaitCursor = true;
            try
            {
                Task<List<Colleague>> colleagues = LoadColleaguesAsync();
                VacationInfo info = await _backend.Load();
                _colleagues = await colleagues;
                // The window may have been closed while the requests ran; in that case it returns
                // before any control is touched.
                if (IsDisposed) return;

                // A null response is treated as empty settings, so the form still opens with
                // defaults.
                Fill(info ?? new VacationInfo());
                _loaded = true;
                Say(null);
            }
            catch (ApiException ex) when (ex.TokenRejected)
            {
                Rejected(ex);
            }
            catch (ApiException ex)
            {
                if (IsDisposed) return;
                Look.SetChip(_chip, "Konnte nicht geladen werden", Look.DangerSoft, Look.Danger);
                Say(ex.UserMessage, error: true);
            }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Abwesenheitsnotiz laden: " + ex);
                if (IsDisposed) return;
                Look.SetChip(_chip, "Konnte nicht geladen werden", Look.DangerSoft, Look.Danger);
                Say("Fehler: " + ex.Message, true);
            }
            finally
            {
                // After disposal this is skipped; otherwise the busy flag and cursor are reset on
                // every path, and UpdateStates enables editing only if _loaded was set above.
                if (!IsDisposed)
                {
                    _busy = false;
                    UseWaitCursor = false;
                    UpdateStates();
                }
            }
        }

        /// <summary>
        /// A null response or any error gives an empty list, with the error logged, so the picker
        /// only stays empty; a rejected token is rethrown so that LoadAsync closes the form.
        /// </summary>
        async Task<List<Colleague>> LoadColleaguesAsync()
        {
            try
            {
                return await _backend.Colleagues() ?? new List<Colleague>();
            }
            catch (ApiException ex) when (ex.TokenRejected)
            {
                throw;
            }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Kollegen laden: " + ex.Message);
                return new List<Colleague>();
            }
        }

        void Fill(VacationInfo info)
        {
            // The address from the server wins, with the backend's own address as fallback; it
            // feeds the header line, the domain for typed addresses and the self-filter below.
            string own = string.IsNullOrEmpty(info.Address) ? _backend.OwnAddress : info.Address;
            _domain = VacationText.DomainOf(own);
            _address.Text = string.IsNullOrEmpty(own) ? string.Empty : "Für " + own;
            _address.Visible = _address.Text.Length > 0;

            // Entries without an address and the mailbox itself are dropped; the rest are sorted
            // by display text, ignoring case in the current culture, which is also the drop-down
            // order.
            _colleagues = _colleagues
                .Where(c => !string.IsNullOrWhiteSpace(c.Address)
                            && !string.Equals(c.Address.Trim(), own, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Display, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            _pick.Items.Clear();
            foreach (Colleague colleague in _colleagues) _pick.Items.Add(colleague.Display);

            _active.Checked = info.Active;
            DateTime? from = VacationText.ParseDate(info.From);
            DateTime? until = VacationText.ParseDate(info.Until);
            // With only Until saved, the period box is on, From is unchecked with today's date and
            // Until is checked. With neither date, the box is off but both pickers are pre-checked
            // with today and today plus 7, so ticking it offers a one-week period.
            _range.Checked = from.HasValue || until.HasValue;
            _from.Value = from ?? DateTime.Today;
            _from.Checked = from.HasValue || !until.HasValue;
            _until.Value = until ?? DateTime.Today.AddDays(7);
            _until.Checked = until.HasValue || !from.HasValue;
            _subject.Text = string.IsNullOrWhiteSpace(info.Subject) ? DefaultSubject : info.Subject;
            // Stored text may use bare LF; collapsing CRLF to LF first and then expanding every LF
            // turns all breaks into CRLF for the multiline box without doubling existing ones.
            _text.Text = (info.Text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
            _forwards.Items.Clear();
            foreach (string address in info.ForwardTo ?? new List<string>()) _forwards.Items.Add(address);

            // Chip colour by state: running is success, scheduled is brand, stale is danger, and
            // any other state shows a neutral off label.
            switch (VacationText.StateOf(info, DateTime.Today))
            {
                case VacationState.Running:
                    Look.SetChip(_chip, VacationText.Summary(info, DateTime.Today), Look.SuccessSoft, Look.Success);
                    break;
                case VacationState.Scheduled:
                    Look.SetChip(_chip, VacationText.Summary(info, DateTime.Today), Look.BrandSoft, Look.Brand);
                    break;
                case VacationState.Stale:
                    Look.SetChip(_chip, VacationText.Summary(info, DateTime.Today), Look.DangerSoft, Look.Danger);
                    break;
                default:
                    Look.SetChip(_chip, "Aus", Look.Neutral, Look.Muted);
                    break;
            }

            UpdateStates();
        }

        /// <summary>
        /// Resolves the combo text to one address and appends it; the first failing check writes
        /// its message to the status label and stops.
        /// </summary>
        void AddForward()
        {
            string text = _pick.Text.Trim();
            if (text.Length == 0) return;

            // Matches exact display text, the address ignoring case, or the name ignoring case in
            // the current culture; the first match in sorted order wins.
            Colleague picked = _colleagues.FirstOrDefault(c => c.Display == text
                || string.Equals(c.Address, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.Name, text, StringComparison.CurrentCultureIgnoreCase));
            // Text that matches no colleague is taken as a typed address.
            string address = picked?.Address.Trim() ?? text;

            // Frei eingegebene Adressen werden schon hier geprüft, statt erst beim Speichern
            // mit einem Fehler abgewiesen zu werden. Andere Domains sind nicht freigegeben.
            if (picked == null && !VacationText.IsDomainAddress(address, _domain))
            {
                // With no known domain the message asks for an entry from the list instead of
                // naming a domain.
                Say(_domain.Length > 0
                    ? "Weiterleiten ist nur an Adressen von " + _domain + " möglich."
                    : "Bitte eine Adresse aus der Liste wählen.", true);
                _pick.Focus();
                return;
            }
            // Compared ignoring case, so two spellings of one address count as a duplicate.
            if (_forwards.Items.Cast<string>().Any(a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase)))
            {
                Say("Diese Adresse steht schon in der Liste.", true);
                return;
            }
            // Checked after validation, so an invalid entry reports its own problem even when the
            // list is full.
            if (_forwards.Items.Count >= MaxForwards)
            {
                Say("Höchstens " + MaxForwards + " Adressen.", true);
                return;
            }

            _forwards.Items.Add(address);
            // Clearing the text matters to SaveAsync, which treats leftover combo text as a failed
            // add.
            _pick.Text = string.Empty;
            Say(null);
            UpdateStates();
        }

        async Task SaveAsync()
        {
            if (_busy || !_loaded) return;

            // Pending combo text is added first; if it is still there afterwards, AddForward
            // refused it, its message stays visible and nothing is saved.
            if (_pick.Text.Trim().Length > 0)
            {
                AddForward();
                if (_pick.Text.Trim().Length > 0) return;
            }

            // A date counts only when both the period box and that picker are checked; times are
            // cut off, so the same day for both ends passes the order check.
            DateTime? from = _range.Checked && _from.Checked ? (DateTime?)_from.Value.Date : null;
            DateTime? until = _range.Checked && _until.Checked ? (DateTime?)_until.Value.Date : null;
            if (from.HasValue && until.HasValue && until.Value < from.Value)
            {
                Say("Das Ende darf nicht vor dem Beginn liegen.", true);
                return;
            }

            string text = _text.Text.Replace("\r\n", "\n").Trim();
            // An inactive notice may be saved with an empty message; an active one may not.
            if (_active.Checked && text.Length == 0)
            {
                Say("Bitte eine Nachricht für die Absender eingeben.", true);
                _text.Focus();
                return;
            }

            // A blank subject falls back to the default; the text keeps LF breaks after trimming.
            VacationRequest request = new VacationRequest
            {
                Active = _active.Checked,
                Subject = _subject.Text.Trim().Length > 0 ? _subject.Text.Trim() : DefaultSubject,
                Text = text,
                From = VacationText.FormatDate(from),
                Until = VacationText.FormatDate(until),
                ForwardTo = _forwards.Items.Cast<string>().ToList(),
            };

            UiThread.Ensure();
            // Set before the await, so UpdateStates disables Save and the check at the top of this
            // method blocks repeated clicks.
            _busy = true;
            UseWaitCursor = true;
            UpdateStates();
            Say("Wird gespeichert …", false);
            try
            {
                VacationInfo saved = await _backend.Save(request);
                if (IsDisposed) return;
                // Saved receives the settings returned by the server before the window closes.
                _backend.Saved?.Invoke(saved);
                Close();
            }
            catch (ApiException ex) when (ex.TokenRejected)
            {
                Rejected(ex);
            }
            catch (ApiException ex)
            {
                if (!IsDisposed) Say(ex.UserMessage, error: true);
            }
            catch (Exception ex)
            {
                _backend.Log?.Invoke("Abwesenheitsnotiz speichern: " + ex);
                if (!IsDisposed) Say("Fehler beim Speichern: " + ex.Message, error: true);
            }
            finally
            {
                if (!IsDisposed)
                {
                    _busy = false;
                    UseWaitCursor = false;
                    UpdateStates();
                }
            }
        }

        /// <summary>
        /// Closes this form and then passes the exception to the backend's Rejected callback; a
        /// disposed form does neither.
        /// </summary>
        void Rejected(ApiException ex)
        {
            if (IsDisposed) return;
            Close();
            _backend.Rejected?.Invoke(ex);
        }
    }
}
