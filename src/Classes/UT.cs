/*
 * Parses ini text by hand, remembering the last section header seen, and left-pads each dotted
 * version part to two characters.
 */
using System;
using System.IO;

namespace MyFiyatGorDatabase.Classes
{
  /// <summary>
  /// Reads Windows ini settings and pads version strings so that they compare ordinally.
  /// </summary>
  public static class UT
  {
    public static string INIRead(string FileName, string Section, string Key, string Default)
    {
      if (!File.Exists(FileName)) return Default;

      string sSection = null;
      foreach (var sLine in File.ReadAllLines(FileName))
      {
        var s = sLine.Trim();
        // Lines without '=' or starting with it are skipped; names and values are trimmed,
        // compared case-insensitively, and the first match wins.
        int iEq = s.IndexOf('=');
        if (s.StartsWith("[") && s.EndsWith("]"))
          sSection = s.Substring(1, s.Length - 2).Trim();
        else if (iEq > 0 && string.Equals(sSection, Section, StringComparison.OrdinalIgnoreCase)
          && string.Equals(s.Substring(0, iEq).Trim(), Key, StringComparison.OrdinalIgnoreCase))
          return s.Substring(iEq + 1).Trim();
      }

      return Default;
    }

    public static string VersionStrCorrect(string Version)
    {
      var aParts = Version.Split('.');
      // Longer parts stay as they are, so 2.0.10 becomes 02.00.10.
      for (int i = 0; i < aParts.Length; i++)
        aParts[i] = aParts[i].PadLeft(2, '0');

      return string.Join(".", aParts);
    }
  }
}
