using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetworkServerComunication
{
    /// <summary>
    /// TCP server for the client applications. Every message, both ways, is framed as a 4-byte
    /// little-endian Int32 length followed by that many bytes. Clients are accepted and read on
    /// background threads; OnDataReceived is raised once per message, on the client's thread.
    /// </summary>
    public class TCPServer
    {
        #region Delegates and events

        public delegate void OnConnectDelegate(object sender, EndPoint client);
        public delegate void OnDisconnectDelegate(object sender, IPEndPoint client);
        public delegate void OnDataReceivedDelegate(object sender, byte[] data, StateObject state);
        public delegate void OnErrorDelegate(object sender, Exception exception);

        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnDataReceivedDelegate OnDataReceived;
        /// <summary>Raised when the listener fails (not when a client drops).</summary>
        public event OnErrorDelegate OnError;

        #endregion

        /// <summary>
        /// A connected client.
        /// </summary>
        public class StateObject
        {
            private Socket _socket;
            private EndPoint _endPoint;

            public StateObject(Socket socket)
            {
                _socket = socket;
                _endPoint = socket.RemoteEndPoint;
            }

            public Socket Socket { get { return _socket; } }
            public EndPoint EndPoint { get { return _endPoint; } }
        }

        #region Private members

        private TcpListener _listener;
        private ArrayList _clients = new ArrayList();
        private bool _canListen;
        private int _port;

        #endregion

        #region Properties

        /// <summary>
        /// Whether new clients are accepted; while false, Listen does nothing and a client that
        /// connects is closed at once.
        /// </summary>
        public bool CanListen { get { return _canListen; } set { _canListen = value; } }

        public int Port { get { return _port; } set { _port = value; } }

        #endregion

        #region Public methods

        /// <summary>
        /// Binds every local address on Port and starts accepting clients.
        /// </summary>
        public void Listen()
        {
            if (!_canListen || _listener != null)
                return;

            TcpListener listener = new TcpListener(IPAddress.Any, _port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listener = listener;
            AccessUtils.AccessUtils.Log.Info("TCPServer: a escutar no porto " + _port);

            Thread t = new Thread(new ParameterizedThreadStart(acceptClients));
            t.IsBackground = true;
            t.Start(listener);
        }

        /// <summary>
        /// Closes the listener and every client.
        /// </summary>
        public void Stop()
        {
            TcpListener listener = _listener;
            _listener = null;
            if (listener != null)
                listener.Stop();

            StateObject[] clients;
            lock (_clients)
            {
                clients = (StateObject[])_clients.ToArray(typeof(StateObject));
                _clients.Clear();
            }
            foreach (StateObject c in clients)
                c.Socket.Close();
        }

        /// <summary>
        /// Sends one framed message to a client. A client that can't be written to is closed.
        /// </summary>
        public void Send(Socket client, byte[] data)
        {
            byte[] frame = new byte[data.Length + 4];
            int len = data.Length;
            frame[0] = (byte)len; frame[1] = (byte)(len >> 8); frame[2] = (byte)(len >> 16); frame[3] = (byte)(len >> 24);
            Buffer.BlockCopy(data, 0, frame, 4, len);
            try
            {
                lock (client)
                {
                    int sent = 0;
                    while (sent < frame.Length)
                        sent += client.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Warn("TCPServer.Send: " + e.Message);
                client.Close();
            }
        }

        /// <summary>
        /// Sends one framed message to every connected client.
        /// </summary>
        public void Broadcast(byte[] data)
        {
            StateObject[] clients;
            lock (_clients)
                clients = (StateObject[])_clients.ToArray(typeof(StateObject));
            foreach (StateObject c in clients)
                Send(c.Socket, data);
        }

        #endregion

        #region Private methods

        private void acceptClients(object state)
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception e)
                {
                    // after Stop the accept fails on purpose
                    if (_listener == listener)
                    {
                        AccessUtils.AccessUtils.Log.Error("TCPServer: erro a aceitar clientes", e);
                        if (OnError != null) OnError(this, e);
                    }
                    return;
                }

                if (!_canListen)
                {
                    socket.Close();
                    continue;
                }

                StateObject client = new StateObject(socket);
                lock (_clients)
                    _clients.Add(client);
                if (OnConnect != null) OnConnect(this, client.EndPoint);

                Thread t = new Thread(new ParameterizedThreadStart(readClient));
                t.IsBackground = true;
                t.Start(client);
            }
        }

        private void readClient(object state)
        {
            StateObject client = (StateObject)state;
            byte[] head = new byte[4];
            try
            {
                while (readAll(client.Socket, head))
                {
                    int len = head[0] | (head[1] << 8) | (head[2] << 16) | (head[3] << 24);
                    if (len < 0)
                        break;
                    byte[] data = new byte[len];
                    if (!readAll(client.Socket, data))
                        break;
                    if (OnDataReceived != null) OnDataReceived(this, data, client);
                }
            }
            catch (Exception e)
            {
                AccessUtils.AccessUtils.Log.Debug("TCPServer: cliente " + client.EndPoint + ": " + e.Message);
            }

            bool known;
            lock (_clients)
            {
                known = _clients.Contains(client);
                _clients.Remove(client);
            }
            client.Socket.Close();
            if (known && OnDisconnect != null) OnDisconnect(this, (IPEndPoint)client.EndPoint);
        }

        /// <summary>
        /// Fills the buffer from the socket; false when the peer closed first.
        /// </summary>
        private static bool readAll(Socket socket, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        #endregion
    }
}
