/*
 * Checks the data layer under the manager's jobs against a freshly reset database. Each test calls
 * Db.Reset, seeds rows with Db.Exec, then reads them back through AccessTrack, AllAuxTables or
 * Doors and asserts on the hashtables and DataTables that come back. The device test builds rows
 * with the Device helper and checks which ones reach Devs.AllDevices and how their types map. The
 * queue test moves one command from pending to taken to done. The doors test builds per-device
 * door tables keyed by door type.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessUtils;
using DeviceConnections;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// The data-layer rules the jobs rest on: which device rows AccessTrack loads and as
    /// what type, the command queue's pending and done states, doors by device and door type.
    /// </summary>
    public class DataLayerTests
    {
        /// <summary>
        /// Fixed device ids that differ only in their last character and are reused across tests.
        /// Ordinal sorting puts DevA through DevE in declaration order, which the load test's
        /// expected array relies on.
        /// </summary>
        private const string DevA = "d0000000-0000-4000-8000-00000000000a";
        private const string DevB = "d0000000-0000-4000-8000-00000000000b";
        private const string DevC = "d0000000-0000-4000-8000-00000000000c";
        private const string DevD = "d0000000-0000-4000-8000-00000000000d";
        private const string DevE = "d0000000-0000-4000-8000-00000000000e";

        private static void Device(string id, string deviceType, string connectionType, int enable, int isAdms, int number)
        {
            Db.Exec("INSERT INTO devices (idDevices, name, deviceType, connectionType, timeTrackType, ipAddress, port, number, enable, isAdms) " +
                "VALUES (@id, @name, @dt, @ct, 'ZKATF', '127.0.0.9', 4400, @n, @en, @adms)",
                "@id", id, "@name", "Porta " + number, "@dt", deviceType, "@ct", connectionType, "@n", number, "@en", enable, "@adms", isAdms);
        }

        [Fact]
        public void AccessTrackLoadsEveryParsableDeviceRowWithItsFlagsAndTypesAndTheParametersRow()
        {
            Db.Reset();
            // Sets the parameters row that the AccessTrack constructor reads. Holidays and
            // absences are left as Db.Reset leaves them, and the last assertion expects both to be
            // false.
            Db.Exec("UPDATE parameters SET toleranceEntry = 3, toleranceOut = 4, allowAccessOnVacations = 1, isAntiPassback = 1, timeBetweenMovs = 60");
            Device(DevA, "ControlInbio", "ZEM560", 1, 0, 7);
            Device(DevB, "Terminal", "ZEM560", 0, 0, 8);
            Device(DevC, "Terminal", "ZEM560", 1, 1, 9);
            // DevD's connection type does not parse, so this row is expected to be missing from
            // AllDevices.
            Device(DevD, "Terminal", "NoSuchConnection", 1, 0, 10);
            // DevE has an unknown database type but a valid connection type, so it still loads;
            // the type checks below use it to show the two type sources disagreeing.
            Device(DevE, "NoSuchDbType", "ControlCardKimaldi", 1, 0, 11);

            // The constructor reads devices and parameters, so every row must be seeded before
            // this line.
            AccessTrack acTrack = new AccessTrack();
            Hashtable all = acTrack.Devs.AllDevices;

            // an unparsable connection type is left out; disabled and ADMS rows are loaded, flagged
            Assert.Equal(new[] { DevA, DevB, DevC, DevE }, Sorted(all.Keys));
            DeviceConnection a = (DeviceConnection)all[DevA];
            Assert.Equal(DeviceConnection.DevicesType.ZEM560, a.DeviceType);
            Assert.Equal(DeviceConnection.TimeTrackDevicesType.ZKATF, a.TimeTrackDeviceType);
            Assert.Equal("Porta 7", a.Name);
            Assert.Equal("127.0.0.9", a.Ip);
            Assert.Equal(7, a.MachineNumber);
            // A freshly loaded device is not connected yet; Enable and IsAdms come straight from
            // the columns.
            Assert.True(a.Enable && !a.IsAdms && !a.Connected);
            Assert.False(((DeviceConnection)all[DevB]).Enable);
            Assert.True(((DeviceConnection)all[DevC]).IsAdms && ((DeviceConnection)all[DevC]).Enable);

            // the DB type (deviceType column) decides the events, not the connection type; unknown: Terminal
            Assert.Equal(Devices.DeviceType.ControlInbio, Devices.GetDeviceType(acTrack.Devs.DtDevices, DevA));
            Assert.Equal(Devices.DeviceType.Terminal, Devices.GetDeviceType(acTrack.Devs.DtDevices, DevE));
            Assert.Equal(Devices.DeviceType.ControlCardKimaldi, Devices.GetDeviceType(((DeviceConnection)all[DevE]).DeviceType));
            Assert.Equal(Devices.DeviceType.Terminal, Devices.GetDeviceType(DeviceConnection.DevicesType.ZEM560));

            // Param mirrors the parameters row updated above: 3, 4 and 60 in the numeric fields,
            // and the two flags set to 1.
            Parameters p = acTrack.Param;
            Assert.Equal(3, p.ToleranceEntry);
            Assert.Equal(4, p.ToleranceOut);
            Assert.Equal(60, p.timeBetweenMovs);
            Assert.True(p.IsAntiPassback && p.AllowAccessOnVacations);
            Assert.False(p.AllowAccessOnHolidays || p.AllowAccessOnAbsences);
        }

        /// <summary>
        /// Hashtable key order is unspecified and Assert.Equal compares arrays position by
        /// position, so the keys are copied out and sorted ordinally before comparing.
        /// </summary>
        private static string[] Sorted(ICollection keys)
        {
            string[] ids = new string[keys.Count];
            keys.CopyTo(ids, 0);
            Array.Sort(ids, StringComparer.Ordinal);
            return ids;
        }

        [Fact]
        public void CommandQueueGivesThePendingCommandsOfAGroupUntilUpdateCommandClosesThem()
        {
            Db.Reset();
            AllAuxTables queue = new AllAuxTables();
            // Two commands go to DevA (clock and grant) and one to DevB (status); the grant
            // carries "2" as its command text.
            queue.CreateCommand(DevA, Oids.oidCommandsSetClockTime, "", Oids.oidUsers, "Acertar relógio");
            queue.CreateCommand(DevB, Oids.oidCommandsGetStatus, "", Oids.oidUsers, "Estado");
            queue.CreateCommand(DevA, Oids.oidCommandsGrantAccess, "2", Oids.oidUsers, "Abrir");

            // group 8 (CheckCommands) has the two device commands, group 1 (CheckGrant) the grant
            DataTable pending = queue.GetCommands(8, default(DateTime), default(DateTime), "", "", false);
            Assert.Equal(2, pending.Rows.Count);
            DataTable grants = queue.GetCommands(1, default(DateTime), default(DateTime), "", "", false);
            Assert.Single(grants.Rows);
            Assert.Equal(DevA, grants.Rows[0]["idDevices"].ToString());
            Assert.Equal("2", grants.Rows[0]["command"].ToString());

            // The device filter narrows group 8 to DevA's clock command; its id is kept for the
            // state changes below.
            DataTable ofA = queue.GetCommands(8, default(DateTime), default(DateTime), DevA, "", false);
            Assert.Single(ofA.Rows);
            Assert.Equal(Oids.oidCommandsSetClockTime, ofA.Rows[0]["idCommandsDevicesType"].ToString());
            string idCommand = ofA.Rows[0]["idCommandsDevices"].ToString();

            // taken (updatedAt) is still pending; UpdateCommand makes it done, with its result
            queue.UpdateCommandUpdatedAt(idCommand);
            // Still two pending: setting updatedAt alone does not take a command out of the
            // pending list.
            Assert.Equal(2, queue.GetCommands(8, default(DateTime), default(DateTime), "", "", false).Rows.Count);
            // Closing with result 1 and an error text leaves only DevB's status command pending.
            queue.UpdateCommand(idCommand, 1, "Terminal desligado", "");
            DataTable left = queue.GetCommands(8, default(DateTime), default(DateTime), "", "", false);
            Assert.Single(left.Rows);
            Assert.Equal(DevB, left.Rows[0]["idDevices"].ToString());
            // The last argument true asks for done commands instead; the command just closed comes
            // first.
            DataTable done = queue.GetCommands(8, default(DateTime), default(DateTime), "", "", true);
            Assert.Equal(idCommand, done.Rows[0]["idCommandsDevices"].ToString());
            // Reads the row directly to confirm that UpdateCommand stored both the result and the
            // error text.
            DataRow row = Db.Table("SELECT result, error FROM commandsDevices WHERE idCommandsDevices = @id", "@id", idCommand).Rows[0];
            Assert.Equal(1, Convert.ToInt32(row["result"]));
            Assert.Equal("Terminal desligado", row["error"].ToString());
        }

        [Fact]
        public void GetDeviceDoorsKeysEachDevicesDoorsByDoorType()
        {
            Db.Reset();
            string idDoor = Db.NewId();
            // Three doors: DevA gets door types -1 and 1, DevB gets type -1, and DevC gets none.
            // Only the first door has a known id so it can be matched exactly.
            Db.Exec("INSERT INTO doors (idDoors, idDevices, doorType, name, idDoorMovimentType, relayNumber, relayDenyNumber) VALUES " +
                "(@id, @a, -1, 'Entrada principal', @entry, 2, 3), (UUID(), @a, 1, 'Saída', @exit, 1, 0), (UUID(), @b, -1, 'Porta B', @entry, 4, 0)",
                "@id", idDoor, "@a", DevA, "@b", DevB, "@entry", Oids.oidDoorMovimentTypeEntry, "@exit", Oids.oidDoorMovimentTypeExit);

            // Each call's return value feeds the next call, so the final table holds one entry per
            // device, including DevC.
            Hashtable doorsOfDevices = new Hashtable();
            doorsOfDevices = new Doors().GetDeviceDoors(doorsOfDevices, DevA);
            doorsOfDevices = new Doors().GetDeviceDoors(doorsOfDevices, DevB);
            doorsOfDevices = new Doors().GetDeviceDoors(doorsOfDevices, DevC);

            // Inner tables are keyed by the integer doorType, so ofA[-1] and ofA[1] are DevA's two
            // doors. RelayNumber and RelayDenyNumber come from relayNumber and relayDenyNumber.
            Hashtable ofA = (Hashtable)doorsOfDevices[DevA];
            Assert.Equal(2, ofA.Count);
            Doors own = (Doors)ofA[-1];
            Assert.Equal(idDoor, own.IdDoor);
            Assert.Equal("Entrada principal", own.DoorName);
            Assert.Equal(Oids.oidDoorMovimentTypeEntry, own.DoorMovimentType);
            Assert.Equal(2, own.RelayNumber);
            Assert.Equal(3, own.RelayDenyNumber);
            Assert.Equal(Oids.oidDoorMovimentTypeExit, ((Doors)ofA[1]).DoorMovimentType);
            Assert.Equal(4, ((Doors)((Hashtable)doorsOfDevices[DevB])[-1]).RelayNumber);
            Assert.Single((Hashtable)doorsOfDevices[DevB]);
            // a device without door rows gets an empty table (GetFirstDeviceDoor then uses a new Doors)
            Assert.Empty((Hashtable)doorsOfDevices[DevC]);
        }
    }
}
