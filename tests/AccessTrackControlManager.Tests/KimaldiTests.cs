using System;
using System.Configuration;
using System.IO;
using System.Linq;
using AccessUtils;
using TCP_Messages.ServerToClientMessages;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// The Kimaldi card readers, keypads (KeyboardManager), kiosk button, digital inputs
    /// (parking lot, siren, emergency door) and the parking display panels, played on loopback.
    /// The repo's App.config runs the Kimaldi readers per device (kimaldiUdpCommunication false).
    /// </summary>
    public class KimaldiTests
    {
        private const string IdDevice = "b8000000-0000-4000-8000-000000000001";
        private const string OtherDevice = "b8000000-0000-4000-8000-000000000002";
        private const string IdLot = "b8000000-0000-4000-8000-0000000000a1";

        #region Helpers

        /// <summary>A Kimaldi row (database type, connection type) whose door type 1 opens relay 2.</summary>
        private static void Kimaldi(string id, string deviceType, string connectionType, int port, string autType, bool parkingLotControler = false)
        {
            Db.AddDevice(id, deviceType, connectionType, "ZKATF", port);
            Db.Exec("UPDATE devices SET autenticationType = @aut, isParkingLotControler = @plc WHERE idDevices = @id",
                "@aut", autType, "@plc", parkingLotControler, "@id", id);
            Db.Exec("INSERT INTO doors (idDoors, idDevices, doorType, name, relayNumber) VALUES (@id, @dev, 1, 'Porta', 2)", "@id", Db.NewId(), "@dev", id);
        }

        /// <summary>Employee 7, PIN 1234, card 123456, allowed today on the device.</summary>
        private static string Employee(string idDevice)
        {
            string id = Db.NewId();
            Db.AddEmployee(id, 7, "Colaborador 7");
            Db.Exec("UPDATE Employees SET password = '1234' WHERE idEmployees = @id", "@id", id);
            Db.Exec("INSERT INTO RfidCards (idEmployees, number) VALUES (@id, '123456')", "@id", id);
            Db.AllowToday("idEmployees", id, idDevice);
            return id;
        }

        /// <summary>Sends the keys one line each: digits as such, other keys by name.</summary>
        private static void Keys(FakeDevice device, params string[] keys)
        {
            foreach (string key in keys)
                device.Send("KEY " + key);
        }

        /// <summary>A panel on loopback showing the lot's free places (LIVRE, the device's relay 5 off), or COMPLETO (relay 6 on).</summary>
        private static void Panel(FakeDevice panel, string idLot, string idDevice)
        {
            string idPanel = Db.NewId();
            Db.Exec("INSERT INTO panels VALUES (@id, '127.0.0.1', @port)", "@id", idPanel, "@port", panel.Port);
            Db.Exec("INSERT INTO parkingLotsPanels (idParkingLotsPanels, idParkingLots, idDevices, idPanels, state, relayNumber, infoDisplay) VALUES " +
                "(@f, @lot, @dev, @panel, 'Free', 5, 'LIVRE'), (@c, @lot, @dev, @panel, 'Full', 6, 'COMPLETO')",
                "@f", Db.NewId(), "@c", Db.NewId(), "@lot", idLot, "@dev", idDevice, "@panel", idPanel);
        }

        private static int Granted(string idDevice)
        {
            return Db.Table("SELECT 1 FROM Moviments WHERE idDevices = @dev AND movimentType = @t", "@dev", idDevice, "@t", Oids.oidMovimentsTypeAccessGranted).Rows.Count;
        }

        #endregion

        #region Card verify

        /// <summary>
        /// A card on a reader: card only and card plus PIN decide at once and open the door, the
        /// keyboard type asks for the password, card plus fingerprint and the readers leave the
        /// door shut and record nothing. The default text written by a Clear key after the card (or by the grant,
        /// which ends with it) marks when the card's handler is done.
        /// </summary>
        [Theory]
        [InlineData("RFIDCardOnly", "OPEN 2 5 0 " + IdDevice)]
        [InlineData("RFIDCardPlusPIN", "OPEN 2 5 0 " + IdDevice)]
        [InlineData("Keyboard", "LCD 0 0 Introduza Password: ")]
        [InlineData("RFIDCardPlusFingerPrint", null)]
        [InlineData("ReadlersNP", null)]
        public void CardVerifyFollowsTheAuthenticationTypeOfTheReader(string autType, string expected)
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", device.Port, autType);
                Employee(IdDevice);
                using (Manager manager = new Manager())
                {
                    device.Send("KEY KEY_CLEARED");
                    Assert.NotNull(device.WaitLine("LCD 0 0 Passe o Cartao"));
                    device.Send("CARD 123456");
                    device.Send("KEY KEY_CLEARED");
                    Assert.True(Wait.Until(() => device.Count("LCD 0 0 Passe o Cartao") >= 2));

                    if (expected != null)
                        Assert.Contains(expected, device.Lines);
                    bool opens = expected != null && expected.StartsWith("OPEN");
                    Assert.Equal(opens ? 1 : 0, device.Count("OPEN"));
                    Assert.Equal(opens ? 1 : 0, Granted(IdDevice));
                }
            }
        }

        /// <summary>
        /// A line that serves several readers reports a card for another of them: that reader's
        /// door and schedules decide, and the relay is driven through the line that read it.
        /// </summary>
        [Fact]
        public void CardOfAnotherReaderOpensItsDoorThroughTheReadingLine()
        {
            Db.Reset();
            using (FakeDevice common = new FakeDevice())
            using (FakeDevice other = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", common.Port, "RFIDCardOnly");
                Kimaldi(OtherDevice, "ControlCardKimaldi", "ControlCardKimaldi", other.Port, "RFIDCardOnly");
                Employee(OtherDevice);
                using (Manager manager = new Manager())
                {
                    common.Send("CARD 123456 1 " + OtherDevice);
                    Assert.NotNull(common.WaitLine("OPEN 2 5 0 " + OtherDevice));
                    Assert.True(Wait.Until(() => Granted(OtherDevice) == 1));
                    Assert.DoesNotContain(other.Lines, l => l.StartsWith("OPEN"));
                }
            }
        }

        /// <summary>
        /// With external validation the ticket service alone decides: a valid ticket opens the
        /// door, another is denied; each is broadcast with the door's direction.
        /// </summary>
        [Fact]
        public void TicketOfTheTicketServiceOpensTheDoorAndAnUnknownOneIsDenied()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", device.Port, "RFIDCardOnly");
                Db.Exec("UPDATE doors SET idDoorMovimentType = @exit", "@exit", Oids.oidDoorMovimentTypeExit);
                Db.Exec("UPDATE parameters SET validateExternal = 1");
                Db.Exec("INSERT INTO webServiceTickets (ticket) VALUES ('T100')");
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    device.Send("CARD T100");
                    OnlineMoviments_SC granted = client.WaitFor<OnlineMoviments_SC>();
                    Assert.Equal(Oids.oidMovimentsTypeAccessGranted + " Saída", granted.IdMovimentType + " " + granted.Direction);
                    Assert.NotNull(device.WaitLine("OPEN 2 5 0 " + IdDevice));
                    device.Send("CARD T200");
                    Assert.NotNull(client.WaitFor<OnlineMoviments_SC>(m => m.IdMovimentType == Oids.oidMovimentsTypeAccessDenied));
                    Assert.Equal(1, device.Count("OPEN"));
                    Assert.True(Wait.Until(() => device.Count("LCD 0 0") == 2));
                }
            }
        }

        #endregion

        #region Keypad

        /// <summary>Manual keypad: number, Enter, PIN, Enter; the digits are echoed (the PIN as '*') and the door opens.</summary>
        [Fact]
        public void KeypadNumberAndPinOpenTheDoor()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", device.Port, "Manual");
                Employee(IdDevice);
                using (Manager manager = new Manager())
                {
                    Keys(device, "7", "KEY_ENTER", "1", "2", "3", "4", "KEY_ENTER");
                    Assert.NotNull(device.WaitLine("OPEN 2 5 0 " + IdDevice));
                    Assert.True(Wait.Until(() => Granted(IdDevice) == 1));
                    string[] lcd = device.Lines.Where(l => l.StartsWith("LCD")).ToArray();
                    Assert.Equal(new[] { "LCD 1 0 7", "LCD 0 0 Introduza Password: ", "LCD 1 0 *", "LCD 1 0 **", "LCD 1 0 ***", "LCD 1 0 ****" }, lcd.Take(6));
                    Assert.True(Wait.Until(() => device.Lines.Last() == "LCD 0 0 Introduza Numero: "));
                }
            }
        }

        /// <summary>
        /// The keypad rules: Clear drops what was typed, a wrong PIN is an anonymous denial, and
        /// keys left unfinished for keyboardTimeout (10 s) are dropped and the default text shown.
        /// </summary>
        [Fact]
        public void KeypadDropsClearedAndTimedOutKeysAndDeniesAWrongPin()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", device.Port, "Manual");
                Employee(IdDevice);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    Keys(device, "5", "KEY_CLEARED", "7", "KEY_ENTER", "1", "2", "3", "4", "KEY_ENTER");
                    Assert.True(Wait.Until(() => Granted(IdDevice) == 1));

                    Keys(device, "7", "KEY_ENTER", "9", "9", "9", "9", "KEY_ENTER");
                    OnlineMoviments_SC denied = client.WaitFor<OnlineMoviments_SC>(m => m.Number == "-1");
                    Assert.NotNull(denied);
                    Assert.Equal(Oids.oidMovimentsTypeAccessDenied, denied.IdMovimentType);

                    int defaults = device.Count("LCD 0 0 Introduza Numero: ");
                    Keys(device, "7");
                    Assert.True(Wait.Until(() => device.Count("LCD 0 0 Introduza Numero: ") == defaults + 1, 12000), "no timeout");
                    Keys(device, "7", "KEY_ENTER", "1", "2", "3", "4", "KEY_ENTER");
                    Assert.True(Wait.Until(() => device.Count("OPEN") == 2));
                    Assert.Equal(2, Granted(IdDevice));
                }
            }
        }

        /// <summary>Keyboard reader: the card, then its holder's PIN and Enter, open the door.</summary>
        [Fact]
        public void KeyboardReaderOpensTheDoorForTheCardAndItsPin()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", device.Port, "Keyboard");
                Employee(IdDevice);
                using (Manager manager = new Manager())
                {
                    // the reader's keypad is taken in hand at its first key
                    device.Send("KEY KEY_CLEARED");
                    Assert.NotNull(device.WaitLine("LCD 0 0 Passe o Cartao"));
                    device.Send("CARD 123456");
                    Assert.NotNull(device.WaitLine("LCD 0 0 Introduza Password: "));
                    Keys(device, "1", "2", "3", "4", "KEY_ENTER");
                    Assert.NotNull(device.WaitLine("OPEN 2 5 0 " + IdDevice));
                    Assert.True(Wait.Until(() => Granted(IdDevice) == 1));
                }
            }
        }

        #endregion

        #region Kiosk button

        /// <summary>
        /// The kiosk buttons print numbered visitor tickets (check digit, counter kept in the
        /// database) on their printer; the emergency key records an alert and prints nothing.
        /// </summary>
        [Fact]
        public void KioskButtonPrintsANumberedVisitorTicket()
        {
            Db.Reset();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ticketsFolder"]);
            string first = Path.Combine(folder, "5600000000007.txt"), second = Path.Combine(folder, "5600000000014.txt");
            File.Delete(first);
            File.Delete(second);
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlNetKimaldi", "ControlNetKimaldi", device.Port, "RFIDCardOnly");
                Db.Exec("INSERT INTO devicesTickets (idDevices, printerDriver, printerNameButton1, printerNameButton2, templateLocation) VALUES (@id, 'drv', 'P1', 'P2', 'modelo.txt')", "@id", IdDevice);
                using (Manager manager = new Manager())
                {
                    device.Send("BUTTON 1");
                    device.Send("BUTTON 10");
                    device.Send("BUTTON 1000");
                    Assert.True(Wait.Until(() => Db.Table("SELECT 1 FROM devicesAlerts WHERE idDevices = @id", "@id", IdDevice).Rows.Count == 1));

                    Assert.Contains("Impressora: P1 (drv", File.ReadAllText(first));
                    Assert.Contains("Impressora: P2 (drv", File.ReadAllText(second));
                    Assert.Equal(2, Db.Table("SELECT 1 FROM VisitorsPrintTickets t JOIN Visitors v ON v.idVisitors = t.idVisitors WHERE t.idDevices = @id", "@id", IdDevice).Rows.Count);
                    Assert.Equal("5600000000014", Db.Table("SELECT ticketNumber FROM VisitorsPrintTicketsLastNumber").Rows.Cast<System.Data.DataRow>().Single()[0]);
                }
            }
        }

        #endregion

        #region Digital inputs

        /// <summary>
        /// The lot's entry sensor adds a car and its exit sensor takes one away, each saved and
        /// broadcast; an exit from an empty lot is not counted.
        /// </summary>
        [Fact]
        public void ParkingSensorsCountCarsInAndOut()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            using (FakeDevice panel = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlNetKimaldi", "ControlNetKimaldi", device.Port, "RFIDCardOnly", true);
                Db.Exec("INSERT INTO parkingLots (idParkingLots, name, maxCapacity, actualOcupation) VALUES (@id, 'Parque', 5, 0)", "@id", IdLot);
                Panel(panel, IdLot, IdDevice);
                Db.Exec("INSERT INTO ParkingLotSensors VALUES (@s1, @lot, @dev, 1, @in), (@s2, @lot, @dev, 2, @out)", "@s1", Db.NewId(), "@s2", Db.NewId(),
                    "@lot", IdLot, "@dev", IdDevice, "@in", Oids.oidMovimentsDirectionEntry, "@out", Oids.oidMovimentsDirectionExit);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    foreach (string inputs in new[] { "1 0 0 0", "0 0 0 0", "0 1 0 0", "0 1 0 0", "1 0 0 0" })
                        device.Send("INPUT " + inputs);
                    Assert.True(Wait.Until(() => client.All<ParkingLotCount_SC>().Count == 3));
                    Assert.Equal(new[] { 1, 0, 1 }, client.All<ParkingLotCount_SC>().Select(m => m.ActualOcupation));
                    Assert.All(client.All<ParkingLotCount_SC>(), m => Assert.True(m.IdParkingLots == IdLot && m.MaxCapacity == 5));
                    Assert.Equal(1, Convert.ToInt32(Db.Table("SELECT actualOcupation FROM parkingLots").Rows[0][0]));
                    // each count is shown on the panel
                    Assert.True(Wait.Until(() => panel.Count("TEXT Green 1 LIVRE 4") == 2));
                }
            }
        }

        /// <summary>
        /// A granted entry through a parking controller's entry door counts the car, broadcasts the
        /// count and shows it on the lot's panel; the last place turns the Full relay on.
        /// </summary>
        [Fact]
        public void EmployeeEntryAtAParkingControllerCountsTheCarOnThePanel()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            using (FakeDevice panel = new FakeDevice())
            {
                Kimaldi(IdDevice, "ControlCardKimaldi", "ControlCardKimaldi", device.Port, "RFIDCardOnly", true);
                Db.Exec("UPDATE doors SET idDoorMovimentType = @entry", "@entry", Oids.oidDoorMovimentTypeEntry);
                Db.Exec("INSERT INTO parkingLots (idParkingLots, name, maxCapacity, actualOcupation) VALUES (@id, 'Parque', 5, 4)", "@id", IdLot);
                Db.Exec("UPDATE devices SET idParkingLots = @lot", "@lot", IdLot);
                Panel(panel, IdLot, IdDevice);
                Employee(IdDevice);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    Assert.NotNull(panel.WaitLine("TEXT Green 1 LIVRE 1"));
                    device.Send("CARD 123456");
                    Assert.Equal(5, client.WaitFor<ParkingLotCount_SC>().ActualOcupation);
                    Assert.NotNull(panel.WaitLine("TEXT Red 1 COMPLETO"));
                    Assert.NotNull(device.WaitLine("RELAY 6 ON " + IdDevice));
                }
            }
        }

        /// <summary>
        /// Sensors A and B and the emergency button on: the siren relay (4) of the common device is
        /// pulsed after the delay; the stop sensor alone switches it off after timeStopPlaying (its
        /// default of 3500 ms when the setting, like timeOutPlaying, is left out).
        /// </summary>
        [Fact]
        public void SensorAndEmergencyButtonPlayTheSireneAndTheStopSensorStopsIt()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            using (new Setting("timeStopPlaying", null))
            using (new Setting("timeOutPlaying", null))
            {
                Kimaldi(IdDevice, "ControlNetKimaldi", "ControlCardKimaldi", device.Port, "RFIDCardOnly", true);
                using (Manager manager = new Manager())
                {
                    device.Send("INPUT 1 1 0 1");
                    Assert.NotNull(device.WaitLine("OPEN 4 30 0 " + IdDevice));
                    device.Send("INPUT 1 0 0 0");
                    Assert.NotNull(device.WaitLine("RELAY 4 OFF " + IdDevice));
                }
            }
        }

        /// <summary>The emergency door's sensor broadcasts its door open (with its sound) and closed.</summary>
        [Fact]
        public void EmergencyDoorSensorBroadcastsTheDoorStatusAndPlaysItsSound()
        {
            Db.Reset();
            using (CapturedLog log = new CapturedLog())
            using (FakeDevice device = new FakeDevice())
            {
                Kimaldi("3", "ControlNetKimaldi", "ControlNetKimaldi", device.Port, "RFIDCardOnly", true);
                using (Manager manager = new Manager())
                using (Client client = new Client(manager.Port))
                {
                    device.Send("INPUT 0 0 1 0");
                    Assert.NotNull(client.WaitFor<DoorStatus_SC>(m => m.DeviceID == "0" && m.DoorID == "3" && m.IsOpen));
                    Assert.True(Wait.Until(() => log.Events.Any(e => e.RenderedMessage.StartsWith("PlaySound") && e.RenderedMessage.EndsWith(Path.Combine("sounds", "sound.wav")))));
                    device.Send("INPUT 0 0 0 0");
                    Assert.NotNull(client.WaitFor<DoorStatus_SC>(m => m.DoorID == "3" && !m.IsOpen));
                }
            }
        }

        #endregion

        #region Panels

        /// <summary>
        /// A panel that connects is written each lot's text: the free places in green, or the
        /// full text in red once occupation reaches capacity.
        /// </summary>
        [Fact]
        public void PanelsShowTheFreePlacesOrFull()
        {
            Db.Reset();
            using (FakeDevice panel = new FakeDevice())
            {
                string full = Db.NewId(), idPanel = Db.NewId();
                Db.Exec("INSERT INTO parkingLots VALUES (@a, 'A', 10, 3), (@b, 'B', 4, 4)", "@a", IdLot, "@b", full);
                Db.Exec("INSERT INTO panels VALUES (@id, '127.0.0.1', @port)", "@id", idPanel, "@port", panel.Port);
                foreach (string lot in new[] { IdLot, full })
                    Db.Exec("INSERT INTO parkingLotsPanels (idParkingLotsPanels, idParkingLots, idDevices, idPanels, state, infoDisplay) VALUES " +
                        "(@f, @lot, @dev, @panel, 'Free', 'LIVRE'), (@c, @lot, @dev, @panel, 'Full', 'COMPLETO')",
                        "@f", Db.NewId(), "@c", Db.NewId(), "@lot", lot, "@dev", IdDevice, "@panel", idPanel);
                using (Manager manager = new Manager())
                {
                    Assert.NotNull(panel.WaitLine("TEXT Green 1 LIVRE 7"));
                    Assert.NotNull(panel.WaitLine("TEXT Red 1 COMPLETO"));
                    Assert.Equal(2, panel.Lines.Length);
                }
            }
        }

        #endregion
    }
}
