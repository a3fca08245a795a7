// Stand-in for PanelDeviceConnection.PanelConnection, the LED display panels of the parking lots. A panel
// is a TCP peer at its Ip:Port: Ping opens the connection (kept for ConnectPanel), ConnectPanel starts
// reading it and raises OnConnect; each text sent is written as one line:
//   TEXT <Red|Green> <clear 0|1> <text>
// The peer closing the connection raises OnDisconnect; a failed connection or write raises OnError.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PanelDeviceConnection
{
    public enum TextColor { Red, Green }

    /// <summary>One display panel and its line connection.</summary>
    public class PanelConnection
    {
        public delegate void OnConnectDelegate(object Sender);
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);
        public delegate void OnErrorDelegate(object Sender, Exception ex);

        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnErrorDelegate OnError;

        private const int ConnectTimeout = 3000;
        private readonly int _port;
        private readonly object _lock = new object();
        private TcpClient _client;
        private StreamWriter _writer;
        private bool _reading;

        public PanelConnection(string ip, int port)
        {
            IpPanel = ip;
            _port = port;
        }

        public string IpPanel { get; private set; }

        private bool Open(bool raiseError)
        {
            lock (_lock)
            {
                if (_client != null)
                    return true;
                TcpClient client = new TcpClient();
                try
                {
                    IAsyncResult ar = client.BeginConnect(IpPanel, _port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout))
                        throw new TimeoutException("Tempo de ligação esgotado ao painel " + IpPanel + ":" + _port);
                    client.EndConnect(ar);
                }
                catch (Exception ex)
                {
                    client.Close();
                    AccessUtils.AccessUtils.Log.Warn("Panel " + IpPanel + ":" + _port + ": " + ex.Message);
                    if (raiseError && OnError != null)
                        OnError(this, ex);
                    return false;
                }
                _client = client;
                _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                _writer.AutoFlush = true;
                _writer.NewLine = "\n";
                return true;
            }
        }

        /// <summary>True when the panel accepts a TCP connection at its Ip:Port.</summary>
        public bool Ping()
        {
            return Open(false);
        }

        /// <summary>Connects (if Ping did not) and raises OnConnect.</summary>
        public void ConnectPanel()
        {
            TcpClient client;
            lock (_lock)
            {
                if (!Open(true) || _reading)
                    return;
                _reading = true;
                client = _client;
            }
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start(client);
            AccessUtils.AccessUtils.Log.Info("Panel " + IpPanel + ": connected");
            if (OnConnect != null)
                OnConnect(this);
        }

        private void Read(object state)
        {
            TcpClient client = (TcpClient)state;
            IPEndPoint endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    AccessUtils.AccessUtils.Log.Debug("Panel " + IpPanel + " -> " + line);
            }
            catch (Exception) { }
            Drop(client, endPoint);
        }

        private void Drop(TcpClient client, IPEndPoint endPoint)
        {
            lock (_lock)
            {
                if (_client != client)
                    return;
                _client = null;
                _writer = null;
                _reading = false;
            }
            client.Close();
            AccessUtils.AccessUtils.Log.Warn("Panel " + IpPanel + ": disconnected");
            if (OnDisconnect != null)
                OnDisconnect(this, endPoint);
        }

        /// <summary>Shows a text in a colour, clearing the display first when asked.</summary>
        public bool SendTextTodisplay(string text, TextColor color, bool clear)
        {
            string line = string.Format("TEXT {0} {1} {2}", color, clear ? 1 : 0, (text ?? "").Replace('\r', ' ').Replace('\n', ' '));
            try
            {
                lock (_lock)
                {
                    if (_writer == null)
                        throw new InvalidOperationException("Painel " + IpPanel + " não ligado");
                    _writer.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                AccessUtils.AccessUtils.Log.Error("Panel " + IpPanel + ": text not sent: " + line, ex);
                if (OnError != null)
                    OnError(this, ex);
                return false;
            }
            AccessUtils.AccessUtils.Log.Info("Panel " + IpPanel + " <- " + line);
            return true;
        }
    }
}
