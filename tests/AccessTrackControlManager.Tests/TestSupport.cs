/*
 * Helpers that drive the access control manager end to end. They reset a MySQL test database from
 * a schema script and fill it with parameterised rows, override appSettings until disposed,
 * capture log4net output, and poll for conditions. FakeDevice is a loopback listener that plays a
 * terminal, and Client speaks the manager's length-framed message protocol. A test usually resets
 * Db, adds devices and people, starts a Manager, then uses the Wait-based helpers to watch lines
 * and messages that arrive on background threads. Parallel tests are turned off because the
 * database, the configuration and log4net's root are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using AccessLogic;
using AccessTrackControlManager;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using MySqlConnector;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessTrackControlManager.Tests
{
    /// <summary>The test database: schema reloaded before each test, rows written with parameters.</summary>
    public static class Db
    {
        /// <summary>
        /// Runs the whole schema.sql, read from the test binaries' folder, as one multi-statement
        /// command on a fresh connection; a missing file throws before any connection opens.
        /// </summary>
        public static void Reset()
        {
            string sql = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            using (MySqlConnection conn = new MySqlConnection(DataBase.ConnectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        public static int Exec(string sql, params object[] parameters)
        {
            return DataBase.Execute(sql, parameters);
        }

        public static DataTable Table(string sql, params object[] parameters)
        {
            return DataBase.GetTable(sql, parameters);
        }

        /// <summary>The first value of the first row, or null.</summary>
        public static object Scalar(string sql, params object[] parameters)
        {
            DataTable dt = Table(sql, parameters);
            // An empty result gives null, while a first column holding SQL NULL gives
            // DBNull.Value, so callers must tell the two apart.
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>A device row on loopback: Devices.DeviceType, DevicesType and TimeTrackDevicesType names.</summary>
        public static void AddDevice(string id, string deviceType, string connectionType, string timeTrackType, int port)
        {
            // The name is built from the port, so a device on port 40123 is named "Terminal
            // 40123"; the three type strings are stored as given.
            Exec("INSERT INTO devices (idDevices, name, deviceType, connectionType, timeTrackType, port) VALUES (@id, @name, @deviceType, @connectionType, @timeTrackType, @port)",
                "@id", id, "@name", "Terminal " + port, "@deviceType", deviceType, "@connectionType", connectionType, "@timeTrackType", timeTrackType, "@port", port);
        }

        public static void AddEmployee(string id, int number, string name)
        {
            Exec("INSERT INTO Employees (idEmployees, number, name) VALUES (@id, @number, @name)", "@id", id, "@number", number, "@name", name);
        }

        /// <summary>A time zone open all of today, and a schedule giving it to the person (idEmployees, idVisitors or idGroups) on the device.</summary>
        public static void AllowToday(string personColumn, string idPerson, string idDevice)
        {
            string idTimeZone = NewId();
            Exec("INSERT INTO TimeZones (idTimeZones, number) VALUES (@id, 1)", "@id", idTimeZone);
            // The block covers only today's day of week, as DayOfWeek's integer (Sunday 0 through
            // Saturday 6), from midnight to 23:59:59, so a test that runs past midnight falls
            // outside it.
            Exec("INSERT INTO DayScheduleBlocks (idTimeZones, dayOfWeek, startHour, stopHour) VALUES (@id, @day, '00:00', '23:59:59')",
                "@id", idTimeZone, "@day", (int)DateTime.Now.DayOfWeek);
            // personColumn is joined into the SQL text because a column name cannot be a
            // parameter; only the values are bound.
            Exec("INSERT INTO Schedules (" + personColumn + ", idDevices, idTimeZones) VALUES (@person, @device, @tz)",
                "@person", idPerson, "@device", idDevice, "@tz", idTimeZone);
        }
    }

    /// <summary>An appSettings value changed (null: taken out) until disposed; the code reads the settings at each use.</summary>
    public sealed class Setting : IDisposable
    {
        private readonly string _key;
        private readonly string _old;

        public Setting(string key, string value)
        {
            _key = key;
            // The earlier value is read before the change so Dispose can put it back; an absent
            // key reads as null, and restoring null removes the key again.
            _old = ConfigurationManager.AppSettings[key];
            Set(key, value);
        }

        /// <summary>Mono builds AppSettings afresh from the loaded configuration at each read: the change is made there.</summary>
        private static void Set(string key, string value)
        {
            // Both configSystem and cfg are private fields reached by reflection, so this depends
            // on a runtime whose configuration system has them under these names.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            // Removing first means the key ends with exactly the new value, or with no entry when
            // value is null.
            config.AppSettings.Settings.Remove(key);
            if (value != null)
                config.AppSettings.Settings.Add(key, value);
        }

        public void Dispose()
        {
            Set(_key, _old);
        }
    }

    /// <summary>What the program logs while in use: a memory appender on log4net's root.</summary>
    public sealed class CapturedLog : IDisposable
    {
        private readonly MemoryAppender _log = new MemoryAppender();
        private readonly Hierarchy _hierarchy = (Hierarchy)log4net.LogManager.GetRepository();
        private readonly bool _configured;

        public CapturedLog()
        {
            // The earlier Configured flag is saved and then forced true, since log4net treats an
            // unconfigured repository as disabled and would drop events; Dispose restores both the
            // appender and the flag.
            _configured = _hierarchy.Configured;
            _hierarchy.Root.AddAppender(_log);
            _hierarchy.Configured = true;
        }

        /// <summary>
        /// Each read returns the events logged since construction, as held by the memory appender.
        /// </summary>
        public LoggingEvent[] Events { get { return _log.GetEvents(); } }

        public void Dispose()
        {
            _hierarchy.Root.RemoveAppender(_log);
            _hierarchy.Configured = _configured;
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Polls every 50 ms until the condition is true or ms milliseconds pass. An exception
        /// during polling counts as false, but the last check after the deadline is unguarded and
        /// its exception propagates. With ms = 0 only that last check runs.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                try { if (condition()) return true; } catch (Exception) { }
                Thread.Sleep(50);
            }
            return condition();
        }
    }

    /// <summary>Plays a terminal: listens on loopback, the manager's device stand-in connects to it.</summary>
    public sealed class FakeDevice : IDisposable
    {
        private readonly TcpListener _listener;
        private TcpClient _client;
        private StreamWriter _writer;
        private readonly List<string> _lines = new List<string>();

        public FakeDevice()
        {
            // Port 0 lets the system pick a free port, which Port reads back after Start; the
            // device row must be written with that port.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            // Only one connection is accepted, on a background thread that reads lines until the
            // manager closes it or the socket fails; any error just ends the thread.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// The writer is set only after the manager's connection has been accepted.
        /// </summary>
        public bool IsConnected { get { return _writer != null; } }

        private void Accept()
        {
            try
            {
                _client = _listener.AcceptTcpClient();
                NetworkStream stream = _client.GetStream();
                // Lines sent to the manager are UTF-8 without a byte order mark, end in a bare
                // newline and are flushed at once.
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    lock (_lines) _lines.Add(line);
            }
            catch (Exception) { }
        }

        /// <summary>Sends one event line to the manager.</summary>
        public void Send(string line)
        {
            // The test fails if no connection arrives within the default five seconds.
            Assert.True(Wait.Until(() => _writer != null), "the manager did not connect to the device");
            _writer.WriteLine(line);
        }

        /// <summary>
        /// A copy is taken under the lock, so callers can scan it while the reader thread keeps
        /// adding.
        /// </summary>
        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

        /// <summary>How many command lines start with the prefix.</summary>
        public int Count(string prefix)
        {
            return Array.FindAll(Lines, l => l.StartsWith(prefix)).Length;
        }

        /// <summary>Waits for a command line from the manager that starts with the prefix.</summary>
        public string WaitLine(string prefix, int ms = 5000)
        {
            string found = null;
            // Returns the earliest matching line, or null after the timeout; lines are never
            // removed, so a line once seen matches every later call too.
            Wait.Until(() => (found = Array.Find(Lines, l => l.StartsWith(prefix))) != null, ms);
            return found;
        }

        public void Dispose()
        {
            // Closing the accepted client ends the reader loop, and Stop frees the port.
            try { if (_client != null) _client.Close(); } catch (Exception) { }
            _listener.Stop();
        }
    }

    /// <summary>A client application of the manager's TCP port: framed BinaryFormatter messages.</summary>
    public sealed class Client : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly List<object> _messages = new List<object>();

        public Client(int port)
        {
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, port);
            // Connects synchronously, then gathers incoming messages on a background thread.
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read()
        {
            try
            {
                NetworkStream stream = _tcp.GetStream();
                BinaryReader reader = new BinaryReader(stream);
                while (true)
                {
                    // Each frame is a four-byte length followed by that many bytes of a
                    // BinaryFormatter graph; a closed stream or a bad frame throws and ends the
                    // loop.
                    int length = reader.ReadInt32();
                    byte[] data = reader.ReadBytes(length);
                    object message = new BinaryFormatter().Deserialize(new MemoryStream(data));
                    lock (_messages) _messages.Add(message);
                }
            }
            catch (Exception) { }
        }

        /// <summary>A client of the manager, sure to be among those the broadcasts reach.</summary>
        public static Client Connect(Manager manager, string idDevice)
        {
            Client client = new Client(manager.Port);
            // Waiting for the StatusDevice_SC reply to a READ_STATUS command shows the manager has
            // taken in this client before the test goes on.
            client.Send(new CommandMessage_CS(CommandType.READ_STATUS, idDevice).GetByteListFromObject());
            Assert.NotNull(client.WaitFor<StatusDevice_SC>());
            return client;
        }

        public void Send(byte[] message)
        {
            NetworkStream stream = _tcp.GetStream();
            // BitConverter writes the length in the machine's byte order, which matches the
            // BinaryReader.ReadInt32 used by Read on little-endian hardware.
            stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
            stream.Write(message, 0, message.Length);
        }

        public List<T> All<T>()
        {
            // Returns a new list of the T messages received so far, in arrival order.
            lock (_messages) return _messages.FindAll(m => m is T).ConvertAll(m => (T)m);
        }

        /// <summary>Waits for a message of type T that satisfies the condition.</summary>
        public T WaitFor<T>(Func<T, bool> condition = null, int ms = 5000) where T : class
        {
            T found = null;
            // A null condition matches the first T, and the result is null if none arrives in
            // time.
            Wait.Until(() => (found = All<T>().Find(m => condition == null || condition(m))) != null, ms);
            return found;
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }

    /// <summary>The program joined as Program.Start joins it, on the settings' TCP port.</summary>
    public sealed class Manager : IDisposable
    {
        public readonly AccessTrack AcTrack;
        public readonly AccessControlManager Form;

        public Manager()
        {
            AcTrack = new AccessTrack();
            Form = Program.Start(AcTrack);
        }

        /// <summary>
        /// Each property reads the form's private field when called, so it reflects whatever the
        /// form holds at that moment.
        /// </summary>
        public int Port { get { return (int)Field("_tcpPort"); } }

        public DeviceManager Devices { get { return (DeviceManager)Field("_deviceManager"); } }

        public TCP_MessagesManager Tcp { get { return (TCP_MessagesManager)Field("_tcpManager"); } }

        private object Field(string name)
        {
            return Field(Form, name);
        }

        /// <summary>A private field of the program's own objects, for what the code keeps to itself.</summary>
        public static object Field(object owner, string name)
        {
            // Only the owner's runtime type is searched for private instance fields, not its base
            // classes; an unknown name makes GetField return null and GetValue then throws.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public void Dispose()
        {
            // Each step is guarded so that a failure in stopping the TCP server or disconnecting
            // devices still lets the form be disposed; client traffic stops before the devices are
            // disconnected.
            try { Tcp.StopTCPServer(); } catch (Exception) { }
            try { Devices.DisconnectAllDevices(); } catch (Exception) { }
            Form.Dispose();
        }
    }
}
