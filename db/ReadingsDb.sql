-- ReadingsDb for PostgreSQL: the tables and columns that the controllers and the procedures use,
-- and the procedures that the controllers call.
CREATE TABLE t_impianti (
  ID int PRIMARY KEY,
  Denomination varchar(100) NOT NULL,
  HCA_WMBUS_KEY varchar(32),
  COUNTER_WMBUS_KEY varchar(32),
  Bloccato boolean NOT NULL DEFAULT false,
  EmailNotifications boolean NOT NULL DEFAULT false,
  HcaResetDate date,
  id_Societa int NOT NULL
);
CREATE TABLE t_stairs (ID int PRIMARY KEY, id_Impianto int NOT NULL REFERENCES t_impianti);
CREATE TABLE t_apartments (
  ID int PRIMARY KEY,
  id_Stairs int NOT NULL REFERENCES t_stairs,
  ApartmentCode varchar(20),
  User_Denomination varchar(100),
  User_Last_Name varchar(100)
);
CREATE TABLE t_Concs (SN int PRIMARY KEY, ID_Stairs int NOT NULL REFERENCES t_stairs);
CREATE TABLE t_heaters (id_Heater int PRIMARY KEY, SN int NOT NULL, ConcSN int, id_Apartment int REFERENCES t_apartments, Room varchar(50));
CREATE TABLE t_counters (id_Counter int PRIMARY KEY, PC_MBUS_SN int NOT NULL, id_Apartment int REFERENCES t_apartments, Room varchar(50));
CREATE TABLE t_utenti (
  ID int PRIMARY KEY,
  Mail varchar(100),
  Nome varchar(50),
  Cognome varchar(50),
  id_societa int,
  Annullato smallint NOT NULL DEFAULT 0,
  TipoUtente int
);
CREATE TABLE t_HcaReadings (
  DeviceID int NOT NULL,
  DeviceSN int NOT NULL,
  ReadingDate date NOT NULL,
  ReadingValue int NOT NULL,
  Consumption int,
  Failure int,
  FailureDate timestamp,
  PRIMARY KEY (DeviceID, DeviceSN, ReadingDate)
);
-- Typology: 1 volume (m3), 3 heat energy, 4 cold energy (kWh)
CREATE TABLE t_CounterReadings (
  DeviceID int NOT NULL,
  DeviceSN int NOT NULL,
  Typology int NOT NULL,
  ReadingDate date NOT NULL,
  ReadingValue double precision NOT NULL,
  Failure int,
  FailureDate timestamp,
  PRIMARY KEY (DeviceID, DeviceSN, Typology, ReadingDate)
);
-- Period: DAILY, WEEKLY or MONTHLY; PlantAverage: the average of the plant's apartments over the same days
CREATE TABLE t_ApartmentConsumption (
  ApartmentID int NOT NULL REFERENCES t_apartments,
  Period varchar(7) NOT NULL,
  FirstDay date NOT NULL,
  LastDay date NOT NULL,
  Consumption int,
  PlantAverage double precision,
  PRIMARY KEY (ApartmentID, Period, FirstDay, LastDay)
);

-- Consumption = READING_VALUE - the previous value: PREV_READING_VALUE, or with GET_PREV_VALUE_FROM_DB
-- the device's latest stored reading before that day; 0 on RESET_DATE's day and month.
CREATE PROCEDURE spInsertNewHcaReadings(ID_HEATER int, HCA_SN int, READING_DATE date, READING_VALUE int, FAILURE int,
  FAILURE_DATE timestamp, PREV_READING_VALUE int, GET_PREV_VALUE_FROM_DB boolean, RESET_DATE date)
LANGUAGE plpgsql AS $$
DECLARE prev int := PREV_READING_VALUE;
BEGIN
  IF to_char(READING_DATE, 'MMDD') = to_char(RESET_DATE, 'MMDD') THEN
    prev := 0;
  ELSIF GET_PREV_VALUE_FROM_DB THEN
    prev := (SELECT ReadingValue FROM t_HcaReadings WHERE DeviceID = ID_HEATER AND DeviceSN = HCA_SN AND ReadingDate < READING_DATE
             ORDER BY ReadingDate DESC LIMIT 1);
  END IF;
  INSERT INTO t_HcaReadings VALUES (ID_HEATER, HCA_SN, READING_DATE, READING_VALUE, READING_VALUE - prev, FAILURE, FAILURE_DATE)
  ON CONFLICT (DeviceID, DeviceSN, ReadingDate) DO UPDATE SET ReadingValue = EXCLUDED.ReadingValue,
    Consumption = EXCLUDED.Consumption, Failure = EXCLUDED.Failure, FailureDate = EXCLUDED.FailureDate;
END $$;

CREATE PROCEDURE spInsertNewCounterReadings(DEVICE_ID int, DEVICE_SN int, TYPOLOGY int, READING_DATE date,
  READING_VALUE double precision, FAILURE int, FAILURE_DATE timestamp)
LANGUAGE sql AS $$
  INSERT INTO t_CounterReadings VALUES (DEVICE_ID, DEVICE_SN, TYPOLOGY, READING_DATE, READING_VALUE, FAILURE, FAILURE_DATE)
  ON CONFLICT (DeviceID, DeviceSN, Typology, ReadingDate) DO UPDATE SET ReadingValue = EXCLUDED.ReadingValue,
    Failure = EXCLUDED.Failure, FailureDate = EXCLUDED.FailureDate;
$$;

-- The apartment's row of a period: the sum of its allocators' consumption from FIRST_DAY to LAST_DAY.
CREATE PROCEDURE spStoreApartmentConsumption(APARTMENT int, PERIOD_NAME varchar, FIRST_DAY date, LAST_DAY date)
LANGUAGE sql AS $$
  INSERT INTO t_ApartmentConsumption (ApartmentID, Period, FirstDay, LastDay, Consumption)
  SELECT APARTMENT, PERIOD_NAME, FIRST_DAY, LAST_DAY, sum(r.Consumption)
  FROM t_heaters h JOIN t_HcaReadings r ON r.DeviceID = h.id_Heater AND r.DeviceSN = h.SN
  WHERE h.id_Apartment = APARTMENT AND r.ReadingDate BETWEEN FIRST_DAY AND LAST_DAY
  ON CONFLICT (ApartmentID, Period, FirstDay, LastDay) DO UPDATE SET Consumption = EXCLUDED.Consumption, PlantAverage = NULL;
$$;

CREATE PROCEDURE spInsertIntoDailyApartmentConsumption(ID_APARTMENT int, START_DATE date, END_DATE date)
LANGUAGE plpgsql AS $$
BEGIN
  FOR d IN 0 .. END_DATE - START_DATE LOOP
    CALL spStoreApartmentConsumption(ID_APARTMENT, 'DAILY', START_DATE + d, START_DATE + d);
  END LOOP;
END $$;

CREATE PROCEDURE spInsertIntoWeeklyApartmentConsumption(ID_APARTMENT int, START_DATE date, END_DATE date)
LANGUAGE sql AS $$ CALL spStoreApartmentConsumption(ID_APARTMENT, 'WEEKLY', START_DATE, END_DATE); $$;

CREATE PROCEDURE spInsertIntoMonthlyApartmentConsumption(ID_APARTMENT int, TARGET_DATE date)
LANGUAGE sql AS $$ CALL spStoreApartmentConsumption(ID_APARTMENT, 'MONTHLY', date_trunc('month', TARGET_DATE)::date, TARGET_DATE); $$;

-- On the apartment's row of PERIODIC that covers TARGET_DATE: the average of the plant's apartments
-- over the same days.
CREATE PROCEDURE spUpdateAverageConsumptionOfApartments(ID_IMP int, ID_APARTMENT int, TARGET_DATE date, PERIODIC varchar)
LANGUAGE sql AS $$
  UPDATE t_ApartmentConsumption c SET PlantAverage = (
    SELECT avg(o.Consumption) FROM t_ApartmentConsumption o
    JOIN t_apartments a ON a.ID = o.ApartmentID JOIN t_stairs s ON s.ID = a.id_Stairs
    WHERE s.id_Impianto = ID_IMP AND o.Period = c.Period AND o.FirstDay = c.FirstDay AND o.LastDay = c.LastDay)
  WHERE c.ApartmentID = ID_APARTMENT AND c.Period = PERIODIC AND TARGET_DATE BETWEEN c.FirstDay AND c.LastDay;
$$;
