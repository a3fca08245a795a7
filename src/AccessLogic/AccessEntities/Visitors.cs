using System;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// The visitors (table Visitors), their groups, associations and printed tickets, and the
    /// access decision for a visitor at a door (HasVisitorAccess).
    /// </summary>
    public class Visitors
    {
        private string _idVisitors = "";
        private string _name = "";
        private bool _allowAcess;
        private VisitorMoviments _visitorMovs;
        private CardRequisition _cardReq = new CardRequisition();
        private Groups _groups = new Groups();

        private const string VisitorColumns = "SELECT idVisitors, number, name, password, allowAccess, allowMasterAssociation, COALESCE(idVisitorCardRequisition, '') AS idVisitorCardRequisition FROM Visitors";

        #region Properties

        public string IdVisitors { get { return _idVisitors; } }

        public string Name { get { return _name; } }

        public bool AllowAcess { get { return _allowAcess; } }

        /// <summary>
        /// The movement of the last access decision (null before any).
        /// </summary>
        public VisitorMoviments VisitorMovs { get { return _visitorMovs; } set { _visitorMovs = value; } }

        /// <summary>
        /// The card requisition the visitor presented (checked by HasVisitorAccess).
        /// </summary>
        public CardRequisition CardReq { get { return _cardReq; } set { _cardReq = value; } }

        /// <summary>
        /// The groups loaded by LoadVisGroupsSchedules (Groups.ListVisitorsGroups).
        /// </summary>
        public Groups Groups { get { return _groups; } }

        #endregion

        #region Visitor data

        /// <summary>
        /// True when a visitor has that number.
        /// </summary>
        public bool IsVisitor(int number)
        {
            return DataBase.Scalar("SELECT 1 FROM Visitors WHERE number = @n", "@n", number) != null;
        }

        /// <summary>
        /// Loads IdVisitors, Name and AllowAcess of the visitor with that number; false when there is none.
        /// </summary>
        public bool LoadVisitorData(int number)
        {
            DataTable dt = GetVisitorFromNumber(number, false);
            _idVisitors = _name = "";
            _allowAcess = false;
            if (dt.Rows.Count == 0)
                return false;
            _idVisitors = dt.Rows[0]["idVisitors"].ToString();
            _name = dt.Rows[0]["name"].ToString();
            _allowAcess = Convert.ToBoolean(dt.Rows[0]["allowAccess"]);
            return true;
        }

        /// <summary>
        /// The visitor with that number (onlyAllowed: if allowed access): idVisitors, number, name, password,
        /// allowAccess, allowMasterAssociation, idVisitorCardRequisition.
        /// </summary>
        public DataTable GetVisitorFromNumber(int number, bool onlyAllowed)
        {
            return DataBase.GetTable(VisitorColumns + " WHERE number = @n" + (onlyAllowed ? " AND allowAccess = 1" : ""), "@n", number);
        }

        /// <summary>
        /// The visitor with that id (same columns).
        /// </summary>
        public DataTable GetVisitor(string idVisitors, bool onlyAllowed)
        {
            return DataBase.GetTable(VisitorColumns + " WHERE idVisitors = @id" + (onlyAllowed ? " AND allowAccess = 1" : ""), "@id", idVisitors);
        }

        /// <summary>
        /// Id of the visitor with that number, "-1" when none.
        /// </summary>
        public string GetIdVisitor(int number)
        {
            object id = DataBase.Scalar("SELECT idVisitors FROM Visitors WHERE number = @n", "@n", number);
            return id == null ? "-1" : id.ToString();
        }

        /// <summary>
        /// The visitors a master visitor is associated with: idVisitorsUnder.
        /// </summary>
        public DataTable GetVisitorsAssociationsUnder(string idVisitors)
        {
            return DataBase.GetTable("SELECT idVisitorsUnder FROM VisitorsAssociations WHERE idVisitors = @id", "@id", idVisitors);
        }

        /// <summary>
        /// The visitor holding the card (not returned; onlyValid: and valid now): idVisitors, number.
        /// </summary>
        public DataTable GetVisitorByRfidCardNumber(string card, bool onlyValid)
        {
            return DataBase.GetTable("SELECT v.idVisitors, v.number FROM Visitors v JOIN VisitorCardRequisition r ON r.idVisitors = v.idVisitors WHERE r.cardNumber = @card AND r.returned = 0" +
                (onlyValid ? " AND NOW() BETWEEN r.startDate AND r.endDate" : "") + " ORDER BY r.startDate DESC LIMIT 1", "@card", card);
        }

        /// <summary>
        /// The card of the visitor's current requisition, "" when none.
        /// </summary>
        public string VisitorAlreadyHasCard(string idVisitors)
        {
            object card = DataBase.Scalar("SELECT r.cardNumber FROM Visitors v JOIN VisitorCardRequisition r ON r.idVisitorCardRequisition = v.idVisitorCardRequisition WHERE v.idVisitors = @id AND r.returned = 0",
                "@id", idVisitors);
            return card == null ? "" : card.ToString();
        }

        /// <summary>
        /// True when the visitor with that number is allowed access and has that password.
        /// </summary>
        public bool ConfirmVisitorPassword(int number, string password)
        {
            return DataBase.Scalar("SELECT 1 FROM Visitors WHERE number = @n AND password = @pw AND allowAccess = 1", "@n", number, "@pw", password) != null;
        }

        public void UpdateVisitor(string idVisitors, string password)
        {
            DataBase.Execute("UPDATE Visitors SET password = @pw WHERE idVisitors = @id", "@pw", password ?? "", "@id", idVisitors);
        }

        /// <summary>
        /// A number above every employee's and visitor's.
        /// </summary>
        public int GetNextVisitorNumber()
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT GREATEST(COALESCE((SELECT MAX(number) FROM Visitors), 0), COALESCE((SELECT MAX(number) FROM Employees), 0)) + 1"));
        }

        /// <summary>
        /// Adds the visitor with that number, or updates it, and loads it; returns its id, "-1" on
        /// error. Only number, name and allowAccess are kept.
        /// </summary>
        public string AddOrUpdateVisitor(int number, string name, string surname, string idVisitorRole, string idDocumentType, string documentNumber,
            string company, string observations, bool allowAccess, bool enable, string idUser, bool b12, int i13, string idVisitorType,
            string idCardProfile, int i16, DateTime birthDate, string s18, string s19, string s20, string s21, string s22, string s23, string s24,
            string s25, string s26, string s27, DateTime d28, string s29, string s30, string s31, string s32, string s33, string s34, string s35,
            string s36, DateTime visitStart, DateTime visitEnd, DateTime d39, string s40, bool allowMasterAssociation, bool b42)
        {
            try
            {
                string id = GetIdVisitor(number);
                if (id == "-1")
                {
                    id = Guid.NewGuid().ToString();
                    DataBase.Execute("INSERT INTO Visitors (idVisitors, number, name, allowAccess, allowMasterAssociation) VALUES (@id, @n, @name, @acc, @master)",
                        "@id", id, "@n", number, "@name", name ?? "", "@acc", allowAccess, "@master", allowMasterAssociation);
                }
                else
                    DataBase.Execute("UPDATE Visitors SET name = @name, allowAccess = @acc, allowMasterAssociation = @master WHERE idVisitors = @id",
                        "@id", id, "@name", name ?? "", "@acc", allowAccess, "@master", allowMasterAssociation);
                LoadVisitorData(number);
                return id;
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("AddOrUpdateVisitor " + number, err);
                return "-1";
            }
        }

        /// <summary>
        /// Loads into Groups.ListVisitorsGroups the loaded visitor's groups that have a schedule valid at date.
        /// </summary>
        public void LoadVisGroupsSchedules(DateTime date)
        {
            _groups.ListVisitorsGroups.Clear();
            foreach (DataRow row in DataBase.GetTable("SELECT DISTINCT g.idGroups FROM VisitorsGroups g JOIN Schedules s ON s.idGroups = g.idGroups" +
                " WHERE g.idVisitors = @id AND @d BETWEEN s.startDate AND s.endDate ORDER BY g.idGroups", "@id", _idVisitors, "@d", date).Rows)
            {
                Groups group = new Groups();
                group.IdGroups = row["idGroups"].ToString();
                _groups.ListVisitorsGroups.Add(group);
            }
        }

        #endregion

        #region Printed tickets

        /// <summary>
        /// The last ticket number printed: ticketNumber.
        /// </summary>
        public DataTable GetVisitorsPrintTicketsLastNumber()
        {
            return DataBase.GetTable("SELECT ticketNumber FROM VisitorsPrintTicketsLastNumber LIMIT 1");
        }

        public void AddVisitorsPrintTicketsLastNumber(string ticketNumber)
        {
            DataBase.Execute("INSERT INTO VisitorsPrintTicketsLastNumber (ticketNumber) VALUES (@t)", "@t", ticketNumber);
        }

        public void UpdateVisitorsPrintTicketsLastNumber(string ticketNumber)
        {
            DataBase.Execute("UPDATE VisitorsPrintTicketsLastNumber SET ticketNumber = @t", "@t", ticketNumber);
        }

        /// <summary>
        /// Records a ticket printed for the visitor on the device.
        /// </summary>
        public void AddVisitorsPrintTickets(string ticketNumber, string idDevice, string idVisitors, DateTime datePrint)
        {
            DataBase.Execute("INSERT INTO VisitorsPrintTickets (idVisitorsPrintTickets, ticketNumber, idDevices, idVisitors, datePrint) VALUES (@id, @t, @dev, @vis, @date)",
                "@id", Guid.NewGuid().ToString(), "@t", ticketNumber, "@dev", idDevice, "@vis", idVisitors, "@date", datePrint);
        }

        /// <summary>
        /// The ticket: idVisitorsPrintTickets, idDevices, idVisitors, datePrint, alreadyEnter, alreadyExit.
        /// </summary>
        public DataTable GetVisitorsTickets(string ticketNumber)
        {
            return DataBase.GetTable("SELECT idVisitorsPrintTickets, idDevices, idVisitors, datePrint, alreadyEnter, alreadyExit FROM VisitorsPrintTickets WHERE ticketNumber = @t ORDER BY datePrint DESC",
                "@t", ticketNumber);
        }

        public void UpdateVisitorsPrintTicketsAlreadyEnter(string idVisitorsPrintTickets)
        {
            DataBase.Execute("UPDATE VisitorsPrintTickets SET alreadyEnter = 1 WHERE idVisitorsPrintTickets = @id", "@id", idVisitorsPrintTickets);
        }

        public void UpdateVisitorsPrintTicketsAlreadyExit(string idVisitorsPrintTickets)
        {
            DataBase.Execute("UPDATE VisitorsPrintTickets SET alreadyExit = 1 WHERE idVisitorsPrintTickets = @id", "@id", idVisitorsPrintTickets);
        }

        /// <summary>
        /// Deletes the tickets printed before today (tickets are daily).
        /// </summary>
        public void DeleteVisitorsPrintTickets()
        {
            DataBase.Execute("DELETE FROM VisitorsPrintTickets WHERE datePrint < CURDATE()");
        }

        #endregion

        #region Access

        /// <summary>
        /// Decides whether the visitor with that number may pass the door of the device at date,
        /// records the reading and the movement (granted or denied) and leaves it in VisitorMovs.
        /// Denied when: unknown or not allowed access; the terminal denied it (door.MovimentType); the
        /// card requisition in CardReq is not valid at date (unless readByPlate); with
        /// cardBalanceControl, an open account with no balance left (none: balance 0); a holiday that
        /// is not allowed; checkSchedules and no schedule of the visitor (or, when it has none there,
        /// of its groups) on the device and door whose time zone covers date (tolerances as for
        /// employees); with isAntiPassback, a second entry or exit in a row; a movement less than
        /// parameters.timeBetweenMovs seconds before.
        /// </summary>
        public bool HasVisitorAccess(int number, string idDevice, DateTime date, int verifyMethod, Doors door, bool allowOnHolidays,
            bool accessDoneByDoor, bool cardBalanceControl, int toleranceEntry, int toleranceOut, bool checkSchedules, string cardNumber,
            bool isAntiPassback, int doorID, bool readByPlate)
        {
            if (door == null)
                door = new Doors();
            string info = null;
            if (!LoadVisitorData(number))
            {
                _visitorMovs = new VisitorMoviments("", date.Day, date.Month, date.Year, date, Oids.oidMovimentsTypeAccessDenied, idDevice, "", false,
                    Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotIdentify), door, door.DoorMovimentType, cardNumber, doorID);
                return false;
            }
            string direction = new VisitorMoviments(_idVisitors, date.Day, date.Month, date.Year, date, Oids.oidMovimentsTypeAccessGranted, idDevice, "", false, "",
                door, door.DoorMovimentType, cardNumber, doorID).MovimentsDirectionType;
            Acounts acount = new Acounts();
            if (cardBalanceControl)
                acount.GetVisitorCurrentAcount(_idVisitors);

            if (!_allowAcess)
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.AllowAccessFalse);
            else if (door.MovimentType == Oids.oidMovimentsTypeAccessDenied)
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentify);
            else if (!readByPlate && _cardReq != null && _cardReq.CardNumber != "" && !_cardReq.IsValidAt(date))
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorCardExpired);
            else if (cardBalanceControl && acount.Credit - acount.Debit <= 0)
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.NoBalance);
            else if (!allowOnHolidays && Employees.IsHoliday(date))
                info = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedHoliday);
            string granted = Moviments.GetMovInfoString(Moviments.MovInfoString.Granted);
            if (info == null && checkSchedules)
            {
                DataTable schedules = Schedules.GetSchedules("idVisitors", _idVisitors, idDevice, door.IdDoor, date);
                if (schedules.Rows.Count == 0)
                    foreach (DataRow row in new Groups().GetAllGroupsFromOneVisitor(_idVisitors).Rows)
                        schedules.Merge(Schedules.GetSchedules("idGroups", row["idGroups"].ToString(), idDevice, door.IdDoor, date));
                granted = Employees.ScheduleInfo(schedules, date, direction, toleranceEntry, toleranceOut);
                if (granted == null)
                    info = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorAccessDeniedOffSchedule);
            }
            if (info == null)
                info = Employees.CheckLastMoviment("idVisitors", _idVisitors, date, direction, isAntiPassback,
                    Moviments.MovInfoString.VisitorDualEntry, Moviments.MovInfoString.VisitorDualExit);

            _visitorMovs = new VisitorMoviments(_idVisitors, date.Day, date.Month, date.Year, date, info == null ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied,
                idDevice, "", false, info ?? granted, door, direction, cardNumber, doorID);
            _visitorMovs.AddMovimentsVisitorLogs(_idVisitors, date, date.Day, date.Month, date.Year, verifyMethod, idDevice, door.IdDoor, door.DoorMovimentType, cardNumber);
            _visitorMovs.AddMoveDB(false);
            AccessUtils.AccessUtils.Log.Info("HasVisitorAccess: " + number + " " + (info ?? granted) + " device " + idDevice + " door " + door.IdDoor);
            return info == null;
        }

        #endregion
    }
}
