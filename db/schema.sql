-- AccessTrack database for MariaDB: the tables and lookup rows that the manager reads and writes.
-- Loaded by .ci/run, the start command and the tests (it drops and recreates every table).

-- == part 1: devices, doors, gates, zones, parking, command queue, parameters, audit ==
-- parameters: the single row that AccessTrack loads into Param
DROP TABLE IF EXISTS parameters;
CREATE TABLE parameters (
  idParameters CHAR(36) NOT NULL PRIMARY KEY,
  isAntiPassback TINYINT(1) NOT NULL DEFAULT 0,
  isAntiPassbackReset TINYINT(1) NOT NULL DEFAULT 0,
  antiPassbackTime VARCHAR(8) NOT NULL DEFAULT '00:00',
  toleranceEntry INT NOT NULL DEFAULT 0,
  toleranceOut INT NOT NULL DEFAULT 0,
  timeBetweenMovs INT NOT NULL DEFAULT 0,
  allowAccessOnHolidays TINYINT(1) NOT NULL DEFAULT 0,
  allowAccessOnVacations TINYINT(1) NOT NULL DEFAULT 0,
  allowAccessOnAbsences TINYINT(1) NOT NULL DEFAULT 0,
  inemConverter TINYINT(1) NOT NULL DEFAULT 0,
  parkingLotManager TINYINT(1) NOT NULL DEFAULT 0,
  cardBalanceControl TINYINT(1) NOT NULL DEFAULT 0,
  validateExternal TINYINT(1) NOT NULL DEFAULT 0
);
INSERT INTO parameters (idParameters) VALUES ('00000000-0000-0000-0000-000000000001');

DROP TABLE IF EXISTS systemAudit;
CREATE TABLE systemAudit (
  idSystemAudit CHAR(36) NOT NULL PRIMARY KEY,
  idSystemAuditType CHAR(36) NOT NULL,
  description TEXT NOT NULL,
  idUsers CHAR(36) NOT NULL,
  extra TEXT NOT NULL,
  date DATETIME NOT NULL
);

-- devices: type = device type oid; deviceType = Devices.DeviceType name; connectionType =
-- DeviceConnection.DevicesType name; timeTrackType = DeviceConnection.TimeTrackDevicesType name
DROP TABLE IF EXISTS devices;
CREATE TABLE devices (
  idDevices CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  type CHAR(36) NOT NULL DEFAULT '32cb573e-7808-5de2-a76a-cf4feca37a95',
  deviceType VARCHAR(50) NOT NULL DEFAULT 'Terminal',
  connectionType VARCHAR(50) NOT NULL,
  timeTrackType VARCHAR(50) NOT NULL,
  ipAddress VARCHAR(50) NOT NULL DEFAULT '127.0.0.1',
  port INT NOT NULL DEFAULT 4370,
  number INT NOT NULL DEFAULT 1,
  serialNumber VARCHAR(50) NOT NULL DEFAULT '',
  enable TINYINT(1) NOT NULL DEFAULT 1,
  isAdms TINYINT(1) NOT NULL DEFAULT 0,
  isAccessDevice TINYINT(1) NOT NULL DEFAULT 1,
  isTimeDevice TINYINT(1) NOT NULL DEFAULT 0,
  isTimeZoneDevice TINYINT(1) NOT NULL DEFAULT 0,
  mustProcessMoviments TINYINT(1) NOT NULL DEFAULT 1,
  isManualClosing TINYINT(1) NOT NULL DEFAULT 0,
  isParkingLotControler TINYINT(1) NOT NULL DEFAULT 0,
  idParkingLots CHAR(36) NULL,
  autenticationType VARCHAR(30) NOT NULL DEFAULT 'RFIDCardOnly',
  openDoorTime INT NOT NULL DEFAULT 5,
  getFingerPrints TINYINT(1) NOT NULL DEFAULT 0,
  getFaces TINYINT(1) NOT NULL DEFAULT 0,
  getPalm TINYINT(1) NOT NULL DEFAULT 0,
  isIntegrated TINYINT(1) NOT NULL DEFAULT 0,
  needCardConversion TINYINT(1) NOT NULL DEFAULT 0,
  needSentTwoCards TINYINT(1) NOT NULL DEFAULT 0,
  numberToAddTwoCards INT NOT NULL DEFAULT 0,
  deleteMovimentsAfterImport TINYINT(1) NOT NULL DEFAULT 0,
  supremaMode INT NOT NULL DEFAULT 0,
  idTimeZones CHAR(36) NULL,
  lastCommunication DATETIME NULL
);

DROP TABLE IF EXISTS devicesTickets;
CREATE TABLE devicesTickets (
  idDevices CHAR(36) NOT NULL PRIMARY KEY,
  printerDriver VARCHAR(100) NOT NULL DEFAULT '',
  printerNameButton1 VARCHAR(100) NOT NULL DEFAULT '',
  printerNameButton2 VARCHAR(100) NOT NULL DEFAULT '',
  printerNameButton3 VARCHAR(100) NOT NULL DEFAULT '',
  templateLocation VARCHAR(255) NOT NULL DEFAULT ''
);

DROP TABLE IF EXISTS devicesAlerts;
CREATE TABLE devicesAlerts (
  idDevicesAlerts CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  description TEXT NOT NULL,
  date DATETIME NOT NULL
);

DROP TABLE IF EXISTS devicesCountPeople;
CREATE TABLE devicesCountPeople (
  idDevicesCountPeople CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  numberEntries INT NOT NULL,
  numberExits INT NOT NULL,
  type VARCHAR(50) NOT NULL DEFAULT '',
  date DATETIME(6) NOT NULL
);

-- doors of Inbio controllers: one row per door
DROP TABLE IF EXISTS devicesInbioConfigurations;
CREATE TABLE devicesInbioConfigurations (
  idDevicesInbioConfigurations CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  doorNumber INT NOT NULL,
  doorName VARCHAR(100) NOT NULL DEFAULT '',
  isTimeDoor TINYINT(1) NOT NULL DEFAULT 0,
  isAccessDoor TINYINT(1) NOT NULL DEFAULT 1
);

DROP TABLE IF EXISTS devicesInbioAuthorizations;
CREATE TABLE devicesInbioAuthorizations (
  idDevicesInbioAuthorizations CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  strData TEXT NOT NULL
);

-- people written to each device
DROP TABLE IF EXISTS usersInDevice;
CREATE TABLE usersInDevice (
  idUsersInDevice CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  idEmployees CHAR(36) NOT NULL,
  doorsInBio INT NOT NULL DEFAULT 0,
  privilege INT NOT NULL DEFAULT 0,
  hasPassword TINYINT(1) NOT NULL DEFAULT 0,
  hasCard TINYINT(1) NOT NULL DEFAULT 0,
  hasFinger TINYINT(1) NOT NULL DEFAULT 0,
  hasFace TINYINT(1) NOT NULL DEFAULT 0,
  hasPalm TINYINT(1) NOT NULL DEFAULT 0,
  hasAccess TINYINT(1) NOT NULL DEFAULT 0,
  number INT NOT NULL
);

DROP TABLE IF EXISTS visitorsInDevice;
CREATE TABLE visitorsInDevice (
  idVisitorsInDevice CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  idVisitors CHAR(36) NOT NULL,
  doorsInBio INT NOT NULL DEFAULT 0,
  privilege INT NOT NULL DEFAULT 0,
  hasPassword TINYINT(1) NOT NULL DEFAULT 0,
  hasCard TINYINT(1) NOT NULL DEFAULT 0,
  hasFinger TINYINT(1) NOT NULL DEFAULT 0,
  hasFace TINYINT(1) NOT NULL DEFAULT 0,
  hasPalm TINYINT(1) NOT NULL DEFAULT 0,
  hasAccess TINYINT(1) NOT NULL DEFAULT 0,
  number INT NOT NULL
);

-- a time zone that overrides the people's own on a device
DROP TABLE IF EXISTS devicesRestrictTimezones;
CREATE TABLE devicesRestrictTimezones (
  idDevicesRestrictTimezones CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  idTimeZones CHAR(36) NOT NULL
);

-- opening hours of a device: weekDay 0 = Sunday .. 6 = Saturday
DROP TABLE IF EXISTS devicesSchedules;
CREATE TABLE devicesSchedules (
  idDevicesSchedules CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  weekDay INT NOT NULL,
  startHour TIME NOT NULL,
  endHour TIME NOT NULL
);

-- doors of a device, by door type (-1 = the device's own door)
DROP TABLE IF EXISTS doors;
CREATE TABLE doors (
  idDoors CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  doorType INT NOT NULL DEFAULT -1,
  doorTypeName VARCHAR(100) NOT NULL DEFAULT '',
  name VARCHAR(100) NOT NULL DEFAULT '',
  idDoorMovimentType CHAR(36) NOT NULL DEFAULT '441c4f74-cce3-5c62-a5ec-384d529834a7',
  relayNumber INT NOT NULL DEFAULT 1,
  relayDenyNumber INT NOT NULL DEFAULT 0,
  soundFile VARCHAR(255) NULL
);

-- gates: idDevices reads, idDeviceOpen / idDeviceClose drive the relays (relay oids)
DROP TABLE IF EXISTS gates;
CREATE TABLE gates (
  idGates CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  idDeviceOpen CHAR(36) NOT NULL,
  relayOpen CHAR(36) NOT NULL,
  idDeviceClose CHAR(36) NOT NULL,
  relayClose CHAR(36) NOT NULL,
  idMovimentsDirection CHAR(36) NOT NULL DEFAULT '9e2bd17b-a423-48be-b412-8d1b898cd3df',
  entryMinutes INT NOT NULL DEFAULT 0,
  numberEntries INT NOT NULL DEFAULT 0,
  numberExits INT NOT NULL DEFAULT 0,
  openHolidays TINYINT(1) NOT NULL DEFAULT 0,
  lastOpen DATETIME NULL,
  lastClose DATETIME NULL,
  openTime INT NOT NULL DEFAULT 10,
  openMonday TINYINT(1) NOT NULL DEFAULT 0,
  openTuesday TINYINT(1) NOT NULL DEFAULT 0,
  openWednesday TINYINT(1) NOT NULL DEFAULT 0,
  openThursday TINYINT(1) NOT NULL DEFAULT 0,
  openFriday TINYINT(1) NOT NULL DEFAULT 0,
  openSaturday TINYINT(1) NOT NULL DEFAULT 0,
  openSunday TINYINT(1) NOT NULL DEFAULT 0,
  openGateTimeMonday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeMonday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  openGateTimeTuesday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeTuesday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  openGateTimeWednesday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeWednesday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  openGateTimeThursday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeThursday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  openGateTimeFriday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeFriday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  openGateTimeSaturday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeSaturday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  openGateTimeSunday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00',
  closeGateTimeSunday DATETIME NOT NULL DEFAULT '2000-01-01 00:00:00'
);

-- plates read by cameras, with their image
DROP TABLE IF EXISTS lprInfoReceived;
CREATE TABLE lprInfoReceived (
  idLprInfoReceived CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  fileName VARCHAR(255) NOT NULL,
  image LONGBLOB NOT NULL,
  plate VARCHAR(20) NOT NULL,
  date DATETIME NOT NULL,
  idEmployees CHAR(36) NULL,
  idVisitors CHAR(36) NULL,
  idMoviments CHAR(36) NULL
);

DROP TABLE IF EXISTS accessZones;
CREATE TABLE accessZones (
  idAccessZones CHAR(36) NOT NULL PRIMARY KEY,
  code VARCHAR(50) NOT NULL,
  name VARCHAR(100) NOT NULL DEFAULT '',
  enable TINYINT(1) NOT NULL DEFAULT 1,
  maxCapacity INT NOT NULL DEFAULT 0,
  idDevicesRelayControl CHAR(36) NULL,
  relayNumber INT NOT NULL DEFAULT 0,
  lastOpenCloseStatus INT NOT NULL DEFAULT 0
);

DROP TABLE IF EXISTS accessZonesDevices;
CREATE TABLE accessZonesDevices (
  idAccessZones CHAR(36) NOT NULL,
  idDevices CHAR(36) NOT NULL,
  PRIMARY KEY (idAccessZones, idDevices)
);

DROP TABLE IF EXISTS parkingLots;
CREATE TABLE parkingLots (
  idParkingLots CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL DEFAULT '',
  maxCapacity INT NOT NULL DEFAULT 0,
  actualOcupation INT NOT NULL DEFAULT 0
);

DROP TABLE IF EXISTS panels;
CREATE TABLE panels (
  idPanels CHAR(36) NOT NULL PRIMARY KEY,
  ipAddress VARCHAR(50) NOT NULL,
  port INT NOT NULL
);

-- what a panel shows, and which relay a device switches, for a lot in each state (Full / Free)
DROP TABLE IF EXISTS parkingLotsPanels;
CREATE TABLE parkingLotsPanels (
  idParkingLotsPanels CHAR(36) NOT NULL PRIMARY KEY,
  idParkingLots CHAR(36) NOT NULL,
  idDevices CHAR(36) NOT NULL,
  idPanels CHAR(36) NOT NULL,
  state VARCHAR(10) NOT NULL,
  relayNumber INT NOT NULL DEFAULT 0,
  infoDisplay VARCHAR(100) NOT NULL DEFAULT ''
);

-- device command queue: commandGroup 1 = grants (CheckGrant), 8 = device commands (CheckCommands),
-- 9 = commands for the ADMS server (Restart)
DROP TABLE IF EXISTS commandsDevicesType;
CREATE TABLE commandsDevicesType (
  idCommandsDevicesType CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(50) NOT NULL,
  commandGroup INT NOT NULL
);
INSERT INTO commandsDevicesType VALUES
('7db93e5f-56ed-5a7c-905a-17256a65c8a5', 'Connect', 8),
('c933a419-83eb-54d1-b0df-d0bcff557cd3', 'DeleteAdministrators', 8),
('5168dba1-e423-580d-9536-d423a3bf72a4', 'DeleteEvents', 8),
('9951504f-e313-5ec6-81a8-8370614c6d36', 'DeleteMovements', 8),
('ac47a719-9348-5600-bdd6-71adb2bb7ae5', 'DeleteMulticard', 8),
('227d7893-94a5-5772-a885-9b7cf93d1cc4', 'DeleteUsers', 8),
('c966667a-e56e-5bd0-a66c-2f8a2bfa9c84', 'Disconnect', 8),
('35c96e44-f541-5d20-b200-36ca11cfe66b', 'EnrollUsers', 8),
('47eca975-4e4c-5799-8e01-e8a05e3bb91d', 'GetMovements', 8),
('f7436fa8-72b9-5d18-980f-6c309f1bbd11', 'GetStatus', 8),
('b0c82b39-d0f2-57a0-8b05-7abbb9194b32', 'GetUsers', 8),
('3595c51d-b31f-598f-bb67-391c78ad1470', 'GrantAccess', 1),
('eefbe7bd-6ac6-5b73-a76c-29ce0ae7d97a', 'ReadCard', 8),
('236c52e1-aadb-5139-bb66-b32076b1d0ca', 'ReadConfig', 8),
('31599a10-6078-58e9-900b-2757da537917', 'ReadSystemInfo', 8),
('5cf12211-78a5-520a-a2dc-47bf337a47d9', 'Restart', 9),
('31915de1-b94c-5580-b130-ef2d764553cb', 'SendUser', 8),
('361d5b3b-1083-537f-b70d-694c51d8dcef', 'SetAccessTime', 8),
('b16ee3f2-65a6-57d3-9a5b-ae076e1b762d', 'SetClockTime', 8),
('ffd940d1-5443-5bdb-b85d-d9357807c4bf', 'SetDeviceSchedule', 8),
('9106e4e1-d4f3-5008-9cfb-4ca1366e9d96', 'SetEvents', 8),
('1bdbfaab-b5f1-5cbd-af16-ff186cc62db5', 'SetInbioData', 8),
('dbed8e46-f268-503d-8b06-e7dc857bfed6', 'SetMulticard', 8),
('feb76cb7-1429-5bd7-badc-cc4872be9737', 'SetParameters', 8),
('62609f30-726d-5f88-bfee-3a5e985172f0', 'SetSchedule', 8),
('3ba369f2-b9b5-5ccb-80f8-6be8fa70ffa5', 'SetSystemInfo', 8),
('b0320bc6-de1b-57c6-a4f0-28d3665003c4', 'SetUserSchedule', 8);

-- a command is pending while processed = 0; UpdateCommand stores its result and sets processed = 1
DROP TABLE IF EXISTS commandsDevices;
CREATE TABLE commandsDevices (
  idCommandsDevices CHAR(36) NOT NULL PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  idCommandsDevicesType CHAR(36) NOT NULL,
  command TEXT NOT NULL,
  description VARCHAR(255) NOT NULL DEFAULT '',
  idUsers CHAR(36) NOT NULL DEFAULT 'ecad4b3f-b7e2-5a5c-be2b-c9b4b8d451cd',
  createdAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updatedAt DATETIME NULL,
  processed TINYINT(1) NOT NULL DEFAULT 0,
  result INT NULL,
  error TEXT NULL,
  response TEXT NULL
);

-- the users of the point-of-sale system, kept in step with the enabled employees by POS.SyncUsers
DROP TABLE IF EXISTS posUsers;
CREATE TABLE posUsers (
  idEmployees CHAR(36) NOT NULL PRIMARY KEY,
  number INT NOT NULL,
  name VARCHAR(100) NOT NULL
);

-- the tickets that the ticket web service's stand-in (stubs/TicketWebService.cs) accepts
DROP TABLE IF EXISTS webServiceTickets;
CREATE TABLE webServiceTickets (
  ticket VARCHAR(100) NOT NULL PRIMARY KEY
);
-- == end of part 1 ==

-- == part 2: people, cards, schedules, holidays, groups, accounts ==
-- employees; enable = 0 or hasAccess = 0: always denied; idGroups: their group (Groups.code "02" = visitors' group)
DROP TABLE IF EXISTS Employees;
CREATE TABLE Employees (
  idEmployees CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  number INT NOT NULL UNIQUE,
  name VARCHAR(200) NOT NULL DEFAULT '',
  devicename VARCHAR(200) NOT NULL DEFAULT '',
  password VARCHAR(50) NOT NULL DEFAULT '',
  enable TINYINT(1) NOT NULL DEFAULT 1,
  hasAccess TINYINT(1) NOT NULL DEFAULT 1,
  privilege INT NOT NULL DEFAULT 0,
  idGroups CHAR(36) NULL
);

-- RFID cards of the employees (number: the card as the readers report it)
DROP TABLE IF EXISTS RfidCards;
CREATE TABLE RfidCards (
  idRfidCards CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idEmployees CHAR(36) NOT NULL,
  number VARCHAR(50) NOT NULL,
  numberIntegration VARCHAR(50) NOT NULL DEFAULT '',
  customID INT NOT NULL DEFAULT 0,
  active TINYINT(1) NOT NULL DEFAULT 1,
  idDevicesType CHAR(36) NULL,
  createdAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_card (number)
);

-- active tags (UHF readers), vehicle plates (of an employee or a visitor), multi-card dependencies
DROP TABLE IF EXISTS EmployeesTags;
CREATE TABLE EmployeesTags (idEmployees CHAR(36) NOT NULL, number VARCHAR(50) NOT NULL);
DROP TABLE IF EXISTS Plates;
CREATE TABLE Plates (plate VARCHAR(20) NOT NULL, idEmployees CHAR(36) NULL, idVisitors CHAR(36) NULL);
DROP TABLE IF EXISTS EmployeesDependencies;
CREATE TABLE EmployeesDependencies (idEmployees CHAR(36) NOT NULL, indexNumber INT NOT NULL, number VARCHAR(50) NOT NULL);

-- vacations (isVacation = 1) and other absences of the employees
DROP TABLE IF EXISTS EmployeesAbsences;
CREATE TABLE EmployeesAbsences (
  idEmployees CHAR(36) NOT NULL,
  startDate DATETIME NOT NULL,
  endDate DATETIME NOT NULL,
  isVacation TINYINT(1) NOT NULL DEFAULT 0
);

-- queues filled by other applications
DROP TABLE IF EXISTS EmployeesToDelete;
CREATE TABLE EmployeesToDelete (number INT NOT NULL);
DROP TABLE IF EXISTS EmployeesToReactivate;
CREATE TABLE EmployeesToReactivate (number INT NOT NULL);
DROP TABLE IF EXISTS UsersToProcess;
CREATE TABLE UsersToProcess (
  idUsersToProcess CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  card VARCHAR(50) NOT NULL,
  code VARCHAR(50) NOT NULL,
  activeOrDisable INT NOT NULL DEFAULT 0,
  processed TINYINT(1) NOT NULL DEFAULT 0,
  reason VARCHAR(255) NOT NULL DEFAULT '',
  createdAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- visitors; allowAccess = 0: always denied
DROP TABLE IF EXISTS Visitors;
CREATE TABLE Visitors (
  idVisitors CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  number INT NOT NULL UNIQUE,
  name VARCHAR(200) NOT NULL DEFAULT '',
  password VARCHAR(50) NOT NULL DEFAULT '',
  allowAccess TINYINT(1) NOT NULL DEFAULT 1,
  allowMasterAssociation TINYINT(1) NOT NULL DEFAULT 0,
  idVisitorCardRequisition CHAR(36) NULL
);
DROP TABLE IF EXISTS VisitorsAssociations;
CREATE TABLE VisitorsAssociations (idVisitors CHAR(36) NOT NULL, idVisitorsUnder CHAR(36) NOT NULL);

-- cards lent to visitors, valid from startDate to endDate until returned
DROP TABLE IF EXISTS VisitorCardRequisition;
CREATE TABLE VisitorCardRequisition (
  idVisitorCardRequisition CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idVisitors CHAR(36) NOT NULL,
  cardNumber VARCHAR(50) NOT NULL,
  idDevicesType CHAR(36) NULL,
  startDate DATETIME NOT NULL,
  endDate DATETIME NOT NULL,
  returned TINYINT(1) NOT NULL DEFAULT 0,
  returnDate DATETIME NULL,
  credit DECIMAL(12,2) NOT NULL DEFAULT 0,
  debit DECIMAL(12,2) NOT NULL DEFAULT 0,
  KEY ix_req_card (cardNumber)
);

-- visitors' accounts: one open (closed = 0) per visitor; balance = credit - debit
DROP TABLE IF EXISTS Acounts;
CREATE TABLE Acounts (
  idAcounts CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idVisitors CHAR(36) NOT NULL,
  credit DECIMAL(12,2) NOT NULL DEFAULT 0,
  debit DECIMAL(12,2) NOT NULL DEFAULT 0,
  description VARCHAR(255) NOT NULL DEFAULT '',
  openDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  closed TINYINT(1) NOT NULL DEFAULT 0
);

-- daily tickets printed for visitors, and the last number printed
DROP TABLE IF EXISTS VisitorsPrintTickets;
CREATE TABLE VisitorsPrintTickets (
  idVisitorsPrintTickets CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  ticketNumber VARCHAR(20) NOT NULL,
  idDevices CHAR(36) NOT NULL,
  idVisitors CHAR(36) NOT NULL,
  datePrint DATETIME NOT NULL,
  alreadyEnter TINYINT(1) NOT NULL DEFAULT 0,
  alreadyExit TINYINT(1) NOT NULL DEFAULT 0
);
DROP TABLE IF EXISTS VisitorsPrintTicketsLastNumber;
CREATE TABLE VisitorsPrintTicketsLastNumber (ticketNumber VARCHAR(20) NOT NULL);

-- groups (code "02" = visitors); visitors belong to groups
DROP TABLE IF EXISTS Groups;
CREATE TABLE Groups (
  idGroups CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  code VARCHAR(20) NOT NULL DEFAULT '',
  name VARCHAR(100) NOT NULL DEFAULT ''
);
DROP TABLE IF EXISTS VisitorsGroups;
CREATE TABLE VisitorsGroups (idVisitors CHAR(36) NOT NULL, idGroups CHAR(36) NOT NULL);

-- fingerprint templates of an employee or a visitor (idFingerPrintType: Oids.oidFingerPrintType*), faces of either
DROP TABLE IF EXISTS FingerPrints;
CREATE TABLE FingerPrints (
  idFingerPrints CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idEmployees CHAR(36) NULL,
  idVisitors CHAR(36) NULL,
  fingerIndex INT NOT NULL DEFAULT 0,
  template TEXT NOT NULL,
  idFingerPrintType CHAR(36) NOT NULL
);
DROP TABLE IF EXISTS Faces;
CREATE TABLE Faces (
  idFaces CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idPerson CHAR(36) NOT NULL,
  faceIndex INT NOT NULL DEFAULT 0,
  template TEXT NOT NULL
);

-- time zones (number: as the terminals know it) and their blocks: dayOfWeek 0 = Sunday .. 6 = Saturday
DROP TABLE IF EXISTS TimeZones;
CREATE TABLE TimeZones (
  idTimeZones CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  number INT NOT NULL DEFAULT 1,
  name VARCHAR(100) NOT NULL DEFAULT ''
);
DROP TABLE IF EXISTS DayScheduleBlocks;
CREATE TABLE DayScheduleBlocks (
  idTimeZones CHAR(36) NOT NULL,
  dayOfWeek INT NOT NULL,
  startHour TIME NOT NULL,
  stopHour TIME NOT NULL
);

-- access schedules: an employee, a visitor or a group may pass on a device (NULL: any) and door
-- (NULL: any door of the device) in the hours of a time zone, from startDate to endDate
DROP TABLE IF EXISTS Schedules;
CREATE TABLE Schedules (
  idSchedules CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idEmployees CHAR(36) NULL,
  idVisitors CHAR(36) NULL,
  idGroups CHAR(36) NULL,
  idDevices CHAR(36) NULL,
  idDoors CHAR(36) NULL,
  idTimeZones CHAR(36) NOT NULL,
  startDate DATETIME NOT NULL DEFAULT '2000-01-01',
  endDate DATETIME NOT NULL DEFAULT '2999-12-31'
);

DROP TABLE IF EXISTS Holidays;
CREATE TABLE Holidays (holidayDate DATE NOT NULL PRIMARY KEY, name VARCHAR(100) NOT NULL DEFAULT '');
-- == end of part 2 ==

-- == part 3: movements, movement lookups, parking sensors ==
DROP TABLE IF EXISTS MovimentsType;
CREATE TABLE MovimentsType (
  idMovimentsType CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL
);
INSERT INTO MovimentsType (idMovimentsType, name) VALUES
  ('36fed3ea-aede-4fa4-b826-b2e647d372b4', 'Acesso Autorizado'),
  ('85e640fc-bfd5-5e6d-8a08-0feaab082fef', 'Acesso Negado'),
  ('6a93303f-15b8-51ec-8976-5316f7d698b8', 'Entrada Trabalho'),
  ('94b5cb73-6b87-5c78-a4d0-421c0fbc5db6', 'Saída Trabalho'),
  ('009fcb8e-47e0-53a1-90bf-10f91cd520c9', 'Saída para Pausa'),
  ('46439598-0475-54aa-8a6e-6092f72c7d82', 'Entrada após Pausa'),
  ('4d9da58e-c835-5eb3-8e6d-b456133f912b', 'Entrada Horas Extra'),
  ('7381c0f2-73f9-52dc-bd31-77ad4b94d3a1', 'Saída Horas Extra');

DROP TABLE IF EXISTS MovimentsDirection;
CREATE TABLE MovimentsDirection (
  idMovimentsDirection CHAR(36) NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL
);
-- the door movement types (entry, exit, entry/exit) name a direction too: a door's type is shown as its direction
INSERT INTO MovimentsDirection (idMovimentsDirection, name) VALUES
  ('9e2bd17b-a423-48be-b412-8d1b898cd3df', 'Entrada'),
  ('d4a7affe-5bb3-421f-a164-9165291a737f', 'Saída'),
  ('782fa807-6e01-5c66-9f62-9d2cb35ac26c', 'Entrada'),
  ('67ca1caf-7d83-53e9-9a31-fbb28283adcb', 'Saída'),
  ('441c4f74-cce3-5c62-a5ec-384d529834a7', 'Entrada/Saída');

-- one row per processed movement of an employee (idEmployees) or a visitor (idVisitors)
DROP TABLE IF EXISTS Moviments;
CREATE TABLE Moviments (
  idMoviments CHAR(36) NOT NULL PRIMARY KEY,
  idEmployees CHAR(36) NULL,
  idVisitors CHAR(36) NULL,
  movimentDate DATETIME NOT NULL,
  day INT NOT NULL,
  month INT NOT NULL,
  year INT NOT NULL,
  movimentType CHAR(36) NOT NULL,
  idMovimentsDirection CHAR(36) NULL,
  idDevices CHAR(36) NULL,
  idDoors CHAR(36) NULL,
  doorID INT NOT NULL DEFAULT -1,
  observations VARCHAR(255) NOT NULL DEFAULT '',
  isManual TINYINT(1) NOT NULL DEFAULT 0,
  infoString VARCHAR(255) NOT NULL DEFAULT '',
  cardNumber VARCHAR(50) NOT NULL DEFAULT '',
  isTimeMoviment TINYINT(1) NOT NULL DEFAULT 0,
  isAccessMoviment TINYINT(1) NOT NULL DEFAULT 1,
  isValidated TINYINT(1) NOT NULL DEFAULT 1,
  eventType INT NOT NULL DEFAULT -1,
  workCode VARCHAR(50) NOT NULL DEFAULT '-1',
  createdAt DATETIME(6) NOT NULL,
  KEY ix_mov_emp (idEmployees, movimentDate),
  KEY ix_mov_vis (idVisitors, movimentDate)
);

-- one row per raw reading of a person on a device, written before the movement is decided
DROP TABLE IF EXISTS MovimentsLogs;
CREATE TABLE MovimentsLogs (
  idMovimentsLogs CHAR(36) NOT NULL PRIMARY KEY,
  idEmployees CHAR(36) NULL,
  idVisitors CHAR(36) NULL,
  logDate DATETIME NOT NULL,
  day INT NOT NULL,
  month INT NOT NULL,
  year INT NOT NULL,
  verifyMethod INT NOT NULL DEFAULT 0,
  idDevices CHAR(36) NULL,
  idDoors CHAR(36) NULL,
  idDoorMovimentType CHAR(36) NULL,
  cardNumber VARCHAR(50) NOT NULL DEFAULT '',
  KEY ix_log_emp (idEmployees, logDate),
  KEY ix_log_vis (idVisitors, logDate)
);

-- the device logs downloaded by GET_MOVIMENTS_OFFLINE (written by the T-SQL batch of DeviceManager.DeviceCommands.cs)
DROP TABLE IF EXISTS MovimentsFromDevice;
CREATE TABLE MovimentsFromDevice (
  idMovimentsFromDevice CHAR(36) NOT NULL DEFAULT (UUID()) PRIMARY KEY,
  idDevices CHAR(36) NOT NULL,
  dwEnrollNumber VARCHAR(20) NOT NULL,
  dwVerifyMode INT NOT NULL,
  dwInOUTMode INT NOT NULL,
  dwWorkCode VARCHAR(50) NOT NULL DEFAULT '',
  dwDate DATETIME NOT NULL,
  doorID VARCHAR(20) NOT NULL DEFAULT '',
  tnaEvent VARCHAR(20) NOT NULL DEFAULT '',
  eventType VARCHAR(20) NOT NULL DEFAULT '',
  imported TINYINT(1) NOT NULL DEFAULT 0,
  createdAt DATETIME NOT NULL,
  KEY ix_mfd_dev (idDevices, dwDate)
);

-- the digital inputs of a parking lot controller: input inputNumber active means a car passing in idMovimentsDirection
DROP TABLE IF EXISTS ParkingLotSensors;
CREATE TABLE ParkingLotSensors (
  idParkingLotSensors CHAR(36) NOT NULL PRIMARY KEY,
  idParkingLots CHAR(36) NOT NULL,
  idDevices CHAR(36) NOT NULL,
  inputNumber INT NOT NULL,
  idMovimentsDirection CHAR(36) NOT NULL
);
-- == end of part 3 ==
