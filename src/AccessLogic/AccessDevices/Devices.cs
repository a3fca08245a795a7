using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessEntities;
using DeviceConnections;
using KimaldiKeyboardManager;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The devices of the table <c>devices</c>: their connections (AllDevices), their settings
    /// (DtDevices), the relays they drive and the people written to each of them.
    /// </summary>
    public class Devices
    {
        /// <summary>
        /// The kind of device as the database names it (column <c>deviceType</c>); it decides
        /// which events the manager listens to.
        /// </summary>
        public enum DeviceType
        {
            Terminal, Anviz, AnvizT50, AnvizUSB, GPRS, Ingecom, Kimaldi, KimaldiBiomax2, MarkTrace, ProMagUSB,
            T53, T58, TA50, TimeTrackMobile, ValidFaceDevice, InbioProFace,
            SupremaBioEntry, SupremaBioEntryW, SupremaBioStation3, SupremaBiolite, SupremaBiostation, SupremaBiostation2,
            SupremaDStation, SupremaFacestation, SupremaUSB, SupremaXPass, SupremaXPassSlim, SupremaXStation,
            ZKBio, ZKBioRFID, ZKC3, ZKInbio, ZKRFID, ZKUSBv10, ZKUSBv9, ZKWorkCode, ZKiClock, ZKiFace,
            BrimeNoElis4000, RepBrimeNo, ControlAnviz, ControlApollo, ControlBioSuprema, ControlBioSupremaSetPointer,
            ControlBrimeNoInner, ControlCardKimaldi, ControlCardSupremaOSDP, ControlControlId, ControlFaceSuprema,
            ControlFingerAndCardSupremaWiegand, ControlFingerOrCardSupremaWiegand, ControlGaroa, ControlInbio,
            ControlLippQuick, ControlNT885S, ControlNetKimaldi, ControlPerfilTag, ControlVirdi,
            DP_1000_30B, DP_1000_100B, DP_1000_100PB, DP_1000_200PB, DynamicImageRecognitionCamera,
            READER_ZK_TECO, RFIDSDK_UHF_SLR, VTLInbio260
        }

        private const string DeviceColumns = "SELECT idDevices, name, type, deviceType, connectionType, timeTrackType, ipAddress, port, number, " +
            "enable, isAdms, isAccessDevice, isTimeDevice, isTimeZoneDevice, mustProcessMoviments, isManualClosing, isParkingLotControler, " +
            "openDoorTime, isIntegrated, needCardConversion, needSentTwoCards, numberToAddTwoCards, deleteMovimentsAfterImport, supremaMode FROM devices";

        private Hashtable _allDevices = new Hashtable();
        private DataTable _dtDevices = new DataTable();

        #region Loaded devices

        /// <summary>
        /// One DeviceConnection for each device row, keyed by idDevices (filled by LoadDevices).
        /// </summary>
        public Hashtable AllDevices
        {
            get { return _allDevices; }
        }

        /// <summary>
        /// The device rows as LoadDevices read them.
        /// </summary>
        public DataTable DtDevices
        {
            get { return _dtDevices; }
        }

        /// <summary>
        /// Reads every device row and builds its connection (not yet connected). A row whose
        /// connection types are unknown is logged and left out. The connections of a load report
        /// their Suprema logs to a log server of their own.
        /// </summary>
        public void LoadDevices()
        {
            _dtDevices = DataBase.GetTable(DeviceColumns);
            _allDevices = new Hashtable();
            SupremaServer.SupremaLogServer.Start();
            foreach (DataRow row in _dtDevices.Rows)
            {
                try
                {
                    DeviceConnection dev = new DeviceConnection(row["idDevices"].ToString(), row["name"].ToString(),
                        (DeviceConnection.DevicesType)Enum.Parse(typeof(DeviceConnection.DevicesType), row["connectionType"].ToString()),
                        (DeviceConnection.TimeTrackDevicesType)Enum.Parse(typeof(DeviceConnection.TimeTrackDevicesType), row["timeTrackType"].ToString()),
                        row["ipAddress"].ToString(), Convert.ToInt32(row["port"]), Convert.ToInt32(row["number"]),
                        Convert.ToBoolean(row["enable"]), Convert.ToBoolean(row["isAdms"]));
                    dev.IsIntegrated = Convert.ToBoolean(row["isIntegrated"]);
                    dev.NeedCardConversion = Convert.ToBoolean(row["needCardConversion"]);
                    dev.NeedSentTwoCards = Convert.ToBoolean(row["needSentTwoCards"]);
                    dev.NumberToAddTwoCards = Convert.ToInt32(row["numberToAddTwoCards"]);
                    dev.IsTimeDevice = Convert.ToBoolean(row["isTimeDevice"]);
                    dev.DeleteMovimentsAfterImport = Convert.ToBoolean(row["deleteMovimentsAfterImport"]);
                    dev.SupremaMode = Convert.ToInt32(row["supremaMode"]);
                    _allDevices[dev.IdDevice] = dev;
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("LoadDevices: device " + row["idDevices"] + " not loaded", ex);
                }
            }
            AccessUtils.AccessUtils.Log.Info("LoadDevices: " + _allDevices.Count + " devices");
        }

        /// <summary>
        /// Opens the device's relay for its open time (activeTime seconds when positive).
        /// </summary>
        public void GrantAccess(string idDevice, DeviceConnection dev, int relay, bool manualClosing)
        {
            GrantAccess(idDevice, dev, relay, manualClosing, -1);
        }

        /// <summary>
        /// Opens the device's relay for activeTime seconds, or for the device's openDoorTime when
        /// activeTime is not positive. Only a connected device is driven.
        /// </summary>
        public void GrantAccess(string idDevice, DeviceConnection dev, int relay, bool manualClosing, int activeTime)
        {
            if (dev == null || !dev.Connected)
            {
                AccessUtils.AccessUtils.Log.Warn("GrantAccess: device " + idDevice + " not connected, relay " + relay + " not opened");
                return;
            }
            if (activeTime <= 0)
            {
                DataRow row = FindRow(_dtDevices, idDevice);
                activeTime = row != null ? Convert.ToInt32(row["openDoorTime"]) : 5;
            }
            AccessUtils.AccessUtils.Log.Info("GrantAccess: device " + idDevice + " relay " + relay + " for " + activeTime + "s");
            dev.UnlockDoor(idDevice, activeTime, relay, manualClosing);
        }

        /// <summary>
        /// Switches on the deny relay of a connected device; a relay of 0 means the door has none.
        /// </summary>
        public void DenyAccess(string idDevice, DeviceConnection dev, int relayDeny)
        {
            if (dev == null || !dev.Connected)
            {
                AccessUtils.AccessUtils.Log.Warn("DenyAccess: device " + idDevice + " not connected");
                return;
            }
            if (relayDeny > 0)
                dev.SwitchRelay(idDevice, relayDeny, true);
        }

        /// <summary>
        /// True when the device keeps time zones (column isTimeZoneDevice).
        /// </summary>
        public bool IsTimeZoneDevice(DeviceConnection dev)
        {
            return dev != null && Flag(_dtDevices, dev.IdDevice, "isTimeZoneDevice");
        }

        /// <summary>
        /// At exit: closes the connections that the devices hold open.
        /// </summary>
        public void CleanPushServer()
        {
            foreach (DeviceConnection dev in _allDevices.Values)
            {
                if (dev.Connected)
                    dev.Disconnect();
            }
        }

        #endregion

        #region Static helpers on the device rows

        private static DataRow FindRow(DataTable dtDevices, string idDevice)
        {
            foreach (DataRow row in dtDevices.Rows)
            {
                if (row["idDevices"].ToString() == idDevice)
                    return row;
            }
            return null;
        }

        private static bool Flag(DataTable dtDevices, string idDevice, string column)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            return row != null && Convert.ToBoolean(row[column]);
        }

        private static DeviceType ParseDeviceType(string name)
        {
            return Enum.IsDefined(typeof(DeviceType), name) ? (DeviceType)Enum.Parse(typeof(DeviceType), name) : DeviceType.Terminal;
        }

        /// <summary>
        /// The database type of a device row (Terminal when the row or its type is unknown).
        /// </summary>
        public static DeviceType GetDeviceType(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            return row == null ? DeviceType.Terminal : ParseDeviceType(row["deviceType"].ToString());
        }

        /// <summary>
        /// The database type of the same name as a connection type, else Terminal.
        /// </summary>
        public static DeviceType GetDeviceType(DeviceConnection.DevicesType devicesType)
        {
            return ParseDeviceType(devicesType.ToString());
        }

        /// <summary>
        /// The fingerprint template family of a device type: Anviz, Suprema, else ZK.
        /// </summary>
        public static FingerPrints.FPrintType GetFingerPrintType(DeviceType deviceType)
        {
            string name = deviceType.ToString();
            if (name.Contains("Anviz"))
                return FingerPrints.FPrintType.Anviz;
            if (name.Contains("Suprema"))
                return FingerPrints.FPrintType.Suprema;
            return FingerPrints.FPrintType.ZK;
        }

        public static bool IsManualClosing(DataTable dtDevices, string idDevice)
        {
            return Flag(dtDevices, idDevice, "isManualClosing");
        }

        public static bool IsParkingLotControler(DataTable dtDevices, string idDevice)
        {
            return Flag(dtDevices, idDevice, "isParkingLotControler");
        }

        /// <summary>
        /// False for devices that only record what the terminal decided (column mustProcessMoviments).
        /// </summary>
        public static bool MustDeviceProcessMoviments(DataTable dtDevices, string idDevice)
        {
            return Flag(dtDevices, idDevice, "mustProcessMoviments");
        }

        public static string GetDeviceName(DataTable dtDevices, string idDevice)
        {
            DataRow row = FindRow(dtDevices, idDevice);
            return row == null ? "" : row["name"].ToString();
        }

        #endregion

        #region Device lookups

        private const string DeviceLookup = "SELECT idDevices, name, ipAddress, isAccessDevice, isTimeDevice FROM devices WHERE ";

        public DataTable GetDevicesByIp(string ip)
        {
            return DataBase.GetTable(DeviceLookup + "ipAddress = @v", "@v", ip);
        }

        public DataTable GetDevicesBySerialNumber(string serialNumber)
        {
            return DataBase.GetTable(DeviceLookup + "serialNumber = @v", "@v", serialNumber);
        }

        public DataTable GetDevicesByNumber(string number)
        {
            return DataBase.GetTable(DeviceLookup + "number = @v", "@v", number);
        }

        /// <summary>
        /// An Anviz terminal reports its device number; the row id is also accepted.
        /// </summary>
        public DataTable GetDevicesByIdAnviz(string idAnviz)
        {
            return DataBase.GetTable(DeviceLookup + "CAST(number AS CHAR) = @v OR idDevices = @v", "@v", idAnviz);
        }

        public DataTable GetAllDevices()
        {
            return DataBase.GetTable("SELECT idDevices, getFingerPrints, getFaces, getPalm FROM devices");
        }

        public DataTable GetAllEnableDevices()
        {
            return DataBase.GetTable("SELECT idDevices, type FROM devices WHERE enable = 1");
        }

        public bool IsGetFingerPrintsSet(DataTable devices, string idDevice)
        {
            return Flag(devices, idDevice, "getFingerPrints");
        }

        public bool IsGetFacesSet(DataTable devices, string idDevice)
        {
            return Flag(devices, idDevice, "getFaces");
        }

        public bool IsGetPalmSet(DataTable devices, string idDevice)
        {
            return Flag(devices, idDevice, "getPalm");
        }

        public string getDeviceName(string idDevice)
        {
            object name = DataBase.Scalar("SELECT name FROM devices WHERE idDevices = @id", "@id", idDevice);
            return name == null ? "" : name.ToString();
        }

        /// <summary>
        /// How people identify at the device's keypad (column autenticationType).
        /// </summary>
        public KeyboardManager.AutenticationType GetAutenticationType(string idDevice)
        {
            object value = DataBase.Scalar("SELECT autenticationType FROM devices WHERE idDevices = @id", "@id", idDevice);
            return value == null ? KeyboardManager.AutenticationType.RFIDCardOnly
                : (KeyboardManager.AutenticationType)Enum.Parse(typeof(KeyboardManager.AutenticationType), value.ToString());
        }

        /// <summary>
        /// The ticket printers of a kiosk device.
        /// </summary>
        public DataTable getDevicesTickets(string idDevice)
        {
            return DataBase.GetTable("SELECT printerDriver, printerNameButton1, printerNameButton2, printerNameButton3, templateLocation " +
                "FROM devicesTickets WHERE idDevices = @id", "@id", idDevice);
        }

        /// <summary>
        /// The doors of an Inbio controller, one row per door.
        /// </summary>
        public DataTable getDevicesInbioConfigurations(string idDevice)
        {
            return DataBase.GetTable("SELECT doorNumber, isTimeDoor, isAccessDoor FROM devicesInbioConfigurations WHERE idDevices = @id ORDER BY doorNumber",
                "@id", idDevice);
        }

        public DataTable GetInbioDoorName(string idDevice, int doorNumber)
        {
            return DataBase.GetTable("SELECT doorName FROM devicesInbioConfigurations WHERE idDevices = @id AND doorNumber = @door",
                "@id", idDevice, "@door", doorNumber);
        }

        /// <summary>
        /// The devices that share an access zone with the device (itself included).
        /// </summary>
        public DataTable getDevicesInSameAccessZone(string idDevice)
        {
            return DataBase.GetTable("SELECT DISTINCT b.idDevices FROM accessZonesDevices a JOIN accessZonesDevices b " +
                "ON a.idAccessZones = b.idAccessZones WHERE a.idDevices = @id", "@id", idDevice);
        }

        #endregion

        #region Device writes

        public void UpdateDevicesLastCommunication(string idDevice)
        {
            DataBase.Execute("UPDATE devices SET lastCommunication = NOW() WHERE idDevices = @id", "@id", idDevice);
        }

        /// <summary>
        /// Records the time zone table last loaded into the device.
        /// </summary>
        public void AssociateDeviceTimeZone(string idDevice, string idTimeZones)
        {
            DataBase.Execute("UPDATE devices SET idTimeZones = @tz WHERE idDevices = @id", "@tz", idTimeZones, "@id", idDevice);
        }

        public void InsertDeviceAlert(string idDevice, string text, DateTime date)
        {
            DataBase.Execute("INSERT INTO devicesAlerts (idDevicesAlerts, idDevices, description, date) VALUES (UUID(), @id, @text, @date)",
                "@id", idDevice, "@text", text, "@date", date);
        }

        /// <summary>
        /// Stores a people-counter reading (the counter's running entries and exits).
        /// </summary>
        public void AddCountPeople(string idDevice, int numberEntries, int numberExits, string type)
        {
            DataBase.Execute("INSERT INTO devicesCountPeople (idDevicesCountPeople, idDevices, numberEntries, numberExits, type, date) " +
                "VALUES (UUID(), @id, @in, @out, @type, NOW(6))", "@id", idDevice, "@in", numberEntries, "@out", numberExits, "@type", type);
        }

        /// <summary>
        /// The people inside (entries less exits of each device's last reading), summed as
        /// <c>total</c> over a list of quoted device ids such as 'a', 'b'.
        /// </summary>
        public DataTable GetLastCountPeopleRegisterByDevices(string quotedIdDevices)
        {
            ArrayList parameters = new ArrayList();
            string names = "";
            foreach (string id in quotedIdDevices.Split(','))
            {
                string name = "@d" + parameters.Count / 2;
                names += (names == "" ? "" : ", ") + name;
                parameters.Add(name);
                parameters.Add(id.Trim().Trim('\''));
            }
            return DataBase.GetTable("SELECT SUM(c.numberEntries - c.numberExits) AS total FROM devicesCountPeople c WHERE c.idDevices IN (" + names +
                ") AND c.date = (SELECT MAX(l.date) FROM devicesCountPeople l WHERE l.idDevices = c.idDevices)", parameters.ToArray());
        }

        #endregion

        #region People in devices

        private const string PersonColumns = "doorsInBio, privilege, hasPassword, hasCard, hasFinger, hasFace, hasPalm, hasAccess, number";

        private static object[] PersonValues(string idDevice, string idPerson, int doorsInBio, int privilege, int hasPassword, int hasCard,
            int hasFinger, int hasFace, int hasPalm, int hasAccess, int number)
        {
            return new object[] { "@dev", idDevice, "@person", idPerson, "@doors", doorsInBio, "@priv", privilege, "@pwd", hasPassword,
                "@card", hasCard, "@finger", hasFinger, "@face", hasFace, "@palm", hasPalm, "@access", hasAccess, "@number", number };
        }

        public void AddUserToDevice(string idDevice, string idEmployee, int doorsInBio, int privilege, int hasPassword, int hasCard,
            int hasFinger, int hasFace, int hasPalm, int hasAccess, int number)
        {
            DataBase.Execute("INSERT INTO usersInDevice (idUsersInDevice, idDevices, idEmployees, " + PersonColumns +
                ") VALUES (UUID(), @dev, @person, @doors, @priv, @pwd, @card, @finger, @face, @palm, @access, @number)",
                PersonValues(idDevice, idEmployee, doorsInBio, privilege, hasPassword, hasCard, hasFinger, hasFace, hasPalm, hasAccess, number));
        }

        public void AddVisitorToDevice(string idVisitor, string idDevice, int doorsInBio, int privilege, int hasPassword, int hasCard,
            int hasFinger, int hasFace, int hasPalm, int hasAccess, int number)
        {
            DataBase.Execute("INSERT INTO visitorsInDevice (idVisitorsInDevice, idDevices, idVisitors, " + PersonColumns +
                ") VALUES (UUID(), @dev, @person, @doors, @priv, @pwd, @card, @finger, @face, @palm, @access, @number)",
                PersonValues(idDevice, idVisitor, doorsInBio, privilege, hasPassword, hasCard, hasFinger, hasFace, hasPalm, hasAccess, number));
        }

        public bool IsUserAlreadyInDevice(string idDevice, string idEmployee)
        {
            return DataBase.Scalar("SELECT 1 FROM usersInDevice WHERE idDevices = @dev AND idEmployees = @id LIMIT 1",
                "@dev", idDevice, "@id", idEmployee) != null;
        }

        public bool IsVisitorAlreadyInDevice(string idDevice, string idVisitor)
        {
            return DataBase.Scalar("SELECT 1 FROM visitorsInDevice WHERE idDevices = @dev AND idVisitors = @id LIMIT 1",
                "@dev", idDevice, "@id", idVisitor) != null;
        }

        public void DelUserInDevice(string idDevice, string idEmployee)
        {
            DataBase.Execute("DELETE FROM usersInDevice WHERE idDevices = @dev AND idEmployees = @id", "@dev", idDevice, "@id", idEmployee);
        }

        public void DelVisitorInDevice(string idVisitor, string idDevice)
        {
            DataBase.Execute("DELETE FROM visitorsInDevice WHERE idDevices = @dev AND idVisitors = @id", "@dev", idDevice, "@id", idVisitor);
        }

        /// <summary>
        /// Removes every employee and visitor link of the device.
        /// </summary>
        public void DeleteAllUsersInDevice(string idDevice)
        {
            DataBase.Execute("DELETE FROM usersInDevice WHERE idDevices = @dev; DELETE FROM visitorsInDevice WHERE idDevices = @dev", "@dev", idDevice);
        }

        /// <summary>
        /// The employees written to the device; a doorsInBio above 0 keeps only those with that door mask.
        /// </summary>
        public DataTable GetUsersInDevice(string idDevice, int doorsInBio)
        {
            return DataBase.GetTable("SELECT idEmployees, number FROM usersInDevice WHERE idDevices = @dev AND (@doors = 0 OR doorsInBio = @doors)",
                "@dev", idDevice, "@doors", doorsInBio);
        }

        /// <summary>
        /// The visitors written to the device; a doorsInBio above 0 keeps only those with that door mask.
        /// </summary>
        public DataTable GetVisitorsInDevice(string idDevice, int doorsInBio)
        {
            return DataBase.GetTable("SELECT idVisitors, number FROM visitorsInDevice WHERE idDevices = @dev AND (@doors = 0 OR doorsInBio = @doors)",
                "@dev", idDevice, "@doors", doorsInBio);
        }

        #endregion
    }
}
