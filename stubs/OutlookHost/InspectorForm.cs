// Stand-in for Outlook's mail window (the inspector): read view and compose view of one item.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OutlookStandIn;

namespace OutlookHost
{
    internal sealed class InspectorForm : Form
    {
        private readonly OutlookInspector _inspector;
        private readonly OutlookItem _item;
        private readonly OutlookMail _mail;
        private readonly ListBox _attachments = new ListBox { SelectionMode = SelectionMode.MultiExtended, Height = 48, DisplayMember = "DisplayName" };
        private readonly List<(TextBox box, Func<string> get)> _bound = new List<(TextBox, Func<string>)>();
        private readonly Dictionary<TextBox, string> _shown = new Dictionary<TextBox, string>();
        /// <summary>
        /// Changes the add-in makes to the item reach the fields only through this half-second
        /// poll.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = 500 };
        private string _attachmentState;
        private bool _syncing, _closed;

        public InspectorForm(OutlookInspector inspector)
        {
            _inspector = inspector;
            _item = (OutlookItem)inspector.CurrentItem;
            _mail = _item as OutlookMail;
            var compose = _mail != null && !_mail.Sent;
            Width = 860;
            Height = 660;

            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(4) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            void Row(string label, Control input)
            {
                input.Dock = DockStyle.Fill;
                grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                grid.Controls.Add(input);
            }
            if (compose)
            {
                var accounts = Program.App.Session.Accounts.Cast<Account>().ToList();
                var account = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                account.Items.AddRange(accounts.Select(a => (object)a.SmtpAddress).ToArray());
                account.SelectedIndex = Math.Max(0, accounts.FindIndex(a => a.SmtpAddress == _mail.SendUsingAccount?.SmtpAddress));
                account.SelectedIndexChanged += delegate { _mail.SendUsingAccount = accounts[account.SelectedIndex]; };
                Row("Konto", account);
                Row("Von", Bind(() => _mail.SentOnBehalfOfName, v => _mail.SentOnBehalfOfName = v));
                Row("An", Bind(() => Addresses(OlMailRecipientType.olTo), v => _mail.To = v));
                Row("Cc", Bind(() => Addresses(OlMailRecipientType.olCC), v => _mail.CC = v));
                Row("Bcc", Bind(() => Addresses(OlMailRecipientType.olBCC), v => _mail.BCC = v));
            }
            else if (_mail != null)
            {
                Row("Von", Bind(() => _mail.SenderName + " <" + _mail.SenderEmailAddress + ">", null));
                Row("An", Bind(() => _mail.To, null));
                Row("Cc", Bind(() => _mail.CC, null));
                // The sent date is always written in German, whatever the user's culture, where
                // Outlook follows the user's settings.
                Row("Gesendet", Bind(() => _mail.SentOn.ToString("ddd dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")), null));
            }
            Row("Betreff", Bind(() => _item.Subject, compose ? v => _item.Subject = v : (Action<string>)null));
            if (_mail != null) Row("Anlagen", _attachments);
            TextBox body = null;
            // The body shows and edits the plain-text Body even for an HTML mail, which Outlook
            // shows formatted; typing hands the caret position to Edit.
            body = Bind(() => _item.Body, compose ? v => _mail.Edit(v, body.SelectionStart) : (Action<string>)null);
            body.Multiline = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.Dock = DockStyle.Fill;
            Controls.Add(body);
            Shown += delegate { body.Select(0, 0); };
            Controls.Add(grid);
            Controls.Add(new PaneArea(_inspector));

            var items = new RibbonItems(() => _inspector);
            if (_mail != null)
            {
                Controls.Add(compose
                    ? new RibbonView("Microsoft.Outlook.Mail.Compose", items, ("TabNewMailMessage", "Nachricht", () => new ToolStripItem[]
                    {
                        new ToolStripButton("Senden", null, delegate { Send(); }),
                        new ToolStripButton("Datei anfügen", null, delegate { Attach(); }),
                        new ToolStripButton("Anlage entfernen", null, delegate { Program.Guard(this, () => Chosen().OrderByDescending(a => a.Index).ToList().ForEach(a => a.Delete())); }),
                    }))
                    : new RibbonView("Microsoft.Outlook.Mail.Read", items));
            }

            // A right click on attachments shows the add-in's ContextMenuAttachments entries.
            _attachments.MouseUp += (s, e) =>
            {
                var index = _attachments.IndexFromPoint(e.Location);
                if (e.Button != MouseButtons.Right || index < 0) return;
                if (!_attachments.GetSelected(index))
                {
                    _attachments.ClearSelected();
                    _attachments.SetSelected(index, true);
                }
                var selection = new AttachmentList(Chosen());
                var menu = new RibbonItems(() => selection).ContextMenu("ContextMenuAttachments");
                if (menu.Items.Count > 0) menu.Show(_attachments, e.Location);
            };

            _poll.Tick += delegate { Sync(); };
            ((InspectorEvents_10_Event)_inspector).Close += OnInspectorClose;
            Activated += delegate { _inspector.Activate(); };
            FormClosing += delegate
            {
                _poll.Stop();
                ((InspectorEvents_10_Event)_inspector).Close -= OnInspectorClose;
                // Closing the window discards without the save prompt Outlook shows for a changed
                // item.
                if (!_closed) _inspector.Close(OlInspectorClose.olDiscard);
                _closed = true;
            };
            Sync();
            _poll.Start();
        }

        private void OnInspectorClose()
        {
            _closed = true;
            BeginInvoke((Action)Close);
        }

        private List<Microsoft.Office.Interop.Outlook.Attachment> Chosen() =>
            _attachments.SelectedItems.Cast<Microsoft.Office.Interop.Outlook.Attachment>().ToList();

        private string Addresses(OlMailRecipientType type) =>
            string.Join("; ", _mail.Recipients.Cast<Recipient>().Where(r => r.Type == (int)type).Select(r => r.Address));

        /// <summary>A field that writes to the item as the user types and shows what the add-in changes on the item.</summary>
        private TextBox Bind(Func<string> get, Action<string> set)
        {
            var box = new TextBox { ReadOnly = set == null };
            if (set != null)
            {
                box.TextChanged += delegate
                {
                    if (_syncing) return;
                    Program.Guard(this, () => set(box.Text));
                    _shown[box] = get() ?? "";
                };
            }
            _bound.Add((box, get));
            return box;
        }

        private void Sync()
        {
            Text = (string.IsNullOrEmpty(_item.Subject) ? "Unbenannt" : _item.Subject) + " - Nachricht";
            _syncing = true;
            foreach (var (box, get) in _bound)
            {
                var value = get() ?? "";
                if (_shown.TryGetValue(box, out var shown) && shown == value) continue;
                _shown[box] = value;
                box.Text = value;
            }
            _syncing = false;
            if (_mail == null) return;
            var attachments = _mail.Attachments.Cast<Microsoft.Office.Interop.Outlook.Attachment>().Where(a => !Hidden(a)).ToList();
            var state = string.Join("\n", attachments.Select(a => a.DisplayName + a.Size));
            if (state == _attachmentState) return;
            _attachmentState = state;
            _attachments.Items.Clear();
            _attachments.Items.AddRange(attachments.Cast<object>().ToArray());
        }

        // Inline pictures, such as the signature's logo, are hidden attachments, which Outlook does not list.
        private static bool Hidden(Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            try { return attachment.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x7FFE000B") is true; }
            catch (COMException) { return false; }
        }

        private void Attach()
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Datei anfügen" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) Program.Guard(this, () => dialog.FileNames.ToList().ForEach(f => _mail.Attachments.Add(f)));
            }
        }

        private void Send()
        {
            try
            {
                _mail.Send();
            }
            catch (COMException e) when (_mail.Recipients.Count > 0 && e.ErrorCode == unchecked((int)0x80004005))
            {
                // ItemSend was cancelled: the window stays open, as in Outlook.
            }
            catch (System.Exception e)
            {
                MessageBox.Show(this, "Die Nachricht wurde nicht gesendet: " + e.Message, "Outlook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
