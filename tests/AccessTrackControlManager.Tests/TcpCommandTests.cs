/*
 * Exercises the client commands served over TCP. Each test resets the database, opens loopback
 * fake terminals, starts a Manager and connects one or two Client objects to its port. It then
 * sends CommandMessage_CS messages whose parameter string packs the device id and the arguments
 * with ';' or '|'. Replies are matched by type through Ask, which picks the first reply of type T
 * that arrived after its own send. The tests then check the lines each fake terminal logged, the
 * rows written to the database, and for bad input that no reply or a failure value came back.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using DeviceConnections;
using TCP_Messages.ClientToServerMessages;
using TCP_Messages.ServerToClientMessages;
using Xunit;
using Cmd = AccessTrackControlManager.CommandType;

namespace AccessTrackControlManager.Tests
{
    /// <summary>The client commands of TCP_MessagesManager: a TCP client of the joined program, fake terminals, the database.</summary>
    public class TcpCommandTests
    {
        private const string A = "7c0d0000-0000-4000-8000-00000000000a";
        private const string B = "7c0d0000-0000-4000-8000-00000000000b";
        /// <summary>
        /// Unknown is never inserted as a device, so commands naming it test an id missing from the
        /// device list.
        /// </summary>
        private const string Unknown = "7c0d0000-0000-4000-8000-0000000000ff";
        private const string Emp1 = "7c0d0000-0000-4000-8000-000000000101";
        private const string Emp2 = "7c0d0000-0000-4000-8000-000000000102";
        private const string Tz2 = "7c0d0000-0000-4000-8000-000000000702";
        private const string Tz3 = "7c0d0000-0000-4000-8000-000000000703";
        private const string C = "7c0d0000-0000-4000-8000-00000000000c";
        private const string D = "7c0d0000-0000-4000-8000-00000000000d";
        private const string Vis = "7c0d0000-0000-4000-8000-000000000900";

        #region Helpers

        /// <summary>
        /// The defaults give the plain terminal most tests use; the controller test passes all
        /// three type strings itself.
        /// </summary>
        private static void AddTerminal(string id, int port, string deviceType = "Terminal", string connectionType = "ZEM560", string timeTrackType = "ZKATF")
        {
            Db.AddDevice(id, deviceType, connectionType, timeTrackType, port);
        }

        /// <summary>
        /// devicename is the name written to the terminal: employee 101's USER line carries it. An
        /// empty one leaves the terminal without a name, and GET_USERS then reads the name from the
        /// employee row.
        /// </summary>
        private static void AddEmployee(string id, int number, string name, string deviceName)
        {
            Db.Exec("INSERT INTO Employees (idEmployees, number, name, devicename) VALUES (@id, @n, @name, @dn)",
                "@id", id, "@n", number, "@name", name, "@dn", deviceName);
        }

        private static void AddTimeZone(string id, int number)
        {
            Db.Exec("INSERT INTO TimeZones (idTimeZones, number) VALUES (@id, @n)", "@id", id, "@n", number);
        }

        /// <summary>A loopback port where nothing listens: the terminal of a device row that can't connect.</summary>
        private static int ClosedPort()
        {
            // Port 0 makes the system pick a free port; stopping the listener at once leaves it
            // closed, so a device row pointing there fails to connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Command(Client client, Cmd command, string parameter)
        {
            client.Send(new CommandMessage_CS(command, parameter).GetByteListFromObject());
        }

        /// <summary>Sends the command and returns the next message of type T that comes back.</summary>
        private static T Ask<T>(Client client, Cmd command, string parameter) where T : class
        {
            // The count taken before sending lets the reply be picked by position. Entry [before]
            // is the first T that arrived after the send, so replies of the same type from earlier
            // steps are skipped.
            int before = client.All<T>().Count;
            Command(client, command, parameter);
            Assert.True(Wait.Until(() => client.All<T>().Count > before), command + ": no " + typeof(T).Name);
            return client.All<T>()[before];
        }

        private static string Ack(Client client, Cmd command, string parameter)
        {
            return Ask<ResponseAcknowledge_SC>(client, command, parameter).Message;
        }

        private static DeviceConnection Terminal(Manager manager, string id)
        {
            return (DeviceConnection)manager.Devices.DeviceList[id];
        }

        /// <summary>
        /// Counts the rows a query returns; the assertions use it to count link rows.
        /// </summary>
        private static int Rows(string sql, params object[] parameters)
        {
            return Db.Table(sql, parameters).Rows.Count;
        }

        #endregion

        [Fact]
        public void SendUserWritesEachUserToTheTerminalAndGetUsersReadsThemBack()
        {
            Db.Reset();
            AddEmployee(Emp1, 101, "Ana Silva", "ANA");
            AddEmployee(Emp2, 102, "Rui Costa", "");
            // of two cards the longest number is sent
            Db.Exec("INSERT INTO RfidCards (idEmployees, number) VALUES (@id, '12345'), (@id, '4567')", "@id", Emp1);
            Db.Exec("INSERT INTO Visitors (idVisitors, number, name) VALUES (@id, 900, 'Visitante Maria')", "@id", Vis);
            Db.Exec("INSERT INTO Faces (idPerson, template) VALUES (@id, 'RkFDRQ==')", "@id", Vis);
            // the visitor's validity comes from the first group with a schedule on the terminal
            Db.Exec("INSERT INTO VisitorsGroups (idVisitors, idGroups) VALUES (@id, 'g1'), (@id, 'g2')", "@id", Vis);
            // Only g1's schedule is on A. Its start 2020-01-01 becomes 20200101 in the VALIDITY
            // line, and with no end date in the row that line ends in 29991231.
            Db.Exec("INSERT INTO Schedules (idGroups, idDevices, idTimeZones, startDate) VALUES ('g1', @a, @tz, '2020-01-01'), ('g2', @b, @tz, '2020-01-01')",
                "@a", A, "@b", B, "@tz", Tz2);
            using (FakeDevice device = new FakeDevice())
            {
                AddTerminal(A, device.Port);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    DataTable users = new DataTable();
                    foreach (string column in new string[] { "deviceId", "enrollNumber", "hasPassword", "hasCard", "hasFingerPrint", "hasFace", "hasAccess", "previlege", "doorsInBio" })
                        users.Columns.Add(column, column == "deviceId" ? typeof(string) : column.StartsWith("has") ? typeof(bool) : typeof(int));
                    // Five rows: a card user, an admin with privilege 14, a visitor with privilege
                    // 99, an enroll number 0, and a row for a device that is not in the list.
                    users.Rows.Add(A, 101, false, true, false, false, true, 0, 0);
                    users.Rows.Add(A, 102, false, false, false, false, true, 14, 0);
                    users.Rows.Add(A, 900, false, false, false, true, true, 99, 0);
                    users.Rows.Add(A, 0, false, false, false, false, true, 0, 0);
                    users.Rows.Add(Unknown, 101, false, false, false, false, true, 0, 0);
                    client.Send(new SendUsersMessage_CS(users).GetByteListFromObject());

                    Assert.NotNull(client.WaitFor<UserSavedInTerminal_SC>(m => m.LastUser));
                    // Enroll number 0 gets no reply, and the unknown device's row is reported
                    // unsaved. The closing message carries device 0, enroll 0 and LastUser.
                    Assert.Equal(new string[] { A + " 101 True False", A + " 102 True False", A + " 900 True False", Unknown + " 101 False False", "0 0 True True" },
                        client.All<UserSavedInTerminal_SC>().ConvertAll(m => m.DeviceID + " " + m.EnrollNumber + " " + m.Saved + " " + m.LastUser));
                    Assert.Equal("USER 101 0 1 12345 0 ANA", device.WaitLine("USER 101"));
                    // The visitor's name reaches the terminal cut to its first eight characters,
                    // with card 0.
                    Assert.Equal("USER 900 0 1 0 0 Visitant", device.WaitLine("USER 900"));
                    Assert.Equal("VALIDITY 900 20200101 29991231", device.WaitLine("VALIDITY 900"));
                    // The face row added under the visitor's id makes the terminal receive a FACE
                    // line.
                    Assert.Equal("FACE 900 50 8", device.WaitLine("FACE 900"));
                    // Two employee links, for 101 and 102; the visitor is linked in
                    // visitorsInDevice instead.
                    Assert.Equal(2, Rows("SELECT 1 FROM usersInDevice WHERE idDevices = @d", "@d", A));
                    Assert.Equal(1, Rows("SELECT 1 FROM visitorsInDevice WHERE idDevices = @d AND number = 900", "@d", A));

                    // the names the terminal lacks come from the employees and visitors
                    Command(client, Cmd.GET_USERS, A + ";0");
                    Assert.NotNull(client.WaitFor<UsersOnTerminal_SC>(u => u.LastUser));
                    var read = client.All<UsersOnTerminal_SC>();
                    // Employee 101 keeps the terminal's name and its card. 102, sent without a
                    // name, is named from its employee row. 900 reads back with privilege 0
                    // although it was sent with 99.
                    Assert.Equal(new string[] { "101 ANA 12345 0 False", "102 Rui Costa 0 14 False", "900 Visitant 0 0 True" },
                        read.ConvertAll(u => u.EnrollNumber + " " + u.Name + " " + u.Card + " " + u.Privilege + " " + u.LastUser));
                    Assert.Equal(DeviceConnection.DevicesType.ZEM560, read[0].DeviceType);
                }
            }
        }

        [Fact]
        public void DeleteAdminAndDeleteUsersChangeTheTerminalAndTheDatabase()
        {
            Db.Reset();
            AddEmployee(Emp1, 101, "Ana Silva", "ANA");
            AddEmployee(Emp2, 102, "Rui Costa", "RUI");
            using (FakeDevice device = new FakeDevice())
            {
                AddTerminal(A, device.Port);
                foreach (string id in new string[] { Emp1, Emp2 })
                    Db.Exec("INSERT INTO usersInDevice (idUsersInDevice, idDevices, idEmployees, number) VALUES (UUID(), @d, @e, 0)", "@d", A, "@e", id);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // Privilege 14 makes 101 the terminal's one administrator, which the first
                    // READ_SYSINFO counts.
                    Terminal(manager, A).SetUserInfo(101, "ANA", "", 14, true, "", true, "", "", "");
                    Terminal(manager, A).SetUserInfo(102, "RUI", "", 0, true, "", true, "", "", "");
                    Assert.Contains("Utilizadores=2;Administradores=1;", Ask<ReadInfo_SC>(client, Cmd.READ_SYSINFO, A).Info);

                    AdminDeletedFromTerminal_SC admin = Ask<AdminDeletedFromTerminal_SC>(client, Cmd.DELETE_ADMIN, A);
                    Assert.Equal(A, admin.DeviceID);
                    Assert.True(admin.Deleted);
                    Assert.NotNull(device.WaitLine("CLEARADMIN"));
                    Assert.Contains("Utilizadores=2;Administradores=0;", Ask<ReadInfo_SC>(client, Cmd.READ_SYSINFO, A).Info);

                    // The parameter is the device and an enroll number joined by ';'. LastMessage
                    // is true because only one number was given.
                    UserDeletedFromTerminal_SC deleted = Ask<UserDeletedFromTerminal_SC>(client, Cmd.DELETE_USERS, A + ";101");
                    Assert.Equal(A + " 101 True True", deleted.DeviceID + " " + deleted.EnrollNumber + " " + deleted.Deleted + " " + deleted.LastMessage);
                    Assert.NotNull(device.WaitLine("DELUSER 101"));
                    // Only the deleted user's link goes; the other employee's link stays.
                    Assert.Equal(0, Rows("SELECT 1 FROM usersInDevice WHERE idEmployees = @e", "@e", Emp1));
                    Assert.Equal(1, Rows("SELECT 1 FROM usersInDevice WHERE idEmployees = @e", "@e", Emp2));
                    Assert.Contains("Utilizadores=1;", Ask<ReadInfo_SC>(client, Cmd.READ_SYSINFO, A).Info);
                    // a user the terminal no longer has
                    Assert.False(Ask<UserDeletedFromTerminal_SC>(client, Cmd.DELETE_USERS, A + ";101").Deleted);
                }
            }
        }

        [Fact]
        public void GetMovimentsOfflineImportsTheTerminalLogOnceAndSendsItBack()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                AddTerminal(A, device.Port);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // VERIFY fields map onto the movement by position: 102, 4, 1, 2, -1, -1, 7
                    // become enroll 102, verify mode 4, in/out 1, door 2 and work code 7, as the
                    // expected strings below show.
                    device.Send("VERIFY 101 1 0 -1 -1 -1 0 2024-05-02T08:00:00");
                    device.Send("VERIFY 102 4 1 2 -1 -1 7 2024-05-02T17:30:00");
                    // a ten-digit number is not sent; being the last row, the end comes as an empty movement
                    device.Send("VERIFY 1234567890 1 0 -1 -1 -1 0 2024-05-02T18:00:00");
                    // Waits until the terminal itself holds all three records before asking for
                    // them.
                    Assert.True(Wait.Until(() => Terminal(manager, A).GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows.Count == 3));

                    // The request runs twice and both times the same two movements come back,
                    // while the table still ends with three rows, so a repeated request imports
                    // nothing new.
                    for (int i = 0; i < 2; i++)
                    {
                        int before = client.All<OfflineMoviments_SC>().Count;
                        Command(client, Cmd.GET_MOVIMENTS_OFFLINE, A);
                        Assert.True(Wait.Until(() => client.All<OfflineMoviments_SC>().FindIndex(before, m => m.LastMoviment) >= 0));
                        Assert.Equal(new string[] { "101 1 0 0 2024-05-02 08:00:00 -1 False", "102 4 1 7 2024-05-02 17:30:00 2 False" },
                            client.All<OfflineMoviments_SC>().GetRange(before, 2).ConvertAll(m => m.EnrollNumber + " " + m.VerifyMode + " " + m.InOutMode + " " +
                                m.WorkCode + " " + m.Date + " " + m.DoorID + " " + m.LastMoviment));
                        // Position before + 2 is the closing message, with enroll number -1.
                        Assert.Equal(-1, client.All<OfflineMoviments_SC>()[before + 2].EnrollNumber);
                    }
                    Assert.Equal(3, Rows("SELECT 1 FROM MovimentsFromDevice WHERE idDevices = @d", "@d", A));
                    // Each request turns real-time events off and back on, which gives two OFF/ON
                    // pairs for the two requests.
                    Assert.True(Wait.Until(() => string.Join(",", Array.FindAll(device.Lines, l => l.StartsWith("REALTIME"))) == "REALTIME OFF,REALTIME ON,REALTIME OFF,REALTIME ON"));
                }
            }
        }

        [Fact]
        public void CommandsInSequenceActOnTheTerminalAndReturnWhatItReads()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                AddTerminal(A, device.Port);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // The VERIFY reaches the client as an online movement, and the CLOCK line sets
                    // the fake's clock to an old time that SET_DEVICE_TIME must replace.
                    device.Send("VERIFY 101");
                    device.Send("CLOCK 2001-01-01T00:00:00");
                    Assert.NotNull(client.WaitFor<OnlineMoviments_SC>());
                    Assert.True(Wait.Until(() => Terminal(manager, A).ReadSystemInfo().Contains("Registos=1;Hora=2001-01-01")));

                    Assert.Equal("Relogio sincronizado com sucesso.", Ack(client, Cmd.SET_DEVICE_TIME, A));
                    string info = Ask<ReadInfo_SC>(client, Cmd.READ_SYSINFO, A).Info;
                    // Hora= is followed by a 19-character timestamp such as 2001-01-01T00:00:00,
                    // which is parsed and must lie within a minute of now.
                    DateTime clock = DateTime.Parse(info.Substring(info.IndexOf("Hora=") + 5, 19));
                    Assert.InRange(clock, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

                    ResponseAcknowledge_SC deleted = Ask<ResponseAcknowledge_SC>(client, Cmd.DELETE_MOVIMENTS, A);
                    Assert.Equal(A + " Movimentos apagados com sucesso.", deleted.DeviceID + " " + deleted.Message);
                    Assert.NotNull(device.WaitLine("CLEARLOG"));
                    Assert.Contains("Registos=0;", Ask<ReadInfo_SC>(client, Cmd.READ_SYSINFO, A).Info);

                    // Six times pair into three ranges, so 08:00 and 12:00 become 08:00-12:00.
                    // This command gives no reply, so the test reads the terminal line instead.
                    Command(client, Cmd.SET_ACCESS_TIME, A + "|08:00;12:00;14:00;18:00;20:00;22:00");
                    Assert.Equal("ACCESSTIME 08:00-12:00 14:00-18:00 20:00-22:00", device.WaitLine("ACCESSTIME"));
                    // The eight values map by position. True, false and true give EnableData,
                    // Volume and Overtime, 10 gives OvertimeMax, and 60 and 26 later show as
                    // DuplicatePunchPeriod and WiegandFormat.
                    Assert.Equal("Configuração enviada com sucesso", Ack(client, Cmd.SET_SYSINFO, A + "|true;false;true;10;5;3;60;26"));
                    Assert.NotNull(device.WaitLine("CONFIG EnableData=True;Volume=False;Overtime=True;OvertimeMax=10;"));
                    // these two give no answer and change nothing on the terminal
                    int replies = client.All<object>().Count;
                    Command(client, Cmd.GET_ONLINE_MOVIMENTS, "");
                    Command(client, Cmd.RELEASE_ALL_DEVICES, "");

                    ReadInfo_SC config = Ask<ReadInfo_SC>(client, Cmd.READ_SYSCONFIG, A);
                    Assert.Equal(1, config.InfoType);
                    Assert.Contains("AccessTime=08:00-12:00 14:00-18:00 20:00-22:00;", config.Info);
                    Assert.Contains("DuplicatePunchPeriod=60;EnableData=True;", config.Info);
                    Assert.EndsWith("WiegandFormat=26", config.Info);
                    Assert.Equal(replies + 1, client.All<object>().Count);

                    Command(client, Cmd.GRANT_ACCESS, A + "|2");
                    Assert.Equal("OPEN 2 5 0 " + A, device.WaitLine("OPEN"));

                    Command(client, Cmd.START_ENROLL, A);
                    Assert.Equal("ENROLL -1 -1", device.WaitLine("ENROLL"));
                    device.Send("ENROLLED AQID");
                    Assert.Equal(new byte[] { 1, 2, 3 }, client.WaitFor<UserEnrollInTerminal_SC>().Template);

                    Command(client, Cmd.READ_CARD, A);
                    Assert.NotNull(device.WaitLine("READCARD"));
                    // The card number comes back as text with its leading zeros kept.
                    device.Send("CARDREAD 0004567");
                    Assert.Equal("0004567", client.WaitFor<ReadCardInTerminal_SC>().CardNumber);
                    // a terminal without users: one empty last user
                    UsersOnTerminal_SC none = Ask<UsersOnTerminal_SC>(client, Cmd.GET_USERS, A + ";0");
                    Assert.Equal("-1 True", none.EnrollNumber + " " + none.LastUser);
                    // FCP: users without a name are taken off the terminals, and the end still comes
                    using (new Setting("FCP", "true"))
                        Assert.True(Ask<UsersOnTerminal_SC>(client, Cmd.GET_USERS, A + ";0").LastUser);
                }
            }
        }

        [Fact]
        public void ConnectAndDisconnectDeviceAreBroadcastToEveryClient()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                AddTerminal(A, device.Port);
                AddTerminal(B, ClosedPort());
                using (Manager manager = new Manager())
                using (Client first = new Client(manager.Port))
                using (Client second = new Client(manager.Port))
                {
                    Client[] clients = { first, second };
                    // Whichever client asks, the status change reaches both.
                    Command(first, Cmd.DISCONNECT_DEVICE, A);
                    foreach (Client client in clients)
                        Assert.NotNull(client.WaitFor<StatusDevice_SC>(s => s.DeviceID == A && !s.Status));
                    Assert.False(Terminal(manager, A).Connected);

                    Command(first, Cmd.CONNECT_DEVICE, A);
                    foreach (Client client in clients)
                        Assert.NotNull(client.WaitFor<StatusDevice_SC>(s => s.DeviceID == A && s.Status));
                    Assert.True(Terminal(manager, A).Connected);
                    // already connected: announced again
                    Command(first, Cmd.CONNECT_DEVICE, A);
                    foreach (Client client in clients)
                        Assert.True(Wait.Until(() => client.All<StatusDevice_SC>().FindAll(s => s.DeviceID == A && s.Status).Count == 2));

                    // A is the first client's: the second's commands on it are refused until the devices are released
                    Command(second, Cmd.DISCONNECT_DEVICE, A);
                    Assert.True(Ask<StatusDevice_SC>(second, Cmd.READ_STATUS, A).Status);
                    Command(first, Cmd.RELEASE_ALL_DEVICES, "");
                    // A reply on the first client is awaited before the second client sends again.
                    Ask<StatusDevice_SC>(first, Cmd.READ_STATUS, A);
                    Command(second, Cmd.DISCONNECT_DEVICE, A);
                    // After the release, the second client's disconnect takes effect.
                    Assert.True(Wait.Until(() => !Terminal(manager, A).Connected));

                    // a terminal that can't be reached: its error and its status
                    Command(second, Cmd.CONNECT_DEVICE, B);
                    foreach (Client client in clients)
                    {
                        Assert.NotNull(client.WaitFor<ErrorDevice_SC>(e => e.DeviceID == B));
                        Assert.NotNull(client.WaitFor<StatusDevice_SC>(s => s.DeviceID == B && !s.Status));
                    }
                }
            }
        }

        [Fact]
        public void TimeZoneCommandsWriteTheTimeZonesToTheTerminals()
        {
            Db.Reset();
            AddEmployee(Emp1, 101, "Ana Silva", "ANA");
            AddTimeZone(Tz2, 2);
            AddTimeZone(Tz3, 3);
            AddEmployee(Emp2, 102, "Rui Costa", "RUI");
            // Employee 101's own zone is Tz2 (number 2) and 102's is Tz3 (number 3); the "0" case
            // below sends these.
            Db.Exec("INSERT INTO Schedules (idEmployees, idTimeZones) VALUES (@e, @tz), (@e2, @tz3)", "@e", Emp1, "@tz", Tz2, "@e2", Emp2, "@tz3", Tz3);
            using (FakeDevice deviceA = new FakeDevice())
            using (FakeDevice deviceB = new FakeDevice())
            using (FakeDevice deviceC = new FakeDevice())
            using (FakeDevice deviceD = new FakeDevice())
            {
                AddTerminal(A, deviceA.Port);
                // D, a Suprema terminal, is given each user with the card, which fails on a number past 32 bits
                AddTerminal(D, deviceD.Port, "Terminal", "ZEM560", "SupremaStandalone3BioLite");
                // 5000000000 exceeds 4294967295, the largest unsigned 32-bit value, so writing 101
                // to D fails.
                Db.Exec("INSERT INTO RfidCards (idEmployees, number) VALUES (@id, '5000000000')", "@id", Emp1);
                AddTerminal(B, deviceB.Port);
                // C keeps its users to a restricted time zone, which is not handed on to the other terminals
                AddTerminal(C, deviceC.Port);
                // C restricts to Tz2, number 2, which is why C receives USERTZ 101 2 when 101 is
                // given Tz3.
                Db.Exec("INSERT INTO devicesRestrictTimezones (idDevicesRestrictTimezones, idDevices, idTimeZones) VALUES (UUID(), @c, @tz)", "@c", C, "@tz", Tz2);
                // Flags every device, so all four take part in the user time zone command.
                Db.Exec("UPDATE devices SET isTimeZoneDevice = 1");
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // B gets no users, so it reports the user missing. D is given 101, so the
                    // write that fails is still attempted.
                    Terminal(manager, A).SetUserInfo(101, "ANA", "", 0, true, "", true, "", "", "");
                    Terminal(manager, A).SetUserInfo(102, "RUI", "", 0, true, "", true, "", "", "");
                    Terminal(manager, C).SetUserInfo(101, "ANA", "", 0, true, "", true, "", "", "");
                    Terminal(manager, D).SetUserInfo(101, "ANA", "", 0, true, "", true, "", "", "");

                    TimezoneStatus_SC status = Ask<TimezoneStatus_SC>(client, Cmd.SET_DEVICE_TIMEZONE, A + "|" + Tz3);
                    Assert.Equal(A + " " + Tz3 + " True", status.DeviceID + " " + status.Timezone + " " + status.Status);
                    Assert.NotNull(deviceA.WaitLine("TZINFO 3"));
                    // SET_DEVICE_TIMEZONE also stores the zone on the device row.
                    Assert.Equal(Tz3, Db.Table("SELECT idTimeZones FROM devices WHERE idDevices = @d", "@d", A).Rows[0][0]);

                    // ZKATF: three slots from the time zone's number and group 1; B hasn't the user
                    Command(client, Cmd.SET_USERS_TIMEZONE, Emp1 + "|" + Tz3);
                    Assert.NotNull(client.WaitFor<UserTimezoneStatus_SC>(s => s.LastMessage));
                    // B, which lacks the user, gets a False entry; the closing message has device
                    // 0 and LastMessage true.
                    Assert.Equal(new string[] { B + " " + Emp1 + " " + Tz3 + " False", "0 " + Emp1 + " " + Tz3 + " True" },
                        client.All<UserTimezoneStatus_SC>().ConvertAll(s => s.DeviceID + " " + s.EnrollNumber + " " + s.Timezone + " " + s.LastMessage));
                    // Number 3 gives slots 7, 8 and 9 (3n-2 to 3n) plus group 1, as number 1 gives
                    // 1,2,3,1 in the queue tests.
                    Assert.NotNull(deviceA.WaitLine("USERTZ 101 7,8,9,1"));
                    Assert.NotNull(deviceC.WaitLine("USERTZ 101 2"));

                    // "0": each user's own time zone
                    Assert.Equal("Horário atribuído ao terminal com sucesso", Ack(client, Cmd.SET_DEVICE_TIMEZONE_ID, A + "|0"));
                    Assert.NotNull(deviceA.WaitLine("USERTZ 101 2"));
                    Assert.NotNull(deviceA.WaitLine("USERTZ 102 3"));
                    Assert.Equal("Horário atribuído ao terminal com sucesso", Ack(client, Cmd.SET_DEVICE_TIMEZONE_ID, A + "|" + Tz3));
                    Assert.NotNull(deviceA.WaitLine("USERTZ 101 3"));

                    // the terminal disabled while the user is written is enabled again, though the write failed
                    int enabled = deviceD.Count("ENABLE 1");
                    // D is disabled and enabled once each for this command, although 101's
                    // oversized card makes the write fail.
                    Command(client, Cmd.SET_DEVICE_TIMEZONE_ID, D + "|" + Tz3);
                    Assert.True(Wait.Until(() => deviceD.Count("ENABLE 0") == enabled + 1));
                    Assert.True(Wait.Until(() => deviceD.Count("ENABLE 1") == enabled + 1));
                }
            }
        }

        [Fact]
        public void InbioCommandsWriteTheControllerTablesAndParameters()
        {
            Db.Reset();
            using (FakeDevice inbio = new FakeDevice())
            using (FakeDevice c3 = new FakeDevice())
            {
                // A has the connection type the parameter command accepts; B, with another
                // connection type, is refused below.
                AddTerminal(A, inbio.Port, "ControlInbio", "ZKInbio", "ZKInbio");
                AddTerminal(B, c3.Port, "ControlInbio", "C3_MV110", "ZKInbioDoors");
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // Parameters are separated by commas in the command and on the terminal line,
                    // and by ';' in the configuration read back.
                    Assert.Equal("Dados alterados com sucesso", Ack(client, Cmd.SET_INBIO_PARAMETERS, A + "|DoorName=Entrada,LockDelay=5|1"));
                    Assert.NotNull(inbio.WaitLine("PARAM DoorName=Entrada,LockDelay=5"));
                    Assert.Contains("DoorName=Entrada;LockDelay=5", Ask<ReadInfo_SC>(client, Cmd.READ_SYSCONFIG, A).Info);
                    // A last field of 0 still brings an acknowledgement, but with an empty
                    // message.
                    Assert.Equal("", Ack(client, Cmd.SET_INBIO_PARAMETERS, A + "|Mode=2|0"));
                    // the parameters are for ZKInbio controllers only
                    Assert.Equal("Não foi possível alterar dados", Ack(client, Cmd.SET_INBIO_PARAMETERS, B + "|Mode=2|1"));

                    // devID|operation|table|data|filter|options|sendResponse
                    Assert.Equal("Dados alterados com sucesso", Ack(client, Cmd.SET_USER_INFO_CONFIG, A + "|1|userauthorize|Pin=101\tAuthorizeTimezoneId=1\tAuthorizeDoorId=3|||1"));
                    Assert.NotNull(inbio.WaitLine("INBIOSET userauthorize Pin=101 AuthorizeTimezoneId=1 AuthorizeDoorId=3"));
                    // sendResponse 0 brings no acknowledgement, so the test waits on the
                    // controller line instead.
                    Command(client, Cmd.SET_USER_INFO_CONFIG, A + "|2|userauthorize|Pin=101|||0");
                    Assert.NotNull(inbio.WaitLine("INBIODEL userauthorize Pin=101"));

                    Assert.Equal("Evento enviado com sucesso", Ack(client, Cmd.SET_INBIO_EVENTS, A + "|Index=1\tEventType=8"));
                    Assert.NotNull(inbio.WaitLine("INBIOSET events Index=1 EventType=8"));
                    Command(client, Cmd.DELETE_INBIO_EVENTS, A + "|Index=1");
                    Assert.NotNull(inbio.WaitLine("INBIODEL events Index=1"));

                    // The fields after the device are index, door and groups one to five: 1, 2, 3,
                    // 4, 0, 0, 0.
                    ResponseAcknowledge_SC multiCard = Ask<ResponseAcknowledge_SC>(client, Cmd.SET_INBIO_MULTI_CARD, B + "|1|2|3|4|0|0|0");
                    Assert.Equal(B + " Configuração enviada com sucesso", multiCard.DeviceID + " " + multiCard.Message);
                    Assert.NotNull(c3.WaitLine("INBIOSET multimcard Index=1 DoorId=2 Group1=3 Group2=4 Group3=0 Group4=0 Group5=0"));
                    Command(client, Cmd.DELETE_INBIO_MULTI_CARD, B + "|1");
                    Assert.NotNull(c3.WaitLine("INBIODEL multimcard Index=1"));
                    // Seven replies: five acknowledgements from Ack, the configuration read by Ask
                    // and the multi-card acknowledgement. The two deletes and the row sent with
                    // sendResponse 0 add none.
                    Assert.Equal(7, client.All<object>().Count);
                }
            }
        }

        [Fact]
        public void CommandsOnUnknownOrDisconnectedTerminalsOrWithTooFewParametersFail()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                AddTerminal(A, device.Port);
                AddTerminal(B, ClosedPort());
                Db.Exec("UPDATE devices SET isTimeZoneDevice = 1");
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // no answer and nothing on the terminal
                    Command(client, Cmd.GRANT_ACCESS, A);
                    Command(client, Cmd.SET_ACCESS_TIME, A);
                    Command(client, Cmd.DELETE_USERS, A);
                    Command(client, Cmd.DELETE_USERS, A + ";0");
                    Command(client, Cmd.SET_INBIO_MULTI_CARD, A + "|1");
                    Command(client, Cmd.SET_DEVICE_TIME, B);
                    Command(client, Cmd.DELETE_MOVIMENTS, B);
                    // The one well-formed grant, sent after all the rejected commands.
                    Command(client, Cmd.GRANT_ACCESS, A + "|1");
                    Assert.Equal("OPEN 1 5 0 " + A, device.WaitLine("OPEN"));
                    Assert.True(Ask<StatusDevice_SC>(client, Cmd.READ_STATUS, A).Status);
                    // The status reply is the only message received, so none of the seven rejected
                    // commands answered.
                    Assert.Single(client.All<object>());
                    // Among OPEN, ACCESSTIME and DELUSER lines, only the valid grant's OPEN
                    // reached the terminal.
                    Assert.Single(Array.FindAll(device.Lines, l => l.StartsWith("OPEN") || l.StartsWith("ACCESSTIME") || l.StartsWith("DELUSER")));
                    // fewer than eight settings: nothing is written
                    Assert.Equal("Não foi possível alterar a configuração!", Ack(client, Cmd.SET_SYSINFO, A + "|true;false"));

                    Assert.False(Ask<StatusDevice_SC>(client, Cmd.READ_STATUS, B).Status);
                    Assert.False(Ask<UserDeletedFromTerminal_SC>(client, Cmd.DELETE_USERS, Unknown + ";101").Deleted);
                    Assert.False(Ask<UserDeletedFromTerminal_SC>(client, Cmd.DELETE_USERS, B + ";101").Deleted);
                    Assert.False(Ask<AdminDeletedFromTerminal_SC>(client, Cmd.DELETE_ADMIN, Unknown).Deleted);
                    Assert.False(Ask<AdminDeletedFromTerminal_SC>(client, Cmd.DELETE_ADMIN, B).Deleted);
                    // An enrollment on an unreachable terminal returns 768 zero bytes as the
                    // template.
                    Assert.Equal(new byte[768], Ask<UserEnrollInTerminal_SC>(client, Cmd.START_ENROLL, B).Template);
                    Assert.Equal("", Ask<ReadCardInTerminal_SC>(client, Cmd.READ_CARD, B).CardNumber);
                    Assert.Equal("", Ask<ReadInfo_SC>(client, Cmd.READ_SYSINFO, B).Info);
                    // An unreachable terminal still ends the movements with one closing message,
                    // enroll -1.
                    OfflineMoviments_SC none = Ask<OfflineMoviments_SC>(client, Cmd.GET_MOVIMENTS_OFFLINE, B);
                    Assert.Equal("-1 True", none.EnrollNumber + " " + none.LastMoviment);
                    Assert.False(Ask<TimezoneStatus_SC>(client, Cmd.SET_DEVICE_TIMEZONE, B + "|" + Tz3).Status);
                    Assert.Equal("Não foi possível atribuir o horário ao terminal.", Ack(client, Cmd.SET_DEVICE_TIMEZONE_ID, Unknown + "|0"));
                    Assert.Equal("Não foi possível alterar a configuração!", Ack(client, Cmd.SET_SYSINFO, B + "|true;false;true;10;5;3;60;26"));
                    Assert.Equal("Não foi possível sincronizar evento", Ack(client, Cmd.SET_INBIO_EVENTS, Unknown + "|Index=1"));
                    // No CONFIG line came for either refused SET_SYSINFO, the short one on A or
                    // the one on B.
                    Assert.Null(device.WaitLine("CONFIG", 200));
                }
            }
        }
    }
}
