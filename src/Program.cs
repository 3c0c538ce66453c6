/*
 * Returns 0 when connecting and version control both succeed, otherwise 1.
 */
using System;
using MyFiyatGorDatabase.Classes;

namespace MyFiyatGorDatabase
{
  static class Program
  {
    [STAThread]
    static int Main()
    {
      return SqlHelper.StartConn() && UP.versionControl() ? 0 : 1;
    }
  }
}
