// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the explorer and the inspectors.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    /// <summary>The main window; the host sets its folder and selection, which raises FolderSwitch and SelectionChange.</summary>
    public sealed class OutlookExplorer : Explorer
    {
        private readonly OutlookApplication _app;
        private MAPIFolder _folder;
        private List<object> _selection = new List<object>();

        internal OutlookExplorer(OutlookApplication app)
        {
            _app = app;
        }

        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;

        public Selection Selection => new SelectionList(_selection.ToList());

        /// <summary>
        /// Settable here, unlike Outlook's Explorer.AttachmentSelection, which is read-only; it
        /// starts empty.
        /// </summary>
        public AttachmentSelection AttachmentSelection { get; set; } = new AttachmentList(new Attachment[0]);

        /// <summary>Starts at „Posteingang“; setting another folder raises FolderSwitch and empties the selection.</summary>
        public MAPIFolder CurrentFolder
        {
            get => _folder ?? (_folder = _app.Session.Mailbox.Default(OlDefaultFolders.olFolderInbox));
            set
            {
                if (value == null || value == CurrentFolder) return;
                _folder = value;
                FolderSwitch?.Invoke();
                Select();
            }
        }

        public void Select(params object[] items)
        {
            _selection = items.ToList();
            SelectionChange?.Invoke();
        }

        private sealed class SelectionList : OlList<object>, Selection
        {
            public SelectionList(List<object> items) : base(() => items) { }
        }
    }

    /// <summary>A window showing one item; Close raises its Close event and takes it out of Inspectors.</summary>
    public sealed class OutlookInspector : Inspector
    {
        private readonly OutlookApplication _app;
        private InspectorEvents_10_ActivateEventHandler _activate;
        private InspectorEvents_10_CloseEventHandler _close;

        internal OutlookInspector(OutlookApplication app, object item)
        {
            _app = app;
            CurrentItem = item;
        }

        public object CurrentItem { get; }

        public bool IsOpen => _app.Inspectors.List.Contains(this);

        event InspectorEvents_10_ActivateEventHandler InspectorEvents_10_Event.Activate { add => _activate += value; remove => _activate -= value; }
        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add => _close += value; remove => _close -= value; }

        /// <summary>
        /// Only raises the Activate event; Outlook's Inspector.Activate also brings the window to
        /// the front.
        /// </summary>
        public void Activate() => _activate?.Invoke();

        public void Close(OlInspectorClose SaveMode)
        {
            if (!IsOpen) return;
            // Only olSave saves; olPromptForSave closes without the prompt Outlook shows for a
            // changed item.
            if (SaveMode == OlInspectorClose.olSave && CurrentItem is OutlookItem item) item.Save();
            _close?.Invoke();
            _app.Inspectors.List.Remove(this);
        }
    }

    public sealed class OutlookInspectors : OlList<Inspector>, Inspectors
    {
        internal readonly List<OutlookInspector> List;

        internal OutlookInspectors() : this(new List<OutlookInspector>()) { }

        private OutlookInspectors(List<OutlookInspector> list) : base(() => list)
        {
            List = list;
        }

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        internal void OnNewInspector(OutlookInspector inspector) => NewInspector?.Invoke(inspector);
    }
}
