/*
 * Pushes one visitor's record from the database to a connected access-control device, and links
 * the visitor to that device in the database. SetVisitorDevice reconnects the device once if
 * needed and reads the visitor row. For INBIO460/INBIO480 devices it only stores the
 * visitor-device link. For the other device types it builds the name, password, card number and
 * validity dates from today's visitor or group schedules, then sends the user record,
 * fingerprints, the face template and, for face-family devices, a complete user record with a time
 * zone. After a successful user send, ScheduleToInBioVisitor adds the door authorisation for
 * INBIO4P5/INBIO5 controllers.
 */
using System;
using System.Collections;
using System.Data;
using System.Threading;
using System.Configuration;
using DeviceConnections;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Sends the door authorisation for one visitor to an INBIO4P5 or INBIO5 controller that is
        /// already connected; other device types are ignored. Only the time zone of the first
        /// schedule row is used. A doorsInBio of 0 or -1 means no doors, so nothing is sent. Returns
        /// false when SetUserAuthorize fails or an exception is logged, true otherwise.
        /// </summary>
        public bool ScheduleToInBioVisitor(DeviceConnections.DeviceConnection dev, string idVisitor, int enrollNumber, int doorsInBio, DataTable dtSchedules)
        {
            try
            {
                if ((dev.DeviceType == DeviceConnection.DevicesType.INBIO4P5 ||
                  dev.DeviceType == DeviceConnection.DevicesType.INBIO5) &&
                  dev.Connected)
                {
                    AccessTimeZone timeZone = new AccessTimeZone();

                    ArrayList tzList = new ArrayList();
                    if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                    {
                        string idTimeZone = dtSchedules.Rows[0]["idTimeZones"].ToString();

                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            // LoadAccessTimeZone fills NumberTimeZones from the id, and that
                            // number, not the id string, is what the controller receives.
                            timeZone.LoadAccessTimeZone(idTimeZone);
                            // Both ids go to the device as strings while doorsInBio is passed
                            // through unchanged; for example, enroll number 42 with time zone
                            // number 3 sends "42", "3" and the door value.
                            if (!dev.SetUserAuthorize(enrollNumber.ToString(), timeZone.NumberTimeZones.ToString(), doorsInBio))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception exj)
            {
                AccessUtils.AccessUtils.Log.Error("ScheduleToInBio " + exj);
                return false;
            }
            // Reaching here also covers the cases where nothing was sent (another device type, not
            // connected, no schedule rows, no doors), and those count as success.
            return true;
        }


        #region Visitors Devices

        /// <summary>
        /// Method called when adding a visitor to send it's data to a device.
        /// </summary>
        /// <param name="deviceID">ID of the device to wich the visitor will be sent.</param>
        /// <param name="enrollNumber">The enroll number of the user.</param>
        /// <param name="hasPassword">Determines if the user has password enabled.</param>
        /// <param name="hasCard">Determines if the user has a card.</param>
        /// <param name="hasFingerPrint">Determines if the user has at least 1 registered fingerprint.</param>
        /// <param name="hasFace">Determines if the user has a device with faces.</param>
        /// <param name="hasAccess">Determines if the user has access to device.</param>
        /// <param name="privilege">The privelege level of the user.</param>
        /// <param name="doorsInBio">The doors assigned to a INBIO.</param>
        public bool SetVisitorDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasAccess, int privilege,
            int doorsInBio, bool hasPalm)
        {
            // A device id of "0" returns success without touching any device or the database.
            if (deviceID == "0")
            {
                return true;
            }


            // Ids missing from _deviceList fall through to the final else and return false.
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                // Only one reconnection attempt is made, with short pauses before and after it;
                // the second Connected check decides whether to go on.
                if (!dev.Connected)
                {
                    System.Threading.Thread.Sleep(100);
                    dev.ConnectEthernet();
                    System.Threading.Thread.Sleep(100);
                }

                if (!dev.Connected)
                {
                    AccessUtils.AccessUtils.Log.Debug("Device is not connected: " + dev.Name);

                    return false;
                }

                // The last communication time is only updated once the device is known to be
                // connected.
                UpdateDeviceLastCommunication(deviceID);

                AccessLogic.AccessEntities.Visitors visitorEn = new AccessLogic.AccessEntities.Visitors();
                AccessLogic.AccessDevices.Devices devicesEn = new AccessLogic.AccessDevices.Devices();

                DataTable table;
                string visitorId;

                // Rows[0] throws if no visitor matches the enroll number, and nothing in this
                // method catches it, so the exception reaches the caller.
                table = visitorEn.GetVisitorFromNumber(enrollNumber, false);
                visitorId = table.Rows[0]["idVisitors"].ToString();

                // These INBIO models get nothing over the connection here: only the visitor-device
                // link is stored, and true is returned whatever the schedules say.
                if (dev.DeviceType == DeviceConnection.DevicesType.INBIO460 ||
                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.INBIO460 ||
                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.INBIO480)
                {
                    // The existence check keeps duplicate links out; an existing link is left as
                    // it is and is not updated with the new flags.
                    if (!devicesEn.IsVisitorAlreadyInDevice(dev.IdDevice, visitorId))
                        devicesEn.AddVisitorToDevice(visitorId, dev.IdDevice, doorsInBio, privilege, Convert.ToInt32(hasPassword), Convert.ToInt32(hasCard),
                            Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(hasAccess), enrollNumber);


                    return true;
                }

                string name;

                name = table.Rows[0]["name"].ToString();

                //some devices can't have the name larger than 8 characters
                if (name.Length > 8)
                {
                    // For example, a nine-character name keeps only its first eight characters.
                    name = name.Substring(0, 8);
                }

                int password = 0;

                try
                {
                    // A non-numeric or out-of-range value also throws here and is swallowed, so
                    // password stays 0 in those cases too.
                    password = Convert.ToInt32(table.Rows[0]["password"]);
                }
                catch { } //if the password is null or "" it fails and continues with password = 0

                //We send the card number only to the check
                AccessLogic.AccessEntities.CardRequisition crEn = new AccessLogic.AccessEntities.CardRequisition();
                // cardNumber stays 0 unless a card requisition row is found and hasCard is true;
                // the device then receives "0".
                UInt32 cardNumber = 0;
                // duress is never changed and is only passed to SetCompleteUserInfo further down.
                int duress = 0;
                string idVisitorCardRequisition;
                idVisitorCardRequisition = table.Rows[0]["idVisitorCardRequisition"].ToString();

                Guid result;

                if (idVisitorCardRequisition != "")
                {
                    // A non-empty value that is not a GUID is silently ignored, leaving the card
                    // number at 0.
                    bool isGuid = Guid.TryParse(idVisitorCardRequisition, out result);

                    if (isGuid)
                    {
                        DataTable dtcr;
                        dtcr = crEn.GetVisitorCardRequisition(idVisitorCardRequisition);

                        if (dtcr != null && dtcr.Rows.Count > 0 && (hasCard))
                        {
                            // A cardNumber value that cannot be converted to UInt32 throws, and
                            // this method has no handler for it.
                            cardNumber = Convert.ToUInt32(dtcr.Rows[0]["cardNumber"]);
                        }
                    }
                }

                FingerPrints fingerPEn;

                fingerPEn = new FingerPrints();
                // The visitor row has been fully read by now, so table is reused for fingerprints;
                // when hasFingerPrint is false it is replaced by an empty table and no
                // fingerprints are sent, even if some are stored.
                table = fingerPEn.GetVisitorFingerPrint(visitorId);
                //if there's no fingerprint for the user returns null
                if (table == null || !hasFingerPrint)
                    table = new DataTable();

                Faces faceEn;
                faceEn = new Faces();

                // The face is looked up with the visitor id; when hasFace is false an empty table
                // is used instead.
                DataTable faceTable = faceEn.GetEmployeeFace(visitorId);
                if (faceTable == null || !hasFace)
                    faceTable = new DataTable();

                bool sucessSetingUserInfo = false;

                dev.RefreshData();
                AccessUtils.AccessUtils.Log.Debug("send visitor: " + enrollNumber);

                string startTime = "";
                string lastTime = "";
                Schedules schEn = new Schedules();
                DataTable dtSchedules = schEn.GetTimeZonesVisitorsSchedulesDate(visitorId, dev.IdDevice, DateTime.Now); //The schedules for the current date.
                // The fallback also loads the visitor's data and today's group schedules into
                // visitorEn; if no group has a schedule, dtSchedules ends up null or empty.
                if (dtSchedules == null || dtSchedules.Rows.Count == 0)
                {
                    visitorEn.LoadVisitorData(enrollNumber);
                    visitorEn.LoadVisGroupsSchedules(DateTime.Now);

                    if (visitorEn.Groups.ListVisitorsGroups.Count > 0)
                    {
                        // The first group with a schedule for today wins.
                        for (int iGrups = 0; iGrups < visitorEn.Groups.ListVisitorsGroups.Count && (dtSchedules == null || dtSchedules.Rows.Count == 0); iGrups++)
                        {
                            Groups groupsEn = (Groups)visitorEn.Groups.ListVisitorsGroups[iGrups];
                            dtSchedules = schEn.GetTimeZonesGroupsSchedulesDate(groupsEn.IdGroups, dev.IdDevice, DateTime.Now);
                        }

                    }

                }

                // Only the first schedule row's dates are used, each formatted as eight digits for
                // year, month and day; with no schedule both strings stay empty and are sent as
                // they are.
                if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                {
                    try
                    {
                        startTime = Convert.ToDateTime(dtSchedules.Rows[0]["startDate"]).ToString("yyyyMMdd");
                        lastTime = Convert.ToDateTime(dtSchedules.Rows[0]["endDate"]).ToString("yyyyMMdd");
                    }
                    catch (Exception exd)
                    {
                        // A conversion failure is only logged and the user is still sent; if only
                        // endDate fails, startTime is already set and lastTime stays empty.
                        AccessUtils.AccessUtils.Log.Error("", exd);
                    }
                }
                // For face-family devices this result can be replaced below by the
                // SetCompleteUserInfo result.
                sucessSetingUserInfo = dev.SetUserInfo(enrollNumber, name, password.ToString(), 0, hasAccess, cardNumber.ToString(), hasAccess, "", startTime, lastTime);


                AccessUtils.AccessUtils.Log.Debug("sucessSetingUserInfo " + sucessSetingUserInfo);
                dev.RefreshData();

                //Sets the VisitorDevice on the table of visitors/device.
                AccessLogic.AccessDevices.Devices visitorDevicesEn = new AccessLogic.AccessDevices.Devices();

                // A second Devices instance repeats the link check, with the same rule against
                // duplicates as above.
                if (!visitorDevicesEn.IsVisitorAlreadyInDevice(dev.IdDevice, visitorId))
                    visitorDevicesEn.AddVisitorToDevice(visitorId, dev.IdDevice, doorsInBio, privilege, Convert.ToInt32(hasPassword), Convert.ToInt32(hasCard),
                        Convert.ToInt32(hasFingerPrint), Convert.ToInt32(hasFace), Convert.ToInt32(hasPalm), Convert.ToInt32(hasAccess), enrollNumber);


                // Each filtered fingerprint is sent one at a time; the per-finger result is only
                // logged and never changes what this method returns.
                ArrayList fingerList = fingerPEn.GetFilteredFingerPrintsList(table, dev.DeviceType, visitorId);
                for (int i = 0; i < fingerList.Count; i++)
                {
                    bool sucessSetingEnroll = true;

                    FingerPrints fing = (FingerPrints)fingerList[i];

                    // ZEM560 and ZEM510 use the SetEnrollData overload that also takes the
                    // template bytes.
                    if (dev.DeviceType == DeviceConnection.DevicesType.ZEM560 ||
                        dev.DeviceType == DeviceConnection.DevicesType.ZEM510)
                    {
                        sucessSetingEnroll = dev.SetEnrollData(enrollNumber, fing.Index, 0, fing.TemplateStr, Convert.ToInt32(fing.Password), fing.TemplateBytes);
                    }
                    else if (dev.DeviceType == DeviceConnection.DevicesType.FACE ||
                        dev.DeviceType == DeviceConnection.DevicesType.FACE2 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FS208 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACEPRO ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACESTATION ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACE3 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACEPRO2 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACE4 ||
                            dev.DeviceType == DeviceConnection.DevicesType.SF500 ||
                            dev.DeviceType == DeviceConnection.DevicesType.SF600 ||
                            dev.DeviceType == DeviceConnection.DevicesType.SF600W)
                    {
                        // Face-family devices skip per-finger enrolment here; their fingerprints
                        // go in the single SetCompleteUserInfo call below.
                        sucessSetingEnroll = false;
                    }
                    else if (dev.DeviceType == DeviceConnection.DevicesType.INBIO4P5 ||
                        dev.DeviceType == DeviceConnection.DevicesType.INBIO5)
                    {
                        bool allowedToSend = false;

                        try
                        {
                            // The permission is looked up again for every fingerprint; a lookup
                            // error is logged and leaves allowedToSend false, so that finger is
                            // skipped.
                            allowedToSend = devicesEn.IsGetFingerPrintsSet(devicesEn.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            AccessUtils.AccessUtils.Log.Error("error getFingerPrints: ", ex);
                        }

                        if (allowedToSend)
                        {
                            sucessSetingEnroll = dev.SetEnrollData(enrollNumber, fing.Index, 0, fing.TemplateStr, Convert.ToInt32(fing.Password));

                            AccessUtils.AccessUtils.Log.Debug(string.Format("result send finger {0} for device: {1}", fing.Index, sucessSetingEnroll));


                            // Each fingerprint sent to these controllers is followed by a 500 ms
                            // pause.
                            Thread.Sleep(500);
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Debug("device is inbio but has fingerprint disable, ignore");
                        }

                    }
                    else
                    {
                        sucessSetingEnroll = dev.SetEnrollData(enrollNumber, fing.Index, 0, fing.TemplateStr, Convert.ToInt32(fing.Password));

                        AccessUtils.AccessUtils.Log.Debug(string.Format("result send finger {0} for device: {1}", fing.Index, sucessSetingEnroll));


                        // The same 500 ms pause follows each fingerprint on all other device
                        // types.
                        Thread.Sleep(500);
                    }

                    dev.RefreshData();
                }

                // Only the first entry of the built face list is sent, and the SetFace result is
                // not checked.
                if (hasFace)
                {
                    Faces face = new Faces();
                    ArrayList faceList = face.BuildFaceList(enrollNumber.ToString(), faceTable, AccessLogic.AccessDevices.Devices.DeviceType.ValidFaceDevice);
                    if (faceList.Count > 0)
                    {
                        dev.SetFace(dev.MachineNumber, enrollNumber, 50, ((Faces)faceList[0]).TemplateStr,
                        ((Faces)faceList[0]).TemplateStr.Length);
                    }
                }

                if (
                    dev.DeviceType == DeviceConnection.DevicesType.FACE ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACE2 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FS208 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACEPRO ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACESTATION ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACE3 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACEPRO2 ||
                            dev.DeviceType == DeviceConnection.DevicesType.FACE4 ||
                            dev.DeviceType == DeviceConnection.DevicesType.SF500 ||
                            dev.DeviceType == DeviceConnection.DevicesType.SF600 ||
                            dev.DeviceType == DeviceConnection.DevicesType.SF600W
                    )
                {
                    // 768 is the per-template size handed to FingerprintsToBytes for the packed
                    // fingerprint data.
                    int fingerPrintSize = 768;

                    int doorPass;

                    try
                    {
                        // password is already an int, so doorPass ends up equal to it, which is 0
                        // when no password was parsed.
                        doorPass = Convert.ToInt32(password);
                    }
                    catch { doorPass = -1; }

                    // tzPass keeps 0xFF unless the FCP setting is on and a schedule's time zone
                    // number is something other than 1.
                    int tzPass = 0xFF;

                    // Convert.ToBoolean returns false for a missing FCP setting, so without it
                    // complete info is always sent with tzPass 0xFF.
                    bool setUserCompleteInfo = true;

                    //some devices need to know the timezone
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["FCP"]))
                    {

                        // With FCP on, the complete record is sent only when a visitor or group
                        // schedule exists for today; otherwise the SetUserInfo result stands.
                        setUserCompleteInfo = false;

                        Schedules sc = new Schedules();
                        // This lookup uses the deviceID key, while the earlier schedule lookup
                        // used dev.IdDevice.
                        DataTable dtTzs = sc.GetTimeZonesVisitorsSchedulesDate(visitorId, deviceID, DateTime.Now);

                        if (dtTzs != null && dtTzs.Rows.Count > 0)
                        {
                            setUserCompleteInfo = true;

                            AccessTimeZone tz;
                            tz = new AccessTimeZone();
                            tz.LoadAccessTimeZone(dtTzs.Rows[0]["idTimeZones"].ToString());

                            // A time zone number of 1 leaves tzPass at 0xFF.
                            if (tz.NumberTimeZones != 1)
                            {
                                tzPass = tz.NumberTimeZones;
                            }
                        }
                        else
                        {
                            Groups g = new Groups();
                            // Unlike the earlier group loop, only the first group returned for the
                            // visitor is tried here.
                            DataTable dt = g.GetAllGroupsFromOneVisitor(visitorId);

                            if (dt != null && dt.Rows.Count > 0)
                            {
                                string idGroup = dt.Rows[0]["idGroups"].ToString();
                                dtTzs = sc.GetTimeZonesGroupsSchedulesDate(idGroup, deviceID, DateTime.Now);

                                if (dtTzs != null && dtTzs.Rows.Count > 0)
                                {
                                    setUserCompleteInfo = true;

                                    AccessTimeZone gtz;
                                    gtz = new AccessTimeZone();
                                    gtz.LoadAccessTimeZone(dtTzs.Rows[0]["idTimeZones"].ToString());
                                    if (gtz.NumberTimeZones != 1)
                                    {
                                        tzPass = gtz.NumberTimeZones;
                                    }
                                }
                            }
                        }
                    }


                    if (setUserCompleteInfo)
                    {
                        // The fingerprint count and the packed templates go in this single call,
                        // and its result replaces the SetUserInfo result.
                        sucessSetingUserInfo = dev.SetCompleteUserInfo(enrollNumber, name, doorPass, hasAccess, privilege, cardNumber, fingerList.Count, FingerprintsToBytes(fingerList, fingerPrintSize),
                        duress, tzPass, new byte[0]);
                    }
                }

                // Door authorisation is attempted only after the user record was accepted, using
                // the visitor-or-group schedule table found earlier.
                if (sucessSetingUserInfo)
                {
                    // A failed authorisation turns the whole call into false even though the user
                    // data and the database link are already stored.
                    if (!ScheduleToInBioVisitor(dev, visitorId, enrollNumber, doorsInBio, dtSchedules))
                        return false;

                    return true;

                }
                else
                    return false;

            }
            else
                return false;
        }


        #endregion
    }
}
