/*
 * Checks the first page: the window title, the prompt, the list of ports, and when Search Device
 * can be pressed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanviVex.Tests
{
  public class StartTests
  {
    [Fact]
    public void Start_ShowsPortSelectionWithTheMachinesSerialPorts()
    {
      using (Wizard oWizard = new Wizard("BlueLEVEL"))
      {
        oWizard.WaitFor("PortSelection_Manual_Pending", 10);
        Assert.Equal("FirmwareLoaderCalsaria.2017.10.1", oWizard.Form.Text);
        Assert.Equal("select serial port", oWizard.Text("UpgradeProgress_TextBox"));
        // The expected list sorts ports by name length first, then by name ignoring case, so
        // ttyUSB7 comes before ttyUSB10.
        List<string> aPorts = SerialPort.GetPortNames().OrderBy(c => c.Length).ThenBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        ComboBox oCombo = oWizard.Field<ComboBox>("PortName_ComboBox");
        Assert.Contains(Wizard.PortName, aPorts);
        Assert.Equal(aPorts, oCombo.Items.Cast<string>());

        Button oNext = oWizard.Field<Button>("button_Next");
        Assert.Equal("Search Device", oNext.Text);
        oCombo.Text = Wizard.PortName;
        oWizard.Until(() => oNext.Enabled, 5);
        // A name for a port the machine does not have disables Next again.
        oCombo.Text = "/dev/ttyUSB99";
        oWizard.Until(() => !oNext.Enabled, 5);
      }
    }
  }
}
