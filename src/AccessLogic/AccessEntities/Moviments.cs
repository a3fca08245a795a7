using System;
using System.Collections;
using System.Data;
using AccessUtils;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Movements: the lookups of movement types and directions, the info strings shown with each
    /// movement and the device logs downloaded from the terminals (table MovimentsFromDevice).
    /// </summary>
    public class Moviments
    {
        #region Enums

        /// <summary>
        /// Direction of a movement; OUT means no sensor sequence is running.
        /// </summary>
        public enum MovDirectionType { Entry, Exit, OUT }

        /// <summary>
        /// Reasons shown with a movement (see GetMovInfoString).
        /// </summary>
        public enum MovInfoString
        {
            Granted, AccessGranted, GrantedInSchedule, NotIdentify, EmployeeNotIdentify, VisitorNotIdentify,
            UnknownPerson, TagNotRead, AllowAccessFalse, AccessDeniedOffSchedule, VisitorAccessDeniedOffSchedule,
            VisitorCardExpired, VisitorDualEntry, VisitorDualExit, VisitorEntryTimeExpired, VisitorNoEntryBeforeExit,
            VisitorNotInDevice, VisitorWrongDevice, ACS_FA_UID_NOK, ACS_AU_UID_NOK_MAX_ACCESSES, ACS_AU_UID_NOK_MAX_VISITORS,
            AccessDeniedHoliday, AccessDeniedVacation, AccessDeniedAbsence, AntiPassback, TimeBetweenMovs,
            ParkingLotFull, NoBalance
        }

        #endregion

        #region Lookups

        /// <summary>
        /// Name of a movement type (MovimentsType.name), or "" when the oid is unknown.
        /// </summary>
        public static string GetMovimentTypeStr(string idMovimentType)
        {
            return LookupName("SELECT name FROM MovimentsType WHERE idMovimentsType = @id", idMovimentType);
        }

        /// <summary>
        /// Name of a movement direction, or of a door movement type (Entrada, Saída, Entrada/Saída); "" when unknown.
        /// </summary>
        public static string GetMovimentDirectionStr(string idDirection)
        {
            return LookupName("SELECT name FROM MovimentsDirection WHERE idMovimentsDirection = @id", idDirection);
        }

        private static string LookupName(string sql, string id)
        {
            try
            {
                object name = DataBase.Scalar(sql, "@id", id ?? "");
                return name == null ? "" : name.ToString();
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("LookupName " + id, err);
                return "";
            }
        }

        /// <summary>
        /// Portuguese text of an info string.
        /// </summary>
        public static string GetMovInfoString(MovInfoString info)
        {
            switch (info)
            {
                case MovInfoString.Granted:
                case MovInfoString.AccessGranted: return "Acesso autorizado";
                case MovInfoString.GrantedInSchedule: return "Acesso autorizado no horário ";
                case MovInfoString.NotIdentify: return "Acesso negado";
                case MovInfoString.EmployeeNotIdentify: return "Colaborador não identificado";
                case MovInfoString.VisitorNotIdentify: return "Visitante não identificado";
                case MovInfoString.UnknownPerson: return "Pessoa desconhecida";
                case MovInfoString.TagNotRead: return "Tag não lida";
                case MovInfoString.AllowAccessFalse: return "Visitante sem acesso";
                case MovInfoString.AccessDeniedOffSchedule: return "Acesso negado fora do horário";
                case MovInfoString.VisitorAccessDeniedOffSchedule: return "Visitante fora do horário";
                case MovInfoString.VisitorCardExpired: return "Cartão de visitante expirado";
                case MovInfoString.VisitorDualEntry: return "Visitante já entrou";
                case MovInfoString.VisitorDualExit: return "Visitante já saiu";
                case MovInfoString.VisitorEntryTimeExpired: return "Tempo de entrada expirado";
                case MovInfoString.VisitorNoEntryBeforeExit: return "Saída sem entrada";
                case MovInfoString.VisitorNotInDevice: return "Visitante sem acesso ao terminal";
                case MovInfoString.VisitorWrongDevice: return "Terminal errado";
                case MovInfoString.ACS_FA_UID_NOK: return "Matrícula desconhecida";
                case MovInfoString.ACS_AU_UID_NOK_MAX_ACCESSES: return "Número de entradas atingido";
                case MovInfoString.ACS_AU_UID_NOK_MAX_VISITORS: return "Número de saídas atingido";
                case MovInfoString.AccessDeniedHoliday: return "Acesso negado em feriado";
                case MovInfoString.AccessDeniedVacation: return "Acesso negado em férias";
                case MovInfoString.AccessDeniedAbsence: return "Acesso negado em ausência";
                case MovInfoString.AntiPassback: return "Anti-passback";
                case MovInfoString.TimeBetweenMovs: return "Movimento repetido";
                case MovInfoString.ParkingLotFull: return "Parque cheio";
                case MovInfoString.NoBalance: return "Saldo insuficiente";
            }
            return info.ToString();
        }

        #endregion

        #region Movement of a person (EmployeeMoviments, VisitorMoviments)

        protected string _idMoviments = "";
        protected string _idPerson = "";
        protected DateTime _date;
        protected int _day, _month, _year;
        protected string _movimentType = "";
        protected string _direction = "";
        protected string _idDevice = "";
        protected string _idDoor;
        protected string _observations = "";
        protected bool _isManual;
        protected string _infoString = "";
        protected string _cardNumber = "";
        protected int _doorID = -1;
        protected bool _isTime;
        protected bool _isAccess = true;
        protected bool _isValidated = true;
        protected int _eventType = -1;
        protected string _workCode = "-1";

        /// <summary>
        /// Movement type oid (MovimentsType).
        /// </summary>
        public string MovimentType { get { return _movimentType; } }

        /// <summary>
        /// Direction oid (Oids.oidMovimentsDirectionEntry or Exit).
        /// </summary>
        public string MovimentsDirectionType { get { return _direction; } }

        /// <summary>
        /// Text shown with the movement.
        /// </summary>
        public string InfoString { get { return _infoString; } }

        /// <summary>
        /// Fills a new movement; doorMovimentType is a door movement type oid or a direction oid.
        /// </summary>
        protected void Fill(string personColumn, string idPerson, int day, int month, int year, DateTime date, string movimentType,
            string idDevice, string observations, bool isManual, string infoString, Doors door, string doorMovimentType, int doorID)
        {
            _idMoviments = Guid.NewGuid().ToString();
            _idPerson = idPerson;
            _day = day; _month = month; _year = year; _date = date;
            _movimentType = movimentType;
            _idDevice = idDevice;
            _observations = observations ?? "";
            _isManual = isManual;
            _infoString = infoString ?? "";
            _idDoor = door == null ? null : door.IdDoor;
            _doorID = doorID;
            _direction = GetDirection(personColumn, idPerson, doorMovimentType);
        }

        /// <summary>
        /// Direction of a movement through a door of that type: entry or exit doors (or direction
        /// oids) give theirs; an entry/exit door (or none) gives the opposite of the person's last
        /// movement that was not denied, entry when there is none.
        /// </summary>
        protected static string GetDirection(string personColumn, string idPerson, string doorMovimentType)
        {
            if (doorMovimentType == Oids.oidDoorMovimentTypeEntry || doorMovimentType == Oids.oidMovimentsDirectionEntry)
                return Oids.oidMovimentsDirectionEntry;
            if (doorMovimentType == Oids.oidDoorMovimentTypeExit || doorMovimentType == Oids.oidMovimentsDirectionExit)
                return Oids.oidMovimentsDirectionExit;
            object last = DataBase.Scalar("SELECT idMovimentsDirection FROM Moviments WHERE " + personColumn + " = @id AND movimentType <> @denied " +
                "ORDER BY movimentDate DESC, createdAt DESC LIMIT 1", "@id", idPerson, "@denied", Oids.oidMovimentsTypeAccessDenied);
            return last != null && last.ToString() == Oids.oidMovimentsDirectionEntry ? Oids.oidMovimentsDirectionExit : Oids.oidMovimentsDirectionEntry;
        }

        /// <summary>
        /// Stores the movement in Moviments for the person in personColumn (idEmployees or idVisitors).
        /// </summary>
        protected bool Insert(string personColumn)
        {
            try
            {
                DataBase.Execute("INSERT INTO Moviments (idMoviments, " + personColumn + ", movimentDate, day, month, year, movimentType, idMovimentsDirection, " +
                    "idDevices, idDoors, doorID, observations, isManual, infoString, cardNumber, isTimeMoviment, isAccessMoviment, isValidated, eventType, workCode, createdAt) " +
                    "VALUES (@id, @person, @date, @d, @m, @y, @type, @dir, @dev, @door, @doorID, @obs, @manual, @info, @card, @time, @access, @valid, @event, @work, @now)",
                    "@id", _idMoviments, "@person", _idPerson, "@date", _date, "@d", _day, "@m", _month, "@y", _year, "@type", _movimentType,
                    "@dir", _direction, "@dev", _idDevice, "@door", _idDoor, "@doorID", _doorID, "@obs", _observations, "@manual", _isManual,
                    "@info", _infoString, "@card", _cardNumber ?? "", "@time", _isTime, "@access", _isAccess, "@valid", _isValidated,
                    "@event", _eventType, "@work", _workCode ?? "-1", "@now", DateTime.Now);
                return true;
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("AddMoveDB " + _idPerson, err);
                return false;
            }
        }

        /// <summary>
        /// Stores a raw reading in MovimentsLogs for the person in personColumn.
        /// </summary>
        protected static bool InsertLog(string personColumn, string idPerson, DateTime date, int day, int month, int year, int verifyMethod,
            string idDevice, string idDoor, string idDoorMovimentType, string cardNumber)
        {
            try
            {
                DataBase.Execute("INSERT INTO MovimentsLogs (idMovimentsLogs, " + personColumn + ", logDate, day, month, year, verifyMethod, idDevices, idDoors, idDoorMovimentType, cardNumber) " +
                    "VALUES (@id, @person, @date, @d, @m, @y, @verify, @dev, @door, @doorType, @card)",
                    "@id", Guid.NewGuid().ToString(), "@person", idPerson, "@date", date, "@d", day, "@m", month, "@y", year, "@verify", verifyMethod,
                    "@dev", idDevice, "@door", idDoor, "@doorType", idDoorMovimentType, "@card", cardNumber ?? "");
                return true;
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("AddMovimentsLogs " + idPerson, err);
                return false;
            }
        }

        /// <summary>
        /// True when a reading of the person with that number (table personTable) is logged at that date and time.
        /// </summary>
        protected static bool IsLogged(string personTable, string personColumn, int number, DateTime date)
        {
            object count = DataBase.Scalar("SELECT COUNT(*) FROM MovimentsLogs l JOIN " + personTable + " p ON p." + personColumn + " = l." + personColumn +
                " WHERE p.number = @number AND l.logDate = @date", "@number", number, "@date", date);
            return Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// The people of personTable whose last movement that was not denied is an entry on one
        /// of the devices of the list ('id1', 'id2' ...): columns personColumn and number.
        /// </summary>
        protected static DataTable GetLastMovimentsIn(string personTable, string personColumn, string devicesList)
        {
            ArrayList args = new ArrayList();
            string names = "";
            foreach (string d in devicesList.Split(','))
            {
                string name = "@d" + args.Count / 2;
                names += (names == "" ? "" : ", ") + name;
                args.Add(name);
                args.Add(d.Trim().Trim('\''));
            }
            args.Add("@entry"); args.Add(Oids.oidMovimentsDirectionEntry);
            args.Add("@denied"); args.Add(Oids.oidMovimentsTypeAccessDenied);
            string c = personColumn;
            return DataBase.GetTable("SELECT DISTINCT p." + c + ", p.number FROM " + personTable + " p JOIN Moviments m ON m." + c + " = p." + c +
                " WHERE m.idDevices IN (" + names + ") AND m.idMovimentsDirection = @entry AND m.movimentType <> @denied" +
                " AND NOT EXISTS (SELECT 1 FROM Moviments n WHERE n." + c + " = m." + c + " AND n.movimentType <> @denied" +
                " AND (n.movimentDate > m.movimentDate OR (n.movimentDate = m.movimentDate AND n.createdAt > m.createdAt)))", args.ToArray());
        }

        /// <summary>
        /// The person's movements between two dates, oldest first.
        /// </summary>
        protected static DataTable GetInterval(string personColumn, string idPerson, DateTime dateFrom, DateTime dateTo)
        {
            return DataBase.GetTable("SELECT idMoviments, movimentType, idMovimentsDirection, movimentDate FROM Moviments WHERE " + personColumn +
                " = @id AND movimentDate BETWEEN @from AND @to ORDER BY movimentDate", "@id", idPerson, "@from", dateFrom, "@to", dateTo);
        }

        #endregion

        #region Movements

        /// <summary>
        /// The movement with that id: columns idMoviments, movimentType, idMovimentsDirection, movimentDate.
        /// </summary>
        public DataTable GetMoviment(string idMoviments)
        {
            return DataBase.GetTable("SELECT idMoviments, movimentType, idMovimentsDirection, movimentDate FROM Moviments WHERE idMoviments = @id",
                "@id", idMoviments);
        }

        /// <summary>
        /// The employee's movements stored at exactly that date and time.
        /// </summary>
        public DataTable GetMovimentByEmployeeAndDate(string idEmployees, DateTime date)
        {
            return DataBase.GetTable("SELECT idMoviments, movimentType, idMovimentsDirection, movimentDate FROM Moviments WHERE idEmployees = @emp AND movimentDate = @date",
                "@emp", idEmployees, "@date", date);
        }

        #endregion

        #region Device logs

        /// <summary>
        /// The logs of a device in MovimentsFromDevice, oldest first, with the columns the TCP
        /// client gets (dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID,
        /// tnaEvent, eventType). allDates false keeps the days from dateFrom to dateTo;
        /// onlyNotImported keeps the rows not yet imported.
        /// </summary>
        public DataTable GetMovimentsFromDevice(string idDevice, bool allDates, bool onlyNotImported, DateTime dateFrom, DateTime dateTo)
        {
            string sql = "SELECT dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType FROM MovimentsFromDevice WHERE idDevices = @dev";
            if (!allDates)
                sql += " AND dwDate >= @from AND dwDate < @to";
            if (onlyNotImported)
                sql += " AND imported = 0";
            return DataBase.GetTable(sql + " ORDER BY dwDate", "@dev", idDevice, "@from", dateFrom.Date, "@to", dateTo.Date.AddDays(1));
        }

        /// <summary>
        /// Runs a batch written in SQL Server's dialect (DeviceManager.GetMovimentsOffLineDevice)
        /// after SqlServerDialect has turned it into MariaDB's. Returns the rows changed, -1 on error.
        /// </summary>
        public int ExecuteQueries(string queries)
        {
            try
            {
                string sql = SqlServerDialect.ToMariaDb(queries);
                if (sql.Trim().Length == 0)
                    return 0;
                return DataBase.Execute(sql);
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("ExecuteQueries", err);
                return -1;
            }
        }

        #endregion
    }
}
