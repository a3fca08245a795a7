// Stand-in for the Virdi SDK's log server (namespace VirdiServer). Each DeviceConnection holds its own
// (_virdiServer); a VIRDI line on that device's connection raises its OnLogEvent (see DeviceConnection.cs).
using System;

namespace VirdiServer
{
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    /// <summary>A log a Virdi terminal reported; MovementDate is the terminal's date text.</summary>
    public class LogEventArgs : EventArgs
    {
        public int UserID { get; set; }
        public int TerminalID { get; set; }
        public string MovementDate { get; set; }
    }

    /// <summary>The Virdi log server of one device connection.</summary>
    public class VirdiLogServer
    {
        public event LogEventHandler OnLogEvent;

        internal void RaiseLog(object sender, LogEventArgs e)
        {
            LogEventHandler handler = OnLogEvent;
            if (handler != null)
                handler(sender, e);
            else
                AccessUtils.AccessUtils.Log.Warn("VirdiServer: log of " + e.UserID + " sem subscritor");
        }
    }
}
