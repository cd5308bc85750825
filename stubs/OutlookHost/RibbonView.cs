// Stand-in for Outlook's ribbon, context menus and task-pane docking: draws the add-in's customUI XML and calls its
// callbacks by name, as Office does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using OutlookStandIn;

namespace OutlookHost
{
    /// <summary>Builds ribbon controls from customUI elements for one window (the controls' Context).</summary>
    internal sealed class RibbonItems
    {
        private readonly Func<object> _context;

        public RibbonItems(Func<object> context) => _context = context;

        public static IEnumerable<XElement> Kids(XElement e, string name) =>
            e?.Elements().Where(x => x.Name.LocalName == name) ?? Enumerable.Empty<XElement>();

        /// <summary>A public method of the ribbon object by its name; errors go to the console as Office only logs them.</summary>
        public static object Call(string name, params object[] args)
        {
            var method = Program.Ribbon.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            try
            {
                if (method == null) throw new MissingMethodException(Program.Ribbon.GetType().Name, name);
                return method.Invoke(Program.Ribbon, args);
            }
            catch (System.Exception e)
            {
                Console.Error.WriteLine("Ribbon-Rückruf " + name + ": " + ((e as TargetInvocationException)?.InnerException ?? e));
                return null;
            }
        }

        /// <summary>
        /// Only menu, button, toggleButton and menuSeparator become items. Any other kind, such as
        /// splitButton, checkBox, dropDown, gallery or labelControl, gives null and is left out,
        /// while Office draws them. Attributes such as image, imageMso, size, supertip and keytip
        /// are not read.
        /// </summary>
        public ToolStripItem Item(XElement e, bool inMenu)
        {
            ToolStripItem item;
            var kind = e.Name.LocalName;
            if (kind == "menu")
            {
                var menu = inMenu ? new ToolStripMenuItem() : (ToolStripDropDownItem)new ToolStripDropDownButton();
                foreach (var child in e.Elements().Select(c => Item(c, true)).Where(c => c != null)) menu.DropDownItems.Add(child);
                item = menu;
            }
            else if (kind == "button" || kind == "toggleButton")
            {
                item = inMenu ? new ToolStripMenuItem() : (ToolStripItem)new ToolStripButton();
                var toggle = kind == "toggleButton";
                var pressed = false;
                void Press(bool value)
                {
                    pressed = value;
                    if (item is ToolStripButton b) b.Checked = value;
                    else ((ToolStripMenuItem)item).Checked = value;
                }
                if (toggle) Press(Flag(e, "pressed", "getPressed", false));
                var action = (string)e.Attribute("onAction");
                item.Click += delegate
                {
                    if (action == null) return;
                    if (!toggle) Call(action, Control(e));
                    else
                    {
                        Press(!pressed);
                        Call(action, Control(e), pressed);
                    }
                };
            }
            else if (kind == "menuSeparator") return new ToolStripSeparator();
            else return null;
            item.Text = Text(e, "label", "getLabel") ?? "";
            item.AutoToolTip = false;
            item.ToolTipText = Text(e, "screentip", "getScreentip");
            item.Available = Flag(e, "visible", "getVisible", true);
            item.Enabled = Flag(e, "enabled", "getEnabled", true);
            return item;
        }

        /// <summary>The add-in's entries of a context menu (e.g. ContextMenuAttachments), asked afresh each time it opens.</summary>
        public ContextMenuStrip ContextMenu(string idMso)
        {
            var menu = new ContextMenuStrip();
            var ui = Program.CustomUI("Microsoft.Outlook.Explorer", out _);
            foreach (var e in Kids(Kids(ui, "contextMenus").FirstOrDefault(), "contextMenu").Where(m => (string)m.Attribute("idMso") == idMso).Elements())
            {
                var item = Item(e, true);
                if (item != null) menu.Items.Add(item);
            }
            return menu;
        }

        private Microsoft.Office.Core.IRibbonControl Control(XElement e) =>
            new RibbonControl((string)e.Attribute("id"), _context(), (string)e.Attribute("tag"));

        private string Text(XElement e, string attribute, string getter)
        {
            var get = (string)e.Attribute(getter);
            return get != null ? Call(get, Control(e)) as string : (string)e.Attribute(attribute);
        }

        private bool Flag(XElement e, string attribute, string getter, bool fallback)
        {
            var get = (string)e.Attribute(getter);
            if (get != null) return Call(get, Control(e)) as bool? ?? fallback;
            var value = (string)e.Attribute(attribute);
            return value == null ? fallback : value == "true" || value == "1";
        }
    }

    /// <summary>One window's ribbon: the host's own tabs with the add-in's groups merged in by idMso, then the add-in's tabs.</summary>
    internal sealed class RibbonView : TabControl
    {
        private readonly string _ribbonId;
        private readonly (string idMso, string label, Func<ToolStripItem[]> items)[] _builtIn;
        private readonly RibbonUI _handle;
        private bool _pending;

        public RibbonView(string ribbonId, RibbonItems items, params (string idMso, string label, Func<ToolStripItem[]> items)[] builtIn)
        {
            _ribbonId = ribbonId;
            Items = items;
            _builtIn = builtIn;
            Dock = DockStyle.Top;
            Height = 62;
            Program.CustomUI(ribbonId, out _handle);
            _handle.Invalidated += OnInvalidated;
            Disposed += delegate { _handle.Invalidated -= OnInvalidated; };
            Build();
        }

        public RibbonItems Items { get; }

        /// <summary>
        /// The id passed in is ignored, so the whole ribbon is rebuilt and every getter is called
        /// again. Office's InvalidateControl re-queries only the control with that id.
        /// </summary>
        private void OnInvalidated(string id)
        {
            if (_pending || !IsHandleCreated) return;
            _pending = true;
            BeginInvoke((Action)delegate { _pending = false; if (!IsDisposed) Build(); });
        }

        private void Build()
        {
            var selected = SelectedIndex;
            var old = TabPages.Cast<TabPage>().ToList();
            TabPages.Clear();
            old.ForEach(p => p.Dispose());
            var tabs = RibbonItems.Kids(RibbonItems.Kids(RibbonItems.Kids(Program.CustomUI(_ribbonId, out _), "ribbon").FirstOrDefault(), "tabs").FirstOrDefault(), "tab").ToList();
            foreach (var (idMso, label, items) in _builtIn)
            {
                var strip = Page(label);
                strip.Items.AddRange(items());
                foreach (var tab in tabs.Where(t => (string)t.Attribute("idMso") == idMso)) Groups(strip, tab);
            }
            foreach (var tab in tabs.Where(t => t.Attribute("idMso") == null)) Groups(Page((string)tab.Attribute("label") ?? ""), tab);
            Visible = TabCount > 0;
            if (selected >= 0 && selected < TabCount) SelectedIndex = selected;
        }

        private ToolStrip Page(string label)
        {
            var page = new TabPage(label);
            var strip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System };
            page.Controls.Add(strip);
            TabPages.Add(page);
            return strip;
        }

        /// <summary>
        /// Office honours visible, getVisible, getLabel, insertAfterMso and insertBeforeMso on
        /// groups and tabs. This stub reads none of them: hidden groups still show, only static
        /// labels appear, and added groups always follow the host's own items.
        /// </summary>
        private void Groups(ToolStrip strip, XElement tab)
        {
            foreach (var group in RibbonItems.Kids(tab, "group"))
            {
                if (strip.Items.Count > 0) strip.Items.Add(new ToolStripSeparator());
                strip.Items.Add(new ToolStripLabel((string)group.Attribute("label") + ":") { ForeColor = System.Drawing.SystemColors.GrayText });
                foreach (var item in group.Elements().Select(e => Items.Item(e, false)).Where(i => i != null)) strip.Items.Add(item);
            }
        }
    }

    /// <summary>The add-in's task panes of one window, docked at its top; follows Visible and Height.</summary>
    internal sealed class PaneArea : Panel
    {
        private readonly object _window;

        /// <summary>
        /// Panes always dock at the top here, and no dock position or width is read. Office docks a
        /// custom task pane at the right by default and honours its DockPosition.
        /// </summary>
        public PaneArea(object window)
        {
            _window = window;
            Dock = DockStyle.Top;
            Program.Panes.Changed += OnChanged;
            Disposed += delegate { Program.Panes.Changed -= OnChanged; };
            Fill();
        }

        private void OnChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke((Action)Fill);
            else Fill();
        }

        private void Fill()
        {
            SuspendLayout();
            foreach (var box in Controls.Cast<Control>().ToList())
            {
                box.Controls.Clear();
                box.Dispose();
            }
            var height = 0;
            foreach (var pane in Program.Panes.Of(_window).Where(p => p.Visible && !p.Control.IsDisposed).Reverse())
            {
                var box = new Panel { Dock = DockStyle.Top, Height = pane.Height };
                pane.Control.Dock = DockStyle.Fill;
                box.Controls.Add(pane.Control);
                box.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Top, Height = 18, BackColor = System.Drawing.SystemColors.ControlDark });
                Controls.Add(box);
                height += box.Height;
            }
            Height = height;
            Visible = height > 0;
            ResumeLayout();
        }
    }
}
