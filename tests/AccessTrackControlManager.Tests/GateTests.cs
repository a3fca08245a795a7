/*
 * Runs the device manager end to end against fake devices on loopback. Each test resets the
 * database, then seeds devices, gates, zones and people. It starts a Manager, and sometimes a
 * Client to collect its broadcasts. A FakeDevice then sends text lines (LPR, COUNT, INBIO, UHF,
 * UHFSCHEDULE), and the test waits for the OPEN lines the manager writes back or for database
 * rows. The manager answers asynchronously, so the checks go through Wait.Until, WaitLine and
 * WaitFor instead of reading state straight away. The Device and Gate helpers build the rows most
 * tests share.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using AccessUtils;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// Plate cameras, people counters, Inbio linked events, UHF readers and scheduled gates
    /// (DeviceManager.PlateCountAndKeypadEvents.cs and DeviceManager.TicketsAndGateSchedules.cs).
    /// </summary>
    public class GateTests
    {
        /// <summary>
        /// Day names used to build the gates' per-day columns, open&lt;Day&gt; and
        /// closeGateTime&lt;Day&gt;.
        /// </summary>
        private static readonly string[] Days = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// A device row; a second device on loopback takes the address "localhost", because cameras
        /// and counters are found again by their address (GetDevicesByIp).
        /// </summary>
        private static string Device(FakeDevice fake, string deviceType, string connectionType, bool localhost = false)
        {
            // The device gets the given database and connection types, time-track type ZKATF and
            // the fake's port.
            string id = Db.NewId();
            Db.AddDevice(id, deviceType, connectionType, "ZKATF", fake.Port);
            if (localhost)
                Db.Exec("UPDATE devices SET ipAddress = 'localhost' WHERE idDevices = @id", "@id", id);
            return id;
        }

        /// <summary>
        /// A gate read by idReader: relay 1 of idRelays opens it, relay 2 closes it; its schedule is
        /// open every day from 00:00:00 to 23:59:59.
        /// </summary>
        private static string Gate(string idReader, string idRelays)
        {
            string id = Db.NewId();
            // Columns and values grow together. Each day adds its open flag (1) and a close time
            // of 23:59:59, giving fourteen extra column and value pairs after the loop.
            string columns = "", values = "";
            foreach (string day in Days)
            {
                columns += ", open" + day + ", closeGateTime" + day;
                values += ", 1, '2000-01-01 23:59:59'";
            }
            // The same relay device both opens and closes the gate; only the relay oids differ.
            Db.Exec("INSERT INTO gates (idGates, idDevices, idDeviceOpen, relayOpen, idDeviceClose, relayClose" + columns +
                ") VALUES (@id, @reader, @open, @relay1, @close, @relay2" + values + ")",
                "@id", id, "@reader", idReader, "@open", idRelays, "@relay1", Oids.oidRelay1, "@close", idRelays, "@relay2", Oids.oidRelay2);
            return id;
        }

        /// <summary>
        /// Writes the bytes to a new temp file and returns its path. The plate test expects the
        /// manager to delete the file once it has stored the image.
        /// </summary>
        private static string TempImage(byte[] bytes)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, bytes);
            return file;
        }

        [Fact]
        public void PlateOfAnEmployeeOpensTheGateOfTheCameraStoresTheImageAndBroadcasts()
        {
            Db.Reset();
            using (FakeDevice camera = new FakeDevice())
            using (FakeDevice controller = new FakeDevice())
            {
                // The camera owns the gate; the controller is the gate's relay device.
                string idCamera = Device(camera, "VTLInbio260", "VTLInbio260");
                // The controller is also a camera, with no gate of its own.
                string idController = Device(controller, "VTLInbio260", "InbioPro", true);
                Gate(idCamera, idController);
                string idAllowed = Db.NewId(), idOffSchedule = Db.NewId();
                Db.AddEmployee(idAllowed, 1, "Ana");
                Db.AddEmployee(idOffSchedule, 2, "Rui");
                // Only Ana is allowed today. Rui has a plate but no permission, which drives the
                // denied case.
                Db.AllowToday("idEmployees", idAllowed, idCamera);
                Db.Exec("INSERT INTO Plates (plate, idEmployees) VALUES ('AA-11-BB', @a), ('CC-22-DD', @b)", "@a", idAllowed, "@b", idOffSchedule);
                // Both temp files hold these bytes, and the stored blob is later compared to them.
                byte[] image = { 1, 2, 3, 4 };
                string gatelessFile = TempImage(image), allowedFile = TempImage(image);

                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    // A camera with no gate stores the reading only.
                    controller.Send("LPR AA-11-BB " + gatelessFile);
                    // The gateless reading is stored under the controller and its file removed,
                    // yet no OPEN is sent and no broadcast is counted.
                    Assert.True(Wait.Until(() => Db.Table("SELECT 1 FROM lprInfoReceived WHERE idDevices = @d", "@d", idController).Rows.Count == 1));
                    Assert.True(Wait.Until(() => !File.Exists(gatelessFile)));

                    camera.Send("LPR AA-11-BB " + allowedFile);
                    // Ana's plate makes the controller receive an OPEN on relay 1 that carries its
                    // own id, and the broadcast carries her number, 1.
                    Assert.NotNull(controller.WaitLine("OPEN 1 5 0 " + idController));
                    OnlineMoviments_SC granted = client.WaitFor<OnlineMoviments_SC>(m => m.Number == "1");
                    Assert.NotNull(granted);
                    Assert.Equal(Oids.oidMovimentsTypeAccessGranted, granted.IdMovimentType);
                    Assert.False(File.Exists(allowedFile));
                    DataTable lpr = null;
                    // The join on Moviments shows the reading is linked to the movement it
                    // produced, with the image bytes and the employee stored.
                    Assert.True(Wait.Until(() => (lpr = Db.Table("SELECT l.image, l.idEmployees FROM lprInfoReceived l " +
                        "JOIN Moviments m ON m.idMoviments = l.idMoviments WHERE l.idDevices = @d", "@d", idCamera)).Rows.Count == 1));
                    Assert.Equal(image, (byte[])lpr.Rows[0]["image"]);
                    Assert.Equal(idAllowed, lpr.Rows[0]["idEmployees"].ToString());

                    // Rui's plate, with no image file, is broadcast as denied under number 2.
                    camera.Send("LPR CC-22-DD");
                    OnlineMoviments_SC denied = client.WaitFor<OnlineMoviments_SC>(m => m.Number == "2");
                    Assert.NotNull(denied);
                    Assert.Equal(Oids.oidMovimentsTypeAccessDenied, denied.IdMovimentType);

                    // An unknown plate is broadcast with number -1 and the name DESCONHECIDO.
                    camera.Send("LPR ZZ-99-ZZ");
                    OnlineMoviments_SC unknown = client.WaitFor<OnlineMoviments_SC>(m => m.Number == "-1");
                    Assert.NotNull(unknown);
                    Assert.Equal("DESCONHECIDO", unknown.Name);

                    // Only Ana's plate opened the gate. Three broadcasts (granted, denied,
                    // unknown) confirm the gateless reading was not broadcast.
                    Assert.Equal(1, controller.Count("OPEN"));
                    Assert.Equal(3, client.All<OnlineMoviments_SC>().Count);
                }
            }
        }

        /// <summary>
        /// A visitor's plate on a gate that limits entries (or exits) to 1 in the interval: the
        /// first reading, under the limit, opens; the second, at the limit, is denied.
        /// </summary>
        [Theory]
        [InlineData(true, "numberEntries", "Número de entradas atingido")]
        [InlineData(false, "numberExits", "Número de saídas atingido")]
        public void PlateOfAVisitorIsGrantedUnderTheGateLimitAndDeniedAtIt(bool entryGate, string limitColumn, string limitInfo)
        {
            Db.Reset();
            using (FakeDevice camera = new FakeDevice())
            using (FakeDevice controller = new FakeDevice())
            {
                string idCamera = Device(camera, "READER_ZK_TECO", "ZEM560");
                string idController = Device(controller, "Terminal", "InbioPro", true);
                string idGate = Gate(idCamera, idController);
                // The column name comes from the theory data. The limit is 1 within a 60-minute
                // interval, and the direction follows entryGate, so one case tests entries and the
                // other exits.
                Db.Exec("UPDATE gates SET " + limitColumn + " = 1, entryMinutes = 60, idMovimentsDirection = @dir WHERE idGates = @id",
                    "@dir", entryGate ? Oids.oidMovimentsDirectionEntry : Oids.oidMovimentsDirectionExit, "@id", idGate);
                string idVisitor = Db.NewId();
                Db.Exec("INSERT INTO Visitors (idVisitors, number, name) VALUES (@id, 7, 'Eva')", "@id", idVisitor);
                Db.Exec("INSERT INTO Plates (plate, idVisitors) VALUES ('VV-77-VV', @id)", "@id", idVisitor);
                Db.AllowToday("idVisitors", idVisitor, idCamera);

                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    camera.Send("LPR VV-77-VV");
                    Assert.NotNull(controller.WaitLine("OPEN 1"));
                    OnlineMoviments_SC granted = client.WaitFor<OnlineMoviments_SC>();
                    Assert.Equal(Oids.oidMovimentsTypeAccessGranted, granted.IdMovimentType);

                    // The client still holds the first grant, so the filter on the denied type
                    // picks out the second reading.
                    camera.Send("LPR VV-77-VV");
                    OnlineMoviments_SC denied = client.WaitFor<OnlineMoviments_SC>(m => m.IdMovimentType == Oids.oidMovimentsTypeAccessDenied);
                    Assert.NotNull(denied);
                    Assert.Equal(limitInfo, denied.Info);
                    Assert.Equal(entryGate ? "Entrada" : "Saída", denied.Direction);
                    Assert.Equal(1, controller.Count("OPEN"));
                    // Exactly one denied movement is stored for the visitor, with the limit text
                    // as its info.
                    Assert.Equal(1, Db.Table("SELECT 1 FROM Moviments WHERE idVisitors = @id AND movimentType = @denied AND infoString = @info",
                        "@id", idVisitor, "@denied", Oids.oidMovimentsTypeAccessDenied, "@info", limitInfo).Rows.Count);
                }
            }
        }

        /// <summary>
        /// A people counter stores each reading; the zone's relay pulses when the people inside
        /// reach the capacity (10), and again when they fall under it; not before, nor again while full.
        /// </summary>
        [Fact]
        public void CountOfPeoplePulsesTheZoneRelayWhenTheZoneFillsAndWhenItEmpties()
        {
            Db.Reset();
            using (FakeDevice counter = new FakeDevice())
            using (FakeDevice controller = new FakeDevice())
            {
                string idCounter = Device(counter, "READER_ZK_TECO", "ZEM560");
                string idController = Device(controller, "Terminal", "InbioPro", true);
                string idZone = Db.NewId();
                // Capacity 10, with relay 3 of the controller driven for the zone; the counter
                // joins the zone through accessZonesDevices.
                Db.Exec("INSERT INTO accessZones (idAccessZones, code, maxCapacity, idDevicesRelayControl, relayNumber) VALUES (@id, 'Z1', 10, @relayDevice, 3)",
                    "@id", idZone, "@relayDevice", idController);
                Db.Exec("INSERT INTO accessZonesDevices (idAccessZones, idDevices) VALUES (@id, @dev)", "@id", idZone, "@dev", idCounter);
                // Reads the zone's last open/close status as an integer; the test expects 1 once
                // the zone is full and 0 once it is not.
                Func<int> status = () => Convert.ToInt32(Db.Table("SELECT lastOpenCloseStatus FROM accessZones").Rows[0][0]);

                using (new Manager())
                {
                    // Four readings of type car. The checks expect the status to go to 1 and then
                    // back to 0, with exactly two relay 3 pulses in total, so the reading made
                    // while full pulses nothing.
                    counter.Send("COUNT 3 1 car");
                    counter.Send("COUNT 12 1 car");
                    counter.Send("COUNT 13 1 car");
                    Assert.True(Wait.Until(() => status() == 1));
                    counter.Send("COUNT 12 5 car");
                    Assert.True(Wait.Until(() => status() == 0));
                    Assert.True(Wait.Until(() => controller.Count("OPEN 3") >= 2));
                    Assert.Equal(2, controller.Count("OPEN"));
                    // Every reading is stored, four rows in all, whatever it did to the relay.
                    Assert.Equal(4, Db.Table("SELECT 1 FROM devicesCountPeople WHERE idDevices = @id AND type = 'car'", "@id", idCounter).Rows.Count);
                }
            }
        }

        /// <summary>
        /// A linked event of an Inbio controller opens every door of the other InbioPro controllers
        /// of its access zone; not the controller itself, nor a controller of another type.
        /// </summary>
        [Fact]
        public void InbioEventOpensEveryDoorOfTheOtherInbioProControllersOfTheZone()
        {
            Db.Reset();
            using (FakeDevice trigger = new FakeDevice())
            using (FakeDevice other = new FakeDevice())
            using (FakeDevice zem = new FakeDevice())
            {
                string idTrigger = Device(trigger, "ControlInbio", "InbioPro");
                string idOther = Device(other, "ControlInbio", "InbioPro");
                // Same zone and database type but a ZEM560 connection, so the test expects it
                // never to be opened.
                string idZem = Device(zem, "ControlInbio", "ZEM560");
                string idZone = Db.NewId();
                Db.Exec("INSERT INTO accessZones (idAccessZones, code) VALUES (@id, 'Z1')", "@id", idZone);
                foreach (string id in new string[] { idTrigger, idOther, idZem })
                {
                    Db.Exec("INSERT INTO accessZonesDevices (idAccessZones, idDevices) VALUES (@z, @d)", "@z", idZone, "@d", id);
                    // Each controller gets doors 1 and 2 in its Inbio configuration, which are the
                    // doors an event opens.
                    Db.Exec("INSERT INTO devicesInbioConfigurations (idDevicesInbioConfigurations, idDevices, doorNumber) VALUES (UUID(), @d, 1), (UUID(), @d, 2)", "@d", id);
                }

                using (new Manager())
                {
                    trigger.Send("INBIO");
                    trigger.Send("INBIO");
                    // The second event has reached the other controller: the first one is done.
                    Assert.True(Wait.Until(() => other.Count("OPEN") >= 3));
                    // The first two OPEN lines are doors 1 and 2 of the other controller, in that
                    // order and with its own id.
                    string[] opens = Array.FindAll(other.Lines, l => l.StartsWith("OPEN"));
                    Assert.Equal("OPEN 1 254 0 " + idOther, opens[0]);
                    Assert.Equal("OPEN 2 254 0 " + idOther, opens[1]);
                    // The triggering controller and the ZEM560 controller receive no OPEN at all.
                    Assert.Equal(0, trigger.Count("OPEN"));
                    Assert.Equal(0, zem.Count("OPEN"));
                }
            }
        }

        [Fact]
        public void TagOfAnEmployeeOpensTheGateOfTheUhfReaderAndBroadcasts()
        {
            Db.Reset();
            using (FakeDevice reader = new FakeDevice())
            using (FakeDevice controller = new FakeDevice())
            {
                string idReader = Device(reader, "RFIDSDK_UHF_SLR", "ZEM560");
                string idController = Device(controller, "Terminal", "InbioPro");
                Gate(idReader, idController);
                string idAllowed = Db.NewId(), idOffSchedule = Db.NewId();
                Db.AddEmployee(idAllowed, 1, "Ana");
                Db.AddEmployee(idOffSchedule, 2, "Rui");
                Db.AllowToday("idEmployees", idAllowed, idReader);
                // Both employees have tags, but only Ana is allowed today.
                Db.Exec("INSERT INTO EmployeesTags (idEmployees, number) VALUES (@a, 'E200A1'), (@b, 'E200B2')", "@a", idAllowed, "@b", idOffSchedule);

                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    reader.Send("UHF E200A1");
                    Assert.NotNull(controller.WaitLine("OPEN 1 5 0 " + idController));
                    Assert.Equal(Oids.oidMovimentsTypeAccessGranted, client.WaitFor<OnlineMoviments_SC>(m => m.Number == "1").IdMovimentType);
                    // A granted tag records the gate's lastOpen.
                    Assert.Equal(1, Db.Table("SELECT 1 FROM gates WHERE lastOpen IS NOT NULL").Rows.Count);

                    reader.Send("UHF E200B2");
                    Assert.Equal(Oids.oidMovimentsTypeAccessDenied, client.WaitFor<OnlineMoviments_SC>(m => m.Number == "2").IdMovimentType);
                    // An unknown tag is broadcast with number -1 and the info "Tag não lida".
                    reader.Send("UHF FFFF");
                    Assert.Equal("Tag não lida", client.WaitFor<OnlineMoviments_SC>(m => m.Number == "-1").Info);
                    Assert.Equal(1, controller.Count("OPEN"));
                }
            }
        }

        /// <summary>
        /// A gate in its scheduled window, on a holiday: not marked openHolidays, the UHF reader's
        /// schedule closes it (relay 2) instead of opening it; marked, it opens (relay 1).
        /// </summary>
        [Fact]
        public void UhfScheduleOpensTheGateInItsWindowAndKeepsItShutOnHolidaysUnlessOpenHolidays()
        {
            Db.Reset();
            using (FakeDevice reader = new FakeDevice())
            using (FakeDevice controller = new FakeDevice())
            {
                string idReader = Device(reader, "RFIDSDK_UHF_SLR", "ZEM560");
                string idController = Device(controller, "Terminal", "InbioPro");
                string idGate = Gate(idReader, idController);
                // The gate is recorded as opened after its last close, so the schedule run starts
                // from an open state.
                Db.Exec("UPDATE gates SET lastOpen = @open, lastClose = @close WHERE idGates = @id",
                    "@open", DateTime.Now.AddHours(-1), "@close", DateTime.Now.AddHours(-2), "@id", idGate);
                // Today is a holiday, so the gate is closed unless openHolidays is set.
                Db.Exec("INSERT INTO Holidays (holidayDate) VALUES (@today)", "@today", DateTime.Today);

                using (new Manager())
                {
                    // Triggers the reader's schedule check: on the holiday it drives relay 2
                    // (close) and never relay 1.
                    reader.Send("UHFSCHEDULE");
                    Assert.NotNull(controller.WaitLine("OPEN 2"));
                    Assert.Equal(0, controller.Count("OPEN 1"));

                    // There is a single gate, so this unfiltered update marks it openHolidays, and
                    // the next check opens relay 1.
                    Db.Exec("UPDATE gates SET openHolidays = 1");
                    reader.Send("UHFSCHEDULE");
                    Assert.NotNull(controller.WaitLine("OPEN 1 5 0 " + idController));
                }
            }
        }

        /// <summary>
        /// The Inbio reader schedule timer (first tick 5 s after start) opens the gates of econet
        /// readers in their window; on a holiday only those marked openHolidays, the others are
        /// recorded closed. A gate row without its open time is logged and the others still handled.
        /// </summary>
        [Fact]
        public void InbioReaderScheduleTimerOpensTheGatesInTheirWindowExceptOnHolidays()
        {
            Db.Reset();
            using (FakeDevice open = new FakeDevice())
            using (FakeDevice shut = new FakeDevice())
            using (FakeDevice unset = new FakeDevice())
            {
                string idOpen = Device(open, "ControlInbio", "econet");
                string idShut = Device(shut, "Terminal", "econet");
                string idUnset = Device(unset, "Terminal", "econet");
                // Makes openTime nullable so that one gate row can lack it; that row must be
                // logged while the others are still handled.
                Db.Exec("ALTER TABLE gates MODIFY openTime INT NULL DEFAULT 10");
                // Gate returns the new id, so each gate is created and then adjusted in one
                // statement; each econet reader is its own relay device.
                Db.Exec("UPDATE gates SET openTime = NULL WHERE idGates = @id", "@id", Gate(idUnset, idUnset));
                Db.Exec("UPDATE gates SET openHolidays = 1 WHERE idGates = @id", "@id", Gate(idOpen, idOpen));
                // The shut gate is recorded open after its last close, so the holiday run must
                // record it closed.
                Db.Exec("UPDATE gates SET lastOpen = @open, lastClose = @close WHERE idGates = @id",
                    "@open", DateTime.Now.AddHours(-1), "@close", DateTime.Now.AddHours(-2), "@id", Gate(idShut, idShut));
                Db.Exec("INSERT INTO Holidays (holidayDate) VALUES (@today)", "@today", DateTime.Today);

                using (Manager manager = new Manager())
                {
                    // Dispose leaves the timer running; its ticks would read the gates while a later
                    // test reloads the schema.
                    using ((Timer)typeof(DeviceManager).GetField("timerTagInbioSchedule", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.Devices))
                    {
                        // The first tick comes about 5 s after start, so this wait allows 8000 ms;
                        // the openHolidays gate gets relay 1.
                        Assert.NotNull(open.WaitLine("OPEN 1 35 0 " + idOpen, 8000));
                        // The shut gate's lastClose moves past lastOpen even though no OPEN is
                        // written to its device.
                        Assert.True(Wait.Until(() => Db.Table("SELECT 1 FROM gates WHERE idDevices = @id AND lastClose > lastOpen", "@id", idShut).Rows.Count == 1));
                        Assert.Equal(0, shut.Count("OPEN"));
                    }
                }
            }
        }
    }
}
