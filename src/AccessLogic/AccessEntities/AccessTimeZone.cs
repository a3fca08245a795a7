using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A time zone (table TimeZones) and its day blocks (table DayScheduleBlocks): the hours of each
    /// weekday in which access is allowed. NumberTimeZones is the number the terminals know it by.
    /// </summary>
    public class AccessTimeZone
    {
        private string _idTimeZones = "";
        private int _numberTimeZones;
        private Hashtable _days = new Hashtable();

        public string IdTimeZones { get { return _idTimeZones; } }

        public int NumberTimeZones { get { return _numberTimeZones; } }

        /// <summary>
        /// Loads the time zone and its blocks; an unknown id leaves number 0 and no blocks.
        /// </summary>
        public void LoadAccessTimeZone(string idTimeZones)
        {
            _idTimeZones = idTimeZones;
            _numberTimeZones = 0;
            _days = new Hashtable();
            object number = DataBase.Scalar("SELECT number FROM TimeZones WHERE idTimeZones = @id", "@id", idTimeZones);
            if (number != null)
                _numberTimeZones = Convert.ToInt32(number);
            DataTable dt = DataBase.GetTable("SELECT dayOfWeek, startHour, stopHour FROM DayScheduleBlocks WHERE idTimeZones = @id ORDER BY dayOfWeek, startHour",
                "@id", idTimeZones);
            foreach (DataRow row in dt.Rows)
            {
                DayOfWeek day = (DayOfWeek)Convert.ToInt32(row["dayOfWeek"]);
                if (!_days.ContainsKey(day))
                    _days[day] = new DayScheduleBlockCollection();
                DayScheduleBlock block = new DayScheduleBlock();
                block.StartHour = DateTime.Today.Add((TimeSpan)row["startHour"]);
                block.StopHour = DateTime.Today.Add((TimeSpan)row["stopHour"]);
                ((DayScheduleBlockCollection)_days[day]).Add(block);
            }
        }

        /// <summary>
        /// The blocks by weekday: key DayOfWeek, value DayScheduleBlockCollection.
        /// </summary>
        public Hashtable ConvertSchedulesCollection()
        {
            return (Hashtable)_days.Clone();
        }

        /// <summary>
        /// The first block of that weekday whose hours, widened by before and after, contain the
        /// time of day of date; null when none does.
        /// </summary>
        internal DayScheduleBlock FindBlock(DateTime date, TimeSpan before, TimeSpan after)
        {
            DayScheduleBlockCollection day = (DayScheduleBlockCollection)_days[date.DayOfWeek];
            for (int i = 0; day != null && i < day.Count; i++)
                if (date.TimeOfDay >= day[i].StartHour.TimeOfDay - before && date.TimeOfDay <= day[i].StopHour.TimeOfDay + after)
                    return day[i];
            return null;
        }
    }
}
