/*
 * Checks leaving and failing the port selection step. Back from a found device returns to port
 * selection, and a port path that cannot be opened as a serial port leads back there with a
 * request for another port.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LanviVex.Tests
{
  public class NavigationTests
  {
    [Fact]
    public void BackReturnsToPortSelection()
    {
      using (Wizard oWizard = new Wizard("BlueLEVEL --build 170"))
      {
        oWizard.Search();
        oWizard.WaitFor("DeviceSelection_Done_Pending");
        Assert.Equal("Back", oWizard.Text("button_Back"));
        oWizard.Click("button_Back");
        oWizard.WaitFor("PortSelection_Manual_Pending");
        Assert.Equal("select serial port", oWizard.Text("UpgradeProgress_TextBox"));
        Assert.Equal("Info", oWizard.Text("button_Back"));
      }
    }

    [Fact]
    public void PortThatCannotBeOpenedAsksForAnother()
    {
      // The port name becomes a symbolic link to /dev/null, which exists but is no serial device.
      // The finally block removes the link even if the test fails.
      Process.Start("ln", "-sf /dev/null " + Wizard.PortName).WaitForExit();
      try
      {
        using (Wizard oWizard = new Wizard())
        {
          oWizard.Search();
          oWizard.Until(() => oWizard.Text("UpgradeProgress_TextBox") == "select an other serial port", 10);
          oWizard.WaitFor("PortSelection_Manual_Pending");
        }
      }
      finally
      {
        File.Delete(Wizard.PortName);
      }
    }
  }
}
