using System;
using System.Windows.Forms;

namespace LanviVex
{
  static class Program
  {
    static private LanviVex cLanviVex;

    /// <summary>
    /// The form runs on an MTA thread; any exception escaping Application.Run is shown in a message
    /// box, then the program ends.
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
      catch (Exception e) { MessageBox.Show(e.Message); }
    }
  }
}
