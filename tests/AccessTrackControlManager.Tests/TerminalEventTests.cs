/*
 * Tests how the manager handles terminal events from start to finish. Each test resets the
 * database, registers one or two FakeDevice terminals on loopback, and seeds employees, visitors,
 * schedules and device settings. Only then does it construct a Manager and a Client, because the
 * manager tries to connect to the registered devices as it starts. A test sends a text line from
 * the fake terminal (VERIFY, SUPREMA, VIRDI, ANVIZ, TAGNEW, DOOR) and checks three results: the
 * OnlineMoviments_SC broadcasts the client gets, the command lines the terminal gets back, and the
 * Moviments rows. Present and Ignored find the new broadcast by position in the received list, so
 * the order of sends inside a test matters.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AccessUtils;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// The device events of DeviceManager for terminals, played on the terminal's line; what
    /// comes back is the command lines (relay, LCD, Inbio tables), the client broadcasts and the rows.
    /// </summary>
    public class TerminalEventTests
    {
        /// <summary>
        /// Fixed device ids, so expected command lines can be built as text. For example, a grant
        /// on this terminal is expected to send "OPEN 1 5 0 " followed by this id.
        /// </summary>
        private const string Dev = "7e000000-0000-4000-8000-000000000001";
        private const string Dev2 = "7e000000-0000-4000-8000-000000000002";
        /// <summary>
        /// Short aliases for the two movement types, compared both with IdMovimentType on
        /// broadcasts and with the movimentType column of the Moviments rows.
        /// </summary>
        private const string Granted = Oids.oidMovimentsTypeAccessGranted;
        private const string Denied = Oids.oidMovimentsTypeAccessDenied;

        #region helpers

        /// <summary>A terminal on loopback and its device row; set: more columns of the row (constants).</summary>
        private static FakeDevice Terminal(string id, string deviceType, string connectionType, string timeTrackType, string set = null)
        {
            // The fake device listens on its own port, and that port goes into the device row, so
            // the manager connects to this instance.
            FakeDevice device = new FakeDevice();
            Db.AddDevice(id, deviceType, connectionType, timeTrackType, device.Port);
            // set is placed as written into the SET clause (for example "mustProcessMoviments = 0,
            // isTimeDevice = 1"), while the id goes through a parameter.
            if (set != null)
                Db.Exec("UPDATE devices SET " + set + " WHERE idDevices = @id", "@id", id);
            return device;
        }

        /// <summary>An employee; with a device, allowed on it all of today. hasAccess false: access taken away.</summary>
        private static string Employee(int number, string idDevice, bool hasAccess = true)
        {
            string id = Db.NewId();
            Db.AddEmployee(id, number, "Colaborador " + number);
            // hasAccess is written on every call, true as well as false, so the test does not
            // depend on the column's default.
            Db.Exec("UPDATE Employees SET hasAccess = @a WHERE idEmployees = @id", "@a", hasAccess, "@id", id);
            // With a null device no allowance is added. Tests use this for people who are denied
            // as outside their schedule.
            if (idDevice != null)
                Db.AllowToday("idEmployees", id, idDevice);
            return id;
        }

        /// <summary>A visitor; with a device, allowed on it all of today.</summary>
        private static string Visitor(int number, string idDevice, bool allowAccess = true)
        {
            string id = Db.NewId();
            Db.Exec("INSERT INTO Visitors (idVisitors, number, name, allowAccess) VALUES (@id, @n, @name, @a)",
                "@id", id, "@n", number, "@name", "Visitante " + number, "@a", allowAccess);
            if (idDevice != null)
                Db.AllowToday("idVisitors", id, idDevice);
            return id;
        }

        /// <summary>The person's movements (column idEmployees or idVisitors), oldest first.</summary>
        private static DataTable Movements(string column, string idPerson)
        {
            // Sorted by movimentDate, then createdAt, so Rows[n] is the person's n-th event.
            // Column order matters too: Rows[i][0] is movimentType.
            return Db.Table("SELECT movimentType, idMovimentsDirection, idDevices, isTimeMoviment, isAccessMoviment FROM Moviments WHERE " + column + " = @id ORDER BY movimentDate, createdAt",
                "@id", idPerson);
        }

        /// <summary>Sends a line the manager ignores: it answers with an empty broadcast.</summary>
        private static void Ignored(FakeDevice device, Client client, string line)
        {
            // Counts the broadcasts before sending, so the one caused by this line is the one at
            // index before, whatever came earlier.
            int before = client.All<OnlineMoviments_SC>().Count;
            device.Send(line);
            Assert.True(Wait.Until(() => client.All<OnlineMoviments_SC>().Count > before));
            // A line the manager ignores still produces a broadcast, but its Number is null, and
            // that is what marks it as ignored.
            Assert.Null(client.All<OnlineMoviments_SC>()[before].Number);
        }

        /// <summary>Sends the line and waits for the movement broadcast of that number (after count earlier ones).</summary>
        private static OnlineMoviments_SC Present(FakeDevice device, Client client, string line, string number, int earlier = 0)
        {
            device.Send(line);
            // earlier is how many broadcasts for this number already arrived. For a third reading
            // of 1001 the test passes 2 and gets index 2.
            Assert.True(Wait.Until(() => client.All<OnlineMoviments_SC>().FindAll(m => m.Number == number).Count > earlier), "no movement broadcast for " + line);
            return client.All<OnlineMoviments_SC>().FindAll(m => m.Number == number)[earlier];
        }

        #endregion

        #region OnVerifyUser

        /// <summary>
        /// Runs once for each wired terminal kind. Each row gives the device type, connection type
        /// and time-track type passed to Terminal.
        /// </summary>
        [Theory]
        [InlineData("ControlGaroa", "ZEM560", "ZKATF")]
        [InlineData("ControlInbio", "INBIO460", "ZKInbio")]
        [InlineData("ControlBioSuprema", "SUPREMA_BIOSTATION", "SupremaBiostation")]
        [InlineData("DynamicImageRecognitionCamera", "FACE", "ZKATF")]
        [InlineData("Terminal", "ZEM560", "ZKATF")]
        public void VerifyOnEveryWiredTypeGrantsAnEmployeeInSchedule(string deviceType, string connectionType, string timeTrackType)
        {
            Db.Reset();
            using (FakeDevice device = Terminal(Dev, deviceType, connectionType, timeTrackType))
            {
                // Employee 1001 is allowed on Dev for all of today, so the VERIFY falls inside the
                // schedule.
                string idEmp = Employee(1001, Dev);
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    OnlineMoviments_SC mov = Present(device, client, "VERIFY 1001", "1001");
                    Assert.Equal(Granted, mov.IdMovimentType);
                    Assert.Equal("Colaborador 1001", mov.Name);
                    // The grant drives the door: the OPEN line carries the device id at its end.
                    Assert.Equal("OPEN 1 5 0 " + Dev, device.WaitLine("OPEN"));
                    // After the grant the terminal's LCD also gets a reset line.
                    Assert.NotNull(device.WaitLine("LCD 0 0"));
                    DataTable movs = Movements("idEmployees", idEmp);
                    Assert.Equal(Granted, movs.Rows[0]["movimentType"]);
                    Assert.Equal(Dev, movs.Rows[0]["idDevices"]);
                }
            }
        }

        [Fact]
        public void VerifyGrantsAVisitorInScheduleDeniesOffScheduleWithoutAccessAndUnknownAndIgnoresARepeatedLog()
        {
            Db.Reset();
            using (FakeDevice device = Terminal(Dev, "Terminal", "ZEM560", "ZKATF"))
            {
                string idVis = Visitor(2001, Dev);
                string idEmp = Employee(1004, Dev);
                // No device is given, so 1002 has no allowance today and is expected to be denied
                // as outside the schedule.
                string idOff = Employee(1002, null);
                // 1003 is allowed on the device, but hasAccess is false, so it should get a
                // different denial text from 1002.
                string idNoAccess = Employee(1003, Dev, false);
                string idVisNoAccess = Visitor(2002, Dev, false);
                string idVisOff = Visitor(2003, null);
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    OnlineMoviments_SC visitor = Present(device, client, "VERIFY 2001", "2001");
                    Assert.Equal(Granted, visitor.IdMovimentType);
                    Assert.Equal("Visitante 2001", visitor.Name);
                    Assert.Equal("OPEN 1 5 0 " + Dev, device.WaitLine("OPEN"));
                    Assert.Equal(Granted, Movements("idVisitors", idVis).Rows[0]["movimentType"]);
                    // a visitor read within 3 s of the last one is ignored: an empty broadcast, no door, no movement
                    Ignored(device, client, "VERIFY 2001");
                    Assert.Equal(1, Movements("idVisitors", idVis).Rows.Count);

                    // Off schedule gives "Acesso negado fora do horário". The taken-away access of
                    // 1003 below gives plain "Acesso negado".
                    Assert.Equal("Acesso negado fora do horário", Present(device, client, "VERIFY 1002", "1002").Info);
                    Assert.Equal("Acesso negado", Present(device, client, "VERIFY 1003", "1003").Info);
                    // The wait puts 2002 more than 3 s after the last visitor read (2001), so it
                    // is judged instead of dropped as a repeat. The next wait does the same for
                    // 2003.
                    System.Threading.Thread.Sleep(3000);
                    Assert.Equal("Visitante sem acesso", Present(device, client, "VERIFY 2002", "2002").Info);
                    System.Threading.Thread.Sleep(3000);
                    Assert.Equal("Visitante fora do horário", Present(device, client, "VERIFY 2003", "2003").Info);
                    // Each of the four denied people got one Denied row in Moviments, not just a
                    // broadcast.
                    foreach (string[] person in new string[][] { new string[] { "idEmployees", idOff }, new string[] { "idEmployees", idNoAccess },
                        new string[] { "idVisitors", idVisNoAccess }, new string[] { "idVisitors", idVisOff } })
                        Assert.Equal(Denied, Movements(person[0], person[1]).Rows[0]["movimentType"]);

                    // A number matching nobody is still broadcast, with Number "-1", the name
                    // "Anónimo" and the info "Pessoa desconhecida".
                    OnlineMoviments_SC unknown = Present(device, client, "VERIFY -1", "-1");
                    Assert.Equal("Anónimo", unknown.Name);
                    Assert.Equal(Denied, unknown.IdMovimentType);
                    Assert.Equal("Pessoa desconhecida", unknown.Info);

                    // the same log sent again (same date) is ignored: an empty broadcast, no door, no movement
                    string log = "VERIFY 1004 1 0 -1 -1 -1 0 " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    Assert.Equal(Granted, Present(device, client, log, "1004").IdMovimentType);
                    Ignored(device, client, log);
                    Assert.Equal(1, Movements("idEmployees", idEmp).Rows.Count);

                    // two doors opened (the visitor's, the employee's); the generic door has no deny relay; the LCD is reset each time
                    Assert.Equal(2, device.Count("OPEN"));
                    Assert.Equal(0, device.Count("RELAY"));
                    // 9 is the number of VERIFY lines sent in this test, the two ignored repeats
                    // included.
                    Assert.True(Wait.Until(() => device.Count("LCD 0 0") == 9));
                }
            }
        }

        [Fact]
        public void RecordOnlyTerminalsRecordTheirDecisionWithoutDrivingTheRelay()
        {
            Db.Reset();
            // Both terminals have mustProcessMoviments = 0. The ISRCE one is also a time device,
            // so its grant should set isTimeMoviment.
            using (FakeDevice bio = Terminal(Dev, "Terminal", "ISRCE_MINI_BIO", "ZKATF", "mustProcessMoviments = 0, isTimeDevice = 1"))
            using (FakeDevice controlId = Terminal(Dev2, "ControlControlId", "ControlID_ACM", "ControlID_ACM", "mustProcessMoviments = 0"))
            {
                // the ISRCE terminal records within the device's own opening hours
                Db.Exec("INSERT INTO devicesSchedules (idDevicesSchedules, idDevices, weekDay, startHour, endHour) VALUES (UUID(), @id, @day, '00:00', '23:59:59')",
                    "@id", Dev, "@day", (int)DateTime.Now.DayOfWeek);
                // None of these three people gets a per-device allowance. Any grant below
                // therefore comes from the device's own decision or hours.
                string idEmp = Employee(1001, null);
                string idVis = Visitor(2001, null);
                string idEmp2 = Employee(1002, null);
                // an Inbio controller's door 1 counts for time, not for access
                Db.Exec("UPDATE devices SET type = @inbio WHERE idDevices = @id", "@inbio", Oids.oidDevicesTypeZKInbio, "@id", Dev2);
                Db.Exec("INSERT INTO devicesInbioConfigurations (idDevicesInbioConfigurations, idDevices, doorNumber, isTimeDoor, isAccessDoor) VALUES (UUID(), @id, 1, 1, 0)", "@id", Dev2);
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    // Granted although 1001 has no allowance on Dev, because this record-only
                    // terminal uses its own opening hours.
                    Assert.Equal(Granted, Present(bio, client, "VERIFY 1001", "1001").IdMovimentType);
                    Assert.Equal(Granted, Present(bio, client, "VERIFY 2001", "2001").IdMovimentType);
                    DataTable emp = Movements("idEmployees", idEmp);
                    Assert.Equal(Granted, emp.Rows[0]["movimentType"]);
                    Assert.True(Convert.ToBoolean(emp.Rows[0]["isTimeMoviment"]));
                    Assert.Equal(Granted, Movements("idVisitors", idVis).Rows[0]["movimentType"]);

                    // ControlID decided already: attState 1 = exit, event 22 (schedule violation) = denied
                    Assert.Equal(Denied, Present(controlId, client, "VERIFY 1002 1 1 -1 -1 22", "1002").IdMovimentType);
                    // earlier is 1 because 1002 already got the denied broadcast from the line
                    // above.
                    OnlineMoviments_SC entry = Present(controlId, client, "VERIFY 1002 1 0 1 -1 7", "1002", 1);
                    Assert.Equal(Granted, entry.IdMovimentType);
                    DataTable emp2 = Movements("idEmployees", idEmp2);
                    Assert.Equal(Oids.oidMovimentsDirectionExit, emp2.Rows[0]["idMovimentsDirection"]);
                    Assert.Equal(Oids.oidMovimentsDirectionEntry, emp2.Rows[1]["idMovimentsDirection"]);
                    // Both flags are checked in one string: the entry is a time movement and not
                    // an access movement, as set by the Inbio door 1 configuration.
                    Assert.Equal("True False", Convert.ToBoolean(emp2.Rows[1]["isTimeMoviment"]) + " " + Convert.ToBoolean(emp2.Rows[1]["isAccessMoviment"]));

                    // The LCD is still reset on the ControlID terminal, though no door command is
                    // sent.
                    Assert.NotNull(controlId.WaitLine("LCD 0 0"));
                    // The sum is zero only if neither terminal got any OPEN or RELAY line.
                    Assert.Equal(0, bio.Count("OPEN") + controlId.Count("OPEN") + bio.Count("RELAY") + controlId.Count("RELAY"));
                }
            }
        }

        #endregion

        #region Suprema, Virdi and Anviz

        [Fact]
        public void SupremaLogRecordsWorkEntriesAndExitsAndChecksCardReadsAgainstTheSchedule()
        {
            Db.Reset();
            // Starts as a pure time clock. The flags are changed further down while the manager
            // runs.
            using (FakeDevice device = Terminal(Dev, "ControlBioSuprema", "SUPREMA_BIOSTATION", "SupremaBiostation", "isTimeDevice = 1, isAccessDevice = 0"))
            {
                string idEmp = Employee(1001, Dev);
                string idOff = Employee(1002, null);
                string idVis = Visitor(2001, Dev);
                string idVisOff = Visitor(2002, null);
                // Readings are a minute apart from 00:01 today, so they sort by movimentDate. For
                // example, at(3) is today at 00:04:00.
                DateTime start = DateTime.Today.AddMinutes(1);
                Func<int, string> at = minutes => start.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ss");
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    // TnaEvent 0 and 1: work entry and exit; other events on a time clock alternate
                    Assert.Equal("Entrada", Present(device, client, "SUPREMA 1001 0 1 " + at(0), "1001").MovimentType);
                    Assert.Equal("Saída", Present(device, client, "SUPREMA 1001 1 1 " + at(1), "1001", 1).MovimentType);
                    // With TnaEvent -1 the time clock alternates. After the exit above, this
                    // reading is a work entry, and the next one an exit.
                    Present(device, client, "SUPREMA 1001 -1 1 " + at(2), "1001", 2);
                    OnlineMoviments_SC last = Present(device, client, "SUPREMA 1001 -1 1 " + at(3), "1001", 3);
                    Assert.Equal("Colaborador 1001", last.Name);
                    Assert.Equal("Saída", last.MovimentType);
                    // The device name in the broadcast comes from the device row, which is named
                    // after the fake device's port.
                    Assert.Equal("Terminal " + device.Port, last.DeviceName);
                    DataTable movs = Movements("idEmployees", idEmp);
                    // The four rows compared at once, by the movimentType column that Movements
                    // selects first.
                    Assert.Equal(new object[] { Oids.oidMovimentsTypeEntryWork, Oids.oidMovimentsTypeExitWork, Oids.oidMovimentsTypeEntryWork, Oids.oidMovimentsTypeExitWork },
                        new object[] { movs.Rows[0][0], movs.Rows[1][0], movs.Rows[2][0], movs.Rows[3][0] });

                    // a visitor's card read (MIFARE) in schedule opens relay 0
                    Present(device, client, "SUPREMA 2001 -1 3 " + at(4), "2001");
                    Assert.Equal("OPEN 0 5 0 " + Dev, device.WaitLine("OPEN"));
                    Assert.Equal(Granted, Movements("idVisitors", idVis).Rows[0]["movimentType"]);
                    // Visitor 2002 has no allowance, so the same card read at the same minute is
                    // recorded as Denied and opens nothing.
                    Present(device, client, "SUPREMA 2002 -1 3 " + at(4), "2002");
                    Assert.Equal(Denied, Movements("idVisitors", idVisOff).Rows[0]["movimentType"]);

                    // on an access terminal an employee's card read is judged by the schedule
                    Db.Exec("UPDATE devices SET isTimeDevice = 0, isAccessDevice = 1 WHERE idDevices = @id", "@id", Dev);
                    // earlier is 4: 1001 already has four broadcasts from the time-clock readings.
                    Assert.Equal("Acesso autorizado", Present(device, client, "SUPREMA 1001 -1 3 " + at(5), "1001", 4).MovimentType);
                    // on a time and access terminal too: a denied card read is no work entry
                    Db.Exec("UPDATE devices SET isTimeDevice = 1 WHERE idDevices = @id", "@id", Dev);
                    Assert.Equal("Acesso negado", Present(device, client, "SUPREMA 1002 -1 3 " + at(6), "1002").MovimentType);
                    // Rows[4] is 1001's card read at at(5), stored as an access grant rather than
                    // a work movement.
                    Assert.Equal(Granted, Movements("idEmployees", idEmp).Rows[4]["movimentType"]);
                    Assert.Equal(Denied, Movements("idEmployees", idOff).Rows[0]["movimentType"]);
                    // One OPEN for visitor 2001 and one for employee 1001 on the access terminal.
                    // The denied reads open nothing.
                    Assert.Equal(2, device.Count("OPEN"));
                }
            }
        }

        [Fact]
        public void VirdiAndAnvizEventsFindTheirTerminalByNumberAndOpenIt()
        {
            Db.Reset();
            // number = 7 and number = 8 set the terminal numbers. The VIRDI and ANVIZ lines carry
            // only the person's number.
            using (FakeDevice virdi = Terminal(Dev, "ControlVirdi", "VIRDI_AC_640", "ZKATF", "number = 7"))
            using (FakeDevice anviz = Terminal(Dev2, "ControlAnviz", "ZEM560", "ZKATF", "number = 8"))
            {
                string idEmp = Employee(1001, Dev);
                string idVis = Visitor(2001, Dev2);
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    Assert.Equal(Granted, Present(virdi, client, "VIRDI 1001", "1001").IdMovimentType);
                    Assert.Equal("OPEN 1 5 0 " + Dev, virdi.WaitLine("OPEN"));
                    // The movement is stored on the Virdi terminal's own device id.
                    Assert.Equal(Dev, Movements("idEmployees", idEmp).Rows[0]["idDevices"]);

                    Assert.Equal(Granted, Present(anviz, client, "ANVIZ 2001", "2001").IdMovimentType);
                    Assert.Equal("OPEN 1 5 0 " + Dev2, anviz.WaitLine("OPEN"));
                    Assert.Equal(Dev2, Movements("idVisitors", idVis).Rows[0]["idDevices"]);
                }
            }
        }

        #endregion

        #region Connection and door status

        [Fact]
        public void ConnectionEventsBroadcastStatusErrorsAndDoorStatusAndStoreTheLastCommunication()
        {
            Db.Reset();
            // Binding to port 0 gets a free port. The listener is stopped right away, so nothing
            // is listening there when the manager starts.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Db.AddDevice(Dev, "ControlGaroa", "ZEM560", "ZKATF", port);
            // Reads the device row again on each call, so the waits below see updates written by
            // the manager.
            Func<object> lastCommunication = () => Db.Table("SELECT lastCommunication FROM devices WHERE idDevices = @id", "@id", Dev).Rows[0][0];
            using (Manager manager = new Manager())
            using (Client client = new Client(manager.Port))
            {
                // nobody listens: the failed connection at the start stored the last communication
                Assert.NotEqual(DBNull.Value, lastCommunication());
                // CONNECT_DEVICE while nothing listens must produce an ErrorDevice_SC with a
                // non-empty Error for this device.
                client.Send(new CommandMessage_CS(CommandType.CONNECT_DEVICE, Dev).GetByteListFromObject());
                Assert.NotNull(client.WaitFor<ErrorDevice_SC>(m => m.DeviceID == Dev && m.Error != ""));

                // Now a listener sits on the device's port, so the next connect attempt succeeds
                // and the test plays the terminal side by hand.
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                try
                {
                    client.Send(new CommandMessage_CS(CommandType.CONNECT_DEVICE, Dev).GetByteListFromObject());
                    // Waits until the manager's connection is queued before accepting, so
                    // AcceptTcpClient does not block the test.
                    Assert.True(Wait.Until(() => listener.Pending()));
                    using (TcpClient peer = listener.AcceptTcpClient())
                    {
                        Assert.NotNull(client.WaitFor<StatusDevice_SC>(m => m.DeviceID == Dev && m.Status));
                        // UTF-8 without BOM, LF line ends and AutoFlush, so each WriteLine reaches
                        // the manager as one whole line at once.
                        StreamWriter line = new StreamWriter(peer.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                        // The door state is given once as "1" and then as the word DoorClosed. The
                        // two DOOR forms map to IsOpen true and false for door "2".
                        line.WriteLine("DOOR 2 1");
                        Assert.NotNull(client.WaitFor<DoorStatus_SC>(m => m.DeviceID == Dev && m.DoorID == "2" && m.IsOpen));
                        line.WriteLine("DOOR 2 DoorClosed");
                        Assert.NotNull(client.WaitFor<DoorStatus_SC>(m => m.DeviceID == Dev && m.DoorID == "2" && !m.IsOpen));
                        // Clears lastCommunication before hanging up, so the check after the
                        // disconnect proves the disconnect wrote it.
                        Db.Exec("UPDATE devices SET lastCommunication = NULL WHERE idDevices = @id", "@id", Dev);
                    }
                    // the terminal hung up: status false after the true one, last communication stored
                    int connected = client.All<StatusDevice_SC>().FindIndex(m => m.Status);
                    Assert.True(Wait.Until(() => client.All<StatusDevice_SC>().FindLastIndex(m => !m.Status) > connected));
                    Assert.True(Wait.Until(() => lastCommunication() != DBNull.Value));
                }
                finally
                {
                    // Stopped in finally, so the port is freed even when an assertion fails.
                    listener.Stop();
                }
            }
        }

        #endregion

        #region Active tags

        [Fact]
        public void NewActiveTagsAreProcessedAndHeldUntilTheStandByReleasesThem()
        {
            Db.Reset();
            using (FakeDevice device = Terminal(Dev, "ControlLippQuick", "ZEM560", "ZKATF"))
            {
                string idEmp = Employee(1001, Dev);
                // The employee's card is stored as 123456. The terminal reports it with leading
                // zeros.
                Db.Exec("INSERT INTO RfidCards (idEmployees, number) VALUES (@id, '123456')", "@id", idEmp);
                string idVis = Visitor(2001, Dev);
                // The visitor's card 777 is valid from an hour ago to an hour from now, so it
                // counts at the time of the read.
                Db.Exec("INSERT INTO VisitorCardRequisition (idVisitors, cardNumber, startDate, endDate) VALUES (@id, '777', @from, @to)",
                    "@id", idVis, "@from", DateTime.Now.AddHours(-1), "@to", DateTime.Now.AddHours(1));
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    // a tag read as 00123456 is the employee's card 123456; 777 the visitor's; 999 nobody's.
                    // The first two come in one batch: each has its movement
                    Assert.Equal(Granted, Present(device, client, "TAGNEW 00123456 777", "1001").IdMovimentType);
                    // The second tag of the batch may be broadcast after Present returns, so it is
                    // waited for separately.
                    Assert.True(Wait.Until(() => client.All<OnlineMoviments_SC>().Exists(m => m.Number == "2001")));
                    Assert.Equal(Granted, client.All<OnlineMoviments_SC>().Find(m => m.Number == "2001").IdMovimentType);
                    // A tag matching no card is broadcast as "-1" and denied.
                    Assert.Equal(Denied, Present(device, client, "TAGNEW 999", "-1").IdMovimentType);
                    // One OPEN for each of the two known tags, none for 999.
                    Assert.True(Wait.Until(() => device.Count("OPEN 1 5 0 " + Dev) == 2));

                    // read again within the stand-by: held, nothing recorded
                    device.Send("TAGNEW 00123456");
                    // earlier is 1 because 999 already gave the first "-1" broadcast.
                    Present(device, client, "TAGNEW 998", "-1", 1);
                    Assert.Equal(1, Movements("idEmployees", idEmp).Rows.Count);

                    // each tag waits tagReadingStandBy (App.config: 90 s) for its release; the test
                    // moves its time on rather than wait, and the manager's timer releases it
                    Hashtable held = (Hashtable)Manager.Field(((Hashtable)Manager.Field(manager.Devices, "_deviceReadedTagManag"))[Dev], "_tagsToRemove");
                    DateTime release = (DateTime)held["00123456"];
                    // The range 80–91 s around now allows for the 90 s stand-by and the time taken
                    // since the read.
                    Assert.InRange(release, DateTime.Now.AddSeconds(80), DateTime.Now.AddSeconds(91));
                    // Setting the release time to now, under a lock on the table, makes the tag
                    // due at the timer's next pass.
                    lock (held) held["00123456"] = DateTime.Now;
                    Assert.True(Wait.Until(() => !held.ContainsKey("00123456")));
                    // After the release the same tag is processed again: a second movement and a
                    // third OPEN.
                    Present(device, client, "TAGNEW 00123456", "1001", 1);
                    Assert.Equal(2, Movements("idEmployees", idEmp).Rows.Count);
                    Assert.Equal(3, device.Count("OPEN"));
                }
            }
        }

        #endregion

        #region Zone capacity

        [Fact]
        public void AGrantThatFillsTheZoneTakesTheOthersOffItsControllersAndTheExitGivesThemBack()
        {
            Db.Reset();
            // The INBIO_MV100 connection makes the terminal take the INBIODEL and INBIOSET command
            // lines.
            using (FakeDevice device = Terminal(Dev, "Terminal", "INBIO_MV100", "ZKInbio"))
            {
                string idZone = Db.NewId();
                // A capacity of 1 means one grant fills the zone.
                Db.Exec("INSERT INTO accessZones (idAccessZones, code, maxCapacity) VALUES (@id, 'Z1', 1)", "@id", idZone);
                Db.Exec("INSERT INTO accessZonesDevices (idAccessZones, idDevices) VALUES (@z, @d)", "@z", idZone, "@d", Dev);
                Employee(1001, Dev);
                using (Manager manager = new Manager())
                using (Client client = Client.Connect(manager, Dev))
                {
                    // The manager's connection for Dev is taken from DeviceList, so authorizations
                    // can be set on the controller directly.
                    DeviceConnection controller = (DeviceConnection)manager.Devices.DeviceList[Dev];
                    // 100 is not inside: that it is part of 1001 does not count
                    Assert.True(controller.SetUserAuthorize("1001", "1", 1) && controller.SetUserAuthorize("55", "1", 1) && controller.SetUserAuthorize("100", "1", 1));

                    Assert.Equal(Granted, Present(device, client, "VERIFY 1001", "1001").IdMovimentType);
                    // Filling the zone removes the other two pins from the controller, 1001 kept,
                    // and the count is exactly 2.
                    Assert.True(Wait.Until(() => device.Count("INBIODEL") == 2));
                    Assert.NotNull(device.WaitLine("INBIODEL userauthorize Pin=55"));
                    Assert.NotNull(device.WaitLine("INBIODEL userauthorize Pin=100"));
                    // The two removed authorizations are kept as rows, so they can be restored
                    // later.
                    Assert.Equal(2, Db.Table("SELECT strData FROM devicesInbioAuthorizations WHERE idDevices = @id", "@id", Dev).Rows.Count);

                    // the second reading is the exit: the zone has room again
                    Assert.Equal("Saída", Present(device, client, "VERIFY 1001", "1001", 1).Direction);
                    // The restore sends pin 55's authorization again. That makes this line's count
                    // reach 2, together with the one from the direct authorization above.
                    Assert.True(Wait.Until(() => device.Count("INBIOSET userauthorize Pin=55 AuthorizeTimezoneId=1 AuthorizeDoorId=1") == 2));
                    // Once restored, the stored authorizations are cleared from every device.
                    Assert.True(Wait.Until(() => Db.Table("SELECT strData FROM devicesInbioAuthorizations").Rows.Count == 0));
                }
            }
        }

        #endregion
    }
}
