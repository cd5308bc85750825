/*
 * Writes archived mails into a PST file through Outlook. Open attaches the file to the session if
 * needed, finds or creates the archive folder and returns an instance bound to it. Each Add
 * converts raw EML bytes to a .msg file in the instance's temp directory, opens it as a shared
 * item, marks it read and moves it into that folder. Dispose releases the folder and deletes the
 * temp directory, so Add can't work after Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    // Legt archivierte Mails als gelesene Nachrichten in einem Ordner einer PST-Datei ab.
    internal sealed class PstExport : IDisposable
    {
        /// <summary>
        /// Matched case-insensitively against the root's subfolders and created if missing.
        /// </summary>
        public const string FolderName = "GoBD-Archiv";

        private const string MessageFlags = "http://schemas.microsoft.com/mapi/proptag/0x0E070003";
        private const int MsgFlagRead = 1;

        private readonly Outlook.Application _app;
        private readonly string _temp;
        private Outlook.Folder _folder;

        private PstExport(Outlook.Application app, Outlook.Folder folder)
        {
            _app = app;
            _folder = folder;
            // Each instance gets its own GUID-named directory, which Dispose deletes recursively.
            _temp = Path.Combine(Path.GetTempPath(), "EvlaRio Export " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_temp);
        }

        // Der Anzeigename einer PST-Datei ist ihr Dateiname ohne Endung.
        public static string DisplayName(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public static PstExport Open(Outlook.Application app, string path)
        {
            // Normalised once, so Find can compare it with each store's full path.
            path = Path.GetFullPath(path);

            // Checked before AddStoreEx, which creates a missing file, so only a PST that didn't
            // exist yet gets its root renamed.
            bool creating = !File.Exists(path);
            Outlook.NameSpace session = app.Session;
            Outlook.Store store = Find(session, path);
            if (store == null)
            {
                // Die Datei wird danach über ihren Pfad wiedergefunden.
                session.AddStoreEx(path, Outlook.OlStoreType.olStoreUnicode);
                // AddStoreEx returns nothing, so the new store is looked up again by path; if it
                // still isn't found, Open throws.
                store = Find(session, path) ?? throw new InvalidOperationException(
                    "Outlook hat die PST-Datei nicht geöffnet: " + path);
            }

            var root = (Outlook.Folder)store.GetRootFolder();
            if (creating)
            {
                // The root takes the file name without extension, so Archiv.pst shows as "Archiv".
                // A rename failure is ignored.
                try { root.Name = DisplayName(path); } catch (COMException) { }
            }

            Outlook.Folder folder = null;
            foreach (Outlook.Folder existing in root.Folders)
            {
                if (string.Equals(existing.Name, FolderName, StringComparison.OrdinalIgnoreCase))
                {
                    folder = existing;
                    break;
                }
            }
            folder = folder ?? (Outlook.Folder)root.Folders.Add(FolderName, Outlook.OlDefaultFolders.olFolderInbox);

            return new PstExport(app, folder);
        }

        /// <summary>
        /// Compares full paths case-insensitively. Stores whose path is empty or can't be read are
        /// skipped.
        /// </summary>
        private static Outlook.Store Find(Outlook.NameSpace session, string path)
        {
            foreach (Outlook.Store store in session.Stores)
            {
                string storePath;
                try
                {
                    storePath = store.FilePath;
                }
                catch (COMException)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(storePath)
                    && string.Equals(Path.GetFullPath(storePath), path, StringComparison.OrdinalIgnoreCase))
                {
                    return store;
                }
            }
            return null;
        }

        // Wandelt die EML-Daten in eine .msg-Datei, öffnet sie in Outlook und verschiebt sie in den
        // Archivordner.
        public void Add(byte[] eml)
        {
            // Both files share one GUID stem, so separate calls never overwrite each other's
            // files.
            string stem = Path.Combine(_temp, Guid.NewGuid().ToString("N"));
            string source = stem + ".eml";
            string target = stem + ".msg";

            File.WriteAllBytes(source, eml);
            object item = null;
            try
            {
                MsgKit.Converter.ConvertEmlToMsg(source, target);
                // The converted .msg is opened as an Outlook item, and Move then places it in the
                // archive folder.
                item = _app.Session.OpenSharedItem(target);

                var mail = item as Outlook.MailItem;
                if (mail == null)
                {
                    throw new InvalidOperationException("Outlook konnte die Mail nicht als E-Mail öffnen.");
                }

                // Als gelesen markieren.
                try
                {
                    // Replaces the whole flags value with the read bit. If this fails, the mail is
                    // archived unread.
                    mail.PropertyAccessor.SetProperty(MessageFlags, MsgFlagRead);
                }
                catch (COMException)
                {
                }

                // Move returns the moved item as a separate COM object, which is released right
                // away.
                object moved = mail.Move(_folder);

                if (moved != null && Marshal.IsComObject(moved))
                {
                    Marshal.ReleaseComObject(moved);
                }
            }
            finally
            {
                // Runs on every outcome: the opened item is released and both temp files are
                // deleted. File.Delete does nothing for a .msg that was never written.
                if (item != null && Marshal.IsComObject(item))
                {
                    Marshal.ReleaseComObject(item);
                }

                try
                {
                    File.Delete(source);
                    File.Delete(target);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// A second call skips the release because _folder is null. Failures deleting the temp
        /// directory are ignored.
        /// </summary>
        public void Dispose()
        {
            if (_folder != null)
            {
                if (Marshal.IsComObject(_folder)) Marshal.ReleaseComObject(_folder);
                _folder = null;
            }

            try
            {
                Directory.Delete(_temp, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
