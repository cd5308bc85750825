// Stand-in for Outlook's main window (the explorer): ribbon, folder tree of all stores, mail list and its commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using OutlookStandIn;

namespace OutlookHost
{
    internal sealed class ExplorerForm : Form
    {
        private readonly OutlookExplorer _explorer = Program.App.Explorer;
        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Left, Width = 260, HideSelection = false };
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        /// <summary>
        /// Changes to the stores reach the tree and the list only through this one-second poll, so
        /// what the add-in changes shows up to a second late.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = 1000 };
        private string _treeState, _listState;
        private bool _filling, _selecting;

        public ExplorerForm()
        {
            Text = "Outlook";
            Width = 1150;
            Height = 720;
            _list.Columns.Add("Von", 220);
            _list.Columns.Add("Betreff", 460);
            _list.Columns.Add("Erhalten", 130);
            Controls.Add(_list);
            Controls.Add(new Splitter { Dock = DockStyle.Left });
            Controls.Add(_tree);
            Controls.Add(new PaneArea(_explorer));

            _tree.AfterSelect += (s, e) =>
            {
                if (!_filling && e.Node.Tag != _explorer.CurrentFolder) Guard(() => _explorer.CurrentFolder = (MAPIFolder)e.Node.Tag);
            };
            _list.SelectedIndexChanged += delegate
            {
                if (_filling || _selecting) return;
                _selecting = true;
                BeginInvoke((Action)delegate
                {
                    _selecting = false;
                    Guard(() => _explorer.Select(Selected().Cast<object>().ToArray()));
                });
            };
            _list.DoubleClick += delegate { Guard(() => Selected().ForEach(i => i.Display())); };
            _poll.Tick += delegate { Redraw(false); };

            // Startup once the message loop runs, as the add-in's timers and awaits need it; the ribbon after it.
            Load += delegate
            {
                Program.AddIn.ThisAddIn_Startup(Program.AddIn, EventArgs.Empty);
                var items = new RibbonItems(() => _explorer);
                // The Start tab holds only these commands, far fewer than Outlook's Home tab.
                Controls.Add(new RibbonView("Microsoft.Outlook.Explorer", items, ("TabMail", "Start", () => new ToolStripItem[]
                {
                    Command("Neue E-Mail", () => Program.Sign((MailItem)Program.App.CreateItem(OlItemType.olMailItem), false).Display()),
                    Command("Neuer Termin", () => New(OlItemType.olAppointmentItem, OlDefaultFolders.olFolderCalendar)),
                    Command("Neuer Kontakt", () => New(OlItemType.olContactItem, OlDefaultFolders.olFolderContacts)),
                    Command("Öffnen", () => Selected().ForEach(i => i.Display())),
                    Command("Antworten", () => Program.Sign(First()?.Reply(), true)?.Display()),
                    Command("Allen antworten", () => Program.Sign(First()?.ReplyAll(), true)?.Display()),
                    Command("Weiterleiten", () => Program.Sign(First()?.Forward(), true)?.Display()),
                    Command("Löschen", () => Selected().ForEach(i => i.Delete())),
                    MoveButton(),
                    Command("Senden/Empfangen", () => Program.App.Session.SendAndReceive(true)),
                })));
                Redraw(true);
                _poll.Start();
            };
            FormClosed += delegate
            {
                _poll.Stop();
                Program.AddIn.ThisAddIn_Shutdown(Program.AddIn, EventArgs.Empty);
            };
        }

        private ToolStripButton Command(string label, Action action) => new ToolStripButton(label, null, delegate { Guard(action); });

        private ToolStripItem MoveButton()
        {
            var move = new ToolStripDropDownButton("Verschieben");
            move.DropDownOpening += delegate
            {
                move.DropDownItems.Clear();
                foreach (var folder in AllFolders())
                {
                    move.DropDownItems.Add(folder.FolderPath, null, delegate { Guard(() => Selected().ForEach(i => i.Move(folder))); });
                }
            };
            return move;
        }

        /// <summary>A new item in the open folder when it holds that kind, else in the default folder, as Outlook does.</summary>
        private void New(OlItemType type, OlDefaultFolders home)
        {
            var folder = _explorer.CurrentFolder.DefaultItemType == type ? _explorer.CurrentFolder : Program.App.Session.GetDefaultFolder(home);
            ((OutlookItem)folder.Items.Add(type)).Display();
        }

        private List<OutlookItem> Selected() => _list.SelectedItems.Cast<ListViewItem>().Select(i => (OutlookItem)i.Tag).ToList();

        private OutlookMail First() => Selected().OfType<OutlookMail>().FirstOrDefault();

        private IEnumerable<OutlookFolder> AllFolders()
        {
            IEnumerable<OutlookFolder> Below(OutlookFolder f) => new[] { f }.Concat(f.Children.SelectMany(Below));
            return Program.App.Session.Stores.Cast<Store>().SelectMany(s => Below((OutlookFolder)s.GetRootFolder())).ToList();
        }

        private void Guard(Action action)
        {
            Program.Guard(this, action);
            Redraw(false);
        }

        /// <summary>Redraws the tree and the list when the stores changed underneath (the add-in works on them too).</summary>
        private void Redraw(bool force)
        {
            var current = _explorer.CurrentFolder as OutlookFolder;
            Text = (current?.Name ?? "") + " - " + Program.App.Session.CurrentUser.Address + " - Outlook";
            _filling = true;
            var folders = AllFolders();
            var treeState = string.Join("\n", folders.Select(f => f.FolderPath));
            if (force || treeState != _treeState)
            {
                _treeState = treeState;
                _tree.BeginUpdate();
                _tree.Nodes.Clear();
                TreeNode Node(OutlookFolder f)
                {
                    var node = new TreeNode(f.Name) { Tag = f };
                    foreach (var child in f.Children) node.Nodes.Add(Node(child));
                    return node;
                }
                foreach (Store store in Program.App.Session.Stores) _tree.Nodes.Add(Node((OutlookFolder)store.GetRootFolder()));
                _tree.ExpandAll();
                _tree.EndUpdate();
            }
            if (_tree.SelectedNode?.Tag != current)
            {
                _tree.SelectedNode = Nodes(_tree.Nodes).FirstOrDefault(n => n.Tag == current);
            }

            var items = current?.Contents.ToList() ?? new List<OutlookItem>();
            var listState = (current?.EntryID ?? "") + string.Concat(items.Select(i => "\n" + i.EntryID + i.Subject + i.LastModificationTime.Ticks));
            if (force || listState != _listState)
            {
                _listState = listState;
                var selected = Selected();
                _list.BeginUpdate();
                _list.Items.Clear();
                foreach (var item in items.OrderByDescending(Received))
                {
                    var mail = item as OutlookMail;
                    var from = mail == null ? "" : mail.Sent ? mail.SenderName ?? mail.SenderEmailAddress : "An: " + mail.To;
                    _list.Items.Add(new ListViewItem(new[] { from, item.Subject ?? "", Received(item).ToString("dd.MM.yyyy HH:mm") })
                    {
                        Tag = item,
                        Selected = selected.Contains(item),
                    });
                }
                _list.EndUpdate();
                if (Selected().Count != selected.Count) _explorer.Select(Selected().Cast<object>().ToArray());
            }
            _filling = false;
        }

        private static DateTime Received(OutlookItem item) =>
            item is OutlookMail mail && mail.Sent ? mail.ReceivedTime : item.LastModificationTime;

        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));
    }
}
