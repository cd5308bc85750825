/*
 * Data types for calendar synchronisation, read and written as JSON through Newtonsoft.Json under
 * the lowercase names in their attributes. A CalendarChanges batch carries a level, a cursor and a
 * list of CalendarEvents. Each event can carry a Recurrence rule and a list of
 * RecurrenceExceptions, each of which overrides one occurrence. CalendarInfo describes one visible
 * calendar and builds its own display text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvlaRio.Core.Api
{
    // Ein Termin, wie ihn der Server führt; Zeiten in Unix-Sekunden (UTC).
    public sealed class CalendarEvent
    {
        [JsonProperty("uid")] public string Uid { get; set; }
        /// <summary>
        /// Uid, Deleted and Version together form the uid/deleted/version triple that
        /// IRemote.ChangesAsync hands back for each changed item.
        /// </summary>
        [JsonProperty("deleted")] public bool Deleted { get; set; }
        [JsonProperty("version")] public long Version { get; set; }
        [JsonProperty("subject")] public string Subject { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("body")] public string Body { get; set; }
        [JsonProperty("allDay")] public bool AllDay { get; set; }
        [JsonProperty("start")] public long Start { get; set; }
        [JsonProperty("end")] public long End { get; set; }
        /// <summary>„free", „tentative", „busy", „oof" oder „elsewhere".</summary>
        [JsonProperty("busy")] public string Busy { get; set; }
        [JsonProperty("private")] public bool Private { get; set; }
        /// <summary>Minuten vor Beginn, null ohne Erinnerung.</summary>
        [JsonProperty("reminder")] public int? Reminder { get; set; }
        [JsonProperty("recurrence")] public Recurrence Recurrence { get; set; }
        /// <summary>
        /// Starts as an empty list, so an event built in code or read from JSON without this field
        /// can be iterated without a null check; an explicit JSON null still replaces it with null.
        /// </summary>
        [JsonProperty("exceptions")] public List<RecurrenceException> Exceptions { get; set; } = new List<RecurrenceException>();
    }

    public sealed class Recurrence
    {
        /// <summary>„daily", „weekly", „monthly", „monthNth", „yearly" oder „yearNth".</summary>
        [JsonProperty("type")] public string Type { get; set; }
        /// <summary>
        /// The initializer makes a missing "interval" read as 1, because Newtonsoft only assigns
        /// properties that appear in the JSON.
        /// </summary>
        [JsonProperty("interval")] public int Interval { get; set; } = 1;
        [JsonProperty("days")] public List<string> Days { get; set; }
        [JsonProperty("dayOfMonth")] public int? DayOfMonth { get; set; }
        [JsonProperty("month")] public int? Month { get; set; }
        [JsonProperty("instance")] public int? Instance { get; set; }
        [JsonProperty("count")] public int? Count { get; set; }
        [JsonProperty("until")] public long? Until { get; set; }
    }

    // Abweichung eines einzelnen Termins der Serie; leere Felder bleiben wie in der Serie.
    public sealed class RecurrenceException
    {
        /// <summary>
        /// Not nullable, so a missing "original" reads as 0; it is a long like the event's Start.
        /// </summary>
        [JsonProperty("original")] public long Original { get; set; }
        [JsonProperty("deleted")] public bool Deleted { get; set; }
        /// <summary>
        /// Nullable, unlike Start and End on CalendarEvent, so an unchanged time can be told apart
        /// from a time of 0.
        /// </summary>
        [JsonProperty("start")] public long? Start { get; set; }
        [JsonProperty("end")] public long? End { get; set; }
        [JsonProperty("subject")] public string Subject { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("body")] public string Body { get; set; }
        [JsonProperty("busy")] public string Busy { get; set; }
    }

    public sealed class CalendarChanges
    {
        [JsonProperty("level")] public int Level { get; set; }
        [JsonProperty("cursor")] public long Cursor { get; set; }
        /// <summary>
        /// Empty by default for the same reason as Exceptions: an omitted "events" field gives an
        /// empty batch rather than null.
        /// </summary>
        [JsonProperty("events")] public List<CalendarEvent> Events { get; set; } = new List<CalendarEvent>();
    }

    // Ein Kalender, den der Nutzer sehen darf, mit seiner Berechtigungsstufe (0-5).
    public sealed class CalendarInfo
    {
        [JsonProperty("owner")] public string Owner { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>„own", „group" oder „colleague".</summary>
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("level")] public int Level { get; set; }
        [JsonProperty("subscribed")] public bool Subscribed { get; set; }

        // Der Name in der Anzeige: bevorzugt, mit Klammer die Adresse dahinter.
        public string Display
        {
            // If Name is blank or equal to Owner, only Owner is shown; otherwise Name "Team" with
            // Owner "t1" gives "Team <t1>".
            get { return string.IsNullOrWhiteSpace(Name) || Name == Owner ? Owner : Name + " <" + Owner + ">"; }
        }
    }
}
