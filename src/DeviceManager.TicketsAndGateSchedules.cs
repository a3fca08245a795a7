/*
 * Handles two kinds of device events: a Kimaldi button press either raises an emergency alert or
 * prints a numbered barcode ticket and registers a visitor for it, while UHF tag reads, UHF
 * schedule events and a periodic pass over Inbio-type devices open and close gates by pulsing
 * relays. Ticket numbers come from a stored last number that is incremented and given an EAN-13
 * check digit by calculateBarcodeCheckDigit before it is saved, printed and linked to a new
 * visitor. The gate handlers share checkIfNeedToProcessSchedule, which works out today's open
 * window from the gate row, and checkSchedule, which rejects weekends and holidays. They also
 * share the gate's lastOpen and lastClose columns: a tag read or a scheduled open writes lastOpen,
 * and the schedule handlers later record a close once openTime seconds have passed. The event
 * handlers wrap their work in try/catch blocks that log the exception instead of passing it on.
 */
using System;
using System.Data;
using System.Collections;

using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using DeviceConnections;
using AccessUtils;

using ThermalDotNet;

using TCP_Messages.ServerToClientMessages;
using AccessLogic;
using System.Linq;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Button codes arrive as the strings "1", "10", "100" and "1000". The first three choose
        /// which configured printer gets the ticket, and "1000" raises an alert and prints nothing.
        /// A printed ticket goes through four steps in order: compute the next barcode, save it as
        /// the last number, print it, then create a visitor and a print record that point to it.
        /// </summary>
        private void _device_OnKimaldiButtonClick(object sender, CardVerifyKimaldiButtonClickEventArgs e)
        {
            try
            {
                // The device's last communication time is updated before anything else, so the
                // press counts as contact even when the later steps fail.
                UpdateDeviceLastCommunication(e.IdDevice);

                // Both data-access objects are created once per press and reused for every lookup
                // and write below.
                Visitors visitors = new Visitors();
                Devices devices = new Devices();

                AccessUtils.AccessUtils.Log.Debug("_device_OnKimaldiButtonClick started ");

                string buttonClicked = e.ButtonClicked;
                string idDevice = e.IdDevice;

                AccessUtils.AccessUtils.Log.Debug("ButtonClicked:  " + buttonClicked);
                AccessUtils.AccessUtils.Log.Debug("IdDevice:  " + idDevice);

                // The first row of the device's ticket configuration supplies the printer driver,
                // the per-button printer names and the template path.
                DataTable dtDeviceTickets = devices.getDevicesTickets(idDevice);

                // With no configuration row, the press does nothing but log an error. This
                // includes the emergency button, because its branch sits inside this check.
                if (dtDeviceTickets != null && dtDeviceTickets.Rows.Count > 0)
                {
                    string printerDriver = dtDeviceTickets.Rows[0]["printerDriver"].ToString();
                    // The button 1 printer is the default. A button code outside the four known
                    // values keeps it and still prints a ticket.
                    string printerName = dtDeviceTickets.Rows[0]["printerNameButton1"].ToString();

                    if (buttonClicked == "1")
                    {
                        printerName = dtDeviceTickets.Rows[0]["printerNameButton1"].ToString();
                    }
                    else if (buttonClicked == "10")
                    {
                        printerName = dtDeviceTickets.Rows[0]["printerNameButton2"].ToString();
                    }
                    else if (buttonClicked == "100")
                    {
                        printerName = dtDeviceTickets.Rows[0]["printerNameButton3"].ToString();
                    }
                    else if (buttonClicked == "1000")
                    {
                        //This is the emergency alert button
                        string deviceName = devices.getDeviceName(idDevice);

                        // The alert text is built from the device name plus the current time
                        // (HH:mm) and date (dd-MM-yyyy), and it is stored together with the same
                        // DateTime.Now moment.
                        devices.InsertDeviceAlert(idDevice, "Foi ativada a chave de emergência no terminal " + deviceName +  
                            " às " + DateTime.Now.ToString("HH:mm") + " do dia " +
                            DateTime.Now.ToString("dd-MM-yyyy") + "!", DateTime.Now);

                        // Returning here skips the barcode, the print and the visitor steps, so an
                        // emergency press never uses up a ticket number.
                        return;
                    }

                    // The template path is read only for printing buttons, after the emergency
                    // branch has already returned.
                    string templateLocation = dtDeviceTickets.Rows[0]["templateLocation"].ToString();

                    AccessUtils.AccessUtils.Log.Debug("printerDriver:  " + printerDriver);
                    AccessUtils.AccessUtils.Log.Debug("printerName:  " + printerName);
                    AccessUtils.AccessUtils.Log.Debug("templateLocation:  " + templateLocation);


                    // Filled in one of two ways: from the stored last number plus one, or from the
                    // starting value when no last number exists yet.
                    string barcodeValue = "";

                    // Starts as true and turns false only in the branch that finds no stored last
                    // number.
                    bool hasLastNumber = true;

                    //check last number printed
                    DataTable dtPrintedTickets = visitors.GetVisitorsPrintTicketsLastNumber();

                    if (dtPrintedTickets != null && dtPrintedTickets.Rows.Count > 0)
                    {
                        // The stored value already has its check digit. Cutting it to 12
                        // characters below removes that digit before the increment. For example,
                        // the stored "5600000000007" becomes "560000000000".
                        barcodeValue = dtPrintedTickets.Rows[0]["ticketNumber"].ToString();

                        //Truncate if is to large for max 12 caracters
                        if (barcodeValue.Length > 12)
                        {
                            // For a 13-character stored value the last character dropped here is
                            // the old check digit, so the increment works on the 12-digit body
                            // alone.
                            barcodeValue = barcodeValue.Substring(0, 12);
                        }

                        //Fill with zeros to have 12 carcters
                        while (barcodeValue.Length < 12)
                        {
                            // Left-pads a shorter stored value with zeros. For example, "12345"
                            // becomes "000000012345" before it is parsed.
                            barcodeValue = "0" + barcodeValue;
                        }

                        //Pass to long var
                        long barcodeValueLong = Convert.ToInt64(barcodeValue);

                        //add 1
                        barcodeValueLong++;

                        //Get string back
                        barcodeValue = barcodeValueLong.ToString();
                    }
                    else
                    { 
                        //default value if startig
                        barcodeValue = "560000000000";
                        // hasLastNumber records whether a last-number row exists; it decides below between
                        // updating that row and inserting the first one.
                        hasLastNumber = false;
                    }

                    //calculate chack digit
                    barcodeValue = calculateBarcodeCheckDigit(barcodeValue);

                    // The value logged here is the full 13-character code that is saved and
                    // printed. The first ticket gets "5600000000007", and the next press gets
                    // "5600000000014".
                    AccessUtils.AccessUtils.Log.Debug("barcodeValue:  " + barcodeValue);

                    // The last number is saved before the ticket is printed, so a later failure
                    // cannot make the next press print the same number again.
                    if (hasLastNumber)
                    {
                        //Add last number
                        visitors.UpdateVisitorsPrintTicketsLastNumber(barcodeValue);
                    }
                    else
                    {
                        //Add last number
                        visitors.AddVisitorsPrintTicketsLastNumber(barcodeValue);
                    }

                    // The ticket is printed only after the last number has been stored. If
                    // printing throws, the outer catch logs it and no visitor or print record is
                    // written for this number.
                    PrintObject printObject = new PrintObject(0);

                    printObject.printTicketToTicketing(barcodeValue, printerDriver, printerName, templateLocation);

                    // The visitor number is fetched after printing, and the new visitor uses the
                    // barcode as its card or identifier value.
                    int nextVisitorNumber = visitors.GetNextVisitorNumber();

                    AccessUtils.AccessUtils.Log.Debug("GetNextVisitorNumber:  " + nextVisitorNumber);

                    // A fixed role id of 1 is passed for every visitor created from a ticket.
                    int idVisitorRole = 1;

                    // Most arguments are fixed values: empty strings, flags, the default oids, and
                    // dates set to now or ten years back. Only the visitor number, the barcode and
                    // the role vary between presses.
                    string idVisitor = visitors.AddOrUpdateVisitor(nextVisitorNumber, barcodeValue, string.Empty, idVisitorRole.ToString(), AccessUtils.Oids.oidDocuments, string.Empty, string.Empty,
                                          string.Empty, true, true, AccessUtils.Oids.oidUsers, true, 0, AccessUtils.Oids.oidVisitors, AccessUtils.Oids.oidCardProfile, 0, System.DateTime.Now.AddYears(-10),
                                          "", "", "", "", "", "", "", "", "", "", System.DateTime.Now, "", "", "", "", "", "", "","", System.DateTime.Now, System.DateTime.Now, System.DateTime.Now,
                                          "",false,false);

                    // AddOrUpdateVisitor returns the id that the print record below links to the
                    // ticket and to the device.
                    AccessUtils.AccessUtils.Log.Debug("idVisitor:  " + idVisitor);

                    //Save on database print
                    visitors.AddVisitorsPrintTickets(barcodeValue, idDevice, idVisitor, DateTime.Now);
                }
                else
                {
                    // Without a configuration row the press has no printer, template or alert
                    // target, so it is only logged.
                    AccessUtils.AccessUtils.Log.Error("There is no device tickets configuration in database for device with id " + idDevice);
                }

            }
            catch (Exception ex)
            {
                // Catches failures from the database, number parsing, printing and visitor
                // creation alike. A failure after the last number was saved leaves that number
                // used.
                AccessUtils.AccessUtils.Log.Error("error process button click on kimaldi: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Precondition: code has at least 12 characters and the first 12 are decimal digits.
        /// int.Parse throws on any other character, and a shorter string throws
        /// IndexOutOfRangeException. Characters after the twelfth are not summed but stay in the
        /// returned string. Result is code with one digit appended. Example: "560000000000" gives 5
        /// + 6×3 = 23, then (10 − 3) % 10 = 7, so the result is "5600000000007".
        /// </summary>
        string calculateBarcodeCheckDigit(string code)
        {
            // the array containing the 12 digits, every second one weighted by 3 in EAN13 calculation
            int[] pesoArray = new int[12];
            // Even positions (0, 2, 4 …) have weight 1 and odd positions have weight 3, counting
            // from the left.
            pesoArray[0] = int.Parse(code[0].ToString());
            pesoArray[1] = int.Parse(code[1].ToString()) * 3;

            pesoArray[2] = int.Parse(code[2].ToString());
            pesoArray[3] = int.Parse(code[3].ToString()) * 3;

            pesoArray[4] = int.Parse(code[4].ToString());
            pesoArray[5] = int.Parse(code[5].ToString()) * 3;

            pesoArray[6] = int.Parse(code[6].ToString());
            pesoArray[7] = int.Parse(code[7].ToString()) * 3;

            pesoArray[8] = int.Parse(code[8].ToString());
            pesoArray[9] = int.Parse(code[9].ToString()) * 3;

            pesoArray[10] = int.Parse(code[10].ToString());
            pesoArray[11] = int.Parse(code[11].ToString()) * 3;

            // The largest possible sum is 6×9 + 6×27 = 216, so the int cannot overflow.
            int nSum = pesoArray[0] + pesoArray[1] + pesoArray[2] + pesoArray[3] + pesoArray[4] + pesoArray[5] + pesoArray[6] + pesoArray[7] + pesoArray[8] + pesoArray[9] + pesoArray[10] + pesoArray[11];

            // get us the diff from the nearest 10
            int digitoControlo = (10 - (nSum % 10)) % 10;

            // this is the string we are looking for
            return code + digitoControlo.ToString();
        }

        /// <summary>
        /// Returns true only while the current time lies strictly between today's open and close
        /// times for the gate. hasSchedule reports whether today is marked open at all. Only the
        /// hour, minute and second of the stored times are used, moved onto today's date. A gate
        /// whose close time is earlier than its open time therefore yields an empty window and
        /// always returns false.
        /// </summary>
        private bool checkIfNeedToProcessSchedule(DataRow gateRow, out DateTime startDate, out DateTime endDate, out bool hasSchedule)
        {
            //Get today open and close hours
            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, 0, 0, 0);
            // Both outputs start at today's midnight. When no schedule applies, the window from
            // midnight to midnight is empty and the comparison at the end returns false.
            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, 0, 0, 0);
            // Stays false unless today's open flag for the gate is set, whatever the stored times
            // are.
            hasSchedule = false;

            // Every flag and time is read before the switch. A missing or unconvertible value in
            // any weekday's column therefore throws and leaves all three outputs at their
            // midnight/false defaults, even when today's own columns are valid.
            try
            {
                // Convert.ToBoolean throws on DBNull, so every weekday flag column must hold a
                // value.
                bool openMonday = Convert.ToBoolean(gateRow["openMonday"]);
                bool openTuesday = Convert.ToBoolean(gateRow["openTuesday"]);
                bool openWednesday = Convert.ToBoolean(gateRow["openWednesday"]);
                bool openThursday = Convert.ToBoolean(gateRow["openThursday"]);
                bool openFriday = Convert.ToBoolean(gateRow["openFriday"]);
                bool openSaturday = Convert.ToBoolean(gateRow["openSaturday"]);
                bool openSunday = Convert.ToBoolean(gateRow["openSunday"]);

                // Only the time-of-day part of each value is used below; the stored date is
                // discarded.
                DateTime openGateTimeMonday = Convert.ToDateTime(gateRow["openGateTimeMonday"]);
                DateTime closeGateTimeMonday = Convert.ToDateTime(gateRow["closeGateTimeMonday"]);
                DateTime openGateTimeTuesday = Convert.ToDateTime(gateRow["openGateTimeTuesday"]);
                DateTime closeGateTimeTuesday = Convert.ToDateTime(gateRow["closeGateTimeTuesday"]);
                DateTime openGateTimeWednesday = Convert.ToDateTime(gateRow["openGateTimeWednesday"]);
                DateTime closeGateTimeWednesday = Convert.ToDateTime(gateRow["closeGateTimeWednesday"]);
                DateTime openGateTimeThursday = Convert.ToDateTime(gateRow["openGateTimeThursday"]);
                DateTime closeGateTimeThursday = Convert.ToDateTime(gateRow["closeGateTimeThursday"]);
                DateTime openGateTimeFriday = Convert.ToDateTime(gateRow["openGateTimeFriday"]);
                DateTime closeGateTimeFriday = Convert.ToDateTime(gateRow["closeGateTimeFriday"]);
                DateTime openGateTimeSaturday = Convert.ToDateTime(gateRow["openGateTimeSaturday"]);
                DateTime closeGateTimeSaturday = Convert.ToDateTime(gateRow["closeGateTimeSaturday"]);
                DateTime openGateTimeSunday = Convert.ToDateTime(gateRow["openGateTimeSunday"]);
                DateTime closeGateTimeSunday = Convert.ToDateTime(gateRow["closeGateTimeSunday"]);

                // The day of the week is taken from DateTime.Now, and each case again calls
                // DateTime.Now for the year, month and day. Every day uses the same pattern: when
                // today's open flag is set, build today's window from that day's open and close
                // times.
                switch (System.DateTime.Now.DayOfWeek)
                {
                    case System.DayOfWeek.Monday:

                        if (openMonday)
                        {
                            hasSchedule = true;
                            // Example: with Monday open from 08:00:00 to 18:00:00, a call at 10:15
                            // on a Monday sets startDate to today 08:00 and endDate to today 18:00
                            // and returns true. At exactly 08:00:00 it returns false, because both
                            // bounds are excluded.
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeMonday.Hour, openGateTimeMonday.Minute, openGateTimeMonday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeMonday.Hour, closeGateTimeMonday.Minute, closeGateTimeMonday.Second);
                        }

                        break;

                    case System.DayOfWeek.Tuesday:

                        if (openTuesday)
                        {
                            hasSchedule = true;
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeTuesday.Hour, openGateTimeTuesday.Minute, openGateTimeTuesday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeTuesday.Hour, closeGateTimeTuesday.Minute, closeGateTimeTuesday.Second);
                        }

                        break;

                    case System.DayOfWeek.Wednesday:

                        if (openWednesday)
                        {
                            hasSchedule = true;
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeWednesday.Hour, openGateTimeWednesday.Minute, openGateTimeWednesday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeWednesday.Hour, closeGateTimeWednesday.Minute, closeGateTimeWednesday.Second);
                        }

                        break;

                    case System.DayOfWeek.Thursday:

                        if (openThursday)
                        {
                            hasSchedule = true;
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeThursday.Hour, openGateTimeThursday.Minute, openGateTimeThursday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeThursday.Hour, closeGateTimeThursday.Minute, closeGateTimeThursday.Second);
                        }

                        break;

                    case System.DayOfWeek.Friday:

                        if (openFriday)
                        {
                            hasSchedule = true;
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeFriday.Hour, openGateTimeFriday.Minute, openGateTimeFriday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeFriday.Hour, closeGateTimeFriday.Minute, closeGateTimeFriday.Second);
                        }

                        break;

                    case System.DayOfWeek.Saturday:

                        if (openSaturday)
                        {
                            hasSchedule = true;
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeSaturday.Hour, openGateTimeSaturday.Minute, openGateTimeSaturday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeSaturday.Hour, closeGateTimeSaturday.Minute, closeGateTimeSaturday.Second);
                        }

                        break;

                    case System.DayOfWeek.Sunday:

                        if (openSunday)
                        {
                            hasSchedule = true;
                            startDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, openGateTimeSunday.Hour, openGateTimeSunday.Minute, openGateTimeSunday.Second);
                            endDate = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, closeGateTimeSunday.Hour, closeGateTimeSunday.Minute, closeGateTimeSunday.Second);
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                // After an exception the outputs keep their defaults, so the method returns false
                // and reports no schedule.
                AccessUtils.AccessUtils.Log.Error("Error getting timeToKeepDoorOpen from config.", ex);
            }

            //Verify if we are between open and close time
            if (System.DateTime.Now > startDate && System.DateTime.Now < endDate)
            {
                // Both bounds are strict, so the exact open or close second counts as outside the
                // window.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs over every registered device without using its argument. For each enabled econet,
        /// multiOption or multiOptionIT device it reads the first gate row, opens the gate on each
        /// pass that falls inside the allowed window, and records closes in the gate's lastClose
        /// column once openTime seconds have passed. No relay is pulsed for a close here; only
        /// lastClose is written.
        /// </summary>
        private void _device_OnInbioReaderSchedule(object state)
        {
            foreach (string deviceId in _acTrack.Devs.AllDevices.Keys)
            {
                // A row that cannot be read is logged, and the other devices' gates are still handled.
                try
                {
                    // The device comes from _acTrack.Devs.AllDevices, but the gate to open is
                    // looked up in _deviceList by the gate row's idDeviceOpen.
                    DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[deviceId];

                    if (!device.Enable)
                        continue;

                    // Only these three device types have gates handled by this pass. Other types
                    // are skipped without any lookup.
                    if (device.DeviceType == DeviceConnection.DevicesType.econet || device.DeviceType == DeviceConnection.DevicesType.multiOption || device.DeviceType == DeviceConnection.DevicesType.multiOptionIT)
                    {
                        Gates gates = new Gates();

                        DataTable dt = gates.GetGatesDetailsByDevice(device.IdDevice);

                        // Only the first gate row linked to the device is handled, even when the
                        // lookup returns more rows.
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            //Process multireader with inbio
                            DataRow row = dt.Rows[0];

                            //Can be open and close reader or entry and outgoing readerReader props
                            string idDeviceOpen = row["idDeviceOpen"].ToString();
                            // The relay column holds an oid, which is mapped to relay number 1–4.
                            // A value that matches none of the four oids leaves 0.
                            string relayOpen = row["relayOpen"].ToString();
                            int relayOpenInt = 0;
                            if (relayOpen == AccessUtils.Oids.oidRelay1)
                                relayOpenInt = 1;
                            else if (relayOpen == AccessUtils.Oids.oidRelay2)
                                relayOpenInt = 2;
                            else if (relayOpen == AccessUtils.Oids.oidRelay3)
                                relayOpenInt = 3;
                            else if (relayOpen == AccessUtils.Oids.oidRelay4)
                                relayOpenInt = 4;

                            string idDeviceClose = row["idDeviceClose"].ToString();
                            string relayClose = row["relayClose"].ToString();

                            //Other variables
                            bool openHolidays = Convert.ToBoolean(row["openHolidays"]);
                            // A missing or unreadable lastOpen falls back to one day ago, so the
                            // open-time checks below treat the gate as opened long ago.
                            DateTime lastOpen

                            = DateTime.Now.AddDays(-1);

                            try
                            {
                                lastOpen = Convert.ToDateTime(row["lastOpen"]);
                            }
                            catch
                            {
                                // Convert.ToDateTime throws on DBNull or on text it cannot parse,
                                // and both cases land here.
                                lastOpen = DateTime.Now.AddDays(-1);
                            }

                            DateTime lastClose = DateTime.Now.AddDays(-1);

                            try
                            {
                                lastClose = Convert.ToDateTime(row["lastClose"]);
                            }
                            catch
                            {
                                lastClose = DateTime.Now.AddDays(-1);
                            }

                            // openTime is in seconds: it is added to lastOpen to decide when a
                            // close is due.
                            int openTime = Convert.ToInt32(row["openTime"]);

                            //Get open and close hour of gate on this day
                            DateTime startDate = DateTime.Now;
                            DateTime endDate = DateTime.Now;

                            bool hasSchedule = false;

                            // Both conditions must hold: today's window must contain now, and
                            // either the gate opens on holidays or checkSchedule accepts today.
                            // Because && short-circuits, the holiday lookup runs only when the
                            // window already matches. startDate, endDate and hasSchedule are
                            // filled by the call regardless of the result.
                            bool resultShedule = checkIfNeedToProcessSchedule(row, out startDate, out endDate, out hasSchedule) && (openHolidays || checkSchedule());

                            // True until a scheduled open happens. While true, the interval close
                            // check below runs for the gate.
                            bool openByInterval = true;

                            if (resultShedule)
                            {
                                openByInterval = false;

                                // lastOpen is written before the relay is pulsed. The gate is
                                // opened again on every pass inside the window, and each pass
                                // moves lastOpen forward.
                                gates.UpdateGatesLastOpen(row["idGates"].ToString(), System.DateTime.Now);
                                DeviceConnection devOpen = (DeviceConnection)_deviceList[idDeviceOpen];
                                // 35 is passed as the last GrantAccess argument here, whereas the
                                // UHF handlers below pass -1.
                                _acTrack.Devs.GrantAccess(idDeviceOpen, devOpen, relayOpenInt, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen), 35);
                            }
                            // Outside the window on a day that has a schedule, a close is recorded
                            // once the open time has run out, the last close is before today's
                            // close time, and no close has followed the last open.
                            if (!resultShedule && hasSchedule)
                            {
                                // Example: with openTime 30, lastOpen at 18:00:10 and lastClose at
                                // 09:00, a pass at 18:00:45 records the close. The next pass sees
                                // lastClose after lastOpen and records nothing more.
                                if (((lastOpen.AddSeconds(openTime)) < System.DateTime.Now) && (lastClose < endDate) && (lastClose < lastOpen))
                                {
                                    gates.UpdateGatesLastClose(row["idGates"].ToString(), System.DateTime.Now);
                                }
                            }
                            // Holds whenever no scheduled open happened in this pass, so this
                            // check also runs when the schedule block above just ran.
                            if (openByInterval)
                            {
                                // Unlike the schedule check, this one ignores endDate. It records
                                // a close whenever openTime seconds have passed since the last
                                // open and no close has been recorded after that open.
                                if (((lastOpen.AddSeconds(openTime)) < System.DateTime.Now) && (lastClose < lastOpen))
                                {
                                    gates.UpdateGatesLastClose(row["idGates"].ToString(), System.DateTime.Now);
                                }
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged per device inside the loop, so one failing device does not stop the
                    // remaining devices from being processed.
                    AccessUtils.AccessUtils.Log.Error("_device_OnInbioReaderSchedule: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Uses the same gate-row logic as the Inbio pass, with two differences: it handles only
        /// the device named in the event, and it pulses real relays for both opening and closing. A
        /// scheduled open fires once per window, unless a close has been recorded since the last
        /// open. Closes come either from the schedule ending or from the openTime interval running
        /// out.
        /// </summary>
        private void _device_OnUHFReaderSchedule(object sender, UHFReaderSchedule e)
        {
            try
            {
                // Last communication is updated even for the two devices that return right after.
                UpdateDeviceLastCommunication(e.IdDevice);

                // Events from these two device ids only update the last communication time and are
                // not processed any further.
                if (e.IdDevice == "eb6ee364-2a31-4285-bc0f-3130361bd346" || e.IdDevice == "156a16be-c65e-4ee0-8d41-ed0d81ece2c2")
                {
                    return;
                }

                Gates gates = new Gates();

                // Only the first gate row is used; with no row the event does nothing after the
                // last-communication update.
                DataTable dt = gates.GetGatesDetailsByDevice(e.IdDevice);

                if (dt != null && dt.Rows.Count > 0)
                {
                    //Process multireader with inbio
                    DataRow row = dt.Rows[0];

                    //Can be open and close reader or entry and outgoing readerReader props
                    string idDeviceOpen = row["idDeviceOpen"].ToString();
                    // The open and close relays are mapped separately from their oids to numbers
                    // 1–4, and 0 means no match. They can be different relays on different
                    // devices.
                    string relayOpen = row["relayOpen"].ToString();
                    int relayOpenInt = 0;
                    if (relayOpen == AccessUtils.Oids.oidRelay1)
                        relayOpenInt = 1;
                    else if (relayOpen == AccessUtils.Oids.oidRelay2)
                        relayOpenInt = 2;
                    else if (relayOpen == AccessUtils.Oids.oidRelay3)
                        relayOpenInt = 3;
                    else if (relayOpen == AccessUtils.Oids.oidRelay4)
                        relayOpenInt = 4;

                    string idDeviceClose = row["idDeviceClose"].ToString();
                    string relayClose = row["relayClose"].ToString();
                    int relayCloseInt = 0;
                    if (relayClose == AccessUtils.Oids.oidRelay1)
                        relayCloseInt = 1;
                    else if (relayClose == AccessUtils.Oids.oidRelay2)
                        relayCloseInt = 2;
                    else if (relayClose == AccessUtils.Oids.oidRelay3)
                        relayCloseInt = 3;
                    else if (relayClose == AccessUtils.Oids.oidRelay4)
                        relayCloseInt = 4;

                    //Other variables
                    bool openHolidays = Convert.ToBoolean(row["openHolidays"]);
                    // Falls back to one day ago when the column is empty or unreadable. The first
                    // scheduled pass then sees lastOpen < startDate and opens the gate.
                    DateTime lastOpen

                    = DateTime.Now.AddDays(-1);

                    try
                    {
                        lastOpen = Convert.ToDateTime(row["lastOpen"]);
                    }
                    catch
                    {
                        lastOpen = DateTime.Now.AddDays(-1);
                    }

                    DateTime lastClose = DateTime.Now.AddDays(-1);

                    try
                    {
                        lastClose = Convert.ToDateTime(row["lastClose"]);
                    }
                    catch
                    {
                        lastClose = DateTime.Now.AddDays(-1);
                    }

                    // Seconds the gate stays open before the interval or schedule close is
                    // allowed.
                    int openTime = Convert.ToInt32(row["openTime"]);

                    //Get open and close hour of gate on this day
                    DateTime startDate = DateTime.Now;
                    DateTime endDate = DateTime.Now;

                    bool hasSchedule = false;

                    //Check if is to open and close by time
                    bool resultShedule = checkIfNeedToProcessSchedule(row, out startDate, out endDate, out hasSchedule) && (openHolidays || checkSchedule());

                    // True unless a scheduled open takes place in this event. A scheduled window
                    // therefore turns off the interval close only while it is active.
                    bool openByInterval = true;

                    // Inside the window, opening is further limited so that it does not happen on
                    // every event.
                    if (resultShedule)
                    {
                        //If is to open by schedule
                        openByInterval = false;

                        // Opens when the last open was before today's window started, or when a
                        // close was recorded after it. Example: window 08:00–18:00 and lastOpen
                        // yesterday: the first event after 08:00 opens the gate, and later events
                        // skip it until lastClose moves past lastOpen.
                        if ((lastOpen < startDate) || (lastOpen < lastClose))
                        {
                            // Writing lastOpen first makes the next event see lastOpen ≥ startDate
                            // and not open again.
                            gates.UpdateGatesLastOpen(row["idGates"].ToString(), System.DateTime.Now);

                            //open door
                            DeviceConnection devOpen = (DeviceConnection)_deviceList[idDeviceOpen];
                            // -1 is passed as the last GrantAccess argument, the same value the
                            // tag handler uses.
                            _acTrack.Devs.GrantAccess(idDeviceOpen, devOpen, relayOpenInt, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen), -1);
                        }
                    }
                    // After the window closes on a scheduled day, the close device's relay is
                    // pulsed once. lastClose then passes lastOpen, which stops repeats.
                    if (!resultShedule && hasSchedule)
                    {
                        //Close door based on schedule
                        if (((lastOpen.AddSeconds(openTime)) < System.DateTime.Now) && (lastClose < endDate) && (lastClose < lastOpen))
                        {
                            // lastClose is written before the relay pulse, so the condition is
                            // false on the next event even if the pulse throws.
                            gates.UpdateGatesLastClose(row["idGates"].ToString(), System.DateTime.Now);

                            //Close entrance current device
                            DeviceConnection devClose = (DeviceConnection)_deviceList[idDeviceClose];
                            // Closing also goes through GrantAccess, on the close device and its
                            // close relay. The relay pulse itself is the close action.
                            _acTrack.Devs.GrantAccess(idDeviceClose, devClose, relayCloseInt, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceClose), -1);
                        }
                    }
                    // Handles gates opened by a tag read, which only set lastOpen: once openTime
                    // seconds have passed, the close relay is pulsed.
                    if (openByInterval)
                    {
                        //close door by interval
                        if (((lastOpen.AddSeconds(openTime)) < System.DateTime.Now) && (lastClose < lastOpen))
                        {
                            // Example: openTime 10 and a tag at 12:00:00 that set lastOpen. The
                            // first event after 12:00:10 with an older lastClose records the close
                            // and pulses the relay.
                            gates.UpdateGatesLastClose(row["idGates"].ToString(), System.DateTime.Now);

                            //close door
                            DeviceConnection devClose = (DeviceConnection)_deviceList[idDeviceClose];
                            _acTrack.Devs.GrantAccess(idDeviceClose, devClose, relayCloseInt, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceClose), -1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure (missing column, conversion, device lookup or relay call) ends this
                // event after logging, and the next event starts over from the database values.
                AccessUtils.AccessUtils.Log.Error("Error process schedule UHF", ex);
            }
        }

        /// <summary>
        /// Returns false on Saturday and Sunday, and on any date that is a key in the holiday
        /// table. It returns true only for a weekday that is not a holiday. The holidays are
        /// reloaded from storage on every call that reaches the weekday branch.
        /// </summary>
        private bool checkSchedule()
        {
            // The weekend test uses this captured value, but the holiday test reads DateTime.Now
            // again.
            DateTime actualDate = DateTime.Now;

            if (actualDate.DayOfWeek == System.DayOfWeek.Saturday || actualDate.DayOfWeek == System.DayOfWeek.Sunday)
            {
                AccessUtils.AccessUtils.Log.Debug("Weekend, does not process schedule");
                return false;
            }
            else
            {
                //verify holidays
                Holidays holidays = new Holidays();

                // Nothing is cached: each call builds a new Holidays object and loads all holidays
                // again.
                holidays.LoadAllHolidays();

                // The lookup uses DateTime.Now.Date, so a holiday matches only when the dictionary
                // keys are stored as midnight dates.
                if (holidays.AllHolidays.ContainsKey(DateTime.Now.Date))
                {
                    AccessUtils.AccessUtils.Log.Debug("Holiday, does not process schedule");
                    return false;
                }
            }

            // Reached only on a weekday that is not in the holiday table.
            return true;
        }

        /// <summary>
        /// Process tag UHF read from the reader 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _device_OnTagUHFReceived(object sender, TagUHFReceived e)
        {
            // The tag is looked up first as an employee tag and then as an employee. The
            // employee's entry access on this device is checked, and the gate is opened when it is
            // allowed. A movement message is broadcast for every outcome: granted, denied, unknown
            // employee or unknown tag. Opening writes lastOpen, which the UHF schedule handler
            // later uses to close the gate after openTime seconds.
            try
            {
                // Updated before the gate lookup, so reads from a device without a gate still
                // count as communication.
                UpdateDeviceLastCommunication(e.IdDevice);

                Gates gates = new Gates();

                //get device doors from database
                DataTable dt = gates.GetGatesDetailsByDevice(e.IdDevice);

                // Without a gate row for the device, the tag is ignored completely: no access
                // check and no broadcast.
                if (dt != null && dt.Rows.Count > 0)
                {
                    //Process multireader with inbio
                    DataRow row = dt.Rows[0];

                    //Can be open and close reader or entry and outgoing readerReader props
                    string idDeviceOpen = row["idDeviceOpen"].ToString();
                    // Only the open relay is mapped here. Closing is left to the schedule
                    // handler's interval check.
                    string relayOpen = row["relayOpen"].ToString();
                    int relayOpenInt = 0;
                    if (relayOpen == AccessUtils.Oids.oidRelay1)
                        relayOpenInt = 1;
                    else if (relayOpen == AccessUtils.Oids.oidRelay2)
                        relayOpenInt = 2;
                    else if (relayOpen == AccessUtils.Oids.oidRelay3)
                        relayOpenInt = 3;
                    else if (relayOpen == AccessUtils.Oids.oidRelay4)
                        relayOpenInt = 4;

                    //Get tag number
                    string tagNumber = e.TagNumber;

                    AccessUtils.AccessUtils.Log.Debug("Process tag: " + tagNumber);

                    OnlineMoviments_SC objMoviments;

                    //Get tag from employee
                    Employees emp = new Employees();

                    // An empty result means the tag is not registered to any employee, and that
                    // read falls to the unknown-tag branch.
                    DataTable dtEmployeeTag = emp.GetEmployeeTag(tagNumber);

                    if (dtEmployeeTag != null && dtEmployeeTag.Rows.Count > 0)
                    {
                        //Get employee detail info
                        DataTable dtEmployee = emp.GetEmployee(dtEmployeeTag.Rows[0]["idEmployees"].ToString(), false);

                        // A tag that points to an employee row that cannot be found gives the
                        // unknown-user movement.
                        if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                        {
                            // Convert.ToInt32 throws on an empty number column; the outer catch
                            // then logs the error and nothing is broadcast.
                            int employeeNumber = Convert.ToInt32(dtEmployee.Rows[0]["number"]);

                            //Validate employee with device access rules
                            Doors drs = new Doors();

                            // GetDeviceDoors fills the table keyed by device id. Its entry for
                            // this device is itself a table, and the entry under -1 is passed as
                            // the door for the access check.
                            Hashtable hashDeviceToOpen = new Hashtable();
                            // If the device has no entry, the nested cast and lookup below throw,
                            // and the outer catch logs the error.
                            hashDeviceToOpen = drs.GetDeviceDoors(hashDeviceToOpen, e.IdDevice);

                            //Verify entry
                            //E - entry
                            bool access = emp.HasEmployeeAccess(employeeNumber, e.IdDevice, System.DateTime.Now, 1,
                                    ((Doors)((Hashtable)hashDeviceToOpen[e.IdDevice])[-1]), this._acTrack.Param.AllowAccessOnHolidays,
                                    this._acTrack.Param.AllowAccessOnVacations, this._acTrack.Param.AllowAccessOnAbsences, false,
                                    this._acTrack.Param.ToleranceEntry, this._acTrack.Param.ToleranceOut, true, true, -1, -1, -1, -1, "-1", false);

                            // The movement details (type, direction, info) used in both branches
                            // are read from emp.EmpMoviments after HasEmployeeAccess has run.
                            if (access)
                            {
                                //update gate last open
                                gates.UpdateGatesLastOpen(row["idGates"].ToString(), System.DateTime.Now);

                                AccessUtils.AccessUtils.Log.Debug("Acesso garantido ao utilizador: ");

                                //open door
                                DeviceConnection devOpen = (DeviceConnection)_deviceList[idDeviceOpen];
                                // Only the open relay is pulsed. The gate stays open until the
                                // schedule handler sees openTime seconds pass after this lastOpen.
                                _acTrack.Devs.GrantAccess(idDeviceOpen, devOpen, relayOpenInt, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDeviceOpen), -1);

                                // The timestamp is formatted as "yyyy-MM-dd HH:mm:ss", the same as
                                // in the other three branches.
                                objMoviments = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), employeeNumber.ToString(),
                                        dtEmployee.Rows[0]["name"].ToString(), AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(emp.EmpMoviments.MovimentType),
                                        e.DeviceName, "", AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType),
                                        emp.EmpMoviments.InfoString, emp.EmpMoviments.MovimentType.ToString(), "");
                            }
                            else
                            {
                                // The type is forced to access denied, while direction and info
                                // text still come from the employee's movement state.
                                AccessUtils.AccessUtils.Log.Debug("Utilizador sem permissão de acesso: ");
                                objMoviments = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), employeeNumber.ToString(),
                                       dtEmployee.Rows[0]["name"].ToString(), AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied),
                                       e.DeviceName, "", AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(emp.EmpMoviments.MovimentsDirectionType),
                                       emp.EmpMoviments.InfoString, emp.EmpMoviments.MovimentType.ToString(), "");
                            }

                        }
                        else
                        {
                            // Unknown users and unknown tags produce the same message: number
                            // "-1", the fixed name shown, an entry direction and the tag-not-read
                            // info.
                            AccessUtils.AccessUtils.Log.Debug("Utilizador não reconhecido: ");
                            objMoviments = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1",
                                    "DESCONHECIDO", AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied),
                                    e.DeviceName, "", AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                                    AccessLogic.AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.TagNotRead),
                                    AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(), "");
                        }
                    }
                    else
                    {
                        // Same fixed message as the unknown-user case, for a tag with no employee
                        // link.
                        AccessUtils.AccessUtils.Log.Debug("Tag não reconhecida: ");
                        objMoviments = new OnlineMoviments_SC(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "-1",
                                "DESCONHECIDO", AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(AccessUtils.Oids.oidMovimentsTypeAccessDenied),
                                e.DeviceName, "", AccessLogic.AccessEntities.Moviments.GetMovimentDirectionStr(AccessUtils.Oids.oidMovimentsDirectionEntry),
                                AccessLogic.AccessEntities.Moviments.GetMovInfoString(AccessLogic.AccessEntities.Moviments.MovInfoString.TagNotRead),
                                AccessUtils.Oids.oidMovimentsTypeAccessDenied.ToString(), "");
                    }

                    // objMoviments is assigned on every branch above, so each tag read at a gated
                    // device is broadcast as a byte list to the TCP clients.
                    broadcastTCPMessage(objMoviments.GetByteListFromObject());
                }
            }
            catch (Exception ex)
            {
                // Any failure before the broadcast means no movement message is sent for this
                // read.
                AccessUtils.AccessUtils.Log.Error("Error process tag UHF", ex);
            }
        }
    }
}
