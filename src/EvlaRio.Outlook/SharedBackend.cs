using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    // Anbindung für fremde Postfächer: Laden, Speichern und Rückmeldungen an den Aufrufer.
    internal sealed class SharedBackend
    {
        /// <summary>
        /// Callbacks set by the caller; none has a default, so unassigned ones stay null.
        /// </summary>
        public Func<Task<List<SharedMailbox>>> Load;
        public Func<List<string>, Task<List<SharedMailbox>>> Save;
        public Action<ApiException> Rejected;
        public Action<List<SharedMailbox>> Saved;
        public Action<string> Log;
    }
}
