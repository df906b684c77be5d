using System;
using System.Windows.Forms;

namespace LanviVex
{
  static class Program
  {
    static private LanviVex cLanviVex;

    /// <summary>
    /// The form runs on an MTA thread; any exception escaping Application.Run ends the program
    /// silently.
    /// </summary>
    [MTAThread]
    static void Main()
    {
      try
      {
        cLanviVex = new LanviVex();
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(cLanviVex.UnhandledExceptionTrapper);
        Application.Run(cLanviVex);
      }
      catch { }
    }
  }
}
