/*
 * Handles access movements reported by devices and turns each into an online-movement message. The
 * person is resolved as an employee or a visitor, and the code decides whether the device has
 * already decided access (so it is only registered) or whether access rules are evaluated here,
 * with or without driving the door relays. Every path ends by broadcasting the message over TCP
 * and writing the keyboard manager's default text back to the device LCD. Shared state includes
 * the device table keyed by commonIdDevice, the per-device current movement type, and a visitor
 * timestamp that throttles visitor movements across all devices. Behaviour is tuned by the
 * playSounds, soundsFolderDirectory, checkSensorDoors and MultipleOpensTimeToSleep app settings.
 */
using System;
using System.Collections;
using AccessUtils;
using AccessLogic;
using AccessLogic.AccessDevices;
using System.Configuration;
using DeviceConnections;
using AccessLogic.AccessEntities;
using AccessLogic.AccessCore;
using System.Data;
using System.Diagnostics;
using KimaldiKeyboardManager;
using System.Threading;
using VirdiServer;


namespace AccessTrackControlManager {
    public partial class DeviceManager {

        //PRIVATE METHODS

        #region device events

        private void ProcessNewMoviment(int attState,int enrollNumber, string idDevice, string ipAdress, DateTime movimentDate, string deviceName, int verifyMethod,
            Doors accessDoor, bool accessDoneByDoor, CardRequisition cardReq, Hashtable digitalInput, string commonIdDevice, int doorID, int tnaEvent, int eventType, string workCode) {

            // Main path for an enrolled-user movement: resolve the person, choose who decides
            // access, register it, then broadcast and reset the LCD. Every message built below
            // formats the date as yyyy-MM-dd HH:mm:ss.
            AccessUtils.AccessUtils.Log.Debug("device_OnVerifyUser - " + deviceName + ": " +
                enrollNumber + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));

            // Starts as an empty message, and each branch replaces it. If a called register method
            // leaves it as a fresh empty object, that empty message is still broadcast at the end.
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Employees objEmp = new Employees();
            Visitors objVis = new Visitors();
           
            // The connection table is keyed by commonIdDevice, while the database-side calls below
            // use idDevice, so both identifiers must refer to the same device.
            DeviceConnection objDevice = (DeviceConnection)_deviceList[commonIdDevice];
            // Visitor detection uses the raw device number, before the optional INEM conversion
            // below, so that conversion never changes whether the person counts as a visitor.
            bool isVisitor = objVis.IsVisitor(enrollNumber);
            bool isDailyGrant = false; 
            SirenePlayer sirenePlay = new SirenePlayer();

            //if employee with -1, make inem convertion
            if (_acTrack.Param.InemConverter && !objVis.IsVisitor(enrollNumber))
                enrollNumber = CommonMethods.ConvertDeviceToInemNumber(enrollNumber);

            // Loads employee data with the possibly converted number. It also runs for visitors
            // and for -1, and its result is only used on the employee paths.
            objEmp.LoadEmployeeData(enrollNumber);

            // The LCD text falls back to an empty string when no keyboard manager is registered
            // for this device. It is written back to the LCD at the end of both the unknown-person
            // and the known-person branches.
            string defaultLCDMessage = string.Empty;
            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice)) {
                defaultLCDMessage = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            // Fixed at true. In the visitor calls it fills the mustCheckAccessSchedules parameter,
            // so schedule checks are requested on every call made from this method.
            bool verifyUserResultValue = true;

            // -1 stands for an unknown person. The deny relay is fired, the message reports
            // "Anónimo" with the UnknownPerson info text, and no movement is registered for
            // anyone.
            if (enrollNumber == -1) {
                AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : Employee nr -1 dont exist! ");
                _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                // For ControlID time-track devices the door name is read from the device itself. A
                // failure is logged and leaves the name empty, so the denial is still broadcast.
                if (objDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ControlID_ACM || objDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ControlID_XMF) {
                    string doorName = "";
                    try {
                        doorName = objDevice.getDoorName();
                    } catch (Exception ex) {
                        AccessUtils.AccessUtils.Log.Warn("HasEmployeeAccess : First - objDevice.getDoorName() Error! " + ex.Message);
                    }

                    message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        enrollNumber.ToString(), "Anónimo", Oids.oidMovimentsTypeAccessDenied, deviceName,
                        doorName, Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                        Moviments.GetMovInfoString(Moviments.MovInfoString.UnknownPerson), Oids.oidMovimentsTypeAccessDenied, accessDoor.IdDoor);
                } else {
                    message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                        enrollNumber.ToString(), "Anónimo", Oids.oidMovimentsTypeAccessDenied, deviceName,
                        accessDoor.DoorName, Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                        Moviments.GetMovInfoString(Moviments.MovInfoString.UnknownPerson), Oids.oidMovimentsTypeAccessDenied, accessDoor.IdDoor);
                }

                objDevice.WriteToLCD(0, 0, defaultLCDMessage);
                broadcastTCPMessage(message.GetByteListFromObject());
            } else {
                AccessUtils.AccessUtils.Log.Debug("User exists!");
                //defaults
                accessDoor.MovimentType = "-1";
                // ControlID devices report their own decision. attState gives the direction (0 is
                // entry, 1 is exit, and any other value keeps the door's configured direction),
                // and eventType gives grant or deny.
                if (objDevice.DeviceType == DeviceConnection.DevicesType.ControlID_ACM || objDevice.DeviceType == DeviceConnection.DevicesType.ControlID_XMF) {
                    if (attState == 0) {
                        accessDoor.DoorMovimentType = Oids.oidDoorMovimentTypeEntry;
                    } else if (attState == 1) {
                        accessDoor.DoorMovimentType = Oids.oidDoorMovimentTypeExit;
                    }


                    // Only the codes listed below mean refusal; any other code counts as granted,
                    // including unlisted ones such as 26 or 32. For example, eventType 24 becomes
                    // AccessDenied and eventType 7 becomes AccessGranted.
                    switch ( eventType ) {
                        case  20 : // Recusou, o ID do usuário que solicitou o bypass não foi definido. 
                        case  21 : // Recusou, usuário não reconhecido, a face não está cadastrada ou não foi reconhecida pelo algoritmo. 
                        case  22 : // Recusou, usuário bloqueado por violação de horário e validade. 
                        case  23 : // Recusou, usuário bloqueado por violação APB. 
                        case  24 : // Recusou, usuário sem direito de acesso. 
                        case  25 : // Recusou, o usuário que solicitou o bypass não tem direito em uma das áreas do dispositivo. 
                        case  27 : // Recusou, a área do dispositivo não permite passagem de bypass. 
                        case  28 : // Recusou, usuário bloqueado por violação da zona. 
                        case  29 : // Recusou, usuário bloqueado por violação de lista de acesso. 
                        case  30 : // Recusou. Acesso por bypass 
                        case  31 : // Recusou, o ID e/ou senha do usuário que solicitou o direito de bypass são inválidos. 
                        case  33 : // Recusou, usuário bloqueado por falta em todas as áreas. 
                        case  34 : // Recusou, usuário sem votos no dispositivo. 
                        case  35 : // Recusou, usuário bloqueado por não cumprir a contra-senha.
                        case  36 : // Negado: Espelho inválido 
                        case  37 : // Negado: Lista de bloqueio
                        case 102 : // Recusou, face sem máscara de proteção. 
                                   //avisar negado.		
                            accessDoor.MovimentType = Oids.oidMovimentsTypeAccessDenied;
                            break;
                        default: //avisar concedido
                            accessDoor.MovimentType = Oids.oidMovimentsTypeAccessGranted;
                            break;
                    }

                    // When the device reports a door number, the stored name for this device and
                    // door replaces the door name. If no row is found, the existing name is kept.
                    if (doorID > 0) {
                        Devices objTempDevice = new Devices();
                        DataTable dtDoors = objTempDevice.GetInbioDoorName(idDevice, doorID);
                        if (dtDoors != null && dtDoors.Rows.Count > 0) {
                            accessDoor.DoorName = dtDoors.Rows[0]["doorName"].ToString();
                        }
                    }

                }
                // Chooses between three modes. For ISRCE and ControlID devices that do not process
                // movements, the terminal already decided, so the movement is only registered.
                // Other non-processing devices are evaluated here without relay commands.
                // Processing devices are evaluated here and drive the door.
                if (!Devices.MustDeviceProcessMoviments(_acTrack.Devs.DtDevices, idDevice)) {
                    // if device doesnt process moviments
                    AccessUtils.AccessUtils.Log.Debug("Devices.MustDeviceProcessMoviments: ");
                    // ISCRE's devices will process moviments by since the access is done by the terminal
                    // Amg Sense devices, will proccess the moviements one the accesses done by the bio doors
                    // since this devices operate like a lobby reader

                    if (objDevice.DeviceType == DeviceConnection.DevicesType.ISRCE_MINI_BIO ||
                            objDevice.DeviceType == DeviceConnection.DevicesType.ISCRE_6031 ||
                            objDevice.DeviceType == DeviceConnection.DevicesType.ControlID_ACM ||
                            objDevice.DeviceType == DeviceConnection.DevicesType.ControlID_XMF) {
                        // Here access was decided on the terminal, so no grant or deny relay call
                        // is made. The movement is only recorded and reported.
                        AccessUtils.AccessUtils.Log.Debug("if is ISRCE_MINI_BIO, ISCRE_6031 or ControlID_ACM: ");

                        if (!isVisitor) {
                            // Registration fills objEmp.EmpMoviments, and the message below reads
                            // its type, direction and info text from there, so the message must be
                            // built after this call.
                            RegisterEmployeeMoviment(objEmp, enrollNumber, movimentDate, idDevice, accessDoor, verifyMethod, doorID, eventType, workCode);
                            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                enrollNumber.ToString(), objEmp.Name, Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                                deviceName, accessDoor.DoorName, Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                                objEmp.EmpMoviments.InfoString, objEmp.EmpMoviments.MovimentType.ToString(), accessDoor.IdDoor);
                        } else {
                            // cardReq.CardNumber is read here, so cardReq must not be null
                            // whenever a visitor arrives on this path.
                            RegisterVisitorMoviment(objVis, movimentDate, enrollNumber, idDevice, accessDoor, verifyMethod, cardReq.CardNumber, doorID);
                            // Master visitor handling. If the visitor row allows master
                            // association and has at least one visitor under it, the first
                            // associated visitor's number is shown, and objVis is reloaded with
                            // that visitor's data after the movement was registered under the
                            // original visitor. Any error is logged and keeps the original number.
                            string visitorNumber = enrollNumber.ToString();
                            try {
                                DataTable dt = objVis.GetVisitor(objVis.IdVisitors, false);
                                if (dt != null && dt.Rows.Count > 0) {//MASTER VISITOR
                                    if (Convert.ToBoolean(dt.Rows[0]["allowMasterAssociation"])) {
                                        DataTable dtAssociation = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                                        if (dtAssociation != null && dtAssociation.Rows.Count > 0) {
                                            DataTable dtVisitor = objVis.GetVisitor(dtAssociation.Rows[0]["idVisitorsUnder"].ToString(), false);
                                            if (dtVisitor != null && dtVisitor.Rows.Count > 0) {
                                                visitorNumber = dtVisitor.Rows[0]["number"].ToString();
                                                objVis.LoadVisitorData(Convert.ToInt32(visitorNumber));
                                            }
                                        }
                                    }
                                }
                            } catch (Exception ex) {
                                AccessUtils.AccessUtils.Log.Error("", ex);
                            }

                            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                visitorNumber, objVis.Name, Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                                deviceName, accessDoor.DoorName, Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                                objVis.VisitorMovs.InfoString, objVis.VisitorMovs.MovimentType.ToString(), accessDoor.IdDoor);
                        }
                    } else {
                        // These devices are evaluated here but with door control off (false) and a
                        // fresh SirenePlayer. The employee call also passes false for the
                        // daily-grant flag.
                        if (!isVisitor) {
                            // the deviceProcessMoviments field isnt check because this devices 
                            // dont process moviments, the moviments where processed in the code
                            RegisterProcessedEmployeeMoviment(out message, enrollNumber, movimentDate, idDevice, verifyMethod,
                                accessDoor, accessDoneByDoor, objEmp, objDevice, deviceName, false, verifyUserResultValue,
                                commonIdDevice, false, new SirenePlayer(), doorID, tnaEvent, eventType,attState,  workCode);
                        } else {
                            RegisterProcessedVisitorMoviment(out message, objVis, cardReq, enrollNumber, movimentDate,
                                idDevice, verifyMethod, accessDoor, accessDoneByDoor, deviceName, objDevice, false,
                                verifyUserResultValue, commonIdDevice, false, new SirenePlayer(), doorID);
                        }
                    }
                } else {
                    // The device processes movements, so the server evaluates access and drives
                    // the door (true), passing the shared sirene player and the daily-grant flag,
                    // which is false.
                    AccessUtils.AccessUtils.Log.Debug("MustDeviceProcessMoviments: else");
                    if (!isVisitor) {
                        AccessUtils.AccessUtils.Log.Debug("is employee");

                        RegisterProcessedEmployeeMoviment(out message, enrollNumber, movimentDate, idDevice, verifyMethod,
                            accessDoor, accessDoneByDoor, objEmp, objDevice, deviceName, true, verifyUserResultValue,
                            commonIdDevice, isDailyGrant, sirenePlay, doorID, tnaEvent, eventType,attState,  workCode);
                    } else {
                        AccessUtils.AccessUtils.Log.Debug("is visitor");
                        RegisterProcessedVisitorMoviment(out message, objVis, cardReq, enrollNumber, movimentDate,
                            idDevice, verifyMethod, accessDoor, accessDoneByDoor, deviceName,
                            objDevice, true, verifyUserResultValue, commonIdDevice, isDailyGrant, sirenePlay, doorID);
                    }
                }

                // check parking lot actual ocupation
                if (message.IdMovimentType == Oids.oidMovimentsTypeAccessGranted) {
                    // Zone capacity is rechecked only after a granted message. An empty or denied
                    // message skips the check.
                    CheckAccessZoneCapacity(idDevice, "");
                }

                if (accessDoneByDoor) {
                    // Door sounds play only for door accesses, and only when the playSounds
                    // setting reads true.
                    AccessUtils.AccessUtils.Log.Debug("accessDoneByDoor");
                    bool playSounds = false;
                    try {
                        // A missing setting converts to false, because Convert.ToBoolean on a null
                        // string returns false. Text that is not a boolean throws, and the catch
                        // logs it and leaves false.
                        playSounds = Convert.ToBoolean(ConfigurationManager.AppSettings["playSounds"]);
                    } catch {
                        AccessUtils.AccessUtils.Log.Error("Error getting from appSettings playSounds parameter");
                    }
                    if (playSounds) {
                        Sounds sounds = new Sounds();

                        // A sound plays only when one is loaded for this door id, and it is played
                        // from the configured sounds folder.
                        if (sounds.LoadDoorSound(accessDoor.IdDoor)) {
                            SoundManager soundManager = new SoundManager(sounds);
                            soundManager.PlaySound(GetSoundDirectory());
                        }

                    }
                }
                // Broadcast happens before the LCD reset, so clients receive the movement even if
                // the device write fails afterwards.
                broadcastTCPMessage(message.GetByteListFromObject());

                objDevice.WriteToLCD(0, 0, defaultLCDMessage);
            }
        }

        /// <summary>
        /// Handles a ticket-based movement with no person lookup. The ticket validity becomes the
        /// initial grant decision, door control is always requested, and the sound, broadcast and
        /// LCD steps then follow as in the user path.
        /// </summary>
        private void ProcessExternalMoviment(bool validTicket, string ticketNumber, string idDevice, string ipAdress, DateTime movimentDate,
            string deviceName, int verifyMethod, Doors accessDoor, bool accessDoneByDoor, CardRequisition cardReq, Hashtable digitalInput, string commonIdDevice) {
   
            AccessUtils.AccessUtils.Log.Debug("External - " + deviceName + ": " +
                ticketNumber + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
  
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Visitors objVis = new Visitors();

            DeviceConnection objDevice = (DeviceConnection)_deviceList[commonIdDevice];
            bool isDailyGrant = false;
            SirenePlayer sirenePlay = new SirenePlayer();

            string defaultLCDMessage = string.Empty;
            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice)) {
                defaultLCDMessage = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            bool verifyUserResultValue = true;

            // The message is filled by the ticket register method. It always runs with door
            // control on and schedule checks requested.
            RegisterProcessedExternalTicketMoviment(out message, objVis, cardReq, validTicket, ticketNumber, movimentDate, idDevice, verifyMethod,
                accessDoor, accessDoneByDoor, deviceName, objDevice, true, verifyUserResultValue,
                commonIdDevice, isDailyGrant, sirenePlay);

            if (accessDoneByDoor) {
                // Same playSounds handling as the user path: a missing setting is false, and
                // invalid text is caught and logged.
                bool playSounds = false;
                try {
                    playSounds = Convert.ToBoolean(ConfigurationManager.AppSettings["playSounds"]);
                } catch {
                    AccessUtils.AccessUtils.Log.Error("Error getting from appSettings playSounds parameter");
                }
                if (playSounds) {
                    Sounds sounds = new Sounds();

                    if (sounds.LoadDoorSound(accessDoor.IdDoor)) {
                        SoundManager soundManager = new SoundManager(sounds);
                        soundManager.PlaySound(GetSoundDirectory());
                    }

                }
            }
            // The ticket message is broadcast even when the ticket was refused, so clients see
            // denials too.
            broadcastTCPMessage(message.GetByteListFromObject());

            objDevice.WriteToLCD(0, 0, defaultLCDMessage);
        }

        /// <summary>
        /// Reads the sounds folder from app settings. A missing key gives null, and calling
        /// ToString on it throws NullReferenceException, which is caught and logged, and the
        /// process's current directory is returned instead.
        /// </summary>
        private string GetSoundDirectory(){
            try {
                return ConfigurationManager.AppSettings["soundsFolderDirectory"].ToString();
            } catch ( Exception ex ) {
                AccessUtils.AccessUtils.Log.Error("Error getting sound directory!!! returning System.IO.Directory.GetCurrentDirectory() : " + System.IO.Directory.GetCurrentDirectory(), ex);
                return System.IO.Directory.GetCurrentDirectory();
            }
        }

        /// <summary>
        /// Reads checkSensorDoors as a boolean. A missing key converts to false without an
        /// exception, and text that is not a boolean is caught, logged and also gives false.
        /// </summary>
        private bool CheckSensorDoors()
        {
            try
            {
                return Convert.ToBoolean(ConfigurationManager.AppSettings["checkSensorDoors"]);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error getting check sensor doors! returning false", ex);
                return false;
            }
        }

        /// <summary>
        /// Updates the current movement type only for devices already present in
        /// _currentMovimentDevice. Unknown ids are logged and not added, so entries must exist
        /// before this is called.
        /// </summary>
        private void SetCurrentMovType(string idDevice, Doors.DoorMovType doorMovType)
        {
            try
            {
                if (_currentMovimentDevice.ContainsKey(idDevice))
                {
                    _currentMovimentDevice[idDevice] = doorMovType;
                }
                else
                {
                    AccessUtils.AccessUtils.Log.Warn("Set current mov type : _currentMovimentDevice[idDevice] dont contain idDevice : " + idDevice);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the caller continues without knowing
                // whether the type was stored.
                AccessUtils.AccessUtils.Log.Error("Error setting current mov Type!!", ex);
            }
        }

        /// <summary>
        /// Builds the result of a ticket movement. The reported number is always "1", the grant
        /// decision starts from the ticket check, and the door relays are driven when
        /// mustOpenCloseDoor is true. The movement record is attached to objVis before the message
        /// is built from it.
        /// </summary>
        private void RegisterProcessedExternalTicketMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message,
            Visitors objVis, CardRequisition cardReq, bool accessGranted, string ticketNumber, DateTime movimentDate, string idDevice,
            int verifyMethod, Doors accessDoor, bool accessDoneByDoor, string deviceName,
            DeviceConnection objDevice, bool mustOpenCloseDoor,
            bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay) {
            
            string number = "1";
            objVis.CardReq = cardReq;
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            VisitorMoviments vMovs = new VisitorMoviments();

            //parking lot software verify
            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice)) {
                //parking lot capacity verification
                AccessLogic.AccessEntities.ParkingLots pLot = new AccessLogic.AccessEntities.ParkingLots();
                pLot.LoadParkingLotsDataByDevice(idDevice);
                // Denies only when occupation is strictly above capacity. With a capacity of 50,
                // an occupation of 50 is still granted and an occupation of 51 is denied.
                if (pLot.ActualOcupation > pLot.MaxCapacity) {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + pLot.ActualOcupation + " > " + pLot.MaxCapacity);
                    accessGranted = false;
                }
            }

            if (mustOpenCloseDoor)
            {
                if (accessGranted)
                {
                    // A grant passes this device's manual-closing flag and -1 to GrantAccess, and
                    // a denial fires the door's separate deny relay.
                    _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                }
                else
                {
                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }
            }

            // The type is AccessGranted or AccessDenied from the final decision, after the
            // parking-lot check, and the direction comes from the door's configured movement type.
            // The ticket number goes into the record as well.
            vMovs = new VisitorMoviments("", movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate, accessGranted ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied,
                idDevice, string.Empty, false, "", accessDoor, accessDoor.DoorMovimentType, ticketNumber, -1);
            objVis.VisitorMovs = vMovs;

            // The message reads type, direction and info from the record just attached, so this
            // step depends on the assignment above.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"), number,
                objVis.Name, Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType), deviceName, accessDoor.DoorName,
                Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType), objVis.VisitorMovs.InfoString, objVis.VisitorMovs.MovimentType.ToString(), accessDoor.IdDoor);
        }

        /// <summary>
        /// Evaluates a visitor movement: throttle, duplicate check, parking capacity, access rules,
        /// sirene on exit, relays, then the master-visitor display substitution and the message.
        /// </summary>
        private void RegisterProcessedVisitorMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message,
            Visitors objVis, CardRequisition cardReq, int enrollNumber, DateTime movimentDate, string idDevice,
            int verifyMethod, Doors accessDoor, bool accessDoneByDoor, string deviceName,
            DeviceConnection objDevice, bool mustOpenCloseDoor,
            bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay, int doorID) {

            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            // The throttle is global, not per device, and uses the server clock rather than the
            // movement date. If the last accepted visitor was at second 0, a call at second 2 is
            // ignored and a call at second 3 or later proceeds. An ignored call returns an empty
            // message.
            if (DateTime.Now < _lastBioMaxLastVisitorProcess.AddSeconds(3)) {
                AccessUtils.AccessUtils.Log.Debug("Ignore moviment");
                return;
            }
            // The timestamp is updated only when the call is not ignored, so a burst of calls
            // cannot keep pushing the window forward.
            _lastBioMaxLastVisitorProcess = DateTime.Now;

            AccessUtils.AccessUtils.Log.Debug("RegisterProcessedVisitorMoviment");
            objVis.CardReq = cardReq;

            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            VisitorMoviments vMovs = new VisitorMoviments();
            // A movement already logged for this visitor and date is only warned about. It gets no
            // access check and no door action, and the message stays empty.
            if (vMovs.IsDuplicatedMovementLog(enrollNumber, movimentDate))
            {
                AccessUtils.AccessUtils.Log.Warn("Visitor nr : " + enrollNumber + " Moviment ignored ! moviment date : " +
                    movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
            {
                //check if it has access
                bool accessGranted = true;

                // Parking capacity is checked before the access rules. When the lot is above
                // capacity, HasVisitorAccess is skipped and access stays denied.
                if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice)) {
                    //parking lot capacity verification
                    AccessLogic.AccessEntities.ParkingLots pLot = new AccessLogic.AccessEntities.ParkingLots();
                    pLot.LoadParkingLotsDataByDevice(idDevice);
                    if (pLot.ActualOcupation > pLot.MaxCapacity) {
                        AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + pLot.ActualOcupation + " > " + pLot.MaxCapacity);
                        accessGranted = false;
                    }
                }

                if (accessGranted)
                {
                    AccessUtils.AccessUtils.Log.Debug("accessGranted");
                    // Access rules use the global parameters for holidays, card balance, entry and
                    // exit tolerances and anti-passback, together with the card number from the
                    // requisition set above.
                    accessGranted = objVis.HasVisitorAccess(enrollNumber, idDevice, movimentDate, verifyMethod,
                        accessDoor, _acTrack.Param.AllowAccessOnHolidays, accessDoneByDoor, _acTrack.Param.CardBalanceControl,
                        _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, mustCheckAccessSchedules, objVis.CardReq.CardNumber,
                        _acTrack.Param.IsAntiPassback, doorID, false);
                }

                //beep Sirene in case it is a visitor and an Exit and has access
                if (accessDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit && _acTrack.Param.ParkingLotManager && Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice) && accessGranted)
                {
                    // The sirene sounds only for a granted exit on a parking-lot controller while
                    // the parking-lot manager parameter is on. It uses the digital inputs stored
                    // for this device.
                    TryPlaySirene(idDevice, _deviceDigitalInputs[idDevice]);
                }

                if (mustOpenCloseDoor)
                {
                    if (accessGranted)
                    {
                        // With numberTimes at 1, the loop grants once and never sleeps. A larger
                        // count would open repeatedly, waiting timeBetween between opens.
                        int numberTimes = 1;
                        int timeBetween = 5;
                        try
                        {
                            // The setting is in seconds and is turned into milliseconds below, so
                            // "2" becomes 2000 ms. A missing key converts to 0, and only invalid
                            // text keeps the default of 5.
                            timeBetween = Convert.ToInt32(ConfigurationManager.AppSettings["MultipleOpensTimeToSleep"]);
                        }
                        catch
                        {
                            AccessUtils.AccessUtils.Log.Debug("Field MultipleOpensTimeToSleep missing in configuration file or invalid");
                        }
                        timeBetween *= 1000;
                        for (int i = 0; i < numberTimes; i++)
                        {
                            if ( i != 0 )
                                System.Threading.Thread.Sleep(timeBetween);
                            _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                        }
                    }
                    else
                    {
                        _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                    }
                }

                // Same master-visitor substitution as in the user path. It runs after access and
                // relays, so only the displayed number and name change, and errors keep the
                // original number.
                string number = enrollNumber.ToString();
                try {
                    DataTable dt = objVis.GetVisitor(objVis.IdVisitors, false);
                    if (dt != null && dt.Rows.Count > 0) {//MASTER VISITOR
                        if (Convert.ToBoolean(dt.Rows[0]["allowMasterAssociation"])) {
                            DataTable dtAssociation = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                            if (dtAssociation != null && dtAssociation.Rows.Count > 0) {
                                DataTable dtVisitor = objVis.GetVisitor(dtAssociation.Rows[0]["idVisitorsUnder"].ToString(), false);
                                if (dtVisitor != null && dtVisitor.Rows.Count > 0) {
                                    number = dtVisitor.Rows[0]["number"].ToString();
                                    objVis.LoadVisitorData(Convert.ToInt32(number));
                                }
                            }
                        }
                    }
                } catch (Exception ex) {
                    AccessUtils.AccessUtils.Log.Error("", ex); 
                }
                // Built after the possible reload, so the name and number reflect the associated
                // visitor while the type, direction and info come from objVis.VisitorMovs.
                message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"), number,
                    objVis.Name, Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType), deviceName, accessDoor.DoorName,
                    Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType), objVis.VisitorMovs.InfoString, objVis.VisitorMovs.MovimentType.ToString(), accessDoor.IdDoor);
            }
        }

        #endregion device events
    }
}
