/*
 * Exercises the startup, script and connection jobs end to end: each test copies the template
 * database file under a fresh name, points an ini file at it, and checks results with its own
 * queries over loopback as sa.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using MyFiyatGorDatabase.Classes;
using Xunit;

namespace MyFiyatGorDatabase.Tests
{
  /// <summary>
  /// One test a job, against the SQL Server stand-in that tests/run starts on STUB_DB_DIR. They share
  /// SqlHelper's static connection and Database.ini, so they stay in one class and run one at a time.
  /// </summary>
  public class JobTests
  {
    static readonly string sBase = AppContext.BaseDirectory;

    /// <summary>
    /// Overwrites any earlier copy so each run starts from the template; returns the name for
    /// inline use.
    /// </summary>
    static string NewDatabase(string sName)
    {
      var sDir = Environment.GetEnvironmentVariable("STUB_DB_DIR");
      File.Copy(Path.Combine(sDir, "Template.db"), Path.Combine(sDir, sName + ".db"), true);
      return sName;
    }

    static SqlConnection Open(string sDb)
    {
      return SqlHelper.ConnectSQL_ConnStr(SqlHelper.CreateConnectionString("127.0.0.1", sDb, false, "sa", ""));
    }

    /// <summary>
    /// Opens and disposes a connection for each query and returns the first column of the first
    /// row.
    /// </summary>
    static object Scalar(string sDb, string sSql)
    {
      using (var conn = Open(sDb))
        return new SqlCommand(sSql, conn).ExecuteScalar();
    }

    /// <summary>
    /// Replaces Database.ini beside the test binaries with a SQLCONN section that turns off Windows
    /// authentication.
    /// </summary>
    static void WriteIni(string sServer, string sDb)
    {
      File.WriteAllText(Path.Combine(sBase, "Database.ini"), "[SQLCONN]\r\nServer=" + sServer + "\r\nDatabase=" + sDb + "\r\nNTAuth=False\r\n");
    }

    [Fact]
    public void StartBringsDatabaseToProgramVersion()
    {
      WriteIni("127.0.0.1", NewDatabase("Start"));
      Assert.True(SqlHelper.StartConn());
      Assert.True(UP.versionControl());
      Assert.Equal("2.0.1", SqlHelper.getDbVersion());
      Assert.Equal(0, Convert.ToInt32(Scalar("Start", "SELECT COUNT(*) FROM FIYATLAR")));
      Assert.Equal(1, Convert.ToInt32(Scalar("Start", "SELECT COUNT(*) FROM AYARLAR WHERE AyarID=32")));

      // A database lacking the AyarID 31 row must still start and reach version 2.0.1.
      WriteIni("127.0.0.1", NewDatabase("NoVersionRow"));
      Scalar("NoVersionRow", "DELETE FROM AYARLAR WHERE AyarID=31");
      Assert.True(SqlHelper.StartConn());
      Assert.True(UP.versionControl());
      Assert.Equal("2.0.1", SqlHelper.getDbVersion());
    }

    [Fact]
    public void StartWithEmptyServerFailsAndLeavesDatabase()
    {
      WriteIni("", NewDatabase("NoServer"));
      Assert.False(SqlHelper.StartConn());
      // The version value stays NULL, as in the template, so a failed start changes nothing there.
      Assert.Equal(DBNull.Value, Scalar("NoServer", "SELECT Deger FROM AYARLAR WHERE AyarID=31"));
    }

    [Fact]
    public void ScriptFileRunsEveryBatch()
    {
      // Three GO-separated batches; a count of 2 shows each batch ran, including the ones after
      // the CREATE.
      File.WriteAllText(Path.Combine(sBase, "dbscripts/test.sql"), "CREATE TABLE T (A INT)\r\nGO\r\nINSERT INTO T VALUES (1)\r\nGO\r\nINSERT INTO T VALUES (2)\r\nGO\r\n");
      using (var conn = Open(NewDatabase("Script")))
        Assert.True(SqlHelper.RunVersionScriptFile(conn, "test.sql"));
      Assert.Equal(2, Convert.ToInt32(Scalar("Script", "SELECT COUNT(*) FROM T")));

      // A leading GO and a doubled GO give empty batches, which must not make the run fail.
      File.WriteAllText(Path.Combine(sBase, "dbscripts/test.sql"), "GO\r\nCREATE TABLE T (A INT)\r\nGO\r\nGO\r\nINSERT INTO T VALUES (1)\r\nGO\r\n");
      using (var conn = Open(NewDatabase("ScriptGoGo")))
        Assert.True(SqlHelper.RunVersionScriptFile(conn, "test.sql"));
      Assert.Equal(1, Convert.ToInt32(Scalar("ScriptGoGo", "SELECT COUNT(*) FROM T")));
    }

    [Fact]
    public void ConnectSqlReadsItsOwnSection()
    {
      // The EMPTY section has a blank Database, and its connection comes back closed instead of
      // throwing.
      File.WriteAllText(Path.Combine(sBase, "Test.ini"), "[TEST]\r\nServer=127.0.0.1\r\nDatabase=" + NewDatabase("Connect") + "\r\n[EMPTY]\r\nDatabase=\r\n");
      using (var conn = SqlHelper.ConnectSQL("Test.ini", "TEST"))
      {
        Assert.Equal(ConnectionState.Open, conn.State);
        Assert.Equal("Connect", conn.Database);
      }
      Assert.Equal(ConnectionState.Closed, SqlHelper.ConnectSQL("Test.ini", "EMPTY").State);
    }

    [Fact]
    public void ConnectionStringFollowsAuthentication()
    {
      Assert.Contains(";User ID=usr;Password=pwd;", SqlHelper.CreateConnectionString("srv", "db", false, "usr", "pwd"));
      var sTrusted = SqlHelper.CreateConnectionString("srv", "db", true, "usr", "pwd");
      Assert.Contains(";Trusted_Connection=Yes;", sTrusted);
      Assert.DoesNotContain("pwd", sTrusted);
    }

    [Fact]
    public void IniAndVersionHelpers()
    {
      var sIni = Path.Combine(sBase, "Ut.ini");
      // Mixed case in section and key names and spaces around the key and value test
      // case-insensitive matching and trimming.
      File.WriteAllText(sIni, "[A]\r\nKey = one \r\n[b]\r\nkey=two\r\n");
      Assert.Equal("one", UT.INIRead(sIni, "a", "KEY", "x"));
      Assert.Equal("two", UT.INIRead(sIni, "B", "Key", "x"));
      Assert.Equal("x", UT.INIRead(sIni, "A", "Missing", "x"));
      Assert.Equal("x", UT.INIRead(Path.Combine(sBase, "None.ini"), "A", "Key", "x"));
      Assert.Equal("02.00.01", UT.VersionStrCorrect("2.0.1"));
      // Unpadded, 2.0.9 would sort after 2.0.10 ordinally, since '9' is greater than '1'.
      Assert.True(string.CompareOrdinal(UT.VersionStrCorrect("2.0.9"), UT.VersionStrCorrect("2.0.10")) < 0);
      Assert.True(string.CompareOrdinal(UT.VersionStrCorrect("2.0.10"), UT.VersionStrCorrect("10.0.0")) < 0);
    }
  }
}
