/*
 * Defines the replies and notices the server sends back to client applications, each a
 * serializable TCPMessage that carries a device's answer field by field. Every class stores its
 * constructor arguments in private fields and exposes them only through getters, so a message
 * cannot be changed after it is built. Series of messages end with a flag such as LastUser,
 * LastMessage or LastMoviment, or with a sentinel value such as deviceID "0" or EnrollNumber -1.
 * UsersOnTerminal_SC is the one class with logic of its own: it names its DataTables and records
 * the device type just before it is turned into bytes.
 */
using System;
using System.Data;
using DeviceConnections;

namespace TCP_Messages.ServerToClientMessages
{
    /// <summary>
    /// Reply to each user of a SendUsersMessage_CS (and a last one with deviceID "0").
    /// </summary>
    [Serializable]
    public class UserSavedInTerminal_SC : TCPMessage
    {
        /// <summary>
        /// The client can match each reply to the row it sent by DeviceID and EnrollNumber; Saved
        /// says whether that one write worked.
        /// </summary>
        private string _deviceID; private int _enrollNumber; private bool _saved; private bool _lastUser;

        /// <summary>
        /// Nothing is checked here, so the closing message of a series is built like any other,
        /// with deviceID "0" and lastUser true.
        /// </summary>
        public UserSavedInTerminal_SC(string deviceID, int enrollNumber, bool saved, bool lastUser)
        {
            _deviceID = deviceID; _enrollNumber = enrollNumber; _saved = saved; _lastUser = lastUser;
        }

        public string DeviceID { get { return _deviceID; } }
        public int EnrollNumber { get { return _enrollNumber; } }
        public bool Saved { get { return _saved; } }
        public bool LastUser { get { return _lastUser; } }
    }

    /// <summary>
    /// Result of deleting the administrators of a device.
    /// </summary>
    [Serializable]
    public class AdminDeletedFromTerminal_SC : TCPMessage
    {
        /// <summary>
        /// There is no enroll number, because one message covers the whole administrator deletion
        /// on a device.
        /// </summary>
        private string _deviceID; private bool _deleted; private bool _lastMessage;

        public AdminDeletedFromTerminal_SC(string deviceID, bool deleted, bool lastMessage)
        {
            _deviceID = deviceID; _deleted = deleted; _lastMessage = lastMessage;
        }

        public string DeviceID { get { return _deviceID; } }
        public bool Deleted { get { return _deleted; } }
        public bool LastMessage { get { return _lastMessage; } }
    }

    /// <summary>
    /// Result of deleting a user from a device.
    /// </summary>
    [Serializable]
    public class UserDeletedFromTerminal_SC : TCPMessage
    {
        /// <summary>
        /// Same shape as the administrator reply, plus the enroll number of the user the result
        /// belongs to.
        /// </summary>
        private string _deviceID; private int _enrollNumber; private bool _deleted; private bool _lastMessage;

        public UserDeletedFromTerminal_SC(string deviceID, int enrollNumber, bool deleted, bool lastMessage)
        {
            _deviceID = deviceID; _enrollNumber = enrollNumber; _deleted = deleted; _lastMessage = lastMessage;
        }

        public string DeviceID { get { return _deviceID; } }
        public int EnrollNumber { get { return _enrollNumber; } }
        public bool Deleted { get { return _deleted; } }
        public bool LastMessage { get { return _lastMessage; } }
    }

    /// <summary>
    /// Template captured by an enroll on a device (768 zero bytes when none).
    /// </summary>
    [Serializable]
    public class UserEnrollInTerminal_SC : TCPMessage
    {
        /// <summary>
        /// The array is kept by reference, not copied, so changes the caller makes to it after
        /// construction also appear in the message.
        /// </summary>
        private byte[] _template;

        public UserEnrollInTerminal_SC(byte[] template)
        {
            _template = template;
        }

        public byte[] Template { get { return _template; } }
    }

    /// <summary>
    /// Card number read on a device ("" when none).
    /// </summary>
    [Serializable]
    public class ReadCardInTerminal_SC : TCPMessage
    {
        /// <summary>
        /// The card number is kept as text, so an empty string can mean no card was read.
        /// </summary>
        private string _cardNumber;

        public ReadCardInTerminal_SC(string cardNumber)
        {
            _cardNumber = cardNumber;
        }

        public string CardNumber { get { return _cardNumber; } }
    }

    /// <summary>
    /// Text read from a device: system information (InfoType 0) or configuration (InfoType 1).
    /// </summary>
    [Serializable]
    public class ReadInfo_SC : TCPMessage
    {
        /// <summary>
        /// The constructor accepts any int; only 0 and 1 have a meaning in the summary, and nothing
        /// here rejects other values.
        /// </summary>
        private string _info; private int _infoType;

        public ReadInfo_SC(string info, int infoType)
        {
            _info = info; _infoType = infoType;
        }

        public string Info { get { return _info; } }
        public int InfoType { get { return _infoType; } }
    }

    /// <summary>
    /// Text answer to a command on a device.
    /// </summary>
    [Serializable]
    public class ResponseAcknowledge_SC : TCPMessage
    {
        /// <summary>
        /// Free text; no field tells success from failure, so the client has to read Message.
        /// </summary>
        private string _deviceID; private string _message;

        public ResponseAcknowledge_SC(string deviceID, string message)
        {
            _deviceID = deviceID; _message = message;
        }

        public string DeviceID { get { return _deviceID; } }
        public string Message { get { return _message; } }
    }

    /// <summary>
    /// Result of setting a time zone on a device.
    /// </summary>
    [Serializable]
    public class TimezoneStatus_SC : TCPMessage
    {
        /// <summary>
        /// Status is the result of setting the zone named in Timezone on DeviceID.
        /// </summary>
        private string _deviceID; private string _timezone; private bool _status;

        public TimezoneStatus_SC(string deviceID, string timezone, bool status)
        {
            _deviceID = deviceID; _timezone = timezone; _status = status;
        }

        public string DeviceID { get { return _deviceID; } }
        public string Timezone { get { return _timezone; } }
        public bool Status { get { return _status; } }
    }

    /// <summary>
    /// A device where a user's time zone could not be set (LastMessage false), or the end of
    /// the list (deviceID "0", LastMessage true).
    /// </summary>
    [Serializable]
    public class UserTimezoneStatus_SC : TCPMessage
    {
        /// <summary>
        /// Unlike the other user replies, the enroll number is a string here.
        /// </summary>
        private string _deviceID; private string _enrollNumber; private string _timezone; private bool _lastMessage;

        /// <summary>
        /// A failed device gives (deviceID, enrollNumber, timezone, false); the closing message
        /// gives ("0", ..., true), so the client reads until LastMessage is true.
        /// </summary>
        public UserTimezoneStatus_SC(string deviceID, string enrollNumber, string timezone, bool lastMessage)
        {
            _deviceID = deviceID; _enrollNumber = enrollNumber; _timezone = timezone; _lastMessage = lastMessage;
        }

        public string DeviceID { get { return _deviceID; } }
        public string EnrollNumber { get { return _enrollNumber; } }
        public string Timezone { get { return _timezone; } }
        public bool LastMessage { get { return _lastMessage; } }
    }

    /// <summary>
    /// Whether a device is connected.
    /// </summary>
    [Serializable]
    public class StatusDevice_SC : TCPMessage
    {
        /// <summary>
        /// Status true means the device is connected, false means it is not.
        /// </summary>
        private string _deviceID; private bool _status;

        public StatusDevice_SC(string deviceID, bool status)
        {
            _deviceID = deviceID; _status = status;
        }

        public string DeviceID { get { return _deviceID; } }
        public bool Status { get { return _status; } }
    }

    /// <summary>
    /// An error of a device.
    /// </summary>
    [Serializable]
    public class ErrorDevice_SC : TCPMessage
    {
        /// <summary>
        /// The error is kept as plain text from the device layer.
        /// </summary>
        private string _deviceID; private string _error;

        public ErrorDevice_SC(string deviceID, string error)
        {
            _deviceID = deviceID; _error = error;
        }

        public string DeviceID { get { return _deviceID; } }
        public string Error { get { return _error; } }
    }

    /// <summary>
    /// One movement of a device log (EnrollNumber -1 when the log is empty).
    /// </summary>
    [Serializable]
    public class OfflineMoviments_SC : TCPMessage
    {
        /// <summary>
        /// VerifyMode and InOutMode stay as the device's raw ints; nothing here maps them to names.
        /// </summary>
        private int _enrollNumber; private int _verifyMode; private int _inOutMode; private string _workCode;
        /// <summary>
        /// Date and the door and event ids are strings, so the client parses them itself.
        /// </summary>
        private string _date; private bool _lastMoviment; private string _doorID; private string _tnaEvent; private string _eventType;

        /// <summary>
        /// An empty log still yields one message: EnrollNumber -1, with lastMoviment marking it as
        /// the end.
        /// </summary>
        public OfflineMoviments_SC(int enrollNumber, int verifyMode, int inOutMode, string workCode, string date,
            bool lastMoviment, string doorID, string tnaEvent, string eventType)
        {
            _enrollNumber = enrollNumber; _verifyMode = verifyMode; _inOutMode = inOutMode; _workCode = workCode;
            _date = date; _lastMoviment = lastMoviment; _doorID = doorID; _tnaEvent = tnaEvent; _eventType = eventType;
        }

        public int EnrollNumber { get { return _enrollNumber; } }
        public int VerifyMode { get { return _verifyMode; } }
        public int InOutMode { get { return _inOutMode; } }
        public string WorkCode { get { return _workCode; } }
        /// <summary>yyyy-MM-dd HH:mm:ss</summary>
        public string Date { get { return _date; } }
        public bool LastMoviment { get { return _lastMoviment; } }
        public string DoorID { get { return _doorID; } }
        public string TnaEvent { get { return _tnaEvent; } }
        public string EventType { get { return _eventType; } }
    }

    /// <summary>
    /// One user stored on a device, with its fingerprints and faces (EnrollNumber -1 when the
    /// device has none). DeviceType tells the client the template format.
    /// </summary>
    [Serializable]
    public class UsersOnTerminal_SC : TCPMessage
    {
        /// <summary>
        /// Password and card travel as plain strings inside the message, like the other fields.
        /// </summary>
        private int _enrollNumber; private string _name; private string _password; private int _privilege; private bool _enabled;
        private string _card; private DataTable _fingers; private bool _lastUser; private int _customID; private DataTable _faces;
        /// <summary>
        /// Not set by the constructor; it keeps the enum's default value until
        /// GetByteListFromObject(deviceType) assigns it.
        /// </summary>
        private DeviceConnection.DevicesType _deviceType;

        /// <summary>
        /// The DataTables are kept by reference, and the constructor may rename the caller's own
        /// tables, so the caller sees the new TableName too.
        /// </summary>
        public UsersOnTerminal_SC(int enrollNumber, string name, string password, int privilege, bool enabled, string card,
            DataTable fingers, bool lastUser, int customID, DataTable faces)
        {
            _enrollNumber = enrollNumber; _name = name; _password = password; _privilege = privilege; _enabled = enabled;
            _card = card; _fingers = fingers; _lastUser = lastUser; _customID = customID; _faces = faces;
            // a DataTable is serialized only when it has a name
            if (fingers != null && fingers.TableName == "") fingers.TableName = "fingers";
            if (faces != null && faces.TableName == "") faces.TableName = "faces";
        }

        public int EnrollNumber { get { return _enrollNumber; } }
        public string Name { get { return _name; } }
        public string Password { get { return _password; } }
        public int Privilege { get { return _privilege; } }
        public bool Enabled { get { return _enabled; } }
        public string Card { get { return _card; } }
        public DataTable Fingers { get { return _fingers; } }
        public bool LastUser { get { return _lastUser; } }
        public int CustomID { get { return _customID; } }
        public DataTable Faces { get { return _faces; } }
        /// <summary>
        /// Holds the value passed to the last GetByteListFromObject(deviceType) call, or the enum
        /// default if that overload was never called.
        /// </summary>
        public DeviceConnection.DevicesType DeviceType { get { return _deviceType; } }

        /// <summary>
        /// The bytes of the user, marked with the type of the device it was read from.
        /// </summary>
        public byte[] GetByteListFromObject(DeviceConnection.DevicesType deviceType)
        {
            // Assigned before serializing so the bytes carry the type; calling the base overload
            // directly sends the previous or default value instead.
            _deviceType = deviceType;
            return GetByteListFromObject();
        }

        public override string ToString()
        {
            // For example, enroll 12 and name "Guest" give "12 Guest"; a null name gives "12 ",
            // because concatenation treats null as empty.
            return _enrollNumber + " " + _name;
        }
    }

    /// <summary>
    /// A movement as it happens, broadcast to every client.
    /// </summary>
    [Serializable]
    public class OnlineMoviments_SC : TCPMessage
    {
        /// <summary>
        /// Every field is a string, ids included, so the message holds the text the client shows.
        /// </summary>
        private string _date; private string _number; private string _name; private string _movimentType; private string _deviceName;
        private string _doorName; private string _direction; private string _info; private string _idMovimentType; private string _idDoor;

        /// <summary>
        /// Leaves every field null; used where a message must exist before any movement is known.
        /// </summary>
        public OnlineMoviments_SC()
        {
        }

        /// <summary>
        /// The arguments are stored in the order given, with no parsing or checks.
        /// </summary>
        public OnlineMoviments_SC(string date, string number, string name, string movimentType, string deviceName,
            string doorName, string direction, string info, string idMovimentType, string idDoor)
        {
            _date = date; _number = number; _name = name; _movimentType = movimentType; _deviceName = deviceName;
            _doorName = doorName; _direction = direction; _info = info; _idMovimentType = idMovimentType; _idDoor = idDoor;
        }

        /// <summary>yyyy-MM-dd HH:mm:ss</summary>
        public string Date { get { return _date; } }
        public string Number { get { return _number; } }
        public string Name { get { return _name; } }
        public string MovimentType { get { return _movimentType; } }
        public string DeviceName { get { return _deviceName; } }
        public string DoorName { get { return _doorName; } }
        public string Direction { get { return _direction; } }
        public string Info { get { return _info; } }
        /// <summary>Oid of the movement type (Oids.oidMovimentsType...).</summary>
        public string IdMovimentType { get { return _idMovimentType; } }
        public string IdDoor { get { return _idDoor; } }
    }

    /// <summary>
    /// A door opened or closed.
    /// </summary>
    [Serializable]
    public class DoorStatus_SC : TCPMessage
    {
        /// <summary>
        /// One message reports one door; DeviceID and DoorID together identify it.
        /// </summary>
        private string _deviceID; private string _doorID; private bool _isOpen;

        public DoorStatus_SC(string deviceID, string doorID, bool isOpen)
        {
            _deviceID = deviceID; _doorID = doorID; _isOpen = isOpen;
        }

        public string DeviceID { get { return _deviceID; } }
        public string DoorID { get { return _doorID; } }
        public bool IsOpen { get { return _isOpen; } }
    }

    /// <summary>
    /// Occupation of a parking lot.
    /// </summary>
    [Serializable]
    public class ParkingLotCount_SC : TCPMessage
    {
        /// <summary>
        /// The two counts are kept as given; for example max 50 and occupation 47 leave 3 free, and
        /// nothing here prevents occupation above capacity.
        /// </summary>
        private string _idParkingLots; private int _maxCapacity; private int _actualOcupation;

        /// <summary>
        /// No validation happens; the client gets the numbers exactly as they were computed.
        /// </summary>
        public ParkingLotCount_SC(string idParkingLots, int maxCapacity, int actualOcupation)
        {
            _idParkingLots = idParkingLots; _maxCapacity = maxCapacity; _actualOcupation = actualOcupation;
        }

        public string IdParkingLots { get { return _idParkingLots; } }
        public int MaxCapacity { get { return _maxCapacity; } }
        public int ActualOcupation { get { return _actualOcupation; } }
    }
}
