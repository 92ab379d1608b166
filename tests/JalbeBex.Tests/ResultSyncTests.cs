/*
 * Runs the JSON partner's result sync against PartnerStub on port 8089 and, in one test, against a
 * second listener. For each approved work order the sync posts the report and then the value rows,
 * and f_ledgertransaction.ispush records how far it got: 2 after both posts, 1 when the values
 * were refused, 0 when the report reply was not 200. Each test rebuilds its data through
 * Lab.Reset, and Lab.WithSetting puts back any setting it changes. The last test checks
 * DataTableToJsonObj on its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class ResultSyncTests
{
    // Two work orders of the JSON partner, each with an approved CBC of two values.
    static void TwoApprovedWorkOrders()
    {
        Lab.Reset();
        Util.exeQuery("INSERT INTO f_ledgertransaction(LedgerTransactionNo,Patient_ID,Date,InterfaceLabNo) VALUES('LT1','P1',NOW(),'WO-1'),('LT2','P1',NOW(),'WO-2')");
        // Both rows carry an approval name and date. Reset truncates the table, so these rows get
        // Test_ID 1 and 2, which the observation rows below refer to.
        Util.exeQuery("INSERT INTO patient_labinvestigation_opd(LedgerTransactionNo,Investigation_ID,GarvenixID,UniqueReportingID,ApprovedName,ApprovedDate) VALUES"
            + "('LT1',10,'G-1','U-1','Dr Mehta',NOW()),('LT2',10,'G-2','U-2','Dr Mehta',NOW())");
        // The first column ties each value to Test_ID 1 or 2. Each test gets one numeric value
        // with a range and one text remark.
        Util.exeQuery("INSERT INTO patient_labobservation_opd VALUES(1,101,'Haemoglobin','13.5','12','16','g/dL'),(1,102,'Remarks','Normal','','',''),"
            + "(2,101,'Haemoglobin','11.0','12','16','g/dL'),(2,102,'Remarks','Low','','','')");
    }

    [Fact]
    public void Result_sync_posts_the_report_then_the_values_of_each_work_order_once()
    {
        TwoApprovedWorkOrders();
        var sync = new SyncDataGarvenix();

        // The second pass must post nothing more. PartnerStub keeps every body it accepts, so a
        // repeat post would show up in Accepted as an extra entry.
        sync.syncResult();
        sync.syncResult();

        // GROUP_CONCAT gives "LedgerTransactionNo ispush" pairs, so "LT1 2,LT2 2" means both work
        // orders finished both posts.
        Assert.Equal("LT1 2,LT2 2", Util.exeScalar("SELECT GROUP_CONCAT(LedgerTransactionNo,' ',ispush ORDER BY LedgerTransactionNo) FROM f_ledgertransaction"));
        var json = new JavaScriptSerializer();
        var reports = Lab.Stub.Accepted("/garvenix/result").Select(r => (Dictionary<string, object>)json.DeserializeObject(r)).ToList();
        Assert.Equal(new[] { "WO-1", "WO-2" }, reports.Select(r => (string)r["WorkOrderID"]));
        // PartnerStub's /report/base64 builds a PDF whose text holds the test ID and investigation
        // name. Finding test 2 here shows the sync fetched the report by that work order's Test_ID
        // and sent its Base64 as PDFData.
        Assert.Contains("Report of test 2: CBC", Encoding.ASCII.GetString(Convert.FromBase64String((string)reports[1]["PDFData"])));
        Assert.Equal("http://localhost:8089/report/pdf?ledger=LT2", reports[1]["ReportURL"]);
        // There is one JSON array per work order, with rows in observation order. CheckResultJson
        // checks the credentials on every row.
        var values = Lab.Stub.Accepted("/garvenix/result-json").Select(r => (object[])json.DeserializeObject(r)).ToList();
        Assert.Equal(2, values.Count);
        Assert.Equal(new[] { "13.5", "Normal" }, values[0].Select(v => ((Dictionary<string, object>)v)["Value"]));
        Assert.All(values.SelectMany(v => v), v => Assert.Equal("lab-key", ((Dictionary<string, object>)v)["APIAUTHKEY"]));
    }

    [Fact]
    public void Refused_result_values_leave_ispush_at_1()
    {
        TwoApprovedWorkOrders();

        // PartnerStub answers 404 for a path it has no case for, so only the value post fails. The
        // first work order's report post had already succeeded.
        string logged = Lab.Logged("Error", () => Lab.WithSetting("SyncAPIResultJSON", "http://localhost:8089/garvenix/unknown",
            new SyncDataGarvenix().syncResult));

        // The refusal ends the pass, so the second work order waits for the next one.
        Assert.Equal("LT1 1,LT2 0", Util.exeScalar("SELECT GROUP_CONCAT(LedgerTransactionNo,' ',ispush ORDER BY LedgerTransactionNo) FROM f_ledgertransaction"));
        // The 404 reaches the Error log through the WebException message, which puts the status
        // code in parentheses.
        Assert.Contains("(404)", logged);
    }

    [Fact]
    public void Result_replies_other_than_200_leave_ispush_at_0_and_free_their_connection()
    {
        // This listener uses a different port from PartnerStub on 8089 so the two can run side by
        // side.
        TwoApprovedWorkOrders();
        // A partner that answers 202 Accepted with a body. Only two connections a host are
        // allowed, so a third post waits for one of the first two replies to be closed.
        var partner = new HttpListener();
        partner.Prefixes.Add("http://localhost:8090/");
        partner.Start();
        int replies = 0;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = partner.GetContext();
                    byte[] body = Encoding.ASCII.GetBytes("{\"status\":\"queued\"}");
                    ctx.Response.StatusCode = 202;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                    // The count goes up only after the reply is closed.
                    Interlocked.Increment(ref replies);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();

        string logged;
        try
        {
            var sync = new SyncDataGarvenix();
            // Each pass posts both reports and gets 202 each time, so ispush stays at 0 and the
            // second pass posts them again, giving four requests in all.
            logged = Lab.Logged("Error", () => Lab.WithSetting("SyncAPIResult", "http://localhost:8090/", () => { sync.syncResult(); sync.syncResult(); }));
        }
        finally { partner.Close(); }

        // A 202 raises no WebException, so the Error log gains nothing even though ispush stays at
        // 0.
        Assert.Equal("", logged);
        Assert.Equal(4, replies);
        Assert.Equal("LT1 0,LT2 0", Util.exeScalar("SELECT GROUP_CONCAT(LedgerTransactionNo,' ',ispush ORDER BY LedgerTransactionNo) FROM f_ledgertransaction"));
    }

    [Fact]
    public void DataTableToJsonObj_writes_columns_in_order_as_strings()
    {
        var dt = new DataTable();
        dt.Columns.Add("B", typeof(int));
        dt.Columns.Add("A");
        var sync = new SyncDataGarvenix();

        // With no rows the method returns null, not an empty array.
        Assert.Null(sync.DataTableToJsonObj(dt));
        dt.Rows.Add(5, "x");
        dt.Rows.Add(DBNull.Value, DBNull.Value);
        // Columns keep their declared order, B before A. The int 5 is written as the string "5",
        // and DBNull as "".
        Assert.Equal("[{\"B\":\"5\",\"A\":\"x\"},{\"B\":\"\",\"A\":\"\"}]", sync.DataTableToJsonObj(dt));
    }
}
