/*
 * Checks Util's helpers group by group: settings that setApp writes to the configuration file and
 * getApp reads back; MySQL helpers on their own, the caller's or a transaction's connection;
 * converters that map null, DBNull and blanks to defaults; isNumeric; the hex conversions; and the
 * lab number to machine code round trip.
 */
using System;
using System.IO;
using Xunit;

public class UtilTests
{
    [Fact]
    public void setApp_saves_a_setting_that_getApp_reads_back()
    {
        Lab.WithSetting("LabName", "Callaro Lab North", () =>
        {
            Assert.Equal("Callaro Lab North", Util.getApp("LabName"));
            // The value is written to the configuration file on disk, not only held in memory.
            Assert.Contains("value=\"Callaro Lab North\"", File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
        });
        // Once WithSetting returns, getApp sees the value it restored.
        Assert.Equal("Callaro Lab", Util.getApp("LabName"));
    }

    [Fact]
    public void MySql_helpers_query_on_their_own_or_the_callers_connection()
    {
        Lab.Reset();
        Util.exeQuery("INSERT INTO labobservation_master VALUES(101,'Haemoglobin'),(102,'Remarks')");

        // getDT returns the first result table.
        Assert.Equal("Remarks", Util.getDT("SELECT Name FROM labobservation_master ORDER BY LabObservation_ID").Rows[1][0]);
        Assert.Equal(2, Util.getDS("SELECT * FROM labobservation_master; SELECT * FROM investigation_master").Tables.Count);
        // A query with no row gives "" rather than null.
        Assert.Equal("", Util.exeScalar("SELECT Name FROM labobservation_master WHERE LabObservation_ID=0"));
        // A statement with no result set leaves getDT no table to return.
        Assert.Throws<IndexOutOfRangeException>(() => Util.getDT("DELETE FROM labobservation_master WHERE LabObservation_ID=0"));
        using (var conn = Util.GetMySqlCon())
        {
            // exeScalar opens the caller's connection and leaves it open for the others.
            Assert.Equal("2", Util.exeScalar("SELECT COUNT(*) FROM labobservation_master", conn));
            Util.exeQuery("DELETE FROM labobservation_master WHERE LabObservation_ID=102", conn);
            // The delete on the same connection is visible at once, leaving one row.
            Assert.Equal(1, Util.getDT("SELECT * FROM labobservation_master", conn).Rows.Count);
        }
    }

    [Fact]
    public void Transaction_helpers_see_their_own_rows_until_the_rollback()
    {
        Lab.Reset();
        using (var conn = Util.GetMySqlCon())
        {
            conn.Open();
            // BeginTransaction needs an open connection, hence the Open above.
            var tnx = conn.BeginTransaction();
            Util.exeTnx(tnx, "INSERT INTO labobservation_master VALUES(101,'Haemoglobin')");
            // The uncommitted insert is visible inside the transaction.
            Assert.Equal("Haemoglobin", Util.exeScalarTnx(tnx, "SELECT Name FROM labobservation_master"));
            // Unlike exeScalar, exeScalarTnx throws when no row comes back.
            Assert.Throws<NullReferenceException>(() => Util.exeScalarTnx(tnx, "SELECT Name FROM labobservation_master WHERE LabObservation_ID=0"));
            tnx.Rollback();
        }
        // The rollback leaves the table empty.
        Assert.Equal("0", Util.exeScalar("SELECT COUNT(*) FROM labobservation_master"));
    }

    [Fact]
    public void Converters_give_defaults_for_null_DBNull_and_blanks_and_reject_other_text()
    {
        // A string of spaces counts as empty, just like null and DBNull.
        foreach (object empty in new object[] { null, DBNull.Value, "  " })
        {
            Assert.Equal(0, Util.GetInt(empty));
            Assert.Equal(0L, Util.GetLong(empty));
            Assert.Equal(0m, Util.GetDecimal(empty));
            Assert.Equal(0f, Util.GetFloat(empty));
            Assert.Equal(0d, Util.GetDouble(empty));
            Assert.False(Util.GetBoolean(empty));
            Assert.Equal("", Util.GetString(empty));
            Assert.Equal(DateTime.MinValue, Util.GetDateTime(empty));
        }
        // Leading spaces are accepted, but an int conversion rejects a decimal point.
        Assert.Equal(42, Util.GetInt(" 42"));
        Assert.Equal(2.5m, Util.GetDecimal("2.5"));
        Assert.True(Util.GetBoolean("True"));
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), Util.GetDateTime("2026-12-01 10:00:00"));
        Assert.Throws<FormatException>(() => Util.GetInt("4.2"));
        Assert.Throws<FormatException>(() => Util.GetLong("x"));
        Assert.Throws<FormatException>(() => Util.GetDecimal("x"));
        Assert.Throws<FormatException>(() => Util.GetFloat("x"));
        Assert.Throws<FormatException>(() => Util.GetDouble("x"));
        // Only text such as True parses as a boolean; "yes" does not.
        Assert.Throws<FormatException>(() => Util.GetBoolean("yes"));
        Assert.Throws<FormatException>(() => Util.GetDateTime("x"));
    }

    [Fact]
    public void isNumeric_takes_numbers_with_a_sign_point_or_exponent_only()
    {
        Assert.True(Util.isNumeric("13.5"));
        Assert.True(Util.isNumeric("-3"));
        Assert.True(Util.isNumeric("1e5"));
        Assert.False(Util.isNumeric("Normal"));
        // An empty string is not a number.
        Assert.False(Util.isNumeric(""));
    }

    [Fact]
    public void Hex_helpers_convert_both_ways()
    {
        Assert.Equal("AB", Util.HexString2Ascii("41 42"));
        // A trailing odd digit is dropped: "414" keeps only 41, which gives "A".
        Assert.Equal("A", Util.HexString2Ascii("414"));
        Assert.Equal("4142", Util.ConvertToHex("AB"));
        // Spaces are skipped and lower-case digits are accepted.
        Assert.Equal(new byte[] { 0x0A, 0xFF }, Util.HexStringToByteArray("0A ff"));
        // Unlike HexString2Ascii, this method throws on an odd count of digits.
        Assert.Throws<ArgumentOutOfRangeException>(() => Util.HexStringToByteArray("0AF"));
        // Each byte is written in upper case followed by a space, including the last.
        Assert.Equal("0A FF ", Util.ByteArrayToHexString(new byte[] { 0x0A, 0xFF }));
    }

    [Fact]
    public void Lab_number_and_machine_code_convert_both_ways()
    {
        // A lab number is two letters, the current yyMM, a two-digit day and a four-digit
        // sequence.
        string labNo = "AB" + DateTime.Now.ToString("yyMM") + "010123";
        // The machine code drops yyMM and the sequence's leading digit: AB, then 01, then 123.
        Assert.Equal("AB01123", Util.getLabNo_To_Machine(labNo));
        // Going back, the current yyMM and the dropped zero are put in again.
        Assert.Equal(labNo, Util.getMachine_To_LabNo("AB01123"));
        // A day after today can only be last month's.
        string day = (DateTime.Now.Day + 1).ToString("D2");
        // Tomorrow's day number cannot have passed yet this month, so the month before is used.
        Assert.Equal("AB" + DateTime.Now.AddMonths(-1).ToString("yyMM") + day + "0123", Util.getMachine_To_LabNo("AB" + day + "123"));
    }
}
