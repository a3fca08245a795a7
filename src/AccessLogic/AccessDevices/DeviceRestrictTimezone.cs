using System;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// Time zones that restrict a device (table <c>devicesRestrictTimezones</c>): when set they
    /// replace the people's own time zone on that device.
    /// </summary>
    public class DeviceRestrictTimezone
    {
        /// <summary>
        /// The first restricting time zone of the device; "-1" when it has none, "0" on error.
        /// </summary>
        public string GetFirstDeviceRestrictTimezone(string idDevice)
        {
            try
            {
                object id = DataBase.Scalar("SELECT idTimeZones FROM devicesRestrictTimezones WHERE idDevices = @id " +
                    "ORDER BY idDevicesRestrictTimezones LIMIT 1", "@id", idDevice);
                return id == null ? "-1" : id.ToString();
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("GetFirstDeviceRestrictTimezone", ex);
                return "0";
            }
        }
    }
}
