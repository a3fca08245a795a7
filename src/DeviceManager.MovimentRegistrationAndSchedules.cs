/*
 * Handles one access event per call and the terminal commands of the device manager.
 * RegisterProcessedEmployeeMoviment skips duplicate logs, checks parking-lot occupancy and the
 * employee's access rules, then updates gates, occupancy, panels and door relays and builds the
 * OnlineMoviments_SC handed back through its out parameter. RegisterEmployeeMoviment and
 * RegisterVisitorMoviment derive a granted or denied event, either from the door's own movement
 * type or from the device schedule, and store the movement. The public commands find the
 * connection in _deviceList or _acTrack.Devs.AllDevices, mostly refresh the last-communication
 * record before talking to a connected terminal, and report through a bool, a status text or a
 * broadcast StatusDevice_SC. Timezone and user writes disable the terminal for the duration of the
 * write and enable it again afterwards.
 */
using System;
using System.Collections;
using DeviceConnections;
using AccessLogic;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using System.Data;
using System.Reflection;
using System.Timers;
using AccessUtils;
using log4net;
using System.IO.Ports;
using TCP_Messages;
using TCP_Messages.ServerToClientMessages;
using AccessLogic.AccessCore;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region Private methods


        /// <summary>
        /// Save Online Movement
        /// </summary>
        /// <param name="enrollNumber"> Movment</param>
        /// <param name="movimentDate">Movement Date</param>
        /// <param name="idDevice">Device </param>
        /// <param name="verifyMethod">move type</param>
        /// <param name="accessDoor">access door</param>
        /// <param name="accessDoneByDoor">Direction</param>
        /// <param name="objEmp">Employee object </param>
        /// <param name="objDevice">Device object </param>
        /// <param name="deviceName">device name </param>
        /// <param name="mustOpenCloseDoor">Can Open Door? </param>
        /// <param name="mustCheckAccessSchedules">Schedules Access</param>
        /// <param name="commonIdDevice">IdDevice</param>
        /// <param name="playSirene">Sound</param>
        /// <param name="sirenePlay">Sirene Player</param>
        /// <param name="doorID">door identification</param>
        private void RegisterProcessedEmployeeMoviment(out OnlineMoviments_SC message, int enrollNumber, DateTime movimentDate, string idDevice, int verifyMethod, Doors accessDoor, bool accessDoneByDoor, Employees objEmp, DeviceConnection objDevice, string deviceName, bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay, int doorID, int tnaEvent, int eventType, int attState, string workCode)
        {
            // Only the method name is logged, at debug level, so the trace shows entry without the
            // event's parameters.
            AccessUtils.AccessUtils.Log.Debug(MethodInfo.GetCurrentMethod().Name);

            // This instance serves only the duplicate check; the type, direction and info that go
            // into the message are read from objEmp.EmpMoviments, not from this object.
            EmployeeMoviments empMoviments = new EmployeeMoviments();
            // The out parameter gets a default instance first, so the caller receives this object
            // when the log is a duplicate or when an exception is caught before the full message
            // is built.
            message = new OnlineMoviments_SC();

            try
            {

                // A repeated enroll number with the same date is only logged as a warning: no
                // access check, relay action, gate update or occupancy change follows, and message
                // stays the default instance.
                if (empMoviments.IsDuplicatedMovimentLog(enrollNumber, movimentDate))
                {
                    AccessUtils.AccessUtils.Log.Warn("Employee nr : " + enrollNumber + " Moviment ignored ! moviment date : " + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                {

                    // hasEmployeeAccess starts true, so the HasEmployeeAccess call below runs on
                    // every non-duplicate event; hasParkingLotsAccess stays true on any device
                    // that is not a parking-lot controller.
                    bool hasEmployeeAccess = true;
                    // Created for every event, but only loaded, checked and changed when the
                    // device is a parking-lot controller.
                    ParkingLots objParkingLots = new ParkingLots();
                    bool hasParkingLotsAccess = true;

                    if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                    {
                        // The lot is loaded by device and then loaded again by the id held in
                        // _in_Out_Sequence.PLotSensors; the second load's result decides whether
                        // the limits are applied.
                        objParkingLots.LoadParkingLotsDataByDevice(idDevice);
                        // The employee's group is read so that group "02" can be exempted from
                        // both limits.
                        string employeeGroup = objEmp.GetEmployeeGroupFromNumber(enrollNumber);
                        bool parkingLotsDataLoaded = objParkingLots.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots);

                        // If the second load fails, neither limit is applied and
                        // hasParkingLotsAccess stays true.
                        if (parkingLotsDataLoaded)
                        {
                            // Entry is refused when occupancy has reached the capacity.
                            // Group "02" (visitors) skips both limits.
                            if (objParkingLots.ActualOcupation >= objParkingLots.MaxCapacity
                                && accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry
                                && employeeGroup != "02") //visitors
                            {
                                // Example: MaxCapacity 50 and ActualOcupation 50 on an entry door
                                // set the flag to false; at 49 the entry passes this check.
                                AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + objParkingLots.ActualOcupation + " ==" + objParkingLots.MaxCapacity);
                                hasParkingLotsAccess = false;
                            }

                            // The exit check mirrors the entry one: an exit while the count is 0
                            // sets the flag to false. The flag is not final by itself; it is
                            // passed into HasEmployeeAccess, which produces the result used from
                            // here on.
                            if (objParkingLots.ActualOcupation == 0
                                && accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit
                                && employeeGroup != "02") //visitors
                            {
                                AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + objParkingLots.ActualOcupation + " == 0");
                                hasParkingLotsAccess = false;
                            }
                        }
                    }


                    if (hasEmployeeAccess)
                    {
                        // The final decision comes from Employees.HasEmployeeAccess, which
                        // receives the holiday, vacation and absence switches, both tolerances,
                        // the schedule switch, the parking-lot result and the event fields; the
                        // trailing false is passed as is.
                        hasEmployeeAccess = objEmp.HasEmployeeAccess(
                            enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor,
                            _acTrack.Param.AllowAccessOnHolidays,
                            _acTrack.Param.AllowAccessOnVacations,
                            _acTrack.Param.AllowAccessOnAbsences,
                            accessDoneByDoor,
                            _acTrack.Param.ToleranceEntry,
                            _acTrack.Param.ToleranceOut,
                            mustCheckAccessSchedules,
                            hasParkingLotsAccess,
                            doorID, tnaEvent, eventType, attState, workCode, false);
                    }


                    if (hasEmployeeAccess) //employee has access 
                    {
                        // On a grant, the first gate row linked to the device gets its last-open
                        // time set to the current time; a device without a gate row, or a null
                        // table, is skipped.
                        Gates objGates = new Gates();
                        DataTable dt = objGates.GetGatesDetailsByDevice(idDevice);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            objGates.UpdateGatesLastOpen(dt.Rows[0]["idGates"].ToString(), DateTime.Now);
                        }
                    }


                    // The siren is tried only for a granted exit on a parking-lot controller while
                    // the ParkingLotManager parameter is on; the device's digital-input entry is
                    // looked up by idDevice.
                    if (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit
                        && _acTrack.Param.ParkingLotManager
                        && Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice)
                        && hasEmployeeAccess)
                    {
                        TryPlaySirene(idDevice, _deviceDigitalInputs[idDevice]);
                    }



                    // Relays are driven only when mustOpenCloseDoor is set and the terminal is
                    // neither of the two excluded TimeTrackDevicesType values; otherwise the
                    // decision reaches the caller only through the message.
                    if (mustOpenCloseDoor && objDevice.TimeTrackDeviceType != DeviceConnection.TimeTrackDevicesType.HoneywellPW6K1IC && objDevice.TimeTrackDeviceType != DeviceConnection.TimeTrackDevicesType.HoneywellIII)
                    {
                        if (hasEmployeeAccess)
                        {
                            // Occupancy is changed only after a grant and only on a parking-lot
                            // controller, so a denied event leaves the count as loaded.
                            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
                            {
                                // The group is looked up again here; objParkingLots still holds
                                // the count loaded above, and the change is made from that value.
                                string employeeGroup = objEmp.GetEmployeeGroupFromNumber(enrollNumber);

                                if (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry
                                    && hasEmployeeAccess != false
                                    && employeeGroup != "02") // visitors
                                {
                                    // The count is incremented, persisted, broadcast through
                                    // broadcastTCPMessage and shown on the panels, in that order.
                                    // Example: 10 of 50 becomes 11, and ParkingLotCount_SC carries
                                    // the lot id, 50 and 11.
                                    objParkingLots.IncrementActualOcupation();
                                    objParkingLots.UpdateActualOcupation();
                                    ParkingLotCount_SC parkingLotOcupation = new ParkingLotCount_SC(objParkingLots.IdParkingLots,
                                        objParkingLots.MaxCapacity, objParkingLots.ActualOcupation);

                                    broadcastTCPMessage(parkingLotOcupation.GetByteListFromObject());
                                    UpdatePanelsText(idDevice, commonIdDevice, objParkingLots);
                                }
                                else if (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit
                                    && hasEmployeeAccess != false
                                    && employeeGroup != "02") //visitors
                                {
                                    // Exit mirrors entry: 11 of 50 becomes 10, is persisted,
                                    // broadcast and sent to the panels; group "02" again leaves
                                    // the count unchanged.
                                    objParkingLots.DecrementActualOcupation();
                                    objParkingLots.UpdateActualOcupation();

                                    ParkingLotCount_SC parkingLotOcupation = new ParkingLotCount_SC(objParkingLots.IdParkingLots,
                                        objParkingLots.MaxCapacity, objParkingLots.ActualOcupation);

                                    broadcastTCPMessage(parkingLotOcupation.GetByteListFromObject());
                                    UpdatePanelsText(idDevice, commonIdDevice, objParkingLots);
                                }
                            }

                            AccessUtils.AccessUtils.Log.Debug("Employee nr : " + enrollNumber + " Access GRANTED ");
                            // GrantAccess receives the door's relay number, whether the device is
                            // set for manual closing in DtDevices, and -1 passed as is.
                            _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("Employee nr : " + enrollNumber + " Access DENIED ");
                            // A denial drives the door's deny relay rather than its open relay.
                            _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                        }
                    }

                    // The full message replaces the default one; the date is formatted as
                    // yyyy-MM-dd HH:mm:ss, and the name, movement type, direction and info text
                    // come from objEmp and objEmp.EmpMoviments.
                    message = new OnlineMoviments_SC(
                                                movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                enrollNumber.ToString(),
                                                objEmp.Name,
                                                Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                                                deviceName,
                                                accessDoor.DoorName,
                                                Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                                                objEmp.EmpMoviments.InfoString,
                                                objEmp.EmpMoviments.MovimentType.ToString(),
                                                accessDoor.IdDoor
                                                );
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed; message keeps whatever was last assigned,
                // and relay, gate or occupancy changes that already ran stay in place.
                AccessUtils.AccessUtils.Log.Error("Error RegisterProcessedEmployeeMoviment: " + ex.Message, ex);
            }
        }


        ///<summary>
        /// Register moviment from visitor
        /// </summary>
        /// <param name="objVisitor">Visitor object</param>
        /// <param name="date">Moviment date</param>
        /// <param name="enrollNumber">Visitor number</param>
        /// <param name="idDevice">Device</param>
        /// <param name="accessDoor">Door access</param>
        /// <param name="verifyMethod">Moviment type</param>
        /// <param name="cardNumber">Id card</param>
        /// <param name="doorID">Door identification</param>
        private void RegisterVisitorMoviment(Visitors objVisitor, DateTime date, int enrollNumber, string idDevice, Doors accessDoor, int verifyMethod, string cardNumber, int doorID)
        {
            // VisitorMovs is reset at the start, and movEvent and movEventInfo start as a plain
            // grant; the branches below overwrite both before they are stored.
            objVisitor.VisitorMovs = new VisitorMoviments();
            String movEvent = Oids.oidMovimentsTypeAccessGranted;
            String movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.Granted);

            //Verifica se os visitantes existem
            if (!objVisitor.LoadVisitorData(enrollNumber))
            {
                // An unknown visitor number gets a VisitorMoviments with the id "1", the
                // AccessGranted type and the VisitorNotIdentify text, but on this path neither
                // AddMovimentsVisitorLogs nor AddMoveDB is called.
                objVisitor.VisitorMovs = new VisitorMoviments("1", date.Day, date.Month, date.Year, date, Oids.oidMovimentsTypeAccessGranted,
                                                                idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotIdentify), accessDoor,
                                                                accessDoor.DoorMovimentType, cardNumber, doorID);
                // The warning carries the number, device and door so the unidentified event can
                // still be traced in the log.
                AccessUtils.AccessUtils.Log.Warn("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not identify: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
            else
            {
                //verifica se está noutro porta diferente de DenyAccess
                if (accessDoor.MovimentType == "-1")
                {
                    // A door whose MovimentType is "-1" has no fixed result, so the device
                    // schedule decides; IsMovementInSchedule replaces sch with the schedule found
                    // for the date, whose hour interval is later appended to the info text.
                    DevicesSchedules sch = new DevicesSchedules();
                    bool isInSchedule = sch.IsMovementInSchedule(idDevice, date, out sch);

                    //esta dentro de um plano de trabalho  deste tipo
                    if (objVisitor.AllowAcess && isInSchedule)
                    {
                        // Example: AllowAcess true and a date inside the schedule give a grant
                        // with the GrantedInSchedule text plus the interval; AllowAcess true
                        // outside the schedule gives a denial with VisitorAccessDeniedOffSchedule.
                        movEvent = Oids.oidMovimentsTypeAccessGranted;
                        movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.GrantedInSchedule)
                                                + sch.GetStringHourInterval();
                    }
                    else //Nao esta dentro de um plano de trabalho  deste tipo
                    {
                        movEvent = Oids.oidMovimentsTypeAccessDenied;


                        // When the visitor is not allowed and is also off schedule, the
                        // AllowAccessFalse text is used, so the flag reason takes precedence.
                        if (!objVisitor.AllowAcess)
                        {
                            movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AllowAccessFalse);
                        }
                        else
                        {
                            movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorAccessDeniedOffSchedule);
                        }

                    }
                }
                else //se estiver numa porta que nao seja -1 ou seja usa uma porta definida numa relação
                {
                    // A door bound through a relation carries its own result: the grant oid grants
                    // with the Granted text, and any other value denies with the NotIdentify text.
                    if (accessDoor.MovimentType == Oids.oidMovimentsTypeAccessGranted)
                    {
                        movEvent = Oids.oidMovimentsTypeAccessGranted;
                        movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.Granted);
                    }
                    else //caso a porta diga access denied
                    {
                        movEvent = Oids.oidMovimentsTypeAccessDenied;
                        movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentify);
                    }

                }

                // The raw log is written first, with the verify method, door and card; VisitorMovs
                // is then rebuilt with the derived event and stored with AddMoveDB(false). Both
                // steps run for granted and denied outcomes alike.
                objVisitor.VisitorMovs.AddMovimentsVisitorLogs(objVisitor.IdVisitors, date, date.Day, date.Month, date.Year, verifyMethod, idDevice,
                                                        accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString(), cardNumber);
                objVisitor.VisitorMovs = new VisitorMoviments(objVisitor.IdVisitors, date.Day, date.Month, date.Year, date, movEvent,
                                                                idDevice, string.Empty, false, movEventInfo, accessDoor,
                                                                accessDoor.DoorMovimentType, cardNumber, doorID);
                objVisitor.VisitorMovs.AddMoveDB(false);
                // Logged at info level for every identified visitor, after the database write,
                // whatever the outcome.
                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not active: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
        }


        /// <summary>
        /// Register moviment from employee
        /// </summary>
        /// <param name="objEmp">Employee object</param>
        /// <param name="enrollNumber">Employee number</param>
        /// <param name="movimentDate">Movement Date</param>
        /// <param name="idDevice">Device </param>
        /// <param name="accessDoor">access door</param>
        /// <param name="verifyMethod">move type</param>
        /// <param name="doorID">door identification</param>
        private void RegisterEmployeeMoviment(Employees objEmp, int enrollNumber, DateTime movimentDate, string idDevice, Doors accessDoor, int verifyMethod, int doorID, int eventType, string workCode)
        {
            // Only the method name is logged, at debug level.
            AccessUtils.AccessUtils.Log.Debug(MethodInfo.GetCurrentMethod().Name);
            // EmpMoviments is reset and the event starts as a plain grant; the same pattern as the
            // visitor path, with device-level flags added later.
            objEmp.EmpMoviments = new EmployeeMoviments();
            String movEvent = Oids.oidMovimentsTypeAccessGranted;
            String movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.Granted);
            // An unknown number is recorded in EmpMoviments under the fixed id literal, with the
            // AccessGranted type, the EmployeeNotIdentify text and the two device flags as false
            // and true, but nothing is written to the database on this path.
            if (!objEmp.LoadEmployeeData(enrollNumber))
            {
                objEmp.EmpMoviments = new EmployeeMoviments("2f890c23-f934-4b95-ad6d-8a7cbda52b22", movimentDate.Day, movimentDate.Month,
                                                                movimentDate.Year, movimentDate,
                                                                Oids.oidMovimentsTypeAccessGranted,
                                                                idDevice, string.Empty, false,
                                                                Moviments.GetMovInfoString(Moviments.MovInfoString.EmployeeNotIdentify), accessDoor,
                                                                accessDoor.DoorMovimentType, doorID, false, true, eventType, workCode);
                AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : Employee nr " + enrollNumber + " is not identify :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
            else
            {
                //verifica se está noutro porta diferente de DenyAccess
                if (accessDoor.MovimentType == "-1")
                {
                    // As in the visitor path, a door with MovimentType "-1" defers to the device
                    // schedule, and sch is replaced by the schedule found for the date.
                    DevicesSchedules sch = new DevicesSchedules();
                    bool isInSchedule = sch.IsMovementInSchedule(idDevice, movimentDate, out sch);

                    //esta dentro de um plano de trabalho  deste tipo
                    if (objEmp.HasAccess && isInSchedule)
                    {
                        // Example: HasAccess true and a date inside the schedule grant with the
                        // GrantedInSchedule text followed by the schedule's hour interval.
                        movEvent = Oids.oidMovimentsTypeAccessGranted;
                        movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.GrantedInSchedule)
                                                + sch.GetStringHourInterval();
                    }
                    else //Nao esta dentro de um plano de trabalho  deste tipo
                    {
                        movEvent = Oids.oidMovimentsTypeAccessDenied;
                        // Unlike the visitor path, a missing access flag is reported with the
                        // NotIdentify text. When the else-if is reached, HasAccess is true and the
                        // outer condition failed, so isInSchedule is false and the off-schedule
                        // text is used.
                        if (!objEmp.HasAccess)
                        {
                            movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentify);
                        }
                        else if (!isInSchedule)
                        {
                            movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDeniedOffSchedule);
                        }
                    }
                }
                else //se estiver numa porta que nao seja -1 ou seja usa uma porta definida numa relação
                {
                    // A door bound through a relation carries its own result: the grant oid grants
                    // with the Granted text, and any other value denies with the NotIdentify text.
                    if (accessDoor.MovimentType == Oids.oidMovimentsTypeAccessGranted)
                    {
                        movEvent = Oids.oidMovimentsTypeAccessGranted;
                        movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.Granted);
                    }
                    else //caso a porta diga access denied
                    {
                        movEvent = Oids.oidMovimentsTypeAccessDenied;
                        movEventInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.NotIdentify);
                    }
                }

                // The raw log is written before the device flags are read and before the derived
                // movement is stored; unlike the visitor log, it carries no card number.
                objEmp.EmpMoviments.AddMovimentsLogs(objEmp.IdEmployees, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year, verifyMethod, idDevice,
                                                        accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString());


                // Defaults: an access movement but not a time movement. They hold when the device
                // row is missing, no door configuration matches doorID, or a flag cannot be read.
                bool accessInTimeDevice = false;
                bool accessInAccessDevice = true;

                // The device row is taken from the cached DtDevices table; Select takes a filter
                // expression, so the id is placed between quotes.
                DataRow[] rows = _acTrack.Devs.DtDevices.Select("idDevices = '" + idDevice + "'");
                if (rows != null && rows.Length > 0)
                {
                    // The two controller types listed here keep the flags per door in their
                    // configuration table; any other type reads isAccessDevice and isTimeDevice
                    // from the device row.
                    if (rows[0]["type"].ToString() == Oids.oidDevicesTypeZKInbio || rows[0]["type"].ToString() == Oids.oidDevicesTypeZKC3)
                    {
                        Devices devices = new Devices();
                        DataTable dtConfigurations = devices.getDevicesInbioConfigurations(idDevice);

                        if (dtConfigurations != null && dtConfigurations.Rows.Count > 0)
                        {
                            // Every row whose doorNumber equals doorID is applied in order, so
                            // with duplicate door numbers the last one wins, and values other than
                            // 0 or 1 leave a flag unchanged. Example: isTimeDoor 1 and
                            // isAccessDoor 0 give a time-only movement.
                            for (int j = 0; j < dtConfigurations.Rows.Count; j++)
                            {
                                if (doorID == Convert.ToInt32(dtConfigurations.Rows[j]["doorNumber"]))
                                {
                                    int isTimeDoor = Convert.ToInt32(dtConfigurations.Rows[j]["isTimeDoor"]);
                                    int isAccessDoor = Convert.ToInt32(dtConfigurations.Rows[j]["isAccessDoor"]);
                                    if (isTimeDoor == 0)
                                    {
                                        accessInTimeDevice = false;
                                    }
                                    else if (isTimeDoor == 1)
                                    {
                                        accessInTimeDevice = true;
                                    }

                                    if (isAccessDoor == 0)
                                    {
                                        accessInAccessDevice = false;
                                    }
                                    else if (isAccessDoor == 1)
                                    {
                                        accessInAccessDevice = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without a door configuration table the device-level columns are used
                            // instead; a DBNull or a non-boolean string makes Convert.ToBoolean
                            // throw, which leaves that flag at its default.
                            try
                            {
                                accessInAccessDevice = Convert.ToBoolean(rows[0]["isAccessDevice"]);
                            }
                            catch
                            {
                            }
                            try
                            {
                                accessInTimeDevice = Convert.ToBoolean(rows[0]["isTimeDevice"]);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        // Other device types use the same device-level columns, each read
                        // separately so that one unreadable column leaves only its own flag at the
                        // default.
                        try
                        {
                            accessInAccessDevice = Convert.ToBoolean(rows[0]["isAccessDevice"]);
                        }
                        catch
                        {
                        }

                        try
                        {
                            accessInTimeDevice = Convert.ToBoolean(rows[0]["isTimeDevice"]);
                        }
                        catch
                        {

                        }
                    }
                }


                // EmpMoviments is rebuilt with the derived event, the info text and both flags,
                // then stored with AddMoveDB. RegisterProcessedEmployeeMoviment reads its
                // message's type, direction and info from this same property.
                objEmp.EmpMoviments = new EmployeeMoviments(objEmp.IdEmployees, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate, movEvent,
                                                                idDevice, string.Empty, false, movEventInfo, accessDoor,
                                                                accessDoor.DoorMovimentType, doorID, accessInTimeDevice, accessInAccessDevice,eventType,workCode);
                objEmp.EmpMoviments.AddMoveDB();
                // Logged at info level for every identified employee, after the database write,
                // whatever the outcome.
                AccessUtils.AccessUtils.Log.Info("HasEmployeeAccess : Employee nr " + enrollNumber + " is not in door of device :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
            }
        }

        #endregion /Private methods


        #region Public methods


        /// <summary>
        /// Disconnect all devices
        /// </summary>
        public void DisconnectAllDevices()
        {
            // Every entry in _deviceList is disconnected, ADMS and unconnected terminals included;
            // Disconnect is not wrapped, so an exception from one entry ends the loop.
            foreach (DeviceConnection deviceCon in _deviceList.Values)
            {
                deviceCon.Disconnect();
            }
        }

        /// <summary>
        /// Connect device 
        /// </summary>
        /// <param name="idDevice">id device</param>
        /// <param name="sendMessage">if send messages</param>
        /// <returns></returns>
        public string ConnectDevice(string idDevice, bool sendMessage)
        {
            // The result is a status text for the caller rather than a bool; each branch returns
            // its own text, and an id missing from _deviceList is also logged as a warning.
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnection deviceCon = (DeviceConnection)_deviceList[idDevice];
                // ADMS terminals are never connected from here; the method returns their text
                // before any connection attempt.
                if (deviceCon.IsAdms)
                {
                    return "Terminal em modo ADMS";
                }

                if (deviceCon != null)
                {
                    //not connected then connect
                    if (!deviceCon.Connected)
                    {
                        bool conSucess = false;
                        // The one RS232 type connects over COM and starts real-time reads only
                        // when that succeeds; every other type initialises its SDK and then
                        // connects over Ethernet.
                        if (deviceCon.DeviceType != DeviceConnection.DevicesType.Suprema3000RS232)
                        {
                            deviceCon.InitSDK();
                            conSucess = deviceCon.ConnectEthernet();
                        }
                        else
                        {
                            conSucess = deviceCon.ConnectCOM();
                            if (conSucess)
                            {
                                deviceCon.StartRealTimeReads();
                            }
                        }

                        // A failed attempt broadcasts a StatusDevice_SC with false only when
                        // sendMessage is set; a successful one sends no status message and only
                        // updates the last-communication record.
                        if (!conSucess)
                        {
                            if (sendMessage)
                            {
                                StatusDevice_SC disconMsg = new StatusDevice_SC(deviceCon.IdDevice, false);
                                broadcastTCPMessage(disconMsg.GetByteListFromObject());
                            }
                            return "Erro na conexão ao terminal";
                        }
                        else
                        {
                            //update last communication
                            UpdateDeviceLastCommunication(idDevice);
                            return "Terminal conectado com sucesso";
                        }
                    }
                    else
                    {
                        // When the terminal is already connected, no reconnect is tried; with
                        // sendMessage a true status is broadcast again.
                        if (sendMessage)
                        {
                            StatusDevice_SC connMsg = new StatusDevice_SC(deviceCon.IdDevice, true);
                            broadcastTCPMessage(connMsg.GetByteListFromObject());
                        }
                        return "Terminal já se encontra conectado";
                    }
                }
                else
                {
                    // Reached when the id is present but its entry is null; the error is logged
                    // and a text is returned instead of throwing.
                    AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Connecting Device id : " + idDevice);
                    return "Não foi possível carregar as informações do terminal";
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Warn("TCP connect device -> _deviceList dont contain idDevice : " + idDevice);
                return "O terminal não foi encontrado na listagem";
            }
        }


        /// <summary>
        /// Set access time for device 
        /// </summary>
        /// <param name="idDevice">Device id</param>
        /// <param name="startTime1">Starttime 1</param>
        /// <param name="stopTime1">Stoptime 1</param>
        /// <param name="startTime2">Starttime 2</param>
        /// <param name="stopTime2">Starttime 2</param>
        /// <param name="startTime3">Starttime 3</param>
        /// <param name="stopTime3">Starttime 3</param>
        public void SetAccessTime(string idDevice, DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            // The entry is cast and null-checked, so a null entry or a disconnected terminal only
            // logs an error; the three start and stop pairs are passed to SetAccessPeriodOfTime
            // unchanged.
            DeviceConnection deviceCon = (DeviceConnection)_deviceList[idDevice];

            if (deviceCon != null && deviceCon.Connected)
            {
                //update last communication 
                UpdateDeviceLastCommunication(idDevice);
                deviceCon.SetAccessPeriodOfTime(startTime1, stopTime1, startTime2, stopTime2, startTime3, stopTime3);
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Setting access time for device id : " + idDevice);
            }
        }


        /// <summary>
        /// Set device time of a device specified by idDevice
        /// </summary>
        /// <param name="idDevice">Device id</param>
        /// <returns> Set device time success</returns>
        public bool SetDeviceTime(string idDevice)
        {
            // ADMS terminals report success without any call to the terminal.
            bool setDeviceTimeSuccess = false;
            DeviceConnection deviceCon = (DeviceConnection)_deviceList[idDevice];
            if (deviceCon != null && deviceCon.IsAdms)
            {
                return true;
            }

            if (deviceCon != null && deviceCon.Connected)
            {
                //update last communication 
                UpdateDeviceLastCommunication(idDevice);
                // Success is the terminal's own result; the 99 is passed as is, and a null or
                // disconnected connection leaves the result false.
                setDeviceTimeSuccess = deviceCon.SetDeviceTime(99);
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error Setting the device time in device : " + idDevice);
            }

            return setDeviceTimeSuccess;
        }


        /// <summary>
        /// Delete all logs and backup them
        /// </summary>
        /// <param name="idDevice">Device id</param>
        /// <param name="message">error message</param>
        /// <returns></returns>
        public bool DelLog(string idDevice, out string message)
        {
            // message stays empty on success and holds a status text on either failure, so callers
            // can show it without checking the bool first.
            message = "";

            bool delLogSucess = false;
            DeviceConnection deviceCon = (DeviceConnection)_deviceList[idDevice];
            if (deviceCon != null && deviceCon.Connected)
            {
                UpdateDeviceLastCommunication(idDevice);
                // ClearLog is called with false and the current time for both dates; the
                // last-communication record is updated before the call, whatever its result.
                delLogSucess = deviceCon.ClearLog(false, DateTime.Now, DateTime.Now);
                if (!delLogSucess)
                {
                    message = "Erro ao eliminar movimentos";
                }
            }
            else
            {
                AccessUtils.AccessUtils.Log.Error("Device Manager - > Error deleting the log in device : " + idDevice);
                message = "O terminal não se encontra conectado";
            }

            return delLogSucess;
        }

        /// <summary>
        /// Set Schedule from a device 
        /// </summary>
        /// <param name="idDevice">Device id</param>
        /// <param name="idTimezone">Timezone id</param>
        /// <returns></returns>
        public bool SetSchedule(string idDevice, string idTimezone)
        {
            // The result starts true, so a device that IsTimeZoneDevice rejects, or a disabled
            // one, reports success without any write; only an enabled but disconnected device or a
            // failed SetTZInfo returns false.
            bool setScheduleSuccess = true;

            AccessTimeZone accessTimeZone = new AccessTimeZone();
            // The timezone is loaded and converted to its per-day table before the device is
            // examined, so this work happens even when nothing is sent.
            accessTimeZone.LoadAccessTimeZone(idTimezone);
            Hashtable dayAccess = accessTimeZone.ConvertSchedulesCollection();

            // The connection comes from _acTrack.Devs.AllDevices here, not from _deviceList as in
            // the commands above.
            DeviceConnection deviceCon = (DeviceConnection)_acTrack.Devs.AllDevices[idDevice];
            if (_acTrack.Devs.IsTimeZoneDevice(deviceCon))
            {
                if (deviceCon.Enable && !deviceCon.Connected)
                {
                    setScheduleSuccess = false;
                }


                if (deviceCon.Enable && deviceCon.Connected)
                {
                    UpdateDeviceLastCommunication(idDevice);
                    if (deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedArmDP
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedArmLD
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone1BioEntry
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone10EntryPlus
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone5FacePass
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone6Bio1Plus
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone8Bio2RDPlus
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone3BioLite
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedBioStation2EFaceLDLite
                        || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone7Bio2Plus)
                    {
                        // Only the listed terminal types get InitSDK before the write; the others
                        // go straight to EnableDevice.
                        deviceCon.InitSDK();
                    }

                    // The terminal is disabled for the write and enabled again afterwards; a
                    // SetTZInfo that returns false still reaches the enable.
                    deviceCon.EnableDevice(false);
                    if (!deviceCon.SetTZInfo(accessTimeZone.NumberTimeZones, dayAccess))
                    {
                        setScheduleSuccess = false;
                    }
                    else
                    {
                        // Only a successful write records the association between the device and
                        // the timezone.
                        Devices devices = new Devices();
                        devices.AssociateDeviceTimeZone(deviceCon.IdDevice, accessTimeZone.IdTimeZones);
                    }
                    deviceCon.EnableDevice(true);
                }
            }

            return setScheduleSuccess;
        }


        /// <summary>
        /// Set user and his schedule on device specified by idDevice 
        /// </summary>
        /// <param name="idTimezone">timezone id </param>
        /// <param name="idEmployee">employee id</param>
        /// <param name="idDevice">id device</param>
        /// <returns></returns>
        private bool SetUserScheduleInDevice(string idTimezone, string idEmployee, string idDevice)
        {
            // The result starts true and is changed only by the terminal's own write, so an
            // unknown, non-timezone, disabled or disconnected device reports success without
            // writing anything.
            ArrayList dayAccess = new ArrayList();
            DeviceRestrictTimezone dRestrictTimezone = new DeviceRestrictTimezone();
            Visitors vis = new Visitors();
            bool setEmployeeInDeviceSuccess = true;

            if (_acTrack.Devs.AllDevices.ContainsKey(idDevice))
            {
                DeviceConnection deviceCon = (DeviceConnection)_acTrack.Devs.AllDevices[idDevice];
                if (_acTrack.Devs.IsTimeZoneDevice(deviceCon))
                {
                    if (deviceCon.Enable)
                    {
                        dayAccess.Clear();
                        // A restricting timezone set on the device takes precedence over the
                        // timezone passed in. "0" and "-1" from the lookup, like the all-zero id,
                        // mean "none set", as in SetUserSchedule.
                        string idDeviceRestrictTz = dRestrictTimezone.GetFirstDeviceRestrictTimezone(deviceCon.IdDevice);
                        AccessLogic.AccessEntities.AccessTimeZone accessTimeZone = new AccessLogic.AccessEntities.AccessTimeZone();
                        if (idDeviceRestrictTz != "00000000-0000-0000-0000-000000000000" && idDeviceRestrictTz != "0" && idDeviceRestrictTz != "-1")
                        {
                            accessTimeZone.LoadAccessTimeZone(idDeviceRestrictTz);
                        }
                        else
                        {
                            accessTimeZone.LoadAccessTimeZone(idTimezone);
                        }
                        // Only the chosen timezone's NumberTimeZones goes into dayAccess; this
                        // list is what both write paths below send or read.
                        dayAccess.Add(accessTimeZone.NumberTimeZones);

                        //preparing suprema devices for new timezone
                        if (deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedArmDP
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedArmLD
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone1BioEntry
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone10EntryPlus
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone5FacePass
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone6Bio1Plus
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone8Bio2RDPlus
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone3BioLite
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedBioStation2EFaceLDLite
                            || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone7Bio2Plus)
                        {
                            // The SDK is initialised for the listed types before the connection
                            // check, so it runs even when the terminal is not connected.
                            deviceCon.InitSDK();
                        }



                        if (deviceCon.Connected)
                        {
                            // The terminal is disabled while the user is written and enabled again
                            // afterwards, also when writing the user throws.
                            deviceCon.EnableDevice(false);
                            try
                            {
                                Employees emp = new Employees();
                                DataTable dtEmployee = emp.GetEmployee(idEmployee, false);

                                // Reads the first row without a check, so this throws if GetEmployee
                                // returns no row for idEmployee. The exception is not caught here; the
                                // terminal is enabled again by the finally block below.
                                int number = Convert.ToInt32(dtEmployee.Rows[0]["number"]);
                                string name = dtEmployee.Rows[0]["name"].ToString();
                                string passwd = (dtEmployee.Rows[0]["password"]).ToString();
                                int privilege = 0;
                                // privilege stays 0 for every user written here; card and customId
                                // stay 0 unless an active card is found below.
                                uint card = 0;
                                int customId = 0;
                                bool enable = Convert.ToBoolean(dtEmployee.Rows[0]["enable"]);
                                bool hasAcess = Convert.ToBoolean(dtEmployee.Rows[0]["hasAccess"]);

                                //it is an supman, update user with card and fingerprint info
                                if (deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedArmDP
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedArmLD
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone1BioEntry
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone10EntryPlus
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone5FacePass
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone6Bio1Plus
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone8Bio2RDPlus
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone3BioLite
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaIntegratedBioStation2EFaceLDLite
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaStandalone7Bio2Plus
                                    || deviceCon.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.HoneywellPW7K1IND2D)
                                {
                                    // Card data is taken only for the listed types; when
                                    // HasEmployeeActiveCard accepts the table, the number and
                                    // customID come from its first row.
                                    Cards cards = new Cards();
                                    DataTable dtcards = cards.GetEmployeeRFID_Card(idEmployee);

                                    if (dtcards != null && dtcards.Rows.Count > 0)
                                    {
                                        bool hasActiveCard = AccessUtils.AccessUtils.HasEmployeeActiveCard(dtcards);
                                        if (hasActiveCard)
                                        {
                                            card = Convert.ToUInt32(dtcards.Rows[0]["number"]);
                                            customId = Convert.ToInt32(dtcards.Rows[0]["customID"]);
                                        }
                                    }

                                    // A null fingerprint table is replaced by an empty one, so
                                    // GetFilteredFingerPrintsList always receives a table and the
                                    // user is written even without fingerprints.
                                    FingerPrints fingerPrints = new FingerPrints();
                                    DataTable dtfin = fingerPrints.GetEmployeeFingerPrint(idEmployee);
                                    if (dtfin == null)
                                    {
                                        dtfin = new DataTable();
                                    }

                                    ArrayList fingerPrintsList = fingerPrints.GetFilteredFingerPrintsList(dtfin, deviceCon.DeviceType, idEmployee);
                                    // A password that does not convert to an integer leaves
                                    // devPass at -1.
                                    int devPass = -1;
                                    try
                                    {
                                        devPass = Convert.ToInt32(passwd);
                                    }
                                    catch
                                    {
                                    }

                                    // With the InemConverter parameter on, employee numbers go
                                    // through ConvertInemToDeviceNumber before they are sent;
                                    // numbers that IsVisitor accepts are sent unchanged.
                                    if (_acTrack.Param.InemConverter && !vis.IsVisitor(number))
                                    {
                                        number = CommonMethods.ConvertInemToDeviceNumber(number);
                                    }

                                    // fingerPrintSize is passed with the list to
                                    // FingerprintsToBytes; the fingerprint count given to
                                    // SetCompleteUserInfo is the list's Count.
                                    int fingerPrintSize = 768;
                                    // dayAccess always holds exactly one entry, added above: the
                                    // number of the timezone.
                                    int tz = (int)dayAccess[0];

                                    // Example: a timezone number of 1 is sent as 255, while any
                                    // other number, such as 3, is sent unchanged.
                                    if (tz == 1) //timezone 1 no supman significa nunca acede
                                    {
                                        tz = 255;
                                    }

                                    // The complete user goes out in one call: number, name,
                                    // password, the hasAccess flag, privilege, card, fingerprints,
                                    // customId, the mapped timezone and an empty byte array; its
                                    // result becomes the method's result.
                                    setEmployeeInDeviceSuccess = deviceCon.SetCompleteUserInfo(number, name, devPass, hasAcess, privilege, card, fingerPrintsList.Count, FingerprintsToBytes(fingerPrintsList, fingerPrintSize), customId, tz, new byte[0]);
                                }
                                else //not suprrema device 
                                {
                                    // The same number conversion applies on this path, so both
                                    // write paths send the same device number for a given
                                    // employee.
                                    if (_acTrack.Param.InemConverter && !vis.IsVisitor(number))
                                    {
                                        number = CommonMethods.ConvertInemToDeviceNumber(number);
                                    }

                                    // Other terminal types receive only the number and dayAccess;
                                    // name, password, card and fingerprints are not sent.
                                    setEmployeeInDeviceSuccess = deviceCon.SetUserTZ(number, dayAccess);
                                }
                            }
                            finally
                            {
                                deviceCon.EnableDevice(true);
                            }
                        }
                    }
                }
            }

            // true is returned when no write was attempted; false only comes from a terminal write
            // that reports failure.
            return setEmployeeInDeviceSuccess;
        }

        #endregion
    }
}
