/*
 * Runs a repeating sync on a background thread: load arms a timer and starts a first pass at once,
 * and each tick starts another pass only if the worker is idle. A pass calls the three syncs in
 * turn. Each one opens its own connection, reads its procedure's rows into memory, wraps each row
 * in a one-row table and serializes it with DataTableToJsonObj before posting it. After a 200
 * reply a sync swaps its connection for a fresh one and writes the outcome back. Endpoint URLs,
 * credentials and the interval all come from Util.getApp.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using DataServer.MySql;
using System.ComponentModel;
using MySql.Data.MySqlClient;
using System.Timers;

/// <summary>
/// Polls three stored procedures and posts each returned row to the partner API as its own HTTP
/// request. Successful deliveries are recorded back in MySQL, either in the ispush flag or as a row
/// in garvenix_sample_status_data.
/// </summary>
public class SyncDataGarvenix
{
    /// <summary>
    /// Single worker reused for every pass; time_Elapsed checks its IsBusy flag, and load attaches
    /// its DoWork handler.
    /// </summary>
    BackgroundWorker bwWork = new BackgroundWorker();
    /// <summary>
    /// Log writer shared by all three syncs, which run one after another within a pass.
    /// </summary>
    MyDataLog dl = new MyDataLog();
    /// <summary>
    /// System.Timers.Timer, so Elapsed is raised on a thread-pool thread, not on the service's
    /// thread.
    /// </summary>
    Timer timer1 = new Timer();

    /// <summary>
    /// Meant to run once per instance: each call attaches another Elapsed and DoWork handler, and
    /// calling RunWorkerAsync while a pass is still running throws InvalidOperationException.
    /// </summary>
    public void load()
    {
        // Timer.Interval is in milliseconds, so "60000" gives one tick a minute; an absent or
        // blank setting becomes 0 through GetInt, which Interval rejects with an exception before
        // any handler is attached.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // Starts the first pass immediately instead of waiting a full interval for the first tick.
        bwWork.RunWorkerAsync();
    }

    /// <summary>
    /// Each sync catches and logs its own exceptions, a failed Open among them, so the later syncs
    /// of the pass still run.
    /// </summary>
    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        syncResult();
        syncSampleCollection();
        syncSampleReject();
    }

    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
            // A tick that arrives during a pass is dropped, not queued: with a 60000 ms interval
            // and a 90 s pass started at 0 s, the tick at 60 s is skipped and the next pass starts
            // at 120 s.
            if (!bwWork.IsBusy)
            {
                // Start workerThread asynchronously.
                bwWork.RunWorkerAsync();
            }
    }

    /// <summary>
    /// Only stops the timer; a pass already running on the worker still finishes.
    /// </summary>
    public void stop_App()
    {
        timer1.Stop();
    }

    /// <summary>
    /// For each result row, posts the base64 report and sets ispush=1, then posts the rows of
    /// get_garvenix_result_jsontable and sets ispush=2; each step follows only a 200 reply to the
    /// step before it.
    /// </summary>
    public void syncResult()
    {
        dl.GeneralLog("Sync Start get_zenmerio_data_result");
        // Reassigned to a new connection before each write-back, so the cleanup below closes
        // whichever connection is current at that point.
        MySqlConnection conn = new MySqlConnection(Util.getConString());
        try
        {
            conn.Open();
            //check for New Data
            DataTable dtPatient = Util.getDT("CALL `get_zenmerio_data_result`();", conn);
            if (dtPatient.Rows.Count > 0)
            {
                // Both settings are templates whose TEST_ID and LEDGERTRANSACTIONNO placeholders
                // are replaced per row; they are read once per pass, before the loop.
                string strURL = Util.getApp("ReportURLBase64");
                string strReportURL = Util.getApp("ReportURLPDF");
                // The table is already filled in memory, so closing and replacing conn inside the
                // loop does not disturb the rows still to come.
                foreach (DataRow dr in dtPatient.Rows)
                {
                    // A fresh one-row table per result row, so each post carries exactly one
                    // object.
                    DataTable dtPanel = new DataTable();
                    dtPanel.Columns.Add("APIAUTHUSER");
                    dtPanel.Columns.Add("APIAUTHKEY");
                    dtPanel.Columns.Add("WorkOrderID");
                    dtPanel.Columns.Add("UniqueReportingID");
                    dtPanel.Columns.Add("pathologist_name");
                    dtPanel.Columns.Add("is_partial");
                    dtPanel.Columns.Add("ReportURL");
                    dtPanel.Columns.Add("PDFData");

                    // Fetched before anything is posted; if the download throws, the catch ends
                    // this sync for the pass. A template holding TEST_ID with Test_ID 42 becomes
                    // the same string with 42 in its place.
                    string base64Report = getBase64Report(strURL.Replace("TEST_ID", dr["Test_ID"].ToString()));
                    DataRow drNew = dtPanel.NewRow();
                    drNew["APIAUTHUSER"] = Util.getApp("APIAUTHUSER");
                    drNew["APIAUTHKEY"] = Util.getApp("APIAUTHKEY");
                    // InterfaceLabNo goes out as WorkOrderID; LedgerTransactionNo appears only in
                    // the report URL, the log lines and the write-backs.
                    drNew["WorkOrderID"] = dr["InterfaceLabNo"].ToString();
                    drNew["UniqueReportingID"] = dr["UniqueReportingID"].ToString();
                    drNew["pathologist_name"] = dr["ApprovedName"].ToString();
                    drNew["is_partial"] = dr["ispartial"].ToString();
                    drNew["ReportURL"] = strReportURL.Replace("LEDGERTRANSACTIONNO", dr["LedgerTransactionNo"].ToString());
                    drNew["PDFData"] = base64Report;
                    dtPanel.Rows.Add(drNew);

                    string str = DataTableToJsonObj(dtPanel);
                    // DataTableToJsonObj returns a one-element array such as [{"a":"1"}]; trimming
                    // the outer brackets leaves the bare object {"a":"1"}, and the object's
                    // closing brace stops TrimEnd at that point.
                    str = str.TrimEnd(']').TrimStart('[');

                    string url = Util.getApp("SyncAPIResult");
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    var data = Encoding.UTF8.GetBytes(str);
                    // convert str into a byte array

                    httpWebRequest.ContentType = "application/json; encoding=utf-8";
                    httpWebRequest.MediaType = "application/json";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";

                    // write the form values into the request message
                    Stream requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();

                    // GetResponse throws WebException for 4xx and 5xx replies, so such a reply
                    // jumps to the catch and leaves the remaining rows for the next pass; the else
                    // branch only sees other non-error codes.
                    HttpWebResponse httpResp = (HttpWebResponse)httpWebRequest.GetResponse();
                    if (httpResp.StatusCode == HttpStatusCode.OK)
                    {
                        // An unclosed reply holds one of the two connections allowed per host, so
                        // the later posts of the pass would wait until they time out.
                        httpResp.Close();
                        dl.strPrefix = "Success";
                        dl.GeneralLog(DateTime.Now.ToString() + " Data send in base64; LabNo:" + dr["LedgerTransactionNo"].ToString());
                        // The connection that read the rows is replaced before writing back; the
                        // same swap happens again after the JSON post.
                        conn.Close();
                        conn.Dispose();

                        conn = new MySqlConnection(Util.getConString());
                        conn.Open();
                        // Marks the base64 report as delivered; if the JSON step below does not
                        // reach a 200, the row keeps ispush=1.
                        MySqlCommand cmdPush = new MySqlCommand("UPDATE `f_ledgertransaction` SET `ispush`=1 WHERE LedgerTransactionNo=@LedgerTransactionNo", conn);
                        cmdPush.Parameters.AddWithValue("@LedgerTransactionNo", dr["LedgerTransactionNo"].ToString());
                        cmdPush.ExecuteNonQuery();

                        // Its first result set replaces the one-row table and becomes the body
                        // posted to SyncAPIResultJSON.
                        MySqlCommand cmdJson = new MySqlCommand("CALL `get_garvenix_result_jsontable`(@LedgerTransactionNo);", conn);
                        cmdJson.Parameters.AddWithValue("@LedgerTransactionNo", dr["LedgerTransactionNo"].ToString());
                        DataSet dsJson = new DataSet();
                        new MySqlDataAdapter(cmdJson).Fill(dsJson);
                        dtPanel = dsJson.Tables[0];

                        // An empty result skips the second post, so this row stays at ispush=1.
                        if (dtPanel.Rows.Count > 0)
                        {
                            // Adding a column with a DefaultValue to a table that already holds
                            // rows fills those rows with the value, so every row carries the
                            // credentials, placed after the procedure's own columns in the JSON.
                            DataColumn dc = new DataColumn();
                            dc.ColumnName = "APIAUTHUSER";
                            dc.DefaultValue = Util.getApp("APIAUTHUSER");
                            dtPanel.Columns.Add(dc);

                            dc = new DataColumn();
                            dc.ColumnName = "APIAUTHKEY";
                            dc.DefaultValue = Util.getApp("APIAUTHKEY");
                            dtPanel.Columns.Add(dc);

                            // Not trimmed this time: the body is a JSON array with one object per
                            // row, so two result rows give [{...},{...}].
                            str = DataTableToJsonObj(dtPanel);

                            string url1 = Util.getApp("SyncAPIResultJSON");
                            var httpWebRequest1 = (HttpWebRequest)WebRequest.Create(url1);
                            var data1 = Encoding.UTF8.GetBytes(str);
                            // convert str into a byte array

                            httpWebRequest1.ContentType = "application/json; encoding=utf-8";
                            httpWebRequest1.MediaType = "application/json";
                            httpWebRequest1.ContentLength = data1.Length;
                            httpWebRequest1.Accept = "application/json;  encoding=utf-8";
                            httpWebRequest1.Method = "POST";

                            // write the form values into the request message
                            Stream requestStream1 = httpWebRequest1.GetRequestStream();
                            requestStream1.Write(data1, 0, data1.Length);
                            requestStream1.Close();

                            HttpWebResponse httpResp1 = (HttpWebResponse)httpWebRequest1.GetResponse();
                            if (httpResp1.StatusCode == HttpStatusCode.OK)
                            {
                                dl.strPrefix = "Success";
                                dl.GeneralLog(DateTime.Now.ToString() + " Data send in JSON; LabNo:" + dr["LedgerTransactionNo"].ToString());

                                var httpResponseStream1 = httpResp1.GetResponseStream();
                                var streamReader1 = new StreamReader(httpResponseStream1);
                                var response = streamReader1.ReadToEnd();
                                httpResp1.Close();

                                conn.Close();
                                conn.Dispose();

                                conn = new MySqlConnection(Util.getConString());
                                conn.Open();

                                // ispush=2 records that both posts were delivered; it is written
                                // only after the JSON post returns 200.
                                MySqlCommand cmdPushed = new MySqlCommand("UPDATE `f_ledgertransaction` SET `ispush`=2 WHERE LedgerTransactionNo=@LedgerTransactionNo", conn);
                                cmdPushed.Parameters.AddWithValue("@LedgerTransactionNo", dr["LedgerTransactionNo"].ToString());
                                cmdPushed.ExecuteNonQuery();
                            }
                            else
                            {
                                httpResp1.Close();
                            }
                        }
                    }
                    else
                    {
                        httpResp.Close();
                    }
                }
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + DateTime.Now.ToString());
            }

            // conn may be a replacement opened inside the loop; the State check closes it only if
            // it is still open.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }

        catch (Exception Ex)
        {

            // If Open itself failed, the state is not Open and only the log line runs.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
            dl.strPrefix = "Error";
            // Only Ex.Message is logged, without the stack trace.
            dl.GeneralLog("Error at:" + DateTime.Now.ToString() + " Error " + Ex.Message);
        }
    }

    /// <summary>
    /// Posts one receipt per row. Only a 200 reply inserts the 'Y' status row, so a failed post
    /// leaves no trace in garvenix_sample_status_data.
    /// </summary>
    public void syncSampleCollection()
    {
        dl.GeneralLog("Sync Start get_garvenix_data_sample_Collection");
        MySqlConnection conn = new MySqlConnection(Util.getConString());
        try
        {
            conn.Open();
            //check for New Data
            DataTable dtPatient = Util.getDT("CALL `get_garvenix_data_sample_Collection`();", conn);
            if (dtPatient.Rows.Count > 0)
            {

                foreach (DataRow dr in dtPatient.Rows)
                {
                    DataTable dtPanel = new DataTable();
                    dtPanel.Columns.Add("APIAUTHUSER");
                    dtPanel.Columns.Add("APIAUTHKEY");
                    dtPanel.Columns.Add("GarvenixID");
                    dtPanel.Columns.Add("SampleLabReceiveDate");

                    DataRow drNew = dtPanel.NewRow();
                    drNew["APIAUTHUSER"] = Util.getApp("APIAUTHUSER");
                    drNew["APIAUTHKEY"] = Util.getApp("APIAUTHKEY");
                    drNew["GarvenixID"] = dr["GarvenixID"].ToString();
                    // The procedure's SampleDate is sent under the name SampleLabReceiveDate as
                    // ToString text, so a DateTime value is formatted by the current culture.
                    drNew["SampleLabReceiveDate"] = dr["SampleDate"].ToString();
                    dtPanel.Rows.Add(drNew);

                    string str = DataTableToJsonObj(dtPanel);
                    // Same trimming as in syncResult: the one-row array becomes a single object.
                    str = str.TrimEnd(']').TrimStart('[');

                    string strp = Util.getApp("SyncAPISampleReceive");
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(strp);
                    
                    var data = Encoding.UTF8.GetBytes(str);
                    httpWebRequest.ContentType = "application/json; encoding=utf-8";
                    httpWebRequest.MediaType = "application/json";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";
                    
                    // write the form values into the request message
                    Stream requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();

                    HttpWebResponse httpResp = (HttpWebResponse)httpWebRequest.GetResponse();
                    // A 4xx or 5xx reply throws from GetResponse and ends this sync for the pass,
                    // so no status row is written for this row or for the rows after it.
                    if (httpResp.StatusCode == HttpStatusCode.OK)
                    {
                        dl.strPrefix = "Success";
                        dl.GeneralLog(DateTime.Now.ToString() + " Sample Lab Receive; Test_ID:" + dr["Test_ID"].ToString());

                        var httpResponseStream = httpResp.GetResponseStream();
                        var streamReader = new StreamReader(httpResponseStream);
                        var response = streamReader.ReadToEnd();
                        httpResp.Close();

                        StringBuilder sqlFL_log = new StringBuilder();
                        // The connection that ran the procedure is closed and a new one opened for
                        // the insert.
                        conn.Close();
                        conn.Dispose();

                        conn = new MySqlConnection(Util.getConString());
                        conn.Open();

                        // Status 'Y' is a literal in the SQL; the row values go in as parameters,
                        // SampleDate among them as text.
                        sqlFL_log.Append(" INSERT INTO garvenix_sample_status_data(`GarvenixID`,`SampleLabReceiveDate`,`Test_ID`,`SampleStatus`) ");
                        sqlFL_log.Append(" VALUES ( ");
                        sqlFL_log.Append("@GarvenixID, ");
                        sqlFL_log.Append("@SampleDate, ");
                        sqlFL_log.Append("@Test_ID, ");
                        sqlFL_log.Append("'Y') ");

                        MySqlCommand cmdLog = new MySqlCommand(sqlFL_log.ToString(), conn);
                        cmdLog.Parameters.AddWithValue("@GarvenixID", dr["GarvenixID"].ToString());
                        cmdLog.Parameters.AddWithValue("@SampleDate", dr["SampleDate"].ToString());
                        cmdLog.Parameters.AddWithValue("@Test_ID", dr["Test_ID"].ToString());
                        cmdLog.ExecuteNonQuery();
                    }
                    else
                    {
                        httpResp.Close();
                    }
                }
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + DateTime.Now.ToString());
            }

            // conn here may be the last replacement opened inside the loop.
            conn.Close();
            conn.Dispose();
        }

        catch (Exception Ex)
        {
            // Close runs whatever the state, including when Open itself failed.
            conn.Close();
            conn.Dispose();
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + DateTime.Now.ToString() + " Error " + Ex.Message);
        }
    }
    /// <summary>
    /// Same flow as syncSampleCollection, but it reads get_zenmerio_sample_reject, posts to
    /// SyncAPISampleReject with SampleRejectComments added, and inserts a status row carrying 'R'.
    /// </summary>
    public void syncSampleReject()
    {
        dl.GeneralLog("Sync Start get_zenmerio_sample_reject");
        MySqlConnection conn = new MySqlConnection(Util.getConString());
        try
        {
            conn.Open();
            //check for New Data
            DataTable dtPatient = Util.getDT("CALL `get_zenmerio_sample_reject`();", conn);
            if (dtPatient.Rows.Count > 0)
            {

                foreach (DataRow dr in dtPatient.Rows)
                {
                    DataTable dtPanel = new DataTable();
                    dtPanel.Columns.Add("APIAUTHUSER");
                    dtPanel.Columns.Add("APIAUTHKEY");
                    dtPanel.Columns.Add("GarvenixID");
                    dtPanel.Columns.Add("SampleRejectDate");
                    dtPanel.Columns.Add("SampleRejectComments");

                    DataRow drNew = dtPanel.NewRow();
                    drNew["APIAUTHUSER"] = Util.getApp("APIAUTHUSER");
                    drNew["APIAUTHKEY"] = Util.getApp("APIAUTHKEY");
                    drNew["GarvenixID"] = dr["GarvenixID"].ToString();
                    // SampleDate is sent as SampleRejectDate and is also stored in the
                    // SampleRejectDate column below.
                    drNew["SampleRejectDate"] = dr["SampleDate"].ToString();
                    drNew["SampleRejectComments"] = dr["SampleRejectComments"].ToString();
                    dtPanel.Rows.Add(drNew);

                    string str = DataTableToJsonObj(dtPanel);
                    str = str.TrimEnd(']').TrimStart('[');

                    string strp = Util.getApp("SyncAPISampleReject");
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(strp);

                    var data = Encoding.UTF8.GetBytes(str);
                    httpWebRequest.ContentType = "application/json; encoding=utf-8";
                    httpWebRequest.MediaType = "application/json";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";

                    // write the form values into the request message
                    Stream requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();

                    HttpWebResponse httpResp = (HttpWebResponse)httpWebRequest.GetResponse();
                    if (httpResp.StatusCode == HttpStatusCode.OK)
                    {
                        dl.strPrefix = "Success";
                        dl.GeneralLog(DateTime.Now.ToString() + " Sample Rejection; LabNo:" + dr["Test_ID"].ToString());

                        var httpResponseStream = httpResp.GetResponseStream();
                        var streamReader = new StreamReader(httpResponseStream);
                        var response = streamReader.ReadToEnd();
                        httpResp.Close();

                        StringBuilder sqlFL_log = new StringBuilder();
                       
                        sqlFL_log.Append(" INSERT INTO garvenix_sample_status_data(`GarvenixID`,`SampleRejectDate`,`SampleRejectComments`,`Test_ID`,`SampleStatus`) ");
                        sqlFL_log.Append(" VALUES ( ");
                        sqlFL_log.Append("@GarvenixID, ");
                        sqlFL_log.Append("@SampleDate, ");
                        sqlFL_log.Append("@SampleRejectComments, ");
                        sqlFL_log.Append("@Test_ID, ");
                        sqlFL_log.Append("'R') ");

                        // The SQL text is built before the connection swap; the builder holds no
                        // connection, so the order of these steps does not matter.
                        conn.Close();
                        conn.Dispose();

                        conn = new MySqlConnection(Util.getConString());
                        conn.Open();
                        
                        MySqlCommand cmdLog = new MySqlCommand(sqlFL_log.ToString(), conn);
                        cmdLog.Parameters.AddWithValue("@GarvenixID", dr["GarvenixID"].ToString());
                        cmdLog.Parameters.AddWithValue("@SampleDate", dr["SampleDate"].ToString());
                        cmdLog.Parameters.AddWithValue("@SampleRejectComments", dr["SampleRejectComments"].ToString());
                        cmdLog.Parameters.AddWithValue("@Test_ID", dr["Test_ID"].ToString());
                        cmdLog.ExecuteNonQuery();
                    }
                    else
                    {
                        httpResp.Close();
                    }
                }
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + DateTime.Now.ToString());
            }

            conn.Close();
            conn.Dispose();
        }

        catch (Exception Ex)
        {
            conn.Close();
            conn.Dispose();
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + DateTime.Now.ToString() + " Error " + Ex.Message);
        }
    }

    /// <summary>
    /// WebClient.UploadData sends an empty body with the default POST method and returns the reply
    /// bytes, which are decoded as ASCII and used as the PDFData text. A WebException propagates to
    /// syncResult's catch.
    /// </summary>
    public string getBase64Report(string url)
    {
        WebClient wc = new WebClient();
        byte[] r = wc.UploadData(url, new byte[0]);
        return Encoding.ASCII.GetString(r);
    }

    /// <summary>
    /// Writes every value as a JSON string through ToString: numbers become "5" and DBNull becomes
    /// "". Quotes, backslashes and control characters in a value are escaped. Column order follows
    /// the table, and a table with no rows gives null.
    /// </summary>
    public string DataTableToJsonObj(DataTable dt)
    {
        DataSet ds = new DataSet();
        // Merge copies dt into a new DataSet, so Tables[0] below refers to that copy.
        ds.Merge(dt);
        StringBuilder JsonString = new StringBuilder();
        if (ds != null && ds.Tables[0].Rows.Count > 0)
        {
            JsonString.Append("[");
            // The JSON is assembled by hand: column names are written as they stand, and only the
            // values pass through JsonEscape.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                JsonString.Append("{");
                for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                {
                    // Every column except the last is followed by a comma, so columns A and B
                    // holding 1 and x give {"A":"1","B":"x"}.
                    if (j < ds.Tables[0].Columns.Count - 1)
                    {
                        JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName + "\":" + "\"" + JsonEscape(ds.Tables[0].Rows[i][j].ToString()) + "\",");
                    }
                    else if (j == ds.Tables[0].Columns.Count - 1)
                    {
                        JsonString.Append("\"" + ds.Tables[0].Columns[j].ColumnName + "\":" + "\"" + JsonEscape(ds.Tables[0].Rows[i][j].ToString()) + "\"");
                    }
                }
                /*end Of String*/
                if (i == ds.Tables[0].Rows.Count - 1)
                {
                    JsonString.Append("}");
                }
                else
                {
                    // Rows are separated by commas, with none after the last one, before the
                    // closing bracket.
                    JsonString.Append("},");
                }
            }
            JsonString.Append("]");
            return JsonString.ToString();
        }
        else
        {
            return null;
        }
    }

    static string JsonEscape(string value)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in value)
        {
            if (c == '"' || c == '\\')
                sb.Append('\\').Append(c);
            else if (c < ' ')
                sb.Append("\\u").Append(((int)c).ToString("x4"));
            else
                sb.Append(c);
        }
        return sb.ToString();
    }
}
