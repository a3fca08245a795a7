using System;
using System.Data;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The opening hours of a device (table <c>devicesSchedules</c>: weekDay 0 = Sunday, start and
    /// end hour).
    /// </summary>
    public class DevicesSchedules
    {
        private TimeSpan _startHour;
        private TimeSpan _endHour;

        /// <summary>
        /// True when a schedule of the device covers the date's weekday and time; sch is that schedule.
        /// </summary>
        public bool IsMovementInSchedule(string idDevice, DateTime date, out DevicesSchedules sch)
        {
            sch = this;
            DataTable dt = DataBase.GetTable("SELECT startHour, endHour FROM devicesSchedules WHERE idDevices = @id AND weekDay = @day " +
                "AND @time BETWEEN startHour AND endHour LIMIT 1", "@id", idDevice, "@day", (int)date.DayOfWeek, "@time", date.TimeOfDay);
            if (dt.Rows.Count == 0)
                return false;
            _startHour = (TimeSpan)dt.Rows[0]["startHour"];
            _endHour = (TimeSpan)dt.Rows[0]["endHour"];
            return true;
        }

        /// <summary>
        /// The schedule's hours, e.g. " (08:00 - 18:00)".
        /// </summary>
        public string GetStringHourInterval()
        {
            return String.Format(" ({0:hh\\:mm} - {1:hh\\:mm})", _startHour, _endHour);
        }

        /// <summary>
        /// Reads the three access periods of a command: six times separated by ';' (start and
        /// end of each period, e.g. "08:00;12:00;14:00;18:00;00:00;00:00"), as times of today.
        /// </summary>
        public static void GetTimePeriods(string periods, out DateTime start1, out DateTime end1, out DateTime start2, out DateTime end2,
            out DateTime start3, out DateTime end3)
        {
            string[] times = periods.Split(';');
            start1 = Convert.ToDateTime(times[0]);
            end1 = Convert.ToDateTime(times[1]);
            start2 = Convert.ToDateTime(times[2]);
            end2 = Convert.ToDateTime(times[3]);
            start3 = Convert.ToDateTime(times[4]);
            end3 = Convert.ToDateTime(times[5]);
        }
    }
}
