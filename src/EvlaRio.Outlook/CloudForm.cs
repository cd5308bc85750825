/*
 * A modal dialog that lists file names, optionally lets the user pick a target folder, and runs
 * the caller's upload delegate with a progress bar and cancellation. RunAsync owns the
 * CancellationTokenSource in _running. While it is set, the Cancel button and closing the window
 * cancel the upload instead of closing, and a failed or cancelled run resets the controls for
 * another try. Result tells the caller how the dialog ended. The static AskSend and Save build and
 * show the dialog with different texts and options, and ShowPassword shows a separate small window
 * with a copy button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>Hochladen in die Firmen-Cloud mit Fortschrittsanzeige.</summary>
    internal sealed class CloudForm : Form
    {
        /// <summary>
        /// Cancel is also the default value of Result, so a close that never went through Finish
        /// reports Cancel.
        /// </summary>
        public enum Choice { Cancel, Done, Other }

        private const int TextWidth = 380;
        private readonly Func<CloudFolder, IProgress<double>, CancellationToken, Task> _work;
        private readonly ComboBox _folder;
        private readonly Button _ok;
        private readonly Button _other;
        /// <summary>
        /// A Maximum of 1000 maps fractional progress from 0 to 1 in steps of a tenth of a percent.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar
        {
            Width = TextWidth,
            Height = 14,
            Maximum = 1000,
            Visible = false,
            Margin = new Padding(0, 0, 0, 8)
        };
        private readonly Label _status = Look.Status(TextWidth);
        private readonly Button _cancel = Look.Plain("Abbrechen");
        /// <summary>
        /// Set only while an upload runs; the Cancel button and OnFormClosing use it as the running
        /// flag.
        /// </summary>
        private CancellationTokenSource _running;

        private CloudForm(string title, string intro, IList<string> files, IList<CloudFolder> folders,
                          string okText, string otherText, bool autoStart,
                          Func<CloudFolder, IProgress<double>, CancellationToken, Task> work)
        {
            _work = work;
            Look.Dialog(this, title, Icons.Cloud(32));

            _ok = Look.Primary(okText);
            _ok.Click += async (s, e) => await RunAsync();
            // Without otherText there is no second button, and every later use of _other checks it
            // for null.
            if (otherText != null)
            {
                _other = Look.Plain(otherText);
                _other.Click += (s, e) => Finish(Choice.Other);
            }
            _cancel.Click += (s, e) =>
            {
                // Cancel only signals the token. The dialog stays open until the work throws
                // OperationCanceledException; RunAsync then clears _running, and a second Cancel
                // closes the dialog.
                if (_running != null) _running.Cancel();
                else Finish(Choice.Cancel);
            };
            CancelButton = _cancel;

            var rows = new List<Control>
            {
                Look.Note(string.Join(Environment.NewLine, files), TextWidth, Look.Ink, new Padding(0, 0, 0, 12))
            };
            // Without folders no list is shown, _folder stays null and the work receives a null
            // folder.
            if (folders != null)
            {
                _folder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = TextWidth };
                foreach (CloudFolder f in folders) _folder.Items.Add(f);
                if (_folder.Items.Count > 0) _folder.SelectedIndex = 0;
                rows.Add(Look.Field("Speichern in", _folder));
            }
            rows.Add(_bar);
            rows.Add(_status);

            var buttons = new List<Button> { _ok };
            if (_other != null) buttons.Add(_other);
            buttons.Add(_cancel);

            Look.Compose(this,
                Look.Header(title, intro, Icons.Cloud(32), 424),
                Look.Body(rows.ToArray()),
                Look.Footer(null, buttons.ToArray()));

            // With autoStart the upload begins as soon as the dialog appears, without waiting for
            // OK.
            if (autoStart) Shown += async (s, e) => await RunAsync();
        }

        public Choice Result { get; private set; }

        private void Finish(Choice choice)
        {
            Result = choice;
            Close();
        }

        private async Task RunAsync()
        {
            if (_running != null) return; // Doppelklick darf den Upload nicht doppelt starten

            CloudFolder folder = _folder?.SelectedItem as CloudFolder;
            // A list was offered but nothing is selected, for example because the folder list was
            // empty, so the run does not start.
            if (_folder != null && folder == null)
            {
                Look.Say(_status, "Bitte wählen Sie einen Ordner.", true);
                return;
            }

            _running = new CancellationTokenSource();
            _ok.Enabled = false;
            if (_other != null) _other.Enabled = false;
            if (_folder != null) _folder.Enabled = false;
            _bar.Value = 0;
            _bar.Visible = true;
            Look.Say(_status, "Wird hochgeladen …", false);

            // Progress<T> created on the UI thread posts its reports back to that thread, so the
            // bar can be set directly. Example: p = 0.4567 gives (int)456.7 = 456; values below 0
            // or above 1 are clamped to 0 or 1000.
            var progress = new Progress<double>(p => _bar.Value = Math.Max(0, Math.Min(_bar.Maximum, (int)(p * _bar.Maximum))));
            try
            {
                await _work(folder, progress, _running.Token);
                // Finish sets Result to Done before Close, so OnFormClosing lets the form close
                // although _running is still set.
                Finish(Choice.Done);
                return;
            }
            catch (OperationCanceledException)
            {
                Look.Say(_status, "Abgebrochen.", true);
            }
            catch (Exception ex)
            {
                Look.Say(_status, "Hochladen fehlgeschlagen: " + ex.Message, true);
            }

            // Reached only after cancellation or failure. Clearing _running lets Cancel close the
            // dialog again and allows another run.
            _running.Dispose();
            _running = null;
            _bar.Visible = false;
            _ok.Text = "Erneut versuchen";
            _ok.Enabled = true;
            if (_other != null) _other.Enabled = true;
            if (_folder != null) _folder.Enabled = true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Solange der Upload läuft: abbrechen statt schließen.
            if (_running != null && Result != Choice.Done)
            {
                // Refusing the close keeps the form open until the work stops. RunAsync then
                // clears _running, so the next close goes through.
                _running.Cancel();
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>Vor dem Senden: große Anhänge als Link statt als Anhang anhängen.</summary>
        public static Choice AskSend(IList<string> files, int thresholdMb, bool force,
                                     Func<IProgress<double>, CancellationToken, Task> work)
        {
            // force selects the wording that states a company rule instead of a recommendation.
            string intro = force
                ? "Ihre Firma verschickt Anhänge ab " + thresholdMb + " MB als Link. Die Dateien werden in die Firmen-Cloud geladen, die Mail enthält dann die Links."
                : "Anhänge ab " + thresholdMb + " MB kommen bei vielen Empfängern nicht an. Als Link landen die Dateien sicher in der Firmen-Cloud, die Mail enthält dann die Links.";

            // With force, otherText is null and autoStart is true, so the dialog ends either with
            // Done or with Cancel. Without force the user may also pick Other. The folder argument
            // is ignored because no folder list is shown.
            using (var form = new CloudForm("Große Anhänge", intro, files, null, "Als Link senden",
                force ? null : "Mit Anhängen senden", force,
                (folder, p, ct) => work(p, ct)))
            {
                form.ShowDialog(OutlookWindow.Owner());
                // Result is read after ShowDialog returns, while the form is not yet disposed.
                return form.Result;
            }
        }

        /// <summary>Dateien freiwillig hochladen. Der Ordner wird hier gewählt.</summary>
        public static Choice Save(IList<string> files, IList<CloudFolder> folders,
                                  Func<CloudFolder, IProgress<double>, CancellationToken, Task> work)
        {
            using (var form = new CloudForm("In Firmen-Cloud speichern",
                "Die Dateien werden verschlüsselt in der Firmen-Cloud abgelegt.", files, folders, "Speichern", null, false, work))
            {
                form.ShowDialog(OutlookWindow.Owner());
                return form.Result;
            }
        }

        /// <summary>Kennwort anzeigen und in die Zwischenablage kopieren lassen.</summary>
        public static void ShowPassword(string password, bool sent = true)
        {
            using (var form = new Form())
            {
                Look.Dialog(form, "Kennwort", Icons.Cloud(32));
                var box = new TextBox
                {
                    Text = password, ReadOnly = true, Width = 200,
                    Font = new Font("Consolas", 12f), BackColor = Color.White
                };
                var copy = Look.Plain("Kopieren");
                copy.Click += (s, e) =>
                {
                    // If the clipboard cannot be set, the text is selected and focused so the user
                    // can copy it by hand.
                    try { Clipboard.SetText(password); copy.Text = "Kopiert"; }
                    catch (Exception) { box.SelectAll(); box.Focus(); }
                };
                var ok = Look.Primary("OK");
                ok.DialogResult = DialogResult.OK;
                form.AcceptButton = ok;

                Look.Compose(form,
                    Look.Header("Kennwort für die Links", sent
                        ? "Die Mail ist verschickt. Die Links darin sind mit diesem Kennwort geschützt. Teilen Sie es dem Empfänger bitte auf anderem Weg mit, zum Beispiel telefonisch."
                        : "Der Link ist mit diesem Kennwort geschützt. Teilen Sie es dem Empfänger bitte auf anderem Weg mit, zum Beispiel telefonisch.", Icons.Cloud(32), 424),
                    Look.Body(Look.Row(box, copy)),
                    Look.Footer(null, ok));
                form.ShowDialog(OutlookWindow.Owner());
            }
        }
    }
}
