/*
 * Models a board's weekly schedule of mode changes and finds which changes fall due in a time
 * window. ScheduleEntry holds one row's day bitmask, time, mode, optional fan and optional
 * setpoint, along with display helpers. ClimateSyncSchedule keeps the rows sorted by time and then
 * id under a lock, hands out list snapshots, and assigns unique "sched" ids. A caller polling the
 * clock passes its last checkpoint and the current time to Due, which walks every minute in
 * between. Serialize and Deserialize convert the list to and from a string delimited by ';' and
 * '|'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Evralin.ClimateSync.Protocol;

namespace Evralin.ClimateSync.CrestronHome.Zone
{
    /// <summary>
    /// One scheduled change: at <see cref="Hour"/>:<see cref="Minute"/> on a <see cref="DaysMask"/>
    /// set of days, move this board to <see cref="Mode"/>/<see cref="Fan"/>/<see cref="SetpointC"/>
    /// (fan speed and setpoint are optional: only present ones are carried).
    /// </summary>
    public sealed class ScheduleEntry
    {
        /// <summary>
        /// All seven bits set (1+2+4+8+16+32+64). WeekdayMask is bits 0-4 (1+2+4+8+16) and
        /// WeekendMask is bits 5-6 (32+64).
        /// </summary>
        public const int EveryDayMask = 127; // bits 0..6 = Mon..Sun
        public const int WeekdayMask = 31;   // Mon..Fri
        public const int WeekendMask = 96;   // Sat, Sun

        /// <summary>
        /// Stable machine id. The SIMPL persist round trip is an unordered dictionary,
        /// so a value must never depend on where it sits in the list.
        /// </summary>
        public string Id { get; set; }

        /// <summary>Disabled entries keep their place and settings but are skipped.</summary>
        public bool Enabled { get; set; }

        /// <summary>Bit i = day (Monday is bit 0). <see cref="EveryDayMask"/>, <see cref="WeekdayMask"/>, <see cref="WeekendMask"/>, or any mix.</summary>
        public int DaysMask { get; set; }

        /// <summary>Local 24-hour clock, 0..23.</summary>
        public int Hour { get; set; }

        /// <summary>0..59.</summary>
        public int Minute { get; set; }

        /// <summary>Operating mode to request.</summary>
        public HvacMode Mode { get; set; }

        /// <summary>Fan to send with the mode; unset means "don't change the fan".</summary>
        public FanSpeed? Fan { get; set; }

        /// <summary>Setpoint in whole °C; null = use each mode's configured setpoint.</summary>
        public int? SetpointC { get; set; }

        /// <summary>
        /// Defaults: enabled, every day, at 07:00 (Minute stays 0), mode Radiant, with no fan and
        /// no setpoint.
        /// </summary>
        public ScheduleEntry()
        {
            Enabled = true;                       // new entries are on; disabling is the deliberate act
            DaysMask = EveryDayMask;
            Hour = 7;
            Mode = HvacMode.RadiantHeat;
        }

        /// <summary>True when the entry falls on the given weekday.</summary>
        public bool RunsOn(DayOfWeek day) { return (DaysMask & (1 << DayBit(day))) != 0; }

        /// <summary>Monday = 0 ... Sunday = 6, the order people read a week in.</summary>
        public static int DayBit(DayOfWeek day)
        {
            // DayOfWeek counts Sunday as 0, so adding 6 and taking mod 7 shifts the week: Sunday
            // (0) becomes 6, Monday (1) becomes 0, Saturday (6) becomes 5.
            return ((int)day + 6) % 7 /* Monday first */;
        }

        /// <summary>UI fanout for the seven day toggles (bit order matches <see cref="DayName"/>).</summary>
        public bool DaySelected(int bit)
        {
            // An out-of-range bit reads as unselected instead of throwing.
            return bit >= 0 && bit < 7 && (DaysMask & (1 << bit)) != 0;
        }

        /// <summary>Sets one day bit; ignored when <paramref name="bit"/> is out of range.</summary>
        public void SetDaySelected(int bit, bool selected)
        {
            if (bit < 0 || bit >= 7) return;
            // Changing one bit leaves the other days alone; for example, mask 1 (Mon) with bit 2
            // set becomes 5 (Mon, Wed).
            if (selected) DaysMask |= 1 << bit;
            else DaysMask &= ~(1 << bit);
        }

        /// <summary>"07:05" for list displays.</summary>
        public string TimeLabel
        {
            // Two zero-padded digits each, so Hour 7 and Minute 5 give "07:05".
            get { return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", Hour, Minute); }
        }

        /// <summary>"Mon, Wed, Fri" | "Every day" | "Weekdays" | "Weekend" | "Never", for list displays.</summary>
        public string DaysLabel
        {
            get
            {
                // Bits above 6 are masked off first so they cannot break the comparisons with the
                // named sets.
                int mask = DaysMask & EveryDayMask;
                if (mask == EveryDayMask) return "Every day";
                if (mask == WeekdayMask) return "Weekdays";
                if (mask == WeekendMask) return "Weekend";
                if (mask == 0) return "Never";
                // Any other mix lists its days in Monday-first order; for example, mask 21
                // (1+4+16) gives "Mon, Wed, Fri".
                var sb = new StringBuilder();
                for (int i = 0; i < 7; i++)
                {
                    if ((mask & (1 << i)) == 0) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(DayNames[i]);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Indexed by DayBit, so Monday comes first.
        /// </summary>
        private static readonly string[] DayNames = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

        /// <summary>Display name for days UI; empty when <paramref name="bit"/> is out of range.</summary>
        public static string DayName(int bit) { return bit >= 0 && bit < 7 ? DayNames[bit] : string.Empty; }

        /// <summary>
        /// Shallow copy via MemberwiseClone; setting properties on the copy does not change the
        /// original.
        /// </summary>
        public ScheduleEntry Clone() { return (ScheduleEntry)MemberwiseClone(); }
    }

    /// <summary>
    /// The board's clock schedule: a list of <see cref="ScheduleEntry"/> rows, the due-entry lookup
    /// for a time window, and the persist string format.
    /// </summary>
    public sealed class ClimateSyncSchedule
    {
        /// <summary>
        /// How late a minute may still be filed. A change being late by seconds is fine; by an hour
        /// it is a surprise, so a longer outage files the last hour and stops.
        /// </summary>
        public const int MaxCatchUpMinutes = 60;

        /// <summary>
        /// Guards _entries and _nextId; Entries hands out copies so that callers iterate outside
        /// the lock.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<ScheduleEntry> _entries = new List<ScheduleEntry>();
        /// <summary>
        /// Number for the next generated "sched" id. It only increases, except that Deserialize
        /// resets it to 1 and then raises it past any restored ids.
        /// </summary>
        private int _nextId = 1;

        /// <summary>Snapshot of the schedule for persist/UI; callers must not assume live-list semantics.</summary>
        public List<ScheduleEntry> Entries
        {
            // Returns a new list on each call, but it holds the live ScheduleEntry objects.
            // Editing an entry's properties therefore changes the schedule directly, without
            // re-sorting it.
            get { lock (_lock) return new List<ScheduleEntry>(_entries); }
        }

        /// <summary>Current entry count under the schedule lock.</summary>
        public int Count
        {
            get { lock (_lock) return _entries.Count; }
        }

        /// <summary>Looks up one entry by stable id under the lock.</summary>
        public ScheduleEntry Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                // Returns the live entry, not a clone, so changing its time leaves the list out of
                // order until Sort runs.
                foreach (var e in _entries) if (e.Id == id) return e;
            }
            return null;
        }

        /// <summary>Inserts the entry, giving it a fresh id when it has none or a taken one; null creates a default row. Persist before ack.</summary>
        public ScheduleEntry Add(ScheduleEntry entry)
        {
            // A null argument adds a default row: every day at 07:00, Radiant.
            if (entry == null) entry = new ScheduleEntry();
            lock (_lock)
            {
                // A duplicate id would make remove/toggle ambiguous.
                if (string.IsNullOrEmpty(entry.Id) || FindLocked(entry.Id) != null)
                    entry.Id = "sched" + _nextId.ToString(CultureInfo.InvariantCulture);
                // A caller's id may already hold the number, so the counter moves on past it.
                while (FindLocked(entry.Id) != null)
                    entry.Id = "sched" + (++_nextId).ToString(CultureInfo.InvariantCulture);
                // The counter advances on every add, even when the caller's id is kept, so
                // generated ids stay unique but may skip numbers.
                _nextId++;
                _entries.Add(entry);
                // Keeps the list in time-then-id order after every insert.
                SortLocked();
            }
            return entry;
        }

        /// <summary>Removes by id under the lock; false when the id is unknown. Persist before ack.</summary>
        public bool Remove(string id)
        {
            lock (_lock)
            {
                // Removes only the first entry with a matching id.
                for (int i = 0; i < _entries.Count; i++)
                    if (_entries[i].Id == id) { _entries.RemoveAt(i); return true; }
            }
            return false;
        }

        /// <summary>Clears all entries; caller persists.</summary>
        public void Clear() { lock (_lock) _entries.Clear(); }

        /// <summary>Re-sorts by time-of-day then id.</summary>
        public void Sort() { lock (_lock) SortLocked(); }

        private void SortLocked()
        {
            _entries.Sort(delegate(ScheduleEntry a, ScheduleEntry b)
            {
                // Compares minutes since midnight, so 07:05 (425) sorts before 12:00 (720). Ties
                // fall back to ordinal id order, in which "sched10" sorts before "sched2".
                int byTime = (a.Hour * 60 + a.Minute).CompareTo(b.Hour * 60 + b.Minute);
                if (byTime != 0) return byTime;
                return string.CompareOrdinal(a.Id, b.Id);
            });
        }

        private ScheduleEntry FindLocked(string id)
        {
            // The caller must already hold _lock.
            foreach (var e in _entries) if (e.Id == id) return e;
            return null;
        }

        /// <summary>
        /// The enabled entries whose minute falls strictly after <paramref name="from"/> and at or
        /// before <paramref name="to"/>, against a checkpoint so each minute's changes are filed exactly once.
        /// Times are compared as given; no time-zone conversion is done.
        /// </summary>
        public List<ScheduleEntry> Due(DateTime from, DateTime to)
        {
            var due = new List<ScheduleEntry>();
            // An empty or backwards window returns nothing, so a clock that steps back files no
            // changes.
            if (to <= from) return due;

            // The start minute is exclusive and the end minute inclusive. From 08:00:30 to
            // 08:03:10, the minutes checked are 08:01, 08:02 and 08:03.
            DateTime start = TruncateToMinute(from).AddMinutes(1);
            DateTime end = TruncateToMinute(to);
            // Two times in the same minute, such as 08:00:10 and 08:00:50, leave end before start,
            // so nothing is due.
            if (end < start) return due;

            int minutes = (int)(end - start).TotalMinutes;
            // A longer gap, for example after an outage, is cut so the scan runs from
            // MaxCatchUpMinutes before end through end; changes earlier than that are dropped.
            if (minutes > MaxCatchUpMinutes)
            {
                start = end.AddMinutes(-MaxCatchUpMinutes);
                minutes = MaxCatchUpMinutes;
            }

            // Works on a snapshot, so an Add or Remove during the scan does not affect this call.
            List<ScheduleEntry> entries = Entries;
            // The loop is inclusive, covering both start and end. Results come out in minute
            // order, and within one minute in the list's sort order.
            for (int i = 0; i <= minutes; i++)
            {
                DateTime minute = start.AddMinutes(i);
                foreach (var e in entries)
                {
                    if (!e.Enabled) continue;
                    if (e.Hour != minute.Hour || e.Minute != minute.Minute) continue;
                    // The weekday comes from the minute being checked, so a window that crosses
                    // midnight matches each side against its own day.
                    if (!e.RunsOn(minute.DayOfWeek)) continue;
                    due.Add(e);
                }
            }
            return due;
        }

        private static DateTime TruncateToMinute(DateTime value)
        {
            // Keeps Kind so that comparisons with the original value stay consistent.
            return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, value.Kind);
        }

        /// <summary>
        /// SIMPL dictionaries come back UNORDERED, so position is never trusted across a persist — the
        /// id is the key. ';' joins entries, '|' fields.
        /// </summary>
        public string Serialize()
        {
            // Each entry becomes id|enabled|days|hour|minute|mode|fan|setpoint. For example, a
            // weekday 07:00 Heat entry with no fan or setpoint gives "sched1|1|31|7|0|Heat||".
            var sb = new StringBuilder();
            // Iterates the Entries snapshot, so the output follows the sort order.
            foreach (var e in Entries)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(e.Id).Append('|')
                  .Append(e.Enabled ? '1' : '0').Append('|')
                  .Append(e.DaysMask.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Hour.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Minute.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(e.Mode.ToString()).Append('|')
                  .Append(e.Fan.HasValue ? e.Fan.Value.ToString() : string.Empty).Append('|')
                  .Append(e.SetpointC.HasValue ? e.SetpointC.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            }
            return sb.ToString();
        }

        /// <summary>Replaces all entries from the semicolon-separated payload; leaves the schedule empty when the string is empty.</summary>
        public void Deserialize(string data)
        {
            // The old entries and the id counter are dropped even when the payload is empty.
            lock (_lock) { _entries.Clear(); _nextId = 1; }
            if (string.IsNullOrEmpty(data)) return;

            foreach (string token in data.Split(';'))
            {
                if (token.Length == 0) continue;
                string[] f = token.Split('|');
                // Tokens with fewer than six fields are skipped; the fan and setpoint fields may
                // be missing.
                if (f.Length < 6) continue;

                var e = new ScheduleEntry { Id = f[0] };
                e.Enabled = f[1] == "1";
                int n;
                // A numeric field that fails to parse keeps the constructor default. Days are
                // masked to bits 0-6, and hour and minute are clamped, so an hour of 25 becomes
                // 23.
                if (int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) e.DaysMask = n & ScheduleEntry.EveryDayMask;
                if (int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) e.Hour = Clamp(n, 0, 23);
                if (int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) e.Minute = Clamp(n, 0, 59);
                HvacMode mode;
                e.Mode = TryParseEnum(f[5], out mode) ? mode : HvacMode.Off; // an unknown mode never schedules work
                FanSpeed fan;
                // An empty or unknown fan name leaves Fan null, which means the fan is not
                // changed.
                if (f.Length > 6 && f[6].Length > 0 && TryParseEnum(f[6], out fan)) e.Fan = fan;
                if (f.Length > 7 && f[7].Length > 0 && int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) e.SetpointC = n;

                lock (_lock)
                {
                    // Entries are added without sorting and without checking ids against each
                    // other; the single Sort at the end orders the whole list.
                    _entries.Add(e);
                    // A restored id must not be handed out again.
                    if (e.Id != null && e.Id.StartsWith("sched", StringComparison.Ordinal)
                        && int.TryParse(e.Id.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seq)
                        && seq >= _nextId)
                        _nextId = seq + 1;
                }
            }
            // Sorts once after all tokens are read, rather than after each insert as Add does.
            Sort();
        }

        private static bool TryParseEnum<T>(string text, out T value) where T : struct
        {
            value = default(T);
            // Only exact member names are accepted; an empty string is rejected up front.
            if (string.IsNullOrEmpty(text)) return false;
            // IsDefined also rejects numeric text such as "2", which Enum.Parse alone would
            // accept. Checking first means Parse is only called on a name it will accept.
            if (!Enum.IsDefined(typeof(T), text)) return false;
            value = (T)Enum.Parse(typeof(T), text);
            return true;
        }

        private static int Clamp(int value, int min, int max)
        {
            // For example, Clamp(75, 0, 59) returns 59 and Clamp(-1, 0, 23) returns 0.
            return value < min ? min : (value > max ? max : value);
        }
    }
}
