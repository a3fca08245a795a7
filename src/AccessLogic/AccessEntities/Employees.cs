using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The employees (table Employees), their cards, tags, plates, absences and queues, and the
    /// access decision for an employee at a door (HasEmployeeAccess).
    /// </summary>
    public class Employees
    {
        private string _idEmployees = "";
        private string _name = "";
        private bool _hasAccess;
        private EmployeeMoviments _empMoviments = new EmployeeMoviments();

        private const string EmployeeColumns = "SELECT idEmployees, number, name, devicename, password, enable, hasAccess FROM Employees";

        #region Properties

        public string IdEmployees { get { return _idEmployees; } }

        public string Name { get { return _name; } }

        /// <summary>
        /// True when the loaded employee is enabled and has access.
        /// </summary>
        public bool HasAccess { get { return _hasAccess; } }

        /// <summary>
        /// The movement of the last access decision.
        /// </summary>
        public EmployeeMoviments EmpMoviments { get { return _empMoviments; } set { _empMoviments = value; } }

        #endregion

        #region Employee data

        /// <summary>
        /// Loads IdEmployees, Name and HasAccess of the employee with that number; false when there is none.
        /// </summary>
        public bool LoadEmployeeData(int number)
        {
            DataTable dt = DataBase.GetTable(EmployeeColumns + " WHERE number = @n", "@n", number);
            _idEmployees = _name = "";
            _hasAccess = false;
            if (dt.Rows.Count == 0)
                return false;
            _idEmployees = dt.Rows[0]["idEmployees"].ToString();
            _name = dt.Rows[0]["name"].ToString();
            _hasAccess = Convert.ToBoolean(dt.Rows[0]["enable"]) && Convert.ToBoolean(dt.Rows[0]["hasAccess"]);
            return true;
        }

        /// <summary>
        /// The employee with that number (onlyEnabled: if enabled): idEmployees, number, name, devicename, password, enable, hasAccess.
        /// </summary>
        public DataTable GetEmployeeFromNumber(int number, bool onlyEnabled)
        {
            return DataBase.GetTable(EmployeeColumns + " WHERE number = @n" + (onlyEnabled ? " AND enable = 1" : ""), "@n", number);
        }

        /// <summary>
        /// The employee with that id (same columns).
        /// </summary>
        public DataTable GetEmployee(string idEmployees, bool onlyEnabled)
        {
            return DataBase.GetTable(EmployeeColumns + " WHERE idEmployees = @id" + (onlyEnabled ? " AND enable = 1" : ""), "@id", idEmployees);
        }

        /// <summary>
        /// Id of the employee with that number, "-1" when none.
        /// </summary>
        public string GetIdEmployee(int number, bool onlyEnabled)
        {
            DataTable dt = GetEmployeeFromNumber(number, onlyEnabled);
            return dt.Rows.Count == 0 ? "-1" : dt.Rows[0]["idEmployees"].ToString();
        }

        /// <summary>
        /// Number of the employee holding the active card with that password, -1 when none.
        /// </summary>
        public int GetIdEmployee(string card, string password)
        {
            object n = DataBase.Scalar("SELECT e.number FROM Employees e JOIN RfidCards c ON c.idEmployees = e.idEmployees WHERE c.number = @card AND c.active = 1 AND e.password = @pw LIMIT 1",
                "@card", card, "@pw", password);
            return n == null ? -1 : Convert.ToInt32(n);
        }

        /// <summary>
        /// True when an enabled employee has that number and password.
        /// </summary>
        public bool EmployeeExists(int number, string password)
        {
            return DataBase.Scalar("SELECT 1 FROM Employees WHERE number = @n AND password = @pw AND enable = 1", "@n", number, "@pw", password) != null;
        }

        /// <summary>
        /// Number of the employee holding the active card, -1 when none.
        /// </summary>
        public int GetEmployeeEnrollEmployeeByRfidCard(string card)
        {
            DataTable dt = GetEmployeeByRfidCardNumber(card, false);
            return dt.Rows.Count == 0 ? -1 : Convert.ToInt32(dt.Rows[0]["number"]);
        }

        /// <summary>
        /// The employee holding the active card: idEmployees, number.
        /// </summary>
        public DataTable GetEmployeeByRfidCardNumber(string card, bool onlyEnabled)
        {
            return DataBase.GetTable("SELECT e.idEmployees, e.number FROM Employees e JOIN RfidCards c ON c.idEmployees = e.idEmployees WHERE c.number = @card AND c.active = 1" +
                (onlyEnabled ? " AND e.enable = 1" : "") + " LIMIT 1", "@card", card);
        }

        /// <summary>
        /// Code of the employee's group ("02" is the visitors' group), "" when none.
        /// </summary>
        public string GetEmployeeGroupFromNumber(int number)
        {
            object code = DataBase.Scalar("SELECT g.code FROM Employees e JOIN Groups g ON g.idGroups = e.idGroups WHERE e.number = @n", "@n", number);
            return code == null ? "" : code.ToString();
        }

        /// <summary>
        /// Who the plate belongs to: idEmployees, idVisitors ("" when not that kind).
        /// </summary>
        public DataTable GetEmployeePlate(string plate)
        {
            return DataBase.GetTable("SELECT COALESCE(idEmployees, '') AS idEmployees, COALESCE(idVisitors, '') AS idVisitors FROM Plates WHERE plate = @p", "@p", plate);
        }

        /// <summary>
        /// The employee of an active tag: idEmployees.
        /// </summary>
        public DataTable GetEmployeeTag(string tag)
        {
            return DataBase.GetTable("SELECT idEmployees FROM EmployeesTags WHERE number = @tag", "@tag", tag);
        }

        /// <summary>
        /// The employee's active tags: number.
        /// </summary>
        public DataTable GetTagOfEmployee(string idEmployees)
        {
            return DataBase.GetTable("SELECT number FROM EmployeesTags WHERE idEmployees = @id", "@id", idEmployees);
        }

        /// <summary>
        /// The cards that open with the employee's (multi-card): indexNumber, number.
        /// </summary>
        public DataTable GetEmployeesDependencies(string idEmployees)
        {
            return DataBase.GetTable("SELECT indexNumber, number FROM EmployeesDependencies WHERE idEmployees = @id ORDER BY indexNumber", "@id", idEmployees);
        }

        /// <summary>
        /// The employees except idExcept: id.
        /// </summary>
        public DataTable GetAllEmployees(string idExcept)
        {
            return DataBase.GetTable("SELECT idEmployees AS id FROM Employees WHERE idEmployees <> @id", "@id", idExcept);
        }

        /// <summary>
        /// The enabled employees (all, or the one with that id) with what they have: idEmployees, number,
        /// password, card, fingerPrint (true when they have one) and privilege.
        /// </summary>
        public DataTable GetEmployeesDetailAccess(string idEmployees)
        {
            return DataBase.GetTable("SELECT e.idEmployees, e.number, e.password <> '' AS password, privilege," +
                " EXISTS (SELECT 1 FROM RfidCards c WHERE c.idEmployees = e.idEmployees AND c.active = 1) AS card," +
                " EXISTS (SELECT 1 FROM FingerPrints f WHERE f.idEmployees = e.idEmployees) AS fingerPrint" +
                " FROM Employees e WHERE e.enable = 1 AND (@id = '' OR e.idEmployees = @id) ORDER BY e.number", "@id", idEmployees ?? "");
        }

        /// <summary>
        /// Numbers (int) of the employees (onlyEnabled: enabled ones) and visitors, with their ids.
        /// </summary>
        public Hashtable GetExistentAccessUsers(bool onlyEnabled)
        {
            Hashtable users = new Hashtable();
            foreach (DataRow row in DataBase.GetTable("SELECT number, idEmployees AS id FROM Employees" + (onlyEnabled ? " WHERE enable = 1" : "") +
                " UNION ALL SELECT number, idVisitors FROM Visitors").Rows)
                users[Convert.ToInt32(row["number"])] = row["id"].ToString();
            return users;
        }

        /// <summary>
        /// The time zone of the employee's first schedule valid now: idTimezones.
        /// </summary>
        public DataTable DB_GetEmployeeTimeZone(string idEmployees)
        {
            return DataBase.GetTable("SELECT idTimeZones AS idTimezones FROM Schedules WHERE idEmployees = @id AND NOW() BETWEEN startDate AND endDate ORDER BY startDate LIMIT 1",
                "@id", idEmployees);
        }

        /// <summary>
        /// Adds the employee with that number, or updates it; returns its id, or "-1" on error and
        /// "-2" for a number below 1. Only number, name, password, enable and hasAccess are kept.
        /// </summary>
        public string AddOrUpdateEmployee(int number, string name, int gender, DateTime birthDate, string idDepartment, string idCategory,
            string idSchedule, DateTime admissionDate, string idCity, string idZone, string idCountry, DateTime documentDate, string idNationality,
            string address, string zipCode, string phone, string idCityAddress, string idCountryAddress, string email, string documentNumber,
            string taxNumber, string mobile, string observations, string password, string s25, string s26, string s27, string s28, string s29,
            string s30, bool enable, string s32, string s33, bool b34, string s35, string s36, bool hasAccess, DateTime updateDate, bool b39, bool b40)
        {
            if (number < 1)
                return "-2";
            try
            {
                string id = GetIdEmployee(number, false);
                if (id == "-1")
                {
                    id = Guid.NewGuid().ToString();
                    DataBase.Execute("INSERT INTO Employees (idEmployees, number, name, devicename, password, enable, hasAccess) VALUES (@id, @n, @name, @name, @pw, @en, @acc)",
                        "@id", id, "@n", number, "@name", name ?? "", "@pw", password ?? "", "@en", enable, "@acc", hasAccess);
                }
                else
                    DataBase.Execute("UPDATE Employees SET name = @name, devicename = @name, password = @pw, enable = @en, hasAccess = @acc WHERE idEmployees = @id",
                        "@id", id, "@name", name ?? "", "@pw", password ?? "", "@en", enable, "@acc", hasAccess);
                return id;
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("AddOrUpdateEmployee " + number, err);
                return "-1";
            }
        }

        public void UpdateEmployee(string idEmployees, bool hasAccess)
        {
            DataBase.Execute("UPDATE Employees SET hasAccess = @acc WHERE idEmployees = @id", "@acc", hasAccess, "@id", idEmployees);
        }

        public void UpdateEmployeePassword(string idEmployees, string password)
        {
            DataBase.Execute("UPDATE Employees SET password = @pw WHERE idEmployees = @id", "@pw", password ?? "", "@id", idEmployees);
        }

        public void DelAllEmployeeRfidCards(string idEmployees)
        {
            DataBase.Execute("DELETE FROM RfidCards WHERE idEmployees = @id", "@id", idEmployees);
        }

        #endregion

        #region Queues

        /// <summary>
        /// Numbers to delete from the devices: number.
        /// </summary>
        public DataTable GetEmployeesToDelete()
        {
            return DataBase.GetTable("SELECT number FROM EmployeesToDelete");
        }

        public void AddEmployeesToDelete(int number)
        {
            DataBase.Execute("INSERT INTO EmployeesToDelete (number) VALUES (@n)", "@n", number);
        }

        public void DeleteEmployeesToDelete(string number)
        {
            DataBase.Execute("DELETE FROM EmployeesToDelete WHERE number = @n", "@n", number);
        }

        /// <summary>
        /// Numbers to write to the devices again: number.
        /// </summary>
        public DataTable GetEmployeesToReactivate()
        {
            return DataBase.GetTable("SELECT number FROM EmployeesToReactivate");
        }

        public void DeleteEmployeesToReactivate(string number)
        {
            DataBase.Execute("DELETE FROM EmployeesToReactivate WHERE number = @n", "@n", number);
        }

        /// <summary>
        /// Cards to activate (activeOrDisable 0) or remove in an access zone (code), not yet processed:
        /// idUsersToProcess, card, code, activeOrDisable.
        /// </summary>
        public DataTable GetUsersToProcess()
        {
            return DataBase.GetTable("SELECT idUsersToProcess, card, code, activeOrDisable FROM UsersToProcess WHERE processed = 0 ORDER BY createdAt");
        }

        /// <summary>
        /// Marks the request processed, with the outcome.
        /// </summary>
        public void DeleteUsersToProcess(string idUsersToProcess, string reason)
        {
            DataBase.Execute("UPDATE UsersToProcess SET processed = 1, reason = @r WHERE idUsersToProcess = @id", "@r", reason, "@id", idUsersToProcess);
        }

        #endregion

        #region Access

        /// <summary>
        /// Decides whether the employee with that number may pass the door of the device at date,
        /// records the reading and the movement (granted or denied) and leaves it in EmpMoviments.
        /// Denied when: unknown or without access; the terminal denied it (door.MovimentType); no
        /// parking access; a holiday, vacation or absence that is not allowed; checkSchedules and no
        /// schedule of the employee on the device and door whose time zone covers date (entries
        /// toleranceEntry minutes early, exits toleranceOut minutes late); with
        /// parameters.isAntiPassback (and not ignoreAntiPassback), a second entry or exit in a row;
        /// a movement less than parameters.timeBetweenMovs seconds before.
        /// </summary>
        public bool HasEmployeeAccess(int number, string idDevice, DateTime date, int verifyMethod, Doors door, bool allowOnHolidays,
            bool allowOnVacations, bool allowOnAbsences, bool accessDoneByDoor, int toleranceEntry, int toleranceOut, bool checkSchedules,
            bool hasParkingLotsAccess, int doorID, int tnaEvent, int eventType, int attState, string workCode, bool ignoreAntiPassback)
        {
            if (door == null)
                door = new Doors();
            string info = null;
            if (!LoadEmployeeData(number))
            {
                _empMoviments = new EmployeeMoviments("", date.Day, date.Month, date.Year, date, Oids.oidMovimentsTypeAccessDenied, idDevice, "", false,
                    Moviments.GetMovInfoString(Moviments.MovInfoString.EmployeeNotIdentify), door, door.DoorMovimentType, doorID, false, true, eventType, workCode);
                return false;
            }
            string direction = new EmployeeMoviments(_idEmployees, date.Day, date.Month, date.Year, date, Oids.oidMovimentsTypeAccessGranted, idDevice, "", false, "",
                door, door.DoorMovimentType, doorID, false, true, eventType, workCode).MovimentsDirectionType;

            if (!_hasAccess || door.MovimentType == Oids.oidMovimentsTypeAccessDenied)
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentify);
            else if (!hasParkingLotsAccess)
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.ParkingLotFull);
            else if (!allowOnHolidays && IsHoliday(date))
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedHoliday);
            else
            {
                foreach (DataRow row in DataBase.GetTable("SELECT isVacation FROM EmployeesAbsences WHERE idEmployees = @id AND @d BETWEEN startDate AND endDate",
                    "@id", _idEmployees, "@d", date).Rows)
                    if (Convert.ToBoolean(row["isVacation"]) ? !allowOnVacations : !allowOnAbsences)
                        info = Moviments.GetMovInfoString(Convert.ToBoolean(row["isVacation"]) ? Moviments.MovInfoString.AccessDeniedVacation : Moviments.MovInfoString.AccessDeniedAbsence);
            }
            string granted = Moviments.GetMovInfoString(Moviments.MovInfoString.Granted);
            if (info == null && checkSchedules)
                granted = ScheduleInfo(Schedules.GetSchedules("idEmployees", _idEmployees, idDevice, door.IdDoor, date), date, direction, toleranceEntry, toleranceOut);
            if (info == null && granted == null)
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedOffSchedule);
            if (info == null)
                info = CheckLastMoviment("idEmployees", _idEmployees, date, direction, !ignoreAntiPassback && Convert.ToBoolean(Parameter("isAntiPassback")),
                    Moviments.MovInfoString.AntiPassback, Moviments.MovInfoString.AntiPassback);

            _empMoviments = new EmployeeMoviments(_idEmployees, date.Day, date.Month, date.Year, date, info == null ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied,
                idDevice, "", false, info ?? granted, door, direction, doorID, false, true, eventType, workCode);
            _empMoviments.AddMovimentsLogs(_idEmployees, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, door.IdDoor, door.DoorMovimentType);
            _empMoviments.AddMoveDB();
            AccessUtils.AccessUtils.Log.Info("HasEmployeeAccess: " + number + " " + (info ?? granted) + " device " + idDevice + " door " + door.IdDoor);
            return info == null;
        }

        /// <summary>
        /// True when date is a holiday.
        /// </summary>
        internal static bool IsHoliday(DateTime date)
        {
            Holidays holidays = new Holidays();
            holidays.LoadAllHolidays();
            return holidays.AllHolidays.ContainsKey(date.Date);
        }

        /// <summary>
        /// A value of the parameters row.
        /// </summary>
        internal static object Parameter(string column)
        {
            return DataBase.Scalar("SELECT " + column + " FROM parameters LIMIT 1");
        }

        /// <summary>
        /// The granted text with the hours of the first schedule whose time zone covers date (entries
        /// toleranceEntry minutes early, exits toleranceOut minutes late); null when none does.
        /// </summary>
        internal static string ScheduleInfo(DataTable schedules, DateTime date, string direction, int toleranceEntry, int toleranceOut)
        {
            bool exit = direction == Oids.oidMovimentsDirectionExit;
            foreach (DataRow row in schedules.Rows)
            {
                AccessTimeZone zone = new AccessTimeZone();
                zone.LoadAccessTimeZone(row["idTimeZones"].ToString());
                DayScheduleBlock block = zone.FindBlock(date, TimeSpan.FromMinutes(exit ? 0 : toleranceEntry), TimeSpan.FromMinutes(exit ? toleranceOut : 0));
                if (block != null)
                    return Moviments.GetMovInfoString(Moviments.MovInfoString.GrantedInSchedule) + block.StartHour.ToString("HH:mm") + "-" + block.StopHour.ToString("HH:mm");
            }
            return null;
        }

        /// <summary>
        /// Checks the person's last movement that was not denied: with antiPassback, the same direction
        /// again gives dualEntry or dualExit; less than parameters.timeBetweenMovs seconds before date
        /// gives the TimeBetweenMovs text. Null when the movement may go on.
        /// </summary>
        internal static string CheckLastMoviment(string personColumn, string idPerson, DateTime date, string direction, bool antiPassback,
            Moviments.MovInfoString dualEntry, Moviments.MovInfoString dualExit)
        {
            DataTable dt = DataBase.GetTable("SELECT idMovimentsDirection, movimentDate FROM Moviments WHERE " + personColumn + " = @id AND movimentType <> @denied" +
                " AND movimentDate <= @d ORDER BY movimentDate DESC, createdAt DESC LIMIT 1", "@id", idPerson, "@denied", Oids.oidMovimentsTypeAccessDenied, "@d", date);
            if (dt.Rows.Count == 0)
                return null;
            if (antiPassback && dt.Rows[0]["idMovimentsDirection"].ToString() == direction)
                return Moviments.GetMovInfoString(direction == Oids.oidMovimentsDirectionExit ? dualExit : dualEntry);
            if (date < Convert.ToDateTime(dt.Rows[0]["movimentDate"]).AddSeconds(Convert.ToInt32(Parameter("timeBetweenMovs") ?? 0)))
                return Moviments.GetMovInfoString(Moviments.MovInfoString.TimeBetweenMovs);
            return null;
        }

        #endregion
    }
}
