/*
 * Data classes bound to the archive JSON replies: per-mailbox statistics, search hits without a
 * message body, and the search result made of a total and its hits. ApiClient fills them through
 * Json.NET.
 */
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    public sealed class ArchiveMailbox
    {
        [JsonProperty("mailbox")] public string Mailbox { get; set; }
        [JsonProperty("messages")] public int Messages { get; set; }
        [JsonProperty("bytes")] public long Bytes { get; set; }
        [JsonProperty("since")] public long Since { get; set; }
    }

    /// <summary>Ein Archiveintrag der Suchliste — ohne Textkörper.</summary>
    public sealed class ArchiveHit
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("mailbox")] public string Mailbox { get; set; }
        /// <summary>„in" oder „out".</summary>
        [JsonProperty("direction")] public string Direction { get; set; }
        [JsonProperty("date")] public long Date { get; set; }
        [JsonProperty("from")] public string From { get; set; }
        [JsonProperty("to")] public string To { get; set; }
        [JsonProperty("subject")] public string Subject { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("attachments")] public string Attachments { get; set; }
        /// <summary>
        /// True only for the exact lower-case string "out"; "OUT" or null gives false.
        /// </summary>
        public bool Outgoing { get { return Direction == "out"; } }
        /// <summary>
        /// Any non-whitespace text in Attachments counts as having attachments.
        /// </summary>
        public bool HasAttachments { get { return !string.IsNullOrWhiteSpace(Attachments); } }
    }

    public sealed class ArchiveSearchResult
    {
        [JsonProperty("total")] public int Total { get; set; }
        /// <summary>
        /// Starts as an empty list, so a reply without "items" still gives an enumerable list;
        /// because ApiClient ignores null values, an explicit null leaves it empty too.
        /// </summary>
        [JsonProperty("items")] public System.Collections.Generic.List<ArchiveHit> Items { get; set; }
            = new System.Collections.Generic.List<ArchiveHit>();
    }
}
