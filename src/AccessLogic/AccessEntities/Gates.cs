using System;
using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Gates (table <c>gates</c>): the device that reads for the gate, the devices and relays
    /// (relay oids) that open and close it, its direction, visitor limits and weekly schedule;
    /// and the plates that cameras read (table <c>lprInfoReceived</c>).
    /// </summary>
    public class Gates
    {
        /// <summary>
        /// The gates that the device reads for.
        /// </summary>
        public DataTable GetGatesDetailsByDevice(string idDevice)
        {
            return DataBase.GetTable("SELECT idGates, idDeviceOpen, relayOpen, idDeviceClose, relayClose, idMovimentsDirection, " +
                "entryMinutes, numberEntries, numberExits, openHolidays, lastOpen, lastClose, openTime, " +
                "openMonday, openTuesday, openWednesday, openThursday, openFriday, openSaturday, openSunday, " +
                "openGateTimeMonday, closeGateTimeMonday, openGateTimeTuesday, closeGateTimeTuesday, " +
                "openGateTimeWednesday, closeGateTimeWednesday, openGateTimeThursday, closeGateTimeThursday, " +
                "openGateTimeFriday, closeGateTimeFriday, openGateTimeSaturday, closeGateTimeSaturday, " +
                "openGateTimeSunday, closeGateTimeSunday FROM gates WHERE idDevices = @id", "@id", idDevice);
        }

        public void UpdateGatesLastOpen(string idGates, DateTime date)
        {
            DataBase.Execute("UPDATE gates SET lastOpen = @date WHERE idGates = @id", "@date", date, "@id", idGates);
        }

        public void UpdateGatesLastClose(string idGates, DateTime date)
        {
            DataBase.Execute("UPDATE gates SET lastClose = @date WHERE idGates = @id", "@date", date, "@id", idGates);
        }

        /// <summary>
        /// Stores a plate read by a camera with its image; returns its id, "-1" on error.
        /// </summary>
        public string AddLprInfoReceived(string fileName, byte[] image, string plate, string idDevice)
        {
            try
            {
                string id = Guid.NewGuid().ToString();
                DataBase.Execute("INSERT INTO lprInfoReceived (idLprInfoReceived, idDevices, fileName, image, plate, date) " +
                    "VALUES (@id, @dev, @file, @image, @plate, NOW())", "@id", id, "@dev", idDevice, "@file", fileName, "@image", image, "@plate", plate);
                return id;
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("AddLprInfoReceived", ex);
                return "-1";
            }
        }

        /// <summary>
        /// Links a stored plate reading to the employee or visitor and the movement recorded for it.
        /// </summary>
        public void UpdateLprInfoReceived(string idLprInfoReceived, string idEmployee, string idVisitor, string idMoviment)
        {
            DataBase.Execute("UPDATE lprInfoReceived SET idEmployees = NULLIF(@emp, ''), idVisitors = NULLIF(@vis, ''), idMoviments = NULLIF(@mov, '') " +
                "WHERE idLprInfoReceived = @id", "@emp", idEmployee, "@vis", idVisitor, "@mov", idMoviment, "@id", idLprInfoReceived);
        }
    }
}
