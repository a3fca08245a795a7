using System;
using System.Collections.Generic;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// What a parking lot shows in one state (table <c>parkingLotsPanels</c>): the text of a
    /// display panel (table <c>panels</c>: ip and port) and the relay that a device switches.
    /// </summary>
    public class ParkingLotsPanels
    {
        /// <summary>
        /// A display panel on the network.
        /// </summary>
        public class DisplayPanels
        {
            public string IdPanels = "";
            public string IpAdress = "";
            public int Port;
        }

        /// <summary>
        /// The relay of the device that the lot's state switches.
        /// </summary>
        public class Relays
        {
            public int RelayNumber;
        }

        private string _idParkingLots = "";
        private string _idDevices = "";
        private string _infoDisplay = "";
        private DisplayPanels _displayPanel = new DisplayPanels();
        private Relays _relay = new Relays();

        #region Properties

        public string IdParkingLots
        {
            get { return _idParkingLots; }
        }

        public string IdDevices
        {
            get { return _idDevices; }
        }

        public string InfoDisplay
        {
            get { return _infoDisplay; }
        }

        public DisplayPanels DisplayPanel
        {
            get { return _displayPanel; }
        }

        public Relays Relay
        {
            get { return _relay; }
        }

        #endregion

        private static ParkingLotsPanelsCollection Read(string where, params object[] parameters)
        {
            ParkingLotsPanelsCollection coll = new ParkingLotsPanelsCollection();
            DataTable dt = DataBase.GetTable("SELECT l.idParkingLots, l.idDevices, l.infoDisplay, l.relayNumber, p.idPanels, p.ipAddress, p.port " +
                "FROM parkingLotsPanels l JOIN panels p ON p.idPanels = l.idPanels " + where, parameters);
            foreach (DataRow row in dt.Rows)
            {
                ParkingLotsPanels item = new ParkingLotsPanels();
                item._idParkingLots = row["idParkingLots"].ToString();
                item._idDevices = row["idDevices"].ToString();
                item._infoDisplay = row["infoDisplay"].ToString();
                item._relay.RelayNumber = Convert.ToInt32(row["relayNumber"]);
                item._displayPanel.IdPanels = row["idPanels"].ToString();
                item._displayPanel.IpAdress = row["ipAddress"].ToString();
                item._displayPanel.Port = Convert.ToInt32(row["port"]);
                coll.Add(item);
            }
            return coll;
        }

        public ParkingLotsPanelsCollection GetAllParkingLotsPanelsColl()
        {
            return Read("");
        }

        /// <summary>
        /// The panels and relays of the lot on the device for the state.
        /// </summary>
        public ParkingLotsPanelsCollection GetParkingLotsPanel(string idDevice, string idParkingLots, ParkingLotsStates.State state)
        {
            return Read("WHERE l.idDevices = @dev AND l.idParkingLots = @lot AND l.state = @state",
                "@dev", idDevice, "@lot", idParkingLots, "@state", state.ToString());
        }

        /// <summary>
        /// Each pair of lot and device that has panels.
        /// </summary>
        public List<ParkingLotsPanels> DB_GetDistinctPanelDevices()
        {
            List<ParkingLotsPanels> list = new List<ParkingLotsPanels>();
            foreach (DataRow row in DataBase.GetTable("SELECT DISTINCT idParkingLots, idDevices FROM parkingLotsPanels").Rows)
            {
                ParkingLotsPanels item = new ParkingLotsPanels();
                item._idParkingLots = row["idParkingLots"].ToString();
                item._idDevices = row["idDevices"].ToString();
                list.Add(item);
            }
            return list;
        }
    }
}
