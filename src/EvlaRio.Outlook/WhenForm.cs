/*
 * A dialog with separate date and time pickers whose combined value, Due, is read after the dialog
 * closes with OK. Followup builds it with a default of tomorrow at 08:00 and allows dates up to
 * 400 days ahead.
 */
using System;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>Tag und Uhrzeit, an denen eine Wiedervorlage wieder aufpoppen soll.</summary>
    internal sealed class WhenForm : Form
    {
        private readonly DateTimePicker _day = new DateTimePicker
        {
            Format = DateTimePickerFormat.Long,
            Width = 220
        };
        private readonly DateTimePicker _time = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown = true,
            Width = 90
        };

        public WhenForm(string title, string intro, string okText, DateTime start, int maxDays)
        {
            Look.Dialog(this, title, Icons.Calendar(32));

            // Only dates from today to today plus maxDays can be chosen. A start date outside this
            // range makes setting Value throw.
            _day.MinDate = DateTime.Today;
            _day.MaxDate = DateTime.Today.AddDays(maxDays);
            _day.Value = start.Date;
            // Only the time of day of start is used, because this picker shows nothing but hours
            // and minutes.
            _time.Value = DateTime.Today + start.TimeOfDay;

            var ok = Look.Primary(okText);
            ok.DialogResult = DialogResult.OK;
            var cancel = Look.Plain("Abbrechen");
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;

            Look.Compose(this,
                Look.Header(title, intro, Icons.Calendar(32), 340),
                Look.Body(Look.Field("Tag", _day), Look.Field("Uhrzeit", _time)),
                Look.Footer(null, ok, cancel));
        }

        /// <summary>
        /// The day picker's own time part is dropped. Example: a day value carrying 10:15 and a
        /// time of 08:30 give that date at 08:30.
        /// </summary>
        public DateTime Due => _day.Value.Date + _time.Value.TimeOfDay;

        /// <param name="noReply">true: nur erinnern, falls noch keine Antwort gekommen ist.</param>
        public static WhenForm Followup(string subject, bool noReply)
        {
            return new WhenForm(
                "Wiedervorlage",
                noReply
                    ? "Erinnert Sie, wenn bis zum Termin keine Antwort auf „" + subject + "“ eingegangen ist."
                    : "„" + subject + "“ liegt zum Termin wieder ungelesen oben im Posteingang.",
                "Wiedervorlage setzen",
                DateTime.Today.AddDays(1).AddHours(8),
                400);
        }
    }
}
