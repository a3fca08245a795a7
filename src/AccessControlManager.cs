using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;

using AccessLogic;
using AccessLogic.AccessEntities;
using AccessLogic.AccessCore;
using AccessUtils;
using DeviceConnections;
using AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Derives from Form so that its Windows Forms timer and the TCP manager, which is given this
    /// instance, share one owner; all device work goes through _deviceManager and its DeviceList.
    /// </summary>
    public class AccessControlManager : System.Windows.Forms.Form
    {                       
        /// <summary>
        /// The TCP message server; it receives this form and a back-reference to _deviceManager,
        /// and ReconnectTCPServer replaces it with a new instance on the same port.
        /// </summary>
        private TCP_MessagesManager _tcpManager;
        /// <summary>
        /// Owns DeviceList, keyed by device id with DeviceConnection values, which nearly every
        /// method here walks or indexes. ReconnectDevices and destroyAndBuild replace the whole
        /// object, so nothing should keep an older reference to it.
        /// </summary>
        private DeviceManager _deviceManager;
        /// <summary>
        /// Fires every minute on the thread that owns the form; the tick handler compares
        /// wall-clock time and does work only in the matching minutes.
        /// </summary>
        private Timer taskTimer = null;
        /// <summary>
        /// Kept after construction so that ReconnectTCPServer can build its new server on the same
        /// port.
        /// </summary>
        private int _tcpPort;
        /// <summary>
        /// Shared application object that supplies parameters, device definitions (Devs), system
        /// audit, translated strings and the current user id.
        /// </summary>
        private AccessTrack _acTrack;
        /// <summary>
        /// Static, so it is shared by every instance of this form; CheckGrant sets it while it runs
        /// so that a second call made meanwhile returns at once.
        /// </summary>
        private static bool isProccesingGrant = false;


        /// <summary>
        /// The managers are built before the timer is enabled, so the first tick already finds
        /// _deviceManager and DeviceList in place.
        /// </summary>
        public AccessControlManager(int tcpPort, AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _tcpPort = tcpPort;           
            MainOperation();

            // run the timer to change time in devices
            taskTimer = new System.Windows.Forms.Timer();
            // Because each check compares only the hour and minute, an action runs on the tick
            // that falls inside its minute; with one tick per minute that is normally one run per
            // matching minute.
            taskTimer.Interval = 60000; // 1 minute
            taskTimer.Tick += new EventHandler(taskTimer_Tick);
            taskTimer.Enabled = true;
        }             

        /// <summary>
        /// Runs three time-based checks in a fixed order on every tick; each one acts only in its
        /// own minute, so most ticks do nothing.
        /// </summary>
        private void taskTimer_Tick(object sender, EventArgs e)
        {
            // One try block covers all three checks, so an exception in an earlier check skips the
            // later ones for that tick; the next tick starts again from the top.
            try
            {
                // At 04:44 each day the clock of every device in DeviceList is set, with no Enable
                // or ADMS filter, so SetDeviceTime decides what happens for disabled devices.
                if (DateTime.Now.Hour == 4 && DateTime.Now.Minute == 44)
                {
                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        string idDevice = key;
                        _deviceManager.SetDeviceTime(idDevice);
                    }
                }

                // Anti-passback reset
                if (_acTrack.Param.IsAntiPassbackReset)
                {
                    // The reset time is stored as text and re-read on every tick, so a changed
                    // parameter takes effect from the next minute without a restart.
                    string theTime = _acTrack.Param.AntiPassbackTime;

                    // Convert.ToDateTime parses with the current culture; a time-only value such
                    // as "23:30" gives today at 23:30, and only its hour and minute are compared.
                    // Text that does not parse throws, is logged below, and the reconnect check is
                    // skipped for that tick.
                    DateTime APdateTime = Convert.ToDateTime(theTime);

                    if (DateTime.Now.Hour == APdateTime.Hour && DateTime.Now.Minute == APdateTime.Minute)
                    {
                        // Called once on the tick that matches the configured hour and minute;
                        // DeviceManager does the reset for the devices.
                        _deviceManager.ResetAntiPassBack();
                    }                    
                }

                // tenta reconectar se desconectado a cada 3 horas em minuto 15
                if (DateTime.Now.Hour % 3 == 0 && DateTime.Now.Minute == 15)
                {
                    // Hour % 3 == 0 is true for 0, 3, 6, 9, 12, 15, 18 and 21, so with minute 15
                    // this pass runs eight times a day, at 00:15, 03:15 and so on.
                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        string deviceId = key;
                        DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                        // ADMS devices are not dialled over Ethernet here, and disabled devices
                        // are left alone; only enabled direct devices that report not connected
                        // are retried.
                        if (!dev.IsAdms && dev.Enable)
                        {
                            if (!dev.Connected)
                            {
                                // A failed connection attempt is not checked here; the device
                                // stays disconnected until the next matching tick or another call
                                // connects it.
                                dev.ConnectEthernet();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs both the message and the exception object, so the stack trace is kept in
                // the log.
                AccessUtils.AccessUtils.Log.Error("taskTimer_Tick: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the server and the device manager and links them both ways; the device manager
        /// is built from _acTrack, whose device definitions must already be loaded.
        /// </summary>
        private void MainOperation()
        {
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _deviceManager = new DeviceManager(_acTrack);

             // ligar tcpManager e deviceManager

            _tcpManager.DeviceManager = _deviceManager;
            // Without this back-reference the device manager could not reach the TCP server; the
            // reconnect methods below set the same pair of links again.
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// The new server and the current device manager are linked both ways.
        /// </summary>
        public void ReconnectTCPServer()
        {
            // termina thread do tcpserver                                
            _tcpManager.StopTCPServer();
            
            // inicializa tcp server
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);

            // liga tcpmanager a devicemanager

            _tcpManager.DeviceManager = _deviceManager;
            // The old server has been stopped and the new one is created with the same _tcpPort;
            // this line makes the device manager point at the new server instead of the stopped
            // one.
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Disconnects all devices, reloads device definitions into _acTrack and builds a fresh
        /// DeviceManager from them, keeping the existing TCP server but relinking it.
        /// </summary>
        public void ReconnectDevices()
        {
            // desliga terminais
            _deviceManager.DisconnectAllDevices();

            // inicializa device manager            
            _acTrack.Devs.LoadDevices();
            // LoadDevices has to come first because the new DeviceManager is built from _acTrack;
            // in the reverse order it would be built from the old definitions.
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Same sequence as ReconnectDevices, except that the field is set to null and a garbage
        /// collection is requested before the device definitions are reloaded.
        /// </summary>
        public void destroyAndBuild()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = null;
            // Requests a full collection while no field refers to the old manager, so the old
            // manager and its connections can be collected before the new ones are created.
            GC.Collect();
            _acTrack.Devs.LoadDevices();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Runs three database queues against the devices in order: employees to delete, employees
        /// to reactivate, and card recognitions to activate or disable in the devices of an access
        /// zone. Each queue row is removed from the database as it is handled, and device results
        /// are only logged.
        /// </summary>
        public void DeleteUsersFromDevices()
        {
            try
            {
                // Eliminar users dos terminais
                string error;
                Employees emp = new Employees();
                // Each row of the deletion queue holds an employee number; Convert.ToInt32 on its
                // "number" column throws for a null or non-numeric value, which ends the whole run
                // in the catch below.
                DataTable dt = emp.GetEmployeesToDelete();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    int number = Convert.ToInt32(dt.Rows[i]["number"]);
                    
                    // The queue entry is deleted from the database before any device call runs, so
                    // a device that is offline or fails the delete is not retried from this queue.
                    AccessUtils.AccessUtils.Log.Debug("Delete user from device: " + number);                    
                    
                    // delete in database
                    emp.DeleteEmployeesToDelete(number.ToString());
                    // delete on devices
                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        string deviceId = key;
                        DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                        // Only enabled devices are asked; whether the device is connected is left
                        // to DeleteUsers, whose out error text is overwritten on each call and not
                        // logged.
                        if (dev.Enable)
                        {
                            bool result = _deviceManager.DeleteUsers(deviceId, number, out error);
                            AccessUtils.AccessUtils.Log.Debug(String.Format("Result of delete number {0} From device {1}: {2}", number, dev.Name, result));                            
                        }
                    }                    
                }

                // Reactivar users nos terminais
                DataTable dtSync = emp.GetEmployeesToReactivate();
                // The reactivation queue works like the deletion queue: the database row goes
                // first, then each enabled device receives the user again.
                for (int i = 0; i < dtSync.Rows.Count; i++)
                {
                    int number = Convert.ToInt32(dtSync.Rows[i]["number"]);

                    AccessUtils.AccessUtils.Log.Debug("Reactivate user in device: " + number);

                    // delete in database
                    emp.DeleteEmployeesToReactivate(number.ToString());
                    // reactivate on devices
                    foreach (string key in _deviceManager.DeviceList.Keys)
                    {
                        string deviceId = key;
                        DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[deviceId];
                        if (dev.Enable)
                        {
                            // Sends the user with the fixed argument list true, true, true, false,
                            // true, 0, 15, false, the same list that the recognition branch below
                            // uses to activate an employee.
                            bool result = _deviceManager.SetUserDevice(deviceId, number, true, true, true, false, true, 0, 15, false);
                            AccessUtils.AccessUtils.Log.Debug(String.Format("Result of reactivate number {0} From device {1}: {2}", number, dev.Name, result));
                        }
                    }
                }

                // Reconhecimentos
                DataTable dtRec = emp.GetUsersToProcess();
                // Each recognition row carries its queue id, a card value, an access zone code and
                // activeOrDisable, where 0 means activate and any other value means disable. Every
                // outcome, including failures, deletes the row with a status text.
                for (int i = 0; i < dtRec.Rows.Count; i++)
                {
                    string idUsersToProcess = dtRec.Rows[i]["idUsersToProcess"].ToString();
                    string card = dtRec.Rows[i]["card"].ToString();
                    string code = dtRec.Rows[i]["code"].ToString();
                    int activeOrDisable = Convert.ToInt32(dtRec.Rows[i]["activeOrDisable"]);

                    AccessUtils.AccessUtils.Log.Debug(String.Format("UsersToProcess card: {0}, code: {1}, activeOrDisable: {2} ", card, code, activeOrDisable));

                    // A new Zones object is created for each row; only the first zone row returned
                    // for the code is used.
                    Zones zone = new Zones();
                    DataTable dtZone = zone.getAccessZonesByCode(code);
                    if (dtZone != null && dtZone.Rows.Count > 0)
                    {
                        AccessUtils.AccessUtils.Log.Debug("Found access zone");
                        // The zone's device rows give the idDevices values that are looked up in
                        // DeviceList below; a zone with no device rows is reported further down.
                        DataTable dtZoneDev = zone.GetAllAccessZonesDevices(dtZone.Rows[0]["idAccessZones"].ToString());
                        if (dtZoneDev != null && dtZoneDev.Rows.Count > 0)
                        {
                            // The employee lookup runs first, so a card that matches both an
                            // employee and a visitor is handled as the employee, and the visitor
                            // lookup runs only when no employee matches.
                            DataTable dtEmp = emp.GetEmployeeByRfidCardNumber(card, false);
                            if (dtEmp != null && dtEmp.Rows.Count > 0)
                            {
                                AccessUtils.AccessUtils.Log.Debug("Found employee with card");
                                // The queue row is removed with its status text before the devices
                                // are updated, so a device failure below does not put the row
                                // back.
                                emp.DeleteUsersToProcess(idUsersToProcess, "Processado como funcionário!");
                                foreach (DataRow dr in dtZoneDev.Rows)
                                {
                                    // The device comes from the live device list, keyed by the
                                    // zone's idDevices. A zone device that is not loaded in that
                                    // list is skipped.
                                    DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[dr["idDevices"].ToString()];
                                    if (dev != null && dev.Enable)
                                    {
                                        // Only 0 activates; 1, 2 or any other value falls to the
                                        // disable branch.
                                        if (activeOrDisable == 0)
                                        {
                                            // Ativar
                                            AccessUtils.AccessUtils.Log.Debug(String.Format("Active employee number {0} in {1}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dev.Name));

                                            // Only the first employee row for the card is used,
                                            // and its number column is converted again for each
                                            // device and each log line.
                                            bool result = _deviceManager.SetUserDevice(dr["idDevices"].ToString(), Convert.ToInt32(dtEmp.Rows[0]["number"]), true, true, true, false, true, 0, 15, false);
                                            AccessUtils.AccessUtils.Log.Debug(String.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dev.Name, result));
                                        }
                                        else
                                        {
                                            // Desactivar

                                            AccessUtils.AccessUtils.Log.Debug(String.Format("Disable employee number {0} in {1}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dev.Name));

                                            // Disabling an employee removes them from the device
                                            // with DeleteUsers; the database record of the
                                            // employee is not changed here.
                                            bool result = _deviceManager.DeleteUsers(dr["idDevices"].ToString(), Convert.ToInt32(dtEmp.Rows[0]["number"]), out error);
                                            AccessUtils.AccessUtils.Log.Debug(String.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dev.Name, result));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                AccessUtils.AccessUtils.Log.Debug("Employee not found");
                                // Reached only when no employee holds the card; the visitor is
                                // found by the same card value.
                                Visitors vis = new Visitors();
                                DataTable dtVis = vis.GetVisitorByRfidCardNumber(card, false);
                                if (dtVis != null && dtVis.Rows.Count > 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Found visitor with card");
                                    emp.DeleteUsersToProcess(idUsersToProcess, "Processado como visitante!");
                                    foreach (DataRow dr in dtZoneDev.Rows)
                                    {
                                        // Same DeviceList lookup and skip rule as the employee
                                        // branch above, applied to the zone's device rows.
                                        DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[dr["idDevices"].ToString()];
                                        if (dev != null && dev.Enable)
                                        {
                                            if (activeOrDisable == 0)
                                            {
                                                // Ativar
                                                bool result = _deviceManager.SetVisitorDevice(dr["idDevices"].ToString(), Convert.ToInt32(dtVis.Rows[0]["number"]), true, true, true, false, true, 0, 15, true);
                                                // The visitor is activated with SetVisitorDevice,
                                                // whose last argument is true here, unlike the false
                                                // used for employees.
                                                AccessUtils.AccessUtils.Log.Debug(String.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtVis.Rows[0]["number"]), dev.Name, result));
                                            }
                                            else
                                            {
                                                // Desactivar

                                                AccessUtils.AccessUtils.Log.Debug(String.Format("Disable visitor number {0} in {1}", Convert.ToInt32(dtVis.Rows[0]["number"]), dev.Name));

                                                // Disabling a visitor uses the same DeleteUsers call
                                                // as employees, with the visitor's number.
                                                bool result = _deviceManager.DeleteUsers(dr["idDevices"].ToString(), Convert.ToInt32(dtVis.Rows[0]["number"]), out error);
                                                AccessUtils.AccessUtils.Log.Debug(String.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtVis.Rows[0]["number"]), dev.Name, result));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Visitor not found");
                                    // The queue row is still deleted, with a status saying that no
                                    // user holds the card, so it is not processed again.
                                    emp.DeleteUsersToProcess(idUsersToProcess, "Não foi encontrado utilizador com o respetivo cartão!");
                                }
                            }
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("Access zone has no devices");                            
                            // A zone whose code exists but has no devices is removed from the
                            // queue with its own status text.
                            emp.DeleteUsersToProcess(idUsersToProcess, "A zona de acesso não tem terminais associados!");
                        }
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("Access zone not found");                        
                        // An unknown zone code also ends the row with a status text rather than
                        // leaving it queued.
                        emp.DeleteUsersToProcess(idUsersToProcess, "Não foi encontrada a zona de acesso com o respetivo código!");
                    }
                }
            }
            catch (Exception ex)
            {
                // One exception ends the whole run; rows removed before it stay removed and the
                // rest wait for the next call.
                AccessUtils.AccessUtils.Log.Error("DeleteUsersFromDevices " + ex);
            }
        }
                
        public void inBioSchedule()
        {
            try
            {
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("inBioSchedule " + ex);
            }
        }

        /// <summary>
        /// For every enabled non-ADMS device of the eleven Suprema types below, connects if needed
        /// and sends each employee returned by GetEmployeesDetailAccess to it. There is no
        /// try/catch here, so an exception propagates to the caller and the remaining devices are
        /// not visited.
        /// </summary>
        public void SupremaSchedule()
        {
            foreach (string key in _deviceManager.DeviceList.Keys)
            {
                string deviceId = key;
                DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[deviceId];

                // Device types other than these eleven are skipped entirely, whatever their Enable
                // or ADMS state.
                if (dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBiostation
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBiolite
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXPass
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntryW
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBiostation2
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaDStation
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaFacestation
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXPassSlim
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXStation
                    || dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioStation3)
                {
                    if (!dev.IsAdms && dev.Enable)
                    {
                        if (!dev.Connected)
                        {
                            // If the connection attempt fails, the Connected check below skips the
                            // device without logging.
                            dev.ConnectEthernet();
                        }

                        if (dev.Connected)
                        {
                            string idDevice = dev.IdDevice;

                            Employees emp = new Employees();
                            Schedules sched = new Schedules();

                            // The employee list and the schedule lookups are queried again for
                            // each qualifying device, so with D devices and E employees there are
                            // D × E schedule queries.
                            DataTable dt = emp.GetEmployeesDetailAccess("");
                            if (dt != null)
                            {
                                for (int i = 0; i < dt.Rows.Count; i++)
                                {
                                    string idEmployees = dt.Rows[i]["idEmployees"].ToString();
                                    int number = Convert.ToInt32(dt.Rows[i]["number"]);

                                    // The password, card and fingerPrint columns are read as
                                    // booleans; Convert.ToBoolean throws for text that is not
                                    // "True" or "False", which ends the method.
                                    bool hasPassword = Convert.ToBoolean(dt.Rows[i]["password"]);
                                    bool hasCard = Convert.ToBoolean(dt.Rows[i]["card"]);
                                    bool hasFinger = Convert.ToBoolean(dt.Rows[i]["fingerPrint"]);
                                    bool hasFace = false;
                                    bool hasPalm = false;
                                    int AccessGroup = Convert.ToInt32(dt.Rows[i]["privilege"]);
                                    // customID is 0 and enabled is false for every employee sent
                                    // by this method.
                                    int customID = 0; // not known
                                    bool enabled = false; // not known
                                                                            
                                    // The window runs from 00:00:00 to 23:59:59 of the current
                                    // day, so only schedules that fall on today count.
                                    DataTable dtDate = sched.GetAllEmployeeAccessSchedulesFromEmployeePeriode(idEmployees, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0), new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59));
                                    if (dtDate != null && dtDate.Rows.Count > 0)
                                    {
                                        // The palm argument carries whether the employee has at
                                        // least one access schedule today; face is always sent as
                                        // false.
                                        hasPalm = true;
                                    }                                       

                                    // The result of SetUserDevice is not checked or logged, so a
                                    // failed user is skipped silently.
                                    _deviceManager.SetUserDevice(idDevice, number, hasPassword, hasCard, hasFinger, hasFace, hasPalm, AccessGroup, customID, enabled);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to the TCP manager, which is the object that handles releasing the devices.
        /// </summary>
        public void ReleaseAllDevices()
        {
            _tcpManager.ReleaseAllDevices();
        }

        /// <summary>
        /// Filters a table of device log rows down to those with no matching stored movement. Each
        /// row's enroll number is mapped to an employee, and rows whose employee is unknown, or who
        /// already has a movement at that exact date and time, are dropped.
        /// </summary>
        private DataTable GetNewMovsOnly(DataTable allMovs)
        {
            Employees emp = new Employees();
            AccessLogic.AccessEntities.Moviments mov = new Moviments();
            DataTable dtNewMovs = BuildDtNewMovs();

            // A null input gives an empty table that still has the full column schema, so callers
            // can rely on the columns being present.
            if (allMovs == null) return dtNewMovs;
            for (int i = 0; i < allMovs.Rows.Count; i++)
            {
                DataRow dr = allMovs.Rows[i];
                int number = Convert.ToInt32(dr["dwEnrollNumber"]);
                // With the InemConverter parameter on, the device number is converted before the
                // employee lookup, and the converted number is the one stored in the result.
                if (_acTrack.Param.InemConverter)
                    number = CommonMethods.ConvertDeviceToInemNumber(number);

                DataTable dtEmp = emp.GetEmployeeFromNumber(number, false);
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    DataRow drEmp = dtEmp.Rows[0];
                    if (drEmp != null)
                    {                        
                        string idEmp = drEmp["idEmployees"].ToString();
                        // An employee id of "-1" is treated as no employee and the row is dropped.
                        if (idEmp != "-1")
                        {
                            DateTime movDate = Convert.ToDateTime(dr["dwDate"]);
                            // The match is by employee and the exact movement date and time; a
                            // movement a second apart counts as new.
                            DataTable dtMov = mov.GetMovimentByEmployeeAndDate(idEmp, movDate);
                            if (dtMov.Rows.Count == 0)
                            {
                                string name = drEmp["name"].ToString();
                                try
                                {
                                    // Values are added by position, so their order must follow the
                                    // columns created in BuildDtNewMovs; a value that cannot be
                                    // converted to its column type throws and is caught below.
                                    dtNewMovs.Rows.Add(new Object[] { number, dr["dwVerifyMode"],
                                        dr["dwInOUTMode"], dr["dwWorkCode"], 
                                        movDate, idEmp, name });
                                }
                                catch (Exception ex)
                                {
                                    // Only the failing row is skipped; the loop goes on with the
                                    // next log row.
                                    AccessUtils.AccessUtils.Log.Error("Error on sync DeviceLogsSynchronize!", ex);
                                }
                            }
                        }
                    }
                }
            }
            return dtNewMovs;
        }
        /// <summary>
        /// Creates the seven-column schema used by GetNewMovsOnly: the enroll number, verify mode
        /// and in/out mode as int, the work code as string, the date as DateTime, then the employee
        /// id and name as strings.
        /// </summary>
        private DataTable BuildDtNewMovs()
        {
            DataTable dtM = new DataTable();
            dtM.Columns.Clear();
            dtM.Columns.Add("dwEnrollNumber", typeof(int));
            dtM.Columns.Add("dwVerifyMode", typeof(int));
            dtM.Columns.Add("dwInOUTMode", typeof(int));
            dtM.Columns.Add("dwWorkCode", typeof(string));
            dtM.Columns.Add("dwDate", typeof(DateTime));
            dtM.Columns.Add("idEmployee", typeof(string));
            dtM.Columns.Add("nameEmployee", typeof(string));
            return dtM;
        }

        /* POS */
        public void SyncPOSUsers()
        {
            // POS user sync is delegated entirely to the POS entity; exceptions are not caught
            // here.
            POS pos = new POS();
            pos.SyncUsers();
        }

        public void CleanDailyVisitorsTickets()
        {
            try
            {
                // Deletes the visitors' print tickets through the Visitors entity; errors are
                // logged and not rethrown.
                Visitors vis = new Visitors();
                vis.DeleteVisitorsPrintTickets();
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        public void CheckAccessZoneCapacity()
        {
            try
            {
                Zones zone = new Zones();
                // Each enabled access zone is checked by the device manager, which is given an
                // empty first argument and the zone id.
                DataTable dt = zone.GetAllAccessZonesEnabled();
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Zones are checked one after another; an exception in one zone ends the
                        // loop for the remaining zones.
                        _deviceManager.CheckAccessZoneCapacity("", dt.Rows[i]["idAccessZones"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        #region Restart Devices
        /// <summary>
        /// Restart all devices
        /// </summary>
        public void RestartDevices()
        {
            try
            {
                // Each device is handled by its mode: enabled direct devices are restarted over
                // the connection, enabled ADMS devices get a queued restart command, and all
                // others are only logged.
                foreach (string key in _deviceManager.DeviceList.Keys)
                {
                    string deviceId = key;
                    DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[deviceId];

                    // Disabled devices, whether ADMS or not, fall to the last branch and are only
                    // logged.
                    if (dev.IsAdms == false && dev.Enable)
                    {
                        if (!dev.Connected)
                        {
                            AccessUtils.AccessUtils.Log.Debug(String.Format("Device not connected, try to connect to restart: {0}", dev.Name));
                            // If the connection attempt fails, the device reaches the "not
                            // connected" branch below and is not restarted.
                            dev.ConnectEthernet();
                        }

                        if (dev.Connected)
                        {
                            // send restart
                            bool result = dev.Restart();
                            // The Restart result is only logged; the disconnect, wait and
                            // reconnect below run whether or not it succeeded.
                            AccessUtils.AccessUtils.Log.Debug(String.Format("Result of RestartDevices {0}: {1}", dev.Name, result));

                            // wait a time for device restart and then connect
                            dev.Disconnect();

                            // wait 30 seconds becouse the devices take time to restart
                            System.Threading.Thread.Sleep(30000);
                            
                            // Sleep blocks the calling thread for 30 seconds per restarted device,
                            // so with four connected devices the loop takes at least two minutes;
                            // if called on the form's thread, the timer cannot tick meanwhile.
                            dev.ConnectEthernet();
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug(String.Format("Device not connected to restart: {0}", dev.Name));
                        }
                    }
                    else if (dev.IsAdms && dev.Enable)
                    {
                        AccessUtils.AccessUtils.Log.Debug(String.Format("Device in mode ADMS, create command to execute: {0}", dev.Name));

                        // create command to execute. Device will get
                        AccessLogic.AllAuxTables commands = new AccessLogic.AllAuxTables();
                        // An ADMS device is not contacted here; the restart is stored as a command
                        // row for the device to pick up.
                        commands.CreateCommand(dev.IdDevice, Oids.oidCommandsRestart, "", Oids.oidUsers, "Reiniciar terminal");
                    }
                    else
                    {
                        // Reached for any device that is not enabled, ADMS or not.
                        AccessUtils.AccessUtils.Log.Debug(String.Format("Device not enabled to restart: {0}", dev.Name));
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("RestartDevices " + ex);
            }
        }
        #endregion

        /// <summary>
        /// Takes pending commands from the auxiliary tables and runs them one at a time against the
        /// device manager. Each command is stamped before it runs and then written back with result
        /// 1 or 0, the error text and an empty response; one exception stops the batch.
        /// </summary>
        public void CheckCommands()
        {
            try
            {
                // The flag lives on AccessLogic.Parameters and is shared process-wide, so a second
                // call while a batch is running does nothing.
                if (!AccessLogic.Parameters.isProccessingCommands)
                {
                    AccessLogic.AllAuxTables auxTables = new AccessLogic.AllAuxTables();
                    // The flag is set only after commands are found, so a call that finds no
                    // commands never sets or clears it.
                    DataTable dtCommands = auxTables.GetCommands(8, default(DateTime), default(DateTime), "", "", false);
                    if (dtCommands != null && dtCommands.Rows.Count > 0)
                    {
                        AccessLogic.Parameters.isProccessingCommands = true;
                        for (int i = 0; i < dtCommands.Rows.Count; i++)
                        {
                            // get commands
                            string idCommand = dtCommands.Rows[i]["idCommandsDevices"].ToString();
                            string idDevice = dtCommands.Rows[i]["idDevices"].ToString();
                            string idCommandTipe = dtCommands.Rows[i]["idCommandsDevicesType"].ToString();
                            string command = dtCommands.Rows[i]["command"].ToString();

                            // Every branch starts from result 0; it becomes 1 only where the
                            // branch sets it, and a type that matches no branch is written back
                            // with 0.
                            int result = 0;
                            string error = "";
                            string response = "";                            

                            // set command
                            auxTables.UpdateCommandUpdatedAt(idCommand);
                                                        
                            // The command row is stamped before it runs, so a command that throws
                            // keeps its stamp but never gets the UpdateCommand write at the end of
                            // the loop.
                            if (idCommandTipe == Oids.oidCommandsConnect)
                            {
                                #region oidCommandsConnect
                                // command to connect device
                                error = _deviceManager.ConnectDevice(idDevice, false);
                                // Connect reports 1 whatever happens; any failure shows only in
                                // the error string that ConnectDevice returns.
                                result = 1;
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsDeleteAdministrators)
                            {
                                #region oidCommandsDeleteAdministrators
                                // command to delete administrators in devices
                                if (_deviceManager.DeleteAdmin(idDevice, out error))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsDeleteEvents)
                            {
                                #region oidCommandsDeleteEvents
                                // command to delete devices events (inbio)
                                if (_deviceManager.DeleteInbioDeviceEvents(idDevice, command, out error))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsDeleteMovements)
                            {
                                #region oidCommandsDeleteMovements
                                // command to delete devices movements
                                if (_deviceManager.DelLog(idDevice, out error))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsDeleteMulticard)
                            {
                                #region oidCommandsDeleteMulticard
                                // command to delete devices multicard (inbio)
                                if (_deviceManager.DeleteInbioMultiCard(idDevice, command))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsDeleteUsers)
                            {
                                #region oidCommandsDeleteUsers
                                // command to delete devices users selected
                                int enrollNumber = Convert.ToInt32(command);
                                // A command value of 0 is ignored and left at result 0;
                                // non-numeric text makes Convert.ToInt32 throw, which ends the
                                // batch.
                                if (enrollNumber != 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("DeleteUsers: deviceID: " + idDevice + ", enrollNumber: " + enrollNumber);
                                    
                                    if (_deviceManager.DeleteUsers(idDevice, enrollNumber, out error))
                                    {
                                        result = 1;
                                    }
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsDisconnect)
                            {
                                #region oidCommandsDisconnect
                                // command to disconnect from device
                                _deviceManager.DisconnectDevice(idDevice, out error);
                                // Disconnect, like Connect, always reports 1 and leaves any
                                // failure in error.
                                result = 1;                                                                
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsEnrollUsers)
                            {
                                #region oidCommandsEnrollUsers
                                // command to enroll users
                                byte[] image = _deviceManager.StartEnroll(idDevice);
                                // The command text must be a number; non-numeric text throws here
                                // and ends the batch.
                                int number = Convert.ToInt32(command);
                                result = 1;
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsGetMovements)
                            {
                                #region oidCommandsGetMovements
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsGetStatus)
                            {
                                #region oidCommandsGetStatus
                                // Nada a fazer no momento
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsGetUsers)
                            {
                                #region oidCommandsGetUsers
                                
                                // The expected format is doorsInBio|deleteUsers|manageUsersInDb,
                                // for example "3|true|false". The two flags must be "true" or
                                // "false" text, and fewer than three fields throws.
                                string[] parameters = command.Split('|');

                                int doorsInBio = Convert.ToInt32(parameters[0]);
                                bool deleteUsers = Convert.ToBoolean(parameters[1]);
                                bool manageUsersInDb = Convert.ToBoolean(parameters[2]);

                                bool usersRead = false;

                                // command to get devices users
                                DataTable dtDev = _deviceManager.GetUsersOnDevice(idDevice, doorsInBio, out usersRead);

                                AccessUtils.AccessUtils.Log.Debug("GetUsersOnDevice, finish");
                                
                                // When the device read fails, result stays 0 and nothing is
                                // imported or deleted in the database.
                                if (usersRead)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("import users to database");

                                    result = 1;

                                    // The device object supplies the integration and
                                    // card-conversion flags and the device type for every row
                                    // imported below.
                                    DeviceConnection dev = (DeviceConnection)_deviceManager.DeviceList[idDevice];
                                    
                                    Devices devSql = new Devices();
                                    Employees emp = new Employees();
                                    AccessLogic.AccessEntities.Visitors vis = new Visitors();
                                    // Existing access users are read once before the loop, so a
                                    // number first added during this loop is still absent from the
                                    // table, and a second row with the same number is treated as
                                    // new again.
                                    Hashtable htEmplyees = emp.GetExistentAccessUsers(true);

                                    // bool need manage users in device                                             
                                    if (deleteUsers)
                                    {
                                        // delete all users from device
                                        devSql.DeleteAllUsersInDevice(idDevice);
                                    }

                                    // Each device row is reduced to flags and template tables,
                                    // optionally has its card converted, and is then saved either
                                    // as full employee or visitor data or only as a device link.
                                    for (int j = 0; j < dtDev.Rows.Count; j++)
                                    {
                                        int number = Convert.ToInt32(dtDev.Rows[j]["dwEnrollNumber"]);
                                        string name = dtDev.Rows[j]["name"].ToString();
                                        string password = dtDev.Rows[j]["password"].ToString();
                                        int privilege = Convert.ToInt32(dtDev.Rows[j]["privilege"]);
                                        int customID = 0;
                                        try
                                        {
                                            // A missing or non-numeric customID becomes 0 rather
                                            // than stopping the import.
                                            customID = Convert.ToInt32(dtDev.Rows[j]["customID"]);
                                        }
                                        catch
                                        {
                                            customID = 0;
                                        }
                                        string card = dtDev.Rows[j]["card"].ToString();
                                        bool hasCard = false;
                                        // An empty card, "-1" and "0" all mean the user has no
                                        // card.
                                        if (card != string.Empty && card != "-1" && card != "0")
                                        {
                                            hasCard = true;
                                        }
                                        bool enabled = Convert.ToBoolean(dtDev.Rows[j]["enabled"]);

                                        // fingerprints
                                        bool hasFinger = FingerPrints.HasValidFingerPrints((DataTable)dtDev.Rows[j]["fingers"]);
                                        // When there are no valid fingerprints, an empty table is
                                        // passed on instead of the device's table.
                                        DataTable dtFingers = new DataTable();
                                        if (hasFinger)
                                            dtFingers = (DataTable)dtDev.Rows[j]["fingers"];

                                        // faces
                                        bool hasFace = false;
                                        DataTable dtFaces = new DataTable();
                                        try
                                        {
                                            // A face counts only when the first face row has a
                                            // tmpLength above 0; a missing column, a failed cast
                                            // or a null all give hasFace false with an empty
                                            // table.
                                            dtFaces = (DataTable)dtDev.Rows[j]["faces"];
                                            if (dtFaces != null && dtFaces.Rows.Count > 0)
                                            {
                                                int tmpLength = 0;
                                                try
                                                {
                                                    tmpLength = Convert.ToInt32(dtFaces.Rows[0]["tmpLength"]);
                                                }
                                                catch { }
                                                if (tmpLength > 0)
                                                {
                                                    hasFace = true;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            hasFace = false;
                                            dtFaces = new DataTable();
                                        }

                                        string numberIntegration = "";
                                        try
                                        {
                                            if (dev.IsIntegrated && dev.NeedCardConversion)
                                            {
                                                numberIntegration = card;
                                                // The card is parsed as a decimal Int64, written in
                                                // hex, cut to its last six hex digits and parsed
                                                // back. For example "305419896" is 12345678 in hex,
                                                // is cut to 345678, and becomes "3430008".
                                                string hexValue = Int64.Parse(card).ToString("X");
                                                if (hexValue.Length > 6)
                                                {
                                                    // Six hex digits hold at most FFFFFF, so the
                                                    // converted card is never above 16777215.
                                                    hexValue = hexValue.Substring(hexValue.Length - 6);
                                                }
                                                // numberIntegration keeps the card as read, while
                                                // card now holds the converted value; if parsing
                                                // fails, the catch leaves card unchanged but
                                                // numberIntegration already holds it.
                                                card = Int32.Parse(hexValue, System.Globalization.NumberStyles.HexNumber).ToString();
                                                
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }

                                        // palms
                                        bool hasPalm = false;
                                        DataTable dtPalm = new DataTable();
                                        try
                                        {
                                            // Palm templates follow the same rule as faces: the
                                            // first row's tmpLength must be above 0.
                                            dtPalm = (DataTable)dtDev.Rows[j]["palm"];
                                            if (dtPalm != null && dtPalm.Rows.Count > 0)
                                            {
                                                int tmpLength = 0;
                                                try
                                                {
                                                    tmpLength = Convert.ToInt32(dtPalm.Rows[0]["tmpLength"]);
                                                }
                                                catch { }
                                                if (tmpLength > 0)
                                                {
                                                    hasPalm = true;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            hasPalm = false;
                                            dtPalm = new DataTable();
                                        }

                                        // bool need manage users in device
                                        if (manageUsersInDb)
                                        {
                                            #region Gerir Users

                                            // update or insert new data                                                
                                            if (!htEmplyees.ContainsKey(number))
                                            {
                                                // A number not yet among the access users is created
                                                // as an employee unless it already belongs to a
                                                // visitor.
                                                if (!vis.IsVisitor(number))
                                                {
                                                    // add new employee to database
                                                    bool addResult = AddNewEmployeeData(number, name, password, hasFinger, hasCard, dtFingers, card, Devices.GetDeviceType(dev.DeviceType), idDevice, enabled, customID, hasFace, dtFaces, numberIntegration, doorsInBio, privilege, hasPalm);
                                                    // An audit line is written only when the helper
                                                    // reports success.
                                                    if (addResult == true)
                                                    {
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, String.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}", ""), name, dev.Name), _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                                else
                                                {
                                                    // add new visitors to database
                                                    bool addResult = AddNewVisitorData(number, name, password, hasFinger, hasCard, dtFingers, card, Devices.GetDeviceType(dev.DeviceType), idDevice, enabled, hasFace, dtFaces, doorsInBio, privilege, hasPalm);
                                                    if (addResult == true)
                                                    {
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, String.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}", ""), name, dev.Name), _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // update user data
                                                if (!vis.IsVisitor(number))
                                                {
                                                    // The employee id is looked up by number and passed
                                                    // to the update helper together with the templates
                                                    // and card read from the device.
                                                    string idEmployee = emp.GetIdEmployee(number, true);
                                                    bool updateResult = UpdateEmployeeIDData(idEmployee, password, hasFinger, hasCard, dtFingers, card, Devices.GetDeviceType(dev.DeviceType), idDevice, customID, hasFace, dtFaces, numberIntegration, doorsInBio, privilege, hasPalm, number);
                                                    if (updateResult == true)
                                                    {
                                                        _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, String.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}", ""), name, dev.Name), _acTrack.Users.IdUser, "");
                                                    }
                                                }
                                                else
                                                {
                                                    // A visitor is updated only when its data loads for
                                                    // the number; otherwise the row is skipped without a
                                                    // log line.
                                                    if (vis.LoadVisitorData(number))
                                                    {
                                                        bool updateResult = UpdateVisitorIDData(vis.IdVisitors, password, hasFinger, hasCard, dtFingers, card, Devices.GetDeviceType(dev.DeviceType), idDevice, hasFace, dtFaces, doorsInBio, privilege, hasPalm, number);
                                                        if (updateResult == true)
                                                        {
                                                            _acTrack.addSystemAudit(Oids.oidSystemAuditTypeAction, String.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}", ""), name, dev.Name), _acTrack.Users.IdUser, "");
                                                        }
                                                    }                                                    
                                                }
                                            }
                                            #endregion
                                        }
                                        else
                                        {
                                            #region Não gerir users
                                            // only add user to device                                                
                                            Devices devices = new Devices();

                                            // Without database management, no employee or visitor
                                            // record is created or changed; only the rows linking
                                            // users to this device are written.
                                            if (!htEmplyees.ContainsKey(number))
                                            {
                                                if (!vis.IsVisitor(number))
                                                {
                                                    // Unknown numbers are linked with the device number
                                                    // and the flags read, with the user marked active.
                                                    devices.AddUserToDevice(idDevice, Oids.oidEmployee, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFinger), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
                                                }
                                                else
                                                {
                                                    devices.AddVisitorToDevice(Oids.oidVisitors, idDevice, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFinger), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
                                                }
                                            }
                                            else
                                            {
                                                if (!vis.IsVisitor(number))
                                                {
                                                    // remove from device
                                                    string idEmployee = emp.GetIdEmployee(number, true);
                                                    // The old link is removed only when an employee id
                                                    // was found, and the link is added again afterwards.
                                                    if (idEmployee != "-1")
                                                    {
                                                        devices.DelUserInDevice(idDevice, idEmployee);
                                                    }
                                                    devices.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFinger), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
                                                }
                                                else
                                                {
                                                    // remove from device
                                                    if (vis.LoadVisitorData(number))
                                                    {
                                                        // The visitor's link to this device is deleted and
                                                        // added again, so the stored flags follow what the
                                                        // device holds now.
                                                        devices.DelVisitorInDevice(vis.IdVisitors, idDevice);
                                                        devices.AddVisitorToDevice(vis.IdVisitors, idDevice, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFinger), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
                                                    }
                                                }
                                            }
                                            #endregion
                                        }
                                    }
                                }
                                
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsGrantAccess)
                            {
                                #region oidCommandsGrantAccess
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsReadCard)
                            {
                                #region oidCommandsReadCard
                                
                                // Read commands report 1 once the call returns; the text they
                                // return is not written back as the response.
                                string dataBuffer = _deviceManager.ReadCard(idDevice);
                                result = 1;
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsReadConfig)
                            {
                                #region oidCommandsReadConfig

                                string dataBuffer = _deviceManager.ReadConfig(idDevice);
                                result = 1;
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsReadSystemInfo)
                            {
                                #region oidCommandsReadSystemInfo

                                string dataBuffer = _deviceManager.ReadSystemInfo(idDevice);
                                result = 1;
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSendUser)
                            {
                                #region oidCommandsSendUser
                                try
                                {
                                    // The expected format is
                                    // enrollNumber|hasPassword|hasCard|hasFinger|hasFace|hasPalm|accessGroup|customID|enabled,
                                    // for example "1234|true|true|false|false|false|1|0|true".
                                    // This branch has its own try, so bad input leaves result 0
                                    // and the batch goes on.
                                    string[] parameters = command.Split('|');

                                    int enrollNumber = Convert.ToInt32(parameters[0]);
                                    bool hasPassword = Convert.ToBoolean(parameters[1]);
                                    bool hasCard = Convert.ToBoolean(parameters[2]);
                                    bool hasFinger = Convert.ToBoolean(parameters[3]);
                                    bool hasFace = Convert.ToBoolean(parameters[4]);
                                    bool hasPalm = Convert.ToBoolean(parameters[5]);
                                    int AccessGroup = Convert.ToInt32(parameters[6]);
                                    int customID = Convert.ToInt32(parameters[7]);
                                    bool enabled = Convert.ToBoolean(parameters[8]);

                                    if (enrollNumber != 0)
                                    {
                                        bool ok = false;
                                        // Access group 99 sends the number as a visitor; any other
                                        // group sends it as an employee.
                                        if (AccessGroup == 99)
                                        {
                                            ok = _deviceManager.SetVisitorDevice(idDevice, enrollNumber, hasPassword, hasCard, hasFinger, hasFace, hasPalm, AccessGroup, customID, enabled);
                                        }
                                        else
                                        {
                                            ok = _deviceManager.SetUserDevice(idDevice, enrollNumber, hasPassword, hasCard, hasFinger, hasFace, hasPalm, AccessGroup, customID, enabled);
                                        }
                                        if (ok == true)
                                        {
                                            result = 1;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Parse errors and device errors are logged here, and the
                                    // command is still written back below with result 0.
                                    AccessUtils.AccessUtils.Log.Error("Error send user to device!", ex);
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetAccessTime)
                            {
                                #region oidCommandsSetAccessTime
                                // command to set access time
                                DateTime firstTimeSlotStart;
                                DateTime firstTimeSlotEnd;
                                DateTime secondTimeSlotStart;
                                DateTime secondTimeSlotEnd;
                                DateTime threeTimeSlotStart;
                                DateTime threeTimeSlotEnd;
                                // GetTimePeriods parses the command text into three start and end
                                // pairs, which are passed on in the same order.
                                DevicesSchedules.GetTimePeriods(command, out firstTimeSlotStart, out firstTimeSlotEnd, out secondTimeSlotStart, out secondTimeSlotEnd, out threeTimeSlotStart, out threeTimeSlotEnd);
                                _deviceManager.SetAccessTime(idDevice, firstTimeSlotStart, firstTimeSlotEnd, secondTimeSlotStart, secondTimeSlotEnd, threeTimeSlotStart, threeTimeSlotEnd);
                                // Set access time reports 1 without checking what SetAccessTime
                                // did.
                                result = 1;
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetClockTime)
                            {
                                #region oidCommandsSetClockTime
                                // command to set devices hour
                                if (_deviceManager.SetDeviceTime(idDevice))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetDeviceSchedule)
                            {
                                #region oidCommandsSetDeviceSchedule
                                // Nova tabela horarios
                                if (_deviceManager.ChangeDeviceTimezone(idDevice, command))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetEvents)
                            {
                                #region oidCommandsSetEvents
                                // command to set devices events (inbio)
                                if (_deviceManager.AddInbioDeviceEvents(idDevice, command))
                                {                                    
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetInbioData)
                            {
                                #region oidCommandsSetInbioData
                                // command to set devices inbio data
                                string[] commandSplitted = command.Split('|');

                                // Expects six fields:
                                // enrollNumber|doorID|inOutDoor|inOutEgress|inOutType|extOutType.
                                // Fewer fields throw IndexOutOfRangeException and end the batch.
                                int enrollNumber = Convert.ToInt32(commandSplitted[0]);
                                string doorID = commandSplitted[1];
                                string inOutDoor = commandSplitted[2];
                                string inOutEgress = commandSplitted[3];
                                string inOutType = commandSplitted[4];
                                string extOutType = commandSplitted[5];

                                // An empty inOutDoor skips the device call and leaves result 0.
                                if (inOutDoor != "")
                                {
                                    string error2 = "";
                                    bool ok = _deviceManager.AddInbioData(idDevice, enrollNumber, doorID, inOutDoor, inOutEgress, inOutType, out error2);
                                    AccessUtils.AccessUtils.Log.Debug("result of set " + inOutDoor + "inbio data: " + error2);
                                    if (ok)
                                    {
                                        result = 1;
                                    }
                                }
                                #endregion                                
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetMulticard)
                            {
                                #region oidCommandsSetMulticard
                                // command to set devices inbio multicard                                
                                string[] commandSplitted = command.Split('|');
                                // Expects seven fields:
                                // inOutDoor|inOutEgress|inOutType|extOutType|workcode|workcodeFunction|usersInGroup;
                                // fewer fields end the batch.
                                string inOutDoor = commandSplitted[0];
                                string inOutEgress = commandSplitted[1];
                                string inOutType = commandSplitted[2];
                                string extOutType = commandSplitted[3];
                                string workcode = commandSplitted[4];
                                string workcodeFunction = commandSplitted[5];
                                string usersInGroup = commandSplitted[6];
                                
                                if (_deviceManager.AddInbioMultiCard(idDevice, inOutDoor, inOutEgress, inOutType, extOutType, workcode, workcodeFunction, usersInGroup, out error))
                                {
                                    result = 1;
                                }                                
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetParameters)
                            {
                                #region oidCommandsSetParameters
                                // command to set devices inbio parameters
                                if (_deviceManager.ChangeInbioDeviceParameters(idDevice, command))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetSchedule)
                            {
                                #region oidCommandsSetSchedule
                                // define new schedule
                                if (_deviceManager.SetSchedule(idDevice, command))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetSystemInfo)
                            {
                                #region oidCommandsSetSystemInfo
                                // command to set devices system info
                                if (_deviceManager.SetSystemInfo(idDevice, command))
                                {
                                    result = 1;
                                }
                                #endregion
                            }
                            else if (idCommandTipe == Oids.oidCommandsSetUserSchedule)
                            {
                                #region oidCommandsSetUserSchedule
                                // comando para definir escolas do utilizador

                                string[] commandSplitted = command.Split('|');
                                // Expects idEmployee|idSchedule; SetUserSchedule returns the ids
                                // of the devices it could not update.
                                string idEmpoyee = commandSplitted[0];
                                string idSchedule = commandSplitted[1];                                

                                List<string> notUpdatedDev = _deviceManager.SetUserSchedule(idEmpoyee, idSchedule);
                                foreach (string idDeviceNotUpdated in notUpdatedDev)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("SetUserSchedule, device not updated: " + idDeviceNotUpdated);
                                }

                                // Result is 1 even when some devices were not updated; those are
                                // visible only in the debug log.
                                result = 1;
                                #endregion
                            }
                            
                            // set command response
                            auxTables.UpdateCommand(idCommand, result, error, response);
                        }

                        // Cleared after a full batch, and also in the catch below, so one failing
                        // command does not block later calls.
                        AccessLogic.Parameters.isProccessingCommands = false;
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("CheckCommands " + ex);
                AccessLogic.Parameters.isProccessingCommands = false;
            }
        }
                
        /// <summary>
        /// Creates an employee from device data and then stores its fingerprints, card and faces
        /// and links it to the device. Returns false only when the employee could not be created;
        /// failures in the later steps are not reported through the return value, and exceptions
        /// propagate.
        /// </summary>
        private bool AddNewEmployeeData(int number, string name, string password, bool hasFingerPrint, bool hasCard, DataTable dtFingers,
            string cardData, Devices.DeviceType devType, string idDevice, bool enable, int rfidCustomID, bool hasFace, object faceData, string numberIntegration, int doorsInBio, int privilege, bool hasPalm)
        {            
            DataTable dtFace = new DataTable();
            Employees emps = new Employees();
            Cards cards = new Cards();
            FingerPrints fp = new FingerPrints();
            Faces fcs = new Faces();            

            ArrayList arrLfps = new ArrayList();
            ArrayList arrLFaces = new ArrayList();

            // adiciona funcionario
            string newID = emps.AddOrUpdateEmployee(number, name, 0, DateTime.Now.AddYears(-20),
                                Oids.oidDepartment, "-1", "-1", DateTime.Now, Oids.oidCity, "-1", Oids.oidCountry,
                                DateTime.Now, Oids.oidNationality, string.Empty, string.Empty, string.Empty,
                                Oids.oidCity, Oids.oidCountry, string.Empty,
                                string.Empty, string.Empty, string.Empty, string.Empty,
                                password, string.Empty, string.Empty, string.Empty, string.Empty,
                                string.Empty, string.Empty, enable, string.Empty, "-1", true,
                                "-1", string.Empty, enable, DateTime.Now, false, false);

            // AddOrUpdateEmployee reports failure through the codes "-1" to "-7"; any other text
            // is taken as the new employee id.
            if (newID != "-1" && newID != "-2" && newID != "-3" && newID != "-4" && newID != "-5" && newID != "-6" && newID != "-7")
            {
                // fingerPrints
                if (hasFingerPrint)
                {
                    // The list is built from the device's template table for the device type; when
                    // it is empty, existing fingerprints are kept.
                    arrLfps = fp.BuildFingerPrintsList(newID, dtFingers, devType);
                    if (arrLfps.Count > 0)
                    {
                        // oid type of finger prints
                        var fingerPrintType = Devices.GetFingerPrintType(devType);
                        var typeFingerPrint = Oids.oidFingerPrintTypeZK;
                        // Fingerprint families other than Anviz and Suprema, and any unmatched
                        // value, keep the ZK type oid set just above.
                        switch (fingerPrintType)
                        {
                            case FingerPrints.FPrintType.Anviz:
                                typeFingerPrint = Oids.oidFingerPrintTypeAnviz;
                                break;
                            case FingerPrints.FPrintType.Suprema:
                                typeFingerPrint = Oids.oidFingerPrintTypeSuprema;
                                break;
                            case FingerPrints.FPrintType.ZK:
                                typeFingerPrint = Oids.oidFingerPrintTypeZK;
                                break;
                        }

                        // Only the employee's fingerprints of this type are deleted before the new
                        // ones are inserted, so templates of other device families are kept.
                        fp.DelAllEmployeeFingerPrint(newID, typeFingerPrint);

                        for (int i = 0; i < arrLfps.Count; i++)
                            ((FingerPrints)arrLfps[i]).AddFingerPrintToDB();

                    }
                }
                // cards
                if (hasCard)
                {
                    // The employee's existing RFID cards are deleted first, so the card from the
                    // device becomes their only card.
                    emps.DelAllEmployeeRfidCards(newID);
                    DataTable dtEmp = emps.GetEmployee(newID, false);
                    // The number is read back from the stored employee rather than taken from the
                    // argument, and is used as the card's owner.
                    int storedNumber = Convert.ToInt32(dtEmp.Rows[0]["number"].ToString());
                    String idDeviceType = getidDeviceType(devType);
                    cards.AddRFID_Card(storedNumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
                }

                // faces
                if (hasFace)
                {
                    // A null face table is replaced with an empty one, which builds an empty list
                    // and leaves stored faces untouched.
                    if (faceData == null)
                        dtFace = new DataTable();
                    else
                        dtFace = (DataTable)faceData;
                    
                    arrLFaces = fcs.BuildFaceList(newID, dtFace, devType);
                    if (arrLFaces.Count > 0)
                    {
                        fcs.DelAllEmployeeFace(newID);

                        for (int i = 0; i < arrLFaces.Count; i++)
                        {
                            ((Faces)arrLFaces[i]).AddFaceToDB();
                        }
                    }
                }

                // associar ao terminal
                Devices devices = new Devices();
                // The link is stored with the user marked active, and the password flag is 1 only
                // when the password text is not empty.
                devices.AddUserToDevice(idDevice, newID, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Creates a visitor from device data, then stores fingerprints, a card requisition and
        /// faces and links the visitor to the device. Returns false only when AddOrUpdateVisitor
        /// returns "-1".
        /// </summary>
        private bool AddNewVisitorData(int number, string name, string password, bool hasFingerPrint, bool hasCard, object fingerData,
            string cardData, Devices.DeviceType devType, string idDevice, bool enable, bool hasFace, object faceData, int doorsInBio, int privilege, bool hasPalm)
        {
            DataTable dtFinger = new DataTable();
            Visitors vis = new Visitors();
            Cards cards = new Cards();
            FingerPrints fp = new FingerPrints();
            ArrayList arrLfps = new ArrayList();

            DataTable dtFace = new DataTable();
            Faces fcs = new Faces();
            ArrayList arrLFaces = new ArrayList();

            // adiciona visitante 
            string newID = vis.AddOrUpdateVisitor(number, name, string.Empty, string.Empty, Oids.oidDocuments, 
                                    string.Empty, string.Empty, string.Empty, enable, true, _acTrack.Users.IdUser, true, 0, "-1",
                                    Oids.oidCardProfile, 0, DateTime.Now.AddDays(-1), "", "", "", "", "",
                                    "", "", "", "", "", DateTime.Now, "", "", "", "", "",
                                    "", "", "", DateTime.Now, DateTime.Now, DateTime.Now, "", false, false);

            // Only "-1" is tested here, unlike the employee helper, which checks seven failure
            // codes.
            if (newID != "-1")
            {
                //  fingerprints
                if (hasFingerPrint)
                {
                    if (fingerData == null)
                        dtFinger = new DataTable();
                    else
                        dtFinger = (DataTable)fingerData;

                    // Visitor fingerprints are added without first deleting older ones.
                    arrLfps = fp.BuildFingerPrintsList(newID, dtFinger, devType);

                    for (int i = 0; i < arrLfps.Count; i++)
                        ((FingerPrints)arrLfps[i]).AddVisitorFingerPrintToDB();
                }

                // cards
                if (hasCard)
                {
                    CardRequisition cardReq = new CardRequisition();                    
                    String idDeviceType = getidDeviceType(devType);
                    // The card is stored as a requisition dated now that expires five years later,
                    // with the same card value in both card arguments.
                    cardReq.AddVisitorRFIDcardRequisition(cardData, DateTime.Now, newID, idDeviceType, cardData, 0, DateTime.Now.AddYears(5));
                }

                // faces
                if (hasFace)
                {
                    if (faceData == null)
                        dtFace = new DataTable();
                    else
                        dtFace = (DataTable)faceData;

                    arrLFaces = fcs.BuildFaceList(newID, dtFace, devType);
                    if (arrLFaces.Count > 0)
                    {
                        fcs.DelAllEmployeeFace(newID);

                        for (int i = 0; i < arrLFaces.Count; i++)
                        {
                            ((Faces)arrLFaces[i]).AddFaceToDB();
                        }
                    }
                }

                // associar ao terminal
                Devices devices = new Devices();
                // The link uses vis.IdVisitors and takes its active flag from the enable argument,
                // where the employee helpers pass true.
                devices.AddVisitorToDevice(vis.IdVisitors, idDevice, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(enable), number);                

                return true;                
            }
            else
                return false;            
        }
        
        /// <summary>
        /// Updates an existing employee from device data: password, fingerprints of this device's
        /// family, RFID card and faces, then adds the device link. It returns true whenever it
        /// reaches the end; exceptions propagate to the caller.
        /// </summary>
        private bool UpdateEmployeeIDData(string idEmployee, string password, bool hasFingerPrint, bool hasCard, object fingerData,
            string cardData, Devices.DeviceType devType, string idDevice, int rfidCustomID, bool hasFace, object faceData, string numberIntegration, int doorsInBio, int privilege, bool hasPalm, int number)
        {
            Employees emps = new Employees();
            emps.UpdateEmployeePassword(idEmployee, password);

            DataTable dtFinger = new DataTable();
            FingerPrints fp = new FingerPrints();
            ArrayList arrLfps = new ArrayList();

            Cards cards = new Cards();

            DataTable dtFace = new DataTable();
            Faces fcs = new Faces();
            ArrayList arrLFaces = new ArrayList();

            emps.UpdateEmployeePassword(idEmployee, password);
            
            // fingerPrints
            if (hasFingerPrint)
            {
                if (fingerData == null)
                    dtFinger = new DataTable();
                else
                    dtFinger = (DataTable)fingerData;

                // oid type of finger prints
                var fingerPrintType = Devices.GetFingerPrintType(devType);
                // Same type mapping as in AddNewEmployeeData: Anviz and Suprema get their own
                // oids, anything else the ZK oid.
                var typeFingerPrint = Oids.oidFingerPrintTypeZK;
                switch (fingerPrintType)
                {
                    case FingerPrints.FPrintType.Anviz:
                        typeFingerPrint = Oids.oidFingerPrintTypeAnviz;
                        break;
                    case FingerPrints.FPrintType.Suprema:
                        typeFingerPrint = Oids.oidFingerPrintTypeSuprema;
                        break;
                    case FingerPrints.FPrintType.ZK:
                        typeFingerPrint = Oids.oidFingerPrintTypeZK;
                        break;
                }

                // Here the old fingerprints of this type are deleted before the list is built, so
                // an empty device table removes them without adding any.
                fp.DelAllEmployeeFingerPrint(idEmployee, typeFingerPrint);
                arrLfps = fp.BuildFingerPrintsList(idEmployee, dtFinger, devType);
                for (int i = 0; i < arrLfps.Count; i++)
                    ((FingerPrints)arrLfps[i]).AddFingerPrintToDB();
            }

            // cards
            if (hasCard)
            {
                // As when adding, all RFID cards are replaced by the card read from the device.
                emps.DelAllEmployeeRfidCards(idEmployee);
                DataTable dtEmp = emps.GetEmployee(idEmployee, false);
                int storedNumber = Convert.ToInt32(dtEmp.Rows[0]["number"].ToString());
                String idDeviceType = getidDeviceType(devType);
                cards.AddRFID_Card(storedNumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
            }

            // faces
            if (hasFace)
            {
                if (faceData == null)
                    dtFace = new DataTable();
                else
                    dtFace = (DataTable)faceData;

                arrLFaces = fcs.BuildFaceList(idEmployee, dtFace, devType);
                if (arrLFaces.Count > 0)
                {
                    fcs.DelAllEmployeeFace(idEmployee);

                    for (int i = 0; i < arrLFaces.Count; i++)
                    {
                        ((Faces)arrLFaces[i]).AddFaceToDB();
                        
                    }
                }
            }

            // associar ao terminal
            Devices devices = new Devices();            
            // The link is added without deleting an existing one first; the visitor update helper
            // below deletes it first.
            devices.AddUserToDevice(idDevice, idEmployee, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
            
            return true;
        }

        /// <summary>
        /// Updates an existing visitor from device data: password, fingerprints, card requisition
        /// with account charging, and faces, then replaces the device link. Returns true whenever
        /// it reaches the end.
        /// </summary>
        private bool UpdateVisitorIDData(string idVisitor, string password, bool hasFingerPrint, bool hasCard, object fingerData,
            string cardData, Devices.DeviceType devType, string idDevice, bool hasFace, object faceData, int doorsInBio, int privilege, bool hasPalm, int number)
        {
            DataTable dtFinger = new DataTable();
            ArrayList arrLfps = new ArrayList();
            FingerPrints fp = new FingerPrints();
            Visitors vis = new Visitors();

            DataTable dtFace = new DataTable();
            Faces fcs = new Faces();
            ArrayList arrLFaces = new ArrayList();

            // update password                                            
            vis.UpdateVisitor(idVisitor, password);

            // fingerPrints
            if (hasFingerPrint)
            {
                if (fingerData == null)
                    dtFinger = new DataTable();
                else
                    dtFinger = (DataTable)fingerData;

                // oid type of finger prints
                var fingerPrintType = Devices.GetFingerPrintType(devType);
                var typeFingerPrint = Oids.oidFingerPrintTypeZK;
                switch (fingerPrintType)
                {
                    case FingerPrints.FPrintType.Anviz:
                        typeFingerPrint = Oids.oidFingerPrintTypeAnviz;
                        break;
                    case FingerPrints.FPrintType.Suprema:
                        typeFingerPrint = Oids.oidFingerPrintTypeSuprema;
                        break;
                    case FingerPrints.FPrintType.ZK:
                        typeFingerPrint = Oids.oidFingerPrintTypeZK;
                        break;
                }

                // Visitor fingerprints of this type are deleted before the new list is built, as
                // in the employee update.
                fp.DelVisitorFingerPrint(idVisitor, typeFingerPrint);
                arrLfps = fp.BuildFingerPrintsList(idVisitor, dtFinger, devType);
                for (int i = 0; i < arrLfps.Count; i++)
                    ((FingerPrints)arrLfps[i]).AddVisitorFingerPrintToDB();
            }

            // Cards
            if (hasCard)
            {
                // Request card...
                CardRequisition cardReq = new CardRequisition();
                // When the card read differs from the visitor's current card, every unreturned
                // visitor card row is offered to ReturnCard with this visitor, which returns only
                // this visitor's own requisitions, before the new requisition is made.
                if (vis.VisitorAlreadyHasCard(idVisitor) != cardData)
                {
                    // return unreturned cards
                    Cards cards = new Cards();
                    DataTable dtUnreturned = cardReq.GetAllVisitorsUnreturnedCard();
                    if (dtUnreturned != null && dtUnreturned.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtUnreturned.Rows)
                        {
                            string cardNumber = dr["cardNumber"].ToString();
                            string idVisitorCardRequisition = dr["idVisitorCardRequisition"].ToString();
                            cards.ReturnCard(new ArrayList(), cardNumber, idVisitor, idVisitorCardRequisition);
                        }
                    }
                }

                Acounts acoun = new Acounts();
                // Loads the visitor's current account, whose credit and debit are used to charge
                // the new card below.
                acoun.GetVisitorCurrentAcount(idVisitor);

                String idDeviceType = getidDeviceType(devType);
                // A new requisition is created for the card read, even when it equals the
                // visitor's current card; it expires five years from now.
                String idVisitorCardRequisirion = cardReq.AddVisitorRFIDcardRequisition(cardData, DateTime.Now, idVisitor, idDeviceType, cardData, 0, DateTime.Now.AddYears(5));

                if (idVisitorCardRequisirion != "-1")
                {
                    cardReq.UpdateVisitorRfidCardRequisiton(idVisitorCardRequisirion, idVisitor);
                    // Each step runs only when the previous one succeeds: charge the card with the
                    // account's credit and debit, close that account, then open a new account for
                    // the visitor with zero amounts.
                    if (cardReq.ChargeVisitorCard(acoun.Credit, acoun.Debit, idVisitorCardRequisirion))
                        if (acoun.CloseCurrentAcount(idVisitor))
                            acoun.AddAcount(idVisitor, 0, 0, string.Empty, DateTime.Now);
                }
            }

            // faces
            if (hasFace)
            {
                if (faceData == null)
                    dtFace = new DataTable();
                else
                    dtFace = (DataTable)faceData;

                arrLFaces = fcs.BuildFaceList(idVisitor, dtFace, devType);
                if (arrLFaces.Count > 0)
                {
                    fcs.DelAllEmployeeFace(idVisitor);

                    for (int i = 0; i < arrLFaces.Count; i++)
                    {
                        ((Faces)arrLFaces[i]).AddFaceToDB();                        
                    }
                }
            }

            // associar ao terminal
            Devices devices = new Devices();
            // The visitor's link to the device is deleted before it is added again, so the stored
            // flags match the device's current data.
            devices.DelVisitorInDevice(idVisitor, idDevice);
            devices.AddVisitorToDevice(idVisitor, idDevice, doorsInBio, privilege, password != "" ? 1 : 0, Convert.ToInt32(hasCard),
                Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(true), number);
            return true;
        }

        /// <summary>
        /// Get Oid from DeviceType
        /// </summary>
        /// <param name="devType"></param>
        /// <returns></returns>
        private string getidDeviceType(Devices.DeviceType devType)
        {
            // Device types with no case below, and Terminal, return this generic device type oid.
            String idDeviceType = Oids.oidDevicesType;
            switch (devType)
            {
                case Devices.DeviceType.Anviz:
                    idDeviceType = Oids.oidDevicesTypeAnviz;
                    break;
                case Devices.DeviceType.AnvizT50:
                    idDeviceType = Oids.oidDevicesTypeAnvizT50;
                    break;
                case Devices.DeviceType.AnvizUSB:
                    idDeviceType = Oids.oidDevicesTypeAnvizUSB;
                    break;
                case Devices.DeviceType.T58:
                    idDeviceType = Oids.oidDevicesTypeT58;
                    break;
                case Devices.DeviceType.GPRS:
                    idDeviceType = Oids.oidDevicesTypeGPRS;
                    break;
                case Devices.DeviceType.ZKiClock:
                    idDeviceType = Oids.oidDevicesTypeZKiClock;
                    break;
                case Devices.DeviceType.Ingecom:
                    idDeviceType = Oids.oidDevicesTypeIngecom;
                    break;
                case Devices.DeviceType.Kimaldi:
                    idDeviceType = Oids.oidDevicesTypeKimaldi;
                    break;
                case Devices.DeviceType.KimaldiBiomax2:
                    idDeviceType = Oids.oidDevicesTypeKimaldiBiomax2;
                    break;
                case Devices.DeviceType.MarkTrace:
                    idDeviceType = Oids.oidDevicesTypeMarkTraceNew;
                    break;
                case Devices.DeviceType.TimeTrackMobile:
                    idDeviceType = Oids.oidDevicesTypeTimeTrackMobile;
                    break;
                case Devices.DeviceType.ProMagUSB:
                    idDeviceType = Oids.oidDevicesTypePromagUSB;
                    break;
                case Devices.DeviceType.SupremaBiostation:
                    idDeviceType = Oids.oidDevicesTypeSupremaBiostation;
                    break;
                case Devices.DeviceType.SupremaBiolite:
                    idDeviceType = Oids.oidDevicesTypeSupremaBiolite;
                    break;
                case Devices.DeviceType.SupremaUSB:
                    idDeviceType = Oids.oidDevicesTypeSupremaUSB;	
                    break;
                case Devices.DeviceType.SupremaBioEntry:
                    idDeviceType = Oids.oidDevicesTypeSupremaBioEntry;
                    break;
                case Devices.DeviceType.SupremaBiostation2:
                    idDeviceType = Oids.oidDevicesTypeSupremaBiostation2;
                    break;
                case Devices.DeviceType.SupremaBioEntryW:
                    idDeviceType = Oids.oidDevicesTypeSupremaBioEntryW;
                    break;
                case Devices.DeviceType.SupremaDStation:
                    idDeviceType = Oids.oidDevicesTypeSupremaDStation;
                    break;
                case Devices.DeviceType.SupremaFacestation:
                    idDeviceType = Oids.oidDevicesTypeSupremaFacestation;
                    break;
                case Devices.DeviceType.SupremaXPass:
                    idDeviceType = Oids.oidDevicesTypeSupremaXPass;
                    break;
                case Devices.DeviceType.SupremaXPassSlim:
                    idDeviceType = Oids.oidDevicesTypeSupremaXPassSlim;
                    break;
                case Devices.DeviceType.SupremaXStation:
                    idDeviceType = Oids.oidDevicesTypeSupremaXStation;
                    break;
                case Devices.DeviceType.T53:
                    idDeviceType = Oids.oidDevicesTypeT53;
                    break;
                case Devices.DeviceType.TA50:
                    idDeviceType = Oids.oidDevicesTypeTA50;
                    break;
                case Devices.DeviceType.Terminal:
                    idDeviceType = Oids.oidDevicesType;
                    break;
                case Devices.DeviceType.ZKBio:
                    idDeviceType = Oids.oidDevicesTypeZKBio;
                    break;
                case Devices.DeviceType.ZKRFID:
                    idDeviceType = Oids.oidDevicesTypeZKRFID;
                    break;
                case Devices.DeviceType.ZKBioRFID:
                    idDeviceType = Oids.oidDevicesTypeZKBioRFID;
                    break;
                case Devices.DeviceType.ZKUSBv9:
                    idDeviceType = Oids.oidDevicesTypeZKUSBv9;
                    break;
                case Devices.DeviceType.ZKUSBv10:
                    idDeviceType = Oids.oidDevicesTypeZKUSBv10;
                    break;
                case Devices.DeviceType.ZKC3:
                    idDeviceType = Oids.oidDevicesTypeZKC3;
                    break;
                case Devices.DeviceType.ZKiFace:
                    idDeviceType = Oids.oidDevicesTypeZKiFace;
                    break;
                case Devices.DeviceType.ZKInbio:
                    idDeviceType = Oids.oidDevicesTypeZKInbio;
                    break;
                case Devices.DeviceType.ZKWorkCode:
                    idDeviceType = Oids.oidDevicesTypeZKWorkCode;
                    break;
                case Devices.DeviceType.SupremaBioStation3:
                    // SupremaBioStation3 maps to the Suprema2 oid; every other case uses the oid
                    // that matches its own name.
                    idDeviceType = Oids.oidDevicesTypeSuprema2;
                    break;
            }

            return idDeviceType;            
        }

        /// <summary>
        /// Runs pending grant-access commands; each command's text is the grant parameter and each
        /// handled command is written back with result 1. The static flag keeps calls from
        /// overlapping.
        /// </summary>
        public void CheckGrant()
        {
            if (!isProccesingGrant)
            {
                // The flag is set before any database access and cleared after the catch, so it is
                // cleared both after a normal run and after an error.
                isProccesingGrant = true;

                try
                {
                    AccessLogic.AllAuxTables auxTables = new AccessLogic.AllAuxTables();
                    // Unlike CheckCommands, rows are not stamped before they run, and the grant
                    // result is not checked before result 1 is written.
                    DataTable dtCommands = auxTables.GetCommands(1, default(DateTime), default(DateTime), "", "", false);
                    if (dtCommands != null && dtCommands.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtCommands.Rows.Count; i++)
                        {
                            // get commands
                            string idCommand = dtCommands.Rows[i]["idCommandsDevices"].ToString();
                            string idDevice = dtCommands.Rows[i]["idDevices"].ToString();
                            string command = dtCommands.Rows[i]["command"].ToString();
                            // Non-numeric command text throws here; that command and the ones
                            // after it stay pending until a later call.
                            int accesGrantParameter = Convert.ToInt32(command);

                            // grant access
                            _deviceManager.GrantAccessDevice(idDevice, accesGrantParameter);

                            // set command response
                            auxTables.UpdateCommand(idCommand, 1, "", "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("CheckGrant " + ex);
                }

                // This line is reached whether or not an exception was caught, because the catch
                // does not rethrow.
                isProccesingGrant = false;
            }
        }

        public void CheckDevices()
        {
            // Checking device state is delegated entirely to the device manager.
            _deviceManager.CheckDevices();
        }

        public void CloseAndClean()
        {
            // Cleanup of the push server is delegated to the device definitions held by _acTrack.
            _acTrack.Devs.CleanPushServer();
        }
    }    
}
