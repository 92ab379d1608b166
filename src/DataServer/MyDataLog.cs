using System;
using System.IO;

namespace DataServer.MySql
{
    /// <summary>
    /// Appends one line a call to Log\{strPrefix}_{yyyyMMdd}.txt beside the exe. The syncs set
    /// strPrefix to Success, NoData or Error before they write.
    /// </summary>
    public class MyDataLog
    {
        static readonly object fileLock = new object();

        public string strPrefix { get; set; }

        public void GeneralLog(string strMessage)
        {
            string strFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            string strFile = (strPrefix ?? "General") + "_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            lock (fileLock)
            {
                Directory.CreateDirectory(strFolder);
                File.AppendAllText(Path.Combine(strFolder, strFile), strMessage + Environment.NewLine);
            }
        }
    }
}
