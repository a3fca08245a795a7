/*
 * Runs the device command queue and the grant queue against loopback fake terminals, and checks
 * both the lines each terminal receives and what each commandsDevices row records. Command stores
 * one pending row per call, with createdAt rising a second at a time. Rows rebuilds the devices,
 * the employee, its card and the time zone that the command texts name. A Manager is started only
 * after those rows exist, and then Program.RunQueues makes a pass over the queues. The first test
 * runs that pass on its own thread so the test can answer the terminal's card and enroll prompts;
 * the others call it directly, and one calls it again to run rows left pending.
 */
using System;
using System.Data;
using System.Threading;
using AccessUtils;
using DeviceConnections;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// The device command queue (CheckCommands) and the grant queue (CheckGrant), run as the start's
    /// queue timer runs them (Program.RunQueues), with terminals on loopback.
    /// </summary>
    public class QueueTests
    {
        /// <summary>
        /// Fixed ids let the command texts below name the devices, the time zone and the employee.
        /// Rows inserts matching rows under these ids, with the employee number 1502 and card 777
        /// that the expected device lines carry.
        /// </summary>
        private const string A = "7a000000-0000-4000-8000-0000000000a1";   // ZK terminal that keeps time zones
        private const string I = "7a000000-0000-4000-8000-0000000000a2";   // Inbio controller
        private const string M = "7a000000-0000-4000-8000-0000000000a3";   // Inbio MV100 (multi-card)
        private const string Tz = "7a000000-0000-4000-8000-0000000000b1";
        private const string Ana = "7a000000-0000-4000-8000-0000000000c1"; // employee 1502, card 777

        /// <summary>
        /// Starts an hour back and gains one second per queued command, so every createdAt is in
        /// the past and strictly later than the one before. xUnit builds a new instance for each
        /// test, so each test starts its stamps from a fresh base.
        /// </summary>
        private DateTime _at = DateTime.Now.AddHours(-1);

        /// <summary>A pending command; each one a second after the one before, so they run in the order written.</summary>
        private string Command(string idDevice, string type, string command)
        {
            string id = Db.NewId();
            // The stamp moves before the insert, so the first command sits one second after the
            // base and no two rows share a stamp.
            _at = _at.AddSeconds(1);
            Db.Exec("INSERT INTO commandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, createdAt) VALUES (@id, @dev, @type, @cmd, @at)",
                "@id", id, "@dev", idDevice, "@type", type, "@cmd", command, "@at", _at);
            return id;
        }

        /// <summary>
        /// Rows[0] throws when no row has the id, so a command row that vanished fails the test
        /// instead of reading as unprocessed.
        /// </summary>
        private static DataRow Row(string idCommand)
        {
            return Db.Table("SELECT processed, result, error FROM commandsDevices WHERE idCommandsDevices = @id", "@id", idCommand).Rows[0];
        }

        /// <summary>Terminal A (time zones), controllers I and M when given, employee Ana with card 777 and time zone 1.</summary>
        private static void Rows(FakeDevice a, FakeDevice i = null, FakeDevice m = null)
        {
            Db.Reset();
            Db.AddDevice(A, "Terminal", "ZEM560", "ZKATF", a.Port);
            // Only A is flagged as a time zone device, and every schedule case in the first test
            // is aimed at A.
            Db.Exec("UPDATE devices SET isTimeZoneDevice = 1 WHERE idDevices = @id", "@id", A);
            // The controllers are optional: the grant and error tests pass only the first
            // terminal.
            if (i != null)
                Db.AddDevice(I, "Terminal", "ZKInbio", "ZKInbio", i.Port);
            if (m != null)
                Db.AddDevice(M, "Terminal", "INBIO_MV100", "ZKInbio", m.Port);
            Db.AddEmployee(Ana, 1502, "Ana");
            // Card 777 is the number the first SendUser case expects in its USER line, and time
            // zone number 1 is the one the TZINFO and USERTZ lines carry.
            Db.Exec("INSERT INTO RfidCards (idEmployees, number) VALUES (@id, '777')", "@id", Ana);
            Db.Exec("INSERT INTO TimeZones (idTimeZones, number) VALUES (@id, 1)", "@id", Tz);
        }

        [Fact]
        public void CheckCommandsDrivesTheDeviceOfEachTypeAndRecordsItsResult()
        {
            using (FakeDevice a = new FakeDevice())
            using (FakeDevice i = new FakeDevice())
            using (FakeDevice m = new FakeDevice())
            {
                Rows(a, i, m);
                // Visitor 2001 exists only in the database. GetUsers later finds the same number
                // on the terminal, lends the visitor that card and links it; the group-99 SendUser
                // case and the final asserts rely on that.
                Db.Exec("INSERT INTO Visitors (number, name) VALUES (2001, 'Visita')");
                // type, device, command, the line the device gets ("": none), result, error
                string[][] cases =
                {
                    new[] { Oids.oidCommandsSendUser, A, "1502|true|true|false|false|true|0|0|true", "USER 1502 0 1 777", "1", "" },
                    new[] { Oids.oidCommandsSetSchedule, A, Tz, "TZINFO 1", "1", "" },
                    new[] { Oids.oidCommandsSetUserSchedule, A, Ana + "|" + Tz, "USERTZ 1502 1,2,3,1", "1", "" },
                    new[] { Oids.oidCommandsSetDeviceSchedule, A, Tz, "USERTZ 1502 1", "1", "" },
                    new[] { Oids.oidCommandsSetAccessTime, A, "08:00;12:00;14:00;18:00;00:00;00:00", "ACCESSTIME 08:00-12:00 14:00-18:00 00:00-00:00", "1", "" },
                    new[] { Oids.oidCommandsSetClockTime, A, "", "TIME ", "1", "" },
                    new[] { Oids.oidCommandsSetSystemInfo, A, "true;true;false;1;2;3;4;26", "CONFIG EnableData=True;Volume=True;Overtime=False;OvertimeMax=1", "1", "" },
                    new[] { Oids.oidCommandsReadConfig, A, "", "", "1", "" },
                    new[] { Oids.oidCommandsReadSystemInfo, A, "", "", "1", "" },
                    new[] { Oids.oidCommandsReadCard, A, "", "READCARD", "1", "" },
                    new[] { Oids.oidCommandsEnrollUsers, A, "1502", "ENROLL -1 -1", "1", "" },
                    new[] { Oids.oidCommandsGetUsers, A, "0|false|true", "", "1", "" },
                    // again, only linking the users to the terminal: a known employee's link is replaced
                    new[] { Oids.oidCommandsGetUsers, A, "0|false|false", "", "1", "" },
                    // group 99: sent as a visitor, with the card GetUsers lent it
                    new[] { Oids.oidCommandsSendUser, A, "2001|false|true|false|false|true|99|0|true", "USER 2001 0 1 555 0 Visita", "1", "" },
                    new[] { Oids.oidCommandsDeleteAdministrators, A, "", "CLEARADMIN", "1", "" },
                    new[] { Oids.oidCommandsDeleteMovements, A, "", "CLEARLOG", "1", "" },
                    new[] { Oids.oidCommandsDeleteUsers, A, "3001", "DELUSER 3001", "1", "" },
                    new[] { Oids.oidCommandsSetEvents, I, "EventType=1\tName=Porta", "INBIOSET events EventType=1 Name=Porta", "1", "" },
                    new[] { Oids.oidCommandsDeleteEvents, I, "EventType=1", "INBIODEL events EventType=1", "1", "" },
                    new[] { Oids.oidCommandsSetInbioData, I, "1|userauthorize|Pin=1502\tAuthorizeTimezoneId=1\tAuthorizeDoorId=15|||", "INBIOSET userauthorize Pin=1502 AuthorizeTimezoneId=1 AuthorizeDoorId=15", "1", "" },
                    new[] { Oids.oidCommandsSetParameters, I, "Door1Delay=5", "PARAM Door1Delay=5", "1", "" },
                    new[] { Oids.oidCommandsSetMulticard, M, "1|1|10|20|||", "INBIOSET multimcard Index=1 DoorId=1 Group1=10 Group2=20", "1", "" },
                    new[] { Oids.oidCommandsDeleteMulticard, M, "1", "INBIODEL multimcard Index=1", "1", "" },
                    new[] { Oids.oidCommandsDisconnect, A, "", "", "1", "" },
                    new[] { Oids.oidCommandsConnect, A, "", "", "1", "Terminal conectado com sucesso" },
                };
                // Every command is queued before the Manager starts, one stamp apart, so ids[n]
                // belongs to cases[n] and the queue meets the cases in table order.
                string[] ids = new string[cases.Length];
                for (int n = 0; n < cases.Length; n++)
                    ids[n] = Command(cases[n][1], cases[n][0], cases[n][2]);

                // The Manager is built after the rows, because the device list it holds is read
                // from the devices table at start, as StartTests shows.
                using (Manager manager = new Manager())
                {
                    FakeDevice[] devices = { a, i, m };
                    int[] start = new int[3];
                    // Each terminal's TIME line shows the start has reached it. Recording the line
                    // count there keeps later searches from matching lines of the start, such as
                    // that TIME line against the SetClockTime case's expected "TIME ".
                    for (int d = 0; d < 3; d++)
                    {
                        Assert.NotNull(devices[d].WaitLine("TIME"));
                        start[d] = devices[d].Lines.Length;
                    }
                    // users enrolled at the terminal alone: 3001 is nobody yet, 2001 is a visitor
                    DeviceConnection terminal = (DeviceConnection)manager.Devices.DeviceList[A];
                    // These users go straight onto the fake terminal, with no employee row for
                    // 3001 and only a visitor row for 2001, so the GetUsers cases have something
                    // to import.
                    terminal.SetUserInfo(3001, "Novo", "", 0, true, "123456", true, "", "", "");
                    terminal.SetUserInfo(2001, "Visita", "", 0, true, "555", true, "", "", "");

                    // the queues run apart, so that the terminal can answer READCARD and ENROLL
                    Thread queues = new Thread(() => Program.RunQueues(manager.Form));
                    queues.Start();
                    // The prompts are answered in table order: ReadCard is queued before
                    // EnrollUsers, so READCARD comes first.
                    Assert.NotNull(a.WaitLine("READCARD"));
                    a.Send("CARDREAD 999");
                    Assert.NotNull(a.WaitLine("ENROLL "));
                    a.Send("ENROLLED AAAA");
                    // Join waits at most 15 seconds, so a queue stuck on a prompt fails the test
                    // instead of hanging it.
                    Assert.True(queues.Join(15000));

                    for (int n = 0; n < cases.Length; n++)
                    {
                        string[] c = cases[n];
                        // The type's name from commandsDevicesType labels every assertion, so a
                        // failure names the command type rather than an index.
                        string name = Convert.ToString(Db.Scalar("SELECT name FROM commandsDevicesType WHERE idCommandsDevicesType = @t", "@t", c[0]));
                        DataRow row = Row(ids[n]);
                        Assert.True(Convert.ToBoolean(row["processed"]), name);
                        // Prefixing both sides with the name puts it into the diff when the result
                        // or the error differ. For the Connect case the expected text is the name,
                        // 1 and the success message.
                        Assert.Equal(name + " " + c[4] + " " + c[5], name + " " + row["result"] + " " + row["error"]);
                        int d = c[1] == A ? 0 : c[1] == I ? 1 : 2;
                        if (c[3] != "")
                            Assert.True(Wait.Until(() => Array.FindIndex(devices[d].Lines, start[d], l => l.StartsWith(c[3])) >= 0), name + ": " + c[3]);
                    }
                    Assert.Equal(Tz, Db.Scalar("SELECT idTimeZones FROM devices WHERE idDevices = @id", "@id", A));
                    // GetUsers ran twice; a single link row shows the second pass replaced the
                    // employee's link instead of adding one.
                    Assert.Equal(1, Db.Table("SELECT 1 FROM usersInDevice WHERE idDevices = @dev AND idEmployees = @id", "@dev", A, "@id", Ana).Rows.Count);
                    Assert.True(terminal.Connected);

                    // GetUsers imported 3001 as a new employee with its card (DeleteUsers then took it off the terminal)
                    Assert.Equal("Novo", Db.Scalar("SELECT name FROM Employees WHERE number = 3001"));
                    Assert.Equal("123456", Db.Scalar("SELECT c.number FROM RfidCards c JOIN Employees e ON e.idEmployees = c.idEmployees WHERE e.number = 3001"));
                    // No link remains for 3001 because DeleteUsers ran after the import.
                    Assert.Null(Db.Scalar("SELECT 1 FROM usersInDevice u JOIN Employees e ON e.idEmployees = u.idEmployees WHERE e.number = 3001"));
                    // ... and lent the visitor 2001 the card it has on the terminal, linked to the terminal
                    Assert.Equal("555", Db.Scalar("SELECT r.cardNumber FROM Visitors v JOIN VisitorCardRequisition r ON r.idVisitorCardRequisition = v.idVisitorCardRequisition WHERE v.number = 2001"));
                    Assert.NotNull(Db.Scalar("SELECT 1 FROM visitorsInDevice WHERE idDevices = @id AND number = 2001", "@id", A));
                    // The number of import audit rows for this sequence is pinned at three, so an
                    // import added or lost anywhere in it fails here.
                    Assert.Equal(3L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM systemAudit WHERE description LIKE 'Importado%'")));
                }
            }
        }

        [Fact]
        public void CheckGrantOpensTheRelayAndClosesTheRow()
        {
            using (FakeDevice a = new FakeDevice())
            {
                Rows(a);
                // The command text is the door: 2 comes out as the first argument of OPEN,
                // followed by 5, 0 and the device id.
                string grant = Command(A, Oids.oidCommandsGrantAccess, "2");
                using (Manager manager = new Manager())
                {
                    // The grant needs no answer from the terminal, so the queues run on the test
                    // thread.
                    Program.RunQueues(manager.Form);
                    Assert.NotNull(a.WaitLine("OPEN 2 5 0 " + A));
                    Assert.Equal("True 1", Row(grant)["processed"] + " " + Row(grant)["result"]);
                }
            }
        }

        [Fact]
        public void MalformedRowsAndUnknownOrDisconnectedDevicesAreErrorsNotStops()
        {
            FakeDevice gone = new FakeDevice();
            gone.Dispose();
            using (FakeDevice a = new FakeDevice())
            {
                Rows(a);
                Db.AddDevice(I, "Terminal", "ZEM560", "ZKATF", gone.Port);
                // Each command below is broken in one way: a user text cut short with a word where
                // a flag is read, an id in no device row, a device that is down, a word for a user
                // number, and a word for a door.
                string badUser = Command(A, Oids.oidCommandsSendUser, "1502|sim");
                string unknown = Command(Db.NewId(), Oids.oidCommandsDeleteAdministrators, "");
                string offline = Command(I, Oids.oidCommandsDeleteMovements, "");
                string badNumber = Command(A, Oids.oidCommandsDeleteUsers, "abc");
                string badGrant = Command(A, Oids.oidCommandsGrantAccess, "abre");
                using (Manager manager = new Manager())
                {
                    Program.RunQueues(manager.Form);
                    // a row that can't be read inside the command's own parsing is done with result 0
                    Assert.Equal("True 0 ", Row(badUser)["processed"] + " " + Row(badUser)["result"] + " " + Row(badUser)["error"]);
                    Assert.Equal("True 0 O terminal não foi encontrado na listagem", Row(unknown)["processed"] + " " + Row(unknown)["result"] + " " + Row(unknown)["error"]);
                    Assert.Equal("True 0 O terminal não se encontra conectado", Row(offline)["processed"] + " " + Row(offline)["result"] + " " + Row(offline)["error"]);
                    // a number that can't be read ends the pass and stays pending, as does a grant that can't be read
                    Assert.False(Convert.ToBoolean(Row(badNumber)["processed"]));
                    Assert.False(Convert.ToBoolean(Row(badGrant)["processed"]));
                    // With a 200 ms limit, WaitLine gives null when no line comes, which shows the
                    // unreadable numbers reached the terminal neither as a delete nor as an open.
                    Assert.Null(a.WaitLine("DELUSER", 200));
                    Assert.Null(a.WaitLine("OPEN", 200));

                    // ... but the queues are not left locked: once the rows are mended, the next pass runs them
                    Db.Exec("UPDATE commandsDevices SET command = '1502' WHERE idCommandsDevices = @id", "@id", badNumber);
                    Db.Exec("UPDATE commandsDevices SET command = '1' WHERE idCommandsDevices = @id", "@id", badGrant);
                    Program.RunQueues(manager.Form);
                    Assert.NotNull(a.WaitLine("DELUSER 1502"));
                    // The trailing space limits the match to door 1, so a line for a door such as
                    // 10 would not satisfy it.
                    Assert.NotNull(a.WaitLine("OPEN 1 "));
                    Assert.True(Convert.ToBoolean(Row(badNumber)["processed"]));
                }
            }
        }
    }
}
