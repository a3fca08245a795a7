using System;
using System.Configuration;

namespace AccessLogic.AccessCore
{
    /// <summary>
    /// Small conversions shared by the manager.
    /// </summary>
    public static class CommonMethods
    {
        /// <summary>
        /// Offset between the INEM employee numbers and the numbers kept on the devices
        /// (appSettings "InemNumberOffset"; 0 when missing).
        /// </summary>
        private static int InemOffset
        {
            get { return ConvertToInt32(ConfigurationManager.AppSettings["InemNumberOffset"], 0); }
        }

        /// <summary>
        /// The INEM number of a number read on a device; numbers below 1 (unknown) stay as they are.
        /// </summary>
        public static int ConvertDeviceToInemNumber(int number)
        {
            return number < 1 ? number : number + InemOffset;
        }

        /// <summary>
        /// The number kept on the devices for an INEM number; numbers below 1 stay as they are.
        /// </summary>
        public static int ConvertInemToDeviceNumber(int number)
        {
            return number < 1 ? number : number - InemOffset;
        }

        /// <summary>
        /// The value as an int, or defaultValue when it is null or cannot be converted.
        /// </summary>
        public static int ConvertToInt32(object value, int defaultValue)
        {
            try
            {
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToInt32(value);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
