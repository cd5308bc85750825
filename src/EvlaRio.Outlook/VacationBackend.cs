/*
 * Groups the delegates for loading vacation data and colleagues, for saving a request, and for
 * reporting token rejection, success and log text, together with the user's own address.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvlaRio.Core.Api;

namespace EvlaRio.Outlook
{
    /// <summary>Datenzugriff und Rückmeldungen für den Urlaub.</summary>
    internal sealed class VacationBackend
    {
        public Func<Task<VacationInfo>> Load;
        public Func<Task<List<Colleague>>> Colleagues;
        public Func<VacationRequest, Task<VacationInfo>> Save;
        public Action<ApiException> Rejected;
        public Action<VacationInfo> Saved;
        public Action<string> Log;
        public string OwnAddress;
    }
}
