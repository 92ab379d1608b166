// STAND-IN, not the real servers. One small HTTP server on this machine that plays the outside
// servers JalbeBex posts to: the JSON partner's API (SyncDataGarvenix), the XML partner's API
// (SyncData) and the lab system's report server. It checks what each endpoint needs, keeps what
// it accepted (a GET on the same path lists it, one body a line) and answers as the code expects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using MySql.Data.MySqlClient;

public class PartnerStub
{
    readonly HttpListener listener = new HttpListener();
    readonly string user, key, conString;
    readonly ConcurrentDictionary<string, List<string>> accepted = new ConcurrentDictionary<string, List<string>>();
    readonly ConcurrentDictionary<string, bool> issuedIDs = new ConcurrentDictionary<string, bool>();
    int nextID;

    /// <param name="prefix">e.g. http://localhost:8089/</param>
    /// <param name="conString">the lab database, which the report server reads its tests from</param>
    public PartnerStub(string prefix, string user, string key, string conString)
    {
        listener.Prefixes.Add(prefix);
        this.user = user;
        this.key = key;
        this.conString = conString;
    }

    public static void Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: PartnerStub.exe PREFIX APIAUTHUSER APIAUTHKEY MYSQLCONNECTIONSTRING");
            return;
        }
        new PartnerStub(args[0], args[1], args[2], args[3]).Start();
        Console.WriteLine("Partner stand-in listening on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                Handle(ctx);
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    /// <summary>The bodies accepted on a path such as /garvenix/sample-receive, oldest first.</summary>
    public List<string> Accepted(string path)
    {
        List<string> list;
        if (!accepted.TryGetValue(path, out list)) return new List<string>();
        lock (list) return list.ToList();
    }

    public void Clear()
    {
        accepted.Clear();
    }

    void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        int status;
        string reply;
        try
        {
            if (ctx.Request.HttpMethod == "GET")
            {
                status = 200;
                reply = string.Join("\n", Accepted(path));
            }
            else
            {
                reply = null;
                switch (path)
                {
                    case "/garvenix/sample-receive": status = CheckJson(body, "GarvenixID", "SampleLabReceiveDate"); break;
                    case "/garvenix/sample-reject": status = CheckJson(body, "GarvenixID", "SampleRejectDate", "SampleRejectComments"); break;
                    case "/garvenix/result": status = CheckResult(body); break;
                    case "/garvenix/result-json": status = CheckResultJson(body); break;
                    case "/report/base64": reply = ReportBase64(ctx.Request.QueryString["test"]); status = reply == null ? 404 : 200; break;
                    case "/alnovan/registration": reply = Register(body); status = 201; break;
                    case "/alnovan/result": reply = Result(body); status = 201; break;
                    default: status = 404; break;
                }
                if (status == 200 || (status == 201 && reply.Contains("<status>SUCCESS<")))
                {
                    List<string> list = accepted.GetOrAdd(path, p => new List<string>());
                    lock (list) list.Add(body);
                }
                reply = reply ?? (status == 200 ? "{\"status\":\"OK\"}" : "");
                Console.WriteLine(status + " " + path + " " + body);
            }
        }
        catch (Exception ex)
        {
            status = 400;
            reply = ex.Message;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
        ctx.Response.StatusCode = status;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    // 401 for wrong credentials, 400 when a field is missing or blank, else 200.
    int CheckFields(Dictionary<string, object> obj, params string[] fields)
    {
        if (Field(obj, "APIAUTHUSER") != user || Field(obj, "APIAUTHKEY") != key) return 401;
        return fields.All(f => Field(obj, f) != "") ? 200 : 400;
    }

    static string Field(Dictionary<string, object> obj, string name)
    {
        object value;
        return obj.TryGetValue(name, out value) && value != null ? value.ToString() : "";
    }

    int CheckJson(string body, params string[] fields)
    {
        return CheckFields((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body), fields);
    }

    // One object; its PDFData must be the Base64 of a PDF.
    int CheckResult(string body)
    {
        var obj = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body);
        int status = CheckFields(obj, "WorkOrderID", "PDFData");
        if (status == 200 && !Encoding.ASCII.GetString(Convert.FromBase64String(Field(obj, "PDFData"))).StartsWith("%PDF")) return 400;
        return status;
    }

    // An array of result rows, each with the credentials.
    int CheckResultJson(string body)
    {
        var rows = (object[])new JavaScriptSerializer().DeserializeObject(body);
        if (rows.Length == 0) return 400;
        return rows.Select(r => CheckFields((Dictionary<string, object>)r)).Max();
    }

    // The lab system's report server: the Base64 of a one-page PDF for a test it knows, else null.
    string ReportBase64(string testID)
    {
        string name;
        using (var conn = new MySqlConnection(conString))
        {
            conn.Open();
            var cmd = new MySqlCommand("SELECT im.Name FROM patient_labinvestigation_opd plo INNER JOIN investigation_master im ON im.Investigation_ID=plo.Investigation_ID WHERE plo.Test_ID=@TestID", conn);
            cmd.Parameters.AddWithValue("@TestID", testID);
            name = cmd.ExecuteScalar() as string;
        }
        if (name == null) return null;
        string text = ("Report of test " + testID + ": " + name).Replace("(", "").Replace(")", "").Replace("\\", "");
        string content = "BT /F1 14 Tf 50 780 Td (" + text + ") Tj ET";
        string[] objects =
        {
            "<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 5 0 R>>>>/Contents 4 0 R>>",
            "<</Length " + content.Length + ">>\nstream\n" + content + "\nendstream",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<</Size ").Append(objects.Length + 1).Append("/Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf.ToString()));
    }

    static string Reply(string status, string transactionID, string message)
    {
        return "<response><result><status>" + status + "</status><TransactionID>" + transactionID
            + "</TransactionID><message>" + message + "</message></result></response>";
    }

    // A labRegistrationDetails document gets a new TransactionID when the patient, a ten-digit
    // mobile, the work order and the test code are there.
    string Register(string body)
    {
        var doc = new XmlDocument();
        doc.LoadXml(body);
        string[] required = { "/labRegistrationDetails/patient/uhid", "/labRegistrationDetails/patient/name",
            "/labRegistrationDetails/labDetails/workOrderId", "/labRegistrationDetails/labDetails/tests/MainTest/testCode" };
        string missing = required.FirstOrDefault(x => (doc.SelectSingleNode(x)?.InnerText ?? "") == "");
        XmlNode mobile = doc.SelectSingleNode("/labRegistrationDetails/patient/phones/mobile1");
        if (missing == null && (mobile == null || mobile.InnerText.Length != 10)) missing = "mobile1";
        if (missing != null) return Reply("FAILURE", "", "missing " + missing);
        string id = "ALN" + Interlocked.Increment(ref nextID).ToString("D6");
        issuedIDs[id] = true;
        return Reply("SUCCESS", id, "registered");
    }

    // An InvestigationResult document is taken only for a TransactionID this server issued.
    string Result(string body)
    {
        var doc = new XmlDocument();
        doc.LoadXml(body);
        string id = doc.SelectSingleNode("/InvestigationResult/headerDetails/TransactionID")?.InnerText ?? "";
        return issuedIDs.ContainsKey(id) ? Reply("SUCCESS", id, "result received") : Reply("FAILURE", id, "unknown TransactionID");
    }
}
