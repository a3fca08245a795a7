/*
 * Extends the device manager with panel, zone and device-check work on the connections held in
 * _deviceList and _panelsList. UpdatePanelsText compares a parking lot's occupancy with its
 * capacity, then switches the lot's panel relays through the common device connection and sends
 * red or green text to the display panels. The Inbio methods look up a connected C3 or Inbio
 * device and write its last-communication stamp before calling it. CheckAccessZoneCapacity counts
 * the visitor and employee rows returned for a zone's devices. When the zone is full, it moves
 * every other pin's authorization off those devices into stored records, and it restores them once
 * the count is below capacity.
 */
using System;
using AccessLogic;
using AccessUtils;
using DeviceConnections ;

using System.Data;
using KimaldiKeyboardManager;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region helpers

        /// <summary>
        /// Picks the Full or Free panel set for this device and lot by comparing occupancy with
        /// capacity. Example: with MaxCapacity 50, an ActualOcupation of 50 or more chooses Full,
        /// turning each panel's relay on and showing its InfoDisplay in red. At 49 it chooses Free,
        /// turning the relays off and showing InfoDisplay plus a space and FreeCount in green.
        /// Relay commands go through the connection registered under commonIdDevice, naming each
        /// entry's own IdDevices as the target.
        /// </summary>
        private void UpdatePanelsText(string idDevice, string commonIdDevice, AccessLogic.AccessEntities.ParkingLots pLot)
        {
            try
            {
                if (pLot.ActualOcupation >= pLot.MaxCapacity)
                {
                    //liga ficha cheio

                    AccessLogic.AccessEntities.ParkingLotsPanels pData = new AccessLogic.AccessEntities.ParkingLotsPanels();
                    AccessLogic.ParkingLotsPanelsCollection pColl = new AccessLogic.ParkingLotsPanelsCollection();
                    pColl = pData.GetParkingLotsPanel(idDevice, pLot.IdParkingLots, AccessLogic.AccessEntities.ParkingLotsStates.State.Full);


                    AccessUtils.AccessUtils.Log.Debug("FULL : Parking lot " + pLot.Name + " panels count : " + pColl.Count);
                    // Each entry is handled on its own: a missing common connection skips only the
                    // relay step, and a panel id absent from _panelsList skips only the text step.
                    for (int i = 0; i < pColl.Count; i++)
                    {
                        AccessUtils.AccessUtils.Log.Debug("FULL Unlock door relay number : " + pColl[i].Relay.RelayNumber + "for idDevice : " + pColl[i].IdDevices);
                        if (this._deviceList.ContainsKey(commonIdDevice))
                            ((DeviceConnection)this._deviceList[commonIdDevice]).SwitchRelay(pColl[i].IdDevices, pColl[i].Relay.RelayNumber, true);

                        if (_panelsList.ContainsKey(pColl[i].DisplayPanel.IdPanels))
                            _panelsList[pColl[i].DisplayPanel.IdPanels].SendTextTodisplay(pColl[i].InfoDisplay, PanelDeviceConnection.TextColor.Red, true);
 
                    }

                }
                else
                {

                    //liga ficha dispon

                    AccessLogic.AccessEntities.ParkingLotsPanels pData = new AccessLogic.AccessEntities.ParkingLotsPanels();
                    AccessLogic.ParkingLotsPanelsCollection pColl = new AccessLogic.ParkingLotsPanelsCollection();
                    pColl = pData.GetParkingLotsPanel(idDevice, pLot.IdParkingLots, AccessLogic.AccessEntities.ParkingLotsStates.State.Free);

                    AccessUtils.AccessUtils.Log.Debug("FREE : Parking lot " + pLot.Name + " panels count : " + pColl.Count);

                    for (int i = 0; i < pColl.Count; i++)
                    {
                        AccessUtils.AccessUtils.Log.Debug("FREE Unlock door relay number : " + pColl[i].Relay.RelayNumber + "for idDevice : " + pColl[i].IdDevices);
                        
                        if (this._deviceList.ContainsKey(commonIdDevice))
                            ((DeviceConnection)this._deviceList[commonIdDevice]).SwitchRelay(pColl[i].IdDevices, pColl[i].Relay.RelayNumber, false);

                        if (_panelsList.ContainsKey(pColl[i].DisplayPanel.IdPanels))
                            _panelsList[pColl[i].DisplayPanel.IdPanels].SendTextTodisplay(pColl[i].InfoDisplay + " " + pLot.FreeCount, PanelDeviceConnection.TextColor.Green, true);

                    }
                }

            }
            catch (Exception e)
            {
                // One catch covers the whole method, so an exception on one entry stops the
                // remaining entries and is only logged.
                AccessUtils.AccessUtils.Log.Error("Error updating panel text!!", e);
            }
        }

        #region inbio
        /// <summary>
        /// Returns true when the device accepts the multicard, and also when the device is not a C3
        /// or Inbio type, in which case the message says so. An unknown id or a disconnected device
        /// returns false with a message, and a failed call sets an error message.
        /// </summary>
        public bool AddInbioMultiCard(string idDevice, string index, string doorId, string group1, string group2, string group3, string group4, string group5, out string message)
        {
            message = "";
            if (!this._deviceList.ContainsKey(idDevice))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
            bool sucess = false;
            DeviceConnection device = (DeviceConnection)this._deviceList[idDevice];
            if ((device.DeviceType == DeviceConnection.DevicesType.C3_MV110) || (device.DeviceType == DeviceConnection.DevicesType.INBIO_MV100))
            {
                if (device.Connected)
                {
                    // The stamp is written before the command, so it is updated even when
                    // setInbioMultiCard fails.
                    this.UpdateDeviceLastCommunication(idDevice);
                    sucess = device.setInbioMultiCard(index, doorId, group1, group2, group3, group4, group5);
                    if (!sucess)
                        message = "Erro ao adicionar multicard";
                }
                else
                    message = "O terminal não se encontra conectado";
            }
            else
            {
                message = "O terminal não é do tipo inbio/c3";
                sucess = true;
            }
            return sucess;
        }
        /// <summary>
        /// Unlike AddInbioMultiCard, an unknown id, another device type and a disconnected device
        /// all give false, with no message. Only a connected C3 or Inbio device reaches
        /// deleteInbioMultiCard, which is called with an empty second argument.
        /// </summary>
        public bool DeleteInbioMultiCard(string idDevice, string index)
        {
            if (!this._deviceList.ContainsKey(idDevice))
                return false;

            DeviceConnection device = (DeviceConnection)this._deviceList[idDevice];
            if ((device.DeviceType == DeviceConnection.DevicesType.C3_MV110) || (device.DeviceType == DeviceConnection.DevicesType.INBIO_MV100))
                if (device.Connected)
                {
                    this.UpdateDeviceLastCommunication(idDevice);
                    return device.deleteInbioMultiCard(index, "");
                }
            return false;
        }
        /// <summary>
        /// An empty idZones makes the zone be looked up from the device; otherwise the device id is
        /// not used. Only the first zone row is considered, and a maxCapacity of zero or less turns
        /// the check off. Nothing here catches exceptions, so a failing query or device call
        /// reaches the caller.
        /// </summary>
        public void CheckAccessZoneCapacity(string idDevice, string idZones)
        {
            string data = "";
            AccessLogic.AccessEntities.Zones zData = new AccessLogic.AccessEntities.Zones();
            DataTable dtAccessZones = null;
            
            if (idZones != "")
            {
                dtAccessZones = zData.getAccessZonesById(idZones);
            }
            else
            {
                dtAccessZones = zData.getAccessZonesByDevice(idDevice);
            }

            if (dtAccessZones != null && dtAccessZones.Rows.Count > 0)
            {
                int maxCapacity = Convert.ToInt32(dtAccessZones.Rows[0]["maxCapacity"]);
                string actualIdZones = dtAccessZones.Rows[0]["idAccessZones"].ToString();

                if (maxCapacity > 0)
                {
                    DataTable dtAccessZonesDevices = zData.GetAllAccessZonesDevices(actualIdZones);
                    string devicesAccessZone = "";
                    if (dtAccessZonesDevices != null && dtAccessZonesDevices.Rows.Count > 0)
                    {
                        // Builds a quoted, comma-separated id list that both movement queries take
                        // as their filter; for example, devices A and B give 'A', 'B'.
                        for (int j = 0; j < dtAccessZonesDevices.Rows.Count; j++)
                        {
                            if (devicesAccessZone != "")
                            {
                                devicesAccessZone += ", ";
                            }
                            devicesAccessZone += string.Format("'{0}'", dtAccessZonesDevices.Rows[j]["idDevices"].ToString());
                        }

                        AccessLogic.AccessEntities.EmployeeMoviments empData = new AccessLogic.AccessEntities.EmployeeMoviments();
                        AccessLogic.AccessEntities.VisitorMoviments visData = new AccessLogic.AccessEntities.VisitorMoviments();

                        DataTable dtVis = visData.GetVisitorsLastMoviment(devicesAccessZone);
                        DataTable dtEmps = empData.GetEmployeesLastMoviment(devicesAccessZone);
                        // All device work is skipped when either query returns null.
                        if (dtVis != null && dtEmps != null)
                        {
                            // The zone counts as full when the two row counts together reach
                            // capacity. With maxCapacity 10, six visitor rows and four employee
                            // rows give 10 and take this branch, while nine rows in all take the
                            // restore branch.
                            if ((dtVis.Rows.Count + dtEmps.Rows.Count) >= maxCapacity)
                            {
                                //add no inbio2
                                string tagsInside = "";
                                foreach (DataRow row in dtVis.Rows)
                                {
                                    // The numbers are joined with ';'. The check below looks for the
                                    // whole pin between separators, so a pin inside a longer number
                                    // does not count as present.
                                    tagsInside += row["number"] + ";";
                                }
                                foreach (DataRow row in dtEmps.Rows)
                                {
                                    tagsInside += row["number"] + ";";
                                }

                                // Only zone devices that are present in _deviceList, of C3 or
                                // Inbio type and connected are touched; the others are passed over
                                // until the next check.
                                for (int j = 0; j < dtAccessZonesDevices.Rows.Count; j++)
                                {


                                    if (_deviceList.ContainsKey(dtAccessZonesDevices.Rows[j]["idDevices"].ToString()))
                                    {
                                        DeviceConnection devInb = (DeviceConnection)(_deviceList[dtAccessZonesDevices.Rows[j]["idDevices"].ToString()]);
                                        if ((devInb.DeviceType == DeviceConnection.DevicesType.INBIO_MV100 || devInb.DeviceType == DeviceConnection.DevicesType.C3_MV110)
                                            && devInb.Connected)
                                        {

                                            // The call with 0 fills data with the device's
                                            // authorization text, which is split here on carriage
                                            // returns into rows.
                                            devInb.InbioData(0, "userauthorize", "*", "", "", out data);
                                            string[] authV = data.Split('\r');
                                            foreach (string row in authV)
                                            {
                                                // Rows containing the text Pin or a null character
                                                // are skipped.
                                                if (row.Contains("Pin") || row.Contains("\0"))
                                                {

                                                }
                                                else
                                                {
                                                    // Each remaining row is read as pin, timezone id and
                                                    // door id. For example, 1001,1,15 followed by a
                                                    // newline gives pin 1001, timezone 1 and door 15.
                                                    string[] regist = row.Replace("\n","").Split(',');
                                                    string pin = regist[0];
                                                    string autTimid = regist[1];
                                                    string authDoorid = regist[2];

                                                    // Example: with tagsInside set to 12;345; the tested
                                                    // string is ;12;345;, so pin 34 is not found and
                                                    // gets removed, while pin 345 stays.
                                                    if (!(";" + tagsInside).Contains(";" + pin + ";"))
                                                    {
                                                        // The record is saved for this device before the
                                                        // call with code 2 removes the pin from the device,
                                                        // so a copy of the authorization exists while the
                                                        // zone is full.
                                                        string authRecord = string.Format("Pin={0}\tAuthorizeTimezoneId={1}\tAuthorizeDoorId={2}\r\n", pin, autTimid, authDoorid);
                                                        zData.AddDevicesInbioAuthorizations(devInb.IdDevice, authRecord);
                                                        string deleteResult = "";
                                                        devInb.InbioData(2, "userauthorize", "Pin=" + pin, "", "", out deleteResult);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // Below capacity, every stored record of each connected C3 or
                                // Inbio device in the zone is sent back with code 1.
                                for (int j = 0; j < dtAccessZonesDevices.Rows.Count; j++)
                                {
                                    if (_deviceList.ContainsKey(dtAccessZonesDevices.Rows[j]["idDevices"].ToString()))
                                    {
                                        DeviceConnection devInb = (DeviceConnection)(_deviceList[dtAccessZonesDevices.Rows[j]["idDevices"].ToString()]);
                                        if ((devInb.DeviceType == DeviceConnection.DevicesType.INBIO_MV100 || devInb.DeviceType == DeviceConnection.DevicesType.C3_MV110)
                                            && devInb.Connected)
                                        {
                                            //elimina no inbio2
                                            DataTable dt = zData.GetDevicesInbioAuthorizations(dtAccessZonesDevices.Rows[j]["idDevices"].ToString());
                                            if (dt != null && dt.Rows.Count > 0)
                                            {
                                                foreach (DataRow row in dt.Rows)
                                                {
                                                    // A stored record is deleted only when the device
                                                    // call succeeds, so a failed restore is tried again
                                                    // on the next check.
                                                    if (devInb.InbioData(1, "userauthorize", row["strData"].ToString(), "", "", out data))
                                                    {
                                                        zData.DeleteDevicesInbioAuthorizations(row["idDevicesInbioAuthorizations"].ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

        }


		#endregion
		 /// <summary>
        /// restart the select device
        /// </summary>
        /// <param name="idDevice"></param>
        /// <returns></returns>
        public bool RestartDevice(string idDevice)
        {
            // Returns false for an unknown id or a disconnected device; otherwise it returns the
            // result of the device's own Restart.
            if (!this._deviceList.ContainsKey(idDevice))
                return false;

            DeviceConnection device = (DeviceConnection)this._deviceList[idDevice];

            if (device.Connected)
                return device.Restart();

            return false;

        }

        /// <summary>
        /// Creates a new Devices data object on each call; the Inbio methods call this before
        /// sending their command.
        /// </summary>
        public void UpdateDeviceLastCommunication(string idDevices)
        {
            AccessLogic.AccessDevices.Devices dsDev = new AccessLogic.AccessDevices.Devices();
            dsDev.UpdateDevicesLastCommunication(idDevices);
        }

        /// <summary>
        /// Walks _acTrack.Devs.AllDevices rather than _deviceList and skips disconnected and ADMS
        /// devices. A device is stamped only when CheckConnection returns true, and one Devices
        /// object serves the whole loop.
        /// </summary>
        public void CheckDevices()
        {
            AccessLogic.AccessDevices.Devices dsDev = new AccessLogic.AccessDevices.Devices();
            DeviceConnection device;
            foreach (string iddevice in _acTrack.Devs.AllDevices.Keys)
            {
                device = ((DeviceConnection)(_acTrack.Devs.AllDevices[iddevice]));
                if (device.Connected && !device.IsAdms)
                {
                    if (device.CheckConnection())
                    {
                        dsDev.UpdateDevicesLastCommunication(device.IdDevice);
                    }
                }
            }
        }
        #endregion
    }
}
