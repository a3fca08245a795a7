using System;
using System.Data;

namespace TCP_Messages.ClientToServerMessages
{
    /// <summary>
    /// Kinds of message a client application sends to the server.
    /// </summary>
    public enum MessagesTypes_CS
    {
        CMD,
        SEND_USER
    }

    /// <summary>
    /// Tells the kind of a received message from its bytes.
    /// </summary>
    public class MessageType_CS : IDisposable
    {
        /// <summary>
        /// Reads the message in the bytes and returns its kind; bytes of any other object throw.
        /// </summary>
        public MessagesTypes_CS GetMessageType(byte[] data)
        {
            object message = TCPMessage.FromBytes(data);
            if (message is CommandMessage_CS)
                return MessagesTypes_CS.CMD;
            if (message is SendUsersMessage_CS)
                return MessagesTypes_CS.SEND_USER;
            throw new ArgumentException("Mensagem desconhecida: " + message.GetType().FullName);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A command for the server with its parameter text (fields split by ';' or '|' as each
    /// command reads them).
    /// </summary>
    [Serializable]
    public class CommandMessage_CS : TCPMessage
    {
        private AccessTrackControlManager.CommandType _commandType;
        private string _parameter;

        public CommandMessage_CS()
        {
        }

        public CommandMessage_CS(AccessTrackControlManager.CommandType commandType, string parameter)
        {
            _commandType = commandType;
            _parameter = parameter;
        }

        public AccessTrackControlManager.CommandType CommandType { get { return _commandType; } }
        public string Parameter { get { return _parameter; } }

        public CommandMessage_CS GetObjectFromBytes(byte[] data)
        {
            return (CommandMessage_CS)FromBytes(data);
        }
    }

    /// <summary>
    /// Users to write to devices, one row each: deviceId, enrollNumber, hasPassword, hasCard,
    /// hasFingerPrint, hasFace, hasAccess, previlege, doorsInBio.
    /// </summary>
    [Serializable]
    public class SendUsersMessage_CS : TCPMessage
    {
        private DataTable _users;

        public SendUsersMessage_CS()
        {
        }

        public SendUsersMessage_CS(DataTable users)
        {
            _users = users;
            // a DataTable is serialized only when it has a name
            if (users != null && users.TableName == "")
                users.TableName = "Users";
        }

        public DataTable Users { get { return _users; } }

        public SendUsersMessage_CS GetObjectFromBytes(byte[] data)
        {
            return (SendUsersMessage_CS)FromBytes(data);
        }

        public override void Dispose()
        {
            if (_users != null)
                _users.Dispose();
        }
    }
}
