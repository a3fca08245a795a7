using System;
using System.Data;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The access schedules (table Schedules): a person (idEmployees or idVisitors) or a group
    /// (idGroups) may pass on a device (idDevices; NULL: any device) and door (idDoors; NULL: any
    /// door of the device) in the hours of a time zone (idTimeZones), from startDate to endDate.
    /// </summary>
    public class Schedules
    {
        #region Queries

        /// <summary>
        /// The employee's schedules on the device valid at date: idSchedules, idTimeZones, startDate, endDate.
        /// </summary>
        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployees, DateTime date, string idDevice)
        {
            return GetSchedules("idEmployees", idEmployees, idDevice, null, date);
        }

        /// <summary>
        /// The visitor's schedules on the device valid at date (same columns).
        /// </summary>
        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitors, string idDevice, DateTime date)
        {
            return GetSchedules("idVisitors", idVisitors, idDevice, null, date);
        }

        /// <summary>
        /// The group's schedules on the device valid at date (same columns).
        /// </summary>
        public DataTable GetTimeZonesGroupsSchedulesDate(string idGroups, string idDevice, DateTime date)
        {
            return GetSchedules("idGroups", idGroups, idDevice, null, date);
        }

        /// <summary>
        /// The employee's schedules on any device that overlap the period (same columns plus idDevices).
        /// </summary>
        public DataTable GetAllEmployeeAccessSchedulesFromEmployeePeriode(string idEmployees, DateTime from, DateTime to)
        {
            return DataBase.GetTable("SELECT idSchedules, idTimeZones, idDevices, startDate, endDate FROM Schedules WHERE idEmployees = @id AND startDate <= @to AND endDate >= @from ORDER BY startDate",
                "@id", idEmployees, "@from", from, "@to", to);
        }

        /// <summary>
        /// Schedules of the person or group named by column (idEmployees, idVisitors or idGroups) on
        /// the device, and on the door when idDoor names one (not the generic Oids.oidDoors), valid at date.
        /// </summary>
        internal static DataTable GetSchedules(string column, string id, string idDevice, string idDoor, DateTime date)
        {
            return DataBase.GetTable("SELECT idSchedules, idTimeZones, startDate, endDate FROM Schedules WHERE " + column + " = @id" +
                " AND (idDevices IS NULL OR idDevices = @dev) AND (@door IS NULL OR idDoors IS NULL OR idDoors = @door)" +
                " AND @date BETWEEN startDate AND endDate ORDER BY startDate",
                "@id", id, "@dev", idDevice, "@door", string.IsNullOrEmpty(idDoor) || idDoor == Oids.oidDoors ? null : idDoor, "@date", date);
        }

        #endregion
    }
}
