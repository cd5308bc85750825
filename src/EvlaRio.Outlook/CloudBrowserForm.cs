/*
 * A Windows Forms window over the company cloud that lists the entries of three views ("meine",
 * "firma", "geteilt") and lets the user browse folders, search, open, edit, download, upload,
 * create folders, manage versions and map the cloud as a network drive. In pick mode it instead
 * turns the marked files into share links, which the caller reads from Inserted, Password and
 * Until after a DialogResult of OK. Every server call goes through Run, which allows one operation
 * at a time using _busy and a CancellationTokenSource, shows the progress bar and turns exceptions
 * into status text. LoadAsync stores the listing and the current view, folder and query, Fill
 * redraws the list from it, and UpdateStates enables the buttons from the selection and the busy
 * flag. Each call creates a fresh ApiClient from the _client factory and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// Die Firmen-Cloud im Outlook-Design. Als Fenster zum Durchstöbern oder - aufs Verfassen-Fenster
    /// geöffnet - als Auswahl: Die markierten Dateien landen als Link im Text der E-Mail.
    /// </summary>
    internal sealed class CloudBrowserForm : Form
    {
        /// <summary>
        /// Root for downloads that are opened; OpenAsync puts each run in its own GUID subfolder
        /// below it, so files from different runs do not overwrite each other.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "EvlaRio", "Cloud");
        /// <summary>
        /// Factories are called once per operation, so each call gets its own client, which is
        /// disposed by a using block.
        /// </summary>
        private readonly Func<ApiClient> _client;
        /// <summary>
        /// May return null; CreateLinksAsync then allows links, uses 14 days and sets no password.
        /// </summary>
        private readonly Func<CloudAddinInfo> _info;
        private readonly Action<string> _log;
        private readonly Action _portal;
        /// <summary>
        /// Pick mode: no minimize button or taskbar entry, CanUpload is always false, and
        /// activating a file inserts it instead of opening it.
        /// </summary>
        private readonly bool _pick;
        /// <summary>
        /// May be null; then the Edit button is left out, nothing is marked read-only on open, and
        /// locks are never shown as the user's own.
        /// </summary>
        private readonly CloudEditor _editor;

        /// <summary>
        /// Views, ViewNames and _viewButtons are parallel arrays; index i of each belongs to the
        /// same view.
        /// </summary>
        private static readonly string[] Views = { "meine", "firma", "geteilt" };
        private static readonly string[] ViewNames = { "Meine Dateien", "Firmenordner", "Mit mir geteilt" };
        private readonly Button[] _viewButtons = new Button[Views.Length];
        /// <summary>
        /// Key of the current view; LoadAsync may replace it with the view the server reports.
        /// </summary>
        private string _view = "meine";
        /// <summary>
        /// Folder shown in the current view; 0 stands for the view's root and is also set while
        /// search results are shown.
        /// </summary>
        private long _folderId;
        /// <summary>
        /// Null while browsing folders; a non-null value means the list shows search results, which
        /// blocks uploads and makes "Nach oben" leave the search.
        /// </summary>
        private string _query;
        private readonly TextBox _search = new TextBox { Width = 260 };
        private readonly Button _up = Look.Plain("⬆ Nach oben");
        private readonly Label _crumbs = new Label
        {
            AutoSize = true, Font = Look.CardTitleFont(),
            ForeColor = Look.Ink, Margin = new Padding(8, 8, 0, 0),
        };
        private readonly ListView _list = new ListView
        {
            View = View.Details, FullRowSelect = true, HideSelection = false,
            MultiSelect = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, AllowDrop = true,
        };
        /// <summary>
        /// Maximum 1000 lets SetBar turn a fraction into per-mille, e.g. 0.25 becomes 250.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar
        {
            Width = 180, Height = 14, Maximum = 1000, Visible = false,
            Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 10, 0),
        };
        private readonly Label _status = new Label
        {
            AutoSize = true, MaximumSize = new Size(420, 0),
            Anchor = AnchorStyles.Left, Margin = Padding.Empty,
        };
        private readonly Button _open = Look.Plain("Öffnen");
        private readonly Button _edit = Look.Plain("Bearbeiten");
        private readonly Button _save = Look.Plain("Speichern unter …");
        private readonly Button _link = Look.Plain("Link kopieren");
        private readonly Button _upload = Look.Plain("Hochladen …");
        private readonly Button _folder = Look.Plain("Neuer Ordner");
        private readonly Button _web = Look.Plain("Im Portal");
        private readonly Button _versions = Look.Plain("Versionen …");
        private readonly Button _drive = Look.Plain("Als Laufwerk verbinden");
        private readonly Button _insert = Look.Primary("Als Link einfügen");
        private readonly Button _close;
        /// <summary>
        /// Stays null until the first load succeeds; CanUpload, UpAsync, UpdateStates and the
        /// editor's reload handler treat null as "nothing loaded".
        /// </summary>
        private CloudListing _listing;
        /// <summary>
        /// Set and cleared only by Run, together with _running.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Non-null only while Run is awaiting work; the close button and FormClosing then cancel
        /// it instead of closing the window.
        /// </summary>
        private CancellationTokenSource _running;

        /// <summary>Die neuen Links, nur im Auswahlmodus.</summary>
        public List<SharedFile> Inserted { get; } = new List<SharedFile>();
        /// <summary>
        /// Set by each CreateLinksAsync call; null when the company does not require passwords.
        /// </summary>
        public string Password { get; private set; }
        /// <summary>
        /// Expiry date of the last link created in that call.
        /// </summary>
        public DateTime Until { get; private set; }

        public CloudBrowserForm(Func<ApiClient> client, Func<CloudAddinInfo> info,
                                Action<string> log, Action portal, bool pick, CloudEditor editor)
        {
            _editor = editor;
            _client = client;
            _info = info;
            _log = log;
            _portal = portal;
            _pick = pick;
            Look.Setup(this, "Firmen-Cloud", Icons.Cloud(32));
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = !pick;
            ShowInTaskbar = !pick;
            // The window is placed on the screen under the mouse pointer, not on the main screen.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // The minimum size is capped at the working area so the window still fits on small
            // screens.
            MinimumSize = new Size(Math.Min(760, area.Width), Math.Min(480, area.Height));
            StartPosition = FormStartPosition.Manual;
            // 60 % of the width and 70 % of the height, but at least the minimum, then centred: a
            // 1920×1040 working area gives 1152×728 at offset (384, 156).
            var size = new Size(Math.Max(MinimumSize.Width, area.Width * 6 / 10),
                                Math.Max(MinimumSize.Height, area.Height * 7 / 10));
            Bounds = new Rectangle(area.Left + (area.Width - size.Width) / 2,
                area.Top + (area.Height - size.Height) / 2, size.Width, size.Height);

            // Oben eingedockt wird bottom-up gestapelt: Der zuletzt angedockte Streifen bleibt an
            // der Kante, darum kommt zuerst die Ansichtsleiste und ganz oben die Kopfzeile.
            var header = Look.Header("Firmen-Cloud",
                pick
                    ? "Markieren Sie eine oder mehrere Dateien und klicken Sie auf „Als Link einfügen“. " +
                      "Der Empfänger lädt sie über den Link herunter."
                    : "Ihre Dateien und die Ordner Ihrer Firma, verschlüsselt in Deutschland gespeichert. " +
                      "Dateien zum Hochladen einfach hierher ziehen.",
                Icons.Cloud(32), width: 900, buttons: Array.Empty<Control>());
            header.Dock = DockStyle.Top;

            var views = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Padding = new Padding(16, 12, 16, 4), BackColor = Look.Page,
            };
            for (var i = 0; i < Views.Length; i++)
            {
                // Copied into a local so that each click handler captures its own view key and not
                // the shared loop counter.
                var view = Views[i];
                var button = Look.Plain(ViewNames[i]);
                button.Margin = new Padding(0, 0, 6, 6);
                // Switching views leaves any search and starts at the root (folder 0) of that
                // view.
                button.Click += async (s, e) => { _query = null; _search.Text = string.Empty; await LoadAsync(view, 0); };
                _viewButtons[i] = button;
                views.Controls.Add(button);
            }
            Look.Cue(_search, "Suchen (Enter)");
            _search.Margin = new Padding(14, 4, 0, 6);
            views.Controls.Add(_search);
            // Mapping a drive is offered only in browse mode.
            if (!pick)
            {
                _drive.Margin = new Padding(14, 0, 0, 6);
                views.Controls.Add(_drive);
            }

            var crumbs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = false,
                Padding = new Padding(16, 0, 16, 6), BackColor = Look.Page,
            };
            _up.Margin = new Padding(0);
            crumbs.Controls.Add(_up);
            crumbs.Controls.Add(_crumbs);

            _list.Columns.Add("Name", 380);
            _list.Columns.Add("Größe", 90, HorizontalAlignment.Right);
            _list.Columns.Add("Geändert", 130);
            _list.Columns.Add("Ort", 260);
            var icons = new ImageList { ImageSize = new Size(Dpi.S(16), Dpi.S(16)), ColorDepth = ColorDepth.Depth32Bit };
            icons.Images.Add("folder", FolderIcon(Dpi.S(16)));
            icons.Images.Add("file", FileIcon(Dpi.S(16)));
            _list.SmallImageList = icons;
            // Der Rahmen zeichnet sich der Panel-Hintergrund selbst, so bleibt die Liste flach.
            var frame = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Look.Line };
            frame.Controls.Add(_list);
            var listing = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 8), BackColor = Look.Page };
            listing.Controls.Add(frame);

            var status = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false,
                Padding = new Padding(16, 2, 16, 8), BackColor = Look.Page,
            };
            status.Controls.Add(_bar);
            status.Controls.Add(_status);

            // In pick mode, closing means cancelling the selection, so the button label follows
            // the mode.
            _close = Look.Plain(pick ? "Abbrechen" : "Schließen");
            // Pick mode shows only Insert and Close; in browse mode the Edit button appears only
            // when an editor exists.
            var buttons = pick
                ? new[] { _insert, _close }
                : _editor != null
                    ? new[] { _open, _edit, _versions, _save, _link, _upload, _folder, _web, _close }
                    : new[] { _open, _versions, _save, _link, _upload, _folder, _web, _close };
            var footer = Look.Footer(null, buttons);
            footer.Dock = DockStyle.Bottom;

            // The Fill panel is added first so docking gives it whatever the top and bottom strips
            // leave; at the bottom, the footer is added last and so sits at the edge, with the
            // status line just above it.
            Controls.Add(listing);
            Controls.Add(crumbs);
            Controls.Add(views);
            Controls.Add(header);
            Controls.Add(status);
            Controls.Add(footer);

            // The status label's maximum width depends on the client width, so it is recomputed on
            // every resize.
            Resize += (s, e) => FitStatus();
            FitStatus();

            if (_editor != null)
            {
                // Reloads the list when the editor reports a change, e.g. a lock taken or
                // released, so that lock labels stay current.
                EventHandler changed = (s, e) =>
                {
                    if (IsDisposed || !IsHandleCreated) return;
                    // BeginInvoke posts the reload onto the form's UI thread, whichever thread
                    // raises Changed; the guards skip it once the form is gone or has no handle.
                    BeginInvoke(new Action(async () =>
                    {
                        // Skipped while another operation runs or before the first listing, since
                        // Run would refuse it anyway.
                        if (_busy || _listing == null || IsDisposed) return;
                        // Outside a search this reloads the current folder; during a search it
                        // reruns the search from folder 0.
                        await LoadAsync(_view, _query == null ? _folderId : 0);
                    }));
                };
                _editor.Changed += changed;
                // Unsubscribing on close keeps the editor from calling into a disposed form.
                FormClosed += (s, e) => _editor.Changed -= changed;
            }

            CancelButton = _close;
            // As the CancelButton this also handles Esc: during an operation it only cancels, and
            // the window stays open.
            _close.Click += (s, e) => { if (_running != null) _running.Cancel(); else Close(); };
            _up.Click += async (s, e) => await UpAsync();
            _search.KeyDown += async (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true;
                // An empty or blank search box returns to browsing the current folder; otherwise
                // the search starts from folder 0.
                _query = string.IsNullOrWhiteSpace(_search.Text) ? null : _search.Text.Trim();
                await LoadAsync(_view, _query == null ? _folderId : 0);
            };
            _list.SelectedIndexChanged += (s, e) => UpdateStates();
            _list.DoubleClick += async (s, e) => await ActivateAsync();
            _list.KeyDown += async (s, e) =>
            {
                // Enter acts like a double click and Backspace goes up one level; Handled stops
                // the list's own key handling.
                if (e.KeyCode == Keys.Return) { e.Handled = true; await ActivateAsync(); }
                else if (e.KeyCode == Keys.Back) { e.Handled = true; await UpAsync(); }
            };
            // The drop is offered only where an upload would be allowed and the data holds files
            // from the shell.
            _list.DragEnter += (s, e) =>
                e.Effect = CanUpload && e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
            _list.DragDrop += async (s, e) =>
            {
                // Dropped directories are filtered out later in UploadAsync.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await UploadAsync(paths);
            };
            _open.Click += async (s, e) => await OpenAsync();
            _edit.Click += async (s, e) => await EditAsync();
            _save.Click += async (s, e) => await SaveAsync();
            _link.Click += async (s, e) => await CopyLinkAsync();
            _upload.Click += async (s, e) =>
            {
                using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Dateien in die Firmen-Cloud hochladen" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) await UploadAsync(dialog.FileNames);
                }
            };
            _folder.Click += async (s, e) => await NewFolderAsync();
            _web.Click += (s, e) => _portal();
            _versions.Click += async (s, e) => await VersionsAsync();
            _drive.Click += async (s, e) => await DriveAsync();
            _insert.Click += async (s, e) => await InsertAsync();

            // Läuft gerade ein Vorgang, darf das Fenster nicht einfach geschlossen werden.
            FormClosing += (s, e) =>
            {
                // With nothing running the window closes normally; otherwise the close is refused
                // and the operation is cancelled, so the user has to close again once Run has
                // finished.
                if (_running == null) return;
                _running.Cancel();
                e.Cancel = true;
            };
            // The first load waits for Shown, so the handle and the status line already exist when
            // Run updates them.
            Shown += async (s, e) => await LoadAsync("meine", 0);
            // Nothing is selected or loaded yet, so this disables nearly every action.
            UpdateStates();
        }

        // ------------------------------------------------------------------ Daten ---

        private List<CloudEntry> Selected =>
            _list.SelectedItems.Cast<ListViewItem>().Select(i => (CloudEntry)i.Tag).ToList();

        /// <summary>
        /// Loads one folder, or search results when _query is set, so callers must set or clear
        /// _query before calling. If Run is busy the call does nothing, and on failure the previous
        /// listing and position stay as they were.
        /// </summary>
        private async Task LoadAsync(string view, long folder)
        {
            await Run("Wird geladen …", async ct =>
            {
                CloudListing listing;
                using (var client = _client()) listing = await client.CloudListAsync(view, folder, _query, ct);
                // The window may have been closed while the request was awaited.
                if (IsDisposed) return;
                _listing = listing;
                // The view the server reports replaces the requested one only while browsing;
                // during a search the requested view is kept.
                _view = _query == null && !string.IsNullOrEmpty(listing.View) ? listing.View : view;
                // After a search _folderId is 0, so leaving the search with UpAsync returns to the
                // view's root rather than to the folder where the search started.
                _folderId = _query == null ? folder : 0;
                Fill();
            });
        }

        /// <summary>
        /// Rebuilds the list, breadcrumb text, view button fonts and empty-folder hint from
        /// _listing; each row keeps its CloudEntry in Tag, which Selected reads back.
        /// </summary>
        private void Fill()
        {
            // BeginUpdate/EndUpdate stop the list from redrawing once for each added row.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var entry in _listing.Items)
            {
                // A lock by the user (compared case-insensitively with the editor's Me) is
                // labelled as their own; without an editor Me is null, so every lock names the
                // other person.
                var lockedBy = string.IsNullOrEmpty(entry.LockedBy) ? null
                    : string.Equals(entry.LockedBy, _editor?.Me, StringComparison.OrdinalIgnoreCase)
                        ? "wird von Ihnen bearbeitet"
                        : "wird bearbeitet von " + entry.LockedBy;
                var item = new ListViewItem(entry.Name + (lockedBy != null ? "   (" + lockedBy + ")" : string.Empty),
                    entry.IsFolder ? "folder" : "file") { Tag = entry };
                // Folders have no size column.
                item.SubItems.Add(entry.IsFolder ? string.Empty : CloudAttachments.Size(entry.Size));
                // UpdatedAt is Unix seconds; 0 or less leaves the column blank.
                item.SubItems.Add(entry.UpdatedAt > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(entry.UpdatedAt).LocalDateTime.ToString("dd.MM.yyyy HH:mm")
                    : string.Empty);
                item.SubItems.Add(entry.Path ?? string.Empty);
                // Infected entries are shown in the danger colour; entries still being scanned and
                // locked entries are greyed out.
                if (entry.Scan == "infiziert") item.ForeColor = Look.Danger;
                else if (entry.Scan == "pruefen" || lockedBy != null) item.ForeColor = Look.Muted;
                _list.Items.Add(item);
            }
            _list.EndUpdate();

            // An unknown view key gives IndexOf −1, which Math.Max turns into index 0, "Meine
            // Dateien".
            var origin = ViewNames[Math.Max(0, Array.IndexOf(Views, _view))];
            // While browsing, e.g. view "firma" with crumbs A and B shows "Firmenordner  ›  A  ›
            // B"; in search mode it shows the query and the hit count instead.
            _crumbs.Text = _query != null
                ? "Suche: „" + _query + "“ (" + _listing.Items.Count + " Treffer)"
                : origin + string.Concat(_listing.Crumbs.Select(c => "  ›  " + c.Name));
            // The current view's button is bold, but none is bold during a search, since results
            // are not tied to a folder.
            for (var i = 0; i < Views.Length; i++)
                _viewButtons[i].Font = new Font(_viewButtons[i].Font,
                    Views[i] == _view && _query == null ? FontStyle.Bold : FontStyle.Regular);

            // Successful loads always set the status line, which clears any earlier message;
            // callers that report something afterwards must call Say after LoadAsync.
            if (_listing.Items.Count == 0) Say(_query != null ? "Nichts gefunden."
                 : CanUpload ? "Der Ordner ist leer. Ziehen Sie Dateien hierher." : "Der Ordner ist leer.");
            else Say(null);
            UpdateStates();
        }

        /// <summary>
        /// Leaves search mode first; otherwise it goes to the parent, treating the last crumb as
        /// the current folder. With crumbs [A(5), B(9)] it loads 5; with a single crumb it loads
        /// the root, 0; with no crumbs it stays where it is.
        /// </summary>
        private async Task UpAsync()
        {
            if (_query != null) { _query = null; _search.Text = string.Empty; await LoadAsync(_view, _folderId); return; }
            var crumbs = _listing?.Crumbs ?? new List<CloudCrumb>();
            if (crumbs.Count == 0) return;
            await LoadAsync(_view, crumbs.Count >= 2 ? crumbs[crumbs.Count - 2].Id : 0);
        }

        /// <summary>
        /// Acts only on exactly one marked entry: folders are entered (leaving any search), and
        /// files are inserted in pick mode or opened otherwise.
        /// </summary>
        private async Task ActivateAsync()
        {
            var items = Selected;
            if (items.Count != 1) return;
            var entry = items[0];
            if (entry.IsFolder) { _query = null; _search.Text = string.Empty; await LoadAsync(_view, entry.Id); }
            else if (_pick) await InsertAsync();
            else await OpenAsync();
        }

        /// <summary>
        /// Opens at most 10 marked files; folders are skipped. Each file is downloaded into a
        /// shared fresh temp folder and started with its associated program through the shell.
        /// </summary>
        private async Task OpenAsync()
        {
            var files = Selected.Where(e => !e.IsFolder).Take(10).ToList();
            if (files.Count == 0) return;
            await Run("Wird geladen …", async ct =>
            {
                var dir = Path.Combine(_temp, "Öffnen", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                foreach (var entry in files)
                {
                    // Safe strips characters Windows forbids in file names, since cloud names may
                    // contain them.
                    var path = Path.Combine(dir, Safe(entry.Name));
                    using (var client = _client()) await client.CloudDownloadAsync(entry.Id, path, Progress(), ct);
                    // Bearbeitbare Formate gehen nur über Bearbeiten, das Öffnen bleibt gesperrt-fest.
                    if (_editor != null && CloudEditing.IsEditable(entry.Name))
                        File.SetAttributes(path, FileAttributes.ReadOnly);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                }
                // The hint about read-only is shown only for a single editable file; several files
                // get a plain count.
                var editable = _editor != null && files.Count == 1 && CloudEditing.IsEditable(files[0].Name);
                Say(files.Count != 1 ? files.Count + " Dateien geöffnet."
                    : editable ? "„" + files[0].Name + "“ schreibgeschützt geöffnet. Zum Ändern „Bearbeiten“ wählen."
                    : "„" + files[0].Name + "“ geöffnet. Änderungen bitte über „Hochladen“ wieder speichern.");
            });
        }

        /// <summary>
        /// The editor reports failure as a returned message, not as an exception; Run returning
        /// false means busy, cancelled or failed, and Run has already reported that.
        /// </summary>
        private async Task EditAsync()
        {
            var items = Selected;
            if (_editor == null || items.Count != 1) return;
            var entry = items[0];
            string error = null;
            if (!await Run("Wird zum Bearbeiten geöffnet …",
                    async ct => error = await _editor.StartAsync(entry))) return;
            if (error != null) Say(error, error: true);
            else
            {
                // Reloaded so that the new lock appears in the list; the message follows the
                // reload because Fill overwrites the status line.
                await LoadAsync(_view, _folderId);
                Say("„" + entry.Name + "“ ist zum Bearbeiten geöffnet und für Kollegen gesperrt. "
                    + "Jedes Speichern legt die neue Fassung in der Firmen-Cloud ab; nach dem Schließen ist die Datei wieder frei.");
            }
        }

        /// <summary>
        /// Dialogs are shown before Run, so cancelling a dialog never marks the window busy. One
        /// file goes to the exact path chosen; several go into a chosen folder under their
        /// sanitised names.
        /// </summary>
        private async Task SaveAsync()
        {
            var files = Selected.Where(e => !e.IsFolder).ToList();
            if (files.Count == 0) return;
            string target;
            if (files.Count == 1)
            {
                using (var dialog = new SaveFileDialog { FileName = files[0].Name, Title = "Datei speichern" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    target = dialog.FileName;
                }
            }
            else
            {
                using (var dialog = new FolderBrowserDialog { Description = "Ordner für die " + files.Count + " Dateien wählen" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    target = dialog.SelectedPath;
                }
            }
            await Run("Wird gespeichert …", async ct =>
            {
                foreach (var entry in files)
                {
                    var path = files.Count == 1 ? target : Path.Combine(target, Safe(entry.Name));
                    using (var client = _client()) await client.CloudDownloadAsync(entry.Id, path, Progress(), ct);
                }
                Say(files.Count == 1 ? "Gespeichert." : files.Count + " Dateien gespeichert.");
            });
        }

        /// <summary>
        /// Uploads local files into the current folder, with overall progress weighted by size.
        /// Paths that are not existing files, such as dropped directories, are dropped; if none
        /// remain, an error is shown.
        /// </summary>
        private async Task UploadAsync(IEnumerable<string> paths)
        {
            if (!CanUpload) { Say("Hier dürfen Sie keine Dateien ablegen.", error: true); return; }
            var files = paths.Where(File.Exists).ToList();
            if (files.Count == 0) { Say("Ordner lassen sich hier nicht hochladen, bitte im Kundenportal.", error: true); return; }
            // Target folder and view are captured before the upload starts; in "geteilt" the
            // upload goes to "meine" with the current folder id.
            var folder = _folderId;
            var view = _view == "geteilt" ? "meine" : _view;
            if (!await Run("Wird hochgeladen …", async ct =>
            {
                // Overall progress is bytes done plus the share of the current file, divided by
                // total: files of 100 and 300 bytes, halfway through the second, give (100 +
                // 0.5·300)/400 = 0.625, so the bar shows 625. Math.Max(1, …) avoids dividing by
                // zero when all files are empty.
                var total = Math.Max(1L, files.Sum(f => new FileInfo(f).Length));
                var done = 0L;
                using (var client = _client())
                    foreach (var file in files)
                    {
                        var length = new FileInfo(file).Length;
                        // Copied so each progress callback keeps its own file's offset; done has
                        // already grown by the time late callbacks run.
                        var before = done;
                        var progress = new Progress<double>(p => SetBar((before + p * length) / total));
                        await client.CloudUploadAsync(file, Path.GetFileName(file), view, folder, progress, ct);
                        done += length;
                    }
                _log("Firmen-Cloud: " + files.Count + " Datei(en) hochgeladen");
            })) return;
            // Reload first, then report, because Fill resets the status text.
            await LoadAsync(_view, _folderId);
            Say(files.Count == 1 ? "„" + Path.GetFileName(files[0]) + "“ hochgeladen." : files.Count + " Dateien hochgeladen.");
        }

        /// <summary>
        /// Asks for a name in a small modal dialog and creates the folder in the current folder; a
        /// blank name or Cancel does nothing, and "geteilt" maps to "meine" as in uploads.
        /// </summary>
        private async Task NewFolderAsync()
        {
            if (!CanUpload) return;
            string name;
            using (var dialog = new Form())
            {
                Look.Dialog(dialog, "Neuer Ordner", Icons.Cloud(32));
                var box = new TextBox { Width = 300 };
                var ok = Look.Primary("Anlegen");
                ok.DialogResult = DialogResult.OK;
                var cancel = Look.Plain("Abbrechen");
                cancel.DialogResult = DialogResult.Cancel;
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                Look.Compose(dialog, Look.Header("Neuer Ordner", null, Icons.Cloud(32), width: 340, buttons: Array.Empty<Control>()),
                    Look.Body(Look.Field("Name", box)), Look.Footer(null, ok, cancel));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                name = box.Text.Trim();
            }
            if (name.Length == 0) return;
            var view = _view == "geteilt" ? "meine" : _view;
            if (await Run("Wird angelegt …", async ct =>
            {
                // _folderId is read when the lambda runs, i.e. at the start of Run, before any
                // other load could change it.
                using (var client = _client()) await client.CloudCreateFolderAsync(view, _folderId, name, ct);
            })) await LoadAsync(_view, _folderId);
        }

        /// <summary>
        /// Loads the version list of one file and shows it in a modal dialog whose buttons save or
        /// restore a selected older version. The current version and infected versions can be
        /// neither saved nor restored, and restoring also needs the server's CanRestore.
        /// </summary>
        private async Task VersionsAsync()
        {
            var items = Selected;
            if (items.Count != 1 || items[0].IsFolder) return;
            var entry = items[0];
            CloudVersionList versions = null;
            if (!await Run("Versionen werden geladen …", async ct =>
            {
                using (var client = _client()) versions = await client.CloudVersionsAsync(entry.Id, ct);
            })) return;
            // Clears the loading message once the list has arrived.
            Say(null);

            using (var form = new Form())
            {
                Look.Dialog(form, "Versionen", Icons.Cloud(32));
                var list = new ListView
                {
                    View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                    Width = Dpi.S(560), Height = Dpi.S(260), BorderStyle = BorderStyle.FixedSingle,
                };
                list.Columns.Add("Fassung", Dpi.S(170));
                list.Columns.Add("Gespeichert von", Dpi.S(220));
                list.Columns.Add("Größe", Dpi.S(90), HorizontalAlignment.Right);
                foreach (var v in versions.Versions)
                {
                    var when = DateTimeOffset.FromUnixTimeSeconds(v.At).LocalDateTime.ToString("dd.MM.yyyy HH:mm");
                    var row = new ListViewItem(v.Current ? "Aktuell (" + when + ")" : when) { Tag = v };
                    row.SubItems.Add(v.By ?? string.Empty);
                    row.SubItems.Add(CloudAttachments.Size(v.Size));
                    if (v.Current) row.Font = new Font(list.Font, FontStyle.Bold);
                    if (v.Scan == "infiziert") row.ForeColor = Look.Danger;
                    list.Items.Add(row);
                }
                var save = Look.Plain("Speichern unter …");
                var restore = Look.Primary("Wiederherstellen");
                var close = Look.Plain("Schließen");
                close.DialogResult = DialogResult.Cancel;
                form.CancelButton = close;
                // Recomputes the two buttons from the single selected version; with no selection
                // both stay disabled.
                Action refresh = () =>
                {
                    var selected = list.SelectedItems.Count == 1 ? (CloudVersion)list.SelectedItems[0].Tag : null;
                    save.Enabled = selected != null && !selected.Current && selected.Scan != "infiziert";
                    restore.Enabled = selected != null && !selected.Current && versions.CanRestore
                                      && selected.Scan != "infiziert";
                };
                list.SelectedIndexChanged += (s, e) => refresh();
                refresh();
                save.Click += async (s, e) =>
                {
                    var selected = list.SelectedItems.Count == 1 ? (CloudVersion)list.SelectedItems[0].Tag : null;
                    if (selected == null) return;
                    var extension = Path.GetExtension(entry.Name);
                    // Suggests "Name (Version yyyy-MM-dd HH-mm).ext", keeping the original
                    // extension; the time uses hyphens, which are valid in file names, and Safe
                    // cleans the rest.
                    var suggested = Path.GetFileNameWithoutExtension(entry.Name)
                                    + " (Version " + DateTimeOffset.FromUnixTimeSeconds(selected.At).LocalDateTime.ToString("yyyy-MM-dd HH-mm") + ")"
                                    + extension;
                    using (var dialog = new SaveFileDialog { FileName = Safe(suggested), Title = "Frühere Fassung speichern" })
                    {
                        if (dialog.ShowDialog(form) != DialogResult.OK) return;
                        // The dialog is closed before downloading, so progress and errors appear
                        // in the main window's status line.
                        form.Close();
                        await Run("Wird gespeichert …", async ct =>
                        {
                            using (var client = _client()) await client.CloudVersionDownloadAsync(selected.Id, dialog.FileName, Progress(), ct);
                            Say("Frühere Fassung gespeichert: " + dialog.FileName);
                        });
                    }
                };
                restore.Click += async (s, e) =>
                {
                    var selected = list.SelectedItems.Count == 1 ? (CloudVersion)list.SelectedItems[0].Tag : null;
                    if (selected == null) return;
                    // Closes the dialog first, then restores; the list reloads after success, and
                    // the message is set after the reload for the same reason as in UploadAsync.
                    form.Close();
                    if (!await Run("Wird wiederhergestellt …", async ct =>
                    {
                        using (var client = _client()) await client.CloudRestoreVersionAsync(selected.Id, ct);
                    })) return;
                    await LoadAsync(_view, _folderId);
                    Say("Die Fassung vom " + DateTimeOffset.FromUnixTimeSeconds(selected.At).LocalDateTime.ToString("dd.MM.yyyy HH:mm")
                        + " ist wieder aktuell. Die bisherige bleibt als Version erhalten.");
                };
                // Retention limits come from the server's version list, not from fixed values.
                var hint = "Bei jedem Speichern bleibt die vorige Fassung erhalten (bis zu " + versions.Max
                           + ", " + versions.KeepDays + " Tage). Mehrere Speichervorgänge derselben Person "
                           + "innerhalb von 10 Minuten zählen als eine Fassung.";
                Look.Compose(form, Look.Header("Versionen von „" + entry.Name + "“", hint,
                        Icons.Cloud(32), width: 560, buttons: Array.Empty<Control>()),
                    Look.Body(list), Look.Footer(null, restore, save, close));
                form.ShowDialog(this);
            }
        }

        /// <summary>Verbindet die gewählte Firmen-Cloud als Netzlaufwerk, auch nach dem Neustart.</summary>
        private async Task DriveAsync()
        {
            // The client is used only to read the server address and is disposed right away.
            Uri server;
            using (var client = _client()) server = client.BaseUri;
            // If a drive for this server is already mapped, Explorer is opened on it instead of
            // mapping a second one.
            var existing = NetDrive.Find(server);
            if (existing != null)
            {
                Explore(existing.Value);
                Say("Die Firmen-Cloud ist schon als Laufwerk " + existing + ": verbunden.");
                return;
            }
            // A null letter means FreeLetter found no unused letter among those already taken.
            var letter = CloudDrive.FreeLetter(NetDrive.UsedLetters());
            if (letter == null) { Say("Es ist kein Laufwerksbuchstabe mehr frei.", error: true); return; }

            string error = null;
            if (!await Run("Laufwerk wird eingerichtet …", async ct =>
            {
                CloudDriveAccess access;
                using (var client = _client()) access = await client.CloudDriveAsync(Environment.MachineName, ct);
                // NetDrive.Connect is synchronous and reports failure as a returned string, so it
                // runs on the thread pool to keep the UI responsive; the cancellation token does
                // not reach it.
                error = await Task.Run(() => NetDrive.Connect(server, letter.Value, access.User, access.Password));
                _log(error == null ? "Firmen-Cloud als Laufwerk " + letter + ": verbunden"
                                   : "Firmen-Cloud-Laufwerk: " + error);
            })) return;
            // Run returning true only means no exception occurred; a connect failure arrives here
            // as the error text.
            if (error != null) { Say(error, error: true); return; }
            Explore(letter.Value);
            Say("Die Firmen-Cloud ist jetzt Laufwerk " + letter + ": im Explorer und verbindet sich nach dem Neustart von selbst. "
                + "Windows überträgt dort Dateien bis 50 MB, größere bitte hier hochladen.");
        }

        /// <summary>
        /// Opens Explorer at the root of the drive; any failure to start it is ignored, since the
        /// status line already reports the mapping.
        /// </summary>
        private static void Explore(char letter)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", letter + ":\\") { UseShellExecute = true }); }
            catch (Exception) { }
        }

        // ------------------------------------------------------- Link, der im Mail-Text landet ---

        private async Task CopyLinkAsync()
        {
            // Exactly one entry, which may also be a folder; the link is copied, shown in the
            // status line with its expiry, and the password, if any, is shown in a separate
            // window.
            var items = Selected;
            if (items.Count != 1) return;
            var links = await CreateLinksAsync(items);
            if (links == null) return;
            // Clipboard errors, e.g. when another program holds it, are ignored; the URL stays
            // visible in the status line.
            try { Clipboard.SetText(links[0].Url); } catch (Exception) { }
            Say("Link kopiert, gültig bis " + Until.ToString("dd.MM.yyyy") + ": " + links[0].Url);
            if (Password != null) CloudForm.ShowPassword(Password, false);
        }

        private async Task InsertAsync()
        {
            // Folders are ignored; the caller gets the links through Inserted together with
            // Password and Until after DialogResult OK.
            var files = Selected.Where(e => !e.IsFolder).ToList();
            if (files.Count == 0) { Say("Bitte eine oder mehrere Dateien markieren.", error: true); return; }
            var links = await CreateLinksAsync(files);
            if (links == null) return;
            Inserted.AddRange(links);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Ein Passwort gilt für alle Links dieses einen Vorgangs.
        /// </summary>
        private async Task<List<SharedFile>> CreateLinksAsync(List<CloudEntry> entries)
        {
            // Returns one link per entry, in order, or null when links are switched off or the
            // operation fails; links made before a failure are not returned.
            var info = _info();
            if (info != null && !info.LinksAllowed)
            {
                Say("Links nach außen sind für Ihre Firma ausgeschaltet.", error: true);
                return null;
            }
            // LinkDays of 0 or less, or no info at all, falls back to 14 days.
            var days = info?.LinkDays > 0 ? info.LinkDays : 14;
            // One password is generated before the loop and passed with every link of this call.
            Password = info != null && info.PasswordRequired ? CloudAttachments.NewPassword() : null;
            var result = new List<SharedFile>();
            if (!await Run("Link wird erstellt …", async ct =>
            {
                using (var client = _client())
                    foreach (var entry in entries)
                    {
                        var link = await client.CloudLinkAsync(entry.Id, days, Password, false, ct);
                        // Until is overwritten for each link, so the last link's server expiry
                        // wins; without one it is today plus days.
                        Until = link.Expires > 0
                            ? DateTimeOffset.FromUnixTimeSeconds(link.Expires).LocalDateTime.Date
                            : DateTime.Today.AddDays(days);
                        result.Add(new SharedFile { Name = entry.Name, Size = entry.Size, Url = link.Url });
                    }
            })) return null;
            return result;
        }

        // ------------------------------------------------------------------- Was läuft offen ---

        private async Task<bool> Run(string text, Func<CancellationToken, Task> work)
        {
            // Must be called on the UI thread. Returns true only when work completed; a second
            // call while one runs returns false at once without queuing, so callers simply do
            // nothing.
            UiThread.Ensure();
            if (_busy) return false;
            _busy = true;
            _running = new CancellationTokenSource();
            UpdateStates();
            Say(text);
            SetBar(0);
            _bar.Visible = true;
            FitStatus();
            try
            {
                // The token is cancelled by the close button or by closing the window.
                await work(_running.Token);
                return true;
            }
            catch (OperationCanceledException) { Say("Abgebrochen.", error: true); }
            catch (ApiException exception) { _log("Firmen-Cloud: " + exception.Message); Say(exception.Message, error: true); }
            catch (Exception exception)
            {
                _log("Firmen-Cloud: " + exception);
                Say("Fehler: " + exception.Message, error: true);
            }
            finally
            {
                // Cleanup runs even if the window was disposed meanwhile; only the control updates
                // are skipped then.
                _running.Dispose();
                _running = null;
                _busy = false;
                if (!IsDisposed)
                {
                    _bar.Visible = false;
                    FitStatus();
                    UpdateStates();
                }
            }
            return false;
        }

        /// <summary>
        /// Progress&lt;T&gt; posts to the synchronisation context captured when it is created, so
        /// creating it on the UI thread keeps SetBar there.
        /// </summary>
        private IProgress<double> Progress() => new Progress<double>(SetBar);

        /// <summary>
        /// Width left for the status text: client width minus padding and, while visible, bar width
        /// plus margin, at least 200. With a width of 900, Dpi.S(32) = 32 and the bar shown: 900 −
        /// 32 − 190 = 678.
        /// </summary>
        private void FitStatus() =>
            _status.MaximumSize = new Size(Math.Max(200,
                ClientSize.Width - Dpi.S(32) - (_bar.Visible ? _bar.Width + _bar.Margin.Horizontal : 0)), 0);

        /// <summary>
        /// Clamps to 0…1000, so 1.2 gives 1000 and negative values give 0.
        /// </summary>
        private void SetBar(double p)
        {
            if (!IsDisposed) _bar.Value = Math.Max(0, Math.Min(_bar.Maximum, (int)(p * _bar.Maximum)));
        }

        /// <summary>
        /// Null clears the text; errors use the danger colour, everything else the muted one.
        /// </summary>
        private void Say(string text, bool error = false)
        {
            if (IsDisposed) return;
            _status.Text = text ?? string.Empty;
            _status.ForeColor = error ? Look.Danger : Look.Muted;
        }

        /// <summary>
        /// Called after every selection change, load and Run step, so a busy window disables every
        /// action except the close button, whose label then reads "Abbrechen".
        /// </summary>
        private void UpdateStates()
        {
            var items = Selected;
            var files = items.Count(e => !e.IsFolder);
            _open.Enabled = !_busy && files > 0;
            // Editing needs exactly one entry, an editor, and no refusal from CloudEditing.Refusal
            // for this user.
            _edit.Enabled = !_busy && items.Count == 1 && _editor != null
                            && CloudEditing.Refusal(items[0], _editor.Me) == null;
            _save.Enabled = !_busy && files > 0;
            _link.Enabled = !_busy && items.Count == 1;
            _versions.Enabled = !_busy && items.Count == 1 && !items[0].IsFolder;
            _drive.Enabled = !_busy;
            _insert.Enabled = !_busy && files > 0;
            _upload.Enabled = !_busy && CanUpload;
            _folder.Enabled = !_busy && CanUpload;
            _up.Enabled = !_busy && (_query != null || (_listing?.Crumbs.Count ?? 0) > 0);
            foreach (var button in _viewButtons) button.Enabled = !_busy;
            _close.Text = _busy ? "Abbrechen" : _pick ? "Abbrechen" : "Schließen";
        }

        /// <summary>
        /// Uploads and new folders need browse mode, a loaded listing the server marks writable,
        /// and no active search.
        /// </summary>
        private bool CanUpload => !_pick && _listing != null && _listing.CanWrite && _query == null;

        /// <summary>
        /// Replaces each forbidden character with '_' and, for names over 150 characters, keeps the
        /// last 150, so the extension survives: a 200-character name loses its first 50.
        /// </summary>
        private static string Safe(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (name.Length <= 150) return name;
            return name.Substring(name.Length - 150);
        }

        /// <summary>
        /// Draws on a 16-unit grid scaled by size/16: a darker tab and back, then a lighter front
        /// panel from unit 6 down.
        /// </summary>
        private static Bitmap FolderIcon(int size)
        {
            var bitmap = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var tab = new SolidBrush(Color.FromArgb(232, 180, 60)))
            using (var body = new SolidBrush(Color.FromArgb(246, 205, 95)))
            {
                var s = size / 16f;
                graphics.FillRectangle(tab, 1 * s, 3 * s, 6 * s, 3 * s);
                graphics.FillRectangle(tab, 1 * s, 4 * s, 14 * s, 10 * s);
                graphics.FillRectangle(body, 1 * s, 6 * s, 14 * s, 8 * s);
            }
            return bitmap;
        }

        private static Bitmap FileIcon(int size)
        {
            var bitmap = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Look.Muted))
            {
                var s = size / 16f;
                graphics.FillRectangle(Brushes.White, 3 * s, 1 * s, 10 * s, 14 * s);
                // The −1 keeps the right and bottom edges of the outline inside the bitmap.
                graphics.DrawRectangle(pen, 3 * s, 1 * s, 10 * s - 1, 14 * s - 1);
                graphics.DrawLine(pen, 5 * s, 6 * s, 11 * s, 6 * s);
                graphics.DrawLine(pen, 5 * s, 9 * s, 11 * s, 9 * s);
                graphics.DrawLine(pen, 5 * s, 12 * s, 9 * s, 12 * s);
            }
            return bitmap;
        }
    }
}
