/*
 * Builds the preferences dialog as a stack of cards in a fixed-width table inside a scrolling
 * panel, with a header above it and a footer with the close button below. Fill copies the
 * controller's settings and registration state into the controls. The event handlers send each
 * user change straight back to the controller, and _filling stops Fill's own writes from being
 * echoed back. Whenever the controller raises StateChanged, the form runs Fill again on the UI
 * thread, and it unsubscribes when it closes. After the form is shown, it loads the account
 * asynchronously to display the storage quota, and Guard logs any handler failure instead of
 * letting it escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvlaRio.Core.Api;
using EvlaRio.Core.Settings;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// The preferences dialog: account status, customer portal, updates, undo send and the log file.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Pixel width of the single page column and of every card; the hint texts use 488, which
        /// is 32 pixels narrower.
        /// </summary>
        private const int ContentWidth = 520;

        private readonly AddinController _controller;

        private readonly Label _account = new Label { AutoSize = true, ForeColor = Look.Ink, Margin = Padding.Empty };
        /// <summary>
        /// Hidden until ShowQuota receives a quota with a positive limit.
        /// </summary>
        private readonly Label _quota = new Label
        {
            AutoSize = true,
            ForeColor = Look.Muted,
            Margin = new Padding(0, 4, 0, 0),
            Visible = false,
        };
        /// <summary>
        /// Fill switches its text between "Abmelden" and "Registrieren", and the click handler
        /// either signs out or opens registration to match.
        /// </summary>
        private readonly Button _signOut = Look.Plain("Abmelden");
        private readonly Button _portal = Look.Plain("Kundenportal öffnen");
        private readonly CheckBox _updatesAuto = new CheckBox
        {
            Text = "Updates automatisch",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 2),
        };
        private readonly Button _update = Look.Plain("Nach Update suchen");
        /// <summary>
        /// Items are added in the order of SendLater.UndoChoices, so a selected index maps directly
        /// to an entry of that array.
        /// </summary>
        private readonly ComboBox _undo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 160,
            Margin = Padding.Empty,
        };
        /// <summary>
        /// Kept as a field so Fill can show or hide the whole undo-send card.
        /// </summary>
        private TableLayoutPanel _undoCard;
        /// <summary>
        /// True only while Fill writes into the controls; the change handlers check it so those
        /// writes don't call back into the controller.
        /// </summary>
        private bool _filling;

        public SettingsForm(AddinController controller)
        {
            _controller = controller;

            Look.Setup(this, "Einstellungen", Icons.Gear(false, 32));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MinimizeBox = true;

            var header = Look.Header("Einstellungen", null, Icons.Gear(false, 32), ContentWidth,
                new Label
                {
                    Text = "EvlaRio für Outlook · Version " + AddinController.RunningVersion,
                    AutoSize = true,
                    ForeColor = Look.Muted,
                    Margin = new Padding(0, 4, 0, 0),
                });
            header.Dock = DockStyle.Top;

            // Placed at 16,14 inside the scroller; the extra 32 pixels in the client width come
            // from this left offset plus the same margin on the right.
            var page = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Location = new Point(16, 14),
                Padding = Padding.Empty,
                Margin = Padding.Empty,
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ContentWidth));

            var innerWidth = 488;

            _signOut.Margin = Padding.Empty;
            var accountButtons = Look.Row(_signOut, _portal);
            accountButtons.Margin = new Padding(0, 12, 0, 0);

            page.Controls.Add(Look.Card(ContentWidth, "Konto",
                _account, _quota, accountButtons,
                Look.Hint("Abmelden entfernt den Zugangsschlüssel dieses PCs. Ihre Abwesenheitsnotiz bleibt unverändert.", innerWidth)));

            _update.Margin = new Padding(0, 10, 0, 0);

            page.Controls.Add(Look.Card(ContentWidth, "Updates",
                _updatesAuto,
                Look.Hint("Neue Versionen werden im Hintergrund geladen und beim nächsten Start von Outlook aktiv.", innerWidth),
                _update));

            // A value of 0 is shown as "Aus"; any other value, such as 10, is shown as "10
            // Sekunden".
            foreach (var seconds in SendLater.UndoChoices)
                _undo.Items.Add(seconds == 0 ? "Aus" : seconds + " Sekunden");

            _undoCard = Look.Card(ContentWidth, "Senden rückgängig", _undo,
                Look.Hint("So lange hält der Mailserver jede Mail zurück, die Sie aus Ihrem Postfach senden. In dieser Zeit können Sie sie über den Hinweis unten rechts zurückholen.", innerWidth));
            page.Controls.Add(_undoCard);

            var log = new LinkLabel
            {
                Text = "Protokolldatei öffnen",
                AutoSize = true,
                LinkColor = Look.Brand,
                Margin = Padding.Empty,
            };
            page.Controls.Add(Look.Card(ContentWidth, "Hilfe", log,
                Look.Hint("Bei Rückfragen senden Sie uns bitte die Datei log.txt aus %APPDATA%\\EvlaRio.", innerWidth)));

            var scroller = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Look.Page,
                Padding = new Padding(0, 0, 0, 10),
            };
            scroller.Controls.Add(page);

            var close = Look.Primary("Schließen");
            close.Click += (s, e) => Close();

            var footer = Look.Footer(new Label
            {
                Text = "Änderungen gelten sofort.",
                AutoSize = true,
                ForeColor = Look.Muted,
            }, close);
            footer.Dock = DockStyle.Bottom;

            // The fill-docked scroller is added before the top and bottom panels because WinForms
            // docks from the last added control back to the first, so header and footer take their
            // edges and the scroller gets the remaining space.
            Controls.Add(scroller);
            Controls.Add(header);
            Controls.Add(footer);

            CancelButton = close;
            // Example: with a 600-pixel working area under the cursor, the height is Math.Min(560,
            // 520) = 520; on taller screens it stays at 560.
            ClientSize = new Size(552 + SystemInformation.VerticalScrollBarWidth,
                                  Math.Min(560, Screen.FromPoint(Cursor.Position).WorkingArea.Height - 80));

            // CheckedChanged also fires when Fill sets Checked, which is why the _filling check is
            // needed.
            _updatesAuto.CheckedChanged += (s, e) => Guard(() =>
            {
                if (!_filling)
                    _controller.SetUpdatesAutomatic(_updatesAuto.Checked);
            });

            // The button stays disabled during the install so it can't be started twice; failures
            // are only logged.
            _update.Click += async (s, e) =>
            {
                UiThread.Ensure();
                _update.Enabled = false;

                try
                {
                    await _controller.InstallUpdateAsync();
                }
                catch (Exception ex)
                {
                    _controller.Log("Einstellungen: " + ex);
                }
                finally
                {
                    // The user may close the form while the install is awaited, so the controls
                    // are touched only if the form still exists; Fill then picks up the
                    // controller's possibly changed UpdateButtonText.
                    if (!IsDisposed)
                    {
                        _update.Enabled = true;
                        Fill();
                    }
                }
            };

            _undo.SelectedIndexChanged += (s, e) => Guard(() =>
            {
                // SelectedIndex becomes -1 when Fill finds no matching choice, and that value
                // can't index UndoChoices.
                if (!_filling && _undo.SelectedIndex >= 0)
                    _controller.SetUndoSeconds(SendLater.UndoChoices[_undo.SelectedIndex]);
            });

            _signOut.Click += (s, e) => Guard(() =>
            {
                if (_controller.IsRegistered)
                    _controller.SignOut();
                else
                    _controller.ShowRegister(null);
            });

            _portal.Click += (s, e) => Guard(() => _controller.OpenPortal(null));
            log.LinkClicked += (s, e) => Guard(() => _controller.OpenLog());

            // StateChanged can arrive from any thread, so the refresh is marshalled with
            // BeginInvoke, which needs a window handle; before the handle exists or after
            // disposal, the event is ignored.
            EventHandler refresh = (s, e) =>
            {
                if (IsDisposed || !IsHandleCreated)
                    return;

                BeginInvoke(new Action(() => Guard(Fill)));
            };

            _controller.StateChanged += refresh;
            // Unsubscribing on close stops the controller from keeping a reference to the closed
            // form and trying to refresh it.
            FormClosed += (s, e) => _controller.StateChanged -= refresh;

            Fill();

            // The account data is fetched only once the form is visible, so opening the dialog
            // does not wait on the network; a null result or a form closed during the wait leaves
            // the quota hidden.
            Shown += async (s, e) =>
            {
                UiThread.Ensure();

                var me = await _controller.LoadMeAsync();

                if (IsDisposed || me == null)
                    return;

                ShowQuota(me.Quota);
            };
        }

        private void Fill()
        {
            _filling = true;

            try
            {
                var settings = _controller.Settings;

                // With both a name and an email the label reads "name · email"; with an empty name
                // it shows the email alone.
                _account.Text = _controller.IsRegistered
                    ? (string.IsNullOrEmpty(settings.Name)
                        ? settings.Email
                        : settings.Name + " · " + settings.Email)
                    : "Nicht registriert";

                _signOut.Text = _controller.IsRegistered ? "Abmelden" : "Registrieren";

                // Fill only hides the quota line; showing it is left to ShowQuota after the
                // account is loaded.
                if (!_controller.IsRegistered)
                    _quota.Visible = false;

                _updatesAuto.Checked = settings.UpdatesAutomatic;
                _update.Text = _controller.UpdateButtonText;
                // The stored seconds are passed through SendLater.NormalizeUndo before the lookup;
                // a value that is still not in UndoChoices yields index -1, which leaves no item
                // selected.
                _undo.SelectedIndex = Array.IndexOf(SendLater.UndoChoices,
                                                    SendLater.NormalizeUndo(settings.UndoSeconds));
                // The undo-send card appears only for a registered user whose Modules list
                // contains "senden"; a null Modules hides it.
                _undoCard.Visible = _controller.IsRegistered &&
                                    _controller.Modules != null &&
                                    _controller.Modules.Contains("senden");
            }
            finally
            {
                _filling = false;
            }
        }

        private void ShowQuota(Quota quota)
        {
            // A missing quota or a limit of zero or less hides the line, which also keeps the
            // division below from dividing by zero.
            if (quota == null || quota.Limit <= 0)
            {
                _quota.Visible = false;
                return;
            }

            // Example: 450 of 500 units used gives 90, which reaches the threshold below and turns
            // the text to the danger color.
            var percent = (int)Math.Round(100.0 * quota.Used / quota.Limit);

            _quota.Text = "Speicherplatz: " + Format(quota.Used) + " von " + Format(quota.Limit) +
                          " belegt (" + percent + " %)";
            _quota.ForeColor = percent >= 90 ? Look.Danger : Look.Muted;
            _quota.Visible = true;
        }

        /// <summary>
        /// Formats a byte count with binary units and German number formatting: 1610612736 bytes
        /// gives "1,5 GB", 5242880 gives "5 MB" and 2048 gives "2 KB".
        /// </summary>
        private static string Format(long bytes)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

            if (bytes >= 1024L * 1024 * 1024)
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", culture) + " GB";

            if (bytes >= 1024L * 1024)
                return (bytes / (1024.0 * 1024)).ToString("0", culture) + " MB";

            return (bytes / 1024.0).ToString("0", culture) + " KB";
        }

        /// <summary>
        /// Runs an event-handler body and writes any exception to the controller's log, so a
        /// failing action never leaves the handler.
        /// </summary>
        private void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _controller.Log("Einstellungen: Fehler: " + ex);
            }
        }
    }
}
