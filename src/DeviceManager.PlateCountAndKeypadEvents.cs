/*
 * Handles the events that devices raise in DeviceManager: plate reads, people-count reports, Inbio
 * triggers, keypad keys and connection errors. Each handler starts by refreshing the device's
 * last-communication timestamp through UpdateDeviceLastCommunication. A plate read is saved with
 * its image, matched against employee and visitor plates and checked against access rules, and may
 * open a relay; the outcome goes to every TCP client as one OnlineMoviments_SC message. A count
 * report is stored and, when the zone's total crosses its capacity, pulses a relay once per
 * crossing. Keypad input is buffered by one KeyboardManager per device, kept in
 * _devicesKeyManagers, and keyManag_OnResultKeyboard turns the finished entry into a movement.
 */
using System;
using System.Threading;
using System.Data;
using System.IO;
using System.Collections;
using DeviceConnections;
using KimaldiKeyboardManager;
using AccessUtils;
using AccessLogic;
using AccessLogic.AccessEntities;
using TCP_Messages.ServerToClientMessages;
using NetworkServerComunication;
using AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region device and doors


        /// <summary>
        /// Processes one plate read from a camera. The whole body sits in one try, so any exception
        /// that escapes the inner try blocks is logged as "Error process plate" and nothing is
        /// broadcast. A broadcast happens only when the device has a gate row; without one the
        /// image and plate are stored and the handler ends quietly.
        /// </summary>
        void _device_OnLprPlateReceived(object sender, LprPlateReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(String.Format("_device_OnLprPlateReceived:  ip: {0}, name: {1}, plate: {2}, file: {3} ", e.Ip, e.DeviceName, e.Plate, e.FileName));
            
            try
            {
                // The id carried by the event is only a fallback. It is replaced below when the
                // device table has a row for the event's IP.
                string idDevice = e.IdDevice;

                #region Update device com timestamp

                Devices dev = new Devices();
                // When several device rows share the IP, the first row wins.
                DataTable dtDevices = dev.GetDevicesByIp(e.Ip);
                if (dtDevices != null && dtDevices.Rows.Count > 0)
                {
                    idDevice = dtDevices.Rows[0]["idDevices"].ToString();
                }
                // The timestamp is updated before any lookup, so the device counts as alive even
                // when the plate is later rejected or processing fails.
                UpdateDeviceLastCommunication(idDevice);

                #endregion

                #region save file 

                // Stays empty when the image file does not exist or when reading or saving it
                // throws.
                string idLprInfoReceived = "";
                Gates gat = new Gates();
                // Guarded separately so that a problem with the image file is logged and plate
                // matching still runs.
                try
                {
                    if (File.Exists(e.FileName))
                    {
                        byte[] image = File.ReadAllBytes(e.FileName);
                        idLprInfoReceived = gat.AddLprInfoReceived(e.FileName, image, e.Plate, idDevice);
                        // The file is deleted only after AddLprInfoReceived returns. If reading or
                        // saving throws, the image stays on disk.
                        File.Delete(e.FileName);
                        AccessUtils.AccessUtils.Log.Debug(String.Format("idLprInfoReceived: {0} ", idLprInfoReceived));
                    }
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("", ex);
                }



                #endregion

                // Only the first gate row for the device is used. It supplies the device that
                // opens, its relay, the direction and the visitor limits.
                DataTable dt = gat.GetGatesDetailsByDevice(idDevice);

                if (dt != null && dt.Rows.Count > 0)
                {
                    #region variables

                    // idDeviceOpen can differ from the reading device, so the camera and the relay
                    // controller may be separate devices.
                    DataRow gatesInfo = dt.Rows[0];
                    string idDeviceOpen = gatesInfo["idDeviceOpen"].ToString();
                    string relayOpen = gatesInfo["relayOpen"].ToString();
                    string idMovimentDirection = gatesInfo["idMovimentsDirection"].ToString();
                    // Maps the relay oid to a number from 1 to 4. Any other oid, including an
                    // empty one, leaves relay at 0, and that 0 is passed to GrantAccess as is.
                    int relay = 0;
                    if (relayOpen == Oids.oidRelay1)
                    {
                        relay = 1;
                    }
                    else if (relayOpen == Oids.oidRelay2)
                    {
                        relay = 2;
                    }
                    else if (relayOpen == Oids.oidRelay3)
                    {
                        relay = 3;
                    }
                    else if (relayOpen == Oids.oidRelay4)
                    {
                        relay = 4;
                    }

                    string plate = e.Plate;
                    // This default instance is what gets broadcast only if one of the try-guarded
                    // message constructions below throws before it reassigns the variable.
                    OnlineMoviments_SC onlMosServer_Client = new OnlineMoviments_SC();

                    #endregion

                    #region process

                    AccessUtils.AccessUtils.Log.Debug("Process plate: " + plate);
                    Employees emp = new Employees();
                    // Each row carries both idEmployees and idVisitors. The employee column is
                    // tested first, so a row with both ids is treated as an employee.
                    DataTable empPlateDt = emp.GetEmployeePlate(plate);

                    if (empPlateDt != null && empPlateDt.Rows.Count > 0)
                    {
                        Doors door = new Doors();
                        // The gate's direction sets the door movement type. Any direction other
                        // than entry or exit, including an empty one, becomes entry/exit.
                        if (idMovimentDirection == Oids.oidMovimentsDirectionEntry)
                        {
                            door.DoorMovimentType = Oids.oidDoorMovimentTypeEntry;
                        }
                        else if (idMovimentDirection == Oids.oidMovimentsDirectionExit)
                        {
                            door.DoorMovimentType = Oids.oidDoorMovimentTypeExit;
                        }
                        else
                        {
                            door.DoorMovimentType = Oids.oidDoorMovimentTypeEntryExit;
                        }

                        string idEmpPlate = empPlateDt.Rows[0]["idEmployees"].ToString();
                        string idVisitPlate = empPlateDt.Rows[0]["idVisitors"].ToString();

                        // An empty idEmployees marks the plate as not belonging to an employee,
                        // and control falls to the visitor test.
                        if (idEmpPlate != "")
                        {
                            #region employee
                            DataTable empDt = emp.GetEmployee(idEmpPlate, false);
                            if (empDt != null && empDt.Rows.Count > 0)
                            {
                                // Convert.ToInt32 throws on a DBNull number. The outer catch then
                                // handles it, so nothing is broadcast for this plate.
                                int number = Convert.ToInt32(empDt.Rows[0]["number"]);
                                // The messages below take their type, direction and info text from
                                // emp.EmpMoviments as it stands after this call.
                                bool hasAccess = emp.HasEmployeeAccess(number, idDevice, DateTime.Now
                                    , 1, door, _acTrack.Param.AllowAccessOnHolidays, _acTrack.Param.AllowAccessOnVacations
                                    , _acTrack.Param.AllowAccessOnAbsences, false, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut
                                    , true, true, -1, -1, -1, -1, "-1", false);

                                if (hasAccess)
                                {
                                    // The gate's last-open time is written before the relay
                                    // command is sent, so it is recorded even if GrantAccess then
                                    // fails.
                                    gat.UpdateGatesLastOpen(gatesInfo["idGates"].ToString(), DateTime.Now);
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao utilizador: ");

                                    #region grant access

                                    // The relay is opened on the gate's opening device, looked up
                                    // in _deviceList, with the relay number mapped above.
                                    DeviceConnection devOpen = (DeviceConnection)_deviceList[idDeviceOpen];
                                    _acTrack.Devs.GrantAccess(idDeviceOpen, devOpen, relay, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen));

                                    #endregion

                                    // Timestamps use "yyyy-MM-dd HH:mm:ss", a sortable 24-hour
                                    // form that carries no time zone.
                                    onlMosServer_Client =
                                            new OnlineMoviments_SC(
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                , number.ToString(), empDt.Rows[0]["name"].ToString()
                                                , Moviments.GetMovimentTypeStr(emp.EmpMoviments.MovimentType)
                                                , e.DeviceName
                                                , ""
                                                , Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType)
                                                , emp.EmpMoviments.InfoString
                                                , emp.EmpMoviments.MovimentType.ToString(),"");

                                }
                                else
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Utilizador sem permissão de acesso: ");
                                    // The type text is forced to access denied, but the direction,
                                    // the info text and the last argument still come from
                                    // emp.EmpMoviments.
                                    onlMosServer_Client =
                                            new OnlineMoviments_SC(
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                , number.ToString(), empDt.Rows[0]["name"].ToString()
                                                , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                                , e.DeviceName
                                                , ""
                                                , Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType)
                                                , emp.EmpMoviments.InfoString
                                                , emp.EmpMoviments.MovimentType.ToString()
                                                , "");
                                }


                                // Links the stored plate record to the employee and the movement
                                // id on both the granted and the denied paths. The
                                // unknown-employee path below does not link it.
                                if (idLprInfoReceived != "-1")
                                {
                                    gat.UpdateLprInfoReceived(idLprInfoReceived, idEmpPlate, "", emp.EmpMoviments.IdMovimentsEmployees);
                                }
                            }
                            else
                            {
                                // The plate points to an employee id that has no employee row.
                                // This is reported as an unknown user, denied, entry direction,
                                // with the ACS_FA_UID_NOK info.
                                AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                                onlMosServer_Client =
                                        new OnlineMoviments_SC(
                                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                            , "-1", "DESCONHECIDO"
                                            , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                            , e.DeviceName
                                            , ""
                                            , Moviments.GetMovimentDirectionStr(Oids.oidMovimentsDirectionEntry)
                                            , Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_FA_UID_NOK)
                                            , Oids.oidMovimentsTypeAccessDenied.ToString()
                                            , "");
                            }
                            #endregion
                        }
                        else if (idVisitPlate != "")
                        {
                            #region visitor

                            Visitors vis = new Visitors();
                            // The false argument matches the one passed to GetEmployee above.
                            DataTable visDt = vis.GetVisitor(idVisitPlate, false);
                            if (visDt != null && visDt.Rows.Count > 0)
                            {
                                #region tempo and number verification
                                // All limits default to 0, which disables the checks. Because one
                                // try covers all three conversions, a bad entryMinutes leaves
                                // numberEntries and numberExits at 0 as well. For example, a
                                // DBNull in entryMinutes turns off both count limits for this
                                // plate.
                                int entryMinutes = 0, numberEntries = 0, numberExits = 0;
                                try
                                {
                                    entryMinutes = Convert.ToInt32(gatesInfo["entryMinutes"]);
                                    numberEntries = Convert.ToInt32(gatesInfo["numberEntries"]);
                                    numberExits = Convert.ToInt32(gatesInfo["numberExits"]);
                                }
                                catch (Exception ex)
                                {
                                    AccessUtils.AccessUtils.Log.Error("", ex);
                                }
                                bool resultVerif = true;

                                // The movement history is read only when at least one count limit
                                // is set. entryMinutes alone, with both counts at 0, has no
                                // effect.
                                if (numberEntries > 0 || numberExits > 0)
                                {
                                    // The default window is the last 24 hours. A positive
                                    // entryMinutes replaces it rather than adding to it: 30 gives
                                    // the last 30 minutes and 2880 gives the last two days.
                                    DateTime dateForVerif = DateTime.Now.AddDays(-1);
                                    if (entryMinutes > 0)
                                    {
                                        dateForVerif = DateTime.Now.AddMinutes(-entryMinutes);
                                    }
                                    VisitorMoviments mv = new VisitorMoviments();
                                    // The rows in this window are filtered below by direction and
                                    // granted type. Denied rows written by these checks are never
                                    // counted.
                                    DataTable dtMovim = mv.GetMovimentVisitorsFromInterval(idVisitPlate, dateForVerif, DateTime.Now);

                                    // The visitor is denied when the number of granted entries in the
                                    // window has reached the configured entry count. For example,
                                    // numberEntries = 2 with 1 matching row is granted, with 2 denied.
                                    if (numberEntries > 0 && dtMovim.Select("idMovimentsDirection = '" + Oids.oidMovimentsDirectionEntry + "' AND movimentType = '" + Oids.oidMovimentsTypeAccessGranted + "' ").Length >= numberEntries)
                                    {
                                        try
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Number de entradas atingido");
                                            // Records the refusal as a denied entry movement with
                                            // the max-accesses info. vis.VisitorMovs now holds
                                            // this movement, and the plate-record link below uses
                                            // its id.
                                            vis.VisitorMovs = new VisitorMoviments(idVisitPlate, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now, Oids.oidMovimentsTypeAccessDenied,
                                            idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_AU_UID_NOK_MAX_ACCESSES), door,
                                            Oids.oidDoorMovimentTypeEntry, "", -1);
                                            vis.VisitorMovs.AddMoveDB(false);

                                            onlMosServer_Client =
                                                new OnlineMoviments_SC(
                                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                    , visDt.Rows[0]["number"].ToString(),
                                                    visDt.Rows[0]["name"].ToString()
                                                    , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                                    , e.DeviceName
                                                    , ""
                                                    , Moviments.GetMovimentDirectionStr(Oids.oidMovimentsDirectionEntry)
                                                    , Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_AU_UID_NOK_MAX_ACCESSES)
                                                    , Oids.oidMovimentsTypeAccessDenied.ToString()
                                                    , "");

                                            // Set only after the movement is stored and the
                                            // message is built. If AddMoveDB throws, resultVerif
                                            // stays true and the normal access check still runs.
                                            resultVerif = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }
                                    }
                                    // Same test for exits. For example, numberExits = 1 with one
                                    // granted exit in the window denies. When both limits are
                                    // reached, two denied movements are stored, and this exit
                                    // message replaces the entry message as the one broadcast.
                                    if (numberExits > 0 && dtMovim.Select("idMovimentsDirection = '" + Oids.oidMovimentsDirectionExit + "' AND movimentType = '" + Oids.oidMovimentsTypeAccessGranted + "' ").Length >= numberExits)
                                    {
                                        try
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Number de saídas atingido");
                                            // Unlike the entry case, this uses the max-visitors
                                            // info text and the exit door movement type.
                                            vis.VisitorMovs = new VisitorMoviments(idVisitPlate, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now, Oids.oidMovimentsTypeAccessDenied,
                                            idDevice, String.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_AU_UID_NOK_MAX_VISITORS), door,
                                            Oids.oidDoorMovimentTypeExit, "", -1);
                                            vis.VisitorMovs.AddMoveDB(false);

                                            onlMosServer_Client =
                                                new OnlineMoviments_SC(
                                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                    , visDt.Rows[0]["number"].ToString(),
                                                    visDt.Rows[0]["name"].ToString()
                                                    , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                                    , e.DeviceName
                                                    , ""
                                                    , Moviments.GetMovimentDirectionStr(Oids.oidMovimentsDirectionExit)
                                                    , Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_AU_UID_NOK_MAX_VISITORS)
                                                    , Oids.oidMovimentsTypeAccessDenied.ToString()
                                                    , "");
                                            resultVerif = false;
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }
                                    }
                                }
                                #endregion

                                // HasVisitorAccess runs only when no count limit blocked the
                                // visitor.
                                if (resultVerif)
                                {
                                    // A fresh CardRequisition is attached before the check, so
                                    // nothing from an earlier visitor is carried over on this
                                    // instance.
                                    vis.CardReq = new CardRequisition();
                                    int number = Convert.ToInt32(visDt.Rows[0]["number"]);
                                    // The messages below read vis.VisitorMovs after this call for
                                    // type, direction and info.
                                    bool hasAccess = vis.HasVisitorAccess(number, idDevice, DateTime.Now
                                        , 1, door, _acTrack.Param.AllowAccessOnHolidays, false, _acTrack.Param.CardBalanceControl
                                        , _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, true, "", false, -1, true);


                                    if (hasAccess)
                                    {
                                        gat.UpdateGatesLastOpen(gatesInfo["idGates"].ToString(), DateTime.Now);
                                        AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");

                                        #region grant acces

                                        // Opens the same device and relay that the employee path
                                        // uses.
                                        DeviceConnection devOpen = (DeviceConnection)_deviceList[idDeviceOpen];
                                        _acTrack.Devs.GrantAccess(idDeviceOpen, devOpen, relay, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen));

                                        #endregion

                                        // The try keeps a failure in reading vis.VisitorMovs from
                                        // skipping the LPR link and the broadcast. In that case
                                        // the default message is sent.
                                        try
                                        {
                                            onlMosServer_Client =
                                                new OnlineMoviments_SC(
                                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                    , number.ToString(), visDt.Rows[0]["name"].ToString()
                                                    , Moviments.GetMovimentTypeStr(vis.VisitorMovs.MovimentType)
                                                    , e.DeviceName
                                                    , ""
                                                    , Moviments.GetMovimentDirectionStr(vis.VisitorMovs.MovimentsDirectionType)
                                                    , vis.VisitorMovs.InfoString
                                                    , vis.VisitorMovs.MovimentType.ToString()
                                                    , "");
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }

                                    }
                                    else
                                    {
                                        try
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitante sem permissão de acesso: ");

                                            // As with employees, the type text is forced to denied
                                            // while the direction and info still come from
                                            // vis.VisitorMovs.
                                            onlMosServer_Client =
                                                new OnlineMoviments_SC(
                                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                                    , number.ToString(), visDt.Rows[0]["name"].ToString()
                                                    , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                                    , e.DeviceName
                                                    , ""
                                                    , Moviments.GetMovimentDirectionStr(vis.VisitorMovs.MovimentsDirectionType)
                                                    , vis.VisitorMovs.InfoString
                                                    , vis.VisitorMovs.MovimentType.ToString()
                                                    , "");
                                        }
                                        catch (Exception ex)
                                        {
                                            AccessUtils.AccessUtils.Log.Error("", ex);
                                        }
                                    }

                                }

                                // Runs whether the visitor was refused by a count limit, denied,
                                // or granted. It links the id of whichever movement was last
                                // placed in vis.VisitorMovs.
                                if (idLprInfoReceived != "-1")
                                {
                                    gat.UpdateLprInfoReceived(idLprInfoReceived, "", idVisitPlate, vis.VisitorMovs.IdMovimentsVisitors);
                                }
                            }
                            else
                            {
                                // A visitor id with no visitor row is reported exactly like an
                                // unknown employee.
                                AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                                onlMosServer_Client =
                                        new OnlineMoviments_SC(
                                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                            , "-1", "DESCONHECIDO"
                                            , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                            , e.DeviceName
                                            , ""
                                            , Moviments.GetMovimentDirectionStr(Oids.oidMovimentsDirectionEntry)
                                            , Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_FA_UID_NOK)
                                            , Oids.oidMovimentsTypeAccessDenied.ToString()
                                            , "");
                            }


                            #endregion
                        }
                        else
                        {
                            // The plate row has neither an employee id nor a visitor id.
                            AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                            onlMosServer_Client =
                                    new OnlineMoviments_SC(

                                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                        , "-1", "DESCONHECIDO"
                                        , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                        , e.DeviceName
                                        , ""
                                        , Moviments.GetMovimentDirectionStr(Oids.oidMovimentsDirectionEntry)
                                        , Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_FA_UID_NOK)
                                        , Oids.oidMovimentsTypeAccessDenied.ToString()
                                        , "");
                        }
                    }
                    else
                    {
                        // The plate has no row in the plate table at all. The message is the same
                        // unknown-user denial as the cases above.
                        AccessUtils.AccessUtils.Log.Debug("Tag não reconhecida: ");

                        onlMosServer_Client =
                                new OnlineMoviments_SC(
                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                                    , "-1", "DESCONHECIDO"
                                    , Moviments.GetMovimentTypeStr(Oids.oidMovimentsTypeAccessDenied)
                                    , e.DeviceName
                                    , ""
                                    , Moviments.GetMovimentDirectionStr(Oids.oidMovimentsDirectionEntry)
                                    , Moviments.GetMovInfoString(Moviments.MovInfoString.ACS_FA_UID_NOK)
                                    , Oids.oidMovimentsTypeAccessDenied.ToString()
                                    , "");
                    }

                    // Exactly one message goes to all TCP clients per plate read that reached this
                    // point, whatever branch was taken.
                    broadcastTCPMessage(onlMosServer_Client.GetByteListFromObject());

                    #endregion
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process plate", ex);
            }

            
        }


        /// <summary>
        /// Stores a people-count report, then drives the zone's control relay from the zone's total
        /// occupancy. lastOpenCloseStatus remembers which side of the capacity the zone was last on
        /// (1 = at or above, 0 = below), and GrantAccess fires only when that side changes. For
        /// example, with maxCapacity 50 and status 0: a total of 50 pulses the relay and sets 1,
        /// then 52 does nothing, then 49 pulses again and sets 0.
        /// </summary>
        void _device_OnCountPeopleReceived(object sender, CountPeopleReceived e)
        {
            AccessUtils.AccessUtils.Log.Debug(String.Format("_device_OnCountPeopleReceived:  ip: {0}, name: {1}, string: {2} ", e.Ip, e.DeviceName, e.Str));

            try
            {
                // Same device resolution as for plates: the event id is used unless a device row
                // matches the IP.
                string idDevice = e.IdDevice;

                #region update device com timestamp

                Devices dev = new Devices();
                DataTable dtDevices = dev.GetDevicesByIp(e.Ip);
                if (dtDevices != null && dtDevices.Rows.Count > 0)
                {
                    idDevice = dtDevices.Rows[0]["idDevices"].ToString();
                }
                UpdateDeviceLastCommunication(idDevice);

                #endregion



                // The counts are stored before the zone lookup, so they are kept even for devices
                // that belong to no zone.
                dev.AddCountPeople(idDevice, e.NumberEntries, e.NumberExits, e.Type);
                
                Zones zon = new Zones();
                // Only the first zone row for the device is used.
                DataTable dtZones = zon.getAccessZonesByDevice(idDevice);

                if (dtZones != null && dtZones.Rows.Count > 0)
                {
                    // A DBNull in any of these columns makes Convert.ToInt32 throw. The outer
                    // catch logs "Error process CountPeople" and the relay is left untouched.
                    int maxCapZon = Convert.ToInt32(dtZones.Rows[0]["maxCapacity"]);
                    string idZon = dtZones.Rows[0]["idAccessZones"].ToString();
                    string idDevRelayControl = dtZones.Rows[0]["idDevicesRelayControl"].ToString();
                    int numberRelay = Convert.ToInt32(dtZones.Rows[0]["relayNumber"]);
                    int lastOpenCloseStatus = Convert.ToInt32(dtZones.Rows[0]["lastOpenCloseStatus"]);
                    // Relay control needs a positive capacity, a relay device other than the empty
                    // id or Oids.oidDevices, and a positive relay number. Otherwise only the
                    // counts are stored.
                    if (maxCapZon > 0 && idDevRelayControl != "" && idDevRelayControl != Oids.oidDevices && numberRelay > 0)
                    {
                        DataTable dtDevZon = zon.GetAllAccessZonesDevices(idZon);

                        string stringDevices = "";
                        if (dtDevZon != null && dtDevZon.Rows.Count > 0)
                        {

                            // Builds a quoted, comma-separated id list for the query. For example,
                            // devices 7 and 9 give "'7', '9'".
                            for (int i = 0; i < dtDevZon.Rows.Count; i++)
                            {
                                if (stringDevices != "")
                                {
                                    stringDevices += ", ";
                                }
                                stringDevices += string.Format("'{0}'", dtDevZon.Rows[i]["idDevices"].ToString());
                            }

                            int totalRegs = 0;
                            DataTable dtLastPplRecords = dev.GetLastCountPeopleRegisterByDevices(stringDevices);
                            if (dtLastPplRecords != null && dtLastPplRecords.Rows.Count > 0)
                            {
                                // An empty total, for example when no device has a count yet, is
                                // treated as 0 and therefore as below capacity.
                                totalRegs = dtLastPplRecords.Rows[0]["total"].ToString() != "" ? Convert.ToInt32(dtLastPplRecords.Rows[0]["total"]) : 0;
                            }

                            if (totalRegs >= maxCapZon)
                            {
                                // Status 1 means the relay was already pulsed for this crossing,
                                // so repeated reports at or above capacity do nothing.
                                if (lastOpenCloseStatus != 1)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");


                                    DeviceConnection devRelayControl = (DeviceConnection)_deviceList[idDevRelayControl];
                                    _acTrack.Devs.GrantAccess(idDevRelayControl, devRelayControl, numberRelay, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevRelayControl));
                                    // The new status is written after GrantAccess. If GrantAccess
                                    // throws, the status is not updated and the next report tries
                                    // again.
                                    zon.UpdateAccessZoneLastOpenCloseStatus(idZon, 1);

                                }
                            }
                            else
                            {
                                // Crossing back below capacity calls the same GrantAccess on the
                                // same relay. Only the stored status tells the two transitions
                                // apart.
                                if (lastOpenCloseStatus != 0)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao visitate: ");


                                    DeviceConnection devRelayControl = (DeviceConnection)_deviceList[idDevRelayControl];
                                    _acTrack.Devs.GrantAccess(idDevRelayControl, devRelayControl, numberRelay, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevRelayControl));
                                    zon.UpdateAccessZoneLastOpenCloseStatus(idZon, 0);

                                }
                            }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error process CountPeople", ex);
            }

            
        }


        /// <summary>
        /// Reacts to a trigger from one device by unlocking every door on the other Inbio Pro
        /// devices in its access zone. Devices that are ADMS, disabled, the triggering device
        /// itself or of another type are skipped. All of this runs on the event thread with fixed
        /// sleeps: 200 ms after a reconnect attempt and 500 ms after each door, so two devices with
        /// four doors each add about 4 s.
        /// </summary>
        void _device_OnInbioEventTrigger(object sender, InbioEventTriggerEventArgs e)
        {
            AccessUtils.AccessUtils.Log.Debug(String.Format("_device_OnInbioEventTrigger:  idDevice: {0}, name: {1} ", e.IdDevice, e.DeviceName));

            #region update device com timestamp
            
            // This call sits outside the try, so an exception here escapes the handler.
            UpdateDeviceLastCommunication(e.IdDevice);

            #endregion

            // One try covers the whole loop, so an exception on any device stops the unlocking of
            // every device after it.
            try
            {
                DataTable dt = _acTrack.Devs.getDevicesInSameAccessZone(e.IdDevice);

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach(DataRow dr in dt.Rows)
                    {
                        // The device comes from _acTrack.Devs.AllDevices by id, not from
                        // _deviceList as in the other handlers.
                        DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[dr["idDevices"].ToString()];
                        if (device.IsAdms)
                            continue;
                        
                        if (!device.Enable)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Device is disabled, ignored connection. id dev : " + device.Name);
                            continue;
                        }

                        if (device.IdDevice == e.IdDevice)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Device is the same that trigger the event, ignored trigger : " + device.Name);
                            continue;
                        }

                        if (device.DeviceType == DeviceConnection.DevicesType.InbioPro || device.DeviceType == DeviceConnection.DevicesType.InbioProCOM)
                        {
                            // Only one ConnectEthernet attempt is made, followed by a 200 ms
                            // pause. If Connected is still false after that, the device is
                            // skipped.
                            if (!device.Connected )
                            {
                                AccessUtils.AccessUtils.Log.Debug("Device not connected, try yo connect : " + device.Name);
                                device.ConnectEthernet();
                                Thread.Sleep(200);
                            }

                            if (device.Connected)
                            {
                                DataTable dtDoors = _acTrack.Devs.getDevicesInbioConfigurations( dr["idDevices"].ToString());

                                // A table with no rows passes this test but unlocks nothing.
                                if (dtDoors != null )
                                {
                                    AccessUtils.AccessUtils.Log.Debug(String.Format("Device is connected and will open the {1} doors: {0} ", device.Name, dtDoors.Rows.Count));

                                    for (int i = 0; i < dtDoors.Rows.Count; i++)
                                    {
                                        // The door number is the row position plus one, so N
                                        // configuration rows unlock doors 1 to N, whatever the
                                        // rows contain. The result of each UnlockDoor call is
                                        // logged.
                                        AccessUtils.AccessUtils.Log.Debug(String.Format("Result of open door {1}: {0} ", device.UnlockDoor(254, (i + 1)), i+1));
                                        Thread.Sleep(500);
                                    }
                                }
                            }
                        }                        

                    }


                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error _device_OnInbioEventTrigger: "+ ex.Message, ex);
            }


        }
        #endregion

        #region kimaldi Keyboard

        /// <summary>
        /// Feeds one key event into the device's KeyboardManager, creating that manager on the
        /// device's first key. Digits are buffered, ENTER hands the buffer to EnterCommand, and
        /// CLEARED resets the buffer and the LCD. The sender must be a DeviceConnection; a null
        /// sender is logged and dropped.
        /// </summary>
        void _device_OnKimaldiKey(object sender, KimaldiOnKeyEventArgs e)
        {



            if (sender == null)
            {
                AccessUtils.AccessUtils.Log.Error("Error -> sender of _device_OnKimaldiKey");
                return;
            }

            
            // A sender of any other type throws InvalidCastException here, outside any try.
            DeviceConnection device = (DeviceConnection)sender;

            #region update device com timestamp

            UpdateDeviceLastCommunication(device.IdDevice);

            #endregion

            #region Get autentication receiver manager

            // set autentication receiver
            try
            {
                // _devicesKeyManagers is created lazily, so the first key from any device
                // allocates it.
                if (_devicesKeyManagers == null)
                {
                    _devicesKeyManagers = new Hashtable();
                }

                if (!_devicesKeyManagers.ContainsKey(device.IdDevice))
                {
                    Devices dev = new Devices();
                    // The authentication type is fixed when the manager is created. A later change
                    // for the device is not picked up while its entry stays in
                    // _devicesKeyManagers.
                    KeyboardManager keyManager = new KeyboardManager(device, dev.GetAutenticationType(device.IdDevice));
                    keyManager.OnResultKeyboard += new
                        OnResultKeyboardEventHandler(keyManag_OnResultKeyboard);
                    //se não for ReadlersNP comeca a escutar as teclas
                    if (dev.GetAutenticationType(device.IdDevice) != KeyboardManager.AutenticationType.ReadlersNP)
                    {
                        // ReadlersNP managers are created without listening, and ENTER or CLEARED
                        // later stops listening for them.
                        keyManager.StartKeysListen();
                    }
                    // The handler is attached before the manager is stored, so results from this
                    // manager reach keyManag_OnResultKeyboard. Creation errors are logged and the
                    // key is dropped.
                    _devicesKeyManagers.Add(device.IdDevice, keyManager);
                }
            }
            catch(Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error geting sender (DeviceConnection) on _device_OnKimaldiKey", ex);
                return;
            }

            
            #endregion

            if (_devicesKeyManagers == null)
            {
                AccessUtils.AccessUtils.Log.Error("_devicesKeyManagers is null!! can't process received key!!");
                return;
            }

            KeyboardManager _keyMan = (KeyboardManager)_devicesKeyManagers[device.IdDevice];
            KeyboardManager.AutenticationType autType = ((KeyboardManager)_devicesKeyManagers[device.IdDevice]).AutType;
            // A Readlers manager exists but ignores every key, so its timer is never restarted
            // here.
            if (autType == KeyboardManager.AutenticationType.Readlers)
            {
                return;
            }
            // The timer restarts on every key event, including press, release and timeout events
            // that add nothing to the buffer.
            _keyMan.StopTimer();
            _keyMan.StartTimer();

            switch (e.Key)
            {
                case DeviceConnection.KimaldiKey.KEY_0:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_1:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_2:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_3:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_4:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_5:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_6:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_7:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_8:
                    _keyMan.AddKey(e.Key);
                    break;
                case DeviceConnection.KimaldiKey.KEY_9:
                    _keyMan.AddKey(e.Key);
                    break;
                // Press, release and timeout notifications change nothing besides restarting the
                // timer. Key codes not listed in this switch do the same.
                case DeviceConnection.KimaldiKey.KEY_PRESSED:
                    break;
                case DeviceConnection.KimaldiKey.KEY_NOT_PRESSED_BUT_RELEASED:
                    break;
                case DeviceConnection.KimaldiKey.KEY_RELEASED:
                    break;
                case DeviceConnection.KimaldiKey.KEY_TIMEOUT:
                    break;
                case DeviceConnection.KimaldiKey.KEY_ENTER: // enter
                    _keyMan.EnterCommand();
                    break;
                case DeviceConnection.KimaldiKey.KEY_CLEARED: // clear
                    // Clearing empties the buffer and restores the default LCD text.
                    _keyMan.ResetInfoListen();
                    _keyMan.WriteToLCDDefaultMessage();

                    if (((KeyboardManager)_devicesKeyManagers[device.IdDevice]).AutType == KeyboardManager.AutenticationType.ReadlersNP)
                    {
                        ((KeyboardManager)_devicesKeyManagers[device.IdDevice]).StopKeysListen();
                    }
                    // _readedCardNumber is one field for the whole manager, not one per device, so
                    // a clear on any keypad resets the card number every other keypad would pair
                    // with.
                    _readedCardNumber = "0";
                    break;

            }

            
        }

        /// <summary>
        /// Turns completed keypad input into a user id and records one movement. idUser stays -1
        /// when no check matches, or when the type is neither ReadlersNP, Keyboard nor Manual, and
        /// ProcessNewMoviment is still called with it.
        /// </summary>
        void keyManag_OnResultKeyboard(object sender, KeyboardInfoEventArgs e)
        {
            int idUser = -1;
            CardRequisition card = new CardRequisition();
            Employees emp = new Employees();
            
            // The sender is the KeyboardManager that raised the result, and e.IdDevice selects
            // both the device connection and the stored manager.
            KeyboardManager keyMan = (KeyboardManager)sender;
            DeviceConnection device = (DeviceConnection)_deviceList[e.IdDevice];                        
            if (keyMan.AutType == KeyboardManager.AutenticationType.ReadlersNP || keyMan.AutType == KeyboardManager.AutenticationType.Keyboard)
            {
                ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StopKeysListen();
                // ReadlersNP and Keyboard pair the last read card number with the typed password. Employees
                // are tried first, then a visitor holding a requisition for that card.
                idUser = emp.GetIdEmployee(_readedCardNumber, e.Password);
                // If no employee matches, the card number is looked up as a visitor requisition.
                // card is filled by this lookup and is the same object later passed to
                // ProcessNewMoviment.
                if (idUser == -1)
                {
                    card.GetVisitorCardRequisition(_readedCardNumber, false);
                    Visitors vis = new Visitors();
                    if (vis.ConfirmVisitorPassword(card.VisitorNumber, e.Password))
                    {
                        // On a visitor match, idUser holds the visitor number taken from the
                        // requisition.
                        idUser = card.VisitorNumber;
                    }
                }
            }   
            else if (keyMan.AutType == KeyboardManager.AutenticationType.Manual)
            {
                // Manual entry supplies the user number and the password directly, with no card.
                // An employee match is tried first, then a visitor with the same number.
                if (emp.EmployeeExists(e.UserNumber, e.Password))
                {
                    idUser = e.UserNumber;
                }

                if (idUser == -1)
                {
                    Visitors vis = new Visitors();
                    if (vis.ConfirmVisitorPassword(e.UserNumber, e.Password))
                    {
                        idUser = e.UserNumber;
                    }
                }
            }

            // The movement is recorded against the device's first door, whatever key sequence
            // produced it.
            Doors door = GetFirstDeviceDoor(e.IdDevice);

            
            // For Manual and other types card is still the empty CardRequisition created above. A
            // fresh, empty Hashtable is passed on each call.
            ProcessNewMoviment(0, idUser, e.IdDevice, device.Ip, DateTime.Now, Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice)
                , 1, door, true, card, new Hashtable(), e.CommonIdDevice, -1, -1, -1, "-1");
        }



        #endregion

        #region error connecting device


        /// <summary>
        /// Records a device connection error. The device's last-communication time is refreshed
        /// even though it failed, and an ErrorDevice_SC carrying the device id and error text is
        /// sent to all TCP clients. There is no try here, so errors from either call propagate to
        /// the code that raised the event.
        /// </summary>
        void _device_OnErrorConnectingDevice(object sender, DeviceConnErrorEventArgs e)
        {
            UpdateDeviceLastCommunication(e.IdDevice);

            ErrorDevice_SC errConnect = new ErrorDevice_SC(e.IdDevice, e.Error);
            broadcastTCPMessage(errConnect.GetByteListFromObject());
        }
        #endregion
    }
}
