using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Postfächer, die andere im Web-Portal mit diesem Nutzer teilen.
    public sealed class MailboxSharing
    {
        /// <summary>
        /// Empty, not null, when the response has no "sharedWithMe".
        /// </summary>
        [JsonProperty("sharedWithMe")] public List<MailboxGrant> SharedWithMe { get; set; } = new List<MailboxGrant>();
    }

    // Ein geteiltes Postfach und die Stufe der Freigabe; unter 2 nur lesen.
    public sealed class MailboxGrant
    {
        [JsonProperty("address")] public string Address { get; set; }
        [JsonProperty("level")] public int Level { get; set; }
    }
}
