-- AccessTrack database for MariaDB: the tables and lookup rows that the manager reads and writes.
-- Loaded by .ci/run, the start command and the tests (it drops and recreates every table).

-- == part 1: devices, doors, gates, zones, parking, command queue, parameters, audit ==
-- == end of part 1 ==

-- == part 2: people, cards, schedules, holidays, groups, accounts ==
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
  isOnline TINYINT(1) NOT NULL DEFAULT 1,
  eventType INT NOT NULL DEFAULT -1,
  workCode VARCHAR(50) NOT NULL DEFAULT '-1',
  createdAt DATETIME NOT NULL,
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

-- the device logs downloaded by GET_MOVIMENTS_OFFLINE (written by the T-SQL batch of DeviceManager.8.cs)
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
