// Stand-in for the Suprema SDK's log server (namespace SupremaServer): the server that every Suprema
// terminal reports its logs to. DeviceConnection._supremaServer is the server started last when the
// connection was made, shared by the connections of one load; a SUPREMA line on any of them raises
// OnLogEvent there (see the grammar in DeviceConnection.cs).
using System;
using System.Collections.Generic;
using DeviceConnections;

namespace SupremaServer
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    /// <summary>A log a Suprema terminal reported: who, when, how, and the terminal's IP and serial number.</summary>
    public class LogEventArgs : EventArgs
    {
        public string IP { get; set; }
        public string SerialNumber { get; set; }
        public int EnrollNumber { get; set; }
        public DateTime MovementDate { get; set; }
        public int TnaEvent { get; set; }
        public int VerifyMethod { get; set; }
    }

    /// <summary>
    /// The Suprema log server shared by the device connections made since it started. It knows the
    /// connections that reached it and tells whether a terminal with a given IP is connected.
    /// </summary>
    public class SupremaLogServer
    {
        public static SupremaLogServer Instance { get; private set; } = new SupremaLogServer();

        /// <summary>Starts a new server for the connections made from now on; the earlier one keeps its own.</summary>
        public static void Start()
        {
            Instance = new SupremaLogServer();
        }

        private readonly List<DeviceConnection> _devices = new List<DeviceConnection>();

        public event LogEventHandler OnLogEvent;

        /// <summary>A device connection that connected reports through this server.</summary>
        internal void Register(DeviceConnection dev)
        {
            lock (_devices)
            {
                if (!_devices.Contains(dev))
                    _devices.Add(dev);
            }
        }

        /// <summary>True when a terminal with this IP is connected to the server.</summary>
        public bool checkConnect(string ip)
        {
            lock (_devices)
            {
                foreach (DeviceConnection dev in _devices)
                {
                    if (dev.Ip == ip && dev.Connected)
                        return true;
                }
            }
            return false;
        }

        internal void RaiseLog(object sender, LogEventArgs e)
        {
            LogEventHandler handler = OnLogEvent;
            if (handler != null)
                handler(sender, e);
            else
                AccessUtils.AccessUtils.Log.Warn("SupremaServer: log of " + e.EnrollNumber + " sem subscritor");
        }
    }
}
