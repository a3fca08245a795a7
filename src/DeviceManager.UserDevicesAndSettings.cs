/*
 * Pushes one employee's credentials, card, fingerprints, face and schedule to a connected access
 * or time device, and records the assignment in the database. It also holds small helpers for app
 * settings, the TCP broadcast, door and card lookups, and panel events. SetUserDevice goes in a
 * fixed order: reconnect, load the employee and card, then fingerprint, face and schedule data,
 * then a write phase chosen by device type, and finally time zones. It returns true only when the
 * accumulated bResult is true, and only then updates the employee row. The members share the
 * device and door tables, the TCP manager and the sensor pair table kept on this partial class.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Collections;
using System.Data;
using System.Threading;
using System.Net;
using System.Collections.Concurrent;

using NetworkServerComunication;
using AccessLogic.AccessEntities;
using DeviceConnections;
using AccessLogic.AccessDevices;
using AccessUtils;
using AccessLogic;
using SupremaServer;
using VirdiServer;
using TCP_Messages;
using ThermalDotNet;
using PanelDeviceConnection;
using System.Diagnostics;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Returns true when the user was written or recorded, and false when the device is
        /// unknown, stays disconnected, a send fails or any exception escapes. Each call creates
        /// its own data-access objects, so state carries between calls only through the device
        /// object and the database. bResult is overwritten or ANDed through several phases, and
        /// only its last value decides the result.
        /// </summary>
        public bool SetUserDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasAccess, int privilege, int doorsInBio,bool hasPalm)
        {
            // The id "0" returns success at once, touching neither a device nor the database.
            if (deviceID == "0")
            {
                return true;
            }

            try
            {
                // An id missing from _deviceList skips the whole body and reaches the final return
                // false.
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[deviceID];
                    // Only one reconnect is attempted, with 100 ms pauses on either side, and the
                    // second Connected check decides whether to give up.
                    if (!device.Connected)
                    {
                        System.Threading.Thread.Sleep(100);
                        device.ConnectEthernet();
                        System.Threading.Thread.Sleep(100);
                    }
                    if (!device.Connected)
                    {
                        AccessUtils.AccessUtils.Log.Debug("Device is not connected: " + device.Name);
                        return false;
                    }

                    // The last communication time is stamped as soon as the device answers, before
                    // any lookup that could throw.
                    this.UpdateDeviceLastCommunication(deviceID);

                    AccessLogic.AccessEntities.Employees en = new AccessLogic.AccessEntities.Employees();

                    // If the enroll number matches no employee, Rows[0] throws; the outer catch
                    // logs it and the method returns false.
                    System.Data.DataTable dtBasicInfo = en.GetEmployeeFromNumber(enrollNumber, false);

                    string idEmployee = dtBasicInfo.Rows[0]["idEmployees"].ToString();


                    // For this device type nothing is sent to the hardware. Only the
                    // device-to-employee link is stored, unless it already exists, and the method
                    // returns true without calling UpdateEmployee.
                    if (device.DeviceType == DeviceConnection.DevicesType.EMO_ATHENA || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.EMO_ATHENA)
                    {
                        AccessLogic.AccessDevices.Devices d = new AccessLogic.AccessDevices.Devices();

                        if (!d.IsUserAlreadyInDevice(device.IdDevice, idEmployee))
                        {
                            // Convert.ToInt32 on a bool gives 1 for true and 0 for false, which is
                            // how each flag is stored.
                            d.AddUserToDevice(device.IdDevice, idEmployee, doorsInBio, privilege, Convert.ToInt32(hasPassword),
                                Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm),Convert.ToInt32(hasAccess),
                                enrollNumber);
                        }

                        return true;
                    }
                    // The devicename column, not the employee id, is the name that SetUserInfo and
                    // SetCompleteUserInfo send.
                    string devicename = dtBasicInfo.Rows[0]["devicename"].ToString();

                    int password = 0;
                    // A null (DBNull) or non-numeric password throws inside Convert and leaves
                    // password at 0.
                    try
                    {
                        password = Convert.ToInt32(dtBasicInfo.Rows[0]["password"]);
                    }
                    catch { }

                    ///
                    /// Cards
                    ///
                    AccessLogic.AccessEntities.Cards cs = new AccessLogic.AccessEntities.Cards();

                    // "0" and 0 mean no card. Later steps test these defaults: the tag lookup runs
                    // only while uNumberRFID is still 0.
                    string numberRFID = "0";
                    UInt32 uNumberRFID = 0;
                    int customID = 0;
                    string cardNumber = "";
                    string cardNumberIntegration = "";

                    DataTable tableCards = cs.GetEmployeeRFID_Card(idEmployee);
                    // Card data is used only when the caller asks for cards, at least one card row
                    // exists and the active-card check passes.
                    if (tableCards != null && tableCards.Rows.Count > 0 && hasCard)
                    {
                        bool hasActiveCards = AccessUtils.AccessUtils.HasEmployeeActiveCard(tableCards);


                        if (hasActiveCards)
                        {
                            try
                            {
                                int index = 0;

                                if (tableCards.Rows.Count > 1)
                                {
                                    // The longest number length seen so far. The loop selects the
                                    // card whose number string is longest, and the earliest row wins
                                    // on ties, so the reader gets one card per user even when the
                                    // employee has several.
                                    int longestNumberLength = tableCards.Rows[0]["number"].ToString().Length;

                                    for (int i = 1; i < tableCards.Rows.Count; i++)
                                    {
                                        if (tableCards.Rows[i]["number"].ToString().Length > longestNumberLength)
                                        {
                                            index = i;
                                            longestNumberLength = tableCards.Rows[i]["number"].ToString().Length;
                                        }
                                    }
                                }

                                // The second card is captured only when the device wants two cards
                                // and has a positive enroll offset. Both strings must end up
                                // non-empty for the second record to be sent later.
                                if (device.NeedSentTwoCards == true && device.NumberToAddTwoCards > 0)
                                {
                                    cardNumber = tableCards.Rows[index]["number"].ToString();
                                    cardNumberIntegration = tableCards.Rows[index]["numberIntegration"].ToString();
                                }


                                // Integrated devices needing conversion send the numberIntegration
                                // column. In that case uNumberRFID stays 0, because it is set only
                                // in the fallback branch below.
                                if (device.IsIntegrated == true && device.NeedCardConversion)
                                {
                                    numberRFID = tableCards.Rows[index]["numberIntegration"].ToString();
                                }

                                // This branch is reached when no integration number was taken or
                                // it was empty or "0". The raw number column is then sent as both
                                // the string and the numeric card.
                                if (numberRFID == "" || numberRFID == "0")
                                {
                                    numberRFID = tableCards.Rows[index]["number"].ToString();

                                    UInt64 numRFID = Convert.ToUInt64(tableCards.Rows[index]["number"]);

                                    // The comparison is strict. For example, 123456 passes through
                                    // unchanged, while 4294967295 or 4294967296 both become 1.
                                    if (numRFID < UInt32.MaxValue)
                                    {

                                        uNumberRFID = Convert.ToUInt32(tableCards.Rows[index]["number"]);
                                    }
                                    else
                                    {
                                        uNumberRFID = 1;
                                    }
                                }



                                // Any conversion error in this block is logged and swallowed, and
                                // values assigned before the failing line are kept. A bad
                                // customID, for example, leaves a card number already chosen.
                                customID = Convert.ToInt32(tableCards.Rows[index]["customID"]);
                            }
                            catch (Exception ex)
                            {
                                AccessUtils.AccessUtils.Log.Error("", ex);
                            }

                        }
                    }


                    /// in systemx set the tag too:
                    try
                    {

                        // For the two time-track types checked here, a user with no numeric card
                        // gets one from the employee's tag instead.
                        if ((device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.STARNET_X_IO || device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.STARNET_X_IO_KEYPAD_TECLADO_INTELIGENTE) && uNumberRFID == 0)
                        {
                            String num = "";

                            DataTable table = en.GetTagOfEmployee(idEmployee);
                            if (table != null && table.Rows.Count > 0)
                            {
                                num = table.Rows[0]["number"].ToString();

                                // Only the last six characters are parsed as hex. For example,
                                // "00A1B2C3D4" becomes "B2C3D4", which is 11715540. An empty or
                                // non-hex tag throws and is logged, leaving uNumberRFID at 0.
                                if (num.Length > 6)
                                {
                                    num = num.Substring(num.Length - 6, 6);
                                }

                                int number = int.Parse(num, System.Globalization.NumberStyles.HexNumber);

                                uNumberRFID = Convert.ToUInt32(number);

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AccessUtils.AccessUtils.Log.Error(ex.Message, ex);
                    }

                    ///
                    /// FingerPrints
                    /// 

                    AccessLogic.AccessEntities.FingerPrints fing = new AccessLogic.AccessEntities.FingerPrints();

                    // When fingerprints are not requested or none are found, an empty table stands
                    // in. The later filter then works on no rows instead of the stored templates.
                    DataTable fingTable = fing.GetEmployeeFingerPrint(idEmployee);
                    if (fingTable == null || !hasFingerPrint)
                    {
                        fingTable = new DataTable();
                    }

                    ///
                    ///
                    /// Faces
                    /// 
                    AccessLogic.AccessEntities.Faces face = new AccessLogic.AccessEntities.Faces();

                    DataTable faceTable = face.GetEmployeeFace(idEmployee);
                    // Same rule for faces: the flag being off or no data both give an empty table.
                    if (faceTable == null || !hasFace)
                    {
                        faceTable = new DataTable();
                    }

                    bool bResult = false;

                    bool atLeastOneUser = device.RefreshData();
                    

                    ///
                    /// Get user timezones from employee:
                    string startDate = "";
                    string endDate = "";
                    string idTimeZones = "";

                    DateTime dtNow = DateTime.Now;
                    AccessLogic.AccessEntities.Schedules sch = new AccessLogic.AccessEntities.Schedules();
                    // Schedule rows are looked up for this employee on this device at the current
                    // local time. The first row later supplies the dates and the time zone id.
                    System.Data.DataTable dtEmployeeTimes = sch.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployee, dtNow, device.IdDevice);
                    bool haveSchedule = true;
                    // Convert.ToBoolean of a missing key gives false, so the schedule gate stays
                    // off unless the setting is present and true.
                    bool checkMSGroup = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["MSGroup"]);
                    if (checkMSGroup)
                    {
                        AccessUtils.AccessUtils.Log.Debug("MS Group, check if user has schedule to send: ");
                        haveSchedule = false;
                        if (dtEmployeeTimes != null && dtEmployeeTimes.Rows.Count > 0)
                        {
                            AccessUtils.AccessUtils.Log.Debug("MS Group user has schedule");
                            haveSchedule = true;
                        }

                        // A time device is always allowed through even without a schedule row, so
                        // every user can still be written to it.
                        if (!haveSchedule && device.IsTimeDevice)
                        {
                            haveSchedule = true;
                        }

                    }
                    // Only the first schedule row is used. Dates are formatted as yyyyMMdd strings
                    // for SetUserInfo, and a conversion failure leaves all three values empty.
                    if (dtEmployeeTimes != null && dtEmployeeTimes.Rows.Count > 0)
                    {
                        try
                        {
                            startDate = Convert.ToDateTime(dtEmployeeTimes.Rows[0]["startDate"]).ToString("yyyyMMdd");
                            endDate = Convert.ToDateTime(dtEmployeeTimes.Rows[0]["endDate"]).ToString("yyyyMMdd");
                            idTimeZones = dtEmployeeTimes.Rows[0]["idTimezones"].ToString();
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("", ex);
                        }
                    }

                    ///
                    /// Set the user in new software
                    ///

                    string plate = "";
                    // For the two plate types, the plate is the employee group number when it
                    // parses as an int, and otherwise the enroll number. For example, a group of
                    // "12" gives "12", while "" gives the enroll number. Other types send an empty
                    // plate.
                    if (device.DeviceType == DeviceConnection.DevicesType.InbioProPlate || device.DeviceType == DeviceConnection.DevicesType.InbioProPlate_V2)
                    {
                        try
                        {
                            int nEmployeeGroupNumber = -1;
                            if (int.TryParse(en.GetEmployeeGroupFromNumber(enrollNumber), out nEmployeeGroupNumber))
                            {
                                plate = nEmployeeGroupNumber.ToString();
                            }
                            else
                            {
                                plate = enrollNumber.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("", ex);
                        }
                    }



                    // When the schedule gate is closed, SetUserInfo is skipped and bResult stays
                    // false here. The database link below is still written.
                    if (haveSchedule)
                    {
                        AccessUtils.AccessUtils.Log.Debug("send user: " + enrollNumber + ", to device: " + devicename);

                        bResult = device.SetUserInfo(enrollNumber, devicename, password.ToString(), privilege, hasAccess, numberRFID, hasAccess, plate, startDate, endDate);

                        // The second card goes in as a separate user at enrollNumber plus the
                        // offset, for example 25 plus 10000 giving 10025, with 500 ms pauses
                        // around it. Its result is not kept.
                        if (cardNumber != "" && cardNumberIntegration != "")
                        {
                            System.Threading.Thread.Sleep(500);
                            device.SetUserInfo(enrollNumber + device.NumberToAddTwoCards, devicename, password.ToString(), privilege, hasAccess, cardNumberIntegration, hasAccess, plate, startDate, endDate);

                            System.Threading.Thread.Sleep(500);
                        }

                        AccessUtils.AccessUtils.Log.Debug("sucessSetingUserInfo " + bResult);

                        atLeastOneUser = device.RefreshData();

                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("MSGroup, Employee does not have schedule");
                    }

                    AccessLogic.AccessDevices.Devices ds = new AccessLogic.AccessDevices.Devices();
                    // The device-to-employee link is stored whenever it is missing, whatever the
                    // outcome of the sends above.
                    if (!ds.IsUserAlreadyInDevice(device.IdDevice, idEmployee))
                    {

                        ds.AddUserToDevice(device.IdDevice, idEmployee, doorsInBio, privilege, Convert.ToInt32(hasPassword),
                            Convert.ToInt32(hasCard), Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm),Convert.ToInt32(hasAccess),
                            enrollNumber);
                    }

                    AccessLogic.AccessEntities.FingerPrints fingPr = new AccessLogic.AccessEntities.FingerPrints();

                    // The stored templates are filtered by device type, and the resulting list
                    // drives both the per-finger loop and the binary block built later.
                    ArrayList fingerList = fingPr.GetFilteredFingerPrintsList(fingTable, device.DeviceType, idEmployee);

                    AccessUtils.AccessUtils.Log.Debug("Number of fingers: " + fingerList.Count);

                    for (int i = 0; i < fingerList.Count; i++)
                    {
                        // bResult is reset for each finger, so after the loop it holds the last
                        // finger's outcome. With an empty list it keeps the SetUserInfo result.
                        bResult = true;

                        AccessLogic.AccessEntities.FingerPrints currentFP = (AccessLogic.AccessEntities.FingerPrints)fingerList[i];
                        // The first two types take the byte template as well. The eleven types in
                        // the next branch get false here, because their fingerprints travel inside
                        // SetCompleteUserInfo below. All others use the string overload with a 100
                        // ms pause.
                        if (device.DeviceType == DeviceConnection.DevicesType.SUPREMA_BIOSTATION || device.DeviceType == DeviceConnection.DevicesType.SUPREMA_BIOENTRY)
                        {
                            bResult = device.SetEnrollData(enrollNumber, currentFP.Index, 0, currentFP.TemplateStr, Convert.ToInt32(currentFP.Password), currentFP.TemplateBytes);
                        }
                        else if (device.DeviceType == DeviceConnection.DevicesType.X628C_NET_FACIAL ||
                            device.DeviceType == DeviceConnection.DevicesType.BOSCH_READER ||
                            device.DeviceType == DeviceConnection.DevicesType.EMO_HAMSTER ||
                            device.DeviceType == DeviceConnection.DevicesType.SECUGEN_USB ||
                            device.DeviceType == DeviceConnection.DevicesType.EMO_COLOSSUS ||
                            device.DeviceType == DeviceConnection.DevicesType.VIRDI_AC_640_IDENTIFIER ||
                            device.DeviceType == DeviceConnection.DevicesType.X728C_FACIAL_NEW_MODEL ||
                            device.DeviceType == DeviceConnection.DevicesType.VIRDI_AC_640 ||
                            device.DeviceType == DeviceConnection.DevicesType.X728C_FINGER_PRINT_NEW_MODEL ||
                            device.DeviceType == DeviceConnection.DevicesType.IDEMIA_FINGER_PRINT ||
                            device.DeviceType == DeviceConnection.DevicesType.IDEMIA_FACIAL)
                        {
                            bResult = false;
                        }
                        else
                        {
                            bResult = device.SetEnrollData(enrollNumber, currentFP.Index, 0, currentFP.TemplateStr, Convert.ToInt32(currentFP.Password));

                            AccessUtils.AccessUtils.Log.Debug(String.Format("result send finger {0} for device: {1}", currentFP.Index, bResult));
                            System.Threading.Thread.Sleep(100);
                        }

                        // The device data is refreshed after every finger, including the ones that
                        // were not sent.
                        device.RefreshData();
                    }

                    ///
                    /// Send face:
                    if (hasFace)
                    {
                        Faces f = new Faces();

                        ArrayList faceArray = f.BuildFaceList(enrollNumber.ToString(), faceTable, Devices.DeviceType.InbioProFace);

                        if (faceArray.Count > 0)
                        {
                            // The template string and its length are passed together; the other
                            // arguments are given literally.
                            device.SetFace(device.MachineNumber, enrollNumber, 50, ((AccessLogic.AccessEntities.Faces)faceArray[0]).TemplateStr, ((AccessLogic.AccessEntities.Faces)faceArray[0]).TemplateStr.Length);
                        }
                    }

                    ///
                    /// send enroll data for Mica:
                    ///
                    if (device.DeviceType == DeviceConnection.DevicesType.X628C_NET_FACIAL
                           || device.DeviceType == DeviceConnection.DevicesType.SECUGEN_USB
                           || device.DeviceType == DeviceConnection.DevicesType.BOSCH_READER
                           || device.DeviceType == DeviceConnection.DevicesType.VIRDI_AC_640
                           || device.DeviceType == DeviceConnection.DevicesType.EMO_HAMSTER
                           || device.DeviceType == DeviceConnection.DevicesType.EMO_COLOSSUS
                           || device.DeviceType == DeviceConnection.DevicesType.VIRDI_AC_640_IDENTIFIER
                           || device.DeviceType == DeviceConnection.DevicesType.X728C_FACIAL_NEW_MODEL
                           || device.DeviceType == DeviceConnection.DevicesType.X728C_FINGER_PRINT_NEW_MODEL
                           || device.DeviceType == DeviceConnection.DevicesType.IDEMIA_FINGER_PRINT
                           || device.DeviceType == DeviceConnection.DevicesType.IDEMIA_FACIAL)
                    {
                        /// **Card char (2 bytes):*
                        /// Character 512: Last 3 bytes of the tag device.
                        /// Character 768: First 4 bytes of the tag device.
                        /// 
                        /// *Password char (2 bytes):*
                        /// Character -1: Password
                        /// 
                        /// * numero de Tarjeta a enviar: *
                        /// Character 255: All users belongs to Employee Level.
                        /// Character Over 255: Only Users belongs to Time Zone Tables (Only for 40 character model terminals).
                        /// 
                        /// * Duress (1 byte) *
                        /// Character 0: Two Finger Duress: finger 0 and finger 9.
                        /// Character 1: One Finger Duress: finger 0.
                        /// Character 2: Two Finger Duress: finger 0 and finger 1.
                        /// Character 3: Three Finger Duress: finger 0, finger 1 and finger 2.
                        /// Character 4: Four Finger Duress: finger 0, finger 1, finger 2 and finger 3.
                        /// Character 5: Five Finger Duress: finger 0, finger 1, finger 2, finger 3 and finger 4.
                        /// Character 6: Six Finger Duress: finger 5 , finger 6, finger 7, finger 8 and finger 9.
                        /// Character 7: Seven Finger Duress: finger 5, finger 6, finger 7, finger 8, finger 9 and finger 0.
                        /// Character 8: Eight Finger Duress: finger 5, finger 6, finger 7, finger 8, finger 9, finger 0 and finger 1.
                        /// Character 9: Nine Finger Duress: finger 5, finger 6, finger 7, finger 8, finger 9, finger 0, finger 1, finger 2 and finger 3.
                        /// Character 10: Ten Finger Duress: finger 5, finger 6, finger 7, finger 8, finger 9, finger 0, finger 1, finger 2, finger 3 and finger 4
                        int cardChar = 768; /// First 4 bytes
                        // password is already an int, so this conversion always succeeds and
                        // passChar equals it. The -1 default applies only in principle.
                        int passChar = -1;
                        try
                        {
                            passChar = Convert.ToInt32(password);
                        }
                        catch { }


                        // tzPass starts at 255 and changes only under the setting below. Because a
                        // missing key reads as false, the default path always sends the record
                        // with 255.
                        int tzPass = 255;
                        bool haveScheduleExtended = true;
                        /// if the machine has extended schedule

                        if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["FCP"]))
                        {
                            haveScheduleExtended = false;
                            Schedules schUser = new Schedules();
                            // This lookup uses the deviceID string passed in, where the earlier
                            // schedule lookup used device.IdDevice.
                            DataTable dtEmpTimesCheck = schUser.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployee, DateTime.Now, deviceID);
                            if (dtEmpTimesCheck != null && dtEmpTimesCheck.Rows.Count > 0)
                            {
                                haveScheduleExtended = true;

                                AccessTimeZone at = new AccessTimeZone();
                                at.LoadAccessTimeZone(dtEmpTimesCheck.Rows[0]["idTimeZones"].ToString());

                                // A zone number of 1 keeps 255, and any other value replaces it.
                                // For example, NumberTimeZones 3 gives tzPass 3.
                                if (at.NumberTimeZones != 1)
                                {
                                    tzPass = at.NumberTimeZones;
                                }
                            }

                            /// Ponchadora
                            if (!haveScheduleExtended && device.IsTimeDevice)
                            {
                                tzPass = 8;
                                haveScheduleExtended = true;
                            }
                        }

                        // Without a schedule, no record is sent and bResult keeps whatever the
                        // finger loop left.
                        if (haveScheduleExtended)
                        {
                            // The fingerprint block is fingerList.Count times 768 bytes, which matches the
                            // count passed just before it.
                            bResult = device.SetCompleteUserInfo(enrollNumber, devicename,
                                passChar, hasAccess, privilege, uNumberRFID, fingerList.Count, FingerprintsToBytes(fingerList, cardChar), customID, tzPass, new byte[] { });
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("User does not have schedule: " + enrollNumber);
                        }
                    }




                    ///
                    /// add InBio conditions
                    ///
                    bResult = ScheduleToInBio(device, idEmployee, enrollNumber, doorsInBio) && bResult;

                    // The helper is called first in each && so it runs even when bResult is
                    // already false. The offset user created for the second card gets the same
                    // door schedule, with 500 ms pauses.
                    if (cardNumber != "" && cardNumberIntegration != "")
                    {
                        System.Threading.Thread.Sleep(500);
                        bResult = ScheduleToInBio(device, idEmployee, enrollNumber + device.NumberToAddTwoCards, doorsInBio) && bResult;
                        System.Threading.Thread.Sleep(500);
                    }

                    // Multi-card entries are built only when this setting is true and the device
                    // is a plate type; a missing key reads as false.
                    if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["InbioMultiCard"]))
                    {
                        /// if is a Inbio plate system
                        if (device.DeviceType == DeviceConnection.DevicesType.InbioProPlate
                            || device.DeviceType == DeviceConnection.DevicesType.InbioProPlate_V2)
                        {
                            try
                            {
                                // Existing multi-card entries for this plate are deleted first, so
                                // repeated calls replace the entries instead of piling them up.
                                device.deleteInbioMultiCard("", plate);

                                bool door1 = false;
                                bool door2 = false;
                                bool door3 = false;
                                bool door4 = false;

                                // doorsInBio is a bit mask where bit 0 is door 1 and bit 3 is door
                                // 4. For example, 5 (binary 0101) opens doors 1 and 3, and 15
                                // opens all four. Values outside 1 to 15 match no case and leave
                                // every door false, so no entries are made.
                                switch (doorsInBio)
                                {
                                    case 1:
                                        door1 = true;
                                        door2 = false;
                                        door3 = false;
                                        door4 = false;
                                        break;
                                    case 2:
                                        door1 = false;
                                        door2 = true;
                                        door3 = false;
                                        door4 = false;
                                        break;
                                    case 3:
                                        door1 = true;
                                        door2 = true;
                                        door3 = false;
                                        door4 = false;
                                        break;
                                    case 4:
                                        door1 = false;
                                        door2 = false;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 5:
                                        door1 = true;
                                        door2 = false;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 6:
                                        door1 = false;
                                        door2 = true;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 7:
                                        door1 = true;
                                        door2 = true;
                                        door3 = true;
                                        door4 = false;
                                        break;
                                    case 8:
                                        door1 = false;
                                        door2 = false;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 9:
                                        door1 = true;
                                        door2 = false;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 10:
                                        door1 = false;
                                        door2 = true;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 11:
                                        door1 = true;
                                        door2 = true;
                                        door3 = false;
                                        door4 = true;
                                        break;
                                    case 12:
                                        door1 = false;
                                        door2 = false;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                    case 13:
                                        door1 = true;
                                        door2 = false;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                    case 14:
                                        door1 = false;
                                        door2 = true;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                    case 15:
                                        door1 = true;
                                        door2 = true;
                                        door3 = true;
                                        door4 = true;
                                        break;
                                }

                                // Each dependency row gets one entry per enabled door. The id is
                                // indexNumber, then plate, then a two-digit door number; for
                                // example "3", "12" and door 2 give "31202".
                                DataTable dt = en.GetEmployeesDependencies(idEmployee);
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    foreach (DataRow dr in dt.Rows)
                                    {
                                        if (door1)
                                        {

                                            device.setInbioMultiCard(dr["indexNumber"].ToString() + plate + "01", "1",
                                                plate, dr["number"].ToString(), "", "", "");
                                            // The door parameter is re-sent after every entry.
                                            // Sending it again for each row changes nothing,
                                            // because the value stays the same.
                                            device.setInbioParameters("Door1MultiCardOpenDoor=1");
                                        }
                                        if (door2)
                                        {

                                            device.setInbioMultiCard(dr["indexNumber"].ToString() + plate + "02", "2",
                                                plate, dr["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door2MultiCardOpenDoor=1");
                                        }
                                        if (door3)
                                        {

                                            device.setInbioMultiCard(dr["indexNumber"].ToString() + plate + "03", "3",
                                                plate, dr["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door3MultiCardOpenDoor=1");
                                        }
                                        if (door4)
                                        {

                                            device.setInbioMultiCard(dr["indexNumber"].ToString() + plate + "04", "4",
                                                plate, dr["number"].ToString(), "", "", "");
                                            device.setInbioParameters("Door4MultiCardOpenDoor=1");
                                        }
                                    }
                                }
                                else
                                {
                                    // With no dependency rows, one entry per door uses the enroll
                                    // number plus a four-digit door suffix, for example 25 giving
                                    // "250001" for door 1.
                                    if (door1)
                                    {

                                        device.setInbioMultiCard(enrollNumber + "0001", "1",
                                            plate, "", "", "", "");
                                        device.setInbioParameters("Door1MultiCardOpenDoor=1");
                                    }
                                    if (door2)
                                    {

                                        device.setInbioMultiCard(enrollNumber + "0002", "2",
                                            plate, "", "", "", "");
                                        device.setInbioParameters("Door2MultiCardOpenDoor=1");
                                    }
                                    if (door3)
                                    {

                                        device.setInbioMultiCard(enrollNumber + "0003", "3",
                                            plate, "", "", "", "");
                                        device.setInbioParameters("Door3MultiCardOpenDoor=1");
                                    }
                                    if (door4)
                                    {

                                        device.setInbioMultiCard(enrollNumber + "0004", "4",
                                            plate, "", "", "", "");
                                        device.setInbioParameters("Door4MultiCardOpenDoor=1");
                                    }
                                }




                            }
                            catch (Exception ex)
                            {
                                AccessUtils.AccessUtils.Log.Error("", ex);
                            }
                        }
                    }

                    ///
                    /// Finally set Time zones:
                    ///
                    /// 
                    if (haveSchedule && idTimeZones != "")
                    {
                        // Time zones are sent only when the schedule gate is open and a zone id
                        // was read from the first schedule row, and only to these eight panel
                        // types. The result is logged but does not change bResult.
                        if (device.DeviceType == DeviceConnection.DevicesType.InBio160
                            || device.DeviceType == DeviceConnection.DevicesType.InBio260
                            || device.DeviceType == DeviceConnection.DevicesType.InBio260Pro
                            || device.DeviceType == DeviceConnection.DevicesType.InbioPlateWithoutFinger
                            || device.DeviceType == DeviceConnection.DevicesType.InbioProFace
                            || device.DeviceType == DeviceConnection.DevicesType.InbioProFace_V2
                            || device.DeviceType == DeviceConnection.DevicesType.InBio460
                            || device.DeviceType == DeviceConnection.DevicesType.AC_470)
                        {
                            AccessUtils.AccessUtils.Log.Debug("Employee has schedulee: " + idTimeZones);

                            ArrayList tzArray = new ArrayList();
                            AccessTimeZone tz = new AccessTimeZone();
                            tz.LoadAccessTimeZone(idTimeZones);

                            tzArray.Clear();

                            if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.InBio460_TIME)
                            {
                                // The time variant needs three consecutive slots for the zone plus
                                // a trailing 1. For example, NumberTimeZones 2 gives index 4, so
                                // the list is 4, 5, 6, 1.
                                int index = (tz.NumberTimeZones * 3) - 2;
                                tzArray.Add(index);
                                tzArray.Add(index + 1);
                                tzArray.Add(index + 2);
                                tzArray.Add(1);
                            }
                            else
                            {
                                // All other listed types get the single zone number.
                                tzArray.Add(tz.NumberTimeZones);
                            }

                            bool tzsended = device.SetUserTZ(enrollNumber, tzArray);

                            AccessUtils.AccessUtils.Log.Debug("Result set schedule: " + tzsended);

                        }
                    }


                    // Only a true bResult updates the employee's access flag. The return value
                    // therefore reflects the last finger or full-record send ANDed with the
                    // schedule helper calls.
                    if (bResult)
                    {
                        AccessLogic.AccessEntities.Employees employees = new AccessLogic.AccessEntities.Employees();
                        employees.UpdateEmployee(idEmployee, hasAccess);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above is logged and turns into a false result.
                AccessUtils.AccessUtils.Log.Error("SetUserDevice error: " + ex.Message, ex);
            }

            return false;
        }

        
        /// <summary>
        /// Packs the templates into fixed slots of maxSize bytes each, with finger i at offset i
        /// times maxSize. For example, 3 fingers at 768 give 2304 bytes and the third starts at
        /// 1536. BlockCopy copies exactly maxSize bytes, so every TemplateBytes must hold at least
        /// that many or it throws ArgumentException.
        /// </summary>
        private byte[] FingerprintsToBytes(ArrayList fingerPrints, int maxSize)
        {
            byte[] finger = new byte[fingerPrints.Count * maxSize];

            for (int i = 0; i < fingerPrints.Count; i++)
            {
                FingerPrints fp = (FingerPrints)fingerPrints[i];
                Buffer.BlockCopy(fp.TemplateBytes, 0, finger, i * maxSize, maxSize);
            }

            return finger;
        }

        /// <summary>
        /// Does nothing until the TCP_Manager setter has run. Broadcast errors are logged and never
        /// reach the caller.
        /// </summary>
        private void broadcastTCPMessage(byte[] message)
        {
            try
            {
                if (_TCP_Manager != null)
                {
                    _TCP_Manager.BroadCastMessage(message);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("broadcastTCPMessage error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns whichever door the Hashtable enumerates first, which is not insertion order.
        /// Keys are cast to int, and the device id must be present in _deviceDoors, because a null
        /// table makes the foreach throw. A device with no doors gets a warning and a new empty
        /// Doors.
        /// </summary>
        private AccessLogic.AccessDevices.Doors GetFirstDeviceDoor(string idDevice)
        {
            Hashtable hashDoorsOfDevice = (Hashtable)_deviceDoors[idDevice];

            foreach (int key in hashDoorsOfDevice.Keys)
            {
                return (AccessLogic.AccessDevices.Doors)hashDoorsOfDevice[key];
            }

            AccessUtils.AccessUtils.Log.Warn("Get first device door - Device id :" + idDevice + " don't have any door! ");
            return new AccessLogic.AccessDevices.Doors();
        }

        /// <summary>
        /// Returns the first key in Hashtable enumeration order, or "-1" with a warning when the
        /// table is empty.
        /// </summary>
        private string GetFirstCardNumber(Hashtable hashtableTags)
        {
            foreach (string key in hashtableTags.Keys)
            {
                return key;
            }
            AccessUtils.AccessUtils.Log.Warn("Get first tag on hashTableTags! ");
            return "-1";
        }

        /// <summary>
        /// Write-only property. Assign it before anything calls broadcastTCPMessage, or broadcasts
        /// are silently skipped.
        /// </summary>
        public TCP_MessagesManager TCP_Manager
        {
            set { _TCP_Manager = value; }
        }

        /// <summary>
        /// Builds a two-way lookup so each sensor finds its partner. If both settings hold the same
        /// value, or both keys are missing and read as 0, the second Add throws on the duplicate
        /// key. The error is logged and the table is left with one entry.
        /// </summary>
        private void BuildPairsSensors()
        {
            try
            {
                int sensor1 = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["closeSensorPair1_1"]);
                int sensor2 = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["closeSensorPair1_2"]);

                _pairsSensors = new Hashtable();
                _pairsSensors.Add(sensor1, sensor2);
                _pairsSensors.Add(sensor2, sensor1);
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error Building pairs sensors!", ex);
            }
        }

        /// <summary>
        /// A missing key gives 0, because Convert.ToInt32 maps a null string to 0. Only text that
        /// is not an integer falls into the catch and gets 10000. The integer getters below follow
        /// the same rule with their own defaults.
        /// </summary>
        public static int GetSensorsTimerTime()
        {
            int sensorTimerTime = 10000;
            try
            {
                sensorTimerTime = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["sensorTimer"]);
            }
            catch
            {
                sensorTimerTime = 10000;
            }
            return sensorTimerTime;

        }

        /// <summary>
        /// As above: a missing key gives 0 and a malformed one gives 3.
        /// </summary>
        public static int GetTimeOutCount()
        {
            int timeOutCounts = 3;
            try
            {
                timeOutCounts = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["timeOutCounts"]);
            }
            catch
            {
                timeOutCounts = 3;
            }
            return timeOutCounts;

        }

        /// <summary>
        /// A missing key gives 0 and a malformed one gives 10000.
        /// </summary>
        public static int GetCloseCancelaTimeOut()
        {
            int cCancelaTimeOut = 10000;
            try
            {
                cCancelaTimeOut = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["cancelaCloseTimeOut"]);
            }
            catch
            {
                cCancelaTimeOut = 10000;
            }
            return cCancelaTimeOut;
        }

        /// <summary>
        /// A missing key gives 0 and a malformed one gives 3.
        /// </summary>
        public static int GetCloseCancelaCloseRelay()
        {
            int cCancelaRelay = 3;
            try
            {
                cCancelaRelay = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["cancelaCloseRelay"]);
            }
            catch
            {
                cCancelaRelay = 3;
            }
            return cCancelaRelay;
        }

        /// <summary>
        /// A missing key gives 0 and a malformed one gives 10.
        /// </summary>
        public static int GetCloseCancelaCloseTime()
        {
            int cCancelaCloseTime = 10;
            try
            {
                cCancelaCloseTime = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["cancelaCloseTime"]);
            }
            catch
            {
                cCancelaCloseTime = 10;
            }
            return cCancelaCloseTime;
        }

        /// <summary>
        /// For string settings a missing key is null, so ToString throws and the default file name
        /// is returned. Any present value, even an empty one, is returned as is.
        /// </summary>
        public static string GetEmergencyDoorSound()
        {
            string sEmergencyDoorSound = "sound.wav";
            try
            {
                sEmergencyDoorSound = System.Configuration.ConfigurationManager.AppSettings["emergencyDoorSound"].ToString();
            }
            catch
            {
                sEmergencyDoorSound = "sound.wav";
            }
            return sEmergencyDoorSound;
        }

        /// <summary>
        /// Returns the emergency door device id, which defaults to "3" when the key is absent.
        /// </summary>
        public static string GetEmergencyDoorIdDevice()
        {
            string sEmergencyDoorIdDevice = "3";
            try
            {
                sEmergencyDoorIdDevice = System.Configuration.ConfigurationManager.AppSettings["emergencyDoorIdDevice"].ToString();
            }
            catch
            {
                sEmergencyDoorIdDevice = "3";
            }
            return sEmergencyDoorIdDevice;
        }

        /// <summary>
        /// A missing key gives 0 and a malformed one gives 3, as with the other integer getters.
        /// </summary>
        public static int GetEmergencyDoorSensor()
        {
            int nsensor = 3;
            try
            {
                nsensor = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["emergencyDoorSensor"]);
            }
            catch
            {
                nsensor = 3;
            }
            return nsensor;

        }

        /// <summary>
        /// Panel errors are only logged. Nothing here reconnects or changes state.
        /// </summary>
        private void panel_OnError(object Sender, Exception ex)
        {
            AccessUtils.AccessUtils.Log.Error("Error on panel!", ex);
        }

        /// <summary>
        /// The endpoint is not used; only the disconnect itself is logged.
        /// </summary>
        private void panel_OnDisconnect(object Sender, System.Net.IPEndPoint EndPoint)
        {
            AccessUtils.AccessUtils.Log.Info("Panel disconected!");
        }

        /// <summary>
        /// Each time a panel connects, every distinct panel device is redrawn from its parking
        /// lot's current data, with "-1" passed as the second argument. Any failure stops the loop
        /// and is logged at Info level without the exception details.
        /// </summary>
        private void panel_OnConnect(object Sender)
        {
            try
            {
                AccessUtils.AccessUtils.Log.Info("Panel connected!!");
                ParkingLotsPanels pp = new ParkingLotsPanels();
                List<ParkingLotsPanels> panelList= pp.DB_GetDistinctPanelDevices();
                AccessUtils.AccessUtils.Log.Info("distinct list panel devices count : " + panelList.Count);

                for (int i = 0; i < panelList.Count; i++)
                {
                    AccessLogic.AccessEntities.ParkingLots pk = new ParkingLots();
                    pk.LoadParkingLotsData(panelList[i].IdParkingLots);
                    UpdatePanelsText(panelList[i].IdDevices, "-1",pk);

                }
            }
            catch 
            {
                AccessUtils.AccessUtils.Log.Info("Error on Panel_OnConnect!!");
            }
        }
    }
}
