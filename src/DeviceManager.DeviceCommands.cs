/*
 * Carries out per-terminal commands for the device manager: pushing a user's schedule, credentials
 * and fingerprints to terminals, downloading and importing offline logs, reading and deleting
 * users, and reading or changing terminal settings. Most public methods look the terminal up by id
 * in _deviceList, return early for ADMS-mode or disconnected terminals, and call
 * UpdateDeviceLastCommunication before talking to it. Calls that rewrite user records are
 * bracketed by EnableDevice(false) and EnableDevice(true). Log downloads are bracketed by
 * StopRealTimeReads and StartRealTimeReads. Most failures are logged and turned into false, null,
 * empty strings or empty tables rather than thrown to the caller.
 */
using System;
using AccessLogic.AccessEntities;
using System.Collections;
using System.Windows.Forms;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessUtils;
using log4net;
using DeviceConnections;
using System.Collections.Generic;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Walks every loaded device and writes the employee's access slots to each terminal that
        /// handles time zones and is enabled and connected. It returns the keys of the devices
        /// where the write returned false. Skipped devices (no time-zone support, disabled or not
        /// connected) keep bsave true and are not reported, so an empty list does not mean every
        /// terminal was updated. A missing employee row makes Rows[0] throw, and the exception
        /// leaves the method after the terminal has been re-enabled.
        /// </summary>
        public List<string> SetUserSchedule(string idEmployee, string idTimezone)
        {
            //devices list that dont save the timezone
            List<string> devErrorList = new List<string>();
            Visitors myVisitors = new Visitors();
            AccessLogic.AccessDevices.DeviceRestrictTimezone DevRestrictTimezone = new AccessLogic.AccessDevices.DeviceRestrictTimezone();
            // timeZoneSlots is shared by all devices and cleared before each one is filled, so
            // slots built for one terminal never carry over to the next.
            ArrayList timeZoneSlots = new ArrayList();

            AccessLogic.AccessEntities.AccessTimeZone ascheduleTimezone = new AccessLogic.AccessEntities.AccessTimeZone();
            // The requested schedule is loaded once. Its NumberTimeZones drives the slot numbers
            // for every terminal that has no restriction of its own.
            ascheduleTimezone.LoadAccessTimeZone(idTimezone);

            // atualizar terminais para ficar com o schedule
            foreach (string keyIddevice in _acTrack.Devs.AllDevices.Keys)
            {
                // Starts true so that devices which are skipped never count as failures.
                bool bsave = true;
                DeviceConnection dev = (DeviceConnection)_acTrack.Devs.AllDevices[keyIddevice];

                if (_acTrack.Devs.IsTimeZoneDevice(dev))
                {
                    if (dev.Enable)
                    {
                        timeZoneSlots.Clear();
                        //check if have one special timezone associated with the device
                        string firstdevrestricttimezone = DevRestrictTimezone.GetFirstDeviceRestrictTimezone(dev.IdDevice);

                        // A device restriction overrides the requested schedule. Both "0" and "-1"
                        // from GetFirstDeviceRestrictTimezone mean there is no restriction, and
                        // then the requested schedule is used.
                        if (firstdevrestricttimezone != "0" && firstdevrestricttimezone != "-1")
                        {
                            AccessLogic.AccessEntities.AccessTimeZone restrictTimezone = new AccessLogic.AccessEntities.AccessTimeZone();
                            restrictTimezone.LoadAccessTimeZone(firstdevrestricttimezone);
                            timeZoneSlots.Add(restrictTimezone.NumberTimeZones);
                        }
                        else
                        {
                            if (dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ZKATF)
                            {
                                // ZKATF terminals take three consecutive slots per schedule plus a
                                // group id. With NumberTimeZones 2 the slots are 4, 5 and 6 (2*3-2
                                // = 4), followed by group 1; NumberTimeZones 1 gives 1, 2 and 3.
                                int timezone = ascheduleTimezone.NumberTimeZones * 3 - 2;
                                timeZoneSlots.Add(timezone);
                                timeZoneSlots.Add(timezone + 1);
                                timeZoneSlots.Add(timezone + 2);
                                timeZoneSlots.Add(1);//groupID
                            }
                            else
                            {
                                timeZoneSlots.Add(ascheduleTimezone.NumberTimeZones);
                            }
                        }


                        // These models are SDK-initialised before the connection check. The list
                        // matches the full-record branch below, except that MA100 appears only
                        // there.
                        if (dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF686Pro ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF692K6ID ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF305Pro ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF166 ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.F600Screen ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.F600 ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA300_P ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA200_P ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF686TFT ||
                            dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF692K6
                            )
                        {
                            dev.InitSDK();
                        }
                        if (dev.Connected)
                        {
                            // The last-communication stamp is written before any data is sent, so
                            // it moves even when the write later fails.
                            UpdateDeviceLastCommunication(dev.IdDevice);
                            // The terminal is disabled while the user record is rewritten and
                            // re-enabled afterwards, also when something throws between the two.
                            dev.EnableDevice(false);
                            try
                            {
                                Employees emp = new Employees();
                                DataTable employee = emp.GetEmployee(idEmployee, false);
                                // Only the first row of the employee query is read. number, enable
                                // and hasAccess must convert, or the exception leaves the method
                                // through the finally block.
                                int intNumber = Convert.ToInt32(employee.Rows[0]["number"]);
                                string strName = employee.Rows[0]["name"].ToString();
                                string strPass = employee.Rows[0]["password"].ToString();
                                // privilege is always sent as 0. The card number and custom id
                                // stay 0 unless an active card is found below.
                                int privilege = 0;
                                uint intCardNumber = 0;
                                int cardCustomId = 0;
                                bool enable = Convert.ToBoolean(employee.Rows[0]["enable"]);
                                bool hasAccess = Convert.ToBoolean(employee.Rows[0]["hasAccess"]);
                                // These models receive the complete record in one call: name,
                                // password, access flag, card, fingerprints and a single time-zone
                                // slot. Every other time-zone device, ZKATF included, gets only
                                // its slot list through SetUserTZ.
                                if (dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF692K6ID ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF686Pro ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF305Pro ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF166 ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.F600Screen ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.F600 ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA300_P ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA200_P ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF686TFT ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ATF692K6 ||
                                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA100
                                    )
                                {
                                    // add card and fingerprints in device
                                    Cards c = new Cards();
                                    DataTable cards = c.GetEmployeeRFID_Card(idEmployee);
                                    if (cards != null && cards.Rows.Count > 0)
                                    {
                                        // When HasEmployeeActiveCard is true, the number and
                                        // customID of the first card row are the ones sent.
                                        bool hasEmployeeActiveCard = AccessUtils.AccessUtils.HasEmployeeActiveCard(cards);
                                        if (hasEmployeeActiveCard)
                                        {
                                            intCardNumber = Convert.ToUInt32(cards.Rows[0]["number"]);
                                            cardCustomId = Convert.ToInt32(cards.Rows[0]["customID"]);
                                        }
                                    }
                                    FingerPrints fp = new FingerPrints();
                                    DataTable fingerPritns = fp.GetEmployeeFingerPrint(idEmployee);
                                    // A null fingerprint result is replaced by an empty table, so
                                    // the filter below always receives a table.
                                    if (fingerPritns == null)
                                        fingerPritns = new DataTable();

                                    // The device type is passed to the filter, so which templates
                                    // are sent depends on the terminal model. The list's Count is
                                    // sent alongside the packed bytes.
                                    ArrayList fingerPrints = fp.GetFilteredFingerPrintsList(fingerPritns, dev.DeviceType, idEmployee);
                                    int devPass = -1;

                                    try
                                    {
                                        // A password that is empty or not a whole number leaves
                                        // devPass at -1, because the conversion exception is
                                        // swallowed.
                                        devPass = Convert.ToInt32(strPass);
                                    }
                                    catch
                                    {
                                    }
                                    // When the InemConverter parameter is set, employee numbers
                                    // are converted to the device numbering before being sent;
                                    // visitor numbers are sent unchanged.
                                    if (_acTrack.Param.InemConverter && !myVisitors.IsVisitor(intNumber))
                                        intNumber = AccessLogic.AccessCore.CommonMethods.ConvertInemToDeviceNumber(intNumber);

                                    int fingerPrintSize = 768;// 768
                                    // Only the first slot is sent to these models, and slot 1 is
                                    // sent as 255. For example, a schedule with NumberTimeZones 1
                                    // goes out as 255, while 3 goes out as 3.
                                    int timezone = (int)timeZoneSlots[0];
                                    if (timezone == 1)
                                        timezone = 255;
                                    bsave = dev.SetCompleteUserInfo(intNumber, strName, devPass, hasAccess, privilege, intCardNumber, fingerPrints.Count, FingerprintsToBytes(fingerPrints, fingerPrintSize), cardCustomId, timezone, new byte[0]);
                                }
                                else
                                {
                                    if (_acTrack.Param.InemConverter && !myVisitors.IsVisitor(intNumber))
                                        intNumber = AccessLogic.AccessCore.CommonMethods.ConvertInemToDeviceNumber(intNumber);

                                    // SetUserTZ receives the whole slot list, so ZKATF terminals
                                    // get all four entries built above and other models get one.
                                    bsave = dev.SetUserTZ(intNumber, timeZoneSlots);
                                }
                            }
                            finally
                            {
                                dev.EnableDevice(true);
                            }
                        }
                    }
                }
                // Only a false result from one of the two write calls puts the device key in the
                // error list.
                if (!bsave)
                    devErrorList.Add(keyIddevice);
            }
            
            return devErrorList;
        }
        /// <summary>
        /// Returns true for ADMS-mode terminals without disconnecting them and sets a message
        /// saying so. A connected terminal returns the result of Disconnect. A disconnected or
        /// unknown terminal returns false with a message, and only the unknown case is also logged.
        /// </summary>
        public bool DisconnectDevice(string idDevice, out string message)
        {
            message = "";
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[idDevice];

                if (dev.IsAdms)
                {
                    message = "O terminal está em modo ADMS";
                    return true;
                }

                if (dev.Connected)
                {
                    UpdateDeviceLastCommunication(idDevice);
                    return dev.Disconnect();
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Warn("TCP disconnect device ->  _deviceList dont contain idDevice : " + idDevice);
                message = "O terminal não foi encontrado na listagem";
            }
            return false;
        }
        /// <summary>
        /// Opens the given relay on a connected, non-ADMS terminal and passes whether the devices
        /// table marks it for manual closing. An unknown id or any failure during the call is
        /// caught and logged. The caller gets no result either way.
        /// </summary>
        public void GrantAccessDevice(string idDevice, int relayNumber)
        {
            try
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[idDevice];

                if (dev.Connected && !dev.IsAdms)
                {
                    UpdateDeviceLastCommunication(idDevice);
                    _acTrack.Devs.GrantAccess(idDevice, dev, relayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, dev.IdDevice), -1);
                }
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("Error GrantAccessDevice!!!!", err);
            }
        }
        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each quote: it's becomes
        /// it''s, and null becomes an empty string. The import's date values are formatted from
        /// DateTime values and do not pass through it.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        /// <summary>
        /// Downloads the terminal's stored log and writes the recent part into MovimentsFromDevice.
        /// It can optionally clear the terminal, and it then returns the stored moviments for the
        /// device, read back with the second flag set to true. ADMS-mode, disconnected and unknown
        /// terminals give an empty table. An exception after the download is logged and leaves the
        /// raw device log as the returned table; an exception during the download leaves it empty.
        /// </summary>
        public DataTable GetMovimentsOffLineDevice(string deviceID)
        {
            DataTable dtbl = new DataTable();
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.IsAdms)
                {
                    return dtbl;
                }
                if (dev.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    // Real-time reads are stopped while the full log is downloaded and imported.
                    // They are restarted after the try block, even when the download or the
                    // import throws.
                    dev.StopRealTimeReads();

                    try
                    {
                        dtbl = dev.GetGeneralLogData(false, DateTime.Now, DateTime.Now);
                        Moviments movs = new Moviments();
                        // The cut-off starts at 2000-01-01. When the stored-moviment query returns
                        // no rows, or its last dwDate cannot be converted, almost the whole
                        // downloaded log is then considered.
                        DateTime onlineMaxDate = new DateTime(2000, 1, 1);
                        DataTable dtOnlineMoveDate = movs.GetMovimentsFromDevice(dev.IdDevice, false, false, DateTime.Now.Date, DateTime.Now.Date);
                        if (dtOnlineMoveDate != null && dtOnlineMoveDate.Rows.Count > 0)
                        {
                            try
                            {
                                // The dwDate of the query's last row is taken as the latest stored
                                // moviment. A conversion failure is logged and keeps the default
                                // date.
                                onlineMaxDate = Convert.ToDateTime(dtOnlineMoveDate.Rows[dtOnlineMoveDate.Rows.Count - 1]["dwDate"]);
                            }
                            catch (Exception err)
                            {
                                AccessUtils.AccessUtils.Log.Error("", err);
                            }
                        }
                        // A date in the future is clamped to the current time before the five-day
                        // margin is subtracted.
                        if (onlineMaxDate > DateTime.Now)
                        {
                            onlineMaxDate = DateTime.Now;
                        }
                        // Going back five days re-reads an overlap window. If the latest stored
                        // row is at 10:00 on the 20th, every log row after 10:00 on the 15th is
                        // sent, and the if not exists guard in each statement stops rows already
                        // stored from being inserted again.
                        onlineMaxDate = onlineMaxDate.AddDays(-5);
                        // Rows are first selected with a DataTable filter expression and then
                        // checked again in the loop with a DateTime comparison. Only rows strictly
                        // after the cut-off are imported.
                        DataRow[] dataRows = dtbl.Select(string.Format("dwDate > '{0}'", onlineMaxDate.ToString("yyyy-MM-dd HH:mm:ss")));
                        // Each batch starts with SET DATEFORMAT ymd, so the server reads the
                        // yyyy-MM-dd HH:mm:ss literals as year-month-day.
                        string query = "SET DATEFORMAT ymd ";
                        int countImports = 0;
                        bool batchesImported = true;
                        foreach (DataRow dr in dataRows)
                        {
                            if (Convert.ToDateTime(dr["dwDate"]) > onlineMaxDate)
                            {
                                AccessUtils.AccessUtils.Log.Debug(string.Format("dwEnrollNumber: {0}, dwVerifyMode: {1}, dwInOUTMode: {2}, dwWorkCode: {3}, dwDate: {4}, doorID: {5}, tnaEvent: {6}, eventType: {7} ", dr["dwEnrollNumber"].ToString(), dr["dwVerifyMode"].ToString(), dr["dwInOUTMode"].ToString(), dr["dwWorkCode"].ToString(), Convert.ToDateTime(dr["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff"), dr["doorID"].ToString(), dr["tnaEvent"].ToString(), dr["eventType"].ToString()));

                                // Each row becomes an if not exists check over all nine key
                                // columns, followed by an INSERT with imported set to 0 and
                                // createdAt set to the current time. All string columns pass
                                // through SqlText first.
                                query = string.Concat(query, string.Format("\r\nif not exists (select * from MovimentsFromDevice WHERE [idDevices] = '{0}' AND dwEnrollNumber = '{1}' AND dwVerifyMode = '{2}' AND dwInOUTMode = '{3}' AND dwWorkCode = '{4}' AND dwDate = '{5}' AND doorID = '{6}' AND tnaEvent = '{7}' AND eventType = '{8}')\r\nINSERT INTO [MovimentsFromDevice] (idDevices, dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType, imported, createdAt) \r\nVALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}');\r\n", SqlText(dev.IdDevice), SqlText(dr["dwEnrollNumber"].ToString()), SqlText(dr["dwVerifyMode"].ToString()), SqlText(dr["dwInOUTMode"].ToString()), SqlText(dr["dwWorkCode"].ToString()), Convert.ToDateTime(dr["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss"), SqlText(dr["doorID"].ToString()), SqlText(dr["tnaEvent"].ToString()), SqlText(dr["eventType"].ToString()), 0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                                countImports++;
                                // Statements are sent in batches of 100. For example, 250 new rows
                                // give two batches of 100 inside the loop and a final batch of 50
                                // after it. The query is reset to the prefix after each send.
                                if (countImports == 100)
                                {
                                    // The execute call comes first, so every batch is still sent
                                    // after an earlier failure. Once a batch fails,
                                    // batchesImported stays false, and that blocks clearing the
                                    // log even if later batches succeed.
                                    batchesImported = movs.ExecuteQueries(query) >= 0 && batchesImported;
                                    query = "SET DATEFORMAT ymd ";
                                    countImports = 0;
                                }
                            }
                        }
                        // This sends the final partial batch, which may hold only the prefix when
                        // no rows remain. The device log is cleared only when this last execution
                        // and every earlier batch report success.
                        if (movs.ExecuteQueries(query) >= 0 && batchesImported)
                        {
                            // Even after a full import, the log is cleared only for devices
                            // configured to delete moviments after import.
                            if (dev.DeleteMovimentsAfterImport)
                            {
                                dev.ClearLog(false, DateTime.Now, DateTime.Now);
                            }
                        }
                        // The raw device log in dtbl is replaced by the rows read back from
                        // MovimentsFromDevice for this device.
                        dtbl = movs.GetMovimentsFromDevice(dev.IdDevice, true, false, DateTime.Now.Date, DateTime.Now.Date);
                    }
                    catch (Exception err)
                    {
                        AccessUtils.AccessUtils.Log.Error("", err);
                    }
                    dev.StartRealTimeReads();
                }
            }
            return dtbl;
        }
        /// <summary>
        /// Reads every user record from a connected, non-ADMS terminal, including fingerprints,
        /// faces or palms as set in the devices table. import is set to true as soon as the
        /// terminal is found connected, before any read. It therefore stays true even if the read
        /// fails and an empty table is returned. Any exception is logged, and the table as it
        /// stands at that point is returned.
        /// </summary>
        public DataTable GetUsersOnDevice(string deviceID, int doorsInBio, out bool import)
        {
            import = false;

            DataTable dtbl = new DataTable();
            try
            {
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                    if (dev.IsAdms)
                    {
                        return dtbl;
                    }

                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        import = true;
                        AccessLogic.AccessDevices.Devices dts = new AccessLogic.AccessDevices.Devices();
                        DataTable devtable = dts.GetAllDevices();

                        // Each biometric flag is read on its own and falls back to false with a
                        // log entry on error. One bad setting therefore stops neither the other
                        // flags nor the user read.
                        bool getFP = false;
                        try
                        {
                            getFP = dts.IsGetFingerPrintsSet(devtable, deviceID);
                        }
                        catch (Exception err)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getFingerPrints: ", err);
                        }

                        bool getFace = false;
                        try
                        {
                            getFace = dts.IsGetFacesSet(devtable, deviceID);
                        }
                        catch (Exception err)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getFace: ", err);
                        }

                        bool GetPalm = false;
                        try
                        {
                            GetPalm = dts.IsGetPalmSet(devtable, deviceID);
                        }
                        catch (Exception err)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getPalm: ", err);
                        }


                        // The two door-controller types use the doorsInBio variant. It takes only
                        // the fingerprint flag, so the face and palm settings are not passed to
                        // it.
                        if (dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ZKInbioDoors || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ZKInbio)
                        {
                            dtbl = dev.GetAllUserInfoInbioDoors(getFP, doorsInBio);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("getFingerPrints: " + getFP + "; getFace: " + getFace);

                            dtbl = dev.GetAllUserInfo(getFP, getFace, GetPalm);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("error GetUsersOnDevice: ", err);
            }

            return dtbl;
        }
        /// <summary>
        /// Rewrites the schedule of every user stored on the terminal. A timezone of "0" or "-1"
        /// means each user's own time zone from the employee records is used; any other value is
        /// applied to all users. Returns true when the terminal holds no users, and false for
        /// ADMS-mode, disconnected or unknown terminals. Otherwise it returns true only if every
        /// schedule write succeeded.
        /// </summary>
        public bool ChangeDeviceTimezone(string deviceID, string timezone)
        {
            Employees employees = new Employees();
            bool success = true;
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.IsAdms)
                {
                    return false;
                }

                if (dev.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    // The user list is read without fingerprints, faces or palms, because only the
                    // enroll numbers are needed here.
                    DataTable table = dev.GetAllUserInfo(false, false, false);
                    if (table == null || table.Rows.Count < 1)
                        return true;

                    foreach (DataRow row in table.Rows)
                    {
                        string calcTimeZone = timezone;
                        // Enroll numbers with no matching employee are skipped and do not affect
                        // the result.
                        int number = Convert.ToInt32(row["dwEnrollNumber"]);
                        DataTable dtEmployee = employees.GetEmployeeFromNumber(number, false);
                        if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                        { 
                            string idEmployee = dtEmployee.Rows[0]["idEmployees"].ToString();
                            // When the employee has no time-zone row, calcTimeZone keeps the "0"
                            // or "-1" it came in with and is passed on unchanged.
                            if (calcTimeZone == "0" || calcTimeZone == "-1")
                            {
                                DataTable timeZones = employees.DB_GetEmployeeTimeZone(idEmployee);
                                if (timeZones != null && timeZones.Rows.Count > 0)
                                {
                                    if (timeZones.Rows[0]["idTimezones"] == null || timeZones.Rows[0]["idTimezones"].ToString().Equals(""))
                                        calcTimeZone = dtEmployee.Rows[0]["idEmployees"].ToString();
                                    else
                                        calcTimeZone = timeZones.Rows[0]["idTimezones"].ToString();
                                }
                            }
                            // The call comes before && success, so each user is still written
                            // after an earlier failure, while any single false makes the final
                            // result false.
                            success = SetUserScheduleInDevice(calcTimeZone, idEmployee, deviceID) && success;
                        }
                    }
                    return success;
                }
            }
            return false;

        }
        /// <summary>
        /// Sends a parameter string to a connected terminal of type ZKInbio or ZKInbio_THB2 and
        /// returns the terminal's result. Any other type, a disconnected terminal or an unknown id
        /// gives false without a message.
        /// </summary>
        public bool ChangeInbioDeviceParameters(string deviceID, string value)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
                if (dev.DeviceType == DeviceConnection.DevicesType.ZKInbio || dev.DeviceType == DeviceConnection.DevicesType.ZKInbio_THB2)
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.setInbioParameters(value);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Passes a table operation (type, table name, data, filter and options) to a connected
        /// terminal of the two Inbio types and returns its result and output text. Otherwise it
        /// returns false, with strResult left empty.
        /// </summary>
        public bool AddInbioData(string deviceID, int type, string tableName, string data, string filter, string options, out string strResult)
        {
            strResult = "";
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
                if (dev.DeviceType == DeviceConnection.DevicesType.ZKInbio || dev.DeviceType == DeviceConnection.DevicesType.ZKInbio_THB2)
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.InbioData(type, tableName, data, filter, options, out strResult);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Like the parameter call, it returns the terminal's result only for connected terminals
        /// of the two Inbio types, and false in every other case.
        /// </summary>
        public bool AddInbioDeviceEvents(string deviceID, string value)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
                if (dev.DeviceType == DeviceConnection.DevicesType.ZKInbio || dev.DeviceType == DeviceConnection.DevicesType.ZKInbio_THB2)
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.setInbioEvents(value);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike the other Inbio calls, a terminal of another type returns true, with a message
        /// that it is not of the inbio/c3 type. Unknown or disconnected terminals return false with
        /// a message. A refused delete returns false with an error message.
        /// </summary>
        public bool DeleteInbioDeviceEvents(string deviceID, string value, out string message)
        {
            bool success = false;
            message = "";
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
                if (dev.DeviceType == DeviceConnection.DevicesType.ZKInbio || dev.DeviceType == DeviceConnection.DevicesType.ZKInbio_THB2)
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        success = dev.deleteInbioEvents(value);
                        if (!success)
                            message = "Erro ao eliminar eventos";
                    }
                    else
                    {
                        message = "O terminal não se encontra conectado";
                        success = false;
                    }
                }
                else
                {
                    message = "O terminal não é do tipo inbio/c3";
                    success = true;
                }
            }
            else
            {
                message = "O terminal não foi encontrado na listagem";
            }
            return success;
        }
        /// <summary>
        /// Clears the administrator records on a connected terminal while it is disabled. An
        /// exception from ClearAdministrators is logged and gives false. The terminal is re-enabled
        /// in either case, because the catch handles the error before EnableDevice(true) runs. ADMS
        /// mode is not checked here.
        /// </summary>
        public bool DeleteAdmin(string deviceID, out string message)
        {
            message = "";
            if (_deviceList.ContainsKey(deviceID))
            {
                bool success = false;
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    dev.EnableDevice(false);
                    try
                    {
                        if (dev.ClearAdministrators())
                        { success = true; }
                    }
                    catch (Exception err)
                    {
                        AccessUtils.AccessUtils.Log.Error("error DeleteUsers: " + err.Message, err);
                    }
                    dev.EnableDevice(true);
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                }
                return success;
            }
            else
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
        }

        /// <summary>
        /// Deletes one enroll number from the terminal. If that succeeds, it removes the matching
        /// visitor or employee link for this device from the database and then refreshes the device
        /// data. The number is checked as a visitor first. An id of "-1" from either lookup means
        /// there is no record, and the database is left unchanged. A false from DeleteEnrollData
        /// gives false with a message naming the number. As with DeleteAdmin, an exception is
        /// logged and the terminal is still re-enabled.
        /// </summary>
        public bool DeleteUsers(string deviceID, int number, out string message)
        {
            message = "";
            if (_deviceList.ContainsKey(deviceID))
            {
                bool success = false;
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    dev.EnableDevice(false);
                    try
                    {
                        if (dev.DeleteEnrollData(number, 12))
                        {
                            success = true;
                            Visitors visitors = new Visitors();
                            Devices devices = new Devices();
                            bool isVisitor = visitors.IsVisitor(number);
                            if (isVisitor)
                            {
                                string idVisitor = visitors.GetIdVisitor(number);
                                if (idVisitor != "-1")
                                    devices.DelVisitorInDevice(idVisitor, dev.IdDevice);
                            }
                            else
                            {
                                Employees employees = new Employees();
                                string idEmployee = employees.GetIdEmployee(number, true);
                                if (idEmployee != "-1")
                                    devices.DelUserInDevice(dev.IdDevice, idEmployee);
                            }
                            dev.RefreshData();
                        }
                        else
                        { message = "Erro ao eliminar funcionário " + number; }

                    }
                    catch (Exception err)
                    {
                        AccessUtils.AccessUtils.Log.Error("error DeleteUsers: " + err.Message, err);
                    }
                    dev.EnableDevice(true);
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                }
                return success;
            }
            else
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
        }

        // com buffer returns
        public byte[] StartEnroll(string deviceID)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.IsAdms)
                    return null;

                try
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.StartEnrollWithReturn(-1, -1);
                    }
                }
                catch (Exception err)
                {
                    AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + err.Message, err);
                }
            }
            return null;

        }

        /// <summary>
        /// Returns the card text read by a connected, non-ADMS terminal. An empty string is
        /// returned for an unknown id, ADMS mode, a disconnected terminal or a read that throws, so
        /// it also stands for every failure case.
        /// </summary>
        public string ReadCard(string deviceID)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.IsAdms)
                    return "";

                try
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.ReadCardWithReturn();
                    }
                }
                catch (Exception err)
                {
                    AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + err.Message, err);
                }
            }
            return "";

        }

        /// <summary>
        /// Follows the same pattern as the card read: the terminal's system information text, or an
        /// empty string for ADMS mode, an unknown id, no connection or a logged exception.
        /// </summary>
        public string ReadSystemInfo(string deviceID)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.IsAdms)
                    return "";

                try
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.ReadSystemInfo();
                    }
                }
                catch (Exception err)
                {
                    AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + err.Message, err);
                }
            }
            return "";

        }

        /// <summary>
        /// Follows the same pattern for the configuration text: the terminal's reply, or an empty
        /// string in every failure case.
        /// </summary>
        public string ReadConfig(string deviceID)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.IsAdms)
                    return "";

                try
                {
                    if (dev.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dev.ReadConfig();
                    }
                }
                catch (Exception err)
                {
                    AccessUtils.AccessUtils.Log.Error("error StartEnroll: " + err.Message, err);
                }
            }
            return "";
        }

        /// <summary>
        /// Expects at least eight semicolon-separated fields in a fixed order: enableData, volume
        /// and overtime as boolean text, then overtimeMax, overtimeMin, overtimeAlert,
        /// duplicatePunchPeriod and wgFormat as strings. For example, "true;false;true;a;b;c;d;e"
        /// fills all eight, and any fields after the eighth are ignored. A null string or a boolean
        /// field other than true or false throws inside the try and gives false. Disconnected and
        /// unknown terminals also give false, and ADMS mode is not checked.
        /// </summary>
        public bool SetSystemInfo(string deviceID, string parameters)
        {
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                if (dev.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    try
                    {
                        string[] parameter = parameters.Split(';');

                        if (parameter.Length > 7)
                        {
                            bool enableData = Convert.ToBoolean(parameter[0]);

                            bool volume = Convert.ToBoolean(parameter[1]);
                            bool overtime = Convert.ToBoolean(parameter[2]);
                            string overtimeMax = parameter[3];
                            string overtimeMin = parameter[4];
                            string overtimeAlert = parameter[5];
                            string duplicatePunchPeriod = parameter[6];
                            string wgFormat = parameter[7];

                            return dev.SetConfigurations(enableData, volume, overtime, overtimeMax, overtimeMin, overtimeAlert, duplicatePunchPeriod, wgFormat);
                        }
                    }
                    catch (Exception err)
                    {
                        AccessUtils.AccessUtils.Log.Error("error SetSystemInfo: " + err.Message, err);
                    }
                    // Fewer than eight fields, or a field that cannot be parsed, configure nothing.
                    return false;
                }
            }

            return false;
        }
        /// <summary>
        /// For a listed terminal, ADMS mode reports false. SupremaMode 1 asks the server object to
        /// check the device's IP, giving false when there is no server object; any other mode uses
        /// Connected. Every answer except the ADMS case and the unknown-id case is written to both
        /// the log and the console.
        /// </summary>
        public bool IsDeviceConnected(string deviceID)
        {
            bool value = false;
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
                if (dev.IsAdms)
                {
                    return false;
                }

                if (dev.SupremaMode == 1)
                {
                    if (dev._supremaServer != null)
                    {
                        value = dev._supremaServer.checkConnect(dev.Ip);
                    }
                }
                else
                {
                    value = dev.Connected;
                }
            }
            // Devices loaded but kept out of the list (network Kimaldi controllers, Kimaldi
            // readers after the first in UDP mode) report their own connection; an unknown id is
            // not connected.
            else if (_acTrack.Devs.AllDevices.ContainsKey(deviceID))
                value = ((DeviceConnection)_acTrack.Devs.AllDevices[deviceID]).Connected;
            else
                return false;

            AccessUtils.AccessUtils.Log.Debug(deviceID + " -> " + value);
            Console.WriteLine("{0} -> {1}", deviceID, value);
            return value;
        }

        /// <summary>
        /// Adiciona movimentos nulos ao reiniciar contagem de antipassback
        /// </summary>
        public bool ResetAntiPassBack()
        {
            // Writes one exit moviment of the access-granted type for every row returned by
            // GetAllEmployees. Each one carries the text Movimento reset and is stored by
            // AddMoveDB. The method returns true once the loop finishes.
            Employees emp = new Employees();
            DataTable employees = emp.GetAllEmployees("4a4ba34f-3395-4544-843c-db227dd9c1fb");
            EmployeeMoviments employeeMoviment = null;
            // now is captured once, so every reset moviment gets the same day, month, year and
            // time.
            DateTime now = DateTime.Now;
            Doors door = new Doors();

            foreach (DataRow emprow in employees.Rows)
            {

                string idEmployee = emprow["id"].ToString();
                employeeMoviment = new EmployeeMoviments(idEmployee, now.Day,
                    now.Month, now.Year, now,
                    Oids.oidMovimentsTypeAccessGranted, "1b427d1e-48e0-43b4-b960-30020af78eaa", string.Empty,
                    false, "Movimento reset",
                    door, Oids.oidMovimentsDirectionExit, -1, false, true, -1, "-1");
                employeeMoviment.AddMoveDB();

            }

            return true;
        }

        /// <summary>
        /// Goes through the enabled-devices table and keeps rows with either of the two Inbio/C3
        /// type oids that are also in _deviceList with an Inbio device type. For each, it reads the
        /// device's user and visitor lists. A null list from either read ends the whole method at
        /// once, so later devices are not visited.
        /// </summary>
        public void importerInBioSchedule()
        {
            Devices myDevEx = new Devices();
            DataTable dt = myDevEx.GetAllEnableDevices();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows[i]["type"].ToString() == Oids.oidDevicesTypeZKInbio || dt.Rows[i]["type"].ToString() == Oids.oidDevicesTypeZKC3)
                {
                    string devID = dt.Rows[i]["idDevices"].ToString();

                    if (_deviceList.ContainsKey(devID))
                    {
                        DeviceConnection dev = (DeviceConnection)_deviceList[devID];
                        Devices tmpDevs = new Devices();
                        Employees tmp = new Employees();

                        if (dev.DeviceType == DeviceConnection.DevicesType.ZKInbio_THB2 || dev.DeviceType == DeviceConnection.DevicesType.ZKInbio)
                        {
                            DataTable devUsers = tmpDevs.GetUsersInDevice(devID, 0);
                            if (devUsers == null)
                                return;

                            DataTable devVisitors = tmpDevs.GetVisitorsInDevice(devID, 0);
                            if (devVisitors == null)
                                return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the controller refuses the door authorisation or an exception is
        /// logged, true otherwise, also when nothing is sent.
        /// </summary>
        public bool ScheduleToInBio(DeviceConnection dev, string idEmployee, int enrollNumber, int doorsInBio)
        {
            try
            {
                // Only connected terminals of the two Inbio types are handled; any other terminal
                // falls through to true.
                if ((dev.DeviceType == DeviceConnection.DevicesType.ZKInbio_THB2 || dev.DeviceType == DeviceConnection.DevicesType.ZKInbio) && dev.Connected)
                {
                    AccessLogic.AccessEntities.AccessTimeZone ascheduleTimezone = new AccessLogic.AccessEntities.AccessTimeZone();
                    AccessLogic.AccessEntities.Schedules mysch = new AccessLogic.AccessEntities.Schedules();
                    DataTable dtAssociationDevice = mysch.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployee, DateTime.Now, dev.IdDevice);

                    ArrayList list = new ArrayList();
                    if (dtAssociationDevice != null && dtAssociationDevice.Rows.Count > 0)
                    {
                        // Only the first time-zone row for the employee, the device and the
                        // current date is used, and a doorsInBio of 0 or -1 sends nothing. For
                        // example, enrollNumber 15 with a time zone whose NumberTimeZones is 3 and
                        // doorsInBio 2 calls SetUserAuthorize("15", "3", 2).
                        string firstEmployeesTimezone = dtAssociationDevice.Rows[0]["idTimeZones"].ToString();
                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            ascheduleTimezone.LoadAccessTimeZone(firstEmployeesTimezone);
                            if (!dev.SetUserAuthorize(enrollNumber.ToString(), ascheduleTimezone.NumberTimeZones.ToString(), doorsInBio))
                                return false;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("ScheduleToInBio " + err);
                return false;
            }
            return true;
        }
    }
}
