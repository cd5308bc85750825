// Stand-in for the Office ribbon and task-pane types (Microsoft.Office.Core) and VSTO's task panes (Microsoft.Office.Tools).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// Only Invalidate and InvalidateControl exist here, whereas Office's IRibbonUI also has
    /// InvalidateControlMso and the ActivateTab methods.
    /// </summary>
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0, msoCTPDockPositionTop = 1, msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3, msoCTPDockPositionFloating = 4
    }

    public enum MsoCTPDockPositionRestrict
    {
        msoCTPDockPositionRestrictNone = 0, msoCTPDockPositionRestrictNoChange = 1,
        msoCTPDockPositionRestrictNoHorizontal = 2, msoCTPDockPositionRestrictNoVertical = 3
    }
}

namespace Microsoft.Office.Tools
{
    public interface CustomTaskPane
    {
        UserControl Control { get; }
        string Title { get; }
        object Window { get; }
        bool Visible { get; set; }
        int Height { get; set; }
        int Width { get; set; }
        MsoCTPDockPosition DockPosition { get; set; }
        MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }
        event EventHandler VisibleChanged;
    }

    /// <summary>
    /// There is no Add overload without a window and no RemoveAt, unlike VSTO's
    /// CustomTaskPaneCollection, which has both.
    /// </summary>
    public interface CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        int Count { get; }
        CustomTaskPane this[int index] { get; }
        CustomTaskPane Add(UserControl control, string title, object window);
        bool Remove(CustomTaskPane customTaskPane);
    }
}

namespace OutlookStandIn
{
    /// <summary>The add-in's task panes; the host shows each one docked in its window.</summary>
    public sealed class TaskPanes : CustomTaskPaneCollection
    {
        public IList<TaskPane> All { get; } = new List<TaskPane>();

        /// <summary>A pane was added or removed, or its Visible, Height or dock position changed.</summary>
        public event Action Changed;

        internal void OnChanged() => Changed?.Invoke();

        public IEnumerable<TaskPane> Of(object window) => All.Where(p => p.Window == window).ToList();

        public int Count => All.Count;

        public CustomTaskPane this[int index] => All[index];

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            if (!(window is Microsoft.Office.Interop.Outlook.Explorer) && !(window is Microsoft.Office.Interop.Outlook.Inspector))
                throw new InvalidCastException("Das Fenster ist kein Outlook-Fenster.");
            var pane = new TaskPane(this, control, title, window);
            All.Add(pane);
            OnChanged();
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            if (!(customTaskPane is TaskPane pane) || !All.Remove(pane)) return false;
            OnChanged();
            return true;
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => All.Cast<CustomTaskPane>().ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TaskPane : CustomTaskPane
    {
        private readonly TaskPanes _owner;
        private bool _visible;
        private int _height = 150, _width = 300;
        private MsoCTPDockPosition _dock = MsoCTPDockPosition.msoCTPDockPositionRight;

        internal TaskPane(TaskPanes owner, UserControl control, string title, object window)
        {
            _owner = owner;
            Control = control;
            Title = title;
            Window = window;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }
        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
                _owner.OnChanged();
            }
        }

        public int Height { get => _height; set { _height = value; _owner.OnChanged(); } }
        public int Width { get => _width; set { _width = value; _owner.OnChanged(); } }
        public MsoCTPDockPosition DockPosition { get => _dock; set { _dock = value; _owner.OnChanged(); } }
    }

    /// <summary>Handed to the ribbon's onLoad; tells the host what to redraw (null: everything).</summary>
    public sealed class RibbonUI : IRibbonUI
    {
        public event Action<string> Invalidated;
        public void Invalidate() => Invalidated?.Invoke(null);
        public void InvalidateControl(string ControlID) => Invalidated?.Invoke(ControlID);
    }

    public sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, object context, string tag = null)
        {
            Id = id;
            Context = context;
            Tag = tag;
        }

        public string Id { get; }
        public object Context { get; }
        public string Tag { get; }
    }
}
