/*
 * Brings the database schema up to ProgramVersion step by step, then warns when the database is
 * newer than the program. Each pass of the loop reads the stored version, applies the single
 * upgrade step for it and continues to read the version again. Trace: an empty value counts as
 * 0.0.0 and is set to 1.7.5.1. The next pass runs dbver_02.00.01.sql and stores 2.0.1, and the
 * third pass reaches default and leaves. A version the switch does not list ends the loop with no
 * script.
 */
using System;

using System.Windows.Forms;

namespace MyFiyatGorDatabase.Classes
{
  public static class UP
  {

		public const string ProgramVersion = "2.0.1";
		public static bool versionControl()
    {
			try
			{
				string sqlVersion = "";
				string sErrorDesc = "";
				bool bFatalError = false;

				string sProgramVersion = "";
				string sLastDBVersion = "";


				while (true)
				{
					sqlVersion = SqlHelper.getDbVersion();
					// A failed read has shown its message; it is no version 0.0.0 to upgrade from.
					if (sqlVersion == null) return false;
					if (string.IsNullOrEmpty(sqlVersion)) sqlVersion = "0.0.0";
					switch (sqlVersion)
					{
						case "0.0.0":
							if (!SqlHelper.setDbVersion("1.7.5.1")) return false;
							if (bFatalError) break;
							else continue;
						case "1.7.5.1":
							if (SqlHelper.RunVersionScriptFile(SqlHelper.dbConn, "dbver_02.00.01.sql"))
							{
								if (!SqlHelper.setDbVersion(ProgramVersion)) return false;
								if (bFatalError) break;
								else continue;
							}
							sErrorDesc = "Ver:2.0.1 versiyon geçişinde hata oluştu.";
							bFatalError = true;
							if (bFatalError) break;
							else continue;						
						default:
							break;
					}
                    break;
                }

				// After a failed step, only an explicit Yes from the user lets the program go on.
				if (bFatalError == true)
				{
					if (MessageBox.Show("DB ERROR:"+sErrorDesc + Environment.NewLine + "Devam ederseniz veri bütünlüğünüz bozulabilir! Devam etmek istediğinizden emin misiniz?", "DB Uyari!", MessageBoxButtons.YesNo, MessageBoxIcon.Stop) !=  DialogResult.Yes)
					{
						return false;
					}
					return true;
				}

				// The string comparison is valid only if VersionStrCorrect pads every part
				// to a fixed width.
				sProgramVersion = UT.VersionStrCorrect(ProgramVersion);
				sqlVersion = SqlHelper.getDbVersion();
				if (sqlVersion == null) return false;
				sLastDBVersion = UT.VersionStrCorrect(sqlVersion);

				// Only a database newer than the program is checked further; string.Compare uses
				// the current culture.
				if (string.Compare(sProgramVersion, sLastDBVersion) < 0)
				{
					// The first two characters of the corrected strings are taken as the major
					// part; a mismatch blocks the program with no option to continue.
					if (sProgramVersion.Substring(0, 2) != sLastDBVersion.Substring(0, 2))
					{
						MessageBox.Show("Major versiyonlar farklı! Programı bu veri tabanında çalıştıramazsınız!");
						return false;
					}
					if (MessageBox.Show("Version Error: Program Versiyon:" + ProgramVersion + "     Veri Tabanı Versiyonu:" + sqlVersion + Environment.NewLine + "Program versiyonu yüklü olan veri tabanı versiyonundan küçük. Veri kaybı yaşayabilirsiniz. Lütfen programınızı yükseltiniz. Devam etmek istiyor musunuz?", "Kucuk versiyon!", MessageBoxButtons.YesNo, MessageBoxIcon.Stop) != DialogResult.Yes)
					{
						return false;
					}
				}

				return true;
      }
      catch (Exception ex)
      {
				MessageBox.Show(ex.Message);
        return false;
      }
    }

  }
}
