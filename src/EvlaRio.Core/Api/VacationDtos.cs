/*
 * Maps the JSON of a mailbox's out-of-office notice in both directions. VacationInfo is read from
 * replies, and VacationRequest is sent to create or change the notice. Both start ForwardTo as an
 * empty list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Die Abwesenheitsnotiz eines Postfachs.
    public sealed class VacationInfo
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("until")]
        public string Until { get; set; }

        [JsonProperty("expired")]
        public bool Expired { get; set; }

        [JsonProperty("forwardTo")]
        public List<string> ForwardTo { get; set; } = new List<string>();
    }

    // Anlegen oder Ändern.
    public sealed class VacationRequest
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// NullValueHandling.Include writes a null From or Until as an explicit JSON null even when
        /// the serializer settings drop nulls. So a cleared date still appears in the request
        /// instead of being left out.
        /// </summary>
        [JsonProperty("from", NullValueHandling = NullValueHandling.Include)]
        public string From { get; set; }

        [JsonProperty("until", NullValueHandling = NullValueHandling.Include)]
        public string Until { get; set; }

        [JsonProperty("forwardTo")]
        public List<string> ForwardTo { get; set; } = new List<string>();
    }
}
