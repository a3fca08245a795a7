/*
 * Handles events raised by device connections and turns them into stored movements and client
 * notifications. Most handlers resolve the device (by id, IP, serial number, Anviz id or terminal
 * number), refresh its last-communication time, and then either pass the read to
 * ProcessNewMoviment or, for the SupremaServer log event, build and store employee or visitor
 * movements directly. Shared state includes the per-device ReadedTagsManager table
 * _deviceReadedTagManag and the duplicate window _acTrack.Param.timeBetweenMovs. Connection
 * changes and SupremaServer log events are sent to connected TCP clients through
 * broadcastTCPMessage.
 */
using System;
using System.Collections;
using System.Data;
using log4net;
using System.Threading;
using AccessLogic;
using DeviceConnections;
using KimaldiKeyboardManager;
using AccessUtils;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using TCP_Messages.ServerToClientMessages;
using TCP_Messages;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Handles a batch of newly seen active tags from one device. Each tag is resolved to an
        /// employee by RFID card, or else to a visitor card requisition, and is processed as a
        /// card-only movement. Afterwards the whole batch is queued for removal on the device's tag
        /// manager.
        /// </summary>
        void _device_onReceiveNewMembersCumulativeListActiveTag(object sender, ActiveCumulativeListNewRecievedEventArgs e)
        {
            // The last-communication time is refreshed before the empty check, so an empty batch
            // still counts as contact with the device.
            UpdateDeviceLastCommunication(e.IdDevice);

            AccessUtils.AccessUtils.Log.Debug("entry on _device_onReceiveNewMembersCumulativeListActiveTag! count of tags : " + e.NewMembersCumulativeList.Count);

            // An empty batch returns here, so nothing reaches the removal queue below.
            if (e.NewMembersCumulativeList.Count == 0)
                return;

            // Stays null unless a manager is registered for e.IdDevice below.
            ReadedTagsManager deviceReadedTagsManager = null;

            // Each tag of the batch is processed in turn.
            foreach (string tag in e.NewMembersCumulativeList.Keys)
            {
                // The "-1" default is never used for a lookup, because a failed conversion
                // continues to the next tag.
                string cardNumber = "-1";

                AccessUtils.AccessUtils.Log.Debug("processing tag id : " + tag);

                Devices dev = new Devices();
                // A fresh requisition is created per tag. It is filled only when no employee
                // matches, and it is passed to ProcessNewMoviment either way.
                CardRequisition cr = new CardRequisition();

                try
                {
                    // Parsing to Int64 and back drops leading zeros and rejects non-numeric tags, so a
                    // value like "000123" is looked up as "123". A tag that fails to parse gets no
                    // movement, and the next tag of the batch is processed.
                    cardNumber = Convert.ToInt64(tag).ToString();
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Error on _device_onReceiveNewMembersCumulativeListActiveTag - converting card number : " + tag + " to int!!", ex);
                    continue;
                }

                Employees emp = new Employees();
            
                // The lookup returns -1 when no employee is enrolled with this card. That is the
                // value the fallback below tests for.
                int idVisitorEmployee = emp.GetEmployeeEnrollEmployeeByRfidCard(cardNumber);

                if (idVisitorEmployee == -1)
                {
                    cr.GetVisitorCardRequisition(cardNumber, false);
                    // When the visitor lookup also fails, whatever VisitorNumber holds is passed
                    // on as the person id.
                    idVisitorEmployee = cr.VisitorNumber;
                }

                Doors door = new Doors();

                AccessUtils.AccessUtils.Log.Debug("Going to process moviment");
                // The movement time is DateTime.Now on the server, not a device timestamp. The
                // device id is passed both as the device and as the last argument before the door
                // id. Door id, tna event and event type are -1 and the work code is "-1", so no
                // door or terminal event is attached.
                ProcessNewMoviment(0, idVisitorEmployee, e.IdDevice, string.Empty, DateTime.Now, e.NameDevice, (int)VERIFY_METHOD.CARD_ONLY, door, false, cr, new Hashtable(), e.IdDevice, -1, -1, -1, "-1");
            }

            // Tags are queued for removal only after the movements are processed, and only when a
            // ReadedTagsManager is registered for this device. Every tag in the batch is queued,
            // including one whose number could not be read.
            if (_deviceReadedTagManag.ContainsKey(e.IdDevice))
            {
                // The table is non-generic, so the stored value must be cast back to
                // ReadedTagsManager.
                deviceReadedTagsManager = (ReadedTagsManager)_deviceReadedTagManag[e.IdDevice];

                foreach (string tag in e.NewMembersCumulativeList.Keys)
                {
                    deviceReadedTagsManager.AddTagToRemove(tag);
                    AccessUtils.AccessUtils.Log.Debug("_device_onReceiveNewMembersCumulativeListActiveTag: " + tag);
                }
            }
        }

        /// <summary>
        /// Handles a SupremaServer log event. Employee movements depend on TnaEvent: 0 stores a
        /// work entry, 1 stores a work exit. Any other value either alternates entry and exit on a
        /// time-only device, or runs the access flow with a schedule check for card reads. When no
        /// employee matches, a visitor movement is stored. Every event whose device is found is
        /// broadcast to clients.
        /// </summary>
        void _device_OnLogEvent(object sender, SupremaServer.LogEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug("_device_OnLogEvent :  e.IP: " + e.IP + "; MovementDate:" + e.MovementDate + "; TnaEvent:" + e.TnaEvent + "; EnrollNumber:" + e.EnrollNumber);
            Devices dev = new Devices();
            // The device is looked up by IP first. When no row comes back, it is looked up again
            // by the serial number from the event.
            DataTable deviceDt = dev.GetDevicesByIp(e.IP);
            if (deviceDt == null || deviceDt.Rows.Count == 0)
                deviceDt = dev.GetDevicesBySerialNumber(e.SerialNumber.ToString());

            if (deviceDt != null && deviceDt.Rows.Count > 0)
            {
                // When several devices match, only the first row is used.
                string idDevice = deviceDt.Rows[0]["idDevices"].ToString();

                UpdateDeviceLastCommunication(idDevice);

                string NameDevice = deviceDt.Rows[0]["name"].ToString();
                // name and direction stay empty when the enroll number matches no employee. The
                // client broadcast then carries blanks for them. Visitors also leave name empty.
                string name = "";
                string direction = "";

                // Defaults to true. A missing column or a value Convert.ToBoolean rejects, such as
                // DBNull, is swallowed and leaves the flag true.
                bool isAccessDevice = true;

                try
                {
                    isAccessDevice = Convert.ToBoolean(deviceDt.Rows[0]["isAccessDevice"]);
                }
                catch { }

                // Same fallback as isAccessDevice: any conversion failure keeps true.
                bool isTimeDevice = true;
                try
                {
                    isTimeDevice = Convert.ToBoolean(deviceDt.Rows[0]["isTimeDevice"]);
                }
                catch { }

                Employees employee = new Employees();
                // The employee is found by the enroll number the device reported.
                DataTable employeeDt = employee.GetEmployeeFromNumber(e.EnrollNumber, false);

                if (employeeDt != null && employeeDt.Rows.Count > 0)
                {
                    name = employeeDt.Rows[0]["name"].ToString();

                    // TnaEvent 0 is treated as an explicit work entry, whatever the device flags
                    // are.
                    if (e.TnaEvent == 0)
                    {
                        EmployeeMoviments moviment = new EmployeeMoviments(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate,
                            AccessUtils.Oids.oidMovimentsTypeEntryWork, idDevice, string.Empty, false, Language.GetMsgByCode(MessageCodes.AccessGranted), new Doors(), AccessUtils.Oids.oidMovimentsDirectionEntry,
                            -1, true, false, false, -1, "-1");

                        // The log call runs before the duplicate check below, so it is reached
                        // whether or not the movement itself is stored.
                        moviment.AddMovimentsLogs(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice,
                            AccessUtils.Oids.oidDoors, AccessUtils.Oids.oidDoorMovimentTypeEntry);

                        // Any movement of this employee within timeBetweenMovs seconds on either
                        // side suppresses the new one. For example, with 30 and an event at
                        // 10:00:00, any movement from 09:59:30 to 10:00:30 prevents storing.
                        DataTable dt = moviment.GetEmployeeALLMovimentsFromintervalTime(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                        if (dt == null || dt.Rows.Count == 0)
                        {
                            moviment.AddMoveDB();
                            // For iClass, Mifare and Prox reads, the handler sleeps 500 ms on the
                            // calling thread and then calls ReadCard on the device. This happens
                            // only when the movement was actually stored.
                            if (e.VerifyMethod == (int)VERIFY_METHOD.ICLASSRS || e.VerifyMethod == (int)VERIFY_METHOD.MIFARE || e.VerifyMethod == (int)VERIFY_METHOD.PROX)
                            {
                                Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                        }
                        // The direction text is Entry even when the movement was suppressed as a
                        // duplicate.
                        direction = Language.GetMsgByCode(MessageCodes.Entry);
                    }
                    else if (e.TnaEvent == 1)
                    {
                        // Mirror of the TnaEvent 0 branch, using the exit movement type, exit
                        // direction and exit door movement type.
                        EmployeeMoviments moviment = new EmployeeMoviments(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate,
                            AccessUtils.Oids.oidMovimentsTypeExitWork, idDevice, string.Empty, false, Language.GetMsgByCode(MessageCodes.AccessGranted), new Doors(), AccessUtils.Oids.oidMovimentsDirectionExit,
                            -1, true, false, false, -1, "-1");
                        moviment.AddMovimentsLogs(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice,
                            AccessUtils.Oids.oidDoors, AccessUtils.Oids.oidDoorMovimentTypeExit);

                        DataTable dt = moviment.GetEmployeeALLMovimentsFromintervalTime(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                        if (dt == null || dt.Rows.Count == 0)
                        {
                            moviment.AddMoveDB();
                            if (e.VerifyMethod == (int)VERIFY_METHOD.ICLASSRS || e.VerifyMethod == (int)VERIFY_METHOD.MIFARE || e.VerifyMethod == (int)VERIFY_METHOD.PROX)
                            {
                                Thread.Sleep(500);
                                ReadCard(idDevice);
                            }
                        }
                        // As with entry, the direction text is set even when the exit was
                        // suppressed.
                        direction = Language.GetMsgByCode(MessageCodes.Exit);
                    }
                    else
                    {
                        // Only a device that records time but does not control access takes the
                        // alternating branch. Every other flag combination goes to the
                        // access-control branch below.
                        if (isTimeDevice && !isAccessDevice)
                        {
                            // Entry is the default, used when there is no earlier movement that
                            // day or its type matches neither list below.
                            string workCode = AccessUtils.Oids.oidMovimentsTypeEntryWork;
                            string idDirection = AccessUtils.Oids.oidMovimentsDirectionEntry;
                            string doorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeEntry;
                            EmployeeMoviments moviment = new EmployeeMoviments();
                            // The employee's last movement on the event's date decides whether
                            // this read is an entry or an exit.
                            DataTable dtMov = moviment.GetLastEmployeeMovimentsOfDate(employeeDt.Rows[0]["idEmployees"].ToString(), 1, e.MovementDate);
                            if (dtMov != null && dtMov.Rows.Count > 0)
                            {
                                string idMov = dtMov.Rows[0]["idMoviments"].ToString();
                                Moviments mov = new Moviments();
                                DataTable dtMovOid = mov.GetMoviment(idMov);
                                if (dtMovOid != null && dtMovOid.Rows.Count > 0)
                                {
                                    string movimentType = dtMovOid.Rows[0]["movimentType"].ToString();
                                    // Any entry-type last movement makes this read an exit. For
                                    // example, a last movement of EntryAfterBreak makes this one
                                    // ExitWork.
                                    if (movimentType == AccessUtils.Oids.oidMovimentsTypeEntryWork || movimentType == AccessUtils.Oids.oidMovimentsTypeEntryAfterBreak
                                        || movimentType == AccessUtils.Oids.oidMovimentsTypeEntryExtraHours)
                                    {
                                        workCode = AccessUtils.Oids.oidMovimentsTypeExitWork;
                                        idDirection = AccessUtils.Oids.oidMovimentsDirectionExit;
                                        doorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeExit;
                                    }
                                    else if (movimentType == AccessUtils.Oids.oidMovimentsTypeExitExtraHours || movimentType == AccessUtils.Oids.oidMovimentsTypeExitForBreak
                                        || movimentType == AccessUtils.Oids.oidMovimentsTypeExitWork)
                                    {
                                        workCode = AccessUtils.Oids.oidMovimentsTypeEntryWork;
                                        idDirection = AccessUtils.Oids.oidMovimentsDirectionEntry;
                                        doorMovimentType = AccessUtils.Oids.oidDoorMovimentTypeEntry;
                                    }
                                }
                            }

                            AccessUtils.AccessUtils.Log.Debug("HasEmployeeAccess : Param.timeBetweenMovs: " + _acTrack.Param.timeBetweenMovs);
                            // The empty moviment object is used only to run the duplicate-window
                            // query. It is replaced below when the read is stored.
                            DataTable dtOpenDoor = moviment.GetEmployeeALLMovimentsFromintervalTime(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                            if (dtOpenDoor == null || dtOpenDoor.Rows.Count == 0)
                            {
                                // Rebuilt with the type, direction and door movement type chosen
                                // above from the last movement.
                                moviment = new EmployeeMoviments(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate,
                                workCode, idDevice, string.Empty, false, Language.GetMsgByCode(MessageCodes.AccessGranted), new Doors(), idDirection, -1, true, false, false, -1, "-1");
                                moviment.AddMovimentsLogs(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice,
                                AccessUtils.Oids.oidDoors, doorMovimentType);

                                moviment.AddMoveDB();

                                if (e.VerifyMethod == (int)VERIFY_METHOD.ICLASSRS || e.VerifyMethod == (int)VERIFY_METHOD.MIFARE || e.VerifyMethod == (int)VERIFY_METHOD.PROX)
                                {
                                    Thread.Sleep(500);
                                    ReadCard(idDevice);
                                }
                                // When a duplicate is suppressed, direction stays empty.
                                direction = Language.GetMsgByCode(idDirection == AccessUtils.Oids.oidMovimentsDirectionExit ? MessageCodes.Exit : MessageCodes.Entry);
                            }
                        }
                        else
                        {

                            // Set only when a card read falls inside one of today's schedule
                            // blocks, and never reset once set.
                            bool bDeviceWrongSchedOpenDoor = false;

                            // Non-card verifications keep these granted defaults. Card reads start
                            // as denied and are switched back to granted only by the schedule
                            // check.
                            string oidTypeMoviment = AccessUtils.Oids.oidMovimentsTypeAccessGranted;
                            direction = Language.GetMsgByCode(MessageCodes.AccessGranted);

                            if (e.VerifyMethod == (int)VERIFY_METHOD.ICLASSRS || e.VerifyMethod == (int)VERIFY_METHOD.MIFARE || e.VerifyMethod == (int)VERIFY_METHOD.PROX)
                            {
                                direction = Language.GetMsgByCode(MessageCodes.AccessDenied);
                                oidTypeMoviment = AccessUtils.Oids.oidMovimentsTypeAccessDenied;

                                AccessUtils.AccessUtils.Log.Debug("Denied access: Check if device is right.");
                                Schedules sched = new Schedules();
                                // Schedules are looked up for the current server time, not the
                                // event's movement date.
                                DataTable dt = sched.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(employeeDt.Rows[0]["idEmployees"].ToString(), DateTime.Now, idDevice);

                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    AccessTimeZone accessTimeZone = new AccessTimeZone();
                                    accessTimeZone.LoadAccessTimeZone(dt.Rows[0]["idTimeZones"].ToString());
                                    Hashtable hasTableFreeSchedules = accessTimeZone.ConvertSchedulesCollection();
                                    DayOfWeek today = DateTime.Now.DayOfWeek;

                                    // Only the entry whose key equals today's weekday is examined.
                                    foreach (DayOfWeek day in hasTableFreeSchedules.Keys)
                                    {
                                        if (today == day)
                                        {
                                            DayScheduleBlockCollection dayScheduleBlockCollection = (DayScheduleBlockCollection)hasTableFreeSchedules[day];

                                            DayScheduleBlock dayScheduleBlock = new DayScheduleBlock();
                                            for (int i = 0; i < dayScheduleBlockCollection.Count; i++)
                                            {
                                                dayScheduleBlock = dayScheduleBlockCollection[i];

                                                // Block bounds are built on today's date with
                                                // seconds set to zero. Both comparisons are strict:
                                                // for a block 08:00–12:00, a read at exactly
                                                // 08:00:00 is outside and one at 08:00:01 is inside.
                                                DateTime begin = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, dayScheduleBlock.StartHour.Hour, dayScheduleBlock.StartHour.Minute, 0);
                                                DateTime end = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, dayScheduleBlock.StopHour.Hour, dayScheduleBlock.StopHour.Minute, 0);

                                                if (DateTime.Now > begin && DateTime.Now < end)
                                                {
                                                    AccessUtils.AccessUtils.Log.Debug("Device wrong, employee has schedule, open door");
                                                    bDeviceWrongSchedOpenDoor = true;
                                                    // Each block that contains the current time calls
                                                    // GrantAccessDevice, so overlapping blocks call it
                                                    // more than once. A later non-matching block only
                                                    // logs and does not undo the grant.
                                                    GrantAccessDevice(idDevice, 0);
                                                    direction = Language.GetMsgByCode(MessageCodes.AccessGranted);
                                                    oidTypeMoviment = AccessUtils.Oids.oidMovimentsTypeAccessGranted;
                                                }
                                                else
                                                {
                                                    AccessUtils.AccessUtils.Log.Debug("Device right, employee does not have schedule");
                                                }
                                            }
                                        }

                                    }
                                }
                            }

                            // On a device that is also a time device, a card read that opened the
                            // door by schedule is stored as a work entry.
                            if ((bDeviceWrongSchedOpenDoor) && (isTimeDevice))
                            {
                                // The movement stores the Entry text as its message rather than
                                // AccessGranted.
                                EmployeeMoviments moviment = new EmployeeMoviments(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate,
                                AccessUtils.Oids.oidMovimentsTypeEntryWork, idDevice, string.Empty, false, Language.GetMsgByCode(MessageCodes.Entry), new Doors(), AccessUtils.Oids.oidMovimentsDirectionEntry, -1, true, false, false, -1, "-1");
                                moviment.AddMovimentsLogs(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice,
                                  AccessUtils.Oids.oidDoors, AccessUtils.Oids.oidDoorMovimentTypeEntry);


                                DataTable dt = moviment.GetEmployeeALLMovimentsFromintervalTime(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.AddSeconds(-_acTrack.Param.timeBetweenMovs), e.MovementDate.AddSeconds(_acTrack.Param.timeBetweenMovs));
                                if (dt == null || dt.Rows.Count == 0)
                                {
                                    // Sleep and ReadCard run without a verify-method test here,
                                    // because this branch is only reached by card reads.
                                    moviment.AddMoveDB();
                                    System.Threading.Thread.Sleep(500);
                                    ReadCard(idDevice);
                                }
                                // Entry is reported even when the duplicate window suppressed
                                // storing.
                                direction = Language.GetMsgByCode(MessageCodes.Entry);
                            }
                            else
                            {
                                // This movement carries the granted or denied type and the
                                // matching text, always with the entry direction. Its flags differ
                                // from the work-movement constructors above.
                                EmployeeMoviments moviment = new EmployeeMoviments(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate,
                                oidTypeMoviment, idDevice, string.Empty, false, direction, new Doors(), AccessUtils.Oids.oidMovimentsDirectionEntry, -1, false, true, true, -1, "-1");
                                moviment.AddMovimentsLogs(employeeDt.Rows[0]["idEmployees"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice,
                                  AccessUtils.Oids.oidDoors, AccessUtils.Oids.oidDoorMovimentTypeEntry);

                                // No duplicate-window check is made on this path, so every event
                                // here is stored.
                                moviment.AddMoveDB();
                            }
                        }
                    }

                }
                else
                {
                    // Visitors are tried only when no employee has this enroll number. If neither
                    // matches, nothing is stored but the broadcast still happens.
                    Visitors visitor = new Visitors();
                    DataTable visitorDt = visitor.GetVisitorFromNumber(e.EnrollNumber, false);
                    if (visitorDt != null && visitorDt.Rows.Count > 0)
                    {
                        // Visitors follow the same card-read schedule check as employees, using
                        // the visitor's time zone for this device. The stored visitor movement
                        // takes the type the check decided.
                        string oidTypeMoviment = AccessUtils.Oids.oidMovimentsTypeAccessGranted;
                        if (e.VerifyMethod == (int)VERIFY_METHOD.ICLASSRS || e.VerifyMethod == (int)VERIFY_METHOD.MIFARE || e.VerifyMethod == (int)VERIFY_METHOD.PROX)
                        {
                            oidTypeMoviment = AccessUtils.Oids.oidMovimentsTypeAccessDenied;
                            AccessUtils.AccessUtils.Log.Debug("Denied access: Check if device is right.");
                            Schedules sched = new Schedules();
                            // The visitor's time zone is looked up for this device at the current
                            // server time.
                            DataTable dt = sched.GetTimeZonesVisitorsSchedulesDate(visitorDt.Rows[0]["idVisitors"].ToString(), idDevice, DateTime.Now);

                            if (dt != null && dt.Rows.Count > 0)
                            {
                                AccessTimeZone accessTimeZone = new AccessTimeZone();
                                accessTimeZone.LoadAccessTimeZone(dt.Rows[0]["idTimeZones"].ToString());
                                Hashtable hasTableFreeSchedules = accessTimeZone.ConvertSchedulesCollection();
                                DayOfWeek today = DateTime.Now.DayOfWeek;

                                foreach (DayOfWeek day in hasTableFreeSchedules.Keys)
                                {
                                    if (today == day)
                                    {
                                        DayScheduleBlockCollection dayScheduleBlockCollection = (DayScheduleBlockCollection)hasTableFreeSchedules[day];

                                        DayScheduleBlock dayScheduleBlock = new DayScheduleBlock();
                                        for (int i = 0; i < dayScheduleBlockCollection.Count; i++)
                                        {
                                            dayScheduleBlock = dayScheduleBlockCollection[i];

                                            DateTime begin = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, dayScheduleBlock.StartHour.Hour, dayScheduleBlock.StartHour.Minute, 0);
                                            DateTime end = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, dayScheduleBlock.StopHour.Hour, dayScheduleBlock.StopHour.Minute, 0);

                                            if (DateTime.Now > begin && DateTime.Now < end)
                                            {
                                                AccessUtils.AccessUtils.Log.Debug("Device wrong, visitor has schedule, open door");
                                                // As for employees, each matching block calls
                                                // GrantAccessDevice and sets the type back to
                                                // granted.
                                                GrantAccessDevice(idDevice, 0);
                                                oidTypeMoviment = AccessUtils.Oids.oidMovimentsTypeAccessGranted;
                                            }
                                            else
                                            {
                                                AccessUtils.AccessUtils.Log.Debug("Device right, visitor does not have schedule");
                                            }
                                        }
                                    }

                                }
                            }
                        }

                        // The visitor movement always uses the entry direction and an empty
                        // description. It is stored without a duplicate-window check.
                        VisitorMoviments moviment = new VisitorMoviments(visitorDt.Rows[0]["idVisitors"].ToString(), e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, e.MovementDate,
                           oidTypeMoviment, idDevice, string.Empty, false, "", new Doors(), AccessUtils.Oids.oidMovimentsDirectionEntry, "", -1);

                        moviment.AddMovimentsVisitorLogs(visitorDt.Rows[0]["idVisitors"].ToString(), e.MovementDate, e.MovementDate.Day, e.MovementDate.Month, e.MovementDate.Year, 0, idDevice,
                          AccessUtils.Oids.oidDoors, AccessUtils.Oids.oidDoorMovimentTypeEntry, "");
                        moviment.AddMoveDB(false);

                    }
                }
                // The date is formatted as "yyyy-MM-dd HH:mm:ss". The last five fields are sent
                // empty. This is sent for every event whose device was found, whether or not a
                // person matched.
                OnlineMoviments_SC clientMsg = new OnlineMoviments_SC(e.MovementDate.ToString("yyyy-MM-dd HH:mm:ss"), e.EnrollNumber.ToString(), name, direction, NameDevice, "", "", "", "", "");
                broadcastTCPMessage(clientMsg.GetByteListFromObject());
            }
            else
            {
                // An unknown device means nothing is stored and nothing is broadcast.
                AccessUtils.AccessUtils.Log.Debug("_device_OnLogEvent, moviment ignored, device not found, ip: " + e.IP + ", serialNumber: " + e.SerialNumber);
            }
        }

        /// <summary>
        /// Passes a verify event straight to ProcessNewMoviment, with the device's own attendance
        /// state, verify method, tna event, event type and work code. Only the door id is converted
        /// here.
        /// </summary>
        void _device_OnVerifyUser(object sender, DeviceConnVerifyEventArgs e)
        {
            UpdateDeviceLastCommunication(e.IdDevice);

            AccessUtils.AccessUtils.Log.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);

            Doors door = new Doors();

            // Stays -1 when the device reports "-1" or a value that is not an integer. For
            // example, "2" becomes 2 and "A" stays -1.
            int doorId = -1;
            if (e.DoorID != "-1")
            {
                try
                {
                    doorId = Convert.ToInt32(e.DoorID);
                }

                catch { }
            }

            // The same device id is passed both as the device and as the argument before the door
            // id, as in the tag handler.
            ProcessNewMoviment(e.AttState, e.EnrollNumber, e.IdDevice, e.IpAddressDevice, e.MovementDate, e.NameDevice, e.VerifyMethod,
                door, false, new CardRequisition(), new Hashtable(), e.IdDevice, doorId, e.TnaEvent, e.EventType, e.WorkCode);
        }

        /// <summary>
        /// Handles a verify event from an Anviz device, whose id is mapped to the stored device
        /// through GetDevicesByIdAnviz. If no device matches, the id, name and IP stay empty
        /// strings, no last-communication time is refreshed, and the movement is still sent to
        /// ProcessNewMoviment.
        /// </summary>
        void _device_OnVerifyUserAnviz(object sender, DeviceConnVerifyEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug("_device_OnVerifyUser event received, EnrollNumber: " + e.EnrollNumber + "; IdDevice: " + e.IdDevice);
            Doors door = new Doors();

            Devices dev = new Devices();
            DataTable devdt = dev.GetDevicesByIdAnviz(e.IdDevice);
            string idDevice = "";
            string deviceName = "";
            string deviceIP = "";
            if (devdt != null && devdt.Rows.Count > 0)
            {
                idDevice = devdt.Rows[0]["idDevices"].ToString();
                UpdateDeviceLastCommunication(idDevice);
                deviceName = devdt.Rows[0]["name"].ToString();
                deviceIP = devdt.Rows[0]["ipAddress"].ToString();
            }

            // The verify method is 0, the attendance state comes from the event, and the door id
            // is fixed at 1.
            ProcessNewMoviment(e.AttState, e.EnrollNumber, idDevice, deviceIP, e.MovementDate, deviceName, 0, door, false, new CardRequisition(), new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        /// <summary>
        /// Handles a Virdi log event, finding the device by its terminal number. Like the Anviz
        /// handler, it still calls ProcessNewMoviment with empty device fields when no device
        /// matches.
        /// </summary>
        void _device_OnLogEventVirdi(object sender, VirdiServer.LogEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug("_device_OnLogEventVirdi event received, EnrollNumber: " + e.UserID + "; IdDevice: " + e.TerminalID);
            Doors door = new Doors();

            Devices dev = new Devices();
            DataTable devdt = dev.GetDevicesByNumber(e.TerminalID.ToString());
            string idDevice = "";
            string deviceName = "";
            string deviceIP = "";
            if (devdt != null && devdt.Rows.Count > 0)
            {
                idDevice = devdt.Rows[0]["idDevices"].ToString();
                UpdateDeviceLastCommunication(idDevice);
                deviceName = devdt.Rows[0]["name"].ToString();
                deviceIP = devdt.Rows[0]["ipAddress"].ToString();
            }

            // Convert.ToDateTime throws when the event's date cannot be converted. In that case
            // nothing reaches ProcessNewMoviment. The attendance state is 0 and the door id is 1.
            ProcessNewMoviment(0, e.UserID, idDevice, deviceIP, Convert.ToDateTime(e.MovementDate), deviceName, 0, door, false, new CardRequisition(), new Hashtable(), idDevice, 1, -1, -1, "-1");
        }

        /// <summary>
        /// Refreshes the device's last-communication time and tells every connected client that the
        /// device is offline.
        /// </summary>
        void _device_OnDisconnect(object sender, string deviceID)
        {
            
            UpdateDeviceLastCommunication(deviceID);
            
            StatusDevice_SC clientMsg = new StatusDevice_SC(deviceID, false);
            broadcastTCPMessage(clientMsg.GetByteListFromObject());
        }

        /// <summary>
        /// Counterpart of the disconnect handler: refreshes the time and broadcasts the device as
        /// online.
        /// </summary>
        void _device_OnConnect(object sender, string deviceID)
        {
            UpdateDeviceLastCommunication(deviceID);
            
            StatusDevice_SC clientMsg = new StatusDevice_SC(deviceID, true);
            broadcastTCPMessage(clientMsg.GetByteListFromObject());
        }
    }
}
