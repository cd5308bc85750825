// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): application, session, accounts, stores and folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    internal static class Err
    {
        public static COMException NotFound(string what) =>
            new COMException("Das Objekt wurde nicht gefunden: " + what, unchecked((int)0x8004010F));

        public static COMException Fail(string text) => new COMException(text, unchecked((int)0x80004005));

        public static bool Missing(object value) => value == null || value is System.Reflection.Missing;

        public static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    public sealed class OutlookApplication : Application
    {
        /// <summary>
        /// In Outlook, the Application attaches to the running program and its profile. Here it is
        /// built from a folder, an SMTP address and a display name, and the mailbox is kept as a
        /// file in that folder.
        /// </summary>
        public OutlookApplication(string profileFolder, string smtpAddress, string displayName)
        {
            Session = new OutlookSession(this, profileFolder, smtpAddress, displayName);
            Inspectors = new OutlookInspectors();
            Explorer = new OutlookExplorer(this);
        }

        public OutlookSession Session { get; }
        public OutlookExplorer Explorer { get; }
        public OutlookInspectors Inspectors { get; }

        /// <summary>True when the mailbox file was created by this start.</summary>
        public bool IsFirstStart => Session.Created;

        /// <summary>Takes each mail that Send() lets go (the copy with sender, SentOn and Message-ID).</summary>
        public Action<OutlookMail> Transport { get; set; }

        /// <summary>An inspector was opened, after the NewInspector handlers ran.</summary>
        public event Action<OutlookInspector> Displayed;

        public event Action SendAndReceiveRequested;

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        NameSpace _Application.Session => Session;
        Inspectors _Application.Inspectors => Inspectors;

        public Explorer ActiveExplorer() => Explorer;

        public object CreateItem(OlItemType ItemType) => OutlookItem.New(ItemType, this, null);

        /// <summary>
        /// Outlook reads .oft template files. This stub reads only an item saved with
        /// BinaryFormatter and throws a COMException for any other file content.
        /// </summary>
        public object CreateItemFromTemplate(string TemplatePath, object InFolder = null)
        {
            if (!File.Exists(TemplatePath)) throw Err.NotFound(TemplatePath);
            OutlookItem item;
            using (var file = File.OpenRead(TemplatePath))
            {
                try { item = (OutlookItem)new BinaryFormatter().Deserialize(file); }
                catch (System.Runtime.Serialization.SerializationException) { throw Err.Fail("Keine Outlook-Vorlage: " + TemplatePath); }
            }
            item.AppRef = this;
            item.Folder = InFolder as OutlookFolder;
            return item;
        }

        /// <summary>Shows the item in an inspector, as item.Display() does.</summary>
        public OutlookInspector Open(object item)
        {
            var inspector = Inspectors.List.FirstOrDefault(i => i.CurrentItem == item);
            if (inspector == null)
            {
                inspector = new OutlookInspector(this, item);
                Inspectors.List.Add(inspector);
                Inspectors.OnNewInspector(inspector);
                Displayed?.Invoke(inspector);
            }
            inspector.Activate();
            return inspector;
        }

        internal bool CancelSend(object item)
        {
            var cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return cancel;
        }

        internal void OnSendAndReceive() => SendAndReceiveRequested?.Invoke();
    }

    public sealed class OutlookSession : NameSpace
    {
        private readonly OutlookApplication _app;
        private readonly string _storesFile;
        private readonly List<OutlookStore> _stores = new List<OutlookStore>();
        private readonly MailAccount _account;

        private static readonly (string Name, OlDefaultFolders Kind)[] MailboxFolders =
        {
            ("Posteingang", OlDefaultFolders.olFolderInbox), ("Entwürfe", OlDefaultFolders.olFolderDrafts),
            ("Gesendete Elemente", OlDefaultFolders.olFolderSentMail), ("Gelöschte Elemente", OlDefaultFolders.olFolderDeletedItems),
            ("Junk-E-Mail", OlDefaultFolders.olFolderJunk), ("Postausgang", OlDefaultFolders.olFolderOutbox),
            ("Kalender", OlDefaultFolders.olFolderCalendar), ("Kontakte", OlDefaultFolders.olFolderContacts),
            ("Synchronisierungsprobleme", OlDefaultFolders.olFolderSyncIssues)
        };

        internal OutlookSession(OutlookApplication app, string profileFolder, string smtpAddress, string displayName)
        {
            _app = app;
            Directory.CreateDirectory(profileFolder);
            var path = Path.GetFullPath(Path.Combine(profileFolder, smtpAddress + ".ost"));
            Created = !File.Exists(path);
            Mailbox = OutlookStore.Open(this, path, smtpAddress, MailboxFolders);
            _stores.Add(Mailbox);
            _account = new MailAccount(smtpAddress, displayName, Mailbox);
            _storesFile = Path.Combine(profileFolder, "stores.txt");
            if (File.Exists(_storesFile))
                foreach (var line in File.ReadAllLines(_storesFile).Where(File.Exists))
                    _stores.Add(OutlookStore.Open(this, line, null, null));
        }

        internal OutlookApplication App => _app;
        internal bool Created { get; }
        internal MailAccount Account => _account;

        public OutlookStore Mailbox { get; }
        /// <summary>
        /// This is a fixed name, unlike Outlook, which returns the name of the profile in use.
        /// </summary>
        public string CurrentProfileName => "Outlook";
        public Stores Stores => new StoreList(() => _stores);
        /// <summary>
        /// This stub always has exactly one account, while Outlook lists every account configured
        /// in the profile.
        /// </summary>
        public Accounts Accounts => new AccountList(() => new[] { _account });
        public Store DefaultStore => Mailbox;
        public Recipient CurrentUser => new OutlookRecipient(_account.DisplayName, _account.SmtpAddress, 1);

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => Mailbox.GetDefaultFolder(FolderType);

        private IEnumerable<OutlookStore> Search(object storeId) =>
            Err.Missing(storeId) ? _stores : _stores.Where(s => string.Equals(s.StoreID, storeId as string, StringComparison.OrdinalIgnoreCase));

        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null) =>
            Search(EntryIDStore).SelectMany(s => s.Root.AllFolders()).SelectMany(f => f.Contents)
                .FirstOrDefault(i => string.Equals(i.EntryID, EntryIDItem, StringComparison.OrdinalIgnoreCase))
            ?? throw Err.NotFound(EntryIDItem);

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null) =>
            Search(EntryIDStore).SelectMany(s => s.Root.AllFolders())
                .FirstOrDefault(f => string.Equals(f.EntryID, EntryIDFolder, StringComparison.OrdinalIgnoreCase))
            ?? throw Err.NotFound(EntryIDFolder);

        /// <summary>
        /// Outlook compares entry IDs as MAPI identifiers, so two different strings can name the
        /// same object. This stub only compares the strings, ignoring case, and throws when either
        /// one is null or empty.
        /// </summary>
        public bool CompareEntryIDs(string FirstEntryID, string SecondEntryID)
        {
            if (string.IsNullOrEmpty(FirstEntryID) || string.IsNullOrEmpty(SecondEntryID)) throw Err.Fail("Ungültige EntryID.");
            return string.Equals(FirstEntryID, SecondEntryID, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Type argument is ignored. Every added store is this stub's binary file with one
        /// deleted-items folder, not a PST file as Outlook would create or open.
        /// </summary>
        public void AddStoreEx(object Store, OlStoreType Type)
        {
            var path = Path.GetFullPath((string)Store);
            if (_stores.Any(s => string.Equals(s.FilePath, path, StringComparison.OrdinalIgnoreCase))) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _stores.Add(OutlookStore.Open(this, path, "Outlook-Datendatei",
                new[] { ("Gelöschte Elemente", OlDefaultFolders.olFolderDeletedItems) }));
            File.WriteAllLines(_storesFile, _stores.Skip(1).Select(s => s.FilePath));
        }

        public object OpenSharedItem(string Path) => OutlookMail.FromMsg(Path, _app);

        /// <summary>
        /// The showProgressDialog argument is ignored. No synchronization runs; only the
        /// SendAndReceiveRequested event is raised.
        /// </summary>
        public void SendAndReceive(bool showProgressDialog) => _app.OnSendAndReceive();
    }

    public sealed class MailAccount : Account
    {
        internal MailAccount(string smtp, string name, OutlookStore store)
        {
            SmtpAddress = smtp;
            DisplayName = name;
            DeliveryStore = store;
        }

        public string SmtpAddress { get; }
        public string DisplayName { get; }
        public string UserName => SmtpAddress;
        public Store DeliveryStore { get; }
    }

    /// <summary>A store kept in one file: the mailbox in the profile folder, or a data file added with AddStoreEx.</summary>
    [Serializable]
    public sealed class OutlookStore : Store
    {
        [NonSerialized] private OutlookSession _session;
        [NonSerialized] private string _path;
        internal OutlookFolder Root;

        internal OutlookSession Session => _session;
        public string StoreID { get; private set; }
        public string DisplayName => Root.Name;
        public string FilePath => _path;

        internal static OutlookStore Open(OutlookSession session, string path, string rootName, (string, OlDefaultFolders)[] folders)
        {
            OutlookStore store;
            if (File.Exists(path))
            {
                using (var file = File.OpenRead(path)) store = (OutlookStore)new BinaryFormatter().Deserialize(file);
            }
            else
            {
                store = new OutlookStore { StoreID = Err.NewId("0000000038A1BB1005E5101AA1BB08002B2A56C2") };
                store.Root = new OutlookFolder(store, null, rootName, OlItemType.olMailItem, 0);
                foreach (var (name, kind) in folders)
                    store.Root.Children.Add(new OutlookFolder(store, store.Root, name, OutlookFolder.ItemTypeOf(kind), (int)kind));
            }
            store._session = session;
            store._path = path;
            store.Persist();
            return store;
        }

        internal void Persist()
        {
            if (_path == null) return;
            var temp = _path + ".tmp";
            using (var file = File.Create(temp)) new BinaryFormatter().Serialize(file, this);
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(temp, _path);
        }

        public MAPIFolder GetRootFolder() => Root;

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => Default(FolderType)
            ?? throw Err.NotFound("Standardordner " + FolderType + " in " + DisplayName);

        internal OutlookFolder Default(OlDefaultFolders kind) => Root.Children.FirstOrDefault(f => f.DefaultKind == (int)kind);
    }

    [Serializable]
    public sealed class OutlookFolder : Folder
    {
        private string _name;
        private bool _addressBook;
        internal OutlookStore StoreRef;
        internal OutlookFolder ParentFolder;
        internal int DefaultKind;
        [field: NonSerialized] public event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;

        internal OutlookFolder(OutlookStore store, OutlookFolder parent, string name, OlItemType type, int defaultKind)
        {
            StoreRef = store;
            ParentFolder = parent;
            _name = name;
            DefaultItemType = type;
            DefaultKind = defaultKind;
            EntryID = Err.NewId("00000000B5A7EF6D36E2B74AB7ECB5D4A24C6DF2");
        }

        internal static OlItemType ItemTypeOf(OlDefaultFolders kind) =>
            kind == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem
            : kind == OlDefaultFolders.olFolderContacts ? OlItemType.olContactItem : OlItemType.olMailItem;

        /// <summary>Saved items of this folder.</summary>
        public IList<OutlookItem> Contents { get; } = new List<OutlookItem>();

        public IList<OutlookFolder> Children { get; } = new List<OutlookFolder>();

        public string EntryID { get; }
        public OlItemType DefaultItemType { get; }
        public Store Store => StoreRef;
        public string StoreID => StoreRef.StoreID;
        public object Parent => (object)ParentFolder ?? StoreRef.Session;
        public string FolderPath => ParentFolder == null ? @"\\" + _name : ParentFolder.FolderPath + @"\" + _name;
        public Folders Folders => new FolderList(this);
        public Items Items => new ItemList(this);

        public string Name
        {
            get => _name;
            set
            {
                if (ParentFolder != null && ParentFolder.Children.Any(f => f != this && string.Equals(f._name, value, StringComparison.OrdinalIgnoreCase)))
                    throw Err.Fail("Ein Ordner mit dem Namen „" + value + "“ ist bereits vorhanden.");
                _name = value;
                Persist();
            }
        }

        public bool ShowAsOutlookAB
        {
            get => _addressBook;
            set
            {
                if (DefaultItemType != OlItemType.olContactItem) throw Err.Fail("Nur Kontaktordner erscheinen im Adressbuch.");
                _addressBook = value;
                Persist();
            }
        }

        internal void Persist() => StoreRef.Persist();

        internal IEnumerable<OutlookFolder> AllFolders() => new[] { this }.Concat(Children.SelectMany(c => c.AllFolders()));

        internal bool IsWithin(OutlookFolder other)
        {
            for (var f = this; f != null; f = f.ParentFolder)
                if (f == other) return true;
            return false;
        }

        /// <summary>Raises BeforeItemMove; true when a handler cancelled.</summary>
        internal bool CancelMove(object item, MAPIFolder to)
        {
            var cancel = false;
            BeforeItemMove?.Invoke(item, to, ref cancel);
            return cancel;
        }

        internal OutlookFolder Add(string name, OlDefaultFolders? kind)
        {
            if (Children.Any(f => string.Equals(f._name, name, StringComparison.OrdinalIgnoreCase)))
                throw Err.Fail("Ein Ordner mit dem Namen „" + name + "“ ist bereits vorhanden.");
            var folder = new OutlookFolder(StoreRef, this, name, kind.HasValue ? ItemTypeOf(kind.Value) : DefaultItemType, 0);
            Children.Add(folder);
            Persist();
            return folder;
        }

        public Table GetTable(object Filter = null, object TableContents = null)
        {
            // Outlook accepts a DASL or Jet filter here. This stub throws for any filter that is
            // given, and for hidden items it returns an empty table.
            if (!Err.Missing(Filter)) throw Err.Fail("Filter werden nicht unterstützt.");
            var hidden = !Err.Missing(TableContents) && (OlTableContents)Convert.ToInt32(TableContents) == OlTableContents.olHiddenItems;
            return new OutlookTable(hidden ? new List<OutlookItem>() : Contents.ToList());
        }

        public void MoveTo(MAPIFolder DestinationFolder)
        {
            var target = (OutlookFolder)DestinationFolder;
            if (ParentFolder == null || DefaultKind != 0 || target.IsWithin(this)) throw Err.Fail("Der Ordner kann nicht dorthin verschoben werden.");
            if (target.Children.Any(f => string.Equals(f._name, _name, StringComparison.OrdinalIgnoreCase)))
                throw Err.Fail("Ein Ordner mit dem Namen „" + _name + "“ ist bereits vorhanden.");
            var from = StoreRef;
            ParentFolder.Children.Remove(this);
            target.Children.Add(this);
            ParentFolder = target;
            foreach (var f in AllFolders()) f.StoreRef = target.StoreRef;
            from.Persist();
            Persist();
        }

        public void Delete()
        {
            if (ParentFolder == null || DefaultKind != 0) throw Err.Fail("Dieser Ordner kann nicht gelöscht werden.");
            ParentFolder.Children.Remove(this);
            Persist();
        }
    }

    /// <summary>Outlook's collections: 1-based, enumerated over a snapshot.</summary>
    public class OlList<T> : IEnumerable
    {
        private readonly Func<IEnumerable<T>> _items;
        private readonly Func<T, string> _name;

        internal OlList(Func<IEnumerable<T>> items, Func<T, string> name = null)
        {
            _items = items;
            _name = name;
        }

        internal List<T> Snapshot => _items().ToList();

        public int Count => Snapshot.Count;

        public T this[object Index]
        {
            get
            {
                var list = Snapshot;
                if (Index is string name && _name != null)
                {
                    foreach (var item in list)
                        if (string.Equals(_name(item), name, StringComparison.OrdinalIgnoreCase)) return item;
                    throw Err.NotFound(name);
                }
                var i = Convert.ToInt32(Index);
                if (i < 1 || i > list.Count) throw Err.Fail("Index außerhalb des gültigen Bereichs.");
                return list[i - 1];
            }
        }

        public IEnumerator GetEnumerator() => Snapshot.GetEnumerator();
    }

    internal sealed class StoreList : OlList<Store>, Stores
    {
        public StoreList(Func<IEnumerable<Store>> items) : base(items, s => s.DisplayName) { }
    }

    internal sealed class AccountList : OlList<Account>, Accounts
    {
        public AccountList(Func<IEnumerable<Account>> items) : base(items, a => a.SmtpAddress) { }
    }

    internal sealed class FolderList : OlList<MAPIFolder>, Folders
    {
        private readonly OutlookFolder _folder;

        public FolderList(OutlookFolder folder) : base(() => folder.Children, f => f.Name)
        {
            _folder = folder;
        }

        public MAPIFolder Add(string Name, object Type = null) =>
            _folder.Add(Name, Err.Missing(Type) ? (OlDefaultFolders?)null : (OlDefaultFolders)Convert.ToInt32(Type));
    }

    internal sealed class ItemList : Items
    {
        private readonly OutlookFolder _folder;
        private string _sort;
        private bool _descending;

        public ItemList(OutlookFolder folder)
        {
            _folder = folder;
        }

        private List<OutlookItem> View()
        {
            var list = _folder.Contents.ToList();
            if (_sort == null) return list;
            var order = Comparer<object>.Create((a, b) => Comparer.Default.Compare(a, b));
            return (_descending ? list.OrderByDescending(i => i.Value(_sort), order) : list.OrderBy(i => i.Value(_sort), order)).ToList();
        }

        public int Count => _folder.Contents.Count;

        public object this[object Index]
        {
            get
            {
                var list = View();
                if (Index is string subject)
                    return list.FirstOrDefault(i => i.Subject == subject) ?? throw Err.NotFound(subject);
                var n = Convert.ToInt32(Index);
                if (n < 1 || n > list.Count) throw Err.Fail("Index außerhalb des gültigen Bereichs.");
                return list[n - 1];
            }
        }

        public object Add(object Type = null) =>
            OutlookItem.New(Err.Missing(Type) ? _folder.DefaultItemType : (OlItemType)Convert.ToInt32(Type), null, _folder);

        public void Sort(string Property, object Descending = null)
        {
            _sort = Property.Trim().TrimStart('[').TrimEnd(']');
            _descending = !Err.Missing(Descending) && Convert.ToBoolean(Descending);
        }

        public IEnumerator GetEnumerator() => View().GetEnumerator();
    }

    internal sealed class OutlookTable : Table
    {
        private readonly List<OutlookItem> _rows;
        private readonly List<Column> _columns = new[] { "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass" }
            .Select(n => (Column)new TableColumn(n)).ToList();
        private int _next;

        public OutlookTable(List<OutlookItem> rows)
        {
            _rows = rows;
        }

        public bool EndOfTable => _next >= _rows.Count;
        public Columns Columns => new ColumnList(_columns);

        public Row GetNextRow() => EndOfTable ? null : new TableRow(_rows[_next++], _columns);

        private sealed class TableColumn : Column
        {
            public TableColumn(string name) { Name = name; }
            public string Name { get; }
        }

        private sealed class ColumnList : OlList<Column>, Columns
        {
            private readonly List<Column> _list;
            public ColumnList(List<Column> list) : base(() => list, c => c.Name) { _list = list; }

            public Column Add(string Name)
            {
                var column = new TableColumn(Name);
                _list.Add(column);
                return column;
            }
        }

        private sealed class TableRow : Row
        {
            private readonly OutlookItem _item;
            private readonly List<Column> _columns;

            public TableRow(OutlookItem item, List<Column> columns)
            {
                _item = item;
                _columns = columns;
            }

            public object this[object Index]
            {
                get
                {
                    var name = Index is string s ? s : _columns[Convert.ToInt32(Index) - 1].Name;
                    if (!_columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw Err.Fail("Die Spalte „" + name + "“ ist nicht in der Tabelle.");
                    return _item.Value(name);
                }
            }
        }
    }
}
