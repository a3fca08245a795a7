/*
 * Exercises the manager end to end against a MySQL test database and loopback fake terminals. Each
 * test resets the database through Db and adds device, employee and queue rows. Only then does it
 * build a Manager, whose devices connect to FakeDevice or Peer listeners. Work is triggered
 * through Program.RunQueues, a context-menu item via Click, a reflected timer tick or
 * CloseAndClean. The checks cover the lines the fake terminals received, the rows left in the
 * database and, through a Client on the manager's TCP port, the messages the server broadcasts.
 * Device rows written after the Manager exists are picked up only by a reconnect action, as the
 * reconnect tests show.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AccessUtils;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// The user queues, the device and zone checks (Program.RunQueues), the form's timer, the
    /// operators' menu as Program.Start joins it, and the clean-up at exit.
    /// </summary>
    public class OperatorTests
    {
        /// <summary>
        /// Device ids used as the devices' primary keys in the tests.
        /// </summary>
        private const string A = "7b000000-0000-4000-8000-0000000000a1";
        private const string B = "7b000000-0000-4000-8000-0000000000a2";
        /// <summary>
        /// Employee ids. The trailing comments give the number each one is registered with by
        /// Db.AddEmployee.
        /// </summary>
        private const string Ana = "7b000000-0000-4000-8000-0000000000c1";  // 1502
        private const string Rui = "7b000000-0000-4000-8000-0000000000c2";  // 1503
        private const string Bea = "7b000000-0000-4000-8000-0000000000c3";  // 1501

        #region Helpers

        /// <summary>
        /// Matches the item text exactly and raises its Click event on the test thread. Any work
        /// the handler leaves to the terminals is still awaited with WaitLine. A missing item fails
        /// the test rather than letting it pass with nothing run.
        /// </summary>
        private static void Click(Manager manager, string text)
        {
            foreach (ToolStripItem item in manager.Form.ContextMenuStrip.Items)
            {
                if (item.Text == text)
                {
                    item.PerformClick();
                    return;
                }
            }
            Assert.Fail("no menu item " + text);
        }

        /// <summary>
        /// Inserts one granted-access movement for an employee at a device. Only the date,
        /// direction and device vary. The day, month and year columns are fixed at 1/1/2000
        /// whatever the date, and createdAt repeats the movement date.
        /// </summary>
        private static void Move(string idEmployee, string idDevice, string direction, DateTime date)
        {
            Db.Exec("INSERT INTO Moviments (idMoviments, idEmployees, movimentDate, day, month, year, movimentType, idMovimentsDirection, idDevices, createdAt) " +
                "VALUES (UUID(), @emp, @date, 1, 1, 2000, @type, @dir, @dev, @date)",
                "@emp", idEmployee, "@date", date, "@type", Oids.oidMovimentsTypeAccessGranted, "@dir", direction, "@dev", idDevice);
        }

        /// <summary>
        /// A terminal that takes every connection the manager opens (FakeDevice takes one), for the
        /// reconnects: the lines of all of them, and Drop to close the current one.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which Port reads back from the
            /// listener once Start has bound it.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Lines from every accepted connection, dropped ones included. Each connection has its
            /// own reader thread, so all access goes through lock.
            /// </summary>
            private readonly List<string> _lines = new List<string>();
            /// <summary>
            /// The most recent accepted client. Drop and Send act only on this one.
            /// </summary>
            private TcpClient _current;
            /// <summary>
            /// A public field so Interlocked can increment it by ref. Tests compare it to 1 or 2 to
            /// wait for the first connection or a reconnect.
            /// </summary>
            public int Connections;

            public Peer()
            {
                _listener.Start();
                // Accepting runs on a background thread, so the constructor returns at once and
                // the thread cannot keep the test process alive.
                new Thread(Accept) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

            private void Accept()
            {
                try
                {
                    // The loop ends only when Stop in Dispose makes AcceptTcpClient throw, and the
                    // outer catch swallows that.
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        _current = client;
                        Interlocked.Increment(ref Connections);
                        // One reader per connection, so a reconnect starts a fresh reader while
                        // the earlier connection's lines stay recorded.
                        new Thread(() =>
                        {
                            try
                            {
                                StreamReader reader = new StreamReader(client.GetStream());
                                string line;
                                // ReadLine returns null when the manager closes its side, ending
                                // the thread. A reset throws instead, and the empty catch ends it
                                // the same way.
                                while ((line = reader.ReadLine()) != null)
                                    lock (_lines) _lines.Add(line);
                            }
                            catch (Exception) { }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }

            public bool Got(string prefix)
            {
                // Polls until any line from any connection starts with the prefix, and returns
                // Wait.Until's result, which is false when it gives up.
                return Wait.Until(() => { lock (_lines) return _lines.Exists(l => l.StartsWith(prefix)); });
            }

            public void Drop()
            {
                // Closes only the latest connection, so the manager sees its device go offline.
                // The listener keeps accepting for the next reconnect.
                _current.Close();
            }

            /// <summary>Sends an event line on the current connection.</summary>
            public void Send(string line)
            {
                // Each event is newline-terminated, the same line framing Peer uses for what it
                // reads.
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                _current.GetStream().Write(bytes, 0, bytes.Length);
            }

            public void Dispose()
            {
                // Stopping the listener ends the accept loop. Closing the current client then ends
                // that connection's reader.
                _listener.Stop();
                if (_current != null)
                    _current.Close();
            }
        }

        #endregion

        [Fact]
        public void DeleteUsersFromDevicesWorksItsThreeQueues()
        {
            using (FakeDevice a = new FakeDevice())
            {
                Db.Reset();
                Db.AddDevice(A, "Terminal", "ZEM560", "ZKATF", a.Port);
                Db.AddEmployee(Bea, 1501, "Bea");
                Db.AddEmployee(Ana, 1502, "Ana");
                Db.AddEmployee(Rui, 1503, "Rui");
                Db.Exec("INSERT INTO RfidCards (idEmployees, number) VALUES (@id, '888')", "@id", Rui);
                // Bea's existing link to terminal A, which the delete queue has to remove.
                Db.Exec("INSERT INTO usersInDevice (idUsersInDevice, idDevices, idEmployees, number) VALUES (UUID(), @dev, @id, 1501)", "@dev", A, "@id", Bea);
                Db.Exec("INSERT INTO accessZones (idAccessZones, code) VALUES ('z1', 'Z1')");
                // the zone also lists a device that is not loaded (first in the table's order): it is skipped
                Db.Exec("INSERT INTO accessZonesDevices (idAccessZones, idDevices) VALUES ('z1', @dev), ('z1', '00000000-0000-4000-8000-000000000000')", "@dev", A);
                // One row in each employee queue: 1501 (Bea) to delete and 1502 (Ana) to
                // reactivate.
                Db.Exec("INSERT INTO EmployeesToDelete (number) VALUES (1501)");
                Db.Exec("INSERT INTO EmployeesToReactivate (number) VALUES (1502)");
                Db.Exec("INSERT INTO Visitors (idVisitors, number) VALUES ('v1', 2001)");
                Db.Exec("INSERT INTO VisitorCardRequisition (idVisitors, cardNumber, startDate, endDate) VALUES ('v1', '555', NOW(), NOW() + INTERVAL 1 DAY)");
                // p1 carries Rui's card 888 and zone Z1 and should put user 1503 on A. p2 carries
                // visitor 2001's card 555 and should remove that user. p3 names zone Z9, which has
                // no accessZones row.
                Db.Exec("INSERT INTO UsersToProcess (idUsersToProcess, card, code, activeOrDisable) VALUES ('p1', '888', 'Z1', 0), ('p2', '555', 'Z1', 1), ('p3', '888', 'Z9', 0)");
                using (Manager manager = new Manager())
                {
                    DeviceConnection terminal = (DeviceConnection)manager.Devices.DeviceList[A];
                    // Puts users 1501 and 2001 (card 555) on the terminal connection before the
                    // queues run, so the two DELUSER lines below have users to act on.
                    terminal.SetUserInfo(1501, "Bea", "", 0, true, "", true, "", "", "");
                    terminal.SetUserInfo(2001, "Visita", "", 0, true, "555", true, "", "", "");
                    // Runs the queues once, synchronously, on the test thread.
                    Program.RunQueues(manager.Form);

                    // deleted from the terminal and its link, reactivated, activated in the zone by the
                    // employee's card and taken off the zone by the visitor's
                    Assert.NotNull(a.WaitLine("DELUSER 1501"));
                    Assert.NotNull(a.WaitLine("USER 1502 "));
                    Assert.NotNull(a.WaitLine("USER 1503 0 1 888"));
                    Assert.NotNull(a.WaitLine("DELUSER 2001"));
                    // After the run, A links 1502 and 1503: Bea's 1501 link is gone, and the
                    // reactivated and zone-activated employees are added.
                    Assert.Equal("1502,1503", Db.Scalar("SELECT GROUP_CONCAT(number ORDER BY number) FROM usersInDevice WHERE idDevices = @dev", "@dev", A));
                    // Both employee queues are emptied once handled, so the sum of their counts is
                    // 0.
                    Assert.Equal(0L, Convert.ToInt64(Db.Scalar("SELECT (SELECT COUNT(*) FROM EmployeesToDelete) + (SELECT COUNT(*) FROM EmployeesToReactivate)")));
                    // Every UsersToProcess row is marked processed with a reason, read in id order
                    // p1, p2, p3: employee, visitor, zone not found.
                    Assert.Equal("Processado como funcionário!|Processado como visitante!|Não foi encontrada a zona de acesso com o respetivo código!",
                        Db.Scalar("SELECT GROUP_CONCAT(reason ORDER BY idUsersToProcess SEPARATOR '|') FROM UsersToProcess WHERE processed = 1"));
                }
            }
        }

        [Fact]
        public void CheckDevicesStampsOnlyTheConnectedDevices()
        {
            // Disposing at once frees the listener but keeps its port number, so device B points
            // at an address where nothing answers.
            FakeDevice gone = new FakeDevice();
            gone.Dispose();
            using (FakeDevice a = new FakeDevice())
            {
                Db.Reset();
                Db.AddDevice(A, "Terminal", "ZEM560", "ZKATF", a.Port);
                Db.AddDevice(B, "Terminal", "ZEM560", "ZKATF", gone.Port);
                using (Manager manager = new Manager())
                {
                    // Clears the stamps left from before the run, so the assertion sees only what
                    // RunQueues writes.
                    Db.Exec("UPDATE devices SET lastCommunication = NULL");
                    Program.RunQueues(manager.Form);
                    // Only A is stamped. B's failed connection leaves its lastCommunication NULL.
                    Assert.Equal(A, Db.Scalar("SELECT GROUP_CONCAT(idDevices) FROM devices WHERE lastCommunication IS NOT NULL"));
                }
            }
        }

        [Fact]
        public void CheckAccessZoneCapacityTakesAuthorizationsOffWhileTheZoneIsFullAndGivesThemBack()
        {
            using (FakeDevice m = new FakeDevice())
            {
                Db.Reset();
                Db.AddDevice(A, "Terminal", "INBIO_MV100", "ZKInbio", m.Port);
                Db.AddEmployee(Rui, 1503, "Rui");
                // maxCapacity 1 means a single person inside fills the zone.
                Db.Exec("INSERT INTO accessZones (idAccessZones, code, maxCapacity) VALUES ('z1', 'Z1', 1)");
                Db.Exec("INSERT INTO accessZonesDevices (idAccessZones, idDevices) VALUES ('z1', @dev)", "@dev", A);
                // An entry five minutes ago, with no later exit, counts Rui as inside.
                Move(Rui, A, Oids.oidMovimentsDirectionEntry, DateTime.Now.AddMinutes(-5));
                using (Manager manager = new Manager())
                {
                    string unused;
                    DeviceConnection controller = (DeviceConnection)manager.Devices.DeviceList[A];
                    // Loads two authorizations, 1502 and 1503, on the same timezone and door. Rows
                    // are separated by CRLF and fields by tabs. The out value is ignored.
                    controller.InbioData(1, "userauthorize", "Pin=1502\tAuthorizeTimezoneId=1\tAuthorizeDoorId=15\r\nPin=1503\tAuthorizeTimezoneId=1\tAuthorizeDoorId=15", "", "", out unused);

                    // Rui is inside and fills the zone: the others' authorizations are kept in the database and taken off
                    Program.RunQueues(manager.Form);
                    Assert.NotNull(m.WaitLine("INBIODEL userauthorize Pin=1502"));
                    // Rui's own authorization stays on the controller: waiting 200 ms finds no
                    // delete line for 1503.
                    Assert.Null(m.WaitLine("INBIODEL userauthorize Pin=1503", 200));
                    Assert.Contains("Pin=1502", Convert.ToString(Db.Scalar("SELECT GROUP_CONCAT(strData) FROM devicesInbioAuthorizations WHERE idDevices = @dev", "@dev", A)));

                    // Rui leaves: they are written back and dropped from the database
                    Move(Rui, A, Oids.oidMovimentsDirectionExit, DateTime.Now);
                    Program.RunQueues(manager.Form);
                    // Two INBIOSET lines for 1502 are expected: one from loading the
                    // authorizations at setup and one from the write-back.
                    Assert.True(Wait.Until(() => Array.FindAll(m.Lines, l => l.StartsWith("INBIOSET userauthorize Pin=1502")).Length == 2));
                    // SELECT 1 returns no row, so Scalar is null and the saved authorizations have
                    // all been deleted.
                    Assert.Null(Db.Scalar("SELECT 1 FROM devicesInbioAuthorizations"));
                }
            }
        }

        [Fact]
        public void TimerResetsAntiPassbackAtTheConfiguredMinute()
        {
            Db.Reset();
            Db.AddEmployee(Ana, 1502, "Ana");
            Db.AddEmployee(Rui, 1503, "Rui");
            // Only the reset can be reached, through its time: the tick's 04:44 clock set and hh:15
            // reconnect hang on the computer's clock (their calls are those of SetClockTime and Connect).
            // The tick must fall in the minute written.
            if (DateTime.Now.Second > 50)
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            // Sets the reset time to the current minute, for example 14:07.
            Db.Exec("UPDATE parameters SET isAntiPassbackReset = 1, antiPassbackTime = @time", "@time", DateTime.Now.ToString("HH:mm"));
            using (Manager manager = new Manager())
            {
                // taskTimer_Tick is private, so it is invoked by reflection with a null sender.
                // This runs one tick without waiting for the form's timer.
                typeof(AccessControlManager).GetMethod("taskTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(manager.Form, new object[] { null, EventArgs.Empty });
                // Counts distinct employees rather than rows, so 2 means each of Ana and Rui got
                // at least one reset exit movement.
                Assert.Equal(2L, Convert.ToInt64(Db.Scalar("SELECT COUNT(DISTINCT idEmployees) FROM Moviments WHERE infoString = 'Movimento reset' AND idMovimentsDirection = @exit",
                    "@exit", Oids.oidMovimentsDirectionExit)));
            }
        }

        [Fact]
        public void RestartDevicesLeavesACommandForAdmsDevices()
        {
            Db.Reset();
            Db.AddDevice(A, "Terminal", "ZEM560", "ZKATF", 4370);
            // Marks device A as ADMS, the case the test name covers.
            Db.Exec("UPDATE devices SET isAdms = 1");
            using (Manager manager = new Manager())
            {
                Click(manager, "Reiniciar terminais");
                // Even after CheckCommands runs, the single command row for A is a restart with
                // its description and processed still False.
                manager.Form.CheckCommands();
                DataTable commands = Db.Table("SELECT idCommandsDevicesType, description, processed FROM commandsDevices WHERE idDevices = @dev", "@dev", A);
                Assert.Equal(1, commands.Rows.Count);
                Assert.Equal(Oids.oidCommandsRestart + " Reiniciar terminal False",
                    commands.Rows[0]["idCommandsDevicesType"] + " " + commands.Rows[0]["description"] + " " + commands.Rows[0]["processed"]);
            }
        }

        [Theory]
        [InlineData("Religar servidor TCP")]
        [InlineData("Religar terminais")]
        [InlineData("Reconstruir terminais")]
        public void AfterAReconnectBroadcastsAndCommandsReachTheLiveManagers(string item)
        {
            using (Peer peer = new Peer())
            {
                Db.Reset();
                Db.AddDevice(A, "Terminal", "ZEM560", "ZKATF", peer.Port);
                using (Manager manager = new Manager())
                {
                    // Waits for the first connection so that the menu action below counts as a
                    // reconnect.
                    Assert.True(Wait.Until(() => peer.Connections == 1));
                    Click(manager, item);
                    using (Client client = new Client(manager.Port))
                    {
                        // a client command drives the device; the device's drop is broadcast to the client
                        client.Send(new CommandMessage_CS(CommandType.GRANT_ACCESS, A + "|2").GetByteListFromObject());
                        // Got searches the lines of every connection, though after the reconnect
                        // only the newest can carry this command.
                        Assert.True(peer.Got("OPEN 2 "));
                        peer.Drop();
                        // The drop must come back to the client as a StatusDevice_SC for A with
                        // Status false.
                        Assert.NotNull(client.WaitFor<StatusDevice_SC>(s => s.DeviceID == A && !s.Status));
                    }
                    // the links join the live managers
                    Assert.Same(manager.Devices, Manager.Field(manager.Tcp, "_deviceManager"));
                    Assert.Same(manager.Tcp, Manager.Field(manager.Devices, "_TCP_Manager"));
                }
            }
        }

        [Theory]
        [InlineData("Religar terminais")]
        [InlineData("Reconstruir terminais")]
        public void ReconnectedDevicesAreLoadedAgainAndHandleEachEventOnce(string item)
        {
            using (Peer a = new Peer())
            using (Peer b = new Peer())
            {
                Db.Reset();
                Db.AddDevice(A, "ControlBioSuprema", "SUPREMA_BIOSTATION", "SupremaBiostation", a.Port);
                Db.AddEmployee(Ana, 1502, "Ana");
                Db.AddEmployee(Rui, 1503, "Rui");
                // Gives Ana a schedule allowing access at A today.
                Db.AllowToday("idEmployees", Ana, A);
                using (Manager manager = new Manager())
                {
                    Assert.True(Wait.Until(() => a.Connections == 1));
                    // a device row added since the start is connected by the action
                    Db.AddDevice(B, "Terminal", "ZEM560", "ZKATF", b.Port);
                    Click(manager, item);
                    // A is now on its second connection and B, added after start, on its first.
                    Assert.True(Wait.Until(() => a.Connections == 2 && b.Connections == 1));
                    using (Client client = Client.Connect(manager, A))
                    {
                        // Sends two events on A's new connection: a verify for 1502 and a SUPREMA
                        // record for 1503 stamped with the current time.
                        a.Send("VERIFY 1502");
                        a.Send("SUPREMA 1503 0 1 " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                        Assert.NotNull(client.WaitFor<OnlineMoviments_SC>(m => m.Number == "1502"));
                        Assert.NotNull(client.WaitFor<OnlineMoviments_SC>(m => m.Number == "1503"));
                        // The extra second lets any duplicate messages arrive, so the counts of
                        // one each show every event is handled once after the reconnect.
                        Thread.Sleep(1000);
                        Assert.Equal(1, client.All<OnlineMoviments_SC>().FindAll(m => m.Number == "1502").Count);
                        Assert.Equal(1, client.All<OnlineMoviments_SC>().FindAll(m => m.Number == "1503").Count);
                        // The database must also hold exactly one movement per employee, in the
                        // form number:count.
                        Assert.Equal("1502:1,1503:1", Db.Scalar("SELECT GROUP_CONCAT(e.number, ':', (SELECT COUNT(*) FROM Moviments m WHERE m.idEmployees = e.idEmployees) ORDER BY e.number) FROM Employees e"));
                    }
                }
            }
        }

        [Fact]
        public void SyncPOSUsersMakesThePosUsersTheEnabledEmployees()
        {
            Db.Reset();
            Db.AddEmployee(Ana, 1502, "Ana");
            Db.AddEmployee(Rui, 1503, "Rui");
            // Rui is disabled, and posUsers starts with Ana under an outdated name and Rui still
            // listed.
            Db.Exec("UPDATE Employees SET enable = 0 WHERE idEmployees = @id", "@id", Rui);
            Db.Exec("INSERT INTO posUsers (idEmployees, number, name) VALUES (@ana, 1502, 'Velho'), (@rui, 1503, 'Rui')", "@ana", Ana, "@rui", Rui);
            using (Manager manager = new Manager())
            {
                Click(manager, "Sincronizar utilizadores POS");
                // Afterwards posUsers holds only Ana, with her name taken from Employees.
                Assert.Equal("1502 Ana", Db.Scalar("SELECT GROUP_CONCAT(number, ' ', name) FROM posUsers"));
            }
        }

        [Fact]
        public void CleanDailyVisitorsTicketsKeepsOnlyTodaysTickets()
        {
            Db.Reset();
            // Ticket 1 is dated yesterday and ticket 2 now. Only ticket 2 is today's.
            Db.Exec("INSERT INTO VisitorsPrintTickets (ticketNumber, idDevices, idVisitors, datePrint) VALUES ('1', @dev, @vis, NOW() - INTERVAL 1 DAY), ('2', @dev, @vis, NOW())",
                "@dev", A, "@vis", Ana);
            using (Manager manager = new Manager())
            {
                Click(manager, "Limpar senhas diárias de visitantes");
                Assert.Equal("2", Db.Scalar("SELECT GROUP_CONCAT(ticketNumber) FROM VisitorsPrintTickets"));
            }
        }

        [Fact]
        public void SupremaScheduleGivesAccessToWhoHasAScheduleToday()
        {
            using (FakeDevice s = new FakeDevice())
            {
                Db.Reset();
                Db.AddDevice(A, "Terminal", "SUPREMA_BIOSTATION", "SupremaBiostation", s.Port);
                Db.AddEmployee(Ana, 1502, "Ana");
                Db.AddEmployee(Rui, 1503, "Rui");
                Db.AllowToday("idEmployees", Ana, A);
                using (Manager manager = new Manager())
                {
                    Click(manager, "Horários Suprema");
                    // 1502, who has today's schedule, gets flag 1, and 1503 gets 0.
                    // Employees.hasAccess must match those flags.
                    Assert.NotNull(s.WaitLine("USER 1502 0 1 "));
                    Assert.NotNull(s.WaitLine("USER 1503 0 0 "));
                    Assert.Equal("1502:1,1503:0", Db.Scalar("SELECT GROUP_CONCAT(number, ':', hasAccess ORDER BY number) FROM Employees"));
                }
            }
        }

        [Fact]
        public void CloseAndCleanDisconnectsTheDevices()
        {
            using (FakeDevice a = new FakeDevice())
            {
                Db.Reset();
                Db.AddDevice(A, "Terminal", "ZEM560", "ZKATF", a.Port);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // Asks for A's status first, so the client sees the device online before
                    // closing.
                    client.Send(new CommandMessage_CS(CommandType.READ_STATUS, A).GetByteListFromObject());
                    Assert.NotNull(client.WaitFor<StatusDevice_SC>(st => st.Status));
                    manager.Form.CloseAndClean();
                    // CloseAndClean must leave A's connection closed and still send the offline
                    // status to the connected client.
                    Assert.False(((DeviceConnection)manager.Devices.DeviceList[A]).Connected);
                    Assert.NotNull(client.WaitFor<StatusDevice_SC>(st => !st.Status));
                }
            }
        }
    }
}
