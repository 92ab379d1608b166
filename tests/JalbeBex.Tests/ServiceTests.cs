using System.Reflection;
using JalbeBex;
using Xunit;

public class ServiceTests
{
    static void OnStart()
    {
        typeof(Service1).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new Service1(), new object[] { new string[0] });
    }

    [Fact]
    public void OnStart_runs_the_first_pass_at_once()
    {
        Lab.Reset();
        Util.exeQuery("INSERT INTO f_ledgertransaction(LedgerTransactionNo,Patient_ID,Date,InterfaceLabNo) VALUES('LT1','P1',NOW(),'WO-1')");
        Util.exeQuery("INSERT INTO patient_labinvestigation_opd(LedgerTransactionNo,Investigation_ID,GarvenixID,SampleReceiveDate) VALUES('LT1',10,'G-1',NOW())");
        Util.exeQuery("INSERT INTO patient_labinvestigation_opd(LedgerTransactionNo,Investigation_ID,GarvenixID,SampleRejectDate,SampleRejectComments) VALUES('LT1',20,'G-2',NOW(),'Haemolysed')");

        // An hour between passes, so that only the first pass runs while the tests do. The setting
        // is put back once the pass has stored its rows, since the pass reads the settings file.
        Lab.WithSetting("SyncInterval", "3600000", () =>
        {
            OnStart();
            Lab.WaitFor(() => Util.exeScalar("SELECT COUNT(*) FROM garvenix_sample_status_data") == "2");
        });
        Assert.Equal("G-1", Util.exeScalar("SELECT GarvenixID FROM garvenix_sample_status_data WHERE SampleStatus='Y'"));
        Assert.Equal("G-2", Util.exeScalar("SELECT GarvenixID FROM garvenix_sample_status_data WHERE SampleStatus='R'"));
    }

    [Fact]
    public void OnStart_logs_a_blank_SyncInterval_and_starts_no_pass()
    {
        string logged = Lab.Logged("General", () => Lab.WithSetting("SyncInterval", "", OnStart));

        Assert.StartsWith("System.ArgumentException", logged);
        Assert.DoesNotContain("Sync Start", logged);
    }
}
