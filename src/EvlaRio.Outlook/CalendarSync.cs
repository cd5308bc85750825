/*
 * Synchronises Outlook calendars and contacts with the server through SyncEngine and keeps one
 * SyncState JSON file per calendar or address book in a "sync" subfolder, next to an own PST data
 * file. RunAsync first finds the mail account's store by SMTP address and mounts or creates the
 * PST, then syncs calendars and then contacts. The own calendar and own contacts use the account's
 * default folders, while every other calendar and the company directory live in subfolders of the
 * PST. A remembered folder outside the PST is removed before reuse, and calendars no longer listed
 * by the server lose their folder and state file. When a state file points at a different folder
 * than the current target, ForFolder swaps in an empty state, so that sync restarts from scratch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using EvlaRio.Core.Api;
using EvlaRio.Core.Sync;
using Microsoft.Office.Interop.Outlook;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// Kalender und Adressbuch mit dem Server abgleichen. Der eigene Kalender und das eigene
    /// Adressbuch liegen direkt im Mailkonto, jeder weitere Kalender und das Firmenadressbuch
    /// in Unterordnern einer eigenen Datendatei.
    /// </summary>
    internal sealed class CalendarSync
    {
        /// <summary>
        /// Used both as the name of the company directory subfolder in the PST and as the label in
        /// its log lines.
        /// </summary>
        public const string DirectoryFolderName = "Firmenadressbuch";
        /// <summary>
        /// Display name given to the root folder of a newly created PST.
        /// </summary>
        public const string LocalStoreName = "EvlaRio";

        private readonly Application _app;
        private readonly Func<ApiClient> _client;
        private readonly Func<string> _email;
        /// <summary>
        /// Holds the state files and the PST; it is the given directory plus "sync".
        /// </summary>
        private readonly string _directory;
        private readonly Action<string> _log;
        /// <summary>
        /// Set for the length of RunAsync, so a second call made while a run is still in progress
        /// returns at once instead of working on the same state files.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Calendars from the last calendar pass (colleague calendars only if subscribed); emptied
        /// when RunAsync is called with calendars set to false.
        /// </summary>
        public List<CalendarInfo> Calendars { get; private set; } = new List<CalendarInfo>();

        public CalendarSync(Application app, Func<ApiClient> client, Func<string> email, string directory, Action<string> log)
        {
            _app = app;
            _client = client;
            _email = email;
            _directory = Path.Combine(directory, "sync");
            _log = log;
        }

        /// <summary>
        /// Set only when a run gets through both passes; it stays unchanged on an empty address, a
        /// missing account or an exception.
        /// </summary>
        public DateTime? LastRun { get; private set; }

        public async Task RunAsync(bool calendars = true, bool contacts = true)
        {
            if (_running) return;                 // kein zweiter Lauf über die gemeinsamen Zustandsdateien
            _running = true;
            try
            {
                var email = _email();
                if (string.IsNullOrEmpty(email)) return;
                var session = _app.Session;
                var store = StoreOf(session, email);
                if (store == null) { _log("Abgleich: kein Outlook-Konto für " + email + " gefunden"); return; }
                var local = LocalStore(session);
                if (calendars) await CalendarsAsync(session, store, local, email); else Calendars = new List<CalendarInfo>();
                if (contacts) await ContactsAsync(session, store, local);
                LastRun = DateTime.Now;
            }
            finally
            {
                _running = false;
            }
        }

        /// <summary>
        /// Returns the delivery store of the first account whose trimmed SMTP address matches
        /// case-insensitively; an account that throws a COMException is skipped.
        /// </summary>
        private static Store StoreOf(NameSpace session, string email)
        {
            foreach (Account account in session.Accounts)
                try { if (string.Equals(account.SmtpAddress?.Trim(), email, StringComparison.OrdinalIgnoreCase)) return account.DeliveryStore; }
                catch (COMException) { }
            return null;
        }

        // ---------- Datendatei ----------

        /// <summary>
        /// Die eigene Datendatei neben den Zustandsdateien; wird bei Bedarf angelegt und in die
        /// Outlook-Sitzung eingebunden.
        /// </summary>
        private Store LocalStore(NameSpace session)
        {
            // The folder must exist before AddStoreEx can create the PST file in it.
            Directory.CreateDirectory(_directory);
            var path = Path.Combine(_directory, "EvlaRio.pst");
            var existing = FindStore(session, path);
            if (existing != null) return existing;
            // AddStoreEx returns nothing, so the store is looked up again by its file path.
            session.AddStoreEx(path, OlStoreType.olStoreUnicode);
            var store = FindStore(session, path) ?? throw new InvalidOperationException("Datendatei " + path + " nicht eingebunden");
            // A failed rename is only logged; the store is still used.
            try { store.GetRootFolder().Name = LocalStoreName; }
            catch (COMException e) { _log("Datendatei nicht umbenennbar: " + e.Message); }
            _log("Datendatei angelegt: " + path);
            return store;
        }

        private static Store FindStore(NameSpace session, string path)
        {
            foreach (Store s in session.Stores)
                try { if (string.Equals(s.FilePath, path, StringComparison.OrdinalIgnoreCase)) return s; }
                catch (COMException) { }
            return null;
        }

        /// <summary>
        /// Liegt ein früher gemerkter Ordner nicht in der eigenen Datendatei, wird er entfernt.
        /// </summary>
        private void DropOldFolder(NameSpace session, Store local, string folderId)
        {
            // Only a folder found by its ID in another store is removed; a null ID, an unknown ID
            // or a folder already in the PST are left alone.
            if (folderId == null) return;
            MAPIFolder folder;
            try { folder = session.GetFolderFromID(folderId); }
            catch (COMException) { return; }
            if (folder == null || folder.StoreID == local.StoreID) return;
            var name = folder.Name;
            RemoveFolder(session, folderId);
            _log("Alter Ordner im Mailkonto entfernt: " + name);
        }

        // ---------- Kalender ----------

        private async Task CalendarsAsync(NameSpace session, Store store, Store local, string email)
        {
            List<CalendarInfo> calendars;
            using (var client = _client())
                calendars = await client.CalendarsAsync();
            var root = store.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
            // Colleague calendars are kept only when subscribed; every other kind is always kept.
            var list = calendars.Where(c => c.Kind != "colleague" || c.Subscribed).ToList();
            Calendars = list;
            var keep = new HashSet<string>();
            foreach (var cal in list)
            {
                var own = cal.Kind == "own";
                // Example: owner "Team Kalender" gives the file name "cal-team_kalender.json".
                var file = StateFile("cal-", cal.Owner);
                // Added before the sync attempt, so a calendar that fails with Forbidden or
                // NotFound keeps its state file during the cleanup below.
                keep.Add(file);
                try
                {
                    var state = SyncState.Load(file);
                    // Not for the own calendar: its target is the account calendar, which must
                    // never be dropped.
                    if (!own) DropOldFolder(session, local, state.FolderId);
                    // der eigene Kalender liegt im Kalender des Mailkontos, jeder andere in einem
                    // Unterordner der eigenen Datendatei
                    var target = own ? root : SubFolder(session, local.GetRootFolder(), state.FolderId, FolderName(cal), OlDefaultFolders.olFolderCalendar);
                    state = ForFolder(state, target);
                    var sync = new SyncEngine<CalendarEvent>(new CalendarFolder(session, target), new CalendarRemote(_client, cal.Owner));
                    var result = await sync.RunAsync(state);
                    // Saved only after a successful run; Forbidden or NotFound skip saving, and
                    // any other exception ends the whole run.
                    state.Save(file);
                    Report("Kalender " + cal.Owner, result);
                }
                catch (ApiException e) when (e.Kind == ApiErrorKind.Forbidden || e.Kind == ApiErrorKind.NotFound)
                {
                    _log("Kalender " + cal.Owner + ": " + e.Message);
                }
            }
            // Kalender, die nicht mehr geliefert werden: Ordner entfernen (außer dem Kalender
            // des Mailkontos) und die Zustandsdatei löschen.
            foreach (var file in Directory.Exists(_directory) ? Directory.GetFiles(_directory, "cal-*.json") : new string[0])
                if (!keep.Contains(file))
                {
                    var state = SyncState.Load(file);
                    // The account's own calendar folder is never deleted; only its state file
                    // goes.
                    if (state.FolderId != null && state.FolderId != root.EntryID) RemoveFolder(session, state.FolderId);
                    File.Delete(file);
                    _log("Kalender entfernt: " + Path.GetFileNameWithoutExtension(file));
                }
        }

        // ---------- Adressbuch ----------

        private async Task ContactsAsync(NameSpace session, Store store, Store local)
        {
            // das eigene Adressbuch wohnt im Kontakte-Ordner des Mailkontos
            var account = store.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            ShowInAddressBook(account);
            var file = Path.Combine(_directory, "contacts.json");
            // ForFolder resets the state if the account's contacts folder has a different EntryID
            // than the one stored.
            var state = ForFolder(SyncState.Load(file), account);
            var result = await new SyncEngine<Contact>(new ContactsFolder(session, account), new ContactsRemote(_client)).RunAsync(state);
            state.Save(file);
            Report("Adressbuch", result);

            // das Firmenadressbuch liegt in der eigenen Datendatei
            file = Path.Combine(_directory, "directory.json");
            state = SyncState.Load(file);
            // Same pattern as other calendars: a remembered folder outside the PST is removed,
            // then the PST subfolder is found or created.
            DropOldFolder(session, local, state.FolderId);
            var target = SubFolder(session, local.GetRootFolder(), state.FolderId,
                DirectoryFolderName, OlDefaultFolders.olFolderContacts);
            ShowInAddressBook(target);   // das Firmenadressbuch bleibt im Outlook-Adressbuch sichtbar
            state = ForFolder(state, target);
            result = await new SyncEngine<Contact>(new ContactsFolder(session, target), new DirectoryRemote(_client)).RunAsync(state);
            state.Save(file);
            Report(DirectoryFolderName, result);
        }

        /// <summary>Zeigt der Zustand auf einen anderen Ordner, beginnt der Abgleich von vorn.</summary>
        private static SyncState ForFolder(SyncState state, MAPIFolder folder) =>
            state.FolderId == folder.EntryID ? state : new SyncState { FolderId = folder.EntryID };

        /// <summary>Bestehenden (umbenannten) Unterordner wiederfinden, sonst anlegen.</summary>
        private static MAPIFolder SubFolder(NameSpace session, MAPIFolder root, string folderId, string name, OlDefaultFolders type)
        {
            // Lookup order: the stored ID within the root's store, then a direct subfolder with
            // the same name (case-insensitive), and otherwise a new folder of the given type.
            if (folderId != null)
                try
                {
                    var existing = session.GetFolderFromID(folderId, root.StoreID);
                    // A folder inside Deleted Items counts as missing, so the name search or a new
                    // folder takes its place.
                    if (existing != null && !InTrash(existing)) return existing;   // im Papierkorb gilt als weg
                }
                catch (COMException) { }
            foreach (MAPIFolder f in root.Folders)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return f;
            return root.Folders.Add(name, type);
        }

        /// <summary>
        /// True only for folders below Deleted Items: the trailing backslash keeps the trash folder
        /// itself from matching. A COMException yields false.
        /// </summary>
        private static bool InTrash(MAPIFolder folder)
        {
            try
            {
                var trash = folder.Store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                return folder.FolderPath.StartsWith(trash.FolderPath + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch (COMException) { return false; }
        }

        /// <summary>
        /// Moves the folder to the trash of its own store and then deletes it there; after the move
        /// the folder is fetched again by ID before Delete. Any COMException is only logged.
        /// </summary>
        private void RemoveFolder(NameSpace session, string folderId)
        {
            try
            {
                var folder = session.GetFolderFromID(folderId);
                var store = folder.Store;
                var trash = store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                if (!InTrash(folder))
                {
                    // erst in den Papierkorb verschieben, dann dort löschen
                    folder.MoveTo(trash);
                    folder = session.GetFolderFromID(folderId, store.StoreID);
                }
                folder.Delete();
            }
            catch (COMException e) { _log("Kalenderordner nicht entfernbar: " + e.Message); }
        }

        /// <summary>Ordner im Outlook-Adressbuch sichtbar machen.</summary>
        private void ShowInAddressBook(MAPIFolder folder)
        {
            // Writes the property only when it is not already set.
            try { if (!folder.ShowAsOutlookAB) folder.ShowAsOutlookAB = true; }
            catch (COMException e) { _log("Adressbuch-Anzeige nicht setzbar: " + e.Message); }
        }

        private static string FolderName(CalendarInfo cal)
        {
            var name = string.IsNullOrWhiteSpace(cal.Name) ? cal.Owner : cal.Name.Trim() + " (" + cal.Owner + ")";
            foreach (var c in new[] { '\\', '/', '[', ']' }) name = name.Replace(c, ' ');
            return name;
        }

        /// <summary>Dateiname je Kalender: Präfix und Eigentümer, unzulässige Zeichen durch „_“ ersetzt.</summary>
        private string StateFile(string prefix, string owner)
        {
            // Lower-cases the owner and keeps letters, digits, '.', '-' and '@'; every other
            // character becomes '_'.
            var safe = new StringBuilder();
            foreach (var c in owner.ToLowerInvariant())
                safe.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '@' ? c : '_');
            return Path.Combine(_directory, prefix + safe + ".json");
        }

        /// <summary>Ergebnis eines Durchgangs ins Protokoll – die Zahlen nur, wenn sich etwas getan hat.</summary>
        private void Report(string what, SyncResult r)
        {
            // The counts are logged only if at least one is non-zero; problems are always logged,
            // one line each.
            if (r.Uploaded + r.Downloaded + r.DeletedLocal + r.DeletedRemote > 0)
                _log($"Abgleich {what}: {r.Uploaded} hochgeladen, {r.Downloaded} geholt, {r.DeletedLocal} in Outlook gelöscht, {r.DeletedRemote} auf dem Server gelöscht");
            foreach (var problem in r.Problems)
                _log("Abgleich " + what + ": " + problem);
        }
    }
}
