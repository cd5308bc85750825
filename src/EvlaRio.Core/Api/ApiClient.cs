/*
 * Wraps the portal's JSON-over-HTTP API for one server address and an optional bearer token. The
 * constructor normalizes the address and configures an HttpClient over a shared decompressing
 * handler. Nearly every endpoint method builds a relative path and hands it to SendAsync, which
 * serializes the body, sends the request, and either deserializes the reply or turns the error
 * status into an ApiException through Error. File transfers take separate paths: DownloadAsync
 * streams a reply to disk under an idle timeout, while UploadAsync opens an upload, sends
 * fixed-size parts through PutPartAsync and then completes the upload, deleting it again on
 * failure. Timeouts and transport failures become ApiErrorKind.Network, but cancellation requested
 * by the caller is passed on unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvlaRio.Core.Api
{
    /// <summary>
    /// Spricht die API des Portals an.
    /// </summary>
    public sealed class ApiClient : IDisposable
    {
        /// <summary>Wird als Benutzeragent mitgeschickt.</summary>
        public const string ClientVersion = "1.0.0";

        /// <summary>
        /// Used both for serializing request bodies and for deserializing replies. Because nulls
        /// are ignored, a null property such as parent in CloudCreateFolderAsync is left out of the
        /// JSON instead of being sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            // Nullfelder nicht senden.
            NullValueHandling = NullValueHandling.Ignore,
        };

        // Ein Handler für alle Clients.
        private static readonly Lazy<HttpClientHandler> SharedHandler = new Lazy<HttpClientHandler>(() =>
        {
            // Built on the first access to SharedHandler.Value and then reused by every ApiClient
            // created without its own handler; clients pass disposeHandler: false, so disposing
            // one client leaves the handler usable by the others.
            var handler = new HttpClientHandler();
            // Decompression is requested only where the handler reports support for it.
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression =
                    System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            }
            return handler;
        });

        /// <summary>
        /// One HttpClient per ApiClient; its Timeout also limits each pause in a download stream,
        /// not only the wait for headers.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Uri _base;
        /// <summary>
        /// Set only when a non-empty token was given; Error uses it to tell a rejected token from a
        /// failed login.
        /// </summary>
        private readonly bool _withToken;

        public ApiClient(string serverUrl, string token = null, HttpMessageHandler handler = null, TimeSpan? timeout = null)
        {
            // Runs first, so an empty or malformed address throws ArgumentException before any
            // HttpClient exists.
            _base = NormalizeServer(serverUrl);
            // handler == null ⇒ der gemeinsame Handler; ein explizit übergebener (Tests) bleibt unangetastet
            _http = new HttpClient(handler ?? SharedHandler.Value, disposeHandler: false) { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("EvlaRio-Outlook", ClientVersion));
            // With a null or empty token no Authorization header is sent, which is the state
            // RegisterAsync runs in.
            if (!string.IsNullOrEmpty(token))
            {
                _withToken = true;
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        public Uri BaseUri { get { return _base; } }

        public static Uri NormalizeServer(string serverUrl)
        {
            string value = (serverUrl ?? string.Empty).Trim();
            // Because null becomes an empty string before the trim, null, empty and all-whitespace
            // input all end up here.
            if (value.Length == 0) throw new ArgumentException("Keine Serveradresse angegeben.");

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !IsLocal(value.Substring(7)))
            {
                // Der Bearer-Token darf nie im Klartext reisen
                value = "https://" + value.Substring(7);
            }
            else if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value; // schlichter Hostname
            }
            // TrimEnd removes every trailing slash, so any number of them collapses to one.
            value = value.TrimEnd('/') + "/";
            Uri uri;
            // The message quotes the caller's original input, not the rewritten value.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) throw new ArgumentException("Die Serveradresse ist ungültig: " + serverUrl);
            return uri;
        }

        /// <summary>
        /// The host is taken as the text before the first '/' or ':' and lower-cased, so
        /// "LOCALHOST:5000/x" yields "localhost" and counts as local; only these two exact names
        /// qualify.
        /// </summary>
        private static bool IsLocal(string hostAndPath)
        {
            string host = hostAndPath.Split('/', ':')[0].ToLowerInvariant();
            return host == "localhost" || host == "127.0.0.1";
        }

        // ---- Endpunkte -----------------------------------------------------

        public Task<RegisterResult> RegisterAsync(string email, string password, string device, CancellationToken ct = default(CancellationToken))
        {
            // Serialized as {"email":…,"password":…,"device":…}. When no token is configured, a
            // 401 reply is reported as wrong credentials by Error.
            return SendAsync<RegisterResult>(HttpMethod.Post, "api/v1/portal/addin/register", new { email, password, device }, ct);
        }

        public Task<MeInfo> MeAsync(CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<MeInfo>(HttpMethod.Get, "api/v1/portal/me", null, ct);
        }

        public Task<VacationInfo> VacationAsync(CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<VacationInfo>(HttpMethod.Get, "api/v1/portal/vacation", null, ct);
        }

        public Task<VacationInfo> SaveVacationAsync(VacationRequest request, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<VacationInfo>(HttpMethod.Put, "api/v1/portal/vacation", request, ct);
        }

        public async Task<List<Colleague>> ColleaguesAsync(CancellationToken ct = default(CancellationToken))
        {
            List<Colleague> colleagues = await SendAsync<List<Colleague>>(HttpMethod.Get, "api/v1/portal/colleagues", null, ct)
                .ConfigureAwait(false);
            // SendAsync returns null for a blank success body; substituting an empty list spares
            // callers a null check, and the other list endpoints below follow the same pattern.
            return colleagues ?? new List<Colleague>();
        }

        public async Task<List<SharedMailbox>> SharedAsync(CancellationToken ct = default(CancellationToken))
        {
            List<SharedMailbox> mailboxes = await SendAsync<List<SharedMailbox>>(HttpMethod.Get, "api/v1/portal/shared", null, ct)
                .ConfigureAwait(false);
            return mailboxes ?? new List<SharedMailbox>();
        }

        public async Task<List<SharedMailbox>> SaveSharedAsync(IEnumerable<string> enabled, CancellationToken ct = default(CancellationToken))
        {
            // The sequence is copied into a List so it serializes as a JSON array; a null argument
            // makes the List constructor throw ArgumentNullException.
            var body = new { enabled = new List<string>(enabled) };
            List<SharedMailbox> mailboxes = await SendAsync<List<SharedMailbox>>(HttpMethod.Put, "api/v1/portal/shared", body, ct)
                .ConfigureAwait(false);
            return mailboxes ?? new List<SharedMailbox>();
        }

        public async Task<List<CalendarInfo>> CalendarsAsync(CancellationToken ct = default(CancellationToken))
        {
            List<CalendarInfo> list = await SendAsync<List<CalendarInfo>>(HttpMethod.Get, "api/v1/portal/calendars", null, ct).ConfigureAwait(false);
            return list ?? new List<CalendarInfo>();
        }

        /// <summary>Speichert, welche fremden Kalender abonniert werden.</summary>
        public async Task<List<string>> SaveCalendarSubscriptionsAsync(IEnumerable<string> owners, CancellationToken ct = default(CancellationToken))
        {
            // Sent as {"owners":[…]}; the reply is the list of owners the server now has
            // subscribed.
            var body = new { owners = new List<string>(owners) };
            List<string> subscribed = await SendAsync<List<string>>(
                HttpMethod.Put, "api/v1/portal/calendars/subscriptions", body, ct).ConfigureAwait(false);
            return subscribed ?? new List<string>();
        }

        public Task<CalendarChanges> CalendarChangesAsync(string owner, long since, CancellationToken ct = default(CancellationToken))
        {
            // The owner is escaped as a single path segment, so "a/b" is sent as "a%2Fb"; since is
            // appended as its decimal text.
            return SendAsync<CalendarChanges>(HttpMethod.Get,
                "api/v1/portal/calendars/" + Uri.EscapeDataString(owner) + "/changes?since=" + since, null, ct);
        }

        public Task<CalendarEvent> SaveEventAsync(string owner, string uid, CalendarEvent ev, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<CalendarEvent>(HttpMethod.Put,
                "api/v1/portal/calendars/" + Uri.EscapeDataString(owner) + "/events/" + Uri.EscapeDataString(uid), ev, ct);
        }

        public Task DeleteEventAsync(string owner, string uid, CancellationToken ct = default(CancellationToken))
        {
            // JObject serves only as a target type so the call goes through SendAsync's error
            // handling; a reply body is parsed and discarded, and a non-object JSON reply surfaces
            // as an ApiException of kind Network.
            return SendAsync<JObject>(HttpMethod.Delete,
                "api/v1/portal/calendars/" + Uri.EscapeDataString(owner) + "/events/" + Uri.EscapeDataString(uid), null, ct);
        }

        public Task<ContactChanges> ContactChangesAsync(long since, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<ContactChanges>(HttpMethod.Get, "api/v1/portal/contacts?since=" + since, null, ct);
        }

        public Task<Contact> SaveContactAsync(string uid, Contact contact, CancellationToken ct = default(CancellationToken))
        {
            // The uid is escaped so it stays one path segment.
            return SendAsync<Contact>(HttpMethod.Put, "api/v1/portal/contacts/" + Uri.EscapeDataString(uid), contact, ct);
        }

        public Task DeleteContactAsync(string uid, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<JObject>(HttpMethod.Delete, "api/v1/portal/contacts/" + Uri.EscapeDataString(uid), null, ct);
        }

        /// <summary>Postfächer, die im Web-Portal geteilt oder delegiert werden.</summary>
        public async Task<MailboxSharing> MailboxSharingAsync(CancellationToken ct = default(CancellationToken))
        {
            MailboxSharing s = await SendAsync<MailboxSharing>(HttpMethod.Get,
                "api/v1/portal/mailbox-sharing", null, ct).ConfigureAwait(false);
            // A blank reply yields a default MailboxSharing instead of null.
            return s ?? new MailboxSharing();
        }

        public async Task<List<DirectoryEntry>> DirectoryAsync(CancellationToken ct = default(CancellationToken))
        {
            List<DirectoryEntry> entries = await SendAsync<List<DirectoryEntry>>(HttpMethod.Get, "api/v1/portal/directory", null, ct)
                .ConfigureAwait(false);
            return entries ?? new List<DirectoryEntry>();
        }

        // ---- Archiv --------------------------------------------------------

        /// <summary>Verwaltete Postfächer, deren Mailkopien im Archiv liegen.</summary>
        public async Task<List<ArchiveMailbox>> ArchiveMailboxesAsync(CancellationToken ct = default(CancellationToken))
        {
            List<ArchiveMailbox> boxes = await SendAsync<List<ArchiveMailbox>>(
                HttpMethod.Get, "api/v1/portal/archive/mailboxes", null, ct).ConfigureAwait(false);
            return boxes ?? new List<ArchiveMailbox>();
        }

        /// <summary>Durchsucht das Archiv.</summary>
        public async Task<ArchiveSearchResult> ArchiveSearchAsync(ArchiveQuery query, CancellationToken ct = default(CancellationToken))
        {
            // The query's own string is appended directly after "?" without further escaping here.
            ArchiveSearchResult result = await SendAsync<ArchiveSearchResult>(
                HttpMethod.Get, "api/v1/portal/archive?" + query.ToQueryString(), null, ct).ConfigureAwait(false);
            return result ?? new ArchiveSearchResult();
        }

        /// <summary>Ein einzelner Archiveintrag.</summary>
        public Task<ArchiveMessage> ArchiveMessageAsync(long id, CancellationToken ct = default(CancellationToken))
        {
            // The id is appended as its decimal text.
            return SendAsync<ArchiveMessage>(HttpMethod.Get, "api/v1/portal/archive/" + id, null, ct);
        }

        /// <summary>Ein Archiveintrag als EML.</summary>
        public Task<ArchiveEml> ArchiveEmlAsync(long id, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<ArchiveEml>(HttpMethod.Get, "api/v1/portal/archive/" + id + "/eml", null, ct);
        }

        /// <summary>Stellt die angegebenen Archiveinträge wieder her.</summary>
        public Task<ArchiveRestoreResult> ArchiveRestoreAsync(IEnumerable<long> ids, CancellationToken ct = default(CancellationToken))
        {
            // Sent as {"ids":[…]}; the ids are copied first, so a lazy sequence is enumerated once
            // at this point.
            return SendAsync<ArchiveRestoreResult>(HttpMethod.Post, "api/v1/portal/archive/restore",
                new { ids = new List<long>(ids) }, ct);
        }

        /// <summary>Bricht eine geplante Nachricht ab. Meldet der Server einen Fehler, liegt er als
        /// <see cref="ApiException"/> vor.</summary>
        public Task<ScheduledCancelResult> CancelScheduledAsync(string id, CancellationToken ct = default(CancellationToken))
        {
            // new { } serializes to "{}", so this POST carries an empty JSON object rather than no
            // content; the other new { } bodies behave the same way.
            return SendAsync<ScheduledCancelResult>(HttpMethod.Post,
                "api/v1/portal/scheduled/" + Uri.EscapeDataString(id) + "/cancel", new { }, ct);
        }

        /// <summary>Eingestellte Wiedervorlagen.</summary>
        public async Task<List<Followup>> FollowupsAsync(CancellationToken ct = default(CancellationToken))
        {
            FollowupList list = await SendAsync<FollowupList>(HttpMethod.Get, "api/v1/portal/followups", null, ct).ConfigureAwait(false);
            // The server wraps the list in a FollowupList; the null-conditional covers both a
            // blank body and a missing Items.
            return list?.Items ?? new List<Followup>();
        }

        /// <summary>Stellt eine neue Wiedervorlage ein und liefert die aktualisierte Liste zurück.</summary>
        public async Task<List<Followup>> AddFollowupAsync(FollowupRequest request, CancellationToken ct = default(CancellationToken))
        {
            FollowupList list = await SendAsync<FollowupList>(HttpMethod.Post, "api/v1/portal/followups", request, ct).ConfigureAwait(false);
            // The same unwrapping as in FollowupsAsync, applied to the list returned after the
            // addition.
            return list?.Items ?? new List<Followup>();
        }

        /// <summary>Hausweite Signatur des Mandanten.</summary>
        public Task<SignatureInfo> SignatureAsync(CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<SignatureInfo>(HttpMethod.Get, "api/v1/portal/signature", null, ct);
        }

        /// <summary>Phishing-Informationen des Servers.</summary>
        public Task<PhishingInfo> PhishingInfoAsync(CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<PhishingInfo>(HttpMethod.Get, "api/v1/portal/phishing", null, ct);
        }

        /// <summary>Meldet eine Mail als Phishing.</summary>
        public Task<PhishingReportResult> ReportPhishingAsync(string sender, string subject, CancellationToken ct = default(CancellationToken))
        {
            // Only sender and subject are sent; fields that are null are omitted by the serializer
            // settings.
            return SendAsync<PhishingReportResult>(HttpMethod.Post, "api/v1/portal/phishing/report",
                new { sender, subject }, ct);
        }

        /// <summary>Web-Anmeldelink für das Portal.</summary>
        public async Task<string> PortalLinkAsync(CancellationToken ct = default(CancellationToken))
        {
            JObject result = await SendAsync<JObject>(HttpMethod.Post, "api/v1/portal/addin/portal-link", new { }, ct).ConfigureAwait(false);
            // Yields null when the reply is blank, because result is then null, and also when the
            // reply has no "url" property.
            return (string)result?["url"];
        }

        /// <summary>Widerruft den Zugang dieses Geräts auf dem Server.</summary>
        public Task LogoutAsync(CancellationToken ct = default(CancellationToken))
        {
            // The DELETE-free POST with an empty object body; after it succeeds the token in this
            // client is no longer of use to the server.
            return SendAsync<JObject>(HttpMethod.Post, "api/v1/portal/addin/logout", new { }, ct);
        }

        // ---- Drive ---------------------------------------------------------

        /// <summary>Ob Drive für diesen Mandanten freigeschaltet ist.</summary>
        public Task<CloudAddinInfo> CloudInfoAsync(CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<CloudAddinInfo>(HttpMethod.Get, "api/v1/portal/cloud/addin", null, ct);
        }

        public async Task<List<CloudFolder>> CloudFoldersAsync(CancellationToken ct = default(CancellationToken))
        {
            CloudFolderList list = await SendAsync<CloudFolderList>(HttpMethod.Get, "api/v1/portal/cloud/folders", null, ct).ConfigureAwait(false);
            // As in FollowupsAsync, the list arrives wrapped in an object.
            return list?.Folders ?? new List<CloudFolder>();
        }

        /// <summary>Einträge von <paramref name="view"/> ab <paramref name="folder"/> (0 = Drive-Wurzel);
        /// <paramref name="search"/> wird als Suchbegriff mitgeschickt.</summary>
        public Task<CloudListing> CloudListAsync(string view, long folder, string search = null, CancellationToken ct = default(CancellationToken))
        {
            // A null view falls back to "meine", folder is added only when positive, and a blank
            // search is omitted. Example: view null, folder 12, search " x " produces
            // "view=meine&folder=12&q=x".
            string query = "view=" + Uri.EscapeDataString(view ?? "meine")
                           + (folder > 0 ? "&folder=" + folder : string.Empty)
                           + (string.IsNullOrWhiteSpace(search) ? string.Empty : "&q=" + Uri.EscapeDataString(search.Trim()));
            return SendAsync<CloudListing>(HttpMethod.Get, "api/v1/portal/cloud?" + query, null, ct);
        }

        /// <param name="view">Drive, in dem der Ordner entsteht.</param>
        public Task<JObject> CloudCreateFolderAsync(string view, long parent, string name, CancellationToken ct = default(CancellationToken))
        {
            // A parent of 0 or less becomes null, which the serializer settings drop, so the body
            // then has only view and name.
            return SendAsync<JObject>(HttpMethod.Post, "api/v1/portal/cloud/folders",
                new { view, parent = parent > 0 ? parent : (long?)null, name }, ct);
        }

        /// <param name="progress">Anteil 0…1 des Herunterladens.</param>
        public Task CloudDownloadAsync(long id, string path,
                                            IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // Writes the file to path through DownloadAsync, overwriting any existing file there.
            return DownloadAsync("api/v1/portal/cloud/files/" + id + "/download", path, progress, ct);
        }

        /// <summary>Lädt einen früheren Stand herunter.</summary>
        public Task CloudVersionDownloadAsync(long version, string path,
                                                   IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            return DownloadAsync("api/v1/portal/cloud/versions/" + version + "/download", path, progress, ct);
        }

        public Task<CloudVersionList> CloudVersionsAsync(long node, CancellationToken ct = default(CancellationToken))
        {
            // The node id forms part of the path as its decimal text.
            return SendAsync<CloudVersionList>(HttpMethod.Get, "api/v1/portal/cloud/nodes/" + node + "/versions", null, ct);
        }

        public Task<JObject> CloudRestoreVersionAsync(long version, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<JObject>(HttpMethod.Post, "api/v1/portal/cloud/versions/" + version + "/restore", new { }, ct);
        }

        /// <summary>Legt ein weiteres Drive an.</summary>
        public Task<CloudDriveAccess> CloudDriveAsync(string name, CancellationToken ct = default(CancellationToken))
        {
            // Sent as {"name":…}.
            return SendAsync<CloudDriveAccess>(HttpMethod.Post, "api/v1/portal/cloud/drive", new { name }, ct);
        }

        /// <summary>Lädt eine Datei herunter. Mit <paramref name="progress"/> wird gemeldet,
        /// wie weit das Lesen der Datei ist, sofern der Server die Länge nennt.</summary>
        private async Task DownloadAsync(string relative, string path, IProgress<double> progress, CancellationToken ct)
        {
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead makes GetAsync return as soon as the headers arrive, so the
                // body is streamed to disk instead of being buffered in memory.
                response = await _http.GetAsync(new Uri(_base, relative), HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException without a cancelled ct means the client Timeout expired;
                // if the caller cancelled, the filter lets the exception pass unchanged.
                throw new ApiException(ApiErrorKind.Network, 0, "Zeitüberschreitung beim Herunterladen", ex);
            }
            catch (HttpRequestException ex)
            {
                // The inner exception usually carries the concrete socket or name-resolution
                // cause, so its message is preferred.
                throw new ApiException(ApiErrorKind.Network, 0, (ex.InnerException ?? ex).Message, ex);
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read whole and interpreted by Error exactly as in
                    // SendAsync.
                    string errorBody = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;
                    throw Error(response.StatusCode, errorBody, _withToken);
                }
                // A missing Content-Length gives 0, and with total at 0 no progress is reported at
                // all.
                long total = response.Content.Headers.ContentLength.GetValueOrDefault();
                // Nach den Kopfzeilen gilt die Zeitüberschreitung des Clients für jede Pause im Datenstrom.
                using (var idle = new CancellationTokenSource())
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (idle.Token.Register(source.Dispose))
                using (Stream target = File.Create(path))
                {
                    // One reusable 81920-byte buffer bounds the memory used per read, whatever the
                    // file size.
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int read;
                    try
                    {
                        // The idle timer is armed before the first read and re-armed after every
                        // chunk, so Timeout limits each pause rather than the whole transfer. When
                        // it fires, the registration disposes source, which makes the pending
                        // ReadAsync fail.
                        idle.CancelAfter(_http.Timeout);
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            done += read;
                            // Example: after 40960 of 163840 bytes the reported value is 0.25.
                            if (total > 0) progress?.Report((double)done / total);
                            idle.CancelAfter(_http.Timeout);
                        }
                    }
                    catch (Exception ex) when (idle.IsCancellationRequested)
                    {
                        // Only failures that occur after the idle timer fired are reported as a
                        // timeout; other exceptions, including caller cancellation, propagate as
                        // they are.
                        throw new ApiException(ApiErrorKind.Network, 0, "Zeitüberschreitung beim Herunterladen", ex);
                    }
                }
            }
        }

        /// <summary>Legt einen Freigabelink an.</summary>
        public Task<CloudLink> CloudLinkAsync(long node, int days, string password, bool attachment, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<CloudLink>(HttpMethod.Post, "api/v1/portal/cloud/links",
                new { node, days, password = password ?? string.Empty, attachment }, ct);
        }

        /// <summary>Lädt eine lokale Datei hoch.</summary>
        /// <param name="progress">Anteil 0…1 der hochgeladenen Teile.</param>
        public Task<CloudItem> CloudUploadAsync(string path, string name, string view, long parent,
                                                      IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // The length is read before anything is sent and passed on as size in the start body.
            long length = new FileInfo(path).Length;
            return UploadAsync(path, new { view, parent = parent > 0 ? parent : (long?)null, name, size = length }, progress, ct);
        }

        /// <summary>Lädt eine neue Fassung eines vorhandenen Eintrags hoch.</summary>
        public Task<CloudItem> CloudReplaceAsync(string path, long node,
                                                      IProgress<double> progress = null, CancellationToken ct = default(CancellationToken))
        {
            long length = new FileInfo(path).Length;
            // Same flow as CloudUploadAsync, but the start body names the existing node instead of
            // a parent and name.
            return UploadAsync(path, new { node, size = length }, progress, ct);
        }

        /// <summary>Sperrt den Eintrag für andere.</summary>
        public Task<CloudEntry> CloudLockAsync(long node, CancellationToken ct = default(CancellationToken))
        {
            // The empty object body makes this POST carry "{}".
            return SendAsync<CloudEntry>(HttpMethod.Post, "api/v1/portal/cloud/nodes/" + node + "/lock", new { }, ct);
        }

        public Task<CloudEntry> CloudUnlockAsync(long node, CancellationToken ct = default(CancellationToken))
        {
            // Unlocking uses DELETE on the same path that CloudLockAsync posts to.
            return SendAsync<CloudEntry>(HttpMethod.Delete, "api/v1/portal/cloud/nodes/" + node + "/lock", null, ct);
        }

        /// <summary>Schickt die Datei in Teilen der vom Server vorgegebenen Größe.</summary>
        private async Task<CloudItem> UploadAsync(string path, object start, IProgress<double> progress, CancellationToken ct)
        {
            // Opening the upload lies outside the try block: if it fails there is no upload id
            // yet, so nothing is deleted. The reply supplies Id, PartSize and Parts.
            CloudUpload upload = await SendAsync<CloudUpload>(HttpMethod.Post, "api/v1/portal/cloud/uploads", start, ct)
                .ConfigureAwait(false);
            try
            {
                // The sharing flags let other processes read, write or delete the file while it is
                // being sent.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // One buffer of PartSize bytes is reused for every part.
                    var buffer = new byte[upload.PartSize];
                    for (int n = 0; n < upload.Parts; n++)
                    {
                        // ReadAsync may return fewer bytes than requested, so reading repeats
                        // until the buffer is full or the file ends. For example, a 10 MB file
                        // with a PartSize of 4 MB and 3 Parts is sent as parts of 4, 4 and 2 MB.
                        int read = 0;
                        while (read < buffer.Length)
                        {
                            int step = await file.ReadAsync(buffer, read, buffer.Length - read, ct).ConfigureAwait(false);
                            if (step == 0) break;
                            read += step;
                        }
                        // Only the bytes actually read are sent, so a short last part carries no
                        // leftover data from the previous part.
                        await PutPartAsync(upload.Id, n, buffer, read, ct).ConfigureAwait(false);
                        // Example: after part 2 of 4 the reported value is 0.5.
                        progress?.Report((n + 1.0) / upload.Parts);
                    }
                }
                // Completion is requested only after all parts have been sent, and it returns the
                // resulting item.
                return await SendAsync<CloudItem>(HttpMethod.Post,
                    "api/v1/portal/cloud/uploads/" + upload.Id + "/complete", new { }, ct).ConfigureAwait(false);
            }
            catch
            {
                // Any failure, including cancellation, deletes the unfinished upload. The call
                // uses CancellationToken.None so it still runs after the caller cancelled, and an
                // ApiException from this cleanup is swallowed so that the original error is
                // rethrown.
                try
                {
                    await SendAsync<JObject>(HttpMethod.Delete,
                        "api/v1/portal/cloud/uploads/" + upload.Id, null, CancellationToken.None).ConfigureAwait(false);
                }
                catch (ApiException)
                {
                }
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        private async Task PutPartAsync(string id, int n, byte[] data, int length, CancellationToken ct)
        {
            // The path is formed from the upload id and the zero-based part index.
            using (var request = new HttpRequestMessage(HttpMethod.Put, new Uri(_base, "api/v1/portal/cloud/uploads/" + id + "/" + n)))
            {
                // The offset and length restrict the content to the valid prefix of the shared
                // buffer.
                request.Content = new ByteArrayContent(data, 0, length);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                HttpResponseMessage response;
                try
                {
                    // Timeouts and transport failures are mapped exactly as in SendAsync.
                    response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    throw new ApiException(ApiErrorKind.Network, 0, "Zeitüberschreitung beim Hochladen", ex);
                }
                catch (HttpRequestException ex)
                {
                    throw new ApiException(ApiErrorKind.Network, 0, (ex.InnerException ?? ex).Message, ex);
                }
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorBody = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;
                        throw Error(response.StatusCode, errorBody, _withToken);
                    }
                }
            }
        }

        /// <summary>Ein Aufruf: antwortet der Server mit Fehlerstatus, wird die
        /// fachliche Meldung aus dem JSON-Body (Feld <c>error</c>) herausgezogen.</summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken ct)
        {
            // Flow: build the request against the base address, send it, read the body as text,
            // then either deserialize it or convert it through Error. Both the request and the
            // response are disposed before the method returns.
            using (var request = new HttpRequestMessage(method, new Uri(_base, path)))
            {
                // A null body sends no content, as for GET and DELETE; otherwise the body goes out
                // as UTF-8 JSON.
                if (body != null) request.Content = new StringContent(JsonConvert.SerializeObject(body, Json), System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try
                {
                    response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    throw new ApiException(ApiErrorKind.Network, 0, "Zeitüberschreitung beim Server " + _base.Host, ex);
                }
                catch (HttpRequestException ex)
                {
                    throw new ApiException(ApiErrorKind.Network, 0, (ex.InnerException ?? ex).Message, ex);
                }
                using (response)
                {
                    // The body is read for both success and failure, because Error needs it to
                    // extract the server's message.
                    string text = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;
                    if (response.IsSuccessStatusCode)
                    {
                        // A blank success body, such as a 204 reply, returns default(T), which is
                        // null for every reference type used here.
                        if (string.IsNullOrWhiteSpace(text)) return default(T);
                        try
                        {
                            return JsonConvert.DeserializeObject<T>(text, Json);
                        }
                        catch (JsonException ex)
                        {
                            // Unparseable JSON on a success status is reported as kind Network,
                            // but Status keeps the real code rather than 0.
                            throw new ApiException(ApiErrorKind.Network, (int)response.StatusCode, "Unerwartete Antwort vom Server.", ex);
                        }
                    }
                    throw Error(response.StatusCode, text, _withToken);
                }
            }
        }

        /// <summary>
        /// Turns a failed status and its body into an ApiException. Examples: 503 with {"error":"
        /// Wartung "} gives kind Server, message "Wartung" and FromServer true; 401 with an empty
        /// body and no token gives kind Unauthorized with the wrong-credentials message and
        /// TokenRejected false.
        /// </summary>
        internal static ApiException Error(System.Net.HttpStatusCode status, string text, bool withToken)
        {
            string server = null;
            try
            {
                // An empty or non-JSON body throws a JsonException, which is swallowed below; a
                // JSON array becomes null through the as-cast. In both cases the fallback message
                // applies.
                var doc = JToken.Parse(text ?? string.Empty) as JObject;
                // Only a string "error" value counts; a number or an object there also falls back
                // to the generic message.
                if (doc != null && doc["error"] != null && doc["error"].Type == JTokenType.String)
                {
                    server = ((string)doc["error"]).Trim();
                }
            }
            catch (JsonException) { }

            int code = (int)status;
            ApiErrorKind kind;
            switch (code)
            {
                case 401: kind = ApiErrorKind.Unauthorized; break;
                case 403: kind = ApiErrorKind.Forbidden; break;
                case 404: kind = ApiErrorKind.NotFound; break;
                case 422: kind = ApiErrorKind.Validation; break;
                case 429: kind = ApiErrorKind.RateLimited; break;
                // Codes without their own case go to Server when they are 500 or higher, and to
                // Network otherwise, for example 400 or 409.
                default: kind = code >= 500 ? ApiErrorKind.Server : ApiErrorKind.Network; break;
            }
            bool fromServer = !string.IsNullOrEmpty(server);
            if (!fromServer)
            {
                // 401 ohne Token: die Anmeldung scheiterte an der Kennung
                server = code == 401 && !withToken
                    ? "E-Mail-Adresse oder Kennwort ist falsch."
                    : "Der Server antwortet mit Fehler " + code + ".";
            }
            // TokenRejected is true only for a 401 while a token was sent, which sets a revoked
            // token apart from failed credentials.
            return new ApiException(kind, code, server) { FromServer = fromServer, TokenRejected = code == 401 && withToken };
        }

        public void Dispose()
        {
            // Because the client was built with disposeHandler: false, the handler stays usable by
            // other instances.
            _http.Dispose();
        }
    }
}
