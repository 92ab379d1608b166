/*
 * Static helpers over the exe's appSettings and MySQL. The query helpers that take only SQL open a
 * connection from the MySqlConnectionString setting and release it themselves. The overloads that
 * take a connection or a transaction use it as given, except exeScalar's, which opens the
 * connection itself. The Get* converters map null, DBNull and blank values to a default and parse
 * everything else, and the hex and lab-number helpers come in paired conversions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;

using MySql;
using System.Data;
using MySql.Data.MySqlClient;
using MySql.Data;
using System.Globalization;

public sealed class Util
{
    public Util()
    {
       
    }

    /// <summary>
    /// Goes through getApp, so the config file is read again on every call.
    /// </summary>
    public static string getConString()
    {
        return getApp("MySqlConnectionString");
    }

    /// <summary>
    /// Returns null when the key is absent from appSettings. Reads the exe's config file each
    /// time, so a value that setApp saved is seen at once.
    /// </summary>
    public static string getApp(string str)
    {
        return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[str]?.Value;
    }

    /// <summary>
    /// Saves the value in the exe's config file.
    /// </summary>
    public static void setApp(string strKey, string strValue)
    {
        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Removing the key first makes Add store the new value on its own instead of joining it to
        // an existing one.
        config.AppSettings.Settings.Remove(strKey);
        config.AppSettings.Settings.Add(strKey, strValue);
        config.Save(ConfigurationSaveMode.Modified);
    }

    public static string getHash()
    {
        // A GUID's default text is 36 characters with four hyphens; removing the hyphens leaves 32
        // hex digits.
        return GetString(Guid.NewGuid()).Replace("-", "");
    }

    public static MySqlConnection GetMySqlCon()
    {
        return new MySqlConnection(Util.getConString());
    }

    /// <summary>
    /// Uses its own connection and closes it in finally, even when the command throws; Open sits
    /// outside the try.
    /// </summary>
    public static void exeQuery(string qstr)
    {
        MySqlConnection conn = new MySqlConnection(getConString());
        MySqlCommand MyCommand = new MySqlCommand();
        MyCommand.CommandText = qstr;
        MyCommand.CommandType = CommandType.Text;
        MyCommand.Connection = conn;
        conn.Open();
        try
        {
            MyCommand.ExecuteNonQuery();
        }
        finally
        {
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }
    }

    /// <summary>
    /// The caller must pass an open connection and keeps ownership of it; nothing here opens or
    /// closes it.
    /// </summary>
    public static void exeQuery(string qstr, MySqlConnection conn)
    {
        MySqlCommand MyCommand = new MySqlCommand();
        MyCommand.CommandText = qstr;
        MyCommand.CommandType = CommandType.Text;
        MyCommand.Connection = conn;
        MyCommand.ExecuteNonQuery();
    }

    public static DataSet getDS(string qstr)
    {
        DataSet objDs = new DataSet();
        // Fill opens and closes the adapter's own connection, producing one table per result set.
        MySqlDataAdapter MyDA = new MySqlDataAdapter(qstr, getConString());
        MyDA.Fill(objDs);
        return objDs;
    }

    public static DataTable getDT(string qstr)
    {
        DataSet objDs = new DataSet();
        MySqlDataAdapter MyDA = new MySqlDataAdapter(qstr, getConString());
        MyDA.Fill(objDs);

        // objDs is never null here; a statement that returns no result set leaves the DataSet
        // without tables, so Tables[0] throws.
        if (objDs != null)
            return objDs.Tables[0];
        else
            return null;
    }

    public static DataTable getDT(string qstr, MySqlConnection Conn)
    {
        DataSet objDs = new DataSet();
        // Fill leaves a closed connection closed and an open one open, so a caller passing an open
        // connection can keep using it afterwards.
        MySqlDataAdapter MyDA = new MySqlDataAdapter(qstr, Conn);
        MyDA.Fill(objDs);

        if (objDs != null)
            return objDs.Tables[0];
        else
            return null;
    }

    /// <summary>
    /// Runs on the transaction's own connection within that transaction; committing or rolling back
    /// is up to the caller.
    /// </summary>
    public static void exeTnx(MySqlTransaction tnx, string qstr)
    {
        MySqlCommand Mycommand = new MySqlCommand();
        Mycommand.CommandText = qstr;
        Mycommand.Connection = tnx.Connection;
        Mycommand.Transaction = tnx;
        Mycommand.CommandType = CommandType.Text;
        Mycommand.ExecuteNonQuery();
    }

    public static string exeScalar(string qstr)
    {
        MySqlConnection conn = new MySqlConnection(getConString());
        MySqlCommand MyCommand = new MySqlCommand();
        MyCommand.CommandText = qstr;
        MyCommand.CommandType = CommandType.Text;
        MyCommand.Connection = conn;
        conn.Open();
        string strScalar = "";
        try
        {
            strScalar = GetString(MyCommand.ExecuteScalar());
        }
        finally
        {
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }
        return strScalar;
    }

    public static string exeScalar(string qstr, MySqlConnection conn)
    {
        MySqlCommand MyCommand = new MySqlCommand();
        MyCommand.CommandText = qstr;
        MyCommand.CommandType = CommandType.Text;
        MyCommand.Connection = conn;
        // Opens the passed connection, so it must arrive closed; it is still open on return.
        conn.Open();
        return GetString(MyCommand.ExecuteScalar());
    }

    public static string exeScalarTnx(MySqlTransaction tnx, string qstr)
    {

        MySqlCommand Mycommand = new MySqlCommand();
        Mycommand.CommandText = qstr;
        Mycommand.Connection = tnx.Connection;
        Mycommand.Transaction = tnx;
        Mycommand.CommandType = CommandType.Text;
        // Unlike exeScalar, there is no GetString here: no rows gives null and ToString throws
        // NullReferenceException, while DBNull gives "".
        return (Mycommand.ExecuteScalar().ToString());
    }

    /// <summary>
    /// Null, DBNull and blank text give 0; anything else goes to Int32.Parse, so " 12 " gives 12
    /// and "abc" throws FormatException. GetLong, GetDecimal, GetFloat and GetDouble follow the
    /// same rule with their own Parse.
    /// </summary>
    public static int GetInt(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return 0;
        return Int32.Parse(obj.ToString());
    }

    public static long GetLong(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return 0;
        return Int64.Parse(obj.ToString());
    }

    public static decimal GetDecimal(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return 0;
        return decimal.Parse(obj.ToString());
    }

    public static float GetFloat(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return 0;
        return float.Parse(obj.ToString());
    }

    public static double GetDouble(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return 0;
        return double.Parse(obj.ToString());
    }

    /// <summary>
    /// Blank input gives GetMinDateTime's value; any other text is parsed with the current culture.
    /// </summary>
    public static DateTime GetDateTime(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty)
            return Util.GetMinDateTime();
        return DateTime.Parse(obj.ToString());
    }

    public static DateTime GetMinDateTime()
    {
        return DateTime.Parse("01/jan/0001");
    }

    /// <summary>
    /// Whitespace-only text comes back as "", not as the spaces themselves.
    /// </summary>
    public static string GetString(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return "";
        return obj.ToString();
    }

    /// <summary>
    /// bool.Parse accepts only true or false, in any letter case, so "1" throws FormatException.
    /// </summary>
    public static bool GetBoolean(object obj)
    {
        if (obj == null || Convert.IsDBNull(obj) || obj.ToString().Trim() == string.Empty) return false;
        return bool.Parse(obj.ToString());
    }

    public static bool isNumeric(string val)
    {
        double result;
        // NumberStyles.Float allows surrounding whitespace, a sign, the culture's decimal
        // separator and an exponent, so " -2e3 " passes, while a thousands separator makes it
        // fail.
        return double.TryParse(val, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
    }

    public static string HexString2Ascii(string hexString)
    {
        hexString = hexString.Replace(" ", "");
        StringBuilder sb = new StringBuilder();
        // Spaces are removed first and each pair of characters is read as one hex code; an odd
        // trailing character is ignored, so "414" gives one character, code 0x41.
        for (int i = 0; i <= hexString.Length - 2; i += 2)
        {
            sb.Append(Convert.ToString(Convert.ToChar(int.Parse(hexString.Substring(i, 2), NumberStyles.HexNumber))));
        }
        return sb.ToString();
    }

    public static string ConvertToHex(string asciiString)
    {
        string hex = "";
        foreach (char c in asciiString)
        {
            int tmp = c;
            // Each character becomes at least two hex digits, and a code above 0xFF takes more, so
            // the width per character varies; "A" gives "41".
            hex += String.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
        }
        return hex.ToUpper();
    }

    public static byte[] HexStringToByteArray(String s)
    {
        s = s.Replace(" ", "");
        // Expects an even count once spaces are stripped; with an odd count the last Substring
        // runs past the end and throws. "0A FF" gives {10, 255}.
        byte[] buffer = new byte[s.Length / 2];
        for (int i = 0; i < s.Length; i += 2)
            buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
        return buffer;
    }

    public static string ByteArrayToHexString(byte[] data)
    {
        StringBuilder sb = new StringBuilder(data.Length * 3);
        // Every byte becomes two uppercase digits and a space, trailing space included: {10, 255}
        // gives "0A FF ", which HexStringToByteArray reads back.
        foreach (byte b in data)
            sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
        return sb.ToString().ToUpper();
    }
    public static string getLabNo_To_Machine(string LabNo)
    {
        // Drops the four characters at index 2, then the character now at index 4: AB, four yyMM
        // digits, then 150123 becomes AB15123. The input needs at least six characters.
        string strMachine = LabNo.Remove(2, 4);
        strMachine = strMachine.Remove(4, 1);
        return strMachine;
    }
    public static string getMachine_To_LabNo(string MachineCode)
    {
        string LabNo = "";
        // The two characters after the prefix are read as a day of the month; GetInt throws
        // FormatException if they are not numeric.
        int iCode = GetInt(MachineCode.Substring(2, 2));

        int iDateDay = DateTime.Now.Day;
        // A day later than today is taken to be last month's: on the 10th, day 15 gets the
        // previous month's yyMM, while day 05 gets the current month's.
        if (iCode > iDateDay)
        {
            LabNo = MachineCode.Insert(2, DateTime.Now.AddMonths(-1).ToString("yyMM"));
        }
        else
        {
            LabNo = MachineCode.Insert(2, DateTime.Now.ToString("yyMM"));
        }

        // Inserts the 0 that getLabNo_To_Machine drops, then left-pads to 12 characters: AB15123
        // becomes AB, yyMM, 150123, the inverse of that method.
        LabNo = LabNo.Insert(8, "0");
        return LabNo.PadLeft(12, '0');
    }

}
