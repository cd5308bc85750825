/*
 * Searches an email archive through an ArchiveBackend and shows the hits page by page in a
 * checkable list, with a preview of the one selected message. Marked messages can be restored into
 * the mailbox, saved as EML files or written into a PST file. On Shown, StartAsync loads the
 * mailbox list and runs a first search unless the archive is empty. SearchAsync resets the state,
 * and FetchPageAsync appends pages, using the number of hits already loaded as the offset. Backend
 * work runs through Run, which sets the shared _busy flag, shows status text, turns exceptions
 * into messages and refreshes the buttons. Closing the form sets _cancel, which stops the loops
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// GoBD-Archiv: eine Suche über jede archivierte Mail, mit Vorschau,
    /// Wiederherstellung und Export. Alles, was das Formular braucht, bekommt
    /// es über das [ArchiveBackend].
    /// </summary>
    internal sealed class ArchiveForm : Form
    {
        /// <summary>
        /// Each search request asks for at most this many hits. FetchPageAsync sets the offset.
        /// </summary>
        private const int PageSize = 100;
        /// <summary>
        /// Above this total, MarkAllAsync refuses to load and check every hit.
        /// </summary>
        private const int MarkAllLimit = 5000;
        /// <summary>
        /// RestoreAsync sends ids in batches of this size. For example, 450 ids become requests of
        /// 200, 200 and 50.
        /// </summary>
        private const int RestoreChunk = 200;

        private readonly ArchiveBackend _backend;
        /// <summary>
        /// The query of the last search, or null before the first one, in which case FetchPageAsync
        /// does nothing. Its Offset is overwritten for every page.
        /// </summary>
        private ArchiveQuery _current;
        /// <summary>
        /// The total the backend reported for _current. Comparing it with _hits.Count decides
        /// whether more pages exist and whether "Weitere laden" is shown.
        /// </summary>
        private int _total;
        /// <summary>
        /// True while Run is executing. It blocks a second search, mark-all, restore or export and
        /// disables their controls. The preview does not check it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only by FormClosing and never reset. Loops check it between steps, so a running
        /// request still completes.
        /// </summary>
        private bool _cancel;
        /// <summary>
        /// Id of the hit currently shown or loading in the preview, 0 for none. It lets a repeated
        /// selection skip reloading and lets a late response for an older selection be dropped.
        /// </summary>
        private long _previewId;

        private readonly TextBox _query = new TextBox { Width = 320 };
        private readonly DateTimePicker _from = DatePicker();
        private readonly DateTimePicker _until = DatePicker();
        /// <summary>
        /// Hidden until StartAsync finds more than one mailbox. Its heading panel starts hidden
        /// too, because Labeled copies this visibility.
        /// </summary>
        private readonly ComboBox _mailbox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 230,
            Visible = false,
        };
        private readonly Button _search = Look.Primary("Suchen");
        private readonly ListView _list = new ListView
        {
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = true,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
        };
        private readonly Label _count = new Label
        {
            AutoSize = true,
            ForeColor = Look.Muted,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 12, 0),
        };
        private readonly LinkLabel _more = new LinkLabel
        {
            Text = "Weitere laden",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 12, 0),
            Visible = false,
        };
        private readonly LinkLabel _markAll = new LinkLabel
        {
            Text = "Alle Treffer markieren",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 12, 0),
        };
        private readonly LinkLabel _markNone = new LinkLabel
        {
            Text = "Markierung aufheben",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 0, 0),
        };
        private readonly Label _previewHead = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 96,
            Padding = new Padding(12, 10, 12, 6),
            BackColor = Color.White,
            ForeColor = Look.Ink,
        };
        private readonly TextBox _preview = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 9.5f),
        };
        private readonly Label _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Margin = new Padding(0),
            Visible = false,
        };
        private readonly Button _restore = Look.Primary("Wiederherstellen");
        private readonly Button _pst = Look.Plain("Als PST exportieren …");
        private readonly Button _eml = Look.Plain("Als EML speichern …");
        private readonly Button _close = Look.Plain("Schließen");

        /// <summary>
        /// Hits in the same order as the list rows. Its Count is the offset of the next page. Each
        /// row's Tag references the same hit.
        /// </summary>
        private readonly List<ArchiveHit> _hits = new List<ArchiveHit>();

        public ArchiveForm(ArchiveBackend backend)
        {
            _backend = backend;

            Look.Setup(this, "GoBD-Archiv", Icons.Archive(32));
            // Sizable statt FixedDialog: das Fenster lässt sich maximieren (zweiter
            // Knopf in der Titelleiste). Suchen und Ergebnis wollen Breite.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ShowInTaskbar = true;
            // The sizes are taken from the working area of the screen under the mouse. The minimum
            // size is capped so it never exceeds that area.
            var work = Screen.FromPoint(Cursor.Position).WorkingArea;
            this.MinimumSize = new Size(Math.Min(820, work.Width), Math.Min(520, work.Height));
            // Groß genug zum Lesen, aber im Verhältnis zum Bildschirm.
            StartPosition = FormStartPosition.Manual;
            // The window takes 80 % of the working area, centered. For example, 1920×1040 gives
            // 1536×832 at left 192 and top 104.
            var target = new Size(
                Math.Max(this.MinimumSize.Width, work.Width * 8 / 10),
                Math.Max(this.MinimumSize.Height, work.Height * 8 / 10));
            this.Bounds = new Rectangle(
                work.Left + (work.Width - target.Width) / 2,
                work.Top + (work.Height - target.Height) / 2,
                target.Width,
                target.Height);

            var top = Look.Header(
                "GoBD-Archiv",
                "Hier finden Sie jede Mail, die seit dem Einschalten des Archivs empfangen oder gesendet wurde – " +
                "auch wenn sie im Postfach längst gelöscht ist. Haken Sie eine oder mehrere Mails an und klicken " +
                "Sie auf „Wiederherstellen“: Sie erscheinen dann im Ordner „Aus dem GoBD-Archiv“ in Ihrem Postfach.",
                Icons.Archive(32),
                900);
            top.Dock = DockStyle.Top;

            Look.Cue(_query, "Betreff, Absender, Empfänger, Text oder Anhang");

            var searchRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(16, 12, 16, 4),
                BackColor = Look.Page,
            };
            searchRow.Controls.Add(Labeled("Suche", _query));
            searchRow.Controls.Add(Labeled("Von", _from));
            searchRow.Controls.Add(Labeled("Bis", _until));
            // The mailbox block is added hidden. StartAsync makes it visible when there is a
            // choice.
            searchRow.Controls.Add(Labeled("Postfach", _mailbox));
            // Der Knopf sitzt auf Höhe der Eingabefelder, nicht über der Überschrift.
            _search.Margin = new Padding(4, 21, 0, 0);
            searchRow.Controls.Add(_search);

            // Ergebnis links, Vorschau der gewählten Mail rechts.
            _list.Columns.Add("Datum", 130);
            _list.Columns.Add("Von / An", 230);
            _list.Columns.Add("Betreff", 330);
            _list.Columns.Add("Größe", 70, HorizontalAlignment.Right);
            _list.Columns.Add("Anhang", 60);

            var findings = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Look.Line };
            findings.Controls.Add(_list);
            var foot = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 4),
                BackColor = Look.Page,
            };
            // Every item in the foot row passes through _count, which also shows the empty-archive
            // notice from StartAsync.
            foot.Controls.AddRange(new Control[] { _count, _more, _markAll, _markNone });
            var resultSide = new Panel { Dock = DockStyle.Fill, BackColor = Look.Page };
            // The Fill panel is added before the Bottom foot, so the foot is docked first and the
            // list fills the rest. The same order is used for the preview pane and the form.
            resultSide.Controls.Add(findings);
            resultSide.Controls.Add(foot);

            var pane = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Look.Line };
            var paneInner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0),
            };
            var previewSide = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(12, 4, 6, 6),
            };
            previewSide.Controls.Add(_preview);
            paneInner.Controls.Add(previewSide);
            paneInner.Controls.Add(_previewHead);
            pane.Controls.Add(paneInner);

            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                BackColor = Look.Page,
                SplitterWidth = 8,
            };
            split.Panel1.Controls.Add(resultSide);
            split.Panel2.Controls.Add(pane);
            split.Panel2.Padding = new Padding(0, 0, 0, 30);
            // Die Vorschau braucht Breite zum Lesen.
            Load += (s, e) =>
            {
                // This is set on Load, when the container has its real width. For example, 1500 px
                // wide gives 870 px for the result list, but never less than 300.
                split.SplitterDistance = Math.Max(300, split.Width * 58 / 100);
            };

            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 8), BackColor = Look.Page };
            body.Controls.Add(split);

            var footer = Look.Footer(_status, _restore, _pst, _eml, _close);
            footer.Dock = DockStyle.Bottom;

            // body (Fill) is added first, so it is docked last and takes the space left by header,
            // search row and footer.
            Controls.Add(body);
            Controls.Add(searchRow);
            Controls.Add(top);
            Controls.Add(footer);

            AcceptButton = _search;
            CancelButton = _close;
            _close.Click += (s, e) => Close();
            _search.Click += async (s, e) => await SearchAsync();
            _more.LinkClicked += async (s, e) => await LoadMoreAsync(first: false);
            _markAll.LinkClicked += async (s, e) => await MarkAllAsync();
            _markNone.LinkClicked += (s, e) => SetChecked(false);
            _list.ItemChecked += (s, e) => UpdateStates();
            // Every selection change starts a preview load. Out-of-date responses are discarded in
            // PreviewSelectedAsync.
            _list.SelectedIndexChanged += async (s, e) => await PreviewSelectedAsync();
            _list.KeyDown += (s, e) =>
            {
                // Ctrl+A selects only the rows loaded so far, not every hit of the search.
                if (e.Control && e.KeyCode == Keys.A)
                {
                    foreach (ListViewItem item in _list.Items)
                        item.Selected = true;
                    e.Handled = true;
                    return;
                }
                // Leertaste markiert die ganze Auswahl zugleich.
                if (e.KeyCode == Keys.Space && _list.SelectedItems.Count > 1)
                {
                    // With several rows selected, Space checks them all unless all are already
                    // checked, in which case it unchecks them all.
                    bool on = !_list.SelectedItems.Cast<ListViewItem>().All(i => i.Checked);
                    foreach (ListViewItem item in _list.SelectedItems)
                        item.Checked = on;
                    e.Handled = true;
                }
            };
            _restore.Click += async (s, e) => await RestoreAsync();
            _pst.Click += async (s, e) => await ExportPstAsync();
            _eml.Click += async (s, e) => await ExportEmlAsync();
            // This lets running loops stop at their next step once the form is closing.
            FormClosing += (s, e) => _cancel = true;
            // Loading starts only once the window is visible, so "Wird geladen …" can be seen.
            Shown += async (s, e) => await StartAsync();

            // Noch kein Treffer gewählt steht in der Vorschau sonst nichts.
            ShowPreview(null);
            UpdateStates();
        }

        // =============================================================== daten

        private static DateTimePicker DatePicker()
        {
            // The checkbox starts unticked, so the date has no effect until the user ticks it.
            // BuildQuery reads Checked.
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                ShowCheckBox = true,
                Checked = false,
                Width = 130,
            };
        }

        /// <summary>
        /// Stacks a bold caption above an input. The panel copies the input's visibility only once,
        /// when it is built, so later changes must set the parent too.
        /// </summary>
        private static FlowLayoutPanel Labeled(string label, Control input)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 12, 8),
            };
            panel.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Font = Look.StrongFont(),
                ForeColor = Look.Ink,
                Margin = new Padding(0, 0, 0, 3),
            });
            input.Margin = Padding.Empty;
            panel.Controls.Add(input);
            panel.Visible = input.Visible;
            return panel;
        }

        private async Task StartAsync()
        {
            var empty = false;
            await Run(
                "Wird geladen …",
                async () =>
                {
                    var boxes = await _backend.Mailboxes();
                    // The form may have been closed during the await, so nothing is touched then.
                    if (IsDisposed)
                        return;
                    if (boxes.Count > 1)
                    {
                        // The "all" entry has a null address, so BuildQuery sends no mailbox
                        // filter.
                        _mailbox.Items.Add(new BoxChoice(null, "Alle (" + boxes.Count + " Postfächer)"));
                        foreach (var box in boxes)
                            _mailbox.Items.Add(new BoxChoice(box.Mailbox, box.Mailbox + " (" + box.Messages.ToString("N0") + ")"));
                        _mailbox.SelectedIndex = 0;
                        _mailbox.Visible = true;
                        _mailbox.Parent.Visible = true; // der Block mit der Überschrift darüber
                    }
                    // The archive counts as empty with no mailboxes or when every mailbox has zero
                    // messages. In that case no search runs, and the count label explains why.
                    empty = boxes.Count == 0 || boxes.All(b => b.Messages == 0);
                    if (empty)
                        _count.Text = "Im Archiv liegt noch keine Mail. Neue Mails erscheinen hier wenige Minuten nach dem Empfang.";
                });

            if (!IsDisposed && !empty)
                await SearchAsync();
        }

        private ArchiveQuery BuildQuery()
        {
            // The dates are cut to midnight. Offset is left out because FetchPageAsync sets it per
            // page.
            return new ArchiveQuery
            {
                Text = _query.Text,
                From = _from.Checked ? _from.Value.Date : (DateTime?)null,
                Until = _until.Checked ? _until.Value.Date : (DateTime?)null,
                Mailbox = (_mailbox.SelectedItem as BoxChoice)?.Address,
                Limit = PageSize,
            };
        }

        private async Task SearchAsync()
        {
            if (_busy)
                return;
            // A reversed range is rejected before any state is reset, so the old result stays
            // visible.
            if (_from.Checked && _until.Checked && _from.Value.Date > _until.Value.Date)
            {
                Say("„Von“ liegt nach „Bis“.", true);
                return;
            }
            // The list, the hits, the total and the preview are reset together so that offsets
            // start again at 0.
            _current = BuildQuery();
            _hits.Clear();
            _list.Items.Clear();
            _total = 0;
            ShowPreview(null);
            await LoadMoreAsync(first: true);
        }

        /// <summary>Holt die nächste Seite und hängt sie unten an.</summary>
        private async Task LoadMoreAsync(bool first)
        {
            // The first page comes from SearchAsync, which has already checked _busy itself.
            if (_busy && !first)
                return;
            await Run("Wird gesucht …", async () => { await FetchPageAsync(); });
        }

        private async Task<bool> FetchPageAsync()
        {
            if (_current == null)
                return false;
            // The offset is the number of hits already loaded. After two full pages, for example,
            // it is 200.
            _current.Offset = _hits.Count;
            var result = await _backend.Search(_current);
            if (IsDisposed)
                return false;

            _total = result.Total;
            _list.BeginUpdate();
            foreach (var hit in result.Items)
            {
                _hits.Add(hit);
                _list.Items.Add(Row(hit));
            }
            _list.EndUpdate();
            ShowCount();
            // True only if this page brought items and some are still missing. An empty page ends
            // the MarkAllAsync loop even if the reported total is higher.
            return result.Items.Count > 0 && _hits.Count < _total;
        }

        private static ListViewItem Row(ArchiveHit hit)
        {
            // Outgoing mail shows its recipients with "An:" and a muted color. Incoming mail shows
            // the sender.
            string party = hit.Outgoing ? "An: " + hit.To : hit.From;
            var item = new ListViewItem(new[]
            {
                When(hit.Date).ToString("dd.MM.yyyy HH:mm"),
                Short(party, 120),
                string.IsNullOrWhiteSpace(hit.Subject) ? "(ohne Betreff)" : Short(hit.Subject, 200),
                FormatSize(hit.Size),
                hit.HasAttachments ? "ja" : string.Empty,
            });
            // Marked and PreviewSelectedAsync read the hit back from here.
            item.Tag = hit;
            if (hit.Outgoing)
                item.ForeColor = Look.Muted;
            return item;
        }

        private void ShowCount()
        {
            // With no hits, the wording depends on whether search text was entered. For example,
            // total 250 with 100 loaded shows "100 von 250 Mails angezeigt", with numbers
            // formatted in the current culture.
            _count.Text = _total == 0
                ? (_current != null && (_current.Text ?? string.Empty).Trim().Length > 0
                    ? "Keine Mail gefunden."
                    : "Keine Mails in diesem Zeitraum.")
                : (_hits.Count == _total
                    ? _total.ToString("N0") + (_total == 1 ? " Mail" : " Mails")
                    : _hits.Count.ToString("N0") + " von " + _total.ToString("N0") + " Mails angezeigt");
            _more.Visible = _hits.Count < _total;
        }

        private async Task MarkAllAsync()
        {
            if (_busy)
                return;
            if (_total > MarkAllLimit)
            {
                Say("Mehr als " + MarkAllLimit.ToString("N0") + " Treffer. Bitte den Zeitraum oder die Suche eingrenzen.", true);
                return;
            }
            // Only loaded rows can be checked, so the remaining pages are fetched first. The
            // progress text begins with the working text, so Run clears it afterwards.
            if (_hits.Count < _total)
            {
                await Run(
                    "Alle Treffer werden geladen …",
                    async () =>
                    {
                        while (!_cancel && await FetchPageAsync())
                            Say("Alle Treffer werden geladen … " + _hits.Count.ToString("N0") + " von " + _total.ToString("N0"), false);
                    });
            }
            // This runs even if loading stopped early through cancel or an error, and then checks
            // only what was loaded.
            if (!IsDisposed)
                SetChecked(true);
        }

        private void SetChecked(bool value)
        {
            // Each Checked change raises ItemChecked and so UpdateStates. The final call refreshes
            // once more after all rows.
            _list.BeginUpdate();
            foreach (ListViewItem item in _list.Items)
                item.Checked = value;
            _list.EndUpdate();
            UpdateStates();
        }

        private List<ArchiveHit> Marked()
        {
            // Checked rows take precedence. Without any, the selected rows are used, matching the
            // count in UpdateStates.
            var marked = _list.CheckedItems.Cast<ListViewItem>().Select(i => (ArchiveHit)i.Tag).ToList();
            return marked.Count > 0 ? marked : _list.SelectedItems.Cast<ListViewItem>().Select(i => (ArchiveHit)i.Tag).ToList();
        }

        // ============================================================ vorschau

        private async Task PreviewSelectedAsync()
        {
            // With zero or several rows selected, only the buttons are refreshed, and the previous
            // preview stays.
            if (_list.SelectedItems.Count != 1)
            {
                UpdateStates();
                return;
            }
            var hit = (ArchiveHit)_list.SelectedItems[0].Tag;
            UpdateStates();
            if (hit.Id == _previewId)
                return;
            // The id is set before the await, so a response for an earlier selection fails the
            // check below and is ignored.
            _previewId = hit.Id;
            _previewHead.Text = hit.Subject + Environment.NewLine + "Wird geladen …";
            _preview.Text = string.Empty;
            try
            {
                var message = await _backend.Message(hit.Id);
                if (IsDisposed || _previewId != hit.Id)
                    return; // in der Zwischenzeit wurde anderes gewählt
                ShowPreview(message);
            }
            catch (ApiException e) when (e.TokenRejected)
            {
                Rejected(e);
            }
            catch (ApiException e)
            {
                if (!IsDisposed && _previewId == hit.Id)
                    _previewHead.Text = e.UserMessage;
            }
            catch (Exception e)
            {
                _backend.Log?.Invoke("Archiv-Vorschau: " + e);
                if (!IsDisposed && _previewId == hit.Id)
                    _previewHead.Text = "Fehler: " + e.Message;
            }
        }

        private void ShowPreview(ArchiveMessage message)
        {
            if (message == null)
            {
                // The id is reset to 0, so selecting the same mail again loads it afresh.
                _previewId = 0;
                _previewHead.Text = "Klicken Sie auf eine Mail, um sie hier anzusehen.";
                _preview.Text = string.Empty;
                return;
            }
            var head = new StringBuilder();
            head.AppendLine(string.IsNullOrWhiteSpace(message.Subject) ? "(ohne Betreff)" : message.Subject);
            head.AppendLine("Von: " + message.From);
            head.AppendLine("An: " + message.To + (string.IsNullOrWhiteSpace(message.Cc) ? string.Empty : "   Cc: " + message.Cc));
            // A missing date (0 or less) is shown as DateTime.MinValue.
            head.Append(When(message.Date).ToString("dddd, dd.MM.yyyy HH:mm"));
            head.Append("   ·   archiviert " + When(message.ArchivedAt).ToString("dd.MM.yyyy HH:mm"));
            if (message.Verified)
                head.Append("   ·   unverändert ✓");
            _previewHead.Text = head.ToString();

            var body = new StringBuilder();
            if (message.Attachments.Count > 0)
            {
                body.AppendLine("Anhänge: " + string.Join(", ", message.Attachments.Select(a => a.Name + " (" + FormatSize(a.Size) + ")")));
                body.AppendLine();
            }
            // CRLF is first turned into LF, then every LF into NewLine. This converts both kinds
            // without doubling line breaks.
            body.Append((message.Text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
            _preview.Text = body.ToString();
            // Places the caret at the start so the text is shown from its beginning.
            _preview.SelectionStart = 0;
        }

        // ========================================================= aktionen

        private async Task RestoreAsync()
        {
            var marked = Marked();
            if (marked.Count == 0 || _busy)
                return;
            var ids = marked.Select(h => h.Id).ToList();
            int done = 0;
            string folder = null;
            await Run("Wird wiederhergestellt …", async () =>
            {
                // Batches are sent one after another. Closing the form stops before the next
                // batch, not within one.
                for (int i = 0; i < ids.Count && !_cancel; i += RestoreChunk)
                {
                    var chunk = ids.Skip(i).Take(RestoreChunk).ToList();
                    var result = await _backend.Restore(chunk);
                    // A null result counts as none restored. The folder keeps the last name the
                    // backend returned.
                    done += result?.Restored ?? 0;
                    folder = result?.Folder ?? folder;
                    // Progress is shown only when there is more than one batch.
                    if (ids.Count > RestoreChunk)
                        Say("Wird wiederhergestellt … " + done.ToString("N0") + " von " + ids.Count.ToString("N0"), false);
                }
            });
            // If nothing was restored, the checks are kept and no callback is made.
            if (IsDisposed || done == 0)
                return;
            Say(done.ToString("N0") + (done == 1 ? " Mail liegt" : " Mails liegen")
                + " jetzt im Ordner „" + folder + "“ Ihres Postfachs.", false);
            SetChecked(false);
            _backend.Restored?.Invoke(done, folder);
        }

        private async Task ExportEmlAsync()
        {
            var marked = Marked();
            if (marked.Count == 0 || _busy)
                return;
            string single = null;
            string directory = null;
            // A single mail gets a save dialog with a file name from its subject. Several mails go
            // into a chosen folder.
            if (marked.Count == 1)
            {
                using (var dialog = new SaveFileDialog
                {
                    Filter = "E-Mail (*.eml)|*.eml",
                    FileName = SafeName(marked[0].Subject) + ".eml",
                    Title = "Mail speichern",
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    single = dialog.FileName;
                }
            }
            else
            {
                using (var dialog = new FolderBrowserDialog { Description = marked.Count + " Mails als EML-Dateien speichern in:" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    directory = dialog.SelectedPath;
                }
            }

            int saved = 0;
            await Run("Wird gespeichert …", async () =>
            {
                foreach (var hit in marked)
                {
                    if (_cancel)
                        break;
                    var eml = await _backend.Eml(hit.Id);
                    var destination = single
                        ?? Unique(Path.Combine(directory, When(hit.Date).ToString("yyyy-MM-dd HHmm") + " " + SafeName(hit.Subject) + ".eml"));
                    // A single target chosen in the save dialog is overwritten as the dialog
                    // allowed. Files in a folder are made unique first.
                    File.WriteAllBytes(destination, eml.Bytes());
                    saved++;
                    if (marked.Count > 1)
                        Say("Wird gespeichert … " + saved + " von " + marked.Count, false);
                }
            });
            if (!IsDisposed && saved > 0)
                Say(saved == 1 ? "Mail gespeichert." : saved + " Mails gespeichert in " + directory + ".", false);
        }

        private async Task ExportPstAsync()
        {
            var marked = Marked();
            if (marked.Count == 0 || _busy)
                return;

            string path;
            using (var dialog = new SaveFileDialog
            {
                Filter = "Outlook-Datendatei (*.pst)|*.pst",
                FileName = "GoBD-Archiv " + DateTime.Today.ToString("yyyy-MM-dd") + ".pst",
                Title = "Als PST exportieren",
                OverwritePrompt = false,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                path = dialog.FileName;
            }

            int saved = 0;
            await Run("PST-Datei wird angelegt …", async () =>
            {
                // The using block disposes the PST file even when a download fails or the loop is
                // cancelled.
                using (var pst = _backend.OpenPst(path))
                {
                    foreach (var hit in marked)
                    {
                        if (_cancel)
                            break;
                        var eml = await _backend.Eml(hit.Id);
                        pst.Add(eml.Bytes());
                        saved++;
                        Say("Wird exportiert … " + saved + " von " + marked.Count, false);
                    }
                }
            });
            if (!IsDisposed && saved > 0)
                Say(saved + (saved == 1 ? " Mail" : " Mails") + " in " + Path.GetFileName(path)
                    + " exportiert. Die Datei ist in Outlook links als „" + PstExport.DisplayName(path) + "“ geöffnet.", false);
        }

        // ================================================================ kern

        private async Task Run(string working, Func<Task> work)
        {
            // Runs one operation with the busy state and shared error handling. Exceptions do not
            // leave this method.
            UiThread.Ensure();
            _busy = true;
            UseWaitCursor = true;
            UpdateStates();
            Say(working, false);
            try
            {
                await work();
                // The status is cleared only if it still shows the working text or progress that
                // begins with it. For example, "Wird gesucht …" is trimmed to "Wird gesucht" for
                // the comparison. Messages set by the work itself remain.
                if (!IsDisposed && _status.Text.StartsWith(working.TrimEnd('…', ' '), StringComparison.Ordinal))
                    Say(null, error: true); // nur die eigene Meldung wieder ausblenden
            }
            catch (ApiException e) when (e.TokenRejected)
            {
                Rejected(e);
            }
            catch (ApiException e)
            {
                if (!IsDisposed)
                    Say(e.UserMessage);
            }
            catch (Exception e)
            {
                _backend.Log?.Invoke("GoBD-Archiv: " + e);
                if (!IsDisposed)
                    Say("Fehler: " + e.Message);
            }
            finally
            {
                // After the form is disposed, no control is touched and _busy stays set.
                if (!IsDisposed)
                {
                    _busy = false;
                    UseWaitCursor = false;
                    UpdateStates();
                }
            }
        }

        /// <summary>Meldung unten links; nur echte Fehler werden rot gezeichnet.</summary>
        private void Say(string text, bool error = true)
        {
            if (IsDisposed)
                return;
            // The default is error, so calls without a flag are drawn red. A null or empty text
            // hides the label.
            _status.ForeColor = error ? Look.Danger : Look.Ink;
            _status.Text = text ?? string.Empty;
            _status.Visible = _status.Text.Length > 0;
        }

        private void UpdateStates()
        {
            // Gehakt hat den Vorrang vor der bloßen Auswahl.
            int marked = _list.CheckedItems.Count;
            int count = marked > 0 ? marked : _list.SelectedItems.Count;
            // For example, three checked rows label the button "3 wiederherstellen".
            _restore.Text = count > 1 ? count.ToString("N0") + " wiederherstellen" : "Wiederherstellen";
            _restore.Enabled = !_busy && count > 0;
            _pst.Enabled = !_busy && count > 0;
            _eml.Enabled = !_busy && count > 0;
            _search.Enabled = !_busy;
            _more.Enabled = !_busy;
            // Marking all needs at least one hit. "Markierung aufheben" is shown only while rows
            // are checked.
            _markAll.Enabled = !_busy && _total > 0;
            _markNone.Visible = marked > 0;
        }

        private void Rejected(ApiException e)
        {
            if (IsDisposed)
                return;
            // The form is closed first. The callback then receives the exception.
            Close();
            _backend.Rejected?.Invoke(e);
        }

        // ============================================================= helfer

        private static DateTime When(long unix)
        {
            // Seconds since 1970 in UTC, converted to local time. A value of 0 or less gives
            // DateTime.MinValue.
            return unix <= 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        }

        private static string Short(string text, int max)
        {
            // Line breaks become spaces. For example, a 130-character text is cut to 120
            // characters plus "…".
            text = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }

        private static string FormatSize(long bytes)
        {
            // For example, 512 → "512 B", 2048 → "2 KB", 1572864 → "1,5 MB" in a German culture.
            if (bytes < 1024)
                return bytes + " B";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0") + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }

        private static string SafeName(string subject)
        {
            // A blank subject gives "Mail". Characters not allowed in file names become '_', and
            // the name is cut to 80 characters.
            var name = string.IsNullOrWhiteSpace(subject) ? "Mail" : subject.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Length <= 80 ? name : name.Substring(0, 80);
        }

        private static string Unique(string path)
        {
            if (!File.Exists(path))
                return path;
            var folder = Path.GetDirectoryName(path);
            var stem = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            // Counts up from 2 until a free name is found. For example, "a.eml" becomes "a
            // (2).eml", then "a (3).eml".
            for (int i = 2; ; i++)
            {
                var candidate = Path.Combine(folder, stem + " (" + i + ")" + extension);
                if (!File.Exists(candidate))
                    return candidate;
            }
        }

        /// <summary>Eintrag im Postfach-Auswahlfeld.</summary>
        private sealed class BoxChoice
        {
            /// <summary>
            /// Address is null for the "all mailboxes" entry. The ComboBox shows Text through
            /// ToString.
            /// </summary>
            public BoxChoice(string address, string text)
            {
                Address = address;
                Text = text;
            }

            public string Address { get; }
            public string Text { get; }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
