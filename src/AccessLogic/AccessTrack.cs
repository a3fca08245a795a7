using System;
using System.Data;
using AccessLogic.AccessDevices;
using AccessUtils;

namespace AccessLogic
{
    /// <summary>
    /// What the manager loads at the start: the parameters, the devices and their connections,
    /// and the user it works as.
    /// </summary>
    public class AccessTrack
    {
        /// <summary>
        /// The user the manager works as.
        /// </summary>
        public class LoggedUser
        {
            public string IdUser = Oids.oidUsers;
        }

        private Parameters _param;
        private Devices _devs;
        private LoggedUser _users = new LoggedUser();
        private bool _validateExternal;

        /// <summary>
        /// Loads the parameters row and builds a connection for each device row.
        /// </summary>
        public AccessTrack()
        {
            DataRow row = DataBase.GetTable("SELECT isAntiPassback, isAntiPassbackReset, antiPassbackTime, toleranceEntry, toleranceOut, " +
                "timeBetweenMovs, allowAccessOnHolidays, allowAccessOnVacations, allowAccessOnAbsences, inemConverter, parkingLotManager, " +
                "cardBalanceControl, validateExternal FROM parameters LIMIT 1").Rows[0];
            _param = new Parameters(row);
            _validateExternal = Convert.ToBoolean(row["validateExternal"]);
            _devs = new Devices();
            _devs.LoadDevices();
        }

        #region Properties

        public Parameters Param
        {
            get { return _param; }
        }

        public Devices Devs
        {
            get { return _devs; }
        }

        public LoggedUser Users
        {
            get { return _users; }
        }

        /// <summary>
        /// True when cards read by Kimaldi readers are tickets checked by the ticket web service.
        /// </summary>
        public bool validateExternal
        {
            get { return _validateExternal; }
        }

        #endregion

        /// <summary>
        /// Asks the ticket web service whether the ticket is valid.
        /// </summary>
        public bool validateWebServiceTicket(string ticket)
        {
            try
            {
                return new TicketWebService.TicketService().ValidateTicket(ticket);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("validateWebServiceTicket " + ticket, ex);
                return false;
            }
        }

        /// <summary>
        /// Writes a row of the system audit.
        /// </summary>
        public void addSystemAudit(string idSystemAuditType, string description, string idUser, string extra)
        {
            DataBase.Execute("INSERT INTO systemAudit (idSystemAudit, idSystemAuditType, description, idUsers, extra, date) " +
                "VALUES (UUID(), @type, @text, @user, @extra, NOW())", "@type", idSystemAuditType, "@text", description, "@user", idUser, "@extra", extra);
        }

        /// <summary>
        /// The translation of a text; no translations are kept, so the default when given, else the text.
        /// </summary>
        public string Rm_GetString(string text, string defaultText)
        {
            return String.IsNullOrEmpty(defaultText) ? text : defaultText;
        }
    }
}
