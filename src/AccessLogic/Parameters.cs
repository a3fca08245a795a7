using System;
using System.Data;

namespace AccessLogic
{
    /// <summary>
    /// The access rules' parameters, from the single row of the table <c>parameters</c>.
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// Set while CheckCommands works through a batch of device commands.
        /// </summary>
        public static bool isProccessingCommands = false;

        public bool IsAntiPassback;
        public bool IsAntiPassbackReset;
        /// <summary>The time of day ("HH:mm") at which anti-passback is reset.</summary>
        public string AntiPassbackTime;
        /// <summary>Minutes of tolerance before an entry and after an exit.</summary>
        public int ToleranceEntry;
        public int ToleranceOut;
        /// <summary>Seconds within which a second movement of the same person is the same movement.</summary>
        public int timeBetweenMovs;
        public bool AllowAccessOnHolidays;
        public bool AllowAccessOnVacations;
        public bool AllowAccessOnAbsences;
        public bool InemConverter;
        public bool ParkingLotManager;
        public bool CardBalanceControl;

        public Parameters(DataRow row)
        {
            IsAntiPassback = Convert.ToBoolean(row["isAntiPassback"]);
            IsAntiPassbackReset = Convert.ToBoolean(row["isAntiPassbackReset"]);
            AntiPassbackTime = row["antiPassbackTime"].ToString();
            ToleranceEntry = Convert.ToInt32(row["toleranceEntry"]);
            ToleranceOut = Convert.ToInt32(row["toleranceOut"]);
            timeBetweenMovs = Convert.ToInt32(row["timeBetweenMovs"]);
            AllowAccessOnHolidays = Convert.ToBoolean(row["allowAccessOnHolidays"]);
            AllowAccessOnVacations = Convert.ToBoolean(row["allowAccessOnVacations"]);
            AllowAccessOnAbsences = Convert.ToBoolean(row["allowAccessOnAbsences"]);
            InemConverter = Convert.ToBoolean(row["inemConverter"]);
            ParkingLotManager = Convert.ToBoolean(row["parkingLotManager"]);
            CardBalanceControl = Convert.ToBoolean(row["cardBalanceControl"]);
        }
    }
}
