/*
 * Sets up the runtime side of access-control hardware: it loads the configured devices from the
 * AccessTrack reference, opens connections to them and subscribes this class's handlers to their
 * events, and it connects the display panels. The constructor creates the shared tables first,
 * then runs BuildDeviceList, BuildPanelsList and BuildPairsSensors in that order. BuildDeviceList
 * walks every enabled device, sets its movement direction, and takes a branch by connection type
 * (Kimaldi card, Kimaldi net, ADMS or other). It then initializes the SDK once for the Suprema
 * family and connects each device over COM or Ethernet. RegisterEvents picks the handlers to
 * subscribe from the device type read from the devices table, and it may start one shared Inbio
 * tag timer.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using System.Data;
using System.Threading;
using SupremaServer;
using VirdiServer;
using System.Collections;
using System.Collections.Generic;
using PanelDeviceConnection;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessUtils;
using AccessLogic.AccessEntities;
using static AccessLogic.AccessEntities.Moviments;
using DeviceConnections;
using KimaldiKeyboardManager;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Shared by every Inbio, NT885S, VTL and ZK device. RegisterEvents creates it at most
        /// once, for the first such device that has gate rows.
        /// </summary>
        private System.Threading.Timer timerTagInbioSchedule;
        /// <summary>
        /// Maps IdDevice to DeviceConnection. Kimaldi net devices are not stored here. In Kimaldi
        /// UDP mode only the first card device is stored.
        /// </summary>
        private Hashtable _deviceList;
        /// <summary>
        /// Returns the live table itself, not a copy, so changes made by callers show up here.
        /// </summary>
        public Hashtable DeviceList
        {
            get
            {
                return _deviceList;
            }
        }

        /// <summary>
        /// Maps a device id to a Hashtable of idDoorType to Doors. Each call to
        /// Doors.GetDeviceDoors receives this table and the result is assigned back, so entries
        /// build up across devices.
        /// </summary>
        private Hashtable _deviceDoors;
        private TCP_MessagesManager _TCP_Manager;
        /// <summary>
        /// Holds one KeyboardManager per Kimaldi net device id.
        /// </summary>
        private Hashtable _devicesKeyManagers;
        /// <summary>
        /// Holds one ReadedTagsManager per LippQuick or PerfilTag device id. Each manager is
        /// started as soon as it is added.
        /// </summary>
        private Hashtable _deviceReadedTagManag;
        private AccessTrack _acTrack;
        private String _readedCardNumber = "0";
        private String _idCancelaDevice = "0";
        private Hashtable _pairsSensors;
        private Int32 _passedSensorNumber = 0;
        private Int32 _timeOutsCount = 0;
        private IN_OUT_SensorsSequence _in_Out_Sequence;
        /// <summary>
        /// Maps a panel id to its PanelConnection. BuildPanelsList fills it, and unreachable panels
        /// are kept here too.
        /// </summary>
        private Dictionary<string, PanelConnection> _panelsList;
        /// <summary>
        /// Initialized here so BuildDeviceList can use it during construction. Every enabled device
        /// starts with Bouth.
        /// </summary>
        private Dictionary<string, Doors.DoorMovType> _currentMovimentDevice = new Dictionary<string, Doors.DoorMovType>();
        private Dictionary<string, Hashtable> _deviceDigitalInputs;
        /// <summary>
        /// Created only after the device build, so it is still null while BuildDeviceList and
        /// RegisterEvents run.
        /// </summary>
        private Dictionary<string, SirenePlayer> _devicesSirenes;
        
        private DateTime _lastBioMaxLastVisitorProcess;
        /// <summary>
        /// Makes sure the Suprema server log handler is attached only once, however many
        /// Suprema-family devices exist.
        /// </summary>
        private bool supremaEvent = false;


        #region Constructor

        /// <summary>
        /// The tables are created before BuildDeviceList because the build and RegisterEvents add
        /// to them. The sensor sequence starts in the OUT direction.
        /// </summary>
        public DeviceManager(AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _deviceDigitalInputs = new Dictionary<string, Hashtable>();
            _deviceList = new Hashtable();
            _deviceDoors = new Hashtable();
            _devicesKeyManagers = new Hashtable();
            _deviceReadedTagManag = new Hashtable();
            BuildDeviceList();
            BuildPanelsList();
            BuildPairsSensors();
            _in_Out_Sequence = new IN_OUT_SensorsSequence(MovDirectionType.OUT, new ParkingLotSensors());

            _devicesSirenes = new Dictionary<string, SirenePlayer>();

        }


        #endregion

        #region Private Methods

        /// <summary>
        /// A missing key gives 0, not 2000, because Convert.ToInt32 maps a null string to 0. Only
        /// text that cannot be parsed as an Int32 falls back to 2000.
        /// </summary>
        private int GetTimeCloseCancela()
        {
            int result = 2000;
            try
            {
                result = Convert.ToInt32(ConfigurationManager.AppSettings["timeCancelaClose"]);
            }
            catch
            {
                result = 2000;
            }
            return result;
        }


        /// <summary>
        /// Loading the panel collection happens outside the try, so an exception there reaches the
        /// caller. Any exception inside the try stops work on the remaining panels and is only
        /// logged.
        /// </summary>
        private void BuildPanelsList()
        {
            ParkingLotsPanels panCls = new ParkingLotsPanels();
            ParkingLotsPanelsCollection platePanelsColl = panCls.GetAllParkingLotsPanelsColl();
            _panelsList = new Dictionary<string, PanelConnection>();

            try
            {
                //populando todos os paineis em seus dictionarys.
                for (int i = 0; i < platePanelsColl.Count; i++)
                {
                    // If two rows share a panel id, the first row's IP and port are kept and later
                    // rows are ignored.
                    if (!_panelsList.ContainsKey(platePanelsColl[i].DisplayPanel.IdPanels))
                    {
                        _panelsList.Add(platePanelsColl[i].DisplayPanel.IdPanels, new PanelConnection(platePanelsColl[i].DisplayPanel.IpAdress, platePanelsColl[i].DisplayPanel.Port));
                    }
                }

                //conectando os paineis...
                foreach (PanelConnection pc in _panelsList.Values)
                {
                    // Handlers are attached before the ping, so a panel skipped for failing the
                    // ping still has them.
                    pc.OnConnect += new PanelConnection.OnConnectDelegate(panel_OnConnect);
                    pc.OnDisconnect += new PanelConnection.OnDisconnectDelegate(panel_OnDisconnect);
                    pc.OnError += new PanelConnection.OnErrorDelegate(panel_OnError);
                    // A failed ping leaves the panel in _panelsList without connecting it.
                    if (pc.Ping() == false)
                    {
                        AccessUtils.AccessUtils.Log.Warn("Cant pinging panel ip : " + pc.IpPanel + "!!");
                        continue;
                    }
                    AccessUtils.AccessUtils.Log.Info("Ping for panel ip : " + pc.IpPanel + " success!!");

                    pc.ConnectPanel();
                }

            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Error building panels List!!!", ex);
            }
        }

        ///recupera a device achada na lista de devices estabelececidas pelo ControllersManager
        ///monta as contexturas necessárias para cada controladota
        public void BuildDeviceList()
        {
            AccessUtils.AccessUtils.Log.Debug("BuildDeviceList 1");
            // controlStarted ensures that, in Kimaldi UDP mode, only the first card device
            // registers events and connects. sdkInitialized limits InitSDK to the first
            // Suprema-family device.
            bool controlStarted = false;
            bool sdkInitialized = false;

            foreach (string deviceId in _acTrack.Devs.AllDevices.Keys)
            {
                DeviceConnection devC = (DeviceConnection)_acTrack.Devs.AllDevices[deviceId];

                // Disabled devices get no movement entry, no doors and no event handlers.
                if (!devC.Enable)
                {
                    AccessUtils.AccessUtils.Log.Info("Device is disabled, ignored connection. id dev : " + deviceId);
                    continue;
                }

                // devType comes from the devices table and drives RegisterEvents and the LippQuick
                // check. The branches below test devC.DeviceType instead.
                Devices.DeviceType devType = Devices.GetDeviceType(_acTrack.Devs.DtDevices, devC.IdDevice);

                //adicionando o mov. de mão dupla para todos os devices que forem da proxima linha de codigo.
                try
                {
                    // An id that already has an entry keeps its current direction.
                    if (!_currentMovimentDevice.ContainsKey(deviceId))
                    {
                        AccessUtils.AccessUtils.Log.Info("Adding mov device item for id dev : " + deviceId);
                        _currentMovimentDevice.Add(deviceId, Doors.DoorMovType.Bouth);
                    }
                }
                catch (Exception ex) 
                {
                    AccessUtils.AccessUtils.Log.Error("Error adding current mov device!", ex);
                }


                if (devC.DeviceType == DeviceConnection.DevicesType.ControlCardKimaldi)
                {
                    if (!devC.Enable)
                    {
                        AccessUtils.AccessUtils.Log.Info("DeviceConnection.DevicesType.ControlCardKimaldi disabled  id dev : " + deviceId);
                        continue;
                    }

                    // A missing key reads as false, because Convert.ToBoolean maps a null string
                    // to false. That sends every card device down the per-device path.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["kimaldiUdpCommunication"]) == true)
                    {
                        // Example: card devices A, B and C in UDP mode. A gets events, is stored
                        // in _deviceList and connects. B and C are only marked Connected and are
                        // never added to _deviceList.
                        if (controlStarted == false)
                        {
                            RegisterEvents(devC, devType);
                            controlStarted = true;
                            _deviceList.Add(devC.IdDevice, devC);
                            devC.ConnectEthernet();
                        }
                        else
                        {
                            AccessUtils.AccessUtils.Log.Info("Set device connected : " + devC.IdDevice);
                            devC.Connected = true;
                        }
                    }
                    else
                    {
                        RegisterEvents(devC, devType);
                        _deviceList.Add(devC.IdDevice, devC);
                        devC.ConnectEthernet();
                    }

                    //definindo a(s) porta(s) para cada device em questão (cada device tem 1 ou mais portas (pass. de serv, etc)
                    Doors doors = new Doors();

                    AccessUtils.AccessUtils.Log.Debug("Getting device id " + deviceId + " doors!");

                    // The loop below runs over every device collected so far, so doors of earlier
                    // devices are logged again on each pass.
                    _deviceDoors = doors.GetDeviceDoors(_deviceDoors, deviceId);
                    foreach (string dev in _deviceDoors.Keys)
                    {
                        //pegando cada 'porta' por device. (uma porta para operadora, uma porta para portaria, etc)
                        Hashtable doorsOfDevices = (Hashtable)_deviceDoors[dev];
                        foreach (Int32 idDoorType in doorsOfDevices.Keys)
                        {
                            Doors door = (Doors)doorsOfDevices[idDoorType];
                            AccessUtils.AccessUtils.Log.Debug("door for id Device : " + dev + " doorType : " + door.DoorTypeName + " idDoorType : " + door.IdDoor);

                        }
                    }
                }
                else if (devC.DeviceType == DeviceConnection.DevicesType.ControlNetKimaldi)
                {
                    // A Kimaldi net device is not added to _deviceList. Its Ethernet connection is
                    // opened in the shared block further down.
                    Doors doors = new Doors();
                    _deviceDoors = doors.GetDeviceDoors(_deviceDoors, devC.IdDevice);

                    if (_devicesKeyManagers == null)
                        _devicesKeyManagers = new Hashtable();

                    #region Key Managers

                    // If an id is already present, the existing keyboard manager is kept.
                    if (!_devicesKeyManagers.ContainsKey(devC.IdDevice))
                    {
                        Devices devices = new Devices();
                        KeyboardManager keyManag = new KeyboardManager(devC, devices.GetAutenticationType(devC.IdDevice));
                        keyManag.OnResultKeyboard += new OnResultKeyboardEventHandler(keyManag_OnResultKeyboard);

                        // Managers using CardAndPass authentication are created and subscribed but
                        // do not start listening here.
                        if (devices.GetAutenticationType(devC.IdDevice) != KeyboardManager.AutenticationType.CardAndPass)
                            //inicializando key manager
                            keyManag.StartKeysListen();

                        _devicesKeyManagers.Add(devC.IdDevice, keyManag);
                    }

                    #endregion

                    RegisterEvents(devC, devType);
                }

                else if (devC.IsAdms == true)
                {
                    _deviceList.Add(devC.IdDevice, devC);
                    continue;
                }
                else
                {
                    _deviceList.Add(devC.IdDevice, devC);
                    RegisterEvents(devC, devType);
                }

                // Kimaldi card devices also come here. They skip the Ethernet connect below
                // because their connection was already handled above.
                if (devC.Enable == true && devC.IsAdms == false)
                {

                    if ((devC.DeviceType == DeviceConnection.DevicesType.ControlBioSuprema) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.ControlBioSupremaSetPointer) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.ControlFaceSuprema) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.ControlCardSupremaOSDP) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.ControlFingerAndCardSupremaWiegand) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.ControlFingerOrCardSupremaWiegand) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.DP_1000_30B) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.DP_1000_100B) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.DP_1000_100PB) ||
                        (devC.DeviceType == DeviceConnection.DevicesType.DP_1000_200PB))
                    {
                        // RegisterEvents has already run for this device, so its _supremaServer
                        // check saw the object as it was before InitSDK.
                        if (sdkInitialized == false)
                        {
                            devC.InitSDK();
                            sdkInitialized = true;
                        }
                    }


                    // The LippQuick test uses devType from the table, not devC.DeviceType. It
                    // connects over COM and streams real-time reads.
                    if (devType == Devices.DeviceType.ControlLippQuick)
                    {
                        devC.ConnectCOM();
                        devC.StartRealTimeReads();
                    }
                    else if (devC.DeviceType != DeviceConnection.DevicesType.ControlCardKimaldi)
                    {
                        devC.ConnectEthernet();

                        devC.SetDeviceTime(99);

                        // Among Ethernet devices, only VTLInbio260 starts real-time reads right
                        // after connecting.
                        if (devC.DeviceType == DeviceConnection.DevicesType.VTLInbio260)
                        {
                            devC.StartRealTimeReads();
                        }
                    }

                    // A failed connection is logged and not retried here. Kimaldi UDP followers
                    // marked Connected above reach the else branch and get their
                    // last-communication time updated.
                    if (devC.Connected == false)
                    {
                        string msg = "Cannot connect to device : " + devC.Name + "!" + devC.LastErrorString;

                        AccessUtils.AccessUtils.Log.Error(msg);
                    }
                    else
                    {
                        this.UpdateDeviceLastCommunication(devC.IdDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are added with +=, so calling this twice for the same device subscribes each
        /// handler twice. The switch uses the table-derived type, so any type without a case falls
        /// to default.
        /// </summary>
        private void RegisterEvents(DeviceConnection _device, Devices.DeviceType devType)
        {
            AccessUtils.AccessUtils.Log.Debug("Going to register events for device : " + _device.Name + " devtype : " + _device.DeviceType);
            switch (devType)
            {

                case Devices.DeviceType.ControlLippQuick:
                case Devices.DeviceType.ControlPerfilTag:
                    // LippQuick and PerfilTag devices get one ReadedTagsManager each. A second
                    // call for the same id throws, because Hashtable.Add rejects a duplicate key.
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);

                    _device.onReceiveNewMembersCumulativeListActiveTag += new ActiveCumulativeListNewRecievedEventHandler(_device_onReceiveNewMembersCumulativeListActiveTag);

                    // Normally already created by the constructor. This covers the table being
                    // null when called some other way.
                    if (_deviceReadedTagManag == null)
                        _deviceReadedTagManag = new Hashtable();

                    _deviceReadedTagManag.Add(_device.IdDevice, new ReadedTagsManager(_device, _acTrack));
                    ((ReadedTagsManager)_deviceReadedTagManag[_device.IdDevice]).StartManager();

                    // These three lambdas mostly log tag numbers. Only the two cumulative-list
                    // handlers update the last-communication time, using the device id carried in
                    // the event args.
                    _device.onReceiveNewActiveTag += new ActiveTagReceivedEventHandler((sender, args) =>
                        AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewActiveTag -- Tag: " + args.Number));

                    _device.onReceiveNewCumulativeListActiveTag += new ActiveTagCumulativeListReceivedEventHandler((sender, args) =>
                    {
                        UpdateDeviceLastCommunication(args.IdDevice);
                        foreach (DictionaryEntry entry in args.CumulativeList)
                        {
                            AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveNewCumulativeListActiveTag -- Tag: " + entry.Key);
                        }
                    });

                    _device.onReceiveUpdatesMembersCumulativeListActiveTag += new ActiveCumulativeListUpdateRecievedEventHandler((sender, args) =>
                    {
                        UpdateDeviceLastCommunication(args.IdDevice);
                        foreach (DictionaryEntry entry in args.UpdateMemberscumulativeList)
                        {
                            AccessUtils.AccessUtils.Log.Debug("-- Test onReceiveUpdatesMembersCumulativeListActiveTag -- Tag: " + entry.Key);
                        }
                    });
                    break;

                case Devices.DeviceType.ControlNetKimaldi:
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);

                    _device.OnVerifyCardKimaldi += new CardVerifyKimaldiEventHandler(_device_OnCardVerifyKimaldi);
                    _device.OnKimaldiButtonClick += new CardVerifyKimaldiButtonClickEventHandler(_device_OnKimaldiButtonClick);
                    // The digital-input handler is subscribed only for devices the table marks as
                    // parking lot controllers.
                    if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, _device.IdDevice) == true)
                    {
                        _device.OnKimaldiDigitalInput += new KimaldiOnDigitalInputEventHandler(_device_OnKimaldiDigitalInput);
                    }
                    break;

                // Card devices get key events but no door status handler.
                case Devices.DeviceType.ControlCardKimaldi:
                    //dispara um evento a cada validação de cartão feita com sucesso
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);
                    _device.OnVerifyCardKimaldi += new CardVerifyKimaldiEventHandler(_device_OnCardVerifyKimaldi);
                    _device.OnKimaldiKey += new KimaldiOnKeyEventHandler(_device_OnKimaldiKey);
                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    break;

                // These types report door status changes as well as user verification.
                case Devices.DeviceType.BrimeNoElis4000:
                case Devices.DeviceType.ControlControlId:
                case Devices.DeviceType.ControlApollo:
                case Devices.DeviceType.RepBrimeNo:
                case Devices.DeviceType.ControlGaroa:
                case Devices.DeviceType.ControlBrimeNoInner:
                    _device.OnDoorStatusChanged += new DoorStatusHandler(_device_DoorStatusHandler);
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    break;

                case Devices.DeviceType.ControlNT885S:
                case Devices.DeviceType.ControlInbio:
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    _device.OnInbioEventTrigger += new InbioEventTriggerHandler(_device_OnInbioEventTrigger);

                    // The first qualifying device creates the timer only if it has gate rows.
                    // Example: if the first Inbio has no gates and the second has one, the second
                    // creates it. Every device after that finds it non-null.
                    if (timerTagInbioSchedule == null)
                    {
                        AccessLogic.AccessEntities.Gates objGate = new Gates();
                        DataTable dtGate = objGate.GetGatesDetailsByDevice(_device.IdDevice);
                        if (dtGate != null && dtGate.Rows.Count > 0)
                        {
                            TimerCallback tcbTagInbioSchedule = new TimerCallback(_device_OnInbioReaderSchedule);
                            //A cada 30s Inicia o Angendador para Leitura das Tags Inbio.
                            timerTagInbioSchedule = new System.Threading.Timer(tcbTagInbioSchedule, null, 5000, 30000);
                        }

                    }

                    break;



                // UHF readers get only tag and schedule handlers, with no connect, disconnect or
                // error handlers.
                case Devices.DeviceType.RFIDSDK_UHF_SLR:
                    _device.OnTagUHFReceived += new TagUHFReceivedHandler(_device_OnTagUHFReceived);
                    _device.OnUHFReaderSchedule += new UHFReaderScheduleHandler(_device_OnUHFReaderSchedule);

                    break;

                case Devices.DeviceType.ControlBioSupremaSetPointer:
                case Devices.DeviceType.ControlBioSuprema:
                case Devices.DeviceType.ControlFaceSuprema:
                case Devices.DeviceType.ControlCardSupremaOSDP:
                case Devices.DeviceType.ControlFingerAndCardSupremaWiegand:
                case Devices.DeviceType.ControlFingerOrCardSupremaWiegand:
                case Devices.DeviceType.DP_1000_30B:
                case Devices.DeviceType.DP_1000_100B:
                case Devices.DeviceType.DP_1000_100PB:
                case Devices.DeviceType.DP_1000_200PB:
                    #region Suprema
                    // If _supremaServer is null for this device, the attempt is made again for the
                    // next Suprema-family device, until one succeeds.
                    if (!supremaEvent && _device._supremaServer != null)
                    {
                        _device._supremaServer.OnLogEvent += new SupremaServer.LogEventHandler(_device_OnLogEvent);
                        supremaEvent = true;
                    }
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);
                    #endregion
                    break;

                // The camera subscribes only user verification.
                case Devices.DeviceType.DynamicImageRecognitionCamera:
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    break;

                case Devices.DeviceType.ControlAnviz:
                    _device.OnVerifyUserAnviz += new UserVerifyAnvizEventHandler(_device_OnVerifyUserAnviz);
                    break;

                case Devices.DeviceType.ControlVirdi:
                    // Virdi devices report through their _virdiServer log event and subscribe no
                    // connection handlers.
                    _device._virdiServer.OnLogEvent += new VirdiServer.LogEventHandler(_device_OnLogEventVirdi);
                    break;

                // VTL and ZK readers report plates and people counts. They share the Inbio timer
                // and follow the same gate-row rule.
                case Devices.DeviceType.VTLInbio260:
                case Devices.DeviceType.READER_ZK_TECO:
                    _device.OnLprPlateReceived += new LprPlateReceivedHandler(_device_OnLprPlateReceived);
                    _device.OnCountPeopleReceived += new CountPeopleReceivedHandler(_device_OnCountPeopleReceived);

                    if (timerTagInbioSchedule == null)
                    {
                        AccessLogic.AccessEntities.Gates objGate = new Gates();
                        DataTable dtGate = objGate.GetGatesDetailsByDevice(_device.IdDevice);
                        if (dtGate != null && dtGate.Rows.Count > 0)
                        {
                            TimerCallback tcbTagInbioSchedule = new TimerCallback(_device_OnInbioReaderSchedule);

                            //A cada 30s Inicia o Angendador para Leitura das Tags Inbio.
                            timerTagInbioSchedule = new System.Threading.Timer(tcbTagInbioSchedule, null, 5000, 30000);
                        }

                    }
                    break;


                // Any other type gets the standard set: user verification, connection error,
                // connect and disconnect.
                default:
                    _device.OnVerifyUser += new UserVerifyEventHandler(_device_OnVerifyUser);
                    _device.OnErrorConnectingDevice += new ConnectDeviceEventHandler(_device_OnErrorConnectingDevice);

                    _device.OnConnect += new ConnectDevice(_device_OnConnect);
                    _device.OnDisconnect += new DisconnectDevice(_device_OnDisconnect);

                    break;


            }
        }
        #endregion
    }
}
