/*
 * Defines the archive search filter and the JSON shapes of the archive replies: a message with its
 * attachments, a raw message as Base64, and a restore result. ArchiveQuery turns its optional
 * filters into a URL query string and converts local dates the user picked into Unix seconds. The
 * reply classes only map JSON names to properties through Newtonsoft attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Das Archiv-Cockpit: Filter der Suche, eine archivierte Nachricht und ihre Anhänge.

    public sealed class ArchiveQuery
    {
        public string Text { get; set; }

        public DateTime? From { get; set; }

        public DateTime? Until { get; set; }

        public string Mailbox { get; set; }

        public int Limit { get; set; } = 100;

        public int Offset { get; set; }

        /// <summary>
        /// Only the filters that are set are added, in the order q, from, to, mailbox, offset,
        /// limit, and text values are trimmed and URL-escaped. Limit is always sent, even at zero,
        /// but offset is left out while it is zero. Example: Text " Rechnung " with no dates gives
        /// q=Rechnung&amp;limit=100.
        /// </summary>
        public string ToQueryString()
        {
            var items = new List<string>();
            if (!string.IsNullOrWhiteSpace(Text)) items.Add("q=" + Uri.EscapeDataString(Text.Trim()));
            // Date drops the time of day, so the range starts at local midnight of the chosen day.
            if (From.HasValue) items.Add("from=" + Unix(From.Value.Date));
            // "bis 30.4." soll den 30.4. einschließen, also bis Mitternacht des 1.5.
            if (Until.HasValue) items.Add("to=" + Unix(Until.Value.Date.AddDays(1)));
            if (!string.IsNullOrWhiteSpace(Mailbox)) items.Add("mailbox=" + Uri.EscapeDataString(Mailbox.Trim()));
            if (Offset > 0) items.Add("offset=" + Offset);
            items.Add("limit=" + Limit);
            return string.Join("&", items);
        }

        private static long Unix(DateTime local)
        {
            // Was der Nutzer wählt, ist Ortszeit.
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeSeconds();
        }
    }

    public sealed class ArchiveAttachment
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }
    }

    public sealed class ArchiveMessage
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("mailbox")]
        public string Mailbox { get; set; }

        [JsonProperty("direction")]
        public string Direction { get; set; }

        [JsonProperty("date")]
        public long Date { get; set; }

        [JsonProperty("archivedAt")]
        public long ArchivedAt { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("to")]
        public string To { get; set; }

        [JsonProperty("cc")]
        public string Cc { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("verified")]
        public bool Verified { get; set; }

        [JsonProperty("attachments")]
        public List<ArchiveAttachment> Attachments { get; set; } = new List<ArchiveAttachment>();
    }

    public sealed class ArchiveEml
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("date")]
        public long Date { get; set; }

        [JsonProperty("eml")]
        public string Eml { get; set; }

        /// <summary>
        /// Decodes Eml from Base64. A null Eml yields an empty array, and text that is not valid
        /// Base64 makes Convert throw a FormatException.
        /// </summary>
        public byte[] Bytes()
        {
            return Convert.FromBase64String(Eml ?? string.Empty);
        }
    }

    public sealed class ArchiveRestoreResult
    {
        [JsonProperty("restored")]
        public int Restored { get; set; }

        [JsonProperty("folder")]
        public string Folder { get; set; }
    }
}
