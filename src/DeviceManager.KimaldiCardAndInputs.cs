/*
 * Handles events raised by Kimaldi devices: card reads, changes on the digital inputs and door
 * open or closed reports. A card read follows one of two paths. With external validation it checks
 * a web-service ticket. Otherwise it branches on the device's authentication type. RFID cards
 * either pass the printed-visitor-ticket checks or are resolved to an employee or visitor number
 * and handed to ProcessNewMoviment. Digital-input events copy the inputs into the shared
 * _deviceDigitalInputs table, drive the emergency door, the sirene and manual opening from it, and
 * then count parking-lot entries and exits through the shared _in_Out_Sequence. Occupancy and door
 * changes are broadcast to TCP clients.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using DeviceConnections;
using KimaldiKeyboardManager;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using System.Configuration;
using AccessUtils;
using System.Diagnostics;
using log4net;
using TCP_Messages.ServerToClientMessages;
using NetworkServerComunication;
using VirdiServer;
using System.Data;
using System.Media;
using AccessLogic.AccessCore;
using PanelDeviceConnection;


namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
                #region Events handlers

        #region Kimaldi
        /// <summary>
        /// Device card readed Event Handler
        /// </summary>
        private void _device_OnCardVerifyKimaldi(object sender, CardVerifyKimaldiEventArgs e)
        {
            // Every handler in this file starts by refreshing the device's last-communication
            // time, so even a read that is later denied counts as a sign that the device is alive.
            UpdateDeviceLastCommunication(e.IdDevice);

            Devices devices = new Devices();
            CardRequisition cardReq = new CardRequisition();
            // Stays -1 unless the RFID branch resolves the card to an employee or visitor number.
            int enrollEmployee = -1;
            // Read before the external-validation test but used only on the local path; with
            // validateExternal set, the authentication type has no effect.
            KeyboardManager.AutenticationType autType = devices.GetAutenticationType(e.IdDevice);

            // External mode sends the full card string to the web service and passes the result to
            // ProcessExternalMoviment whatever the device's authentication type is.
            if (_acTrack.validateExternal)
            {
                string cardNumber = e.AllCardInfo;
                bool validTicket = _acTrack.validateWebServiceTicket(cardNumber);
                AccessUtils.AccessUtils.Log.Debug("_device_OnCardVerifyKimaldi: e.IdDevice: " + e.IdDevice + "  e.DoorType: " + e.DoorType);
                // Doors are found in two steps: _deviceDoors maps a device id to a Hashtable keyed
                // by door type. A device or door type with no entry gives null, and the cast then
                // hands null on as the door.
                Doors aDoor = ((Doors)(((Hashtable)_deviceDoors[e.IdDevice])[e.DoorType]));

                ProcessExternalMoviment(validTicket, cardNumber, e.IdDevice, e.IpAddressDevice, DateTime.Now, Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice), 1, aDoor, true, cardReq, ((DeviceConnection)_acTrack.Devs.AllDevices[e.IdDevice]).DigitalInput, e.CommonIdDevice);
            }
            else
            {
                // Only the two RFID authentication types run the ticket checks and the employee
                // lookup; the fingerprint type returns at once and the keyboard type only prepares
                // PIN entry.
                if (autType == KeyboardManager.AutenticationType.RFIDCardPlusPIN || autType == KeyboardManager.AutenticationType.RFIDCardOnly)
                {

                    // The same door lookup is needed here because the ticket branch and
                    // ProcessNewMoviment both use the door's movement type and relay number.
                    Doors aDoor = ((Doors)(((Hashtable)_deviceDoors[e.IdDevice])[e.DoorType]));

                    string verifyQualeno = ConfigurationManager.AppSettings["VerifyQualeno"];

                    //se vieres cartoes 560... tenho de ir verificar à tabela do printTicket
                    if (Convert.ToBoolean(verifyQualeno))
                    {
                        // Only card numbers with this prefix are looked up among the printed
                        // visitor tickets. Any other card, or a prefixed card with no ticket row,
                        // falls through to the employee lookup further down.
                        if (e.AllCardInfo.StartsWith("560"))
                        {
                            Visitors visitors = new Visitors();
                            AccessUtils.AccessUtils.Log.Debug("Barcode number, check permissions direct in dailly table");
                            // Only the first returned row is read below, so if several rows match,
                            // only the first one decides.
                            DataTable dtTickets = visitors.GetVisitorsTickets(e.AllCardInfo);

                            if (dtTickets != null && dtTickets.Rows.Count > 0)
                            {
                                AccessUtils.AccessUtils.Log.Debug("Ticket exist, number: " + e.AllCardInfo);
                                AccessUtils.AccessUtils.Log.Debug("VerifyQualeno");

                                DateTime now = DateTime.Now;
                                // Print time of the ticket; the 15- and 60-minute limits below are
                                // both measured from it.
                                DateTime datePrint = Convert.ToDateTime(dtTickets.Rows[0]["datePrint"]);
                                string cardNumber = e.AllCardInfo;
                                string idVisitorsPrintTickets = dtTickets.Rows[0]["idVisitorsPrintTickets"].ToString();
                                string idDevicePrint = dtTickets.Rows[0]["idDevices"].ToString();
                                string idDevice = e.IdDevice;
                                string idVisitors = dtTickets.Rows[0]["idVisitors"].ToString();
                                // These two flags record whether the ticket has already been used
                                // at an entry door and at an exit door. They are set only on a
                                // granted access, just before the door relay is triggered.
                                bool alreadyEnter = Convert.ToBoolean(dtTickets.Rows[0]["alreadyEnter"]);
                                bool alreadyExit = Convert.ToBoolean(dtTickets.Rows[0]["alreadyExit"]);
                                VisitorMoviments visitorMov = new VisitorMoviments();

                                AccessUtils.AccessUtils.Log.Debug("DateTime.Now.Date: " + now.ToString("yyyy-MM-dd HH:mm:ss"));
                                AccessUtils.AccessUtils.Log.Debug("datePrint: " + datePrint.ToString("yyyy-MM-dd HH:mm:ss"));
                                AccessUtils.AccessUtils.Log.Debug("aDoor.DoorMovimentType: " + aDoor.DoorMovimentType);
                                AccessUtils.AccessUtils.Log.Debug("idDevice: " + idDevice);
                                AccessUtils.AccessUtils.Log.Debug("idDevicePrint: " + idDevicePrint);
                                AccessUtils.AccessUtils.Log.Debug("idVisitors: " + idVisitors);
                                AccessUtils.AccessUtils.Log.Debug("cardNumber: " + cardNumber);
                                AccessUtils.AccessUtils.Log.Debug("alreadyEnter: " + alreadyEnter);
                                AccessUtils.AccessUtils.Log.Debug("alreadyExit: " + alreadyExit);

                                // A door counts as entry or exit under either of two oid families.
                                // A door that is neither skips every direction check and can only
                                // be refused by the 60-minute limit; if it is granted, neither
                                // ticket flag is updated.
                                bool isEntryDoor = aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeEntry || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionEntry;
                                bool isExitDoor = aDoor.DoorMovimentType == Oids.oidDoorMovimentTypeExit || aDoor.DoorMovimentType == Oids.oidMovimentsDirectionExit;

                                // The first check that fails writes an AccessDenied visitor
                                // movement with its own reason and returns, so the order of these
                                // checks decides the reason recorded. Example: printed at 10:00,
                                // an entry at 10:20 is refused here, while an exit at 10:20 passes
                                // on to the next checks.
                                if (DateTime.Now > datePrint.AddMinutes(15) && isEntryDoor)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because of entry after 15min");
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorEntryTimeExpired), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + " expired: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                // Applies to every door type. Example: printed at 10:00, any read
                                // after 11:00 is refused here, but an entry after 10:15 has
                                // already been refused by the check above.
                                if (DateTime.Now > datePrint.AddMinutes(60))
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because of card expired");
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorCardExpired), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + " expired: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                // Only one entry per ticket; a second read at an entry door after
                                // a granted entry is refused.
                                if (alreadyEnter && isEntryDoor)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because of dual entry");
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorDualEntry), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                // An exit needs a granted entry first, so a ticket that never
                                // entered cannot be used to leave.
                                if (!alreadyEnter && isExitDoor)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because no entry before exit");
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNoEntryBeforeExit), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                // Only one exit per ticket, in the same way as the entry rule
                                // above.
                                if (alreadyExit && isExitDoor)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because of dual exit");
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorDualExit), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                // An entry is allowed only at the device that printed the ticket.
                                // The ids are compared as exact strings, so a difference in case
                                // counts as a different device.
                                if (isEntryDoor && idDevice != idDevicePrint)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("Access Denied because visitors does not print ticket on this device");
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorWrongDevice), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " has card " + cardNumber + ": idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                // Starts as allowed. Only an exit whose print device belongs to
                                // one of the three listed groups can set it to false; a ticket
                                // printed on any other device may leave through any exit door.
                                bool permitAccess = true;
                                // Exits must happen within the same group of device ids as the
                                // ticket's print device. Example: a ticket printed at a device in
                                // the first group and read at an exit device of the second group
                                // sets permitAccess to false and is refused below with
                                // VisitorNotInDevice.
                                if (isExitDoor)
                                {
                                    AccessUtils.AccessUtils.Log.Debug("id device visitor is in: " + idDevicePrint);

                                    // The print device is in the first group of ids; only an exit
                                    // device from this same pair keeps access allowed.
                                    if (idDevicePrint == "d3ccff05-4988-43a9-994c-926d6b1c3940" || idDevicePrint == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor is on PRAGAL");
                                        if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Permit Access!");
                                            permitAccess = true;
                                        }
                                        else if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                            permitAccess = false;
                                        }
                                        else if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                            permitAccess = false;
                                        }
                                        else
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                            permitAccess = false;
                                        }
                                    }

                                    // The print device is in the second group; the three group
                                    // tests are not chained with else, but a print id can match
                                    // only one of them because the groups share no id.
                                    if (idDevicePrint == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevicePrint == "f7638c8a-424c-4635-9408-664eb1612e81")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor is on FOGUETEIRO");
                                        if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Permit Access!");
                                            permitAccess = true;
                                        }
                                        else if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                            permitAccess = false;
                                        }
                                        else if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Denied Access!");
                                            permitAccess = false;
                                        }
                                        else
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                            permitAccess = false;
                                        }
                                    }

                                    // The third group has a single device, so the exit has to be
                                    // read at that same device.
                                    if (idDevicePrint == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                    {
                                        AccessUtils.AccessUtils.Log.Debug("Visitor is on CORROIOS");
                                        if (idDevice == "3b765107-c4c1-4d29-9c1a-c74de091f7be")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on CORROIOS. Permit Access!");
                                            permitAccess = true;
                                        }
                                        else if (idDevice == "2b0d4069-7583-4add-8b11-dcd6edf49043" || idDevice == "f7638c8a-424c-4635-9408-664eb1612e81")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on FOGUETEIRO. Denied Access!");
                                            permitAccess = false;
                                        }
                                        else if (idDevice == "6a43bb9f-b98e-47c6-86d7-e23e988acd7e" || idDevice == "d3ccff05-4988-43a9-994c-926d6b1c3940")
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on PRAGAL. Denied Access!");
                                            permitAccess = false;
                                        }
                                        else
                                        {
                                            AccessUtils.AccessUtils.Log.Debug("Visitor try to exit on ID DEVICE NOT RECOGNIZED. Denied Access!");
                                            permitAccess = false;
                                        }
                                    }
                                }

                                // A refusal here is recorded with its own reason, separate from
                                // the time and duplicate checks above, and ends the handler before
                                // any ticket flag changes.
                                if (!permitAccess)
                                {
                                    visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessDenied, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotInDevice), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                    visitorMov.AddMoveDB(false);
                                    AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " is not in device: idDev " + idDevice + ", idDoor : " + aDoor.IdDoor);
                                    return;
                                }

                                AccessUtils.AccessUtils.Log.Debug("VerifyQualeno: Discount card ");
                                // The ticket is marked as used before the granted movement is
                                // stored and the relay is triggered, so a failure further down
                                // still leaves the ticket counted.
                                if (isEntryDoor)
                                {
                                    visitors.UpdateVisitorsPrintTicketsAlreadyEnter(idVisitorsPrintTickets);
                                }
                                else if (isExitDoor)
                                {
                                    visitors.UpdateVisitorsPrintTicketsAlreadyExit(idVisitorsPrintTickets);
                                }

                                // Records the granted visitor movement with the card number and
                                // door before the door is opened.
                                visitorMov = new VisitorMoviments(idVisitors, now.Day, now.Month, now.Year, now, Oids.oidMovimentsTypeAccessGranted, idDevice, string.Empty, false, Moviments.GetMovInfoString(Moviments.MovInfoString.AccessGranted), aDoor, aDoor.DoorMovimentType, cardNumber, -1);
                                visitorMov.AddMoveDB(false);
                                AccessUtils.AccessUtils.Log.Info("HasVisitorsAccess : Visitors nr " + idVisitors + " access on parking lot device " + idDevice + "  idDoor : " + aDoor.IdDoor);

                                // The relay connection comes from _deviceList keyed by the common
                                // device id, while the manual-closing flag is read for the reading
                                // device id; the door's relay number selects the output.
                                _acTrack.Devs.GrantAccess(idDevice, (DeviceConnection)_deviceList[e.CommonIdDevice], aDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                                return;
                            }
                        }
                    }

                    // Cards outside the ticket path are first looked up as employee RFID cards; -1
                    // means no employee holds this card.
                    AccessLogic.AccessEntities.Employees employees = new AccessLogic.AccessEntities.Employees();
                    enrollEmployee = employees.GetEmployeeEnrollEmployeeByRfidCard(e.AllCardInfo);

                    AccessUtils.AccessUtils.Log.Debug("User number from card kimaldi : " + enrollEmployee);
                    // If no employee matches, the card is tried as a visitor card requisition. The
                    // requisition object is filled here and passed on to ProcessNewMoviment; its
                    // VisitorNumber becomes the user number.
                    if (enrollEmployee == -1)
                    {
                        cardReq.GetVisitorCardRequisition(e.AllCardInfo, false);
                        enrollEmployee = cardReq.VisitorNumber;
                    }

                    AccessUtils.AccessUtils.Log.Debug("_device_OnCardVerifyKimaldi: e.IdDevice: " + e.IdDevice + "  e.DoorType: " + e.DoorType);
                    AccessUtils.AccessUtils.Log.Debug("aDoor:  " + aDoor.RelayNumber);
                    // Hands the resolved number, the door, the filled card requisition and the
                    // device's digital input to ProcessNewMoviment, which decides whether access
                    // is granted.
                    ProcessNewMoviment(0, enrollEmployee, e.IdDevice, e.IpAddressDevice, DateTime.Now, Devices.GetDeviceName(_acTrack.Devs.DtDevices, e.IdDevice), 1, aDoor, true, cardReq, ((DeviceConnection)_acTrack.Devs.AllDevices[e.IdDevice]).DigitalInput, e.CommonIdDevice, -1, -1, -1, "-1");
                }
                else if (autType == KeyboardManager.AutenticationType.RFIDCardPlusFingerPrint)
                {
                    // For card-plus-fingerprint devices a card read alone produces no movement in
                    // this handler.
                    return;
                }
                else if (autType == KeyboardManager.AutenticationType.Keyboard)
                {
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StartKeysListen();
                    // Keyboard mode keeps the card number in the shared _readedCardNumber field,
                    // so a card read on any keyboard device replaces the last stored number. The
                    // prompt is then shown and the keyboard timer is restarted by stopping and
                    // starting it.
                    _readedCardNumber = e.CardNumber.ToString();
                    ((DeviceConnection)_deviceList[e.IdDevice]).WriteToLCD(0, 0, "Introduza Password: ");
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StopTimer();
                    ((KeyboardManager)_devicesKeyManagers[e.IdDevice]).StartTimer();
                }
            }
        }
        #endregion

        #region Kimaldi DigitalInput

        /// <summary>
        /// Every change of the digital inputs runs three independent try blocks: logging, the
        /// safety actions that use the stored inputs, and parking-lot counting. A failure in one
        /// block does not stop the next, except that the last block returns early when no sensor
        /// sequence is found or the lot is empty on an exit.
        /// </summary>
        private void _device_OnKimaldiDigitalInput(object sender, KimaldiOnDigitalInputEventArgs e)
        {
            try
            {
                UpdateDeviceLastCommunication(e.IdDevice);
                AccessUtils.AccessUtils.Log.Debug("entry on _device_OnKimaldiDigitalInput! idDevice : " + e.IdDevice);

                // Inputs are read by keys 1 to 4; a missing key gives null, ToString then throws,
                // and the first catch logs it at debug level without stopping processing.
                AccessUtils.AccessUtils.Log.Debug("digital input 1 : " + e.DigitalInputs[1].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 2 : " + e.DigitalInputs[2].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 3 : " + e.DigitalInputs[3].ToString());
                AccessUtils.AccessUtils.Log.Debug("digital input 4 : " + e.DigitalInputs[4].ToString());

               
            }
            catch(Exception ex)
            {
                AccessUtils.AccessUtils.Log.Debug("error loging digital inputs on device",ex);
            }
            try
            {
                // The first event of a device adds an entry, and the next line always replaces it.
                // CopyHash normally stores a new Hashtable rather than the event's own table, but
                // if copying fails the event's table itself is stored.
                if (!_deviceDigitalInputs.ContainsKey(e.IdDevice)) { _deviceDigitalInputs.Add(e.IdDevice, e.DigitalInputs); }
            
                _deviceDigitalInputs[e.IdDevice] = CopyHash(e.DigitalInputs);

                // All three calls read the stored copy just saved. The emergency door and the
                // sirene stop catch their own errors, but a failure in PrepareManualOpenning goes
                // to the "Digital input error!" log.
                TryPlayEmergencyDoor(e.IdDevice, _deviceDigitalInputs[e.IdDevice]);
                TryStopSirene(e.IdDevice, _deviceDigitalInputs[e.IdDevice]);
                PrepareManualOpenning(e.IdDevice, e.CommonIdDevice);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Digital input error!", ex);
            }
            try
            {
            
                ParkingLotSensors plotSensors;
                // A new in/out sequence is started only when the current one has no performed
                // steps; otherwise this event continues the stored _in_Out_Sequence, which is
                // shared by all devices.
                if (_in_Out_Sequence.PerformedSequence.Count == 0)
                {
                    plotSensors = new ParkingLotSensors();
                    // GetSensorsSequence reports through its return value whether any sensor is
                    // active; with none active the handler returns before any occupancy is loaded
                    // or changed.
                    if (!plotSensors.GetSensorsSequence(_deviceDigitalInputs[e.IdDevice], e.IdDevice, out plotSensors))
                    {
                        AccessUtils.AccessUtils.Log.Info("No one sensor is active");
                        return;
                    }
                    // The direction found by the sensors is fixed here for the new sequence and
                    // decides below whether the count goes up or down.
                    _in_Out_Sequence = new IN_OUT_SensorsSequence(plotSensors.MovDirection, plotSensors);
                }

                AccessLogic.AccessEntities.ParkingLots parkLot = new AccessLogic.AccessEntities.ParkingLots();
                // The lot is reloaded from storage on every event, so the occupancy used below is
                // the stored value, not one kept in memory.
                parkLot.LoadParkingLotsData(_in_Out_Sequence.PLotSensors.IdParkingLots);

                // When the lot is full on an entry, the condition is only logged and processing
                // goes on, so the count can still be incremented below.
                if (parkLot.ActualOcupation == parkLot.MaxCapacity && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation "+parkLot.ActualOcupation+" > " + parkLot.MaxCapacity);
                }

                // An exit from an empty lot returns here, so this path never decrements the stored
                // occupancy below zero.
                if (parkLot.ActualOcupation == 0 && _in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    AccessUtils.AccessUtils.Log.Debug("Parking Lot actual ocupation " + parkLot.ActualOcupation + " == 0");
                    return;
                }

                // Each counted movement changes the occupancy by one, saves it, broadcasts a
                // ParkingLotCount_SC with the lot id, capacity and new occupancy to all TCP
                // clients, and refreshes the panels. Example: 49 of 50 on an entry becomes 50, and
                // 50 is what is broadcast.
                if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Entry)
                {
                    parkLot.IncrementActualOcupation();
                    parkLot.UpdateActualOcupation();
                    ParkingLotCount_SC aParkCount = new ParkingLotCount_SC(parkLot.IdParkingLots, parkLot.MaxCapacity, parkLot.ActualOcupation);
                    broadcastTCPMessage(aParkCount.GetByteListFromObject());
                    UpdatePanelsText(e.IdDevice, e.CommonIdDevice, parkLot);
                }
                else if (_in_Out_Sequence.MovimentType == Moviments.MovDirectionType.Exit)
                {
                    parkLot.DecrementActualOcupation();
                    parkLot.UpdateActualOcupation();
                    ParkingLotCount_SC aParkCount = new ParkingLotCount_SC(parkLot.IdParkingLots, parkLot.MaxCapacity, parkLot.ActualOcupation);
                    broadcastTCPMessage(aParkCount.GetByteListFromObject());
                    UpdatePanelsText(e.IdDevice, e.CommonIdDevice, parkLot);
                }
            }
            catch
            {
                // Any failure in counting is logged as fatal without the exception details, and
                // the event ends there.
                AccessUtils.AccessUtils.Log.Fatal("Error on digital input!!");
            }
        }

        #endregion


        #region door status event handler

        /// <summary>
        /// Only the open and closed states are broadcast; any other door status leaves doorMessage
        /// null and nothing is sent, though the last-communication time is still updated.
        /// </summary>
        void _device_DoorStatusHandler(object sender, DoorStatusEventArgs e)
        {
            UpdateDeviceLastCommunication(e.IdDevice);

            DoorStatus_SC doorMessage=null;

            if (e.DoorStatus == DeviceConnection.DoorStatusType.DoorOpen)
            {
                doorMessage = new DoorStatus_SC(e.IdDevice, e.IdDoor, true);
            }
            else if (e.DoorStatus == DeviceConnection.DoorStatusType.DoorClosed)
            {
                doorMessage = new DoorStatus_SC(e.IdDevice, e.IdDoor, false);
            }

            if (doorMessage != null)
                broadcastTCPMessage(doorMessage.GetByteListFromObject());
        }

        #endregion

        /// <summary>
        /// Shallow copy of a digital-input table whose keys must be ints. A key of another type
        /// makes the foreach cast throw; the error is logged and the original table is returned
        /// instead of a copy.
        /// </summary>
        private Hashtable CopyHash(Hashtable hash)
        {
            Hashtable copy = new Hashtable();
            try
            {
            

                foreach (int sens in hash.Keys)
                {
                    // The ContainsKey test never fails on a fresh table whose source keys are
                    // already unique; it only keeps Add from throwing on a duplicate.
                    if (!copy.ContainsKey(sens)) copy.Add(sens, hash[sens]);
                    
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error copying hash!!!",ex);
                return hash;
            }

            return copy;
        }


        /// <summary>
        /// Plays the device's sirene when the configured sirene sensor reads 1, but only while
        /// _currentMovimentDevice has an entry for the device. Any exception, including a device
        /// with no registered sirene player, is logged as a warning.
        /// </summary>
        private void TryPlaySirene(string idDevice, Hashtable digitalInputs)
        {
            try
            {

                if (IsSireneSensorActive(digitalInputs))
                {


                    if (_currentMovimentDevice.ContainsKey(idDevice))
                    {
                        AccessUtils.AccessUtils.Log.Info("IsSireneSensorActive");
                        AccessUtils.AccessUtils.Log.Info("Ii goint out, play sirene");
                        _devicesSirenes[idDevice].Play(true);
                    }
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Warn("Error trying to play sirene!!!",ex);
            }
        }

        /// <summary>
        /// Stops the sirene only when the play sensor is off and the stop sensor is on. Players are
        /// added only by PrepareManualOpenning, so a device that never met its three-input
        /// condition has no player here, and the resulting error is logged as a warning.
        /// </summary>
        private void TryStopSirene(string idDevice, Hashtable digitalInputs)
        {
            try
            {

                if (!IsSireneSensorActive(digitalInputs) && IsSireneSensorStopActive(digitalInputs))
                {
                    AccessUtils.AccessUtils.Log.Info("Need stop playing");
                    _devicesSirenes[idDevice].StopPlaying();
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Warn("Error trying to play sirene!!!",ex);
            }
        }


        /// <summary>
        /// Acts only when the event comes from the configured emergency-door device. An input value
        /// of 1 plays the configured sound and broadcasts an open status, 0 broadcasts a closed
        /// status, and any other value does nothing.
        /// </summary>
        private void TryPlayEmergencyDoor(string idDevice, Hashtable digitalInputs)
        {
            AccessUtils.AccessUtils.Log.Debug(">>entry on try play emergency door");
            try
            {

                // A missing sensor key gives null, which Convert.ToInt32 turns into 0, so a device
                // without that input is reported as closed.
                if (idDevice == GetEmergencyDoorIdDevice() && Convert.ToInt32(digitalInputs[GetEmergencyDoorSensor()]) == 1)
                {
                    AccessUtils.AccessUtils.Log.Info(">>EMERGENCY DOOR IS OPEN!!");
                    Sounds aSound = new Sounds(GetEmergencyDoorSound());

                    SoundManager aSoundManager = new SoundManager(aSound);
                    aSoundManager.PlaySound(GetSoundDirectory());

                    // The message puts "0" in the device position and the emergency device id in
                    // the door position, compared with the (device, door) order used in
                    // _device_DoorStatusHandler.
                    DoorStatus_SC doorMessageOpen = new DoorStatus_SC("0", GetEmergencyDoorIdDevice(), true);
                    broadcastTCPMessage(doorMessageOpen.GetByteListFromObject());
                }
                else if (idDevice == GetEmergencyDoorIdDevice() && Convert.ToInt32(digitalInputs[GetEmergencyDoorSensor()]) == 0)
                {
                    // The closed state only broadcasts a message; no sound is stopped here.
                    AccessUtils.AccessUtils.Log.Info(">>EMERGENCY DOOR IS CLOSED!!");

                    DoorStatus_SC doorMessageClose = new DoorStatus_SC("0", GetEmergencyDoorIdDevice(), false);
                    broadcastTCPMessage(doorMessageClose.GetByteListFromObject());
                }

            }
            catch(Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error Try to play emergency door sound",ex);
            }

            AccessUtils.AccessUtils.Log.Debug(">>out of try play emergency door");

        }
        /// <summary>
        /// Check enabled sensor board digital inputs
        /// </summary>
        private bool IsSireneSensorActive(Hashtable digitalInputs)
        {
            try
            {
                // A missing sensor key yields null and Convert.ToInt32 gives 0, so an absent input
                // counts as not active rather than as an error.
                if (Convert.ToInt32(digitalInputs[GetSireneSensor()]) == 1) return true;
                return false;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error on IsSireneSensorActive", ex);
                return false;
            }
        }

        private bool IsSireneSensorStopActive(Hashtable digitalInputs)
        {
            try
            {
                // Same rule as the play sensor, applied to the stop-sirene input: only the exact
                // value 1 counts as active.
                if (Convert.ToInt32(digitalInputs[GetSireneSensorStop()]) == 1) return true;
                return false;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error on IsSireneSensorActive", ex);
                return false;
            }
        }

        /// <summary>
        /// Get sensor that stop device digital input
        /// </summary>
        private int GetSireneSensorStop()
        {
            try
            {
                // A missing setting converts to 0, not to the fallback, so the default of 1 below
                // applies only when the setting is present but not a valid number.
                return Convert.ToInt32(ConfigurationManager.AppSettings["sensorStopSirene"]);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error getting stop sirene sensor!", ex);
                return 1;
            }
        }


        /// <summary>
        /// Get sensor that plays the sirene
        /// </summary>
        private int GetSireneSensor()
        {
            try
            {
                // As with the stop sensor, an absent setting gives sensor 0; the fallback of 2 is
                // used only when the value cannot be converted.
                return Convert.ToInt32(ConfigurationManager.AppSettings["sensorPlaySirene"]);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error getting sirene sensor!", ex);
                return 2;
            }
        }

        /// <summary>
        /// All sensor plus emergency button actived play sirene
        /// </summary>
        private void PrepareManualOpenning(string idDevice, string idCommonDevice)
        {
            // Here a missing setting or an explicit 0 both convert to 0 and are replaced by the
            // defaults 1, 2 and 4. A non-numeric value throws, and this method has no catch of its
            // own.
            int SensorA = Convert.ToInt32(ConfigurationManager.AppSettings["SensorA"]);
            if (SensorA == 0) SensorA = 1;
            int SensorB = Convert.ToInt32(ConfigurationManager.AppSettings["SensorB"]);
            if (SensorB == 0) SensorB = 2;
            int sensorButton = Convert.ToInt32(ConfigurationManager.AppSettings["SensorButton"]);
            if (sensorButton == 0) sensorButton = 4;

            // The casts expect the stored inputs of this device to already hold int values for
            // the sensors and the button.
            if ((int)_deviceDigitalInputs[idDevice][SensorA] == 1 &&
                    (int)_deviceDigitalInputs[idDevice][SensorB] == 1 &&
                    (int)_deviceDigitalInputs[idDevice][sensorButton] == 1)
            { 
            
                // The sirene player for a device is created on the first time all three inputs are
                // 1 and then reused. It drives the relay of the connection found by the common
                // device id but is stored under the reading device id.
                if (!_devicesSirenes.ContainsKey(idDevice))
                {

                    DeviceConnection aDevice = ((DeviceConnection)_deviceList[idCommonDevice]);
                    // The relay number and the active time come from SirenePlayer's own static
                    // getters, so every player created here uses the same relay and active time.
                    SirenePlayer aPlayer = new SirenePlayer(SirenePlayer.GetSireneRelay(), aDevice, SirenePlayer.GetSireneActiveTime(), idDevice);

                    _devicesSirenes.Add(idDevice, aPlayer);
                }

                SirenePlayer ASirene = _devicesSirenes[idDevice];
                // Play is called on every event where all three inputs read 1, not only when the
                // condition first becomes true.
                ASirene.Play(true);


            }

        }

        #endregion
    }
}
