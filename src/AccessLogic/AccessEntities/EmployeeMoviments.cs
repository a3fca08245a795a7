using System;
using System.Data;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A movement of an employee (table Moviments, column idEmployees) and the queries on the
    /// employees' movements and raw readings (MovimentsLogs).
    /// </summary>
    public class EmployeeMoviments : Moviments
    {
        private const string Person = "idEmployees";

        #region Constructors

        /// <summary>
        /// An empty movement, for the queries.
        /// </summary>
        public EmployeeMoviments() { }

        /// <summary>
        /// A movement of an employee; doorMovimentType is the door movement type oid or a direction oid.
        /// </summary>
        public EmployeeMoviments(string idEmployees, int day, int month, int year, DateTime date, string movimentType, string idDevice,
            string observations, bool isManual, string infoString, Doors door, string doorMovimentType, int doorID,
            bool isTimeMoviment, bool isAccessMoviment, int eventType, string workCode)
            : this(idEmployees, day, month, year, date, movimentType, idDevice, observations, isManual, infoString, door, doorMovimentType, doorID,
                isTimeMoviment, isAccessMoviment, true, eventType, workCode)
        {
        }

        /// <summary>
        /// A movement of an employee, saying whether it was validated by the access rules.
        /// </summary>
        public EmployeeMoviments(string idEmployees, int day, int month, int year, DateTime date, string movimentType, string idDevice,
            string observations, bool isManual, string infoString, Doors door, string doorMovimentType, int doorID,
            bool isTimeMoviment, bool isAccessMoviment, bool isValidated, int eventType, string workCode)
        {
            Fill(Person, idEmployees, day, month, year, date, movimentType, idDevice, observations, isManual, infoString, door, doorMovimentType, doorID);
            _isTime = isTimeMoviment;
            _isAccess = isAccessMoviment;
            _isValidated = isValidated;
            _eventType = eventType;
            _workCode = workCode;
        }

        #endregion

        /// <summary>
        /// Id of the movement (Moviments.idMoviments).
        /// </summary>
        public string IdMovimentsEmployees { get { return _idMoviments; } }

        #region Methods

        /// <summary>
        /// Stores the movement.
        /// </summary>
        public bool AddMoveDB()
        {
            return Insert(Person);
        }

        /// <summary>
        /// Stores a raw reading of the employee on a device and door.
        /// </summary>
        public bool AddMovimentsLogs(string idEmployees, DateTime date, int day, int month, int year, int verifyMethod, string idDevice,
            string idDoor, string idDoorMovimentType)
        {
            return InsertLog(Person, idEmployees, date, day, month, year, verifyMethod, idDevice, idDoor, idDoorMovimentType, "");
        }

        /// <summary>
        /// True when a reading of the employee with that number is already logged at that date and time.
        /// </summary>
        public bool IsDuplicatedMovimentLog(int enrollNumber, DateTime date)
        {
            return IsLogged("Employees", Person, enrollNumber, date);
        }

        /// <summary>
        /// The employee's movements between two dates.
        /// </summary>
        public DataTable GetEmployeeALLMovimentsFromintervalTime(string idEmployees, DateTime dateFrom, DateTime dateTo)
        {
            return GetInterval(Person, idEmployees, dateFrom, dateTo);
        }

        /// <summary>
        /// The employee's last movements (at most count) of that day, newest first.
        /// </summary>
        public DataTable GetLastEmployeeMovimentsOfDate(string idEmployees, int count, DateTime date)
        {
            return DataBase.GetTable("SELECT idMoviments, movimentType, idMovimentsDirection, movimentDate FROM Moviments WHERE idEmployees = @id " +
                "AND movimentDate >= @day AND movimentDate < @next ORDER BY movimentDate DESC, createdAt DESC LIMIT @count",
                "@id", idEmployees, "@day", date.Date, "@next", date.Date.AddDays(1), "@count", count);
        }

        /// <summary>
        /// The employees inside: last movement an entry on one of the devices ('id1', 'id2' ...); columns idEmployees, number.
        /// </summary>
        public DataTable GetEmployeesLastMoviment(string devicesList)
        {
            return GetLastMovimentsIn("Employees", Person, devicesList);
        }

        #endregion
    }
}
