/*
 * Connects to SQL Server from the SQLCONN section of an INI file and reads and writes the database
 * version stored in the AYARLAR table. It also runs upgrade scripts whose batches are split on GO
 * lines. StartConn must succeed before getDbVersion or setDbVersion, because both use the shared
 * dbConn field that it opens. ConnectSQL and ConnectSQL_ConnStr instead return a new connection
 * that belongs to the caller. Most methods catch exceptions, show the message in a message box and
 * return false or null. The exceptions are ConnectSQL and ConnectSQL_ConnStr, which let failures
 * reach the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;

using Microsoft.VisualBasic;

namespace MyFiyatGorDatabase.Classes
{
  public static class SqlHelper
  {
    /// <summary>
    /// Shared connection opened by StartConn and used by getDbVersion and setDbVersion; UP also
    /// passes it to RunVersionScriptFile. It stays null until StartConn runs.
    /// </summary>
    public static SqlConnection dbConn = null;
    public static string dbConnStr = "";
    public static string INIFileName = AppContext.BaseDirectory + "\\Database.ini";

    /// <summary>
    /// Only the exact text "True" turns on Windows authentication; "true" or "Yes" selects a SQL
    /// login, with DBUserName defaulting to sa. Any failure, including a refused Open, shows its
    /// message and returns false.
    /// </summary>
    public static bool StartConn()
    {
      try
      {
        var sSettingsFileName = AppContext.BaseDirectory + "\\Database.ini";
        var sServer = UT.INIRead(sSettingsFileName, "SQLCONN", "Server", "");
        // An empty Server value ends here without reading the other keys, and a missing Database
        // is caught below.
        if (sServer == "") return false;
        var sDBName = UT.INIRead(sSettingsFileName, "SQLCONN", "Database", "");
				var sNTAuthPar = UT.INIRead(sSettingsFileName, "SQLCONN", "NTAuth", "True");
				bool bNTAuth = sNTAuthPar == "True";
				var sDBUser = UT.INIRead(sSettingsFileName, "SQLCONN", "DBUserName", "sa");
        var sDBPass = UT.INIRead(sSettingsFileName, "SQLCONN", "DBPassword", "");


        if (sServer == "" || sDBName == "") return false;

        // The built string is kept in dbConnStr alongside the open connection.
        dbConnStr = CreateConnectionString(sServer, sDBName, bNTAuth, sDBUser, sDBPass, false);
        dbConn = new SqlConnection(dbConnStr);
        dbConn.Open();

        return (dbConn.State == ConnectionState.Open);
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }

      return false;
    }

		public static string getDbVersion()
    {
      try
      {
        var scmd = new SqlCommand
        {
          Connection = dbConn
        };
        scmd.CommandText = "SELECT TOP 1 Deger  FROM AYARLAR WHERE AyarID=31";
        // A missing AyarID=31 row or a NULL value reads as "" (no version yet); a failed query
        // returns null after the message box.
        return Convert.ToString(scmd.ExecuteScalar());
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message);
      }

      return null;
    }
		public static bool setDbVersion(string deger)
		{
			try
			{
				var scmd = new SqlCommand
				{
					Connection = dbConn
				};
				scmd.Parameters.Clear();

				scmd.Parameters.AddWithValue("@Deger", deger);
				// A table without the AyarID=31 row gets it inserted, so the version is recorded.
				scmd.CommandText = "UPDATE AYARLAR SET Deger=@Deger WHERE AyarID=31";
				if (scmd.ExecuteNonQuery() == 0)
				{
					scmd.CommandText = "INSERT INTO AYARLAR (AyarID, Deger) VALUES (31, @Deger)";
					scmd.ExecuteNonQuery();
				}

				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

			return false;
		}

		/// <summary>
		/// Each call opens a new connection, which the caller must close; an exception from Open is
		/// not caught here.
		/// </summary>
		public static SqlConnection ConnectSQL_ConnStr(string ConnectionString, bool bShowError = true)
    {
      var objConn = new SqlConnection();
      objConn.ConnectionString = ConnectionString;
      objConn.Open();

      return objConn;
    }

    /// <summary>
    /// Values are joined as given. Example: ("srv", "db", true, ...) gives
    /// "Server=srv;Database=db;Trusted_Connection=Yes;Application Name=VallaNix_EFatura;", and with
    /// NTAuth false the User ID and Password pairs come in its place.
    /// </summary>
    public static string CreateConnectionString(string Server, string Database, bool NTAuth, string DBUserName, string DBPassword,bool SQLNative = false, string ApplicationName = "VallaNix_EFatura")
    {
      if (!NTAuth)
      {
        return "Server=" + Server + ";Database=" + Database + ";User ID=" + DBUserName + ";Password=" + DBPassword + ";Trusted_Connection=False;Application Name="+ ApplicationName+";";
      }
      else
      {
        return "Server=" + Server + ";Database=" + Database + ";Trusted_Connection=Yes;Application Name=" + ApplicationName + ";";
      }
    }

    /// <summary>
    /// Unlike StartConn, Server defaults to "(local)", and NTAuth and SQLNative are parsed with
    /// Convert.ToBoolean. That call accepts "true" or "false" in any case and throws
    /// FormatException on other text, which is not caught here.
    /// </summary>
    public static SqlConnection ConnectSQL(string IniFileName = "Database.ini", string IniSection = "SQLCONN", string ApplicationName = "VallaNix_EFatura")
    {
    string sSettingsFileName = null;
    string sSQLNative = null;
    string sServer = null;
    string sDBName = null;
    string sNTAuth = null;
    bool bNTAuth = false;
    string sDBUser = null;
    string sDBPass = "";
    bool bSQLNative = false;

      // A name with a backslash after its first character is taken as a full path; "Database.ini"
      // resolves to the application folder.
      if (IniFileName.IndexOf('\\') > 0)
        sSettingsFileName = IniFileName;
      else
        sSettingsFileName = AppContext.BaseDirectory + "\\" + IniFileName;

      sServer = UT.INIRead(sSettingsFileName, IniSection, "Server", "(local)");
      sDBName = UT.INIRead(sSettingsFileName, IniSection, "Database", "");

      sNTAuth = UT.INIRead(sSettingsFileName, IniSection, "NTAuth", "False");
      bNTAuth = Convert.ToBoolean(sNTAuth);

      sSQLNative = UT.INIRead(sSettingsFileName, IniSection, "SQLNative", "False");
      bSQLNative = Convert.ToBoolean(sSQLNative);

      sDBUser = UT.INIRead(sSettingsFileName, IniSection, "DBUserName", "sa");
      sDBPass = UT.INIRead(sSettingsFileName, IniSection, "DBPassword", "");

      // With no server or database, the result is an unopened SqlConnection, not null.
      if (String.IsNullOrEmpty(sServer) || String.IsNullOrEmpty(sDBName))
        return new SqlConnection();

      return ConnectSQL_ConnStr(CreateConnectionString(sServer, sDBName, bNTAuth, sDBUser, sDBPass, bSQLNative, ApplicationName), false);
    }

		/// <summary>
		/// Reads the script from the dbscripts folder under the application directory and runs each
		/// GO-separated batch on conn in order. There is no transaction, so batches before a
		/// failing one stay applied and the method returns false.
		/// </summary>
		public static bool RunVersionScriptFile(SqlConnection conn, string ScriptFileName)
		{
			var cmd = new SqlCommand();
			string sql = "";
			string sqlLast = "";
			int i = 0;
			StreamReader s = null;
			string sFile = AppContext.BaseDirectory + "\\dbscripts\\" + ScriptFileName;

			try
			{
				if (!File.Exists(sFile))
				{
					MessageBox.Show(string.Format("'{0}' dosya bulunamadi", sFile));
					return false;
				}
				
				s = new StreamReader(sFile);
				sql = s.ReadToEnd();
				s.Close();
				s.Dispose();

				if (string.IsNullOrEmpty(sql.Trim()))
				{
					MessageBox.Show(string.Format("'{0}' script boş", sFile));
					return false;
				}

				i = 0;
				// The added line break makes a final "GO" with no line break after it a separator
				// too.
				sql = sql + Environment.NewLine + Environment.NewLine;
				cmd.Connection = conn;

				try
				{
					// Strings.Split compares binary by default, so only upper-case "GO" followed
					// by CRLF splits batches.
					sqlLast = Strings.Split(sql, "GO\r\n")[0];
				}
				catch (Exception)
				{
					sqlLast = null;
				}

				if (sqlLast == null)
                    sqlLast = sql;

                // The loop runs to the last piece; the empty pieces of a leading GO line or of two
                // GO lines in a row are skipped. Example: "A\r\nGO\r\nGO\r\nB" runs A and B.
                while (sqlLast != null)
				{
                    if (sqlLast != "")
                    {
                        cmd.CommandText = sqlLast;
                        cmd.ExecuteNonQuery();
                    }
                    i++;
					try
					{
						// An index past the last piece throws; the catch turns that into null,
						// which ends the loop.
						sqlLast = Strings.Split(sql, "GO\r\n")[i];
					}
					catch (Exception)
					{
						sqlLast = null;
					}

				}
				cmd.Dispose();

				return true;
			}
      catch (Exception ex)
      {
        MessageBox.Show(string.Format("Dosya:{0} Hata:{1}",ScriptFileName, ex.Message));
        return false;
			}
		}

	}
}
