using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share one database, one stand-in and the settings file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the tests share: the partner stand-in, the lab database emptied before each test, the
/// log files, and settings changed for the length of one call.
/// </summary>
static class Lab
{
    public static readonly PartnerStub Stub = StartStub();

    static PartnerStub StartStub()
    {
        var stub = new PartnerStub("http://localhost:8089/", Util.getApp("APIAUTHUSER"), Util.getApp("APIAUTHKEY"), Util.getConString());
        stub.Start();
        return stub;
    }

    /// <summary>Empties every table and the stand-in, then adds patient P1 and the tests CBC (10, values) and Biopsy (20, text).</summary>
    public static void Reset()
    {
        foreach (string table in new[] { "patient_master", "doctor_referal", "f_ledgertransaction", "investigation_master",
            "labobservation_master", "labobservation_investigation", "patient_labinvestigation_opd", "patient_labobservation_opd",
            "patient_labobservation_opd_text", "garvenix_sample_status_data", "sync_alnovan_registration", "sync_alnovan_result" })
            Util.exeQuery("TRUNCATE TABLE " + table);
        Stub.Clear();
        Util.exeQuery("INSERT INTO patient_master(Patient_ID,PName,Gender,Age,Mobile) VALUES('P1','Asha Rao','Female',34,'9876543210')");
        Util.exeQuery("INSERT INTO investigation_master VALUES(10,'CBC',1),(20,'Biopsy',2)");
    }

    /// <summary>The text of today's log file with this prefix, "" when there is none.</summary>
    public static string Log(string prefix)
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", prefix + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>What the log file with this prefix gained while the action ran.</summary>
    public static string Logged(string prefix, Action action)
    {
        int before = Log(prefix).Length;
        action();
        return Log(prefix).Substring(before);
    }

    public static void WithSetting(string key, string value, Action action)
    {
        string old = Util.getApp(key);
        Util.setApp(key, value);
        try { action(); }
        finally { Util.setApp(key, old); }
    }

    public static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
        Assert.True(done(), "timed out");
    }
}
