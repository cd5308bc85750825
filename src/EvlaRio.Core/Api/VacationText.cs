/*
 * Handles dates and display text for the out-of-office note. Dates are parsed from and written in
 * the yyyy-MM-dd wire form, and are shown as dd.MM.yyyy. StateOf compares a VacationInfo with
 * today's date and classifies it. Summary runs StateOf and turns the result into a German status
 * line. DomainOf and IsDomainAddress extract an address's domain and compare it.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvlaRio.Core.Api
{
    public enum VacationState
    {
        Off,
        Running,
        Scheduled,
        /// <summary>Der Zeitraum ist vorbei, die Notiz aber noch eingeschaltet.</summary>
        Stale,
    }

    // Datumswerte und Anzeige der Abwesenheitsnotiz; Daten reisen als „yyyy-MM-dd".
    public static class VacationText
    {
        private const string Wire = "yyyy-MM-dd";
        private const string Shown = "dd.MM.yyyy";
        /// <summary>
        /// Matches only a bare address with exactly one @ and no whitespace, comma, semicolon,
        /// angle bracket or quote; group 1 captures the domain, so a form such as "Name
        /// &lt;x@y&gt;" does not match.
        /// </summary>
        private static readonly Regex Plain = new Regex(@"^[^@\s,;<>""]+@([^@\s,;<>""]+)$", RegexOptions.CultureInvariant);

        public static DateTime? ParseDate(string value)
        {
            DateTime date;
            // The exact format needs four-digit years and two-digit months and days, so a
            // single-digit month fails; the result has no time part and Unspecified kind.
            if (string.IsNullOrWhiteSpace(value)
                || !DateTime.TryParseExact(value.Trim(), Wire, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return null;
            return date;
        }

        public static string FormatDate(DateTime? date)
        {
            return date?.ToString(Wire, CultureInfo.InvariantCulture);
        }

        public static string DomainOf(string address)
        {
            var at = (address ?? string.Empty).LastIndexOf('@');
            // Uses the last @ and lowercases the trimmed domain; with no @, or with null input,
            // the result is an empty string.
            return at < 0 ? string.Empty : address.Substring(at + 1).Trim().ToLowerInvariant();
        }

        public static bool IsDomainAddress(string address, string domain)
        {
            if (string.IsNullOrEmpty(domain)) return false;
            var match = Plain.Match((address ?? string.Empty).Trim());
            // The domain is compared ordinally, ignoring case, with the regex's captured group; an
            // empty or null domain never matches.
            return match.Success && string.Equals(match.Groups[1].Value, domain, StringComparison.OrdinalIgnoreCase);
        }

        public static VacationState StateOf(VacationInfo info, DateTime today)
        {
            if (info == null || !info.Active) return VacationState.Off;
            // Both dates can be null, and lifted comparisons with null yield false: with no until
            // date the note never goes stale by date, and with no from date it is never Scheduled.
            DateTime? from = ParseDate(info.From), until = ParseDate(info.Until);
            // Expired is checked before the from date, so a server-side expiry wins even when
            // until still lies in the future.
            if (info.Expired || until < today.Date) return VacationState.Stale;
            if (from > today.Date) return VacationState.Scheduled;
            return VacationState.Running;
        }

        public static string Summary(VacationInfo info, DateTime today)
        {
            // The dates are parsed again here because StateOf returns only the state; a null info
            // falls through to Off and gives "Aus".
            DateTime? from = ParseDate(info?.From), until = ParseDate(info?.Until);
            switch (StateOf(info, today))
            {
                case VacationState.Running:
                    return until.HasValue ? "An bis " + Show(until) : "An";
                case VacationState.Scheduled:
                    // Scheduled is only reached when from parsed to a value, so Show(from) has a
                    // date to format.
                    return "Geplant ab " + Show(from) + (until.HasValue ? " bis " + Show(until) : string.Empty);
                case VacationState.Stale:
                    return "Abgelaufen" + (until.HasValue ? " am " + Show(until) : string.Empty) + " – noch eingeschaltet";
                default:
                    return "Aus";
            }
        }

        private static string Show(DateTime? date)
        {
            // Reads Value directly; each caller in Summary passes only a date that is known to be
            // non-null.
            return date.Value.ToString(Shown, CultureInfo.InvariantCulture);
        }
    }
}
