// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): appointments, their recurrence pattern and exceptions.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    [Serializable]
    public sealed class OutlookAppointment : OutlookItem, AppointmentItem
    {
        internal Pattern Recurrence;
        // Set on one occurrence of a series: its series and the start it has in the pattern.
        internal OutlookAppointment Master;
        internal DateTime OriginalDate;

        public OutlookAppointment() : base("IPM.Appointment")
        {
            Start = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            End = Start.AddMinutes(30);
        }

        protected override OlDefaultFolders Home => OlDefaultFolders.olFolderCalendar;

        public string Location { get; set; } = "";
        public bool AllDayEvent { get; set; }
        /// <summary>Local time.</summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime StartUTC { get => ToUtc(Start); set => Start = ToLocal(value); }
        public DateTime EndUTC { get => ToUtc(End); set => End = ToLocal(value); }
        public OlBusyStatus BusyStatus { get; set; } = OlBusyStatus.olBusy;
        public OlSensitivity Sensitivity { get; set; }
        public bool ReminderSet { get; set; } = true;
        public int ReminderMinutesBeforeStart { get; set; } = 15;
        public bool IsRecurring => Recurrence != null || Master != null;

        private static DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        private static DateTime ToLocal(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

        /// <summary>Makes the appointment a (weekly) series if it is none yet.</summary>
        public RecurrencePattern GetRecurrencePattern() =>
            Master != null ? Master.GetRecurrencePattern() : Recurrence ?? (Recurrence = new Pattern(this));

        public void ClearRecurrencePattern()
        {
            if (Master != null) throw Err.Fail("Ein einzelner Termin einer Serie hat kein eigenes Muster.");
            Recurrence = null;
        }

        /// <summary>On an occurrence: saved as an exception of its series.</summary>
        public override void Save()
        {
            if (Master == null)
            {
                base.Save();
                return;
            }
            Master.Recurrence?.SetException(OriginalDate, this);
            Master.Save();
        }

        /// <summary>On an occurrence: a deleted exception of its series.</summary>
        public override void Delete()
        {
            if (Master == null)
            {
                base.Delete();
                return;
            }
            Master.Recurrence?.SetException(OriginalDate, null);
            Master.Save();
        }

        public override object Move(MAPIFolder DestFldr)
        {
            if (Master != null) throw Err.Fail("Ein einzelner Termin einer Serie kann nicht verschoben werden.");
            return base.Move(DestFldr);
        }

        internal OutlookAppointment Occurrence(DateTime start, int minutes)
        {
            var occurrence = (OutlookAppointment)Copy();
            occurrence.Recurrence = null;
            occurrence.Master = this;
            occurrence.EntryID = EntryID;
            occurrence.OriginalDate = occurrence.Start = start;
            occurrence.End = start.AddMinutes(minutes);
            return occurrence;
        }
    }

    [Serializable]
    internal sealed class Pattern : RecurrencePattern
    {
        private static readonly DateTime NoEnd = new DateTime(4500, 12, 31);
        private readonly OutlookAppointment _item;
        private readonly List<Change> _changes = new List<Change>();
        private OlRecurrenceType _type;
        private int _interval, _dayOfMonth, _month, _instance, _duration, _count;
        private OlDaysOfWeek _mask;
        private DateTime _startDate, _endDate;
        private TimeSpan _time;
        private bool _noEnd = true;

        public Pattern(OutlookAppointment item)
        {
            _item = item;
            _startDate = item.Start.Date;
            _time = item.Start.TimeOfDay;
            _duration = (int)(item.End - item.Start).TotalMinutes;
            RecurrenceType = OlRecurrenceType.olRecursWeekly;
        }

        private bool Yearly => _type == OlRecurrenceType.olRecursYearly || _type == OlRecurrenceType.olRecursYearNth;

        /// <summary>Setting the type starts it over with the defaults taken from the start date.</summary>
        public OlRecurrenceType RecurrenceType
        {
            get => _type;
            set
            {
                _type = value;
                _interval = Yearly ? 12 : 1;
                var nth = value == OlRecurrenceType.olRecursWeekly || value == OlRecurrenceType.olRecursMonthNth || value == OlRecurrenceType.olRecursYearNth;
                _mask = nth ? (OlDaysOfWeek)(1 << (int)_startDate.DayOfWeek) : 0;
                _dayOfMonth = _startDate.Day;
                _month = _startDate.Month;
                _instance = Math.Min(5, (_startDate.Day - 1) / 7 + 1);
                Changed();
            }
        }

        /// <summary>Months for yearly series (a multiple of 12), else days, weeks or months.</summary>
        public int Interval
        {
            get => _interval;
            set
            {
                if (value < 1 || Yearly && value % 12 != 0) throw Err.Fail("Das Intervall " + value + " passt nicht zum Serienmuster.");
                _interval = value;
                Changed();
            }
        }

        public OlDaysOfWeek DayOfWeekMask { get => _mask; set { _mask = value; Changed(); } }
        public int DayOfMonth { get => _dayOfMonth; set { _dayOfMonth = value; Changed(); } }
        public int MonthOfYear { get => _month; set { _month = value; Changed(); } }
        public int Instance { get => _instance; set { _instance = value; Changed(); } }
        public DateTime PatternStartDate { get => _startDate; set { _startDate = value.Date; Changed(); } }
        public DateTime StartTime { get => _startDate + _time; set { _time = value.TimeOfDay; Changed(); } }
        public int Duration { get => _duration; set { _duration = value; Changed(); } }

        public bool NoEndDate
        {
            get => _noEnd;
            set
            {
                _noEnd = value;
                _count = 0;
                _endDate = value ? NoEnd : Dates().DefaultIfEmpty(_startDate).Last();
                Changed();
            }
        }

        public int Occurrences
        {
            get => _noEnd ? 0 : _count > 0 ? _count : Dates().Count();
            set
            {
                if (value < 1) throw Err.Fail("Die Anzahl der Termine muss mindestens 1 sein.");
                _noEnd = false;
                _count = value;
                Changed();
            }
        }

        public DateTime PatternEndDate
        {
            get => _noEnd ? NoEnd : _count > 0 ? Dates().DefaultIfEmpty(_startDate).Last() : _endDate;
            set
            {
                _noEnd = false;
                _count = 0;
                _endDate = value.Date;
                Changed();
            }
        }

        public Exceptions Exceptions => new ExceptionList(_changes.Cast<Microsoft.Office.Interop.Outlook.Exception>().ToList());

        public AppointmentItem GetOccurrence(DateTime StartDate)
        {
            var change = _changes.FirstOrDefault(c => c.OriginalDate.Date == StartDate.Date);
            if (change != null) return change.Item ?? throw Err.NotFound("Dieser Termin der Serie ist gelöscht: " + StartDate);
            if ((_item.AllDayEvent || StartDate.TimeOfDay == _time) && Dates().TakeWhile(d => d <= StartDate.Date).Contains(StartDate.Date))
                return _item.Occurrence(StartDate.Date + _time, _duration);
            throw Err.NotFound("Kein Termin der Serie am " + StartDate);
        }

        internal void SetException(DateTime original, OutlookAppointment item)
        {
            _changes.RemoveAll(c => c.OriginalDate == original);
            _changes.Add(new Change(original, item));
        }

        // The series starts at its first occurrence.
        private void Changed()
        {
            _item.Start = Dates().DefaultIfEmpty(_startDate).First() + _time;
            _item.End = _item.Start.AddMinutes(_duration);
        }

        /// <summary>The dates of the occurrences, at most a hundred years of them.</summary>
        private IEnumerable<DateTime> Dates()
        {
            // Dates are scanned only a hundred years past the pattern start when the series has no
            // end date or a count. So in this stub, GetOccurrence and Changed find no occurrence
            // beyond that bound. Outlook differs: a series without an end date keeps producing
            // occurrences far later than that.
            var last = _noEnd || _count > 0 ? _startDate.AddYears(100) : _endDate;
            var found = 0;
            for (var day = _startDate; day <= last && (_count == 0 || found < _count); day = day.AddDays(1))
            {
                if (!Matches(day)) continue;
                found++;
                yield return day;
            }
        }

        private bool Matches(DateTime d)
        {
            var months = (d.Year - _startDate.Year) * 12 + d.Month - _startDate.Month;
            var weekday = (_mask & (OlDaysOfWeek)(1 << (int)d.DayOfWeek)) != 0;
            var nth = _instance == 5 ? d.AddDays(7).Month != d.Month : (d.Day - 1) / 7 + 1 == _instance;
            var day = d.Day == Math.Min(_dayOfMonth, DateTime.DaysInMonth(d.Year, d.Month));
            switch (_type)
            {
                case OlRecurrenceType.olRecursDaily: return (d - _startDate).Days % _interval == 0;
                case OlRecurrenceType.olRecursWeekly: return weekday && ((d - _startDate).Days + (int)_startDate.DayOfWeek) / 7 % _interval == 0;
                case OlRecurrenceType.olRecursMonthly: return months % _interval == 0 && day;
                case OlRecurrenceType.olRecursMonthNth: return months % _interval == 0 && weekday && nth;
                case OlRecurrenceType.olRecursYearly: return (d.Year - _startDate.Year) % (_interval / 12) == 0 && d.Month == _month && day;
                case OlRecurrenceType.olRecursYearNth: return (d.Year - _startDate.Year) % (_interval / 12) == 0 && d.Month == _month && weekday && nth;
                default: return false;
            }
        }

        [Serializable]
        private sealed class Change : Microsoft.Office.Interop.Outlook.Exception
        {
            public Change(DateTime original, OutlookAppointment item)
            {
                OriginalDate = original;
                Item = item;
            }

            public readonly OutlookAppointment Item;
            public DateTime OriginalDate { get; }
            public bool Deleted => Item == null;
            public AppointmentItem AppointmentItem => Item ?? throw Err.Fail("Der Termin ist gelöscht.");
        }

        private sealed class ExceptionList : OlList<Microsoft.Office.Interop.Outlook.Exception>, Exceptions
        {
            public ExceptionList(List<Microsoft.Office.Interop.Outlook.Exception> list) : base(() => list) { }
        }
    }
}
