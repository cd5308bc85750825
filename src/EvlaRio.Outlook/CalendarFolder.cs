/*
 * Maps Outlook appointments to and from CalendarEvent records for a synchronised calendar folder,
 * including recurring series and their exceptions. ReadItem copies the plain fields. For a
 * recurring item it also reads the recurrence pattern into an OutlookPattern, converts it through
 * OutlookMapping and adds one RecurrenceException per deleted or changed occurrence. Fill writes
 * an event back by clearing any existing pattern, setting the plain fields and rebuilding the
 * pattern from OutlookMapping.ToOutlook. AfterSave then applies the event's exceptions to
 * occurrences looked up on the item's pattern. Item start and end travel as UTC Unix times, while
 * pattern dates and exception original dates are local times converted with Zone.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using EvlaRio.Core.Api;
using EvlaRio.Core.Sync;

namespace EvlaRio.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    // Synchronisierter Kalender.
    // Komplette Serien mit Ausnahmen (auch unbestimmte) per OutlookPattern-Modell.
    internal sealed class CalendarFolder : SyncFolder<CalendarEvent, AppointmentItem>
    {
        public CalendarFolder(NameSpace session, MAPIFolder folder) : base(session, folder, "IPM.Appointment")
        {
        }

        /// <summary>
        /// Local zone in which pattern start dates, start times and exception original dates are
        /// interpreted when converting to or from UTC.
        /// </summary>
        static TimeZoneInfo Zone { get { return TimeZoneInfo.Local; } }

        protected override AppointmentItem Create()
        {
            return (AppointmentItem)Folder.Items.Add(OlItemType.olAppointmentItem);
        }

        protected override CalendarEvent ReadItem(AppointmentItem a)
        {
            // Null strings become empty strings. Reminder stays null when no reminder is set,
            // otherwise it holds the minutes before start.
            var v = new CalendarEvent
            {
                Subject = a.Subject ?? "",
                Location = a.Location ?? "",
                Body = a.Body ?? "",
                AllDay = a.AllDayEvent,
                Start = OutlookMapping.ToUnix(a.StartUTC),
                End = OutlookMapping.ToUnix(a.EndUTC),
                Busy = OutlookMapping.Busy((int)a.BusyStatus),
                Private = a.Sensitivity == OlSensitivity.olPrivate,
                Reminder = a.ReminderSet ? (int?)a.ReminderMinutesBeforeStart : null,
            };
            // A single appointment is returned with only its plain fields and no recurrence data.
            if (!a.IsRecurring)
            {
                return v;
            }
            // The pattern is a COM object and is released in the finally block even when reading
            // it throws.
            var pattern = a.GetRecurrencePattern();
            try
            {
                // Yearly types have their interval converted by YearsFromOutlookInterval. Other
                // intervals are forced to at least 1, so a failed read, which Try turns into 0,
                // becomes 1.
                var yearly = pattern.RecurrenceType == OlRecurrenceType.olRecursYearly
                    || pattern.RecurrenceType == OlRecurrenceType.olRecursYearNth;
                // Properties that do not apply to the recurrence type may throw COMException. Try
                // turns those into 0 so one unreadable field does not abort the read.
                var p = new OutlookPattern
                {
                    Type = (int)pattern.RecurrenceType,
                    Interval = yearly
                        ? OutlookMapping.YearsFromOutlookInterval(Try(() => pattern.Interval))
                        : Math.Max(1, Try(() => pattern.Interval)),
                    DayOfWeekMask = Try(() => (int)pattern.DayOfWeekMask),
                    DayOfMonth = Try(() => pattern.DayOfMonth),
                    MonthOfYear = Try(() => pattern.MonthOfYear),
                    Instance = Try(() => pattern.Instance),
                    NoEndDate = pattern.NoEndDate,
                    EndDate = pattern.NoEndDate ? (DateTime?)null : pattern.PatternEndDate.Date,
                    Occurrences = Try(() => pattern.Occurrences),
                };
                // The pattern's time of day and the local zone let FromOutlook anchor the series
                // in time.
                v.Recurrence = OutlookMapping.FromOutlook(p, pattern.StartTime.TimeOfDay, Zone);
                // Each exception object is released in the inner finally, also when continue or an
                // error leaves the loop body.
                foreach (Outlook.Exception ex in pattern.Exceptions)
                {
                    try
                    {
                        // OriginalDate is a local wall-clock time. Marking it Unspecified makes
                        // ConvertTimeToUtc treat it as a time in Zone whatever Kind Outlook
                        // returned.
                        var original = OutlookMapping.ToUnix(TimeZoneInfo.ConvertTimeToUtc(
                            DateTime.SpecifyKind(ex.OriginalDate, DateTimeKind.Unspecified), Zone));
                        // A deleted occurrence carries only its original time and the Deleted
                        // flag.
                        if (ex.Deleted)
                        {
                            v.Exceptions.Add(new RecurrenceException { Original = original, Deleted = true });
                            continue;
                        }
                        // A changed occurrence is read from its own AppointmentItem. AllDay,
                        // Private and Reminder are not copied into the exception.
                        var ai = ex.AppointmentItem;
                        v.Exceptions.Add(new RecurrenceException
                        {
                            Original = original,
                            Start = OutlookMapping.ToUnix(ai.StartUTC),
                            End = OutlookMapping.ToUnix(ai.EndUTC),
                            Subject = ai.Subject ?? "",
                            Location = ai.Location ?? "",
                            Body = ai.Body ?? "",
                            Busy = OutlookMapping.Busy((int)ai.BusyStatus),
                        });
                        if (System.Runtime.InteropServices.Marshal.IsComObject(ai)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ai);
                    }
                    finally
                    {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(ex)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ex);
                    }
                }
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(pattern)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pattern);
            }
            return v;
        }

        protected override void Fill(AppointmentItem a, CalendarEvent e)
        {
            // Clearing first means an existing series is rebuilt from scratch. An event without
            // Recurrence therefore leaves the item as a single appointment.
            if (a.IsRecurring)
            {
                a.ClearRecurrencePattern();
            }
            a.Subject = e.Subject ?? "";
            a.Location = e.Location ?? "";
            // Body nur bei Änderung setzen: der Körper-Austausch ersetzt das
            // RTF und zerstört dabei eine Serie samt ihren Ausnahmen.
            if ((a.Body ?? "") != (e.Body ?? ""))
            {
                a.Body = e.Body ?? "";
            }
            a.AllDayEvent = e.AllDay;
            a.StartUTC = OutlookMapping.FromUnix(e.Start);
            a.EndUTC = OutlookMapping.FromUnix(e.End);
            a.BusyStatus = (OlBusyStatus)OutlookMapping.Busy(e.Busy);
            a.Sensitivity = e.Private ? OlSensitivity.olPrivate : OlSensitivity.olNormal;
            // With no reminder the minutes are left as they were, since ReminderSet false turns
            // the reminder off.
            a.ReminderSet = e.Reminder.HasValue;
            if (e.Reminder.HasValue)
            {
                a.ReminderMinutesBeforeStart = e.Reminder.Value;
            }
            // Non-recurring events end here, after the single-item fields are written.
            if (e.Recurrence == null)
            {
                return;
            }
            // The type is set first because the switch below writes only the properties that
            // belong to that type.
            var p = OutlookMapping.ToOutlook(e.Recurrence, Zone);
            var pattern = a.GetRecurrencePattern();
            try
            {
                pattern.RecurrenceType = (OlRecurrenceType)p.Type;
                switch (pattern.RecurrenceType)
                {
                    case OlRecurrenceType.olRecursWeekly:
                        // A zero mask is skipped, leaving whatever mask the pattern already has.
                        if (p.DayOfWeekMask != 0)
                        {
                            pattern.DayOfWeekMask = (OlDaysOfWeek)p.DayOfWeekMask;
                        }
                        break;
                    case OlRecurrenceType.olRecursMonthly:
                        // Math.Max(1, …) here and below keeps day, instance and month at least 1,
                        // so a 0 from the mapping never reaches Outlook.
                        pattern.DayOfMonth = Math.Max(1, p.DayOfMonth);
                        break;
                    case OlRecurrenceType.olRecursMonthNth:
                        pattern.Instance = Math.Max(1, p.Instance);
                        pattern.DayOfWeekMask = (OlDaysOfWeek)p.DayOfWeekMask;
                        break;
                    case OlRecurrenceType.olRecursYearly:
                        pattern.MonthOfYear = Math.Max(1, p.MonthOfYear);
                        pattern.DayOfMonth = Math.Max(1, p.DayOfMonth);
                        break;
                    case OlRecurrenceType.olRecursYearNth:
                        pattern.Instance = Math.Max(1, p.Instance);
                        pattern.DayOfWeekMask = (OlDaysOfWeek)p.DayOfWeekMask;
                        pattern.MonthOfYear = Math.Max(1, p.MonthOfYear);
                        break;
                }
                // Jahres-Intervall ist in Monaten angegeben – der Ordner nutzt
                // aber ausschließlich Jahre. Lehnt Outlook das Monatsintervall
                // ab, wird das Intervall unverändert übernommen.
                if (pattern.RecurrenceType == OlRecurrenceType.olRecursYearly
                    || pattern.RecurrenceType == OlRecurrenceType.olRecursYearNth)
                {
                    // Example: an interval of 2 is first written as 24. If Outlook rejects that
                    // with COMException, 2 is written as it is.
                    try
                    {
                        pattern.Interval = 12 * p.Interval;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        pattern.Interval = p.Interval;
                    }
                }
                else
                {
                    pattern.Interval = p.Interval;
                }
                // The UTC start is converted to local time. Its date starts the pattern, and for
                // timed events the full value becomes the pattern's start time. All-day events
                // keep the pattern's own start time.
                var start = TimeZoneInfo.ConvertTimeFromUtc(OutlookMapping.FromUnix(e.Start), Zone);
                pattern.PatternStartDate = start.Date;
                if (!e.AllDay)
                {
                    pattern.StartTime = start;
                }
                // Duration is in minutes from the Unix second difference. A 90-minute event has
                // End - Start = 5400, giving 90, and a negative span gives 0.
                pattern.Duration = (int)Math.Max(0, (e.End - e.Start) / 60);
                // A positive occurrence count takes precedence over an end date. With neither, the
                // series is open-ended.
                if (p.Occurrences > 0)
                {
                    pattern.Occurrences = p.Occurrences;
                }
                else if (p.EndDate.HasValue)
                {
                    pattern.PatternEndDate = p.EndDate.Value;
                }
                else
                {
                    pattern.NoEndDate = true;
                }
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(pattern)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pattern);
            }
        }

        // Ausnahmen der Serie: gelöschte Termine entfernen, geänderte setzen.
        // GetOccurrence materialisiert einen regulären Termin – ist nach einem
        // Verlegen der Serie der Verweis veraltet, wird der Eintrag ausgelassen.
        protected override void AfterSave(AppointmentItem a, CalendarEvent e)
        {
            // Single events and series without exceptions need no occurrence changes.
            if (e.Recurrence == null || e.Exceptions == null || e.Exceptions.Count == 0)
            {
                return;
            }
            var pattern = a.GetRecurrencePattern();
            try
            {
                foreach (var ex in e.Exceptions)
                {
                    AppointmentItem occ;
                    try
                    {
                        // GetOccurrence expects the occurrence's local start, so the UTC original
                        // is converted to Zone first. A COMException here skips only this
                        // exception.
                        var time = TimeZoneInfo.ConvertTimeFromUtc(OutlookMapping.FromUnix(ex.Original), Zone);
                        occ = pattern.GetOccurrence(time);
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        continue;
                    }
                    try
                    {
                        // Deleting removes the occurrence from the series. The continue still runs
                        // the finally that releases it.
                        if (ex.Deleted)
                        {
                            occ.Delete();
                            continue;
                        }
                        // Only fields the exception sets are written, and null fields keep the
                        // occurrence's current values. Body is written only when it differs, as in
                        // Fill.
                        if (ex.Start.HasValue) occ.StartUTC = OutlookMapping.FromUnix(ex.Start.Value);
                        if (ex.End.HasValue) occ.EndUTC = OutlookMapping.FromUnix(ex.End.Value);
                        if (ex.Subject != null) occ.Subject = ex.Subject;
                        if (ex.Location != null) occ.Location = ex.Location;
                        if (ex.Body != null && (occ.Body ?? "") != ex.Body) occ.Body = ex.Body;
                        if (ex.Busy != null) occ.BusyStatus = (OlBusyStatus)OutlookMapping.Busy(ex.Busy);
                        occ.Save();
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // Einzelne Ausnahme darf die Serie nicht mitreißen.
                    }
                    finally
                    {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(occ)) System.Runtime.InteropServices.Marshal.ReleaseComObject(occ);
                    }
                }
            }
            finally
            {
                if (System.Runtime.InteropServices.Marshal.IsComObject(pattern)) System.Runtime.InteropServices.Marshal.ReleaseComObject(pattern);
            }
        }

        /// <summary>
        /// Returns the value read, or 0 when the COM property throws COMException. Other exception
        /// types still propagate.
        /// </summary>
        static int Try(Func<int> read)
        {
            try
            {
                return read();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return 0;
            }
        }

        /// <summary>
        /// These overrides pass the base class's item operations straight to the matching
        /// AppointmentItem members.
        /// </summary>
        protected override PropertyAccessor Accessor(AppointmentItem item) { return item.PropertyAccessor; }
        protected override void Save(AppointmentItem item) { item.Save(); }
        protected override string EntryId(AppointmentItem item) { return item.EntryID; }
        protected override DateTime Modified(AppointmentItem item) { return item.LastModificationTime; }
        protected override AppointmentItem Move(AppointmentItem item, MAPIFolder target) { return (AppointmentItem)item.Move(target); }
        protected override void Remove(AppointmentItem item) { item.Delete(); }
    }
}
