using System;
using System.Collections;
using System.Data;
using AccessUtils;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// A door of a device (table <c>doors</c>): its relays, its direction and its name. A new
    /// Doors is the device's generic door: relay 1, no deny relay, entry and exit.
    /// </summary>
    public class Doors
    {
        /// <summary>
        /// The direction a device is currently counting movements in.
        /// </summary>
        public enum DoorMovType
        {
            Bouth
        }

        private string _idDoor = Oids.oidDoors;
        private string _doorTypeName = "";
        private string _doorName = "";
        private string _doorMovimentType = Oids.oidDoorMovimentTypeEntryExit;
        private string _movimentType = "-1";
        private int _relayNumber = 1;
        private int _relayDenyNumber = 0;

        #region Properties

        public string IdDoor
        {
            get { return _idDoor; }
        }

        public string DoorTypeName
        {
            get { return _doorTypeName; }
        }

        public string DoorName
        {
            get { return _doorName; }
            set { _doorName = value; }
        }

        /// <summary>
        /// The door's direction: an oidDoorMovimentType (entry, exit or both).
        /// </summary>
        public string DoorMovimentType
        {
            get { return _doorMovimentType; }
            set { _doorMovimentType = value; }
        }

        /// <summary>
        /// "-1" when the device's schedule decides; otherwise the movement type (granted or
        /// denied oid) that the terminal already decided.
        /// </summary>
        public string MovimentType
        {
            get { return _movimentType; }
            set { _movimentType = value; }
        }

        public int RelayNumber
        {
            get { return _relayNumber; }
        }

        /// <summary>
        /// The relay switched on a denial; 0 = none.
        /// </summary>
        public int RelayDenyNumber
        {
            get { return _relayDenyNumber; }
        }

        #endregion

        /// <summary>
        /// Adds to doorsOfDevices, under idDevice, a Hashtable of the device's doors keyed by
        /// door type (int; -1 is the device's own door), and returns doorsOfDevices.
        /// </summary>
        public Hashtable GetDeviceDoors(Hashtable doorsOfDevices, string idDevice)
        {
            Hashtable doors = new Hashtable();
            DataTable dt = DataBase.GetTable("SELECT idDoors, doorType, doorTypeName, name, idDoorMovimentType, relayNumber, relayDenyNumber " +
                "FROM doors WHERE idDevices = @id", "@id", idDevice);
            foreach (DataRow row in dt.Rows)
            {
                Doors door = new Doors();
                door._idDoor = row["idDoors"].ToString();
                door._doorTypeName = row["doorTypeName"].ToString();
                door._doorName = row["name"].ToString();
                door._doorMovimentType = row["idDoorMovimentType"].ToString();
                door._relayNumber = Convert.ToInt32(row["relayNumber"]);
                door._relayDenyNumber = Convert.ToInt32(row["relayDenyNumber"]);
                doors[Convert.ToInt32(row["doorType"])] = door;
            }
            doorsOfDevices[idDevice] = doors;
            return doorsOfDevices;
        }
    }
}
