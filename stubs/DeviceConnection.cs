// Stand-in for DeviceConnections.DeviceConnection, the wrapper of the vendor SDKs of the terminals,
// controllers, readers and cameras (ZK, Inbio, Suprema, Virdi, Anviz, Kimaldi, UHF and plate readers).
// It keeps in memory what a device keeps (users with cards, passwords, fingerprints, faces and time zones,
// the log, the clock, the settings, the Inbio tables, the administrators) and talks to the device's
// Ip:Port over one TCP connection, in lines. A test, or a person with `nc -l <port>`, plays the device.
//
// Line grammar: UTF-8 text, one line each, ended by "\n"; values separated by spaces, in the order shown;
// values in [] may be left out and take the default shown; dates as yyyy-MM-ddTHH:mm:ss (default: the
// device clock).
//
// Events, sent by the peer (the device); each raises one event of this connection, on its reading thread:
//   VERIFY <enroll> [verifyMethod=1] [attState=0] [doorID=-1] [tnaEvent=-1] [eventType=-1] [workCode=0] [date]
//                                   OnVerifyUser; the verify also enters the device log
//   ANVIZ  <same values as VERIFY>  OnVerifyUserAnviz, IdDevice = the machine number; also logged
//   SUPREMA <enroll> [tnaEvent=-1] [verifyMethod=1] [date] [ip=the device's Ip] [serial=the machine number]
//                                   OnLogEvent of _supremaServer (one server shared by a load's devices); logged
//   VIRDI <userId> [date] [terminalId=the machine number]   OnLogEvent of _virdiServer; logged
//   CARD <card> [doorType=1] [idDevice=this device]  OnVerifyCardKimaldi; CommonIdDevice = this device
//   KEY <key>                       OnKimaldiKey; key 0..9 or a KimaldiKey name (KEY_ENTER, KEY_CLEARED...)
//   BUTTON <value>                  OnKimaldiButtonClick
//   INPUT <v1> [v2 ...]             OnKimaldiDigitalInput; input n = vn, kept in DigitalInput
//   DOOR <idDoor> <status>          OnDoorStatusChanged; status 0 or DoorClosed, 1 or DoorOpen
//   INBIO                           OnInbioEventTrigger
//   LPR <plate> [imageFile]         OnLprPlateReceived
//   COUNT <entries> <exits> [type]  OnCountPeopleReceived
//   UHF <tag>                       OnTagUHFReceived
//   UHFSCHEDULE                     OnUHFReaderSchedule
//   TAG <tag>                       onReceiveNewActiveTag
//   TAGLIST <tag> [tag ...]         onReceiveNewCumulativeListActiveTag, with the whole list
//   TAGNEW <tag> [tag ...]          onReceiveNewMembersCumulativeListActiveTag, with the tags not yet in the
//                                   recognised-tag table; they stay in it until RemoveIDFromHashTable
//   TAGUPDATE <tag> [tag ...]       onReceiveUpdatesMembersCumulativeListActiveTag
//   CLOCK <date>                    sets the device clock (no event)
//   CARDREAD <card>                 answer to READCARD (no event)
//   ENROLLED <base64 template>      answer to ENROLL (no event)
// While real-time reads are stopped (StopRealTimeReads) event lines raise nothing; verifies are still logged.
//
// Commands, written to the peer, one line for each command the manager gives the device:
//   OPEN <relay> <seconds> <manualClosing 0|1> <idDevice>   UnlockDoor (access granted)
//   RELAY <relay> ON|OFF <idDevice>                         SwitchRelay (deny relay, siren, barrier)
//   LCD <line> <column> <text>                              WriteToLCD
//   USER <enroll> <privilege> <enabled 0|1> <card> <password> <name>   a user written ("-" = empty)
//   VALIDITY <enroll> <start yyyyMMdd> <end yyyyMMdd>       the user's validity, when the manager gives one
//   DELUSER <enroll>                                        a user deleted
//   FINGER <enroll> <index> <length>, FACE <enroll> <index> <length>   a template written
//   USERTZ <enroll> <tz,tz...>, TZINFO <number>, ACCESSTIME <HH:mm-HH:mm> <HH:mm-HH:mm> <HH:mm-HH:mm>
//   TIME <date>                                             clock set to the computer's
//   CLEARLOG, CLEARADMIN, RESTART, ENABLE 0|1, REALTIME ON|OFF
//   CONFIG <k=v;k=v...>, PARAM <k=v,k=v...>                  settings
//   INBIOSET <table> <k=v> [k=v ...], INBIODEL <table> [k=v ...]   Inbio tables (userauthorize,
//                                                           multimcard, events...), one line per row
//   ENROLL <enroll> <finger>, READCARD                      wait up to 10 s for ENROLLED / CARDREAD
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SupremaServer;
using VirdiServer;

namespace DeviceConnections
{
    /// <summary>
    /// One device: its in-memory state and its line connection to Ip:Port (grammar at the top of the file).
    /// </summary>
    public class DeviceConnection
    {
        #region Enums

        public enum DevicesType
        {
            AC_470, BOSCH_READER, C3_MV110, ControlBioSuprema, ControlBioSupremaSetPointer, ControlCardKimaldi,
            ControlCardSupremaOSDP, ControlFaceSuprema, ControlFingerAndCardSupremaWiegand,
            ControlFingerOrCardSupremaWiegand, ControlID_ACM, ControlID_XMF, ControlNetKimaldi, DP_1000_100B,
            DP_1000_100PB, DP_1000_200PB, DP_1000_30B, EMO_ATHENA, EMO_COLOSSUS, EMO_HAMSTER, FACE, FACE2, FACE3,
            FACE4, FACEPRO, FACEPRO2, FACESTATION, FS208, IDEMIA_FACIAL, IDEMIA_FINGER_PRINT, INBIO460, INBIO4P5,
            INBIO5, INBIO_MV100, ISCRE_6031, ISRCE_MINI_BIO, InBio160, InBio260, InBio260Pro, InBio460,
            InbioPlateWithoutFinger, InbioPro, InbioProCOM, InbioProFace, InbioProFace_V2, InbioProPlate,
            InbioProPlate_V2, SECUGEN_USB, SF500, SF600, SF600W, SUPREMA_BIOENTRY, SUPREMA_BIOSTATION,
            Suprema3000RS232, VIRDI_AC_640, VIRDI_AC_640_IDENTIFIER, VTLInbio260, X628C_NET_FACIAL,
            X728C_FACIAL_NEW_MODEL, X728C_FINGER_PRINT_NEW_MODEL, ZEM510, ZEM560, ZKInbio, ZKInbio_THB2, econet,
            multiOption, multiOptionIT
        }

        public enum TimeTrackDevicesType
        {
            ATF166, ATF305Pro, ATF686Pro, ATF686TFT, ATF692K6, ATF692K6ID, ControlID_ACM, ControlID_XMF, EMO_ATHENA,
            F600, F600Screen, HoneywellIII, HoneywellPW6K1IC, HoneywellPW7K1IND2D, INBIO460, INBIO480, InBio460_TIME,
            MA100, MA200_P, MA300_P, STARNET_X_IO, STARNET_X_IO_KEYPAD_TECLADO_INTELIGENTE, SupremaBioEntry,
            SupremaBioEntryW, SupremaBioStation3, SupremaBiolite, SupremaBiostation, SupremaBiostation2,
            SupremaDStation, SupremaFacestation, SupremaIntegratedArmDP, SupremaIntegratedArmLD,
            SupremaIntegratedBioStation2EFaceLDLite, SupremaStandalone10EntryPlus, SupremaStandalone1BioEntry,
            SupremaStandalone3BioLite, SupremaStandalone5FacePass, SupremaStandalone6Bio1Plus,
            SupremaStandalone7Bio2Plus, SupremaStandalone8Bio2RDPlus, SupremaXPass, SupremaXPassSlim,
            SupremaXStation, ZKATF, ZKInbio, ZKInbioDoors
        }

        public enum DoorStatusType { DoorClosed = 0, DoorOpen = 1 }

        /// <summary>Keypad keys; the digits have their own value (KEY_5 = 5).</summary>
        public enum KimaldiKey
        {
            KEY_0, KEY_1, KEY_2, KEY_3, KEY_4, KEY_5, KEY_6, KEY_7, KEY_8, KEY_9,
            KEY_PRESSED, KEY_NOT_PRESSED_BUT_RELEASED, KEY_RELEASED, KEY_TIMEOUT, KEY_ENTER, KEY_CLEARED
        }

        #endregion

        #region Fields

        private const int ConnectTimeout = 3000;
        private const int ReplyTimeout = 10000;
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>A user kept by the device.</summary>
        private class User
        {
            public int Number, Privilege, CustomId;
            public string Name = "", Password = "", Card = "";
            public bool Enabled = true, HasAccess = true;
            public SortedList<int, string> Fingers = new SortedList<int, string>();
            public SortedList<int, string> Faces = new SortedList<int, string>();
            public ArrayList TimeZones = new ArrayList();
        }

        private readonly int _port;
        private readonly object _sync = new object();
        private readonly object _writeLock = new object();
        private readonly object _connectLock = new object();
        private readonly object _askLock = new object();
        private TcpClient _client;
        private StreamWriter _writer;
        private Thread _readerThread;
        private bool _connected;
        private bool _realTime = true;
        private bool _enabled = true;
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private string _replyKind;
        private string _replyValue;
        private readonly AutoResetEvent _replyReady = new AutoResetEvent(false);

        private readonly SortedList<int, User> _users = new SortedList<int, User>();
        private readonly DataTable _log = new DataTable("log");
        private readonly Hashtable _timeZones = new Hashtable();
        private readonly SortedList<string, string> _settings = new SortedList<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string[]>> _inbioRows = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> _inbioFields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Hashtable _activeTags = new Hashtable();

        /// <summary>The Suprema log server, shared by the devices of one load.</summary>
        public readonly SupremaLogServer _supremaServer = SupremaLogServer.Instance;

        /// <summary>This device's Virdi log server.</summary>
        public readonly VirdiLogServer _virdiServer = new VirdiLogServer();

        #endregion

        #region Events

        public event ConnectDevice OnConnect;
        public event DisconnectDevice OnDisconnect;
        public event ConnectDeviceEventHandler OnErrorConnectingDevice;
        public event UserVerifyEventHandler OnVerifyUser;
        public event UserVerifyAnvizEventHandler OnVerifyUserAnviz;
        public event CardVerifyKimaldiEventHandler OnVerifyCardKimaldi;
        public event CardVerifyKimaldiButtonClickEventHandler OnKimaldiButtonClick;
        public event KimaldiOnDigitalInputEventHandler OnKimaldiDigitalInput;
        public event KimaldiOnKeyEventHandler OnKimaldiKey;
        public event DoorStatusHandler OnDoorStatusChanged;
        public event InbioEventTriggerHandler OnInbioEventTrigger;
        public event TagUHFReceivedHandler OnTagUHFReceived;
        public event UHFReaderScheduleHandler OnUHFReaderSchedule;
        public event LprPlateReceivedHandler OnLprPlateReceived;
        public event CountPeopleReceivedHandler OnCountPeopleReceived;
        public event ActiveTagReceivedEventHandler onReceiveNewActiveTag;
        public event ActiveTagCumulativeListReceivedEventHandler onReceiveNewCumulativeListActiveTag;
        public event ActiveCumulativeListNewRecievedEventHandler onReceiveNewMembersCumulativeListActiveTag;
        public event ActiveCumulativeListUpdateRecievedEventHandler onReceiveUpdatesMembersCumulativeListActiveTag;

        #endregion

        #region Constructor and properties

        /// <summary>
        /// A device of a device row, not yet connected; ConnectEthernet/ConnectCOM connect it to ip:port.
        /// </summary>
        public DeviceConnection(string idDevice, string name, DevicesType deviceType, TimeTrackDevicesType timeTrackDeviceType,
            string ip, int port, int machineNumber, bool enable, bool isAdms)
        {
            IdDevice = idDevice;
            Name = name;
            DeviceType = deviceType;
            TimeTrackDeviceType = timeTrackDeviceType;
            Ip = ip;
            _port = port;
            MachineNumber = machineNumber;
            Enable = enable;
            IsAdms = isAdms;
            LastErrorString = "";
            DigitalInput = new Hashtable();
            foreach (string column in new string[] { "dwEnrollNumber", "dwVerifyMode", "dwInOUTMode", "dwWorkCode", "dwDate", "doorID", "tnaEvent", "eventType" })
                _log.Columns.Add(column, column == "dwWorkCode" || column == "dwDate" || column == "doorID" ? typeof(string) : typeof(int));
            _inbioFields["userauthorize"] = new List<string>(new string[] { "Pin", "AuthorizeTimezoneId", "AuthorizeDoorId" });
            _inbioFields["multimcard"] = new List<string>(new string[] { "Index", "DoorId", "Group1", "Group2", "Group3", "Group4", "Group5" });
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public string Ip { get; private set; }
        public int MachineNumber { get; private set; }
        public DevicesType DeviceType { get; private set; }
        public TimeTrackDevicesType TimeTrackDeviceType { get; private set; }
        public bool Enable { get; private set; }
        public bool IsAdms { get; private set; }
        public bool IsIntegrated { get; set; }
        public bool NeedCardConversion { get; set; }
        public bool NeedSentTwoCards { get; set; }
        public int NumberToAddTwoCards { get; set; }
        public bool IsTimeDevice { get; set; }
        public bool DeleteMovimentsAfterImport { get; set; }
        public int SupremaMode { get; set; }

        /// <summary>The text of the last connection error.</summary>
        public string LastErrorString { get; private set; }

        /// <summary>The last digital inputs reported (input number to value).</summary>
        public Hashtable DigitalInput { get; private set; }

        /// <summary>True while the line connection is open (or when set so by the manager).</summary>
        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        private DateTime DeviceNow
        {
            get { return DateTime.Now + _clockOffset; }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Opens the TCP connection to Ip:Port and starts reading its lines; raises OnConnect, or
        /// OnErrorConnectingDevice when the connection fails.
        /// </summary>
        public bool ConnectEthernet()
        {
            TcpClient client;
            lock (_connectLock)
            {
                if (_client != null)
                    return true;
                client = new TcpClient();
                try
                {
                    IAsyncResult ar = client.BeginConnect(Ip, _port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout))
                        throw new TimeoutException("Tempo de ligação esgotado a " + Ip + ":" + _port);
                    client.EndConnect(ar);
                }
                catch (Exception ex)
                {
                    client.Close();
                    _connected = false;
                    LastErrorString = ex.Message;
                    AccessUtils.AccessUtils.Log.Error("Device " + Name + ": cannot connect to " + Ip + ":" + _port + ": " + ex.Message);
                    if (OnErrorConnectingDevice != null)
                        OnErrorConnectingDevice(this, new DeviceConnErrorEventArgs { IdDevice = IdDevice, Error = ex.Message });
                    return false;
                }
                lock (_writeLock)
                {
                    _client = client;
                    _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                    _writer.AutoFlush = true;
                    _writer.NewLine = "\n";
                    _connected = true;
                }
                _readerThread = new Thread(ReadLines);
                _readerThread.IsBackground = true;
                _readerThread.Start(client);
            }
            LastErrorString = "";
            _supremaServer.Register(this);
            AccessUtils.AccessUtils.Log.Info("Device " + Name + ": connected to " + Ip + ":" + _port);
            if (OnConnect != null)
                OnConnect(this, IdDevice);
            return true;
        }

        /// <summary>The serial port of the device is the same line connection.</summary>
        public bool ConnectCOM()
        {
            return ConnectEthernet();
        }

        /// <summary>Closes the connection; raises OnDisconnect if it was open.</summary>
        public bool Disconnect()
        {
            _connected = false;
            Drop(_client);
            return true;
        }

        /// <summary>True while the connection is open.</summary>
        public bool CheckConnection()
        {
            TcpClient client = _client;
            return client != null ? client.Connected : _connected;
        }

        /// <summary>The SDK needs no initialisation here.</summary>
        public void InitSDK()
        {
            AccessUtils.AccessUtils.Log.Debug("Device " + Name + ": InitSDK");
        }

        /// <summary>The device's data is always current here; true when connected.</summary>
        public bool RefreshData()
        {
            return _client != null;
        }

        private void Drop(TcpClient client)
        {
            lock (_writeLock)
            {
                if (client == null || _client != client)
                    return;
                _client = null;
                _writer = null;
                _connected = false;
            }
            try { client.Close(); }
            catch (Exception) { }
            AccessUtils.AccessUtils.Log.Warn("Device " + Name + ": disconnected");
            if (OnDisconnect != null)
                OnDisconnect(this, IdDevice);
        }

        private void ReadLines(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length > 0)
                        HandleLine(line);
                }
            }
            catch (Exception ex)
            {
                if (_client == client)
                    AccessUtils.AccessUtils.Log.Warn("Device " + Name + ": connection lost: " + ex.Message);
            }
            Drop(client);
        }

        /// <summary>Writes one command line to the device and logs it; false when not connected.</summary>
        private bool Send(string line)
        {
            TcpClient client;
            lock (_writeLock)
            {
                client = _client;
                if (_writer == null)
                {
                    AccessUtils.AccessUtils.Log.Warn("Device " + Name + ": not connected, command not sent: " + line);
                    return false;
                }
                try
                {
                    _writer.WriteLine(line.Replace('\r', ' ').Replace('\n', ' '));
                    client = null;
                }
                catch (Exception ex)
                {
                    AccessUtils.AccessUtils.Log.Error("Device " + Name + ": command not sent: " + line, ex);
                }
            }
            if (client != null)
            {
                Drop(client);
                return false;
            }
            AccessUtils.AccessUtils.Log.Info("Device " + Name + " <- " + line);
            return true;
        }

        /// <summary>
        /// Sends a command and waits for the device's answer line of the given kind; null when there is
        /// none. On the reading thread itself (from an event handler) the answer can't be waited for.
        /// </summary>
        private string Ask(string command, string replyKind)
        {
            lock (_askLock)
            {
                _replyValue = null;
                _replyReady.Reset();
                _replyKind = replyKind;
                if (Send(command))
                {
                    if (Thread.CurrentThread == _readerThread)
                        AccessUtils.AccessUtils.Log.Warn("Device " + Name + ": " + replyKind + " not awaited on the reading thread");
                    else if (!_replyReady.WaitOne(ReplyTimeout))
                        AccessUtils.AccessUtils.Log.Warn("Device " + Name + ": no " + replyKind + " answer");
                }
                _replyKind = null;
                return _replyValue;
            }
        }

        #endregion

        #region Lines from the device

        private static string Arg(string[] v, int i, string defaultValue)
        {
            return i < v.Length ? v[i] : defaultValue;
        }

        private static int Int(string[] v, int i, int defaultValue)
        {
            return i < v.Length ? int.Parse(v[i], CultureInfo.InvariantCulture) : defaultValue;
        }

        private DateTime Date(string[] v, int i)
        {
            return i < v.Length ? DateTime.Parse(v[i], CultureInfo.InvariantCulture) : DeviceNow;
        }

        private static Hashtable Tags(string[] v)
        {
            Hashtable tags = new Hashtable();
            for (int i = 1; i < v.Length; i++)
                tags[v[i]] = DateTime.Now;
            return tags;
        }

        private void AddLog(int enroll, int verifyMode, int inOutMode, string workCode, DateTime date, string doorID, int tnaEvent, int eventType)
        {
            lock (_sync)
                _log.Rows.Add(enroll, verifyMode, inOutMode, workCode, date.ToString(DateFormat), doorID, tnaEvent, eventType);
        }

        /// <summary>One line from the device: an answer, the clock, or an event (grammar at the top).</summary>
        private void HandleLine(string line)
        {
            AccessUtils.AccessUtils.Log.Debug("Device " + Name + " -> " + line);
            try
            {
                string[] v = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string kind = v[0].ToUpperInvariant();
                string rest = line.Substring(v[0].Length).Trim();

                if (kind == _replyKind)
                {
                    _replyValue = rest;
                    _replyReady.Set();
                    return;
                }
                if (kind == "CLOCK")
                {
                    _clockOffset = Date(v, 1) - DateTime.Now;
                    return;
                }

                DeviceConnVerifyEventArgs verify = null;
                SupremaServer.LogEventArgs suprema = null;
                VirdiServer.LogEventArgs virdi = null;
                if (kind == "VERIFY" || kind == "ANVIZ")
                {
                    verify = new DeviceConnVerifyEventArgs
                    {
                        IdDevice = kind == "ANVIZ" ? MachineNumber.ToString() : IdDevice, NameDevice = Name, IpAddressDevice = Ip,
                        EnrollNumber = Int(v, 1, -1), VerifyMethod = Int(v, 2, 1), AttState = Int(v, 3, 0), DoorID = Arg(v, 4, "-1"),
                        TnaEvent = Int(v, 5, -1), EventType = Int(v, 6, -1), WorkCode = Arg(v, 7, "0"), MovementDate = Date(v, 8)
                    };
                    AddLog(verify.EnrollNumber, verify.VerifyMethod, verify.AttState, verify.WorkCode, verify.MovementDate, verify.DoorID, verify.TnaEvent, verify.EventType);
                }
                else if (kind == "SUPREMA")
                {
                    suprema = new SupremaServer.LogEventArgs
                    {
                        EnrollNumber = Int(v, 1, -1), TnaEvent = Int(v, 2, -1), VerifyMethod = Int(v, 3, 1), MovementDate = Date(v, 4),
                        IP = Arg(v, 5, Ip), SerialNumber = Arg(v, 6, MachineNumber.ToString())
                    };
                    AddLog(suprema.EnrollNumber, suprema.VerifyMethod, 0, "0", suprema.MovementDate, "-1", suprema.TnaEvent, -1);
                }
                else if (kind == "VIRDI")
                {
                    DateTime date = Date(v, 2);
                    virdi = new VirdiServer.LogEventArgs { UserID = Int(v, 1, -1), MovementDate = date.ToString(DateFormat), TerminalID = Int(v, 3, MachineNumber) };
                    AddLog(virdi.UserID, 0, 0, "0", date, "-1", -1, -1);
                }

                if (!_realTime)
                {
                    AccessUtils.AccessUtils.Log.Info("Device " + Name + ": real-time reads stopped, event not raised: " + line);
                    return;
                }

                switch (kind)
                {
                    case "VERIFY":
                        if (OnVerifyUser != null) OnVerifyUser(this, verify);
                        break;
                    case "ANVIZ":
                        if (OnVerifyUserAnviz != null) OnVerifyUserAnviz(this, verify);
                        break;
                    case "SUPREMA":
                        _supremaServer.RaiseLog(this, suprema);
                        break;
                    case "VIRDI":
                        _virdiServer.RaiseLog(this, virdi);
                        break;
                    case "CARD":
                        if (OnVerifyCardKimaldi != null)
                            OnVerifyCardKimaldi(this, new CardVerifyKimaldiEventArgs
                            {
                                AllCardInfo = v[1], CardNumber = v[1], DoorType = Int(v, 2, 1), IdDevice = Arg(v, 3, IdDevice),
                                CommonIdDevice = IdDevice, IpAddressDevice = Ip
                            });
                        break;
                    case "KEY":
                        if (OnKimaldiKey != null)
                            OnKimaldiKey(this, new KimaldiOnKeyEventArgs { Key = (KimaldiKey)Enum.Parse(typeof(KimaldiKey), v[1], true) });
                        break;
                    case "BUTTON":
                        if (OnKimaldiButtonClick != null)
                            OnKimaldiButtonClick(this, new CardVerifyKimaldiButtonClickEventArgs { IdDevice = IdDevice, ButtonClicked = v[1] });
                        break;
                    case "INPUT":
                        Hashtable inputs;
                        lock (_sync)
                        {
                            for (int i = 1; i < v.Length; i++)
                                DigitalInput[i] = Int(v, i, 0);
                            inputs = (Hashtable)DigitalInput.Clone();
                        }
                        if (OnKimaldiDigitalInput != null)
                            OnKimaldiDigitalInput(this, new KimaldiOnDigitalInputEventArgs { IdDevice = IdDevice, CommonIdDevice = IdDevice, DigitalInputs = inputs });
                        break;
                    case "DOOR":
                        if (OnDoorStatusChanged != null)
                            OnDoorStatusChanged(this, new DoorStatusEventArgs
                            {
                                IdDevice = IdDevice, IdDoor = v[1], DoorStatus = (DoorStatusType)Enum.Parse(typeof(DoorStatusType), v[2], true)
                            });
                        break;
                    case "INBIO":
                        if (OnInbioEventTrigger != null)
                            OnInbioEventTrigger(this, new InbioEventTriggerEventArgs { IdDevice = IdDevice, DeviceName = Name });
                        break;
                    case "LPR":
                        if (OnLprPlateReceived != null)
                            OnLprPlateReceived(this, new LprPlateReceived { IdDevice = IdDevice, DeviceName = Name, Ip = Ip, Plate = v[1], FileName = Arg(v, 2, "") });
                        break;
                    case "COUNT":
                        if (OnCountPeopleReceived != null)
                            OnCountPeopleReceived(this, new CountPeopleReceived
                            {
                                IdDevice = IdDevice, DeviceName = Name, Ip = Ip, Str = rest,
                                NumberEntries = Int(v, 1, 0), NumberExits = Int(v, 2, 0), Type = Arg(v, 3, "")
                            });
                        break;
                    case "UHF":
                        if (OnTagUHFReceived != null)
                            OnTagUHFReceived(this, new TagUHFReceived { IdDevice = IdDevice, DeviceName = Name, TagNumber = v[1] });
                        break;
                    case "UHFSCHEDULE":
                        if (OnUHFReaderSchedule != null)
                            OnUHFReaderSchedule(this, new UHFReaderSchedule { IdDevice = IdDevice });
                        break;
                    case "TAG":
                        if (onReceiveNewActiveTag != null)
                            onReceiveNewActiveTag(this, new ActiveTagReceivedEventArgs { Number = v[1] });
                        break;
                    case "TAGLIST":
                        if (onReceiveNewCumulativeListActiveTag != null)
                            onReceiveNewCumulativeListActiveTag(this, new ActiveTagCumulativeListReceivedEventArgs { IdDevice = IdDevice, CumulativeList = Tags(v) });
                        break;
                    case "TAGNEW":
                        Hashtable newTags = new Hashtable();
                        lock (_activeTags)
                        {
                            foreach (DictionaryEntry tag in Tags(v))
                            {
                                if (!_activeTags.ContainsKey(tag.Key))
                                {
                                    _activeTags[tag.Key] = tag.Value;
                                    newTags[tag.Key] = tag.Value;
                                }
                            }
                        }
                        if (newTags.Count > 0 && onReceiveNewMembersCumulativeListActiveTag != null)
                            onReceiveNewMembersCumulativeListActiveTag(this, new ActiveCumulativeListNewRecievedEventArgs { IdDevice = IdDevice, NameDevice = Name, NewMembersCumulativeList = newTags });
                        break;
                    case "TAGUPDATE":
                        if (onReceiveUpdatesMembersCumulativeListActiveTag != null)
                            onReceiveUpdatesMembersCumulativeListActiveTag(this, new ActiveCumulativeListUpdateRecievedEventArgs { IdDevice = IdDevice, UpdateMemberscumulativeList = Tags(v) });
                        break;
                    default:
                        AccessUtils.AccessUtils.Log.Warn("Device " + Name + ": unknown line: " + line);
                        break;
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Device " + Name + ": error handling line: " + line, ex);
            }
        }

        /// <summary>The tag can be recognised again (TAGNEW raises it again).</summary>
        public void RemoveIDFromHashTable(string tag)
        {
            lock (_activeTags)
                _activeTags.Remove(tag);
        }

        #endregion

        #region Device commands

        public bool UnlockDoor(string idDevice, int activeTime, int relay, bool manualClosing)
        {
            return Send(string.Format("OPEN {0} {1} {2} {3}", relay, activeTime, manualClosing ? 1 : 0, idDevice));
        }

        /// <summary>Opens a door of this controller for activeTime seconds.</summary>
        public bool UnlockDoor(int activeTime, int door)
        {
            return UnlockDoor(IdDevice, activeTime, door, false);
        }

        public bool SwitchRelay(string idDevice, int relay, bool on)
        {
            return Send(string.Format("RELAY {0} {1} {2}", relay, on ? "ON" : "OFF", idDevice));
        }

        public bool WriteToLCD(int line, int column, string text)
        {
            return Send(string.Format("LCD {0} {1} {2}", line, column, text));
        }

        public bool Restart()
        {
            return Send("RESTART");
        }

        public bool EnableDevice(bool enable)
        {
            _enabled = enable;
            return Send("ENABLE " + (enable ? 1 : 0));
        }

        public bool StartRealTimeReads()
        {
            _realTime = true;
            return Send("REALTIME ON");
        }

        public bool StopRealTimeReads()
        {
            _realTime = false;
            return Send("REALTIME OFF");
        }

        /// <summary>Sets the device clock to the computer's.</summary>
        public bool SetDeviceTime(int machineNumber)
        {
            if (!Send("TIME " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")))
                return false;
            _clockOffset = TimeSpan.Zero;
            return true;
        }

        public bool SetAccessPeriodOfTime(DateTime start1, DateTime stop1, DateTime start2, DateTime stop2, DateTime start3, DateTime stop3)
        {
            string periods = string.Format("{0:HH:mm}-{1:HH:mm} {2:HH:mm}-{3:HH:mm} {4:HH:mm}-{5:HH:mm}", start1, stop1, start2, stop2, start3, stop3);
            if (!Send("ACCESSTIME " + periods))
                return false;
            lock (_sync)
                _settings["AccessTime"] = periods;
            return true;
        }

        /// <summary>Clears the device log: all of it, or only between from and to when useDates.</summary>
        public bool ClearLog(bool useDates, DateTime from, DateTime to)
        {
            if (!Send("CLEARLOG"))
                return false;
            lock (_sync)
            {
                for (int i = _log.Rows.Count - 1; i >= 0; i--)
                {
                    if (!useDates || InRange(_log.Rows[i], from, to))
                        _log.Rows.RemoveAt(i);
                }
            }
            return true;
        }

        private static bool InRange(DataRow row, DateTime from, DateTime to)
        {
            string date = row["dwDate"].ToString();
            return string.CompareOrdinal(date, from.ToString(DateFormat)) >= 0 && string.CompareOrdinal(date, to.ToString(DateFormat)) <= 0;
        }

        /// <summary>The device log (columns dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType).</summary>
        public DataTable GetGeneralLogData(bool useDates, DateTime from, DateTime to)
        {
            lock (_sync)
            {
                DataTable table = _log.Clone();
                foreach (DataRow row in _log.Rows)
                {
                    if (!useDates || InRange(row, from, to))
                        table.ImportRow(row);
                }
                return table;
            }
        }

        /// <summary>Waits for a card read at the device (READCARD, answered by CARDREAD).</summary>
        public string ReadCardWithReturn()
        {
            return Ask("READCARD", "CARDREAD") ?? "";
        }

        /// <summary>Waits for a fingerprint enrolled at the device (ENROLL, answered by ENROLLED with base64).</summary>
        public byte[] StartEnrollWithReturn(int enrollNumber, int fingerIndex)
        {
            string template = Ask(string.Format("ENROLL {0} {1}", enrollNumber, fingerIndex), "ENROLLED");
            return template == null ? null : Convert.FromBase64String(template);
        }

        #endregion

        #region Users and time zones

        private void PutUser(User user)
        {
            string line = string.Format("USER {0} {1} {2} {3} {4} {5}", user.Number, user.Privilege, user.Enabled ? 1 : 0,
                user.Card == "" ? "-" : user.Card, user.Password == "" ? "-" : user.Password, user.Name);
            if (Send(line))
                lock (_sync)
                    _users[user.Number] = user;
        }

        private User FindUser(int enrollNumber)
        {
            lock (_sync)
                return _users.ContainsKey(enrollNumber) ? _users[enrollNumber] : null;
        }

        public bool SetUserInfo(int enrollNumber, string name, string password, int privilege, bool enabled, string card, bool hasAccess,
            string plate, string startDate, string endDate)
        {
            User user = FindUser(enrollNumber) ?? new User();
            User updated = new User
            {
                Number = enrollNumber, Name = name ?? "", Password = password ?? "", Privilege = privilege, Enabled = enabled,
                Card = card ?? "", HasAccess = hasAccess, CustomId = user.CustomId, Fingers = user.Fingers, Faces = user.Faces, TimeZones = user.TimeZones
            };
            PutUser(updated);
            bool saved = FindUser(enrollNumber) == updated;
            if (saved && (startDate != "" || endDate != ""))
                Send(string.Format("VALIDITY {0} {1} {2}", enrollNumber, startDate == "" ? "-" : startDate, endDate == "" ? "-" : endDate));
            return saved;
        }

        /// <summary>Writes a user with its card and fingerprints (fingerCount templates of equal size in fingerBlock) and one time zone.</summary>
        public bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool hasAccess, int privilege, uint card, int fingerCount,
            byte[] fingerBlock, int customId, int timeZone, byte[] extra)
        {
            User user = FindUser(enrollNumber) ?? new User();
            User updated = new User
            {
                Number = enrollNumber, Name = name ?? "", Password = password < 0 ? "" : password.ToString(), Privilege = privilege,
                Enabled = hasAccess, HasAccess = hasAccess, Card = card == 0 ? "" : card.ToString(), CustomId = customId, Faces = user.Faces
            };
            updated.TimeZones.Add(timeZone);
            int size = fingerCount > 0 && fingerBlock != null ? fingerBlock.Length / fingerCount : 0;
            for (int i = 0; size > 0 && i < fingerCount; i++)
                updated.Fingers[i] = Convert.ToBase64String(fingerBlock, i * size, size);
            PutUser(updated);
            return FindUser(enrollNumber) == updated;
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password)
        {
            return SetEnrollData(enrollNumber, fingerIndex, flag, template, password, null);
        }

        /// <summary>Writes a fingerprint of a user already on the device (the bytes when there is no text template).</summary>
        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password, byte[] templateBytes)
        {
            User user = FindUser(enrollNumber);
            if (string.IsNullOrEmpty(template) && templateBytes != null)
                template = Convert.ToBase64String(templateBytes);
            if (user == null || string.IsNullOrEmpty(template) || !Send(string.Format("FINGER {0} {1} {2}", enrollNumber, fingerIndex, template.Length)))
                return false;
            lock (_sync)
                user.Fingers[fingerIndex] = template;
            return true;
        }

        /// <summary>Writes a face template of a user already on the device.</summary>
        public bool SetFace(int machineNumber, int enrollNumber, int faceIndex, string template, int length)
        {
            User user = FindUser(enrollNumber);
            if (user == null || string.IsNullOrEmpty(template) || !Send(string.Format("FACE {0} {1} {2}", enrollNumber, faceIndex, length)))
                return false;
            lock (_sync)
                user.Faces[faceIndex] = template;
            return true;
        }

        /// <summary>Deletes a user; false when the device did not have it.</summary>
        public bool DeleteEnrollData(int enrollNumber, int backupNumber)
        {
            if (!Send("DELUSER " + enrollNumber))
                return false;
            lock (_sync)
                return _users.Remove(enrollNumber);
        }

        /// <summary>Every user loses its administrator privilege.</summary>
        public bool ClearAdministrators()
        {
            if (!Send("CLEARADMIN"))
                return false;
            lock (_sync)
            {
                foreach (User user in _users.Values)
                    user.Privilege = 0;
            }
            return true;
        }

        /// <summary>Sets the time zones of a user already on the device.</summary>
        public bool SetUserTZ(int enrollNumber, ArrayList timeZones)
        {
            User user = FindUser(enrollNumber);
            string[] numbers = new string[timeZones.Count];
            for (int i = 0; i < numbers.Length; i++)
                numbers[i] = Convert.ToString(timeZones[i]);
            if (user == null || !Send(string.Format("USERTZ {0} {1}", enrollNumber, string.Join(",", numbers))))
                return false;
            lock (_sync)
                user.TimeZones = new ArrayList(timeZones);
            return true;
        }

        /// <summary>Keeps the day blocks of the device's time zone number.</summary>
        public bool SetTZInfo(int timeZoneNumber, Hashtable days)
        {
            if (!Send("TZINFO " + timeZoneNumber))
                return false;
            lock (_sync)
                _timeZones[timeZoneNumber] = days == null ? new Hashtable() : (Hashtable)days.Clone();
            return true;
        }

        private static DataTable Templates(string indexColumn, SortedList<int, string> templates)
        {
            DataTable table = new DataTable();
            table.Columns.Add(indexColumn, typeof(int));
            table.Columns.Add("tmpData", typeof(string));
            table.Columns.Add("tmpLength", typeof(int));
            if (templates != null)
            {
                foreach (KeyValuePair<int, string> template in templates)
                    table.Rows.Add(template.Key, template.Value, template.Value.Length);
            }
            return table;
        }

        /// <summary>
        /// The users on the device: dwEnrollNumber, name, password, privilege, enabled, card, fingers (fingerIndex,
        /// tmpData, tmpLength), hasAccess, customID, faces (faceIndex, tmpData, tmpLength). Templates only when asked.
        /// </summary>
        public DataTable GetAllUserInfo(bool fingerPrints, bool faces, bool palms)
        {
            DataTable table = new DataTable("users");
            table.Columns.Add("dwEnrollNumber", typeof(int));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("password", typeof(string));
            table.Columns.Add("privilege", typeof(int));
            table.Columns.Add("enabled", typeof(bool));
            table.Columns.Add("card", typeof(string));
            table.Columns.Add("fingers", typeof(DataTable));
            table.Columns.Add("hasAccess", typeof(bool));
            table.Columns.Add("customID", typeof(int));
            table.Columns.Add("faces", typeof(DataTable));
            lock (_sync)
            {
                foreach (User user in _users.Values)
                    table.Rows.Add(user.Number, user.Name, user.Password, user.Privilege, user.Enabled, user.Card,
                        Templates("fingerIndex", fingerPrints ? user.Fingers : null), user.HasAccess, user.CustomId,
                        Templates("faceIndex", faces ? user.Faces : null));
            }
            return table;
        }

        /// <summary>The users of an Inbio controller (one user list for all its doors).</summary>
        public DataTable GetAllUserInfoInbioDoors(bool fingerPrints, int doorsInBio)
        {
            return GetAllUserInfo(fingerPrints, false, false);
        }

        #endregion

        #region Settings and information

        private bool SetSettings(string command, string text, char separator)
        {
            if (!Send(command + " " + text))
                return false;
            lock (_sync)
            {
                foreach (string item in text.Split(separator))
                {
                    int i = item.IndexOf('=');
                    if (i > 0)
                        _settings[item.Substring(0, i).Trim()] = item.Substring(i + 1).Trim();
                }
            }
            return true;
        }

        public bool SetConfigurations(bool enableData, bool volume, bool overtime, string overtimeMax, string overtimeMin,
            string overtimeAlert, string duplicatePunchPeriod, string wiegandFormat)
        {
            return SetSettings("CONFIG", string.Format("EnableData={0};Volume={1};Overtime={2};OvertimeMax={3};OvertimeMin={4};OvertimeAlert={5};DuplicatePunchPeriod={6};WiegandFormat={7}",
                enableData, volume, overtime, overtimeMax, overtimeMin, overtimeAlert, duplicatePunchPeriod, wiegandFormat), ';');
        }

        /// <summary>Controller parameters, "key=value" items separated by commas.</summary>
        public bool setInbioParameters(string parameters)
        {
            return SetSettings("PARAM", parameters, ',');
        }

        /// <summary>The device settings as "key=value" items separated by ';'.</summary>
        public string ReadConfig()
        {
            lock (_sync)
            {
                List<string> items = new List<string>();
                foreach (KeyValuePair<string, string> setting in _settings)
                    items.Add(setting.Key + "=" + setting.Value);
                return string.Join(";", items.ToArray());
            }
        }

        public string ReadSystemInfo()
        {
            lock (_sync)
            {
                int admins = 0, fingers = 0, faces = 0;
                foreach (User user in _users.Values)
                {
                    if (user.Privilege > 0)
                        admins++;
                    fingers += user.Fingers.Count;
                    faces += user.Faces.Count;
                }
                return string.Format("Nome={0};Numero={1};Utilizadores={2};Administradores={3};Impressoes={4};Faces={5};Registos={6};Hora={7};Ativo={8}",
                    Name, MachineNumber, _users.Count, admins, fingers, faces, _log.Rows.Count, DeviceNow.ToString(DateFormat), _enabled);
            }
        }

        /// <summary>The door name set on the device (setting DoorName), else the device name.</summary>
        public string getDoorName()
        {
            lock (_sync)
                return _settings.ContainsKey("DoorName") ? _settings["DoorName"] : Name;
        }

        #endregion

        #region Inbio tables

        private static string[] Items(string text)
        {
            string[] items = (text ?? "").Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < items.Length; i++)
                items[i] = items[i].Trim();
            return items;
        }

        private static string Field(string[] row, string name)
        {
            foreach (string item in row)
            {
                int i = item.IndexOf('=');
                if (i > 0 && string.Compare(item.Substring(0, i), name, true) == 0)
                    return item.Substring(i + 1);
            }
            return null;
        }

        private static bool Matches(string[] row, string[] condition)
        {
            foreach (string item in condition)
            {
                int i = item.IndexOf('=');
                if (i > 0 && Field(row, item.Substring(0, i)) != item.Substring(i + 1))
                    return false;
            }
            return true;
        }

        private List<string[]> Rows(string table)
        {
            if (!_inbioRows.ContainsKey(table))
                _inbioRows[table] = new List<string[]>();
            if (!_inbioFields.ContainsKey(table))
                _inbioFields[table] = new List<string>();
            return _inbioRows[table];
        }

        /// <summary>Writes rows ("key=value" items separated by tabs, one row a line); a row replaces the one with the same first item.</summary>
        private bool InbioSet(string table, string data)
        {
            foreach (string line in (data ?? "").Split('\r', '\n'))
            {
                string[] row = Items(line);
                if (row.Length == 0)
                    continue;
                if (!Send("INBIOSET " + table + " " + string.Join(" ", row)))
                    return false;
                lock (_sync)
                {
                    List<string[]> rows = Rows(table);
                    rows.RemoveAll(r => string.Compare(r[0], row[0], true) == 0);
                    rows.Add(row);
                    foreach (string item in row)
                    {
                        string name = item.Split('=')[0];
                        if (!_inbioFields[table].Contains(name))
                            _inbioFields[table].Add(name);
                    }
                }
            }
            return true;
        }

        /// <summary>Deletes the rows that match every "key=value" item of the condition (all rows when it has none).</summary>
        private bool InbioDelete(string table, string condition)
        {
            string[] items = Items(condition);
            if (!Send(("INBIODEL " + table + " " + string.Join(" ", items)).Trim()))
                return false;
            lock (_sync)
                Rows(table).RemoveAll(r => Matches(r, items));
            return true;
        }

        /// <summary>The rows that match the filter: a header line of the fields, then one line of values each (comma separated, "\r\n" between lines).</summary>
        private string InbioGet(string table, string fields, string filter)
        {
            lock (_sync)
            {
                List<string[]> rows = Rows(table).FindAll(r => Matches(r, Items(filter)));
                List<string> names = fields == null || fields.Trim() == "*" || fields.Trim() == ""
                    ? new List<string>(_inbioFields[table]) : new List<string>(fields.Split(','));
                StringBuilder result = new StringBuilder(string.Join(",", names.ToArray()));
                foreach (string[] row in rows)
                    result.Append("\r\n").Append(string.Join(",", names.ConvertAll(n => Field(row, n.Trim()) ?? "").ToArray()));
                return result.ToString();
            }
        }

        /// <summary>Reads (0: data = field names), writes (1: data = rows) or deletes (2: data = condition) rows of an Inbio table.</summary>
        public bool InbioData(int operation, string table, string data, string filter, string options, out string result)
        {
            result = "";
            if (operation == 0)
            {
                if (_client == null)
                    return false;
                result = InbioGet(table, data, filter);
                return true;
            }
            return operation == 1 ? InbioSet(table, data) : InbioDelete(table, data);
        }

        public bool setInbioEvents(string events)
        {
            return InbioSet("events", events);
        }

        public bool deleteInbioEvents(string condition)
        {
            return InbioDelete("events", condition);
        }

        public bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4, string group5)
        {
            return InbioSet("multimcard", string.Format("Index={0}\tDoorId={1}\tGroup1={2}\tGroup2={3}\tGroup3={4}\tGroup4={5}\tGroup5={6}",
                index, doorId, group1, group2, group3, group4, group5));
        }

        /// <summary>Deletes the multi-card rows of an index, or those that have the group, when given.</summary>
        public bool deleteInbioMultiCard(string index, string group)
        {
            bool done = true;
            if (!string.IsNullOrEmpty(index))
                done = InbioDelete("multimcard", "Index=" + index);
            for (int i = 1; i <= 5 && done && !string.IsNullOrEmpty(group); i++)
                done = InbioDelete("multimcard", "Group" + i + "=" + group);
            return done;
        }

        /// <summary>Authorises a user (pin) on the controller's doors (bit mask) within a time zone.</summary>
        public bool SetUserAuthorize(string pin, string timeZone, int doors)
        {
            return InbioSet("userauthorize", string.Format("Pin={0}\tAuthorizeTimezoneId={1}\tAuthorizeDoorId={2}", pin, timeZone, doors));
        }

        #endregion
    }
}
