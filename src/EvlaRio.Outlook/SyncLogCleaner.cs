/*
 * Scans the sync-issues folder of every store in the Outlook session and deletes messages that
 * SyncLogFilter classifies as sync logs with a harmless body. Run calls Clean for each store, logs
 * a per-store failure and moves on. Clean collects the EntryIDs of harmless logs from at most the
 * first 500 items, then deletes them by ID in a second pass. A log that is not harmless stays in
 * place; its body is logged at most once per instance, and only if its EntryID is new to the list
 * kept in ReportedFile. COM objects obtained along the way are handed to Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvlaRio.Core.Sync;
using Microsoft.Office.Interop.Outlook;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    // Harmlose Synchronisierungsprotokolle (Freigabe-Container) entfernen:
    // Outlook protokolliert erfolgreiche Abgleiche für geteilte Ordner als
    // Nachricht in den Synchronisierungsproblemen. Echte Konflikte und
    // Fehler bleiben unangetastet.
    internal sealed class SyncLogCleaner
    {
        /// <summary>
        /// Holds the EntryIDs already reported, one per line, so they are not logged again in later
        /// runs.
        /// </summary>
        static readonly string ReportedFile = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "EvlaRio", "Synchronisierungsprotokolle.txt");

        readonly Outlook.Application _app;
        readonly Action<string> _log;
        /// <summary>
        /// Set after the first unrecognised log is written, which limits that output to one per
        /// instance.
        /// </summary>
        bool _sampled;
        /// <summary>
        /// Loaded lazily on the first Report call.
        /// </summary>
        HashSet<string> _reported;

        // Nicht-harmlose Protokolle nur einmal pro EntryID melden.
        bool Report(string id)
        {
            if (_reported == null)
            {
                // A missing file gives an empty set, and a read error also falls back to an empty
                // set, so reporting never stops a run.
                try
                {
                    _reported = new HashSet<string>(File.Exists(ReportedFile)
                        ? File.ReadAllLines(ReportedFile) : new string[0]);
                }
                catch (System.Exception)
                {
                    _reported = new HashSet<string>();
                }
            }
            // Add returns false for a known ID, which suppresses a repeat report.
            if (!_reported.Add(id))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ReportedFile));
                // At most 200 IDs are written. With 250 in the set, Skip(50) writes the last 200
                // in enumeration order. Write errors are ignored, and the ID still counts as
                // reported in memory.
                File.WriteAllLines(ReportedFile, _reported.Skip(Math.Max(0, _reported.Count - 200)));
            }
            catch (System.Exception)
            {
            }
            return true;
        }

        public SyncLogCleaner(Outlook.Application app, Action<string> log)
        {
            _app = app;
            _log = log;
        }

        // Ergebnis: Anzahl entfernter harmloser Protokolle.
        public int Run()
        {
            var removed = 0;
            Outlook.Stores stores = null;
            try
            {
                stores = _app.Session.Stores;
                // Outlook COM collections are 1-based, hence the loop from 1 to Count.
                for (var i = 1; i <= stores.Count; i++)
                {
                    Outlook.Store store = null;
                    try
                    {
                        store = stores[i];
                        removed += Clean(store);
                    }
                    catch (System.Exception ex)
                    {
                        _log("Synchronisierungsprotokolle: " + ex.Message);
                    }
                    finally
                    {
                        Release(store);
                    }
                }
            }
            finally
            {
                Release(stores);
            }
            if (removed > 0)
            {
                _log("Synchronisierungsprotokolle: " + removed + " harmlose entfernt (Freigabe-Container)");
            }
            return removed;
        }

        int Clean(Outlook.Store store)
        {
            Outlook.MAPIFolder folder;
            try
            {
                // A store without a sync-issues folder throws COMException and counts as 0
                // removed.
                folder = store.GetDefaultFolder(OlDefaultFolders.olFolderSyncIssues);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return 0; // Store ohne Synchronisierungsprobleme
            }
            var harmless = new List<string>();
            Outlook.Items items = null;
            try
            {
                items = folder.Items;
                // Only the first 500 items are examined per call.
                var count = Math.Min(items.Count, 500);
                for (var i = 1; i <= count; i++)
                {
                    object o = null;
                    try
                    {
                        o = items[i];
                        string body = null;
                        string id = null;
                        // Only mail and post items whose subject SyncLogFilter recognises get an
                        // id. Every other item is skipped.
                        if (o is Outlook.MailItem mail)
                        {
                            if (SyncLogFilter.IsSyncLog(mail.Subject))
                            {
                                body = mail.Body;
                                id = mail.EntryID;
                            }
                        }
                        else if (o is Outlook.PostItem post)
                        {
                            if (SyncLogFilter.IsSyncLog(post.Subject))
                            {
                                body = post.Body;
                                id = post.EntryID;
                            }
                        }
                        if (id == null)
                        {
                            continue;
                        }
                        // Harmless IDs are only collected here. Deletion waits for the second
                        // pass, so no item is deleted while this loop walks the collection by
                        // index.
                        if (SyncLogFilter.IsHarmless(body))
                        {
                            harmless.Add(id);
                        }
                        else if (!_sampled && Report(id))
                        {
                            _sampled = true;
                            // Line breaks become " | " and the text is cut at 1500 characters,
                            // keeping the log entry on one line.
                            var flat = (body ?? string.Empty).Replace("\r\n", " | ");
                            _log("Synchronisierungsprotokoll nicht erkannt, bleibt stehen: "
                                + (flat.Length > 1500 ? flat.Substring(0, 1500) : flat));
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                    }
                    finally
                    {
                        Release(o);
                    }
                }
            }
            finally
            {
                Release(items);
            }
            var storeId = store.StoreID;
            var removed = 0;
            foreach (var id in harmless)
            {
                object o = null;
                try
                {
                    // Items are fetched again by EntryID and store ID because the objects from the
                    // scan have already been released.
                    o = _app.Session.GetItemFromID(id, storeId);
                    if (o is Outlook.MailItem mail)
                    {
                        mail.Delete();
                    }
                    else if (o is Outlook.PostItem post)
                    {
                        post.Delete();
                    }
                    removed++;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    _log("Synchronisierungsprotokoll nicht entfernt: " + ex.Message);
                }
                finally
                {
                    Release(o);
                }
            }
            Release(folder);
            return removed;
        }

        /// <summary>
        /// Null and non-COM values are ignored.
        /// </summary>
        static void Release(object o)
        {
            if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            }
        }
    }
}
