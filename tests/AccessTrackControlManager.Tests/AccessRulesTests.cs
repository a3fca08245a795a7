/*
 * Tests the access rules against a real database and runs the offline-log import once end to end.
 * Each test starts with Db.Reset and then builds its own people, groups, time zones and schedules
 * with plain SQL inserts. It then calls HasEmployeeAccess or HasVisitorAccess through the helpers
 * and checks three things: the boolean, the movement type and the InfoString text of the movement
 * that was filled. The helpers read the parameters row on every call, so an UPDATE of parameters
 * in the middle of a test takes effect on the next call. The last test puts a FakeDevice behind a
 * Manager and runs GetMovimentsOffLineDevice twice on its log.
 */
using System;
using System.Data;
using AccessLogic;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using AccessUtils;
using DeviceConnections;
using Xunit;

namespace AccessTrackControlManager.Tests
{
    /// <summary>
    /// The access rules (Employees.HasEmployeeAccess / Visitors.HasVisitorAccess, called
    /// with the arguments DeviceManager passes, Param from the parameters row) and the import of a
    /// terminal's offline log by the T-SQL batch of DeviceManager.GetMovimentsOffLineDevice.
    /// </summary>
    public class AccessRulesTests
    {
        /// <summary>
        /// Every schedule made by Schedule and Employee is on IdDevice. OtherDevice never gets a
        /// schedule, so an access check on it finds none.
        /// </summary>
        private const string IdDevice = "a0000000-0000-4000-8000-000000000001";
        private const string OtherDevice = "a0000000-0000-4000-8000-000000000002";
        /// <summary>
        /// 2024-03-04 is a Monday, so the DayOfWeek.Monday blocks apply to every time built from
        /// this date. Holidays, absences and movement times are all derived from it.
        /// </summary>
        private static readonly DateTime Monday = new DateTime(2024, 3, 4);

        #region Helpers

        /// <summary>A time zone open on that weekday from start to stop, given to the person or group on the device.</summary>
        private static void Schedule(string column, string id, string idDevice, DayOfWeek day, string start, string stop)
        {
            // Each call inserts its own time zone and block, so two schedules never share a time
            // zone.
            string idTimeZone = Db.NewId();
            Db.Exec("INSERT INTO TimeZones (idTimeZones, number) VALUES (@id, 2)", "@id", idTimeZone);
            // dayOfWeek is stored as the DayOfWeek enum's integer, so Monday is stored as 1.
            Db.Exec("INSERT INTO DayScheduleBlocks (idTimeZones, dayOfWeek, startHour, stopHour) VALUES (@id, @day, @start, @stop)",
                "@id", idTimeZone, "@day", (int)day, "@start", start, "@stop", stop);
            // column is pasted into the SQL as it stands, and callers pass idEmployees, idVisitors
            // or idGroups. That column decides whether the schedule belongs to a person or to a
            // group.
            Db.Exec("INSERT INTO Schedules (" + column + ", idDevices, idTimeZones) VALUES (@person, @device, @tz)",
                "@person", id, "@device", idDevice, "@tz", idTimeZone);
        }

        /// <summary>An employee with that number who may pass on Mondays all day.</summary>
        private static string Employee(int number)
        {
            string id = Db.NewId();
            Db.AddEmployee(id, number, "Colaborador " + number);
            // A block from 00:00 to 23:59:59 covers the whole Monday. On Mondays these employees
            // can then only be denied by other rules, such as a holiday, vacation, absence,
            // anti-passback or timeBetweenMovs.
            Schedule("idEmployees", id, IdDevice, DayOfWeek.Monday, "00:00", "23:59:59");
            return id;
        }

        /// <summary>
        /// allowAccess is stored as given, 0 or 1. No schedule is added here, so each caller adds
        /// one to the visitor or to a group.
        /// </summary>
        private static string Visitor(int number, int allowAccess)
        {
            string id = Db.NewId();
            Db.Exec("INSERT INTO Visitors (idVisitors, number, name, allowAccess) VALUES (@id, @n, @name, @allow)",
                "@id", id, "@n", number, "@name", "Visitante " + number, "@allow", allowAccess);
            return id;
        }

        /// <summary>
        /// Only DoorMovimentType is set. Tests that pass new Doors() leave the door type unset, and
        /// in those tests the direction alternates from the last granted movement.
        /// </summary>
        private static Doors Door(string doorMovimentType)
        {
            Doors door = new Doors();
            door.DoorMovimentType = doorMovimentType;
            return door;
        }

        /// <summary>HasEmployeeAccess as RegisterProcessedEmployeeMoviment calls it; the movement it fills.</summary>
        private static EmployeeMoviments EmployeeAt(int number, DateTime date, Doors door, bool expected)
        {
            // A new AccessTrack is made on every call, so its Param reflects the parameters row as
            // it stands at that moment.
            Parameters p = new AccessTrack().Param;
            Employees emp = new Employees();
            Assert.Equal(expected, emp.HasEmployeeAccess(number, IdDevice, date, 1, door, p.AllowAccessOnHolidays, p.AllowAccessOnVacations,
                p.AllowAccessOnAbsences, false, p.ToleranceEntry, p.ToleranceOut, true, true, -1, -1, -1, 0, "0", false));
            // Checking the movement type as well as the result makes the test fail if a grant is
            // recorded as denied, or a denial as granted.
            Assert.Equal(expected ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, emp.EmpMoviments.MovimentType);
            return emp.EmpMoviments;
        }

        /// <summary>HasVisitorAccess as RegisterProcessedVisitorMoviment calls it; the movement it fills.</summary>
        private static VisitorMoviments VisitorAt(int number, DateTime date, Doors door, bool expected)
        {
            Parameters p = new AccessTrack().Param;
            Visitors vis = new Visitors();
            // vis.CardReq.CardNumber is read as an argument of the call, so CardReq has to be set
            // before the call.
            vis.CardReq = new CardRequisition();
            Assert.Equal(expected, vis.HasVisitorAccess(number, IdDevice, date, 1, door, p.AllowAccessOnHolidays, false, p.CardBalanceControl,
                p.ToleranceEntry, p.ToleranceOut, true, vis.CardReq.CardNumber, p.IsAntiPassback, -1, false));
            Assert.Equal(expected ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, vis.VisitorMovs.MovimentType);
            return vis.VisitorMovs;
        }

        #endregion

        [Theory]
        [InlineData("2024-03-04 10:00", "entry", IdDevice, true)]     // Monday, inside 08:00-18:00
        [InlineData("2024-03-04 20:00", "entry", IdDevice, false)]    // outside the block
        [InlineData("2024-03-05 10:00", "entry", IdDevice, false)]    // Tuesday: no block that day
        [InlineData("2024-03-04 10:00", "entry", OtherDevice, false)] // the schedule is for another device
        [InlineData("2024-03-04 07:45", "entry", IdDevice, true)]     // entry 15 min early: toleranceEntry 30
        [InlineData("2024-03-04 07:45", "exit", IdDevice, false)]     // an exit gets no entry tolerance
        [InlineData("2024-03-04 18:20", "exit", IdDevice, true)]      // exit 20 min late: toleranceOut 30
        public void ScheduleGrantsInsideItsHoursWithTheTolerancesAndDeniesOutside(string when, string doorType, string idDevice, bool granted)
        {
            Db.Reset();
            // Both tolerances are 30 minutes. From the cases: an entry at 07:45 is 15 minutes
            // before 08:00 and passes; an exit at 18:20 is 20 minutes after 18:00 and also passes.
            Db.Exec("UPDATE parameters SET toleranceEntry = 30, toleranceOut = 30");
            string id = Db.NewId();
            Db.AddEmployee(id, 11, "Ana");
            Schedule("idEmployees", id, IdDevice, DayOfWeek.Monday, "08:00", "18:00");

            // The door type comes from the case, and the recorded direction has to follow it
            // (checked when the Moviments row is read back).
            Doors door = Door(doorType == "entry" ? Oids.oidDoorMovimentTypeEntry : Oids.oidDoorMovimentTypeExit);
            Parameters p = new AccessTrack().Param;
            Employees emp = new Employees();
            // idDevice comes from the case, not from IdDevice. In the OtherDevice case the
            // schedule made on IdDevice therefore does not apply, which shows schedules are per
            // device.
            Assert.Equal(granted, emp.HasEmployeeAccess(11, idDevice, DateTime.Parse(when), 1, door, p.AllowAccessOnHolidays, p.AllowAccessOnVacations,
                p.AllowAccessOnAbsences, false, p.ToleranceEntry, p.ToleranceOut, true, true, -1, -1, -1, 0, "0", false));
            // When granted, InfoString names the block that matched, 08:00-18:00. Every denied
            // case here, including Tuesday and the other device, gives "fora do horário".
            Assert.Contains(granted ? "08:00-18:00" : "fora do horário", emp.EmpMoviments.InfoString);
            // Every call writes a Moviments row, denied ones included. The employee id is new for
            // each case, so Rows[0] is this call's row.
            DataRow row = Db.Table("SELECT movimentType, idMovimentsDirection, idDevices FROM Moviments WHERE idEmployees = @id", "@id", id).Rows[0];
            Assert.Equal(granted ? Oids.oidMovimentsTypeAccessGranted : Oids.oidMovimentsTypeAccessDenied, row["movimentType"].ToString());
            Assert.Equal(doorType == "entry" ? Oids.oidMovimentsDirectionEntry : Oids.oidMovimentsDirectionExit, row["idMovimentsDirection"].ToString());
            Assert.Equal(idDevice, row["idDevices"].ToString());
        }

        [Fact]
        public void HolidaysVacationsAndAbsencesDenyUnlessTheParametersRowAllowsThem()
        {
            Db.Reset();
            Employee(21);
            string onVacation = Employee(22);
            string absent = Employee(23);
            string idVisitor = Visitor(501, 1);
            Schedule("idVisitors", idVisitor, IdDevice, DayOfWeek.Monday, "00:00", "23:59:59");
            // holiday is Monday 10:00 and matches the Holidays row dated Monday. nextMonday is
            // 2024-03-11 10:00 and falls inside both absence periods, 03-11 to 03-12.
            DateTime holiday = Monday.AddHours(10);
            DateTime nextMonday = holiday.AddDays(7);
            Db.Exec("INSERT INTO Holidays (holidayDate, name) VALUES (@d, 'Feriado')", "@d", Monday);
            // Employee 22's period has isVacation 1 and employee 23's has 0. That difference alone
            // decides whether the vacation or the absence rule applies.
            Db.Exec("INSERT INTO EmployeesAbsences (idEmployees, startDate, endDate, isVacation) VALUES (@v, @from, @to, 1), (@a, @from, @to, 0)",
                "@v", onVacation, "@a", absent, "@from", nextMonday.Date, "@to", nextMonday.Date.AddDays(1));

            // Employee 21 and visitor 501 can pass all Monday, so on the holiday the holiday rule
            // is the only reason left to deny them.
            Assert.Contains("feriado", EmployeeAt(21, holiday, new Doors(), false).InfoString);
            Assert.Contains("feriado", VisitorAt(501, holiday, new Doors(), false).InfoString);
            Assert.Contains("férias", EmployeeAt(22, nextMonday, new Doors(), false).InfoString);
            Assert.Contains("ausência", EmployeeAt(23, nextMonday, new Doors(), false).InfoString);

            // allowAccessOnAbsences stays unchanged, so vacations and holidays now pass while
            // employee 23's absence is still denied.
            Db.Exec("UPDATE parameters SET allowAccessOnHolidays = 1, allowAccessOnVacations = 1");
            EmployeeAt(21, holiday, new Doors(), true);
            VisitorAt(501, holiday, new Doors(), true);
            EmployeeAt(22, nextMonday, new Doors(), true);
            Assert.Contains("ausência", EmployeeAt(23, nextMonday.AddMinutes(1), new Doors(), false).InfoString);
        }

        [Fact]
        public void AntiPassbackDeniesASecondEntryWithoutAnExit()
        {
            Db.Reset();
            // With anti-passback on, a door of the same type as the person's last granted movement
            // is refused. Employee: entry, entry again (denied), exit, exit again (denied), entry.
            // Visitor: entry, entry again (denied), exit.
            Db.Exec("UPDATE parameters SET isAntiPassback = 1");
            Employee(31);
            string idVisitor = Visitor(502, 1);
            Schedule("idVisitors", idVisitor, IdDevice, DayOfWeek.Monday, "00:00", "23:59:59");
            Doors entry = Door(Oids.oidDoorMovimentTypeEntry);
            Doors exit = Door(Oids.oidDoorMovimentTypeExit);
            DateTime at = Monday.AddHours(9);

            EmployeeAt(31, at, entry, true);
            Assert.Contains("Anti-passback", EmployeeAt(31, at.AddMinutes(5), entry, false).InfoString);
            EmployeeAt(31, at.AddMinutes(10), exit, true);
            Assert.Contains("Anti-passback", EmployeeAt(31, at.AddMinutes(15), exit, false).InfoString);
            EmployeeAt(31, at.AddMinutes(20), entry, true);

            VisitorAt(502, at, entry, true);
            Assert.Contains("já entrou", VisitorAt(502, at.AddMinutes(5), entry, false).InfoString);
            VisitorAt(502, at.AddMinutes(10), exit, true);

            // without anti-passback a second entry passes
            Db.Exec("UPDATE parameters SET isAntiPassback = 0");
            // Employee 31's last granted movement was the entry at +20. Visitor 502's was the exit
            // at +10. With anti-passback off, a repeat of each now passes.
            EmployeeAt(31, at.AddMinutes(25), entry, true);
            VisitorAt(502, at.AddMinutes(25), exit, true);
        }

        [Fact]
        public void AMovementWithinTimeBetweenMovsIsDeniedAndTheNextOneTakesTheOtherDirection()
        {
            Db.Reset();
            // Going by the steps below, the 60 is seconds. A movement 30 s after a granted one
            // falls inside the window; 90 s and 200 s fall outside it.
            Db.Exec("UPDATE parameters SET timeBetweenMovs = 60");
            Employee(41);
            DateTime at = Monday.AddHours(10);

            // No door type is given here. The first granted movement is an entry, and each later
            // granted movement takes the direction opposite to the one before it.
            Assert.Equal(Oids.oidMovimentsDirectionEntry, EmployeeAt(41, at, new Doors(), true).MovimentsDirectionType);
            Assert.Contains("repetido", EmployeeAt(41, at.AddSeconds(30), new Doors(), false).InfoString);
            // the denied one does not count: the next after the window is the exit of that entry
            Assert.Equal(Oids.oidMovimentsDirectionExit, EmployeeAt(41, at.AddSeconds(90), new Doors(), true).MovimentsDirectionType);
            // 200 s is 110 s after the exit at 90 s, which is outside the window. Coming after
            // that exit, this movement is an entry.
            Assert.Equal(Oids.oidMovimentsDirectionEntry, EmployeeAt(41, at.AddSeconds(200), new Doors(), true).MovimentsDirectionType);
        }

        [Fact]
        public void VisitorWithoutAccessIsDeniedAndOneWithoutOwnScheduleUsesItsGroups()
        {
            Db.Reset();
            // Visitor 601 has a full Monday schedule but allowAccess 0, so "sem acesso" is the
            // only possible reason for a denial.
            string barred = Visitor(601, 0);
            Schedule("idVisitors", barred, IdDevice, DayOfWeek.Monday, "00:00", "23:59:59");
            // Visitor 602 has no schedule of its own, only the 08:00-18:00 block of group 05. So
            // 10:00 passes and 20:00 is denied.
            string inGroup = Visitor(602, 1);
            string idGroup = Db.NewId();
            Db.Exec("INSERT INTO Groups (idGroups, code, name) VALUES (@id, '05', 'Fornecedores')", "@id", idGroup);
            Db.Exec("INSERT INTO VisitorsGroups (idVisitors, idGroups) VALUES (@v, @g)", "@v", inGroup, "@g", idGroup);
            Schedule("idGroups", idGroup, IdDevice, DayOfWeek.Monday, "08:00", "18:00");
            DateTime at = Monday.AddHours(10);

            Assert.Contains("sem acesso", VisitorAt(601, at, new Doors(), false).InfoString);
            Assert.Contains("08:00-18:00", VisitorAt(602, at, new Doors(), true).InfoString);
            Assert.Contains("fora do horário", VisitorAt(602, at.AddHours(10), new Doors(), false).InfoString);
            // The allowAccess denial is still written to Moviments, as a denied movement.
            DataTable rows = Db.Table("SELECT movimentType FROM Moviments WHERE idVisitors = @id", "@id", barred);
            Assert.Equal(Oids.oidMovimentsTypeAccessDenied, rows.Rows[0]["movimentType"].ToString());
        }

        [Fact]
        public void OfflineLogImportedTwiceGivesOneMovimentsFromDeviceRowPerLogEntry()
        {
            Db.Reset();
            using (FakeDevice device = new FakeDevice())
            {
                // The device is registered at FakeDevice's port before the Manager is created, so
                // the Manager connects to the fake device.
                Db.AddDevice(IdDevice, "Terminal", "ZEM560", "ZKATF", device.Port);
                using (Manager manager = new Manager())
                {
                    DateTime first = DateTime.Now.AddMinutes(-10);
                    // The first entry is ten minutes back and the second five minutes after it, so
                    // ORDER BY dwDate later puts 71 ahead of 72.
                    device.Send("VERIFY 71 1 0 -1 -1 -1 0 " + first.ToString("yyyy-MM-ddTHH:mm:ss"));
                    // Going by the assertion below, the fields are: 72 for the enroll number, 4
                    // for the verify mode, 1 for in/out, 2 for the door, and O'K for the work
                    // code. The quote inside O'K has to survive the import batch's string literal.
                    device.Send("VERIFY 72 4 1 2 -1 -1 O'K " + first.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss"));
                    DeviceConnection dev = (DeviceConnection)manager.Devices.DeviceList[IdDevice];
                    // Wait.Until holds the test until the connection's log holds both entries, so
                    // the import cannot run before the lines arrive.
                    Assert.True(Wait.Until(() => dev.GetGeneralLogData(false, first, first).Rows.Count == 2));

                    // The first call imports both entries. The second call must add no rows, yet
                    // it still returns both log entries.
                    manager.Devices.GetMovimentsOffLineDevice(IdDevice);
                    DataTable returned = manager.Devices.GetMovimentsOffLineDevice(IdDevice);

                    DataTable rows = Db.Table("SELECT dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, doorID FROM MovimentsFromDevice WHERE idDevices = @id ORDER BY dwDate",
                        "@id", IdDevice);
                    Assert.Equal(2, rows.Rows.Count);
                    Assert.Equal(2, returned.Rows.Count);
                    Assert.Equal("71", rows.Rows[0]["dwEnrollNumber"].ToString());
                    Assert.Equal("72|4|1|O'K|2", string.Join("|", Array.ConvertAll(rows.Rows[1].ItemArray, v => v.ToString())));
                }
            }
        }
    }
}
