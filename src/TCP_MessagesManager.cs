/*
 * Runs a TCP server for the access-control client application and turns each received byte message
 * into work on terminal devices, with replies written back on the socket of the client that sent
 * it. Raw bytes are classified by type: command messages are decoded and routed by command type to
 * a DeviceManager call, and user batches are written to their devices one row at a time. The
 * server starts listening in the constructor, but the DeviceManager arrives later through a setter
 * and must be set before commands come in. A shared table records which client owns each device;
 * it is filled on a successful ownership check, emptied by IP on disconnect, and cleared on
 * request. Multi-part replies are streamed one message per item with short sleeps between sends
 * and end with a message flagged as the last one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TCP_Messages;
using NetworkServerComunication;
using System.Data;
using System.Net;
using DeviceConnections;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessUtils;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using AccessLogic.AccessEntities;


namespace AccessTrackControlManager
{
    /// <summary>
    /// Bridges the network server and the device layer: it owns the TCPServer instance, handles its
    /// events, and answers each request on the requesting client's socket.
    /// </summary>
    public class TCP_MessagesManager
    {
        #region Private Members

        /// <summary>
        /// objeto que gere o servidor que recebe os comandos da aplicação de controlo de acesso.
        /// </summary>
        private TCPServer _tcpServer;

        /// <summary>
        /// Set only through the DeviceManager property and null until then; almost every command
        /// branch calls into it, and SendStatusDevice is the only method that checks for null
        /// first.
        /// </summary>
        private DeviceManager _deviceManager;

        /// <summary>
        /// porto em que o servidor está a receber conexões.
        /// </summary>
        private int _tcpPort;

        /// <summary>
        /// Maps a device ID string to a MessageAdministrator holding the owning client's state
        /// object, the command type that claimed the device and the time of the claim.
        /// CanCommandDevice, the disconnect handler and the release paths lock on this object.
        /// </summary>
        private Hashtable _deviceOwners;

        #endregion

        private AccessControlManager _acm;

        #region Public Methods

        /// <summary>
        /// Listening starts before the constructor returns. A failure to listen is logged inside
        /// StartTCPServer and not thrown, so the object is still built, with no active listener, if
        /// the port cannot be opened.
        /// </summary>
        public TCP_MessagesManager(int tcpPort, AccessControlManager acm)
        {
            _acm = acm;
            _tcpPort = tcpPort;
            // The ownership table is created before the server starts, because incoming data can
            // reach CanCommandDevice as soon as the server listens.
            _deviceOwners = new Hashtable();
            StartTCPServer();
        }

        

        #endregion

        #region "Private methods"


        /// <summary>
        /// Builds a new TCPServer each time it runs, both at construction and on restart after an
        /// error, and replaces the previous instance in _tcpServer. If Listen throws, the exception
        /// is only logged and _tcpServer keeps the new, non-listening instance.
        /// </summary>
        private void StartTCPServer()
        {
            _tcpServer = new TCPServer();
            // Handlers are attached to the new instance before Listen, so events raised once
            // listening begins already have their handlers.
            registerEventsTCP();

            try
            {
                _tcpServer.CanListen = true;
                _tcpServer.Port = _tcpPort;
                _tcpServer.Listen();
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Error("StartTCPServer: não foi possível escutar no porto " + _tcpPort, e);
            }
        }

        

        /// <summary>
        /// Para o servidor.
        /// </summary>
        public void StopTCPServer()
        {
            // CanListen is cleared before Stop, in the same order the error handler uses before
            // restarting.
            _tcpServer.CanListen = false;
            _tcpServer.Stop();
        }

        /// <summary>
        /// Regista os métodos para os acontecimentos do servidor
        /// </summary>
        private void registerEventsTCP()
        {
            _tcpServer.OnDataReceived += new TCPServer.OnDataReceivedDelegate(tcpServer_OnDataReceived);
            _tcpServer.OnError += new TCPServer.OnErrorDelegate(tcpServer_OnError);
            _tcpServer.OnConnect += new TCPServer.OnConnectDelegate(tcpServer_OnConnect);
            _tcpServer.OnDisconnect += new TCPServer.OnDisconnectDelegate(_tcpServer_OnDisconnect);
        }

        /// <summary>
        /// Envia uma mensagem para todos os clientes ligados ao servidor TCP
        /// </summary>
        /// <param name="message">mensagem a difundur</param>
        public void BroadCastMessage(byte[] message)
        {
            // A null message is logged at debug level and dropped, so Broadcast is never given
            // null.
            if (message == null)
            {
                AccessUtils.AccessUtils.Log.Debug("BroadCastMessage: message is NULL!");
                return;
            }

            // Sends the same bytes to every client the server currently holds.
            _tcpServer.Broadcast(message);
        }

        /// <summary>
        /// Acontecimento do servidor onde ocorreu um erro.
        /// Reinicia o servidor se ocorrer um erro.
        /// </summary>
        /// <param name="Sender">objecto com o remoter votou e o acontecimento</param>
        /// <param name="Exception">objecto com o erro que provocou o acontecimento.</param>
        private void tcpServer_OnError(object Sender, Exception Exception)
        {
            // Every error causes a stop and a fresh start through StartTCPServer, which creates a
            // new server object with its own handlers. The ownership table is not touched here, so
            // device claims survive the restart.
            _tcpServer.CanListen = false;
            _tcpServer.Stop();
            StartTCPServer();
        }

        /// <summary>
        /// Acontecimeto de que existe um cliente ligado ao servidor.
        /// </summary>
        /// <param name="Sender"> objecto que gerou o oacontecimento.</param>
        /// <param name="Client"> objcto com informação do cliente ligado ao servidor.</param>
        private void tcpServer_OnConnect(object Sender, EndPoint Client)
        {
            // Turns listening back on after each accepted connection.
            _tcpServer.CanListen = true;
        }

        /// <summary>
        /// Acontecimento de que existem dados recebido pelo o servidor.
        /// </summary>
        /// <param name="Sender">Objecto que gerou o evento.</param>
        /// <param name="Data">Objecto com a informção a descodificar.</param>
        /// <param name="Client">Objecto com a informação do cliente que enviou a mesagem a processar.</param>
        private void tcpServer_OnDataReceived(object sender, byte[] data, TCPServer.StateObject clientState)
        {
            // Processing runs on whatever thread TCPServer raises this event on.
            processDataReceived(data, clientState);
        }

        /// <summary>
        /// Handles the two recognised message types, CMD and SEND_USER. Any other type falls
        /// through both branches with no reply. Exceptions not caught further in are logged by the
        /// outer catch, and the client then gets no response.
        /// </summary>
        private void processDataReceived(byte[] data, TCPServer.StateObject clientState)
        {
            AccessUtils.AccessUtils.Log.Debug("tcpServer_OnDataReceived: Start!");
            try
            {


                MessageType_CS mType = new MessageType_CS();
                // The message type is read from the raw bytes before any decoding, and that type
                // decides which message class decodes the rest.
                MessagesTypes_CS messageType = mType.GetMessageType(data);

                AccessUtils.AccessUtils.Log.Debug("mType: " + messageType);

                if (messageType == MessagesTypes_CS.CMD)
                {
                    AccessUtils.AccessUtils.Log.Debug("CommandMessage");
                    CommandMessage_CS cmdMessage = new CommandMessage_CS();

                    try
                    {
                        // Errors raised while a command is carried out are caught here, so the
                        // Dispose calls that follow still run for a failing command.
                        ParseCommandMessage(cmdMessage.GetObjectFromBytes(data), clientState);
                    }
                    catch (Exception e)
                    {
                        AccessUtils.AccessUtils.Log.Error("Error in ParseCommandMessage!", e);
                    }

                    mType.Dispose();
                    cmdMessage.Dispose();
                }
                else if (messageType == MessagesTypes_CS.SEND_USER)
                {
                    AccessUtils.AccessUtils.Log.Debug("SendUsersMessage");

                    SendUsersMessage_CS mSendUsers = new SendUsersMessage_CS();

                    // The instance is replaced by the decoded object, and its Users table holds
                    // one row per user to write.
                    mSendUsers = mSendUsers.GetObjectFromBytes(data);

                    // A batch with no user table ends here with no reply at all, not even the
                    // finishing message sent after the loop.
                    if (mSendUsers.Users == null) return;

                    // Each row is handled on its own. A conversion or device error in one row is
                    // logged by the inner catch, that row gets no reply, and the loop goes on to
                    // the next row.
                    for (int i = 0; i < mSendUsers.Users.Rows.Count; i++)
                    {

                        try
                        {
                            // Column names must match the sender's table exactly, including the
                            // column spelled "previlege" below.
                            string deviceID = mSendUsers.Users.Rows[i]["deviceId"].ToString();
                            int enrollNumber = Convert.ToInt32(mSendUsers.Users.Rows[i]["enrollNumber"]);
                            bool hasPassword = Convert.ToBoolean(mSendUsers.Users.Rows[i]["hasPassword"]);
                            bool hasCard = Convert.ToBoolean(mSendUsers.Users.Rows[i]["hasCard"]);
                            bool hasFingerPrint = Convert.ToBoolean(mSendUsers.Users.Rows[i]["hasFingerPrint"]);
                            bool hasFace = Convert.ToBoolean(mSendUsers.Users.Rows[i]["hasFace"]);
                            bool hasAccess = Convert.ToBoolean(mSendUsers.Users.Rows[i]["hasAccess"]);
                            int privilige = Convert.ToInt32(mSendUsers.Users.Rows[i]["previlege"]);
                            int doorsInBio = Convert.ToInt32(mSendUsers.Users.Rows[i]["doorsInBio"]);

                            // The palm flag is always false for users written through this path.
                            bool hasPalm = false;

                            // Rows with enroll number 0 are skipped with no reply and no sleep.
                            if (enrollNumber != 0)
                            {
                                bool sendDevice = false;

                                // Rows with privilege value 99 go to SetVisitorDevice, and every
                                // other value goes to SetUserDevice. Both take the same arguments
                                // and return whether the write worked.
                                if (privilige == 99)
                                {
                                    sendDevice = _deviceManager.SetVisitorDevice(deviceID, enrollNumber, hasPassword, hasCard, hasFingerPrint, hasFace, hasAccess, privilige, doorsInBio, hasPalm);
                                }
                                else
                                {
                                    sendDevice = _deviceManager.SetUserDevice(deviceID, enrollNumber, hasPassword, hasCard, hasFingerPrint, hasFace, hasAccess, privilige, doorsInBio, hasPalm);
                                }

                                if (sendDevice)
                                {
                                    // The third argument carries the write result: true here and
                                    // false in the else branch. The fourth is false for every
                                    // per-user reply and true only on the closing message after
                                    // the loop.
                                    UserSavedInTerminal_SC mUserAdded = new UserSavedInTerminal_SC(deviceID, enrollNumber, true, false);
                                    _tcpServer.Send(clientState.Socket, mUserAdded.GetByteListFromObject());
                                    AccessUtils.AccessUtils.Log.Debug("SEND SUCESS MESSAGE: " + enrollNumber);
                                    System.Threading.Thread.Sleep(10);
                                }
                                else
                                {
                                    UserSavedInTerminal_SC mUserAdded = new UserSavedInTerminal_SC(deviceID, enrollNumber, false, false);
                                    _tcpServer.Send(clientState.Socket, mUserAdded.GetByteListFromObject());
                                    AccessUtils.AccessUtils.Log.Debug("SEND ERROR MESSAGE: " + enrollNumber);
                                    System.Threading.Thread.Sleep(10);
                                }

                                // With the sleep inside each branch, every written row costs about
                                // 20 ms of sleeping. For example, a batch of 100 users spends at
                                // least 2 s asleep before the closing message goes out.
                                System.Threading.Thread.Sleep(10);
                            }
                        }
                        catch (Exception e)
                        {
                            AccessUtils.AccessUtils.Log.Error("Error send user to device!", e);
                        }
                    }

                    // The closing message has device "0", enroll 0 and both flags true. It is sent
                    // after the loop even when every row failed or was skipped, so the client
                    // always sees the end of a batch once a table was received.
                    UserSavedInTerminal_SC mUserAddedFinish = new UserSavedInTerminal_SC("0", 0, true, true);
                    _tcpServer.Send(clientState.Socket, mUserAddedFinish.GetByteListFromObject());
                    System.Threading.Thread.Sleep(10);

                    mType.Dispose();
                    mSendUsers.Dispose();
                }
            }
            catch (Exception e1)
            {
                
                // The text is logged first and then the full exception with its stack.
                AccessUtils.AccessUtils.Log.Error("tcpServer_OnDataReceived: " + e1.Message);
                AccessUtils.AccessUtils.Log.Error("tcpServer_OnDataReceived: ", e1);
            }
        }

        /// <summary>
        /// Clears every device claim whose owner's endpoint address matches the disconnecting
        /// client's address, so those devices can be claimed again by another client.
        /// </summary>
        void _tcpServer_OnDisconnect(object Sender, IPEndPoint Client)
        {
            // Keys are gathered in a list first and removed in a second loop, because removing
            // from a Hashtable while enumerating its Keys would throw InvalidOperationException.
            ArrayList keyToRemove = new ArrayList();

            keyToRemove.Clear();

            // each client's commands take devices on its own thread
            lock (_deviceOwners)
            {
                foreach (object k in _deviceOwners.Keys)
                {
                    // Keys are always device ID strings, as CanCommandDevice writes them.
                    string devID = (string)k;

                    MessageAdministrator mAdm = (MessageAdministrator)_deviceOwners[devID];

                    TCPServer.StateObject adminUser = mAdm.adminUser;

                    // The stored state object's EndPoint is cast to IPEndPoint to compare its
                    // Address with the disconnecting client's Address.
                    if (((IPEndPoint)adminUser.EndPoint).Address == Client.Address)
                    {
                        keyToRemove.Add(devID);
                    }
                }

                foreach (object o in keyToRemove)
                {
                    string devID = (string)o;
                    _deviceOwners.Remove(devID);
                }
            }
        }

        /// <summary>
        /// Routes one decoded command by CommandType through an if/else chain. Parameters come
        /// packed in a single string split on ';' or '|' depending on the command, and a missing
        /// field or a non-numeric number throws, which the caller catches and logs, leaving the
        /// client without a reply. Only GET_MOVIMENTS_OFFLINE, GET_USERS, CONNECT_DEVICE,
        /// DISCONNECT_DEVICE and GRANT_ACCESS check device ownership; the other commands call the
        /// DeviceManager directly.
        /// </summary>
        private void ParseCommandMessage(CommandMessage_CS cmdMessage, TCPServer.StateObject client)
        {
            AccessUtils.AccessUtils.Log.Debug("ParseCommandMessage: " + cmdMessage.CommandType);

            string strResult;
            bool boolResult;
            string devID;

            //********** GET OFFLINE MOVIMENTS *****************
            if (cmdMessage.CommandType == CommandType.GET_MOVIMENTS_OFFLINE)
            {
                // The whole parameter is the device ID.
                devID = cmdMessage.Parameter.ToString();

                // A passing check also claims or renews the device for this client.
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    DataTable dt = _deviceManager.GetMovimentsOffLineDevice(devID);

                    //SE currVerified.tblMoviments.Rows.Count == 0 DEVE-SE ENVIAR UMA VEZ MOVIMENTO VAZIO
                    if (dt == null)
                    {
                        // A null result is replaced by an empty table with the columns
                        // SendOffLineMoviments reads, so the client still receives the closing
                        // movement marker.
                        AccessUtils.AccessUtils.Log.Debug("dt IS NULL ");
                        dt = new DataTable();
                        dt.Columns.Add("dwEnrollNumber", typeof(string));
                        dt.Columns.Add("dwVerifyMode", typeof(int));
                        dt.Columns.Add("dwInOUTMode", typeof(int));
                        dt.Columns.Add("dwWorkCode", typeof(string));
                        dt.Columns.Add("dwDate", typeof(DateTime));
                        dt.Columns.Add("doorID", typeof(string));
                        dt.Columns.Add("tnaEvent", typeof(string));
                        dt.Columns.Add("eventType", typeof(string));
                        
                        SendOffLineMoviments(dt, client);
                    }
                    else
                    {
                        AccessUtils.AccessUtils.Log.Debug("dt: " + dt.Rows.Count);
                        SendOffLineMoviments(dt, client);
                    }
                }
                else
                {
                    AccessUtils.AccessUtils.Log.Debug("Cannot command device");

                    // A client that does not own the device gets the same empty table. It receives
                    // only the closing marker, which looks the same as a device with no stored
                    // movements.
                    DataTable dt = new DataTable();
                    dt.Columns.Add("dwEnrollNumber", typeof(string));
                    dt.Columns.Add("dwVerifyMode", typeof(int));
                    dt.Columns.Add("dwInOUTMode", typeof(int));
                    dt.Columns.Add("dwWorkCode", typeof(string));
                    dt.Columns.Add("dwDate", typeof(DateTime));
                    dt.Columns.Add("doorID", typeof(string));
                    dt.Columns.Add("tnaEvent", typeof(string));
                    dt.Columns.Add("eventType", typeof(string));
                    
                    SendOffLineMoviments(dt, client);
                }
            }

            //********* DELETE ADMIN
            else if (cmdMessage.CommandType == CommandType.DELETE_ADMIN)
            {
                // The whole parameter is passed to DeleteAdmin as the enroll number. No ownership
                // check is made, and a reply is always sent with the result in its second
                // argument.
                string enrollNumberStr = cmdMessage.Parameter;

                    boolResult = _deviceManager.DeleteAdmin(enrollNumberStr, out strResult);
                    if (boolResult)
                    {
                        AdminDeletedFromTerminal_SC mResp = new AdminDeletedFromTerminal_SC(enrollNumberStr, true, true);
                        _tcpServer.Send(client.Socket, mResp.GetByteListFromObject());
                    }
                    else
                    {
                        AdminDeletedFromTerminal_SC mResp = new AdminDeletedFromTerminal_SC(enrollNumberStr, false, true);
                        _tcpServer.Send(client.Socket, mResp.GetByteListFromObject());
                    }


                // Waits 100 ms after the reply, whatever the result.
                System.Threading.Thread.Sleep(100);
            }


            //********* DELETE USERS *****************
            else if (cmdMessage.CommandType == CommandType.DELETE_USERS)
            {
                    //deviceID;enrollNumber
                    string[] parameters = cmdMessage.Parameter.Split(';');
                    // The format is "deviceID;enrollNumber". For example, "5;1203" gives devID "5"
                    // and enrollNumber 1203. A missing second field or a non-numeric value throws
                    // before any device call.
                    devID = parameters[0];
                    int enrollNumber = Convert.ToInt32(parameters[1]);

                    // Enroll number 0 sends no reply and skips the sleep.
                    if (enrollNumber != 0)
                    {
                        AccessUtils.AccessUtils.Log.Debug("DeleteUsers: deviceID: " + devID + ", enrollNumber: " + enrollNumber);

                        boolResult = _deviceManager.DeleteUsers(devID, enrollNumber, out strResult);
                        if (boolResult)
                        {
                            UserDeletedFromTerminal_SC mUserDeleted = new UserDeletedFromTerminal_SC(devID, enrollNumber, true, true);
                            _tcpServer.Send(client.Socket, mUserDeleted.GetByteListFromObject());
                        }
                        else
                        {
                            UserDeletedFromTerminal_SC mUserDeleted = new UserDeletedFromTerminal_SC(devID, enrollNumber, false, true);
                            _tcpServer.Send(client.Socket, mUserDeleted.GetByteListFromObject());
                        }

                        System.Threading.Thread.Sleep(100);
                    }
            }


            //***** START ENROLL ******
            else if (cmdMessage.CommandType == CommandType.START_ENROLL)
            {
                devID = cmdMessage.Parameter.ToString();
                // When StartEnroll returns null, a zero-filled 768-byte buffer is sent in its
                // place, so the client always gets an enroll reply.
                byte[] template = _deviceManager.StartEnroll(devID);
                if (template == null)
                {
                    template = new byte[768];
                }
                UserEnrollInTerminal_SC mResp = new UserEnrollInTerminal_SC(template);
                _tcpServer.Send(client.Socket, mResp.GetByteListFromObject());
                System.Threading.Thread.Sleep(10);
            }
            //******* COMMAND READ CARD **********
            else if (cmdMessage.CommandType == CommandType.READ_CARD)
            {
                devID = cmdMessage.Parameter.ToString();
                // The ReadCard result goes straight into the reply, with no ownership check.
                ReadCardInTerminal_SC mResp = new ReadCardInTerminal_SC(_deviceManager.ReadCard(devID));
                _tcpServer.Send(client.Socket, mResp.GetByteListFromObject());
                System.Threading.Thread.Sleep(10);
            }

            //******* GET USERS ************
            else if (cmdMessage.CommandType == CommandType.GET_USERS)//
            {
                string[] parameters = cmdMessage.Parameter.Split(';');
                devID = parameters[0];
                // For example, "7;150" gives device "7" and passes 150 to GetUsersOnDevice.
                int lastUserOnServer = Convert.ToInt32(parameters[1]); //ultimo user enviado para o servidor;

                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    AccessUtils.AccessUtils.Log.Debug("if (CanCommandDevice(devID, client, cmdMessage.CommandType)) ");
                    DataTable usersOnTerminal = _deviceManager.GetUsersOnDevice(devID, lastUserOnServer, out boolResult);
                    // A null user table is replaced by the table from
                    // GenerateUserInformationTable, so SendUsersOnTerminal always gets a table and
                    // still sends its placeholder reply.
                    if (usersOnTerminal == null)
                        usersOnTerminal = AccessUtils.AccessUtils.GenerateUserInformationTable();

                    // The device type for encoding each reply is looked up in DeviceList by the
                    // same ID.
                    SendUsersOnTerminal(usersOnTerminal, client, ((DeviceConnection)_deviceManager.DeviceList[devID]).DeviceType);
                }
                else
                {
                    AccessUtils.AccessUtils.Log.Debug("Cannot command device");

                    // The columns are added in the same order as the positional placeholder row
                    // that SendUsersOnTerminal adds to an empty table. Because this table is
                    // empty, the client receives only that placeholder, flagged as the last user.
                    DataTable dt = new DataTable();
                    dt.Columns.Add("dwEnrollNumber", typeof(string));
                    dt.Columns.Add("name", typeof(string));
                    dt.Columns.Add("password", typeof(string));
                    dt.Columns.Add("privilege", typeof(int));
                    dt.Columns.Add("enabled", typeof(bool));
                    dt.Columns.Add("card", typeof(string));
                    dt.Columns.Add("fingers", typeof(DataTable));
                    dt.Columns.Add("hasAccess", typeof(bool));
                    dt.Columns.Add("customID", typeof(int));
                    dt.Columns.Add("faces", typeof(DataTable));
                    SendUsersOnTerminal(dt, client, ((DeviceConnection)_deviceManager.DeviceList[devID]).DeviceType);
                }
            }
            //********** ONLINE MOVIMENTS ***********
            else if (cmdMessage.CommandType == CommandType.GET_ONLINE_MOVIMENTS)
            {
                // Online movements are ignored, and no reply is sent.
                return;
            }

            //********* CONNECT DEVICE ***********
            else if (cmdMessage.CommandType == CommandType.CONNECT_DEVICE)
            {
                devID = cmdMessage.Parameter.ToString();
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    // Only owners reach the device call, and the client gets no reply either way.
                    _deviceManager.ConnectDevice(devID, true);
                }
            }

            //********** DISCONNECT DEVICE **********
            else if (cmdMessage.CommandType == CommandType.DISCONNECT_DEVICE)
            {
                devID = cmdMessage.Parameter.ToString();
                if (CanCommandDevice(devID, client, cmdMessage.CommandType))
                {
                    // The result text is discarded, and no reply is sent.
                    _deviceManager.DisconnectDevice(devID, out strResult);
                }

            }

            //********** RELEASE ALL DEVICE FROM TCPSERVER ************
            else if (cmdMessage.CommandType == CommandType.RELEASE_ALL_DEVICES)
            {
                // Clears every claim for all clients, not just the sender's. This is the same
                // operation as the public ReleaseAllDevices.
                lock (_deviceOwners) _deviceOwners.Clear();
            }

            //********** GRANT ACCESS DEVICE *************
            else if (cmdMessage.CommandType == CommandType.GRANT_ACCESS)
            {
                // The format is "deviceID|doorID". For example, "3|2" opens door 2 on device "3".
                // Fewer than two fields returns silently, while a non-numeric door throws.
                string[] parameters = cmdMessage.Parameter.Split('|');
                if (parameters.Length < 2)
                    return;

                string idDevice = parameters[0];
                int doorID = Convert.ToInt32(parameters[1]);

                if (CanCommandDevice(idDevice, client, cmdMessage.CommandType))
                {
                    _deviceManager.GrantAccessDevice(idDevice, doorID);
                }
            }

            //********* READ STATUS DEVICE ***************
            else if (cmdMessage.CommandType == CommandType.READ_STATUS)
            {
                // Status is read without an ownership check.
                SendStatusDevice(cmdMessage.Parameter.ToString(), client);
            }

            //********* SET ACCESS TIME ********
            else if (cmdMessage.CommandType == CommandType.SET_ACCESS_TIME)
            {
                // The second field is the period text that DevicesSchedules.GetTimePeriods parses
                // into three start/end pairs. No ownership check is made and no reply is sent.
                string[] parameters = cmdMessage.Parameter.Split('|');
                if (parameters.Length < 2)
                    return;
                string idDevice = parameters[0];
                string AccessPeriods = parameters[1];

                DateTime firstTimeSlotStart;
                DateTime firstTimeSlotEnd;
                DateTime secondTimeSlotStart;
                DateTime secondTimeSlotEnd;
                DateTime thirdTimeSlotStart;
                DateTime thirdTimeSlotEnd;

                DevicesSchedules.GetTimePeriods(AccessPeriods,
                    out firstTimeSlotStart, out firstTimeSlotEnd, out secondTimeSlotStart, out secondTimeSlotEnd, out thirdTimeSlotStart, out thirdTimeSlotEnd);

                _deviceManager.SetAccessTime(idDevice, firstTimeSlotStart, firstTimeSlotEnd, secondTimeSlotStart, secondTimeSlotEnd, thirdTimeSlotStart, thirdTimeSlotEnd);
            }


            //******* SET DEVICE TIME **********
            else if (cmdMessage.CommandType == CommandType.SET_DEVICE_TIME)
            {
                devID = cmdMessage.Parameter.ToString();
                // The fixed text is sent only when SetDeviceTime succeeds, and a failure produces
                // no reply.
                strResult = "Relogio sincronizado com sucesso.";

                if (_deviceManager.SetDeviceTime(devID))
                {
                    ResponseAcknowledge_SC mResult = new ResponseAcknowledge_SC(devID, strResult);
                    _tcpServer.Send(client.Socket, mResult.GetByteListFromObject());
                    mResult.Dispose();
                }
            }

            //******* DELETE OFFLINE TRANSACTIONS/MOVIMENTS **********
            else if (cmdMessage.CommandType == CommandType.DELETE_MOVIMENTS)
            {
                devID = cmdMessage.Parameter.ToString();
                // DelLog's own result text is discarded. The acknowledgement carries the fixed
                // text and is sent only on success.
                string resultMessage = "Movimentos apagados com sucesso.";

                if (_deviceManager.DelLog(devID, out strResult))
                {
                    ResponseAcknowledge_SC mResult = new ResponseAcknowledge_SC(devID, resultMessage);
                    _tcpServer.Send(client.Socket, mResult.GetByteListFromObject());
                    mResult.Dispose();
                }
            }

            //******* SET DEVICE TIMEZONE **********
            else if (cmdMessage.CommandType == CommandType.SET_DEVICE_TIMEZONE)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string timezone = parameters[1];

                // The SetSchedule result is passed as the status message's third argument, so a
                // reply is sent for success and for failure.
                TimezoneStatus_SC mStatus = new TimezoneStatus_SC(devID, timezone, _deviceManager.SetSchedule(devID, timezone));
                _tcpServer.Send(client.Socket, mStatus.GetByteListFromObject());
                mStatus.Dispose();
            }

            //******* SET USERS TIMEZONE **********
            else if (cmdMessage.CommandType == CommandType.SET_USERS_TIMEZONE)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                string enrollNumber = parameters[0];
                string timezone = parameters[1];

                UserTimezoneStatus_SC mStatus = null;

                // SetUserSchedule returns the IDs of the devices to report. Each one gets a
                // message with the last flag false and then a 1 s pause, so three devices mean
                // about 3 s before the closing message with device "0" and the flag true.
                List<string> devIdList = _deviceManager.SetUserSchedule(enrollNumber, timezone);

                foreach (string devId in devIdList)
                {
                    devID = devId;
                    mStatus = new UserTimezoneStatus_SC(devID, enrollNumber, timezone, false);
                    _tcpServer.Send(client.Socket, mStatus.GetByteListFromObject());
                    mStatus.Dispose();

                    System.Threading.Thread.Sleep(1000);
                }

                //envia mensagem de sucesso.
                mStatus = new UserTimezoneStatus_SC("0", enrollNumber, timezone, true);
                _tcpServer.Send(client.Socket, mStatus.GetByteListFromObject());
                mStatus.Dispose();
            }

            //******** SET DEVICE TIMEZONE ID **********
            else if (cmdMessage.CommandType == CommandType.SET_DEVICE_TIMEZONE_ID)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string timezoneId = parameters[1];

                // An acknowledgement is always sent, and its text depends on the result.
                boolResult = _deviceManager.ChangeDeviceTimezone(devID, timezoneId);

                strResult = "";
                if (boolResult)
                    strResult = "Horário atribuído ao terminal com sucesso";
                else
                    strResult = "Não foi possível atribuir o horário ao terminal.";

                ResponseAcknowledge_SC mSucess = new ResponseAcknowledge_SC(devID, strResult);
                _tcpServer.Send(client.Socket, mSucess.GetByteListFromObject());
                mSucess.Dispose();
            }

            //******* SET INBIO PARAMETERS **********
            else if (cmdMessage.CommandType == CommandType.SET_INBIO_PARAMETERS)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string inbioParameters = parameters[1];
                // A third field of "0" still sends an acknowledgement, but with empty text. Any
                // other value gets the success or failure text.
                string sendResponse = parameters[2];

                boolResult = _deviceManager.ChangeInbioDeviceParameters(devID, inbioParameters);

                strResult = "";
                if (sendResponse != "0")
                {
                    if (boolResult)
                        strResult = "Dados alterados com sucesso";
                    else
                        strResult = "Não foi possível alterar dados";
                }

                ResponseAcknowledge_SC mSucess = new ResponseAcknowledge_SC(devID, strResult);
                _tcpServer.Send(client.Socket, mSucess.GetByteListFromObject());
                mSucess.Dispose();
            }

            else if (cmdMessage.CommandType == CommandType.SET_USER_INFO_CONFIG)
            {
                // The format is "device|enroll|password|facility|card|privilege|sendResponse",
                // seven fields split on '|', so no field may contain '|'. A missing field throws
                // before anything is done.
                string[] parameters = cmdMessage.Parameter.Split('|');

                devID = parameters[0];
                int enrollNumber = Convert.ToInt32(parameters[1]);
                string password = parameters[2];
                string facility = parameters[3];
                string card = parameters[4];
                string privilege = parameters[5];
                string sendResponse = parameters[6];

                // An empty facility field skips the device call, and no reply is sent.
                if (facility != "")
                {
                    strResult = "";

                    // The result text from AddInbioData is only logged. When a reply is wanted,
                    // fixed text replaces it, and with sendResponse "0" no reply is sent at all,
                    // unlike SET_INBIO_PARAMETERS, which sends empty text.
                    boolResult = _deviceManager.AddInbioData(devID, enrollNumber,
                        password, facility, card, privilege,
                        out strResult);

                    AccessUtils.AccessUtils.Log.Debug("result of set " + facility + "inbio data: " + boolResult + " strResult: " + strResult);

                    if (sendResponse != "0")
                    {
                        if (boolResult)
                            strResult = "Dados alterados com sucesso";
                        else
                            strResult = "Não foi possível alterar dados";

                        ResponseAcknowledge_SC mSucess = new ResponseAcknowledge_SC(devID, strResult);
                        _tcpServer.Send(client.Socket, mSucess.GetByteListFromObject());
                        mSucess.Dispose();
                    }
                }
            }

            //******* SET INBIO EVENTS **********
            else if (cmdMessage.CommandType == CommandType.SET_INBIO_EVENTS)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string inbioEvents = parameters[1];

                // An acknowledgement is always sent, with text chosen by the result.
                boolResult = _deviceManager.AddInbioDeviceEvents(devID, inbioEvents);

                strResult = "";
                if (boolResult)
                    strResult = "Evento enviado com sucesso";
                else
                    strResult = "Não foi possível sincronizar evento";

                ResponseAcknowledge_SC mSucess = new ResponseAcknowledge_SC(devID, strResult);
                _tcpServer.Send(client.Socket, mSucess.GetByteListFromObject());
                mSucess.Dispose();
            }
            //******* DELETE INBIO EVENTS **********
            else if (cmdMessage.CommandType == CommandType.DELETE_INBIO_EVENTS)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string inbioEvents = parameters[1];

                // The result and text are kept only in locals, and no reply is sent.
                boolResult = _deviceManager.DeleteInbioDeviceEvents(devID, inbioEvents, out strResult);
            }

            //***********SET MULTI CARD EVENTS*************
            else if (cmdMessage.CommandType == CommandType.SET_INBIO_MULTI_CARD)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];

                // Fields 1 to 7 are passed through in order, so eight fields are required. The
                // text returned here is overwritten just below with fixed wording.
                boolResult = _deviceManager.AddInbioMultiCard(devID, parameters[1], parameters[2],
                    parameters[3], parameters[4], parameters[5], parameters[6], parameters[7], out strResult);

                strResult = "";
                if (boolResult)
                    strResult = "Configuração enviada com sucesso";
                else
                    strResult = "Não foi possível sincronizar a configuração";

                ResponseAcknowledge_SC mSucess = new ResponseAcknowledge_SC(devID, strResult);
                _tcpServer.Send(client.Socket, mSucess.GetByteListFromObject());
                mSucess.Dispose();
            }
            else if (cmdMessage.CommandType == CommandType.DELETE_INBIO_MULTI_CARD)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string index = parameters[1];

                // The index is passed as text, and no reply is sent.
                boolResult = _deviceManager.DeleteInbioMultiCard(devID, index);
            }

            //******* READ SYSTEM INFO **********
            else if (cmdMessage.CommandType == CommandType.READ_SYSINFO)
            {
                devID = cmdMessage.Parameter.ToString();
                // The second constructor argument is 0 here and 1 in the READ_SYSCONFIG branch
                // below.
                ReadInfo_SC mResp = new ReadInfo_SC(_deviceManager.ReadSystemInfo(devID), 0);
                _tcpServer.Send(client.Socket, mResp.GetByteListFromObject());
                System.Threading.Thread.Sleep(10);
            }

            //******* READ SYSTEM CONFIG **********
            else if (cmdMessage.CommandType == CommandType.READ_SYSCONFIG)
            {
                devID = cmdMessage.Parameter.ToString();
                ReadInfo_SC mResp = new ReadInfo_SC(_deviceManager.ReadConfig(devID), 1);
                _tcpServer.Send(client.Socket, mResp.GetByteListFromObject());
                System.Threading.Thread.Sleep(10);
            }

            //******* SET SYSTEM INFO **********
            else if (cmdMessage.CommandType == CommandType.SET_SYSINFO)
            {
                string[] parameters = cmdMessage.Parameter.Split('|');
                devID = parameters[0];
                string sysInfo = parameters[1];

                // An acknowledgement is always sent, with text chosen by the result.
                boolResult = _deviceManager.SetSystemInfo(devID, sysInfo);

                strResult = "";
                if (boolResult)
                    strResult = "Configuração enviada com sucesso";
                else
                    strResult = "Não foi possível alterar a configuração!";

                ResponseAcknowledge_SC mSucess = new ResponseAcknowledge_SC(devID, strResult);
                _tcpServer.Send(client.Socket, mSucess.GetByteListFromObject());
                mSucess.Dispose();
            }
        }

        /// <summary>
        /// Replies with the device's connection state. If no DeviceManager has been set, nothing is
        /// sent.
        /// </summary>
        private void SendStatusDevice(string deviceID, TCPServer.StateObject client)
        {
            if (_deviceManager != null)
            {
                bool connected = _deviceManager.IsDeviceConnected(deviceID);
                StatusDevice_SC mStatus = new StatusDevice_SC(deviceID, connected);
                _tcpServer.Send(client.Socket, mStatus.GetByteListFromObject());
                mStatus.Dispose();
            }
        }

        /// <summary>
        /// A device is commanded by one client at a time: the first client to command it owns it
        /// until that client disconnects or the devices are released.
        /// </summary>
        private bool CanCommandDevice(string deviceID, TCPServer.StateObject adminUser, CommandType messageType)
        {
            lock (_deviceOwners)
            {
                // Ownership is compared by reference to the client's StateObject, not by address.
                // For example, if client A claims device "5", client B gets false until A
                // disconnects or the claims are cleared.
                if (_deviceOwners.ContainsKey(deviceID) && ((MessageAdministrator)_deviceOwners[deviceID]).adminUser != adminUser)
                    return false;

                // Each successful call overwrites the entry, which refreshes the stored command
                // type and timestamp even when the owner has not changed.
                _deviceOwners[deviceID] = BuidMessageAdmin(adminUser, messageType);
                return true;
            }
        }

        /// <summary>
        /// Removes a claim only when the caller owns it. When another client owns the device, or
        /// nobody does, the caller gets an ErrorDevice_SC with Error_FreeDevice, and false is
        /// returned.
        /// </summary>
        private bool CanRealeaseDevice(string deviceID, TCPServer.StateObject adminUser)
        {
            if (_deviceOwners.ContainsKey(deviceID))
            {
                MessageAdministrator mAdm = (MessageAdministrator)_deviceOwners[deviceID];
                if (adminUser == mAdm.adminUser)
                {
                    _deviceOwners.Remove(deviceID);
                    return true;
                }
                else
                {
                    ErrorDevice_SC mError = new ErrorDevice_SC(deviceID, ErrorsTray.Error_FreeDevice);
                    _tcpServer.Send(adminUser.Socket, mError.GetByteListFromObject());
                    mError.Dispose();
                    return false;
                }
            }
            else
            {
                ErrorDevice_SC mError = new ErrorDevice_SC(deviceID, ErrorsTray.Error_FreeDevice);
                _tcpServer.Send(adminUser.Socket, mError.GetByteListFromObject());
                mError.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Records the owner, the claiming command and the current local time.
        /// </summary>
        private MessageAdministrator BuidMessageAdmin(TCPServer.StateObject adminUser, CommandType messageType)
        {
            MessageAdministrator mAdm = new MessageAdministrator();
            mAdm.adminUser = adminUser;
            mAdm.messageType = messageType;
            mAdm.lastMessage = System.DateTime.Now;
            return mAdm;
        }

        /// <summary>
        /// Streams one OfflineMoviments_SC message per usable row and flags the message for the
        /// table's final row as the last one. If that flag was never sent, or an exception stops
        /// the loop, a closing marker with enroll -1 is sent instead, so the client always receives
        /// a last-movement message.
        /// </summary>
        private void SendOffLineMoviments(DataTable OfflineMoviments, TCPServer.StateObject adminUser)
        {
            // The counter is 1-based and counts every row, skipped or not. For example, with 3
            // rows only the third can be flagged last.
            int counter = 1;
            OfflineMoviments_SC mOffTrans = null;

            try
            {
                AccessUtils.AccessUtils.Log.Debug("SendOffLineMoviments: OfflineMoviments.Rows count: " + OfflineMoviments.Rows.Count);

                foreach (DataRow dr in OfflineMoviments.Rows)
                {
                    // Only enroll strings of at most nine characters are converted; any number of
                    // that length fits in Int32. Longer values are skipped with no message.
                    if (dr["dwEnrollNumber"].ToString().Length < 10)
                    {
                        int enrollNumber = Convert.ToInt32(dr["dwEnrollNumber"]);
                        int verifyMode = Convert.ToInt32(dr["dwVerifyMode"]);
                        int eventValue = Convert.ToInt32(dr["dwInOUTMode"]);
                        string workCode = dr["dwWorkCode"].ToString();

                        // The date is sent as text in "yyyy-MM-dd HH:mm:ss" form.
                        string data = Convert.ToDateTime(dr["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss");

                        string door = dr["doorID"].ToString();
                        string tnaEvent = dr["tnaEvent"].ToString();
                        string eventdescription = dr["eventType"].ToString();
                        bool lastMoviment;

                        if (counter == OfflineMoviments.Rows.Count)
                            lastMoviment = true;
                        else
                            lastMoviment = false;

                        mOffTrans = new OfflineMoviments_SC(enrollNumber, verifyMode, eventValue, workCode, data, lastMoviment, door, tnaEvent, eventdescription);

                        _tcpServer.Send(adminUser.Socket, mOffTrans.GetByteListFromObject());
                        // Each sent movement is followed by a 10 ms pause.
                        System.Threading.Thread.Sleep(10);
                    }

                    counter++;
                }

                // no movement was sent as the last one (no rows, or the last row was skipped)
                if (mOffTrans == null || !mOffTrans.LastMoviment)
                {
                    mOffTrans = new OfflineMoviments_SC(-1, 0, 0, "0", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");
                    _tcpServer.Send(adminUser.Socket, mOffTrans.GetByteListFromObject());
                }

            }
            catch (Exception err)
            {
                AccessUtils.AccessUtils.Log.Error("Error send offline moviments: " + err.Message, err);
                // The marker is sent even after part of the table was already sent, so the client
                // still sees an end to the stream.
                mOffTrans = new OfflineMoviments_SC(-1, 0, 0, "0", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), true, "-1", "-1", "-1");
                _tcpServer.Send(adminUser.Socket, mOffTrans.GetByteListFromObject());
            }
        }

        /// <summary>
        /// Streams one UsersOnTerminal_SC per row, encoded for the given device type, and flags the
        /// final row as the last user. Rows with no name go through the database lookups, and may
        /// be queued for deletion instead of sent, as below.
        /// </summary>
        private void SendUsersOnTerminal(DataTable UsersOnTerminal, TCPServer.StateObject adminUser, DeviceConnection.DevicesType devType)
        {
            int counter = 1;

            UsersOnTerminal_SC mUserOnTerminal = null;

            // The placeholder values are positional and must follow the table's column order:
            // enroll, name, password, privilege, enabled, card, fingers, hasAccess, customID,
            // faces. As the only row, it is flagged last.
            if (UsersOnTerminal.Rows.Count == 0)
                UsersOnTerminal.Rows.Add(new object[] { -1, string.Empty, "0", 1, false, string.Empty , new DataTable(), false, -1, new DataTable()});

            foreach (DataRow dr in UsersOnTerminal.Rows)
            {
                int enrollNumber = Convert.ToInt32(dr["dwEnrollNumber"]);
                string name = dr["name"].ToString();
                string password = dr["password"].ToString();
                int privilege = Convert.ToInt32(dr["privilege"]);
                bool enabled = Convert.ToBoolean(dr["enabled"]);
                string card = dr["card"].ToString();
                DataTable fingers = (DataTable)dr["fingers"];

                int rfidCustomID = 0;

                try
                {
                    // A conversion failure falls back to 0, the same default passed to the helper.
                    rfidCustomID = CommonMethods.ConvertToInt32(dr["customID"], 0);
                }
                catch
                {
                    rfidCustomID = 0;
                }

                bool lastUser;
                if (counter == UsersOnTerminal.Rows.Count)
                    lastUser = true;
                else
                    lastUser = false;

                DataTable faces = (DataTable)dr["faces"];

                // A faces table with no rows is swapped for a new DataTable with no columns.
                if (faces.Rows.Count == 0)
                {
                    faces = new DataTable();
                }


                

                try
                {
                    // A missing name is looked up first among employees and then among visitors by
                    // enroll number. A lookup error is logged and the name stays empty.
                    if (name == "")
                    {
                        Employees emp = new Employees();
                        DataTable dtEmp = emp.GetEmployeeFromNumber(enrollNumber, false);

                        if (dtEmp != null && dtEmp.Rows.Count > 0)
                        {
                            name = dtEmp.Rows[0]["name"].ToString();
                        }
                        else
                        {
                            Visitors visit = new Visitors();
                            DataTable dtVisit = visit.GetVisitorFromNumber(enrollNumber, false);

                            if (dtVisit != null && dtVisit.Rows.Count > 0)
                            {
                                name = dtVisit.Rows[0]["name"].ToString();
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    AccessUtils.AccessUtils.Log.Error("Error getting name of employee/visitor from database: " + err.Message, err);
                }

                AccessUtils.AccessUtils.Log.Debug("new UsersOnTerminal_SC(enrollNumber, name, password, privilege, enable, card, fingers, lastUser, rfidCustomID);");
                AccessUtils.AccessUtils.Log.Debug("enrollNumber: " + enrollNumber);
                AccessUtils.AccessUtils.Log.Debug("name: " + name);
                AccessUtils.AccessUtils.Log.Debug("password: " + (string.IsNullOrEmpty(password) ? "" : "***"));
                AccessUtils.AccessUtils.Log.Debug("privilege: " + privilege);
                AccessUtils.AccessUtils.Log.Debug("enable: " + enabled);
                AccessUtils.AccessUtils.Log.Debug("enable: " + enabled);
                AccessUtils.AccessUtils.Log.Debug("card: " + card);
                AccessUtils.AccessUtils.Log.Debug("fingers: " + fingers);
                AccessUtils.AccessUtils.Log.Debug("lastUser: " + lastUser);
                AccessUtils.AccessUtils.Log.Debug("rfidCustomID: " + rfidCustomID);

                // A missing FCP setting reads as false through Convert.ToBoolean, while text other
                // than true or false throws FormatException out of this method. When the name is
                // still empty and FCP is true, the user is queued for deletion and not sent. The
                // placeholder row with enroll -1 also takes this path.
                if (name == "" && Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["FCP"]))
                {
                    AccessUtils.AccessUtils.Log.Debug("FCP: Employees does not exists or is not enabled in database, delete from devices");
                    Employees emp = new Employees();
                    emp.AddEmployeesToDelete(enrollNumber);

                    // the client still needs the last-user message
                    if (lastUser)
                    {
                        // This marker matches the placeholder row but is flagged last, so the
                        // stream still ends for the client.
                        mUserOnTerminal = new UsersOnTerminal_SC(-1, string.Empty, "0", 1, false, string.Empty, new DataTable(), true, -1, new DataTable());
                        _tcpServer.Send(adminUser.Socket, mUserOnTerminal.GetByteListFromObject(devType));
                    }
                }
                else
                {
                    mUserOnTerminal = new UsersOnTerminal_SC(enrollNumber, name, password, privilege, enabled, card, fingers, lastUser, rfidCustomID, faces);
                    AccessUtils.AccessUtils.Log.Debug("user: " + mUserOnTerminal);
                    AccessUtils.AccessUtils.Log.Debug("adminUser.Socket: " + adminUser.Socket);
                    AccessUtils.AccessUtils.Log.Debug("devType: " + devType);
                    _tcpServer.Send(adminUser.Socket, mUserOnTerminal.GetByteListFromObject(devType));
                    AccessUtils.AccessUtils.Log.Debug("Send success");

                }
                
                // Every row, sent or not, costs 100 ms. For example, 200 users take at least 20 s.
                System.Threading.Thread.Sleep(100);

                counter++;
            }
        }

        #endregion


        /// <summary>
        /// Clears every device claim; this is the same operation as the RELEASE_ALL_DEVICES
        /// command.
        /// </summary>
        public void ReleaseAllDevices()
        {
            lock (_deviceOwners) _deviceOwners.Clear();
        }


        /// <summary>
        /// Write-only. It must be set before commands arrive, because the command branches use
        /// _deviceManager without checking for null.
        /// </summary>
        public DeviceManager DeviceManager { set { _deviceManager = value; } }
    }
}
