using System;
using System.Data;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// A movement of a visitor (table Moviments, column idVisitors) and the queries on the
    /// visitors' movements and raw readings (MovimentsLogs).
    /// </summary>
    public class VisitorMoviments : Moviments
    {
        private const string Person = "idVisitors";

        #region Constructors

        /// <summary>
        /// An empty movement, for the queries.
        /// </summary>
        public VisitorMoviments() { }

        /// <summary>
        /// A movement of a visitor; doorMovimentType is the door movement type oid or a direction oid.
        /// </summary>
        public VisitorMoviments(string idVisitors, int day, int month, int year, DateTime date, string movimentType, string idDevice,
            string observations, bool isManual, string infoString, Doors door, string doorMovimentType, string cardNumber, int doorID)
        {
            Fill(Person, idVisitors, day, month, year, date, movimentType, idDevice, observations, isManual, infoString, door, doorMovimentType, doorID);
            _cardNumber = cardNumber;
        }

        #endregion

        /// <summary>
        /// Id of the movement (Moviments.idMoviments).
        /// </summary>
        public string IdMovimentsVisitors { get { return _idMoviments; } }

        #region Methods

        /// <summary>
        /// Stores the movement; isTimeMoviment says whether it counts for time and attendance.
        /// </summary>
        public bool AddMoveDB(bool isTimeMoviment)
        {
            _isTime = isTimeMoviment;
            return Insert(Person);
        }

        /// <summary>
        /// Stores a raw reading of the visitor on a device and door, with the card read.
        /// </summary>
        public bool AddMovimentsVisitorLogs(string idVisitors, DateTime date, int day, int month, int year, int verifyMethod, string idDevice,
            string idDoor, string idDoorMovimentType, string cardNumber)
        {
            return InsertLog(Person, idVisitors, date, day, month, year, verifyMethod, idDevice, idDoor, idDoorMovimentType, cardNumber);
        }

        /// <summary>
        /// True when a reading of the visitor with that number is already logged at that date and time.
        /// </summary>
        public bool IsDuplicatedMovementLog(int enrollNumber, DateTime date)
        {
            return IsLogged("Visitors", Person, enrollNumber, date);
        }

        /// <summary>
        /// The visitor's movements between two dates (columns movimentType, idMovimentsDirection ...).
        /// </summary>
        public DataTable GetMovimentVisitorsFromInterval(string idVisitors, DateTime dateFrom, DateTime dateTo)
        {
            return GetInterval(Person, idVisitors, dateFrom, dateTo);
        }

        /// <summary>
        /// The visitors inside: last movement an entry on one of the devices ('id1', 'id2' ...); columns idVisitors, number.
        /// </summary>
        public DataTable GetVisitorsLastMoviment(string devicesList)
        {
            return GetLastMovimentsIn("Visitors", Person, devicesList);
        }

        #endregion
    }
}
