/*
 * Runs SyncData, the XML partner's sync, against PartnerStub's XML paths. Registration posts one
 * labRegistrationDetails document per test and stores the TransactionID from a SUCCESS reply in
 * the registration table. The result sync posts an InvestigationResult for each approved,
 * registered test and records it in the result table. Refused documents are only written to the
 * General log, together with the XML sent. One test runs registration through the load and
 * stop_App loop; the others call syncData or syncResult directly.
 */
using System.Linq;
using System.Xml;
using Xunit;

public class SyncDataTests
{
    /// <summary>
    /// The result tests switch SyncAPIResult to this path for one call only.
    /// </summary>
    const string XmlResultURL = "http://localhost:8089/alnovan/result";

    // Work order LT1 of patient P1 with a CBC (Test_ID 1, observations 101 and 102) and a Biopsy (Test_ID 2).
    static void WorkOrder()
    {
        Lab.Reset();
        // Observation 103 is not linked to CBC, so it must not appear among the subTests.
        Util.exeQuery("INSERT INTO labobservation_master VALUES(101,'Haemoglobin'),(102,'Remarks'),(103,'Platelets')");
        Util.exeQuery("INSERT INTO labobservation_investigation VALUES(10,101),(10,102)");
        Util.exeQuery("INSERT INTO f_ledgertransaction(LedgerTransactionNo,Patient_ID,Date) VALUES('LT1','P1','2026-12-01 09:00:00')");
        // Reset's truncates make these Test_ID 1 (CBC) and 2 (Biopsy).
        Util.exeQuery("INSERT INTO patient_labinvestigation_opd(LedgerTransactionNo,Investigation_ID,SampleReceiveDate) VALUES('LT1',10,'2026-12-01 10:00:00'),('LT1',20,'2026-12-01 10:00:00')");
    }

    static XmlDocument[] Posted(string path)
    {
        // PartnerStub keeps only the bodies it answered with SUCCESS, so refused documents never
        // appear here.
        return Lab.Stub.Accepted(path).Select(x => { var doc = new XmlDocument(); doc.LoadXml(x); return doc; }).ToArray();
    }

    static string[] Texts(XmlDocument doc, string xpath)
    {
        return doc.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
    }

    [Fact]
    public void Registration_stores_the_partners_TransactionIDs_and_sends_each_test_once()
    {
        WorkOrder();
        // The non-ASCII letters check the UTF-8 encoding end to end.
        Util.exeQuery("UPDATE patient_master SET PName='Åsha Rão',Address='12 MG Road'");
        var sync = new SyncData();

        sync.load();
        // load runs registration in the background, and polling waits until both rows exist before
        // stopping it.
        Lab.WaitFor(() => Util.exeScalar("SELECT COUNT(*) FROM sync_alnovan_registration") == "2");
        sync.stop_App();
        // A direct pass after stop_App must find both tests registered and post nothing more; the
        // count of two below checks this.
        sync.syncData();

        var posted = Posted("/alnovan/registration");
        Assert.Equal(2, posted.Length);
        // Each pair holds the Test_ID, the work order and the first three letters of the ID
        // PartnerStub issues, which always begin with ALN.
        Assert.Equal("1 LT1 ALN,2 LT1 ALN", Util.exeScalar("SELECT GROUP_CONCAT(Test_ID,' ',LedgerTransactionNo,' ',LEFT(alnovanID,3) ORDER BY Test_ID) FROM sync_alnovan_registration"));
        Assert.Equal("2", Util.exeScalar("SELECT COUNT(DISTINCT alnovanID) FROM sync_alnovan_registration"));
        // ReportType 1 lists the linked observations as subTests; the text report one empty subTest.
        Assert.Equal(new[] { "101", "102" }, Texts(posted[0], "//MainTest/subTest/stestCode"));
        Assert.Equal(new[] { "" }, Texts(posted[1], "//MainTest/subTest/stestCode"));
        // The XPath union returns nodes in document order: lab ID, work order, then its formatted
        // date.
        Assert.Equal(new[] { "LAB01", "LT1", "2026-12-01 09:00:00" }, Texts(posted[0], "//labDetails/*[self::labId or self::workOrderId or self::workOrderDateTime]"));
        // Sent as UTF-8, and the address and lab name in CDATA sections.
        Assert.Equal(new[] { "Åsha Rão", "12 MG Road", "Callaro Lab" }, Texts(posted[0], "/*/patient/name | //address | //labDetails/name"));
    }

    [Fact]
    public void Registration_sends_a_short_patient_mobile_as_zeros_and_logs_a_refused_row()
    {
        Lab.Reset();
        // P2's mobile has only five digits and P3 has a blank name, while P1 from Reset is
        // complete.
        Util.exeQuery("INSERT INTO patient_master(Patient_ID,PName,Gender,Age,Mobile) VALUES('P2','Ravi Kumar','Male',51,'98765'),('P3','','Male',40,'9876501234')");
        Util.exeQuery("INSERT INTO f_ledgertransaction(LedgerTransactionNo,Patient_ID,Date) VALUES('LT2','P2',NOW()),('LT3','P3',NOW()),('LT1','P1',NOW())");
        // Test_IDs follow insert order: 1 for LT2, 2 for LT3 and 3 for LT1.
        Util.exeQuery("INSERT INTO patient_labinvestigation_opd(LedgerTransactionNo,Investigation_ID) VALUES('LT2',20),('LT3',20),('LT1',20)");

        string logged = Lab.Logged("General", new SyncData().syncData);

        // Test 2, for P3, was refused and not stored, while test 3 still was, so one refusal does
        // not stop the other tests.
        Assert.Equal("1,3", Util.exeScalar("SELECT GROUP_CONCAT(Test_ID ORDER BY Test_ID) FROM sync_alnovan_registration"));
        // The short mobile went out as ten zeros, which passes PartnerStub's ten-digit check.
        Assert.Equal(new[] { "0000000000", "9876543210" }, Posted("/alnovan/registration").Select(d => Texts(d, "/*/patient/phones/mobile1")[0]));
        // PartnerStub reports the first missing required field and checks the mobile only when
        // none is missing, so P3's refusal names the patient name.
        Assert.Contains("<status>FAILURE</status><TransactionID></TransactionID><message>missing /labRegistrationDetails/patient/name", logged);
        // The log line carries the exact XML posted, starting with its declaration.
        Assert.Contains(" XML : <?xml version=\"1.0\" encoding=\"utf-8\"?><labRegistrationDetails><OrderType>New</OrderType><patient><uhid>P3</uhid>", logged);
    }

    [Fact]
    public void Result_sends_numeric_values_with_their_range_and_the_rest_as_text()
    {
        WorkOrder();
        var sync = new SyncData();
        // This registers both tests first, since the result sync needs their TransactionIDs.
        sync.syncData();
        // Observation 100 holds HEAD and is expected not to be sent. Haemoglobin has a blank
        // minimum, and Remarks has a text value.
        Util.exeQuery("INSERT INTO patient_labobservation_opd VALUES(1,100,'Blood count','HEAD','','',''),(1,101,'Haemoglobin','13.5','','16','g/dL'),(1,102,'Remarks','Normal','','','')");
        Util.exeQuery("INSERT INTO patient_labobservation_opd_text VALUES(2,'No malignancy seen')");
        // Both tests are approved so the result sync picks them up.
        Util.exeQuery("UPDATE patient_labinvestigation_opd SET ApprovedName='Dr Mehta',ResultEnteredName='Tech Anu',ApprovedDate='2026-12-02 08:00:00'");

        // The second call must post nothing new.
        Lab.WithSetting("SyncAPIResult", XmlResultURL, () => { sync.syncResult(); sync.syncResult(); });

        // The join checks that each result row carries the TransactionID stored at registration.
        Assert.Equal("1,2", Util.exeScalar("SELECT GROUP_CONCAT(r.Test_ID ORDER BY r.Test_ID) FROM sync_alnovan_result r INNER JOIN sync_alnovan_registration s ON s.alnovanID=r.alnovanID"));
        var posted = Posted("/alnovan/result");
        Assert.Equal(2, posted.Length);
        // A numeric value goes as Numeric with its range, and the blank minimum is sent as -99999.
        // A text value goes as Text with zeros, and the value is placed in textReport.
        Assert.Equal(new[] { "Haemoglobin Numeric 13.5 -99999 16 ", "Remarks Text 0 0 0 Normal" }, Observations(posted[0]));
        // Biopsy's text comes from patient_labobservation_opd_text, under the investigation's
        // name.
        Assert.Equal(new[] { "Biopsy Text 0 0 0 No malignancy seen" }, Observations(posted[1]));
    }

    static string[] Observations(XmlDocument doc)
    {
        // The fields are joined by spaces, so an empty textReport leaves a trailing space.
        return doc.SelectNodes("//observation").Cast<XmlNode>().Select(o => string.Join(" ", o["observationName"].InnerText, o["resultType"].InnerText,
            o["resultValue"].InnerText, o["referenceValue"]["MinValue"].InnerText, o["referenceValue"]["MaxValue"].InnerText, o["textReport"].InnerText)).ToArray();
    }

    [Fact]
    public void Result_refused_by_the_partner_stores_nothing_and_logs_the_reply_with_the_XML()
    {
        WorkOrder();
        // PartnerStub never issued this ID, so it answers FAILURE.
        Util.exeQuery("INSERT INTO sync_alnovan_registration VALUES(2,'LT1','ALN-UNKNOWN')");
        // Only the Biopsy test is approved, so exactly one result is posted.
        Util.exeQuery("UPDATE patient_labinvestigation_opd SET ApprovedDate=NOW() WHERE Test_ID=2");

        string logged = Lab.Logged("General", () => Lab.WithSetting("SyncAPIResult", XmlResultURL, new SyncData().syncResult));

        Assert.Equal("0", Util.exeScalar("SELECT COUNT(*) FROM sync_alnovan_result"));
        Assert.Contains("<status>FAILURE</status>", logged);
        Assert.Contains(" XML : <?xml version=\"1.0\" encoding=\"utf-8\"?><InvestigationResult>", logged);
    }

    [Fact]
    public void postXMLData_returns_the_error_for_an_unknown_type()
    {
        // An unknown document type returns an error string instead of throwing.
        Assert.StartsWith("Error:", SyncData.postXMLData(new XmlDocument(), "Cancel"));
    }
}
