-- The lab database that JalbeBex polls: the lab's own tables, the tables the syncs write back to,
-- and the procedures and function they call. Load it as root: mysql < db/schema.sql
-- Loading it again drops the database and starts empty.
DROP DATABASE IF EXISTS jalbebex_lab;
CREATE DATABASE jalbebex_lab CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'jalbebex'@'localhost' IDENTIFIED BY 'jalbebex';
GRANT ALL PRIVILEGES ON jalbebex_lab.* TO 'jalbebex'@'localhost';
USE jalbebex_lab;

CREATE TABLE patient_master (
  Patient_ID VARCHAR(20) PRIMARY KEY,
  PName VARCHAR(100) NOT NULL,
  Gender VARCHAR(10) NOT NULL,
  Age INT NOT NULL,
  AgeUnit VARCHAR(10) NOT NULL DEFAULT 'Years',
  Mobile VARCHAR(15) NOT NULL DEFAULT '',
  Email VARCHAR(100) NOT NULL DEFAULT '',
  Address VARCHAR(200) NOT NULL DEFAULT '',
  Locality VARCHAR(100) NOT NULL DEFAULT '',
  Pincode VARCHAR(10) NOT NULL DEFAULT '',
  City VARCHAR(50) NOT NULL DEFAULT '',
  State VARCHAR(50) NOT NULL DEFAULT '',
  Country VARCHAR(50) NOT NULL DEFAULT ''
);

CREATE TABLE doctor_referal (
  Doctor_ID INT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  ClinicName VARCHAR(100) NOT NULL DEFAULT '',
  ClinicAddress VARCHAR(200) NOT NULL DEFAULT '',
  Specialization VARCHAR(100) NOT NULL DEFAULT '',
  Email VARCHAR(100) NOT NULL DEFAULT '',
  City VARCHAR(50) NOT NULL DEFAULT '',
  Mobile VARCHAR(15) NOT NULL DEFAULT ''
);

-- One work order. InterfaceLabNo is the JSON partner's work order ID ('' for the lab's own
-- orders). ispush: 0 new, 1 report PDF delivered, 2 result JSON delivered too.
CREATE TABLE f_ledgertransaction (
  LedgerTransactionNo VARCHAR(20) PRIMARY KEY,
  Patient_ID VARCHAR(20) NOT NULL,
  Doctor_ID INT NULL,
  Date DATETIME NOT NULL,
  InterfaceLabNo VARCHAR(30) NOT NULL DEFAULT '',
  ispush INT NOT NULL DEFAULT 0
);

-- ReportType 1: a report of observation values; any other: a text report.
CREATE TABLE investigation_master (
  Investigation_ID INT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  ReportType INT NOT NULL DEFAULT 1
);

CREATE TABLE labobservation_master (
  LabObservation_ID INT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL
);

CREATE TABLE labobservation_investigation (
  Investigation_Id INT NOT NULL,
  labObservation_ID INT NOT NULL,
  PRIMARY KEY (Investigation_Id, labObservation_ID)
);

-- One test of a work order. GarvenixID is the JSON partner's sample ID ('' when the test is not
-- theirs). The sample is received once SampleReceiveDate is set, rejected once SampleRejectDate
-- is set, and the test approved once ApprovedDate is set.
CREATE TABLE patient_labinvestigation_opd (
  Test_ID INT AUTO_INCREMENT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(20) NOT NULL,
  Investigation_ID INT NOT NULL,
  GarvenixID VARCHAR(30) NOT NULL DEFAULT '',
  UniqueReportingID VARCHAR(30) NOT NULL DEFAULT '',
  SampleReceiveDate DATETIME NULL,
  SampleRejectDate DATETIME NULL,
  SampleRejectComments VARCHAR(200) NOT NULL DEFAULT '',
  ResultEnteredName VARCHAR(100) NOT NULL DEFAULT '',
  ApprovedName VARCHAR(100) NOT NULL DEFAULT '',
  ApprovedDate DATETIME NULL
);

-- The values of a ReportType 1 test; a Value of 'HEAD' is a heading, not a result.
CREATE TABLE patient_labobservation_opd (
  Test_ID INT NOT NULL,
  LabObservation_ID INT NOT NULL,
  LabObservationName VARCHAR(100) NOT NULL,
  Value VARCHAR(100) NOT NULL DEFAULT '',
  `MinValue` VARCHAR(20) NOT NULL DEFAULT '',
  `MaxValue` VARCHAR(20) NOT NULL DEFAULT '',
  ReadingFormat VARCHAR(20) NOT NULL DEFAULT ''
);

-- The report text of any other test.
CREATE TABLE patient_labobservation_opd_text (
  Test_ID INT NOT NULL,
  LabInves_Description TEXT NOT NULL
);

-- Written by SyncDataGarvenix: one 'Y' row a received sample, one 'R' row a rejected one.
CREATE TABLE garvenix_sample_status_data (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  GarvenixID VARCHAR(30) NOT NULL,
  SampleLabReceiveDate VARCHAR(30) NULL,
  SampleRejectDate VARCHAR(30) NULL,
  SampleRejectComments VARCHAR(200) NULL,
  Test_ID INT NOT NULL,
  SampleStatus CHAR(1) NOT NULL
);

-- Written by SyncData: alnovanID is the XML partner's TransactionID for the test.
CREATE TABLE sync_alnovan_registration (
  Test_ID INT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(20) NOT NULL,
  alnovanID VARCHAR(50) NOT NULL
);

CREATE TABLE sync_alnovan_result (
  Test_ID INT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(20) NOT NULL,
  alnovanID VARCHAR(50) NOT NULL
);

DELIMITER //

-- Received samples of the JSON partner that have no 'Y' row yet.
CREATE PROCEDURE get_garvenix_data_sample_Collection()
BEGIN
  SELECT plo.GarvenixID, DATE_FORMAT(plo.SampleReceiveDate, '%Y-%m-%d %H:%i:%s') AS SampleDate, plo.Test_ID
  FROM patient_labinvestigation_opd plo
  WHERE plo.GarvenixID <> '' AND plo.SampleReceiveDate IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM garvenix_sample_status_data s WHERE s.Test_ID = plo.Test_ID AND s.SampleStatus = 'Y');
END //

-- Rejected samples of the JSON partner that have no 'R' row yet.
CREATE PROCEDURE get_zenmerio_sample_reject()
BEGIN
  SELECT plo.GarvenixID, DATE_FORMAT(plo.SampleRejectDate, '%Y-%m-%d %H:%i:%s') AS SampleDate, plo.Test_ID, plo.SampleRejectComments
  FROM patient_labinvestigation_opd plo
  WHERE plo.GarvenixID <> '' AND plo.SampleRejectDate IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM garvenix_sample_status_data s WHERE s.Test_ID = plo.Test_ID AND s.SampleStatus = 'R');
END //

-- Approved tests of the JSON partner's work orders whose report is not delivered yet (ispush=0).
-- ispartial is 1 while another test of the same work order waits for approval.
CREATE PROCEDURE get_zenmerio_data_result()
BEGIN
  SELECT plo.Test_ID, lt.InterfaceLabNo, plo.UniqueReportingID, plo.ApprovedName,
    IF(EXISTS(SELECT 1 FROM patient_labinvestigation_opd o WHERE o.LedgerTransactionNo = lt.LedgerTransactionNo AND o.ApprovedDate IS NULL), 1, 0) AS ispartial,
    lt.LedgerTransactionNo
  FROM f_ledgertransaction lt
  INNER JOIN patient_labinvestigation_opd plo ON plo.LedgerTransactionNo = lt.LedgerTransactionNo
  WHERE lt.ispush = 0 AND lt.InterfaceLabNo <> '' AND plo.ApprovedDate IS NOT NULL;
END //

-- The approved result values of one work order, as the JSON partner receives them.
CREATE PROCEDURE get_garvenix_result_jsontable(IN pLedgerTransactionNo VARCHAR(20))
BEGIN
  SELECT lt.InterfaceLabNo AS WorkOrderID, plo.GarvenixID, plo.Test_ID, im.Name AS TestName,
    pl.LabObservation_ID AS ObservationID, pl.LabObservationName AS ObservationName, pl.Value,
    pl.ReadingFormat AS Unit, pl.`MinValue`, pl.`MaxValue`,
    DATE_FORMAT(plo.ApprovedDate, '%Y-%m-%d %H:%i:%s') AS ApprovedDate
  FROM f_ledgertransaction lt
  INNER JOIN patient_labinvestigation_opd plo ON plo.LedgerTransactionNo = lt.LedgerTransactionNo
  INNER JOIN investigation_master im ON im.Investigation_ID = plo.Investigation_ID
  INNER JOIN patient_labobservation_opd pl ON pl.Test_ID = plo.Test_ID
  WHERE lt.LedgerTransactionNo = pLedgerTransactionNo AND plo.ApprovedDate IS NOT NULL AND pl.Value <> 'HEAD'
  ORDER BY plo.Test_ID, pl.LabObservation_ID;
END //

-- 1 when the text is a number, else 0.
CREATE FUNCTION IsNumeric(val VARCHAR(100)) RETURNS INT DETERMINISTIC
BEGIN
  RETURN val REGEXP '^[-+]?([0-9]+[.]?[0-9]*|[.][0-9]+)$';
END //

-- Tests ordered up to pDate that the XML partner has not registered yet.
CREATE PROCEDURE get_alnovan_data_registration(IN pDate DATETIME)
BEGIN
  SELECT pm.Patient_ID AS UHID, plo.Test_ID, pm.PName AS pname, pm.Gender AS sex, pm.Mobile AS mobile,
    pm.Email AS email, pm.Address AS address, pm.Locality AS locationName, pm.Pincode,
    pm.City AS cityName, pm.State AS StateName, pm.Country AS CountryName,
    pm.Age AS AgeNumericValue, pm.AgeUnit,
    IFNULL(dr.Name, '') AS referby, IFNULL(dr.Doctor_ID, '') AS ReferredDoctorID,
    IFNULL(dr.ClinicName, '') AS ClinicName, IFNULL(dr.ClinicAddress, '') AS ClinicAddress,
    IFNULL(dr.Specialization, '') AS specializationName, IFNULL(dr.Email, '') AS dremail,
    IFNULL(dr.City, '') AS City, IFNULL(dr.Mobile, '') AS drmobile,
    lt.LedgerTransactionNo, DATE_FORMAT(lt.Date, '%Y-%m-%d %H:%i:%s') AS workOrderDateTime,
    plo.Investigation_ID, im.Name AS InvName, im.ReportType
  FROM patient_labinvestigation_opd plo
  INNER JOIN f_ledgertransaction lt ON lt.LedgerTransactionNo = plo.LedgerTransactionNo
  INNER JOIN patient_master pm ON pm.Patient_ID = lt.Patient_ID
  INNER JOIN investigation_master im ON im.Investigation_ID = plo.Investigation_ID
  LEFT JOIN doctor_referal dr ON dr.Doctor_ID = lt.Doctor_ID
  WHERE lt.Date <= pDate
    AND NOT EXISTS (SELECT 1 FROM sync_alnovan_registration s WHERE s.Test_ID = plo.Test_ID)
  ORDER BY plo.Test_ID;
END //

-- Approved tests registered with the XML partner whose result is not delivered yet.
CREATE PROCEDURE get_alnovan_data_result()
BEGIN
  SELECT s.alnovanID, lt.Patient_ID, lt.LedgerTransactionNo, plo.Test_ID,
    DATE_FORMAT(plo.ApprovedDate, '%Y-%m-%d %H:%i:%s') AS ApprovedDate, plo.ResultEnteredName,
    plo.ApprovedName, DATE_FORMAT(plo.SampleReceiveDate, '%Y-%m-%d %H:%i:%s') AS SampleDate,
    im.ReportType, plo.Investigation_ID, im.Name AS InvName
  FROM sync_alnovan_registration s
  INNER JOIN patient_labinvestigation_opd plo ON plo.Test_ID = s.Test_ID
  INNER JOIN f_ledgertransaction lt ON lt.LedgerTransactionNo = plo.LedgerTransactionNo
  INNER JOIN investigation_master im ON im.Investigation_ID = plo.Investigation_ID
  WHERE plo.ApprovedDate IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM sync_alnovan_result r WHERE r.Test_ID = plo.Test_ID)
  ORDER BY plo.Test_ID;
END //

DELIMITER ;
