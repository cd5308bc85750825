/*
 * Converts between the server's calendar and contact shapes and the recurrence, busy-status and
 * time values used on the Outlook side. It also wraps the API client as change feeds for one
 * calendar, the personal contacts and the read-only company directory. OutlookMapping holds pure
 * conversions plus the Clean rules that trim data to length limits, and the calendar and contacts
 * remotes pass every saved item through Clean. Each remote creates a fresh ApiClient from its
 * factory per call and disposes it afterwards. ChangesAsync returns a level, a new cursor and a
 * list of uid, deleted, version and item tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvlaRio.Core.Api;

namespace EvlaRio.Core.Sync
{
    /// <summary>
    /// Plain carrier for an Outlook recurrence pattern, using the type numbers from Types and the
    /// day bitmask from Mask; by default it repeats every single unit with no end.
    /// </summary>
    public sealed class OutlookPattern
    {
        public int Type { get; set; }
        public int Interval { get; set; } = 1;
        public int DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int MonthOfYear { get; set; }
        public int Instance { get; set; }
        public bool NoEndDate { get; set; } = true;
        public DateTime? EndDate { get; set; }
        public int Occurrences { get; set; }
    }

    /// <summary>
    /// Hält Begriffe und Umrechnungen der Server-Schemata getrennt von COM-Zugriffen. Dadurch lassen
    /// sich Zeitzonen, Puffer, Serien, Kontaktdaten und Änderungszähler ohne installiertes Outlook prüfen.
    /// </summary>
    public static class OutlookMapping
    {
        /// <summary>
        /// Every Unix conversion here counts whole seconds from this UTC instant.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The index of each day is its bit position in the Outlook mask, so su is bit 0 (value 1)
        /// and sa is bit 6 (value 64).
        /// </summary>
        private static readonly string[] Days = { "su", "mo", "tu", "we", "th", "fr", "sa" };
        /// <summary>
        /// The array position is the Outlook pattern type number; slot 4 holds null, so FromOutlook
        /// rejects type 4.
        /// </summary>
        private static readonly string[] Types =
        {
            "daily", "weekly", "monthly", "monthNth", null, "yearly", "yearNth"
        };
        /// <summary>
        /// The position equals the Outlook busy-status number: 0 free, 1 tentative, 2 busy, 3 oof,
        /// 4 elsewhere.
        /// </summary>
        private static readonly string[] BusyValues = { "free", "tentative", "busy", "oof", "elsewhere" };
        /// <summary>
        /// Matches each character that is not a digit, plus, parenthesis, slash, dot, space or
        /// hyphen; Clean strips these from phone numbers.
        /// </summary>
        private static readonly Regex PhoneChars = new Regex("[^0-9+()/. -]", RegexOptions.CultureInvariant);
        private static readonly Regex Address = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The kind is forced to UTC without shifting the clock value, so callers must already pass
        /// a UTC time; fractional seconds are rounded to the nearest second.
        /// </summary>
        public static long ToUnix(DateTime utc) => (long)Math.Round((DateTime.SpecifyKind(utc, DateTimeKind.Utc) - Epoch).TotalSeconds);
        /// <summary>
        /// The result has kind UTC because it is built from the UTC epoch.
        /// </summary>
        public static DateTime FromUnix(long seconds) => Epoch.AddSeconds(seconds);
        /// <summary>
        /// Status numbers outside 0..4 fall back to busy.
        /// </summary>
        public static string Busy(int olBusyStatus) => olBusyStatus >= 0 && olBusyStatus < BusyValues.Length ? BusyValues[olBusyStatus] : "busy";
        /// <summary>
        /// Unknown or null strings map to 2, the busy code, which mirrors the fallback of the other
        /// overload.
        /// </summary>
        public static int Busy(string value)
        {
            var index = Array.IndexOf(BusyValues, value);
            return index >= 0 ? index : 2;
        }

        public static OutlookPattern ToOutlook(Recurrence r, TimeZoneInfo zone)
        {
            var type = Array.IndexOf(Types, r.Type);
            if (type < 0) throw new ArgumentException("Unbekannte Serie: " + r.Type);
            var pattern = new OutlookPattern
            {
                Type = type,
                Interval = Math.Max(1, r.Interval),
                DayOfWeekMask = Mask(r.Days),
                DayOfMonth = r.DayOfMonth ?? 0,
                MonthOfYear = r.Month ?? 0,
                Instance = r.Instance ?? 0
            };
            // A positive count wins over an end date. With neither, NoEndDate stays true and the
            // series repeats forever.
            if (r.Count.HasValue && r.Count.Value > 0)
            {
                pattern.NoEndDate = false;
                pattern.Occurrences = r.Count.Value;
            }
            else if (r.Until.HasValue)
            {
                pattern.NoEndDate = false;
                // The server end instant is shifted into the calendar zone and cut to its local
                // date, since only the day is kept here.
                pattern.EndDate = TimeZoneInfo.ConvertTimeFromUtc(FromUnix(r.Until.Value), zone).Date;
            }
            return pattern;
        }

        public static Recurrence FromOutlook(OutlookPattern p, TimeSpan startTimeLocal, TimeZoneInfo zone)
        {
            // Type numbers outside the array and the null slot 4 both lead to the exception below.
            var type = p.Type >= 0 && p.Type < Types.Length ? Types[p.Type] : null;
            if (type == null) throw new ArgumentException("Unbekannte Serie: " + p.Type);
            var r = new Recurrence { Type = type, Interval = Math.Max(1, p.Interval) };
            // Only the fields that apply to each type are copied; daily carries just the interval.
            switch (type)
            {
                case "weekly": r.Days = DaysOf(p.DayOfWeekMask); break;
                case "monthly": r.DayOfMonth = p.DayOfMonth; break;
                case "monthNth": r.Instance = p.Instance; r.Days = DaysOf(p.DayOfWeekMask); break;
                case "yearly": r.DayOfMonth = p.DayOfMonth; r.Month = p.MonthOfYear; break;
                case "yearNth": r.Instance = p.Instance; r.Days = DaysOf(p.DayOfWeekMask); r.Month = p.MonthOfYear; break;
            }
            if (!p.NoEndDate)
            {
                // An end date takes precedence over an occurrence count, and with neither set the
                // series stays open-ended.
                if (p.EndDate.HasValue)
                {
                    // The end day is combined with the series start time, so Until points at that
                    // time on the end day rather than at midnight. For example, a start time of
                    // 09:30 becomes 09:30 local on the end day before the conversion to UTC.
                    var end = p.EndDate.Value.Date + startTimeLocal;
                    // The kind must be Unspecified because ConvertTimeToUtc with an explicit zone
                    // throws if the value's Local or Utc kind disagrees with that zone.
                    r.Until = ToUnix(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(end, DateTimeKind.Unspecified), zone));
                }
                else if (p.Occurrences > 0) r.Count = p.Occurrences;
            }
            return r;
        }

        /// <summary>
        /// Values below 12 are taken as years already, with a minimum of 1, and larger values as
        /// months. So 24 gives 2, 18 gives 1 through integer division, and 0 gives 1.
        /// </summary>
        public static int YearsFromOutlookInterval(int interval)
        {
            // Outlook speichert Jahresintervalle als Monate.
            return interval < 12 ? Math.Max(1, interval) : interval / 12;
        }

        /// <summary>
        /// Unknown or differently cased day names are skipped, and null counts as empty. For
        /// example, mo and we set bits 1 and 3, giving 2 + 8 = 10.
        /// </summary>
        public static int Mask(IEnumerable<string> days)
        {
            var mask = 0;
            foreach (var day in days ?? Enumerable.Empty<string>())
            {
                var index = Array.IndexOf(Days, day);
                if (index >= 0) mask |= 1 << index;
            }
            return mask;
        }

        /// <summary>
        /// Reverses Mask, so 10 yields mo, we; bits above 6 are ignored, and an empty result
        /// becomes null instead of an empty list.
        /// </summary>
        public static List<string> DaysOf(int mask)
        {
            // Wochenbeginn Montag; Outlook bitweise Sonntag 1, Montag 2, ..., Samstag 64.
            var list = new[] { 1, 2, 3, 4, 5, 6, 0 }.Where(i => (mask & (1 << i)) != 0).Select(i => Days[i]).ToList();
            return list.Count == 0 ? null : list;
        }

        /// <summary>
        /// Builds a new contact instead of editing the input. Every text field comes back trimmed,
        /// non-null and cut to its limit, and Uid is carried over unchanged.
        /// </summary>
        public static Contact Clean(Contact c)
        {
            // Null becomes an empty string, and trimming happens before the length check, so
            // surrounding spaces do not count against the limit.
            string Cut(string v, int max) => (v ?? "").Trim().Length <= max ? (v ?? "").Trim() : (v ?? "").Trim().Substring(0, max);
            string Phone(string v)
            {
                // Disallowed characters go first, then runs of spaces shrink to one. For example,
                // "+49 (0) 30 ext 12" loses e, x and t and becomes "+49 (0) 30 12".
                v = Regex.Replace(PhoneChars.Replace(v ?? "", ""), " {2,}", " ").Trim();
                if (v.Length > 40) v = v.Substring(0, 40).Trim();
                // A result with fewer than three digits becomes an empty string, so a value like
                // "(0)" on its own is discarded.
                return v.Count(char.IsDigit) < 3 ? "" : v;
            }
            // Addresses are lowercased before Distinct, so case variants collapse into one.
            // Invalid addresses and those over 254 characters are dropped, and only the first
            // three that remain are kept.
            var emails = (c.Emails ?? new List<string>()).Select(e => (e ?? "").Trim().ToLowerInvariant())
                .Where(e => e.Length <= 254 && Address.IsMatch(e)).Distinct().Take(3).ToList();
            var result = new Contact
            {
                Uid = c.Uid,
                FirstName = Cut(c.FirstName, 100),
                LastName = Cut(c.LastName, 100),
                Company = Cut(c.Company, 255),
                JobTitle = Cut(c.JobTitle, 255),
                Street = Cut(c.Street, 255),
                Zip = Cut(c.Zip, 20),
                City = Cut(c.City, 100),
                Country = Cut(c.Country, 100),
                Website = Cut(c.Website, 255),
                Notes = Cut(c.Notes, 10000),
                Emails = emails,
                Phones = new Phones
                {
                    Business = Phone(c.Phones?.Business),
                    Mobile = Phone(c.Phones?.Mobile),
                    Home = Phone(c.Phones?.Home),
                    Fax = Phone(c.Phones?.Fax)
                },
                DisplayName = Cut(c.DisplayName, 255)
            };
            // The placeholder is set only when no display name, first or last name, company or
            // valid e-mail remains.
            if (result.DisplayName.Length == 0 && result.FirstName.Length == 0 &&
                result.LastName.Length == 0 && result.Company.Length == 0 && emails.Count == 0)
                result.DisplayName = "(ohne Namen)";
            return result;
        }

        /// <summary>
        /// Unlike the contact overload, this edits the given event in place and returns the same
        /// object.
        /// </summary>
        public static CalendarEvent Clean(CalendarEvent e)
        {
            // No trimming happens here, unlike in the contact version; null still becomes an empty
            // string.
            string Cut(string v, int max) => (v ?? "").Length <= max ? v ?? "" : v.Substring(0, max);
            e.Subject = Cut(e.Subject, 255);
            e.Location = Cut(e.Location, 255);
            e.Body = Cut(e.Body, 65535);
            // An end before the start is collapsed to a zero-length event at the start time.
            if (e.End < e.Start) e.End = e.Start;
            // Reminder values outside 0..40320 are removed rather than clamped.
            if (e.Reminder.HasValue && (e.Reminder.Value < 0 || e.Reminder.Value > 40320)) e.Reminder = null;
            // Only the first 500 exceptions are kept; the rest are dropped.
            if (e.Exceptions != null && e.Exceptions.Count > 500) e.Exceptions = e.Exceptions.Take(500).ToList();
            if (e.Exceptions != null)
                foreach (var exception in e.Exceptions)
                {
                    // Null texts in an exception stay null, and only the texts that are present
                    // are cut.
                    if (exception.Subject != null) exception.Subject = Cut(exception.Subject, 255);
                    if (exception.Location != null) exception.Location = Cut(exception.Location, 255);
                    if (exception.Body != null) exception.Body = Cut(exception.Body, 65535);
                }
            return e;
        }
    }

    /// <summary>
    /// Change feed and writer for one calendar owner; the owner string is passed to every calendar
    /// call.
    /// </summary>
    public sealed class CalendarRemote : IRemote<CalendarEvent>
    {
        private readonly Func<ApiClient> _client;
        private readonly string _owner;

        public CalendarRemote(Func<ApiClient> client, string owner)
        {
            _client = client;
            _owner = owner;
        }

        public async System.Threading.Tasks.Task<(int level, long cursor, List<(string uid, bool deleted, long version, CalendarEvent item)> changes)>
            ChangesAsync(long since, System.Threading.CancellationToken ct)
        {
            CalendarChanges response;
            // The client is disposed as soon as the awaited call finishes. A null response yields
            // level 0, an unchanged cursor and no changes.
            using (var client = _client()) response = await client.CalendarChangesAsync(_owner, since, ct);
            var changes = (response?.Events ?? new List<CalendarEvent>())
                .Select(e => (e.Uid, e.Deleted, e.Version, e)).ToList();
            return (response?.Level ?? 0, response?.Cursor ?? since, changes);
        }

        public async System.Threading.Tasks.Task<long> SaveAsync(string uid, CalendarEvent item, System.Threading.CancellationToken ct)
        {
            // The server version of the saved event is returned, or 0 when the response is null.
            using (var client = _client())
                return (await client.SaveEventAsync(_owner, uid, OutlookMapping.Clean(item), ct))?.Version ?? 0;
        }

        public async System.Threading.Tasks.Task DeleteAsync(string uid, System.Threading.CancellationToken ct)
        {
            using (var client = _client()) await client.DeleteEventAsync(_owner, uid, ct);
        }
    }

    public sealed class ContactsRemote : IRemote<Contact>
    {
        private readonly Func<ApiClient> _client;
        public ContactsRemote(Func<ApiClient> client) { _client = client; }

        public async System.Threading.Tasks.Task<(int level, long cursor, List<(string uid, bool deleted, long version, Contact item)> changes)>
            ChangesAsync(long since, System.Threading.CancellationToken ct)
        {
            ContactChanges response;
            using (var client = _client()) response = await client.ContactChangesAsync(since, ct);
            var changes = (response?.Contacts ?? new List<Contact>()).Select(c => (c.Uid, c.Deleted, c.Version, c)).ToList();
            // Contacts always report level 5, whatever the response holds.
            return (5, response?.Cursor ?? since, changes);
        }

        public async System.Threading.Tasks.Task<long> SaveAsync(string uid, Contact item, System.Threading.CancellationToken ct)
        {
            using (var client = _client()) return (await client.SaveContactAsync(uid, OutlookMapping.Clean(item), ct))?.Version ?? 0;
        }

        public async System.Threading.Tasks.Task DeleteAsync(string uid, System.Threading.CancellationToken ct)
        {
            using (var client = _client()) await client.DeleteContactAsync(uid, ct);
        }
    }

    /// <summary>Firmenadressbuch: nur lesen.</summary>
    public sealed class DirectoryRemote : IRemote<Contact>
    {
        private readonly Func<ApiClient> _client;
        public DirectoryRemote(Func<ApiClient> client) { _client = client; }

        /// <summary>
        /// Fetches the whole directory on every call and ignores since, so it reports level 2,
        /// cursor 0 and no deletions. Entries without an address are skipped, and each version is
        /// the entry's checksum, so changing its address, name, type or group flag changes the
        /// version.
        /// </summary>
        public async System.Threading.Tasks.Task<(int level, long cursor, List<(string uid, bool deleted, long version, Contact item)> changes)>
            ChangesAsync(long since, System.Threading.CancellationToken ct)
        {
            List<DirectoryEntry> entries;
            using (var client = _client()) entries = await client.DirectoryAsync(ct);
            var changes = entries.Where(e => !string.IsNullOrEmpty(e.Address)).Select(e =>
            {
                var contact = ToContact(e);
                return (contact.Uid, false, Checksum(e), contact);
            }).ToList();
            return (2, 0, changes);
        }

        /// <summary>
        /// Writes are refused with a 403 Forbidden ApiException, which is thrown directly by the
        /// method rather than through a faulted task.
        /// </summary>
        public System.Threading.Tasks.Task<long> SaveAsync(string uid, Contact item, System.Threading.CancellationToken ct)
        {
            throw new ApiException(ApiErrorKind.Forbidden, 403, "Das Firmenadressbuch ist schreibgeschützt.", null);
        }

        public System.Threading.Tasks.Task DeleteAsync(string uid, System.Threading.CancellationToken ct)
        {
            throw new ApiException(ApiErrorKind.Forbidden, 403, "Das Firmenadressbuch ist schreibgeschützt.", null);
        }

        /// <summary>
        /// A blank name falls back to the address and fills neither first nor last name. Otherwise
        /// the trimmed name splits at its first space: "Vertrieb Nord West" gives first name
        /// Vertrieb and last name "Nord West", and a single word becomes the last name only.
        /// </summary>
        public static Contact ToContact(DirectoryEntry e)
        {
            var name = string.IsNullOrWhiteSpace(e.Name) ? e.Address : e.Name.Trim();
            var parts = name == e.Address ? new string[0] : name.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            return new Contact
            {
                Uid = "gal:" + e.Address.ToLowerInvariant(),
                DisplayName = name,
                FirstName = parts.Length == 2 ? parts[0] : "",
                LastName = parts.Length == 2 ? parts[1] : (parts.Length == 1 ? parts[0] : ""),
                JobTitle = e.Group ? "Gruppenpostfach" : (e.Type == "alias" ? "Verteiler" : ""),
                Emails = new List<string> { e.Address.ToLowerInvariant() }
            };
        }

        /// <summary>
        /// Joins the four fields with newlines, hashes them with SHA-256 and reads the first eight
        /// bytes as a long; clearing the sign bit keeps the version non-negative.
        /// </summary>
        private static long Checksum(DirectoryEntry e)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var payload = System.Text.Encoding.UTF8.GetBytes(e.Address + "\n" + e.Name + "\n" + e.Type + "\n" + e.Group);
                var hash = sha.ComputeHash(payload);
                return BitConverter.ToInt64(hash, 0) & long.MaxValue;
            }
        }
    }
}
