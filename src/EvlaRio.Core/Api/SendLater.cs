using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Verzögertes Senden: der Mailserver hält eine Mail mit dem Kopf X-IDO-Send-At bis zu ihrer Zeit zurück.
    public static class SendLater
    {
        /// <summary>Höchstens 4 Tage im Voraus.</summary>
        public static readonly TimeSpan MaxDelay = TimeSpan.FromDays(4);

        /// <summary>Wählbare Sekunden für „Senden rückgängig", 0 = aus.</summary>
        public static readonly int[] UndoChoices = { 0, 5, 10, 20, 30 };

        /// <summary>
        /// Reads back what Header writes: digits, ';', then "id=" with letters, digits, '_' or '-'.
        /// Surrounding blanks are allowed.
        /// </summary>
        private static readonly Regex Marker = new Regex(@"^\s*\d+\s*;\s*id=([A-Za-z0-9_-]+)\s*$", RegexOptions.CultureInvariant);

        public static int NormalizeUndo(int seconds)
        {
            if (seconds <= 0) return 0;
            // Snaps to the nearest positive choice, and a tie takes the smaller one. So 15 gives
            // 10, 25 gives 20 and 100 gives 30.
            return UndoChoices.Where(c => c > 0).OrderBy(c => Math.Abs(c - seconds)).First();
        }

        public static string NewId()
        {
            // 32 hex characters, which fit the Marker pattern.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>Wert des Kopfes X-IDO-Send-At: „Unix-Sekunden; id=…".</summary>
        public static string Header(DateTime when, string id)
        {
            return FollowupTimes.ToUnix(when) + "; id=" + id;
        }

        public static string IdOf(string marker)
        {
            var match = Marker.Match(marker ?? string.Empty);
            return match.Success ? match.Groups[1].Value : null;
        }
    }

    public sealed class ScheduledCancelResult
    {
        /// <summary>„zurückgeholt", wenn der Mailserver die Mail noch hielt.</summary>
        [JsonProperty("status")] public string Status { get; set; }
    }
}
