using System;
using AccessTrackControlManager;
using NetworkServerComunication;

namespace TCP_Messages
{
    /// <summary>
    /// The client that owns a device for commands, with the last command it gave and when.
    /// </summary>
    public class MessageAdministrator
    {
        public TCPServer.StateObject adminUser;
        public CommandType messageType;
        public DateTime lastMessage;
    }
}
