using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>
    /// The seam behind <see cref="ArchiveForm"/> for the Outlook add-in. Each archive operation
    /// the form needs is supplied as a delegate, and runtime binds this backend.
    /// </summary>
    internal sealed class ArchiveBackend
    {
        /// <summary>
        /// ArchiveForm calls Mailboxes, Search, Message, Eml and Restore without null checks, so
        /// these must be set.
        /// </summary>
        public Func<Task<List<ArchiveMailbox>>>                 Mailboxes;
        public Func<ArchiveQuery, Task<ArchiveSearchResult>>    Search;
        public Func<long, Task<ArchiveMessage>>                 Message;
        /// <summary>Pull an archived message as a raw EML.</summary>
        public Func<long, Task<ArchiveEml>>                     Eml;
        public Func<List<long>, Task<ArchiveRestoreResult>>     Restore;

        /// <summary>
        /// Build a pst exporter for mailbox id. May be null.
        /// </summary>
        public Func<string, PstExport>                          OpenPst;

        /// <summary>Called after a restore. May be null.</summary>
        public Action<int, string>                              Restored;

        /// <summary>Called when the archive refused a request. May be null.</summary>
        public Action<ApiException>                             Rejected;

        /// <summary>
        /// Invoked only through ?., so it may stay null.
        /// </summary>
        public Action<string>                                   Log;
    }
}
