using System;
using System.Data;
using log4net;

namespace AccessUtils
{
    /// <summary>
    /// Helpers shared by every part of the manager: the log and small table builders.
    /// </summary>
    public static partial class AccessUtils
    {
        /// <summary>
        /// The manager's log, configured by log4net from App.config at the start.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger("AccessTrackControlManager");
    }
}
