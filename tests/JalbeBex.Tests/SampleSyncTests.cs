/*
 * Runs the JSON partner's sample receipt and rejection syncs against PartnerStub. Each sample
 * should be posted once with the credentials first, and its outcome stored in the sample status
 * table as Y for received or R for rejected. A refused post should store nothing. Each sync runs
 * twice, so a second post of the same sample would show.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class SampleSyncTests
{
    /// <summary>
    /// The comment holds a quote, a backslash and a line break. In the insert below the backslash
    /// is written four times: two for C# and two for the MySQL string literal, so the stored
    /// comment equals this constant.
    /// </summary>
    const string Comment = "Clotted, \"see note\"\nC:\\lab";

    // Two samples of the JSON partner, received and rejected.
    static void TwoSamples()
    {
        Lab.Reset();
        Util.exeQuery("INSERT INTO f_ledgertransaction(LedgerTransactionNo,Patient_ID,Date,InterfaceLabNo) VALUES('LT1','P1','2026-12-01 09:00:00','WO-1')");
        Util.exeQuery("INSERT INTO patient_labinvestigation_opd(LedgerTransactionNo,Investigation_ID,GarvenixID,SampleReceiveDate,SampleRejectDate,SampleRejectComments) VALUES"
            + "('LT1',10,'G-1','2026-12-01 10:00:00','2026-12-01 11:00:00','Clotted, \"see note\"\nC:\\\\lab'),('LT1',20,'G-2','2026-12-01 10:30:00','2026-12-01 11:30:00','Haemolysed')");
    }

    [Fact]
    public void Sample_receipt_posts_each_sample_once_and_stores_Y()
    {
        TwoSamples();
        var sync = new SyncDataGarvenix();

        sync.syncSampleCollection();
        sync.syncSampleCollection();

        // Rows are read back in insert order, so G-1's row was written first.
        Assert.Equal("G-1 2026-12-01 10:00:00,G-2 2026-12-01 10:30:00", Util.exeScalar(
            "SELECT GROUP_CONCAT(GarvenixID,' ',SampleLabReceiveDate ORDER BY ID) FROM garvenix_sample_status_data WHERE SampleStatus='Y'"));
        Assert.Equal(new[] {
            "{\"APIAUTHUSER\":\"lab-user\",\"APIAUTHKEY\":\"lab-key\",\"GarvenixID\":\"G-1\",\"SampleLabReceiveDate\":\"2026-12-01 10:00:00\"}",
            "{\"APIAUTHUSER\":\"lab-user\",\"APIAUTHKEY\":\"lab-key\",\"GarvenixID\":\"G-2\",\"SampleLabReceiveDate\":\"2026-12-01 10:30:00\"}" },
            Lab.Stub.Accepted("/garvenix/sample-receive"));
    }

    [Fact]
    public void Sample_rejection_posts_each_sample_once_and_stores_R()
    {
        TwoSamples();
        var sync = new SyncDataGarvenix();

        sync.syncSampleReject();
        sync.syncSampleReject();

        // The LIKE keeps only rows whose reject date matches the opd rows' times. A date taken at
        // sync time would drop the rows from the result.
        Assert.Equal("G-1 " + Comment + ",G-2 Haemolysed", Util.exeScalar(
            "SELECT GROUP_CONCAT(GarvenixID,' ',SampleRejectComments ORDER BY ID) FROM garvenix_sample_status_data WHERE SampleStatus='R' AND SampleRejectDate LIKE '2026-12-01 11:%'"));
        var posted = Lab.Stub.Accepted("/garvenix/sample-reject");
        Assert.Equal(2, posted.Count);
        // Every body puts the credentials first, ahead of the sample fields.
        Assert.All(posted, p => Assert.StartsWith("{\"APIAUTHUSER\":\"lab-user\",\"APIAUTHKEY\":\"lab-key\",", p));
        // A quote, a backslash and a line break are escaped in the JSON.
        Assert.Equal(Comment, ((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(posted[0]))["SampleRejectComments"]);
    }

    [Fact]
    public void Refused_sample_posts_store_nothing_and_log_an_error()
    {
        TwoSamples();
        var sync = new SyncDataGarvenix();

        // PartnerStub checks the key before any field and answers 401, so neither sync writes a
        // status row.
        string logged = Lab.Logged("Error", () => Lab.WithSetting("APIAUTHKEY", "wrong-key", () =>
        {
            sync.syncSampleCollection();
            sync.syncSampleReject();
        }));

        Assert.Equal("0", Util.exeScalar("SELECT COUNT(*) FROM garvenix_sample_status_data"));
        // Each sync has two samples, yet there are exactly two such lines, one per sync. This
        // shows a refusal ends that sync's pass.
        Assert.Equal(2, logged.Split('\n').Count(l => l.StartsWith("Error at:") && l.Contains("(401)")));
    }
}
