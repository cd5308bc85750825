/*
 * Mirrors the items of one Outlook folder for the sync core. Snapshot lists every item of the
 * folder's message class through a MAPI table, so no item has to be opened. Read, Write, Stamp and
 * Delete fetch single items by EntryID from the folder's store. Derived classes supply the
 * item-type work (create, fill, save, move, remove), and this class fixes the order in which that
 * work is called. Every COM item fetched here is released in a finally block, so it is freed even
 * when a step throws.
 */
using System;
using System.Collections.Generic;
using EvlaRio.Core.Sync;
using Microsoft.Office.Interop.Outlook;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// Reads and writes the mirror of one Outlook sync folder and keeps the IdoUid property in step with
    /// the core's identities. Write and Stamp re-read the item after saving, so they come back with fresh
    /// values.
    /// </summary>
    internal abstract class SyncFolder<T, TItem> : ILocalFolder<T> where TItem : class
    {
        /// <summary>
        /// The /0x0000001F suffix types the named property as a Unicode string in MAPI's
        /// property-name syntax; SetUid drops the suffix when the typed name is refused.
        /// </summary>
        internal const string UidProperty = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-" +
                                            "C000-000000000046}/IdoUid/0x0000001F";

        protected readonly NameSpace Session;
        protected readonly MAPIFolder Folder;
        private readonly string _messageClass;

        protected SyncFolder(NameSpace session, MAPIFolder folder, string messageClass)
        {
            Session = session;
            Folder = folder;
            _messageClass = messageClass;
        }

        protected abstract TItem Create();
        protected abstract T ReadItem(TItem item);
        protected abstract void Fill(TItem item, T value);
        protected abstract PropertyAccessor Accessor(TItem item);
        protected abstract void Save(TItem item);
        protected abstract string EntryId(TItem item);
        protected abstract DateTime Modified(TItem item);
        /// <summary>Moves the item and returns the copy at its new place; the EntryID changes on a move.</summary>
        protected abstract TItem Move(TItem item, MAPIFolder target);
        protected abstract void Remove(TItem item);

        public IList<LocalItem> Snapshot()
        {
            var result = new List<LocalItem>();
            // Adding the identity as a column lets each row carry it without opening the item.
            var table = Folder.GetTable(Type.Missing, OlTableContents.olUserItems);
            table.Columns.Add(UidProperty);

            while (!table.EndOfTable)
            {
                var row = table.GetNextRow();

                // Items of other message classes in the folder never get an identity here.
                if (!(row["MessageClass"] as string ?? "").StartsWith(_messageClass, StringComparison.OrdinalIgnoreCase))
                    continue;

                // An empty identity becomes null, so a blank value and an unstamped item look the
                // same to the core.
                var uid = row[UidProperty] as string;
                result.Add(new LocalItem
                {
                    LocalId = (string)row["EntryID"],
                    Uid = string.IsNullOrEmpty(uid) ? null : uid,
                    ModifiedUtc = ToUtc(row["LastModificationTime"])
                });
            }

            return result;
        }

        public T Read(string localId)
        {
            var item = Get(localId);
            try
            {
                return ReadItem(item);
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        public LocalItem Write(string localId, string uid, T value)
        {
            // A null localId creates a new item. Fill and SetUid run before Save so both are
            // stored in one save, and AfterSave only ever sees a saved item.
            var item = localId == null ? Create() : Get(localId);
            try
            {
                Fill(item, value);
                SetUid(item, uid);
                Save(item);
                AfterSave(item, value);
                // The item is fetched again by EntryID because saving sets the EntryID of a new
                // item and moves its modification time.
                return Fresh(EntryId(item), uid);
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        public LocalItem Stamp(string localId, string uid)
        {
            var item = Get(localId);
            try
            {
                SetUid(item, uid);
                Save(item);
                return Fresh(EntryId(item), uid);
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        public void Delete(string localId)
        {
            TItem item;
            try
            {
                // A COMException while fetching is taken to mean the item no longer exists, and
                // nothing more is done.
                item = Get(localId);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return; // already gone
            }

            MAPIFolder deleted = null;
            try { deleted = Folder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems); }
            catch (System.Runtime.InteropServices.COMException) { }

            // Without a Deleted Items folder the item is removed in place.
            if (deleted == null)
            {
                Remove(item);
                if (System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                return;
            }

            // Move returns the copy in Deleted Items, and Remove acts on that copy; both the
            // original reference and the copy are released.
            var moved = Move(item, deleted);
            Remove(moved);
            if (System.Runtime.InteropServices.Marshal.IsComObject(moved)) System.Runtime.InteropServices.Marshal.ReleaseComObject(moved);
            if (System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
        }

        private LocalItem Fresh(string entryId, string uid)
        {
            var item = Get(entryId);
            try
            {
                return new LocalItem { LocalId = EntryId(item), Uid = uid, ModifiedUtc = Modified(item).ToUniversalTime() };
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        private void SetUid(TItem item, string uid)
        {
            var accessor = Accessor(item);
            try
            {
                // On a COMException the untyped name is used instead, e.g. ".../IdoUid"; a second
                // failure propagates to the caller.
                accessor.SetProperty(UidProperty, uid);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Falls back to the name without the type suffix.
                accessor.SetProperty(UidProperty.Substring(0, UidProperty.LastIndexOf('/')), uid);
            }
        }

        protected TItem Get(string entryId)
        {
            // The lookup is limited to this folder's store. The cast throws if the item is not a
            // TItem.
            return (TItem)Session.GetItemFromID(entryId, Folder.StoreID);
        }

        private static DateTime ToUtc(object value)
        {
            // A missing or non-date value becomes DateTime.MinValue, which sorts before any real
            // modification time.
            return value is DateTime local ? local.ToUniversalTime() : DateTime.MinValue;
        }

        /// <summary>Hook for work after the item is saved.</summary>
        protected virtual void AfterSave(TItem item, T value)
        {
        }
    }
}
