using System.Data;

namespace AccessLogic.AccessEntities
{
    /// <summary>
    /// Access zones (table <c>accessZones</c>) and their devices (<c>accessZonesDevices</c>): the
    /// capacity of a zone, the relay that signals it full, and the Inbio authorizations taken off
    /// its controllers while it is full (<c>devicesInbioAuthorizations</c>).
    /// </summary>
    public class Zones
    {
        private const string ZoneColumns = "SELECT z.idAccessZones, z.maxCapacity, COALESCE(z.idDevicesRelayControl, '') AS idDevicesRelayControl, " +
            "z.relayNumber, z.lastOpenCloseStatus FROM accessZones z ";

        public DataTable getAccessZonesById(string idAccessZones)
        {
            return DataBase.GetTable(ZoneColumns + "WHERE z.idAccessZones = @id", "@id", idAccessZones);
        }

        public DataTable getAccessZonesByCode(string code)
        {
            return DataBase.GetTable("SELECT idAccessZones FROM accessZones WHERE code = @code", "@code", code);
        }

        /// <summary>
        /// The zones that the device belongs to.
        /// </summary>
        public DataTable getAccessZonesByDevice(string idDevice)
        {
            return DataBase.GetTable(ZoneColumns + "JOIN accessZonesDevices d ON d.idAccessZones = z.idAccessZones WHERE d.idDevices = @id",
                "@id", idDevice);
        }

        public DataTable GetAllAccessZonesEnabled()
        {
            return DataBase.GetTable("SELECT idAccessZones FROM accessZones WHERE enable = 1");
        }

        public DataTable GetAllAccessZonesDevices(string idAccessZones)
        {
            return DataBase.GetTable("SELECT idDevices FROM accessZonesDevices WHERE idAccessZones = @id", "@id", idAccessZones);
        }

        /// <summary>
        /// Stores the state of the zone's full signal: 1 when the relay was pulsed for full, 0 for not full.
        /// </summary>
        public void UpdateAccessZoneLastOpenCloseStatus(string idAccessZones, int status)
        {
            DataBase.Execute("UPDATE accessZones SET lastOpenCloseStatus = @status WHERE idAccessZones = @id", "@status", status, "@id", idAccessZones);
        }

        public void AddDevicesInbioAuthorizations(string idDevice, string strData)
        {
            DataBase.Execute("INSERT INTO devicesInbioAuthorizations (idDevicesInbioAuthorizations, idDevices, strData) VALUES (UUID(), @dev, @data)",
                "@dev", idDevice, "@data", strData);
        }

        public DataTable GetDevicesInbioAuthorizations(string idDevice)
        {
            return DataBase.GetTable("SELECT idDevicesInbioAuthorizations, strData FROM devicesInbioAuthorizations WHERE idDevices = @dev",
                "@dev", idDevice);
        }

        public void DeleteDevicesInbioAuthorizations(string idDevicesInbioAuthorizations)
        {
            DataBase.Execute("DELETE FROM devicesInbioAuthorizations WHERE idDevicesInbioAuthorizations = @id", "@id", idDevicesInbioAuthorizations);
        }
    }
}
