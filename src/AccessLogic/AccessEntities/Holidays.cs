using System;
using System.Collections;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The holidays (table Holidays): one row per day.
    /// </summary>
    public class Holidays
    {
        private Hashtable _allHolidays = new Hashtable();

        /// <summary>
        /// Key: the holiday's date (DateTime, time 00:00), value: its name.
        /// </summary>
        public Hashtable AllHolidays { get { return _allHolidays; } }

        /// <summary>
        /// Loads every holiday into AllHolidays.
        /// </summary>
        public void LoadAllHolidays()
        {
            _allHolidays = new Hashtable();
            foreach (DataRow row in DataBase.GetTable("SELECT holidayDate, name FROM Holidays").Rows)
                _allHolidays[Convert.ToDateTime(row["holidayDate"]).Date] = row["name"].ToString();
        }
    }
}
