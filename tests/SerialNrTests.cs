/*
 * Drives the serial number job. A device whose serial is erased, or that needs one entered, goes
 * to manual entry, and the typed serial is written and then read back by the next search.
 * Minilevel NT stores it in legacy EEPROM bytes, which the device script logs.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace LanviVex.Tests
{
  /// <summary>The serial number job against the stand-in.</summary>
  public class SerialNrTests
  {

    [Fact]
    public void ErasedBlueSystemSerialIsEnteredWrittenAndReadBack()
    {
      // 524287 is the erased value: it shows as dashes and the box becomes editable.
      using (Wizard oWizard = new Wizard("BlueLEVEL --build 176 --serial 524287"))
      {
        oWizard.Search();
        oWizard.WaitFor("SerialNumberChange_ManualEntering_Pending");
        TextBox oBox = oWizard.Field<TextBox>("DeviceSerialNr_TextBox");
        Button oNext = oWizard.Field<Button>("button_Next");
        Assert.Equal("-----", oBox.Text);
        Assert.False(oBox.ReadOnly);
        oWizard.Until(() => oWizard.Text("UpgradeProgress_TextBox") == "enter SerialNr of device", 5);
        Assert.Equal("Write SerialNr", oNext.Text);
        Assert.False(oNext.Enabled);

        // The box rewrites text as it is typed: "b12" becomes "-12--", which is not a complete
        // serial, so Next stays disabled.
        oBox.Text = "b12";
        Assert.Equal("-12--", oBox.Text);
        oWizard.Pump(100);
        Assert.False(oNext.Enabled);
        // A full serial enables Next. "B1234" is written as 21234, with B standing for the 20000
        // range.
        oBox.Text = "B1234";
        oWizard.Until(() => oNext.Enabled, 5);
        Assert.Equal("SerialNr to be written", oWizard.Text("UpgradeProgress_TextBox"));

        oWizard.Click("button_Next");
        oWizard.WaitFor("SerialNumberChange_Successful_Pending");
        Assert.Equal("SerialNr changed successfully", oWizard.Text("UpgradeProgress_TextBox"));
        Assert.Contains("serial 21234", oWizard.DeviceLog);

        Assert.Equal("Search Next Device", oNext.Text);
        // Searching again must read back the value just written.
        oWizard.Click("button_Next");
        oWizard.WaitFor("FirmwareUpgrade_NotNeeded_Pending");
        Assert.Equal("B1234", oBox.Text);
      }
    }

    [Fact]
    public void MinilevelSerialIsWrittenToTheLegacyEeprom()
    {
      using (Wizard oWizard = new Wizard("MinilevelNT --serial 31234"))
      {
        oWizard.Search();
        oWizard.WaitFor("SerialNumberChange_ManualEntering_Pending");
        Assert.Equal("Minilevel NT", oWizard.Text("DeviceCName_TextBox"));
        TextBox oBox = oWizard.Field<TextBox>("DeviceSerialNr_TextBox");
        // 31234 shows as C1234. The progress text confirms it is on the device, and Next stays
        // disabled until the serial is changed.
        Assert.Equal("C1234", oBox.Text);
        oWizard.Until(() => oWizard.Text("UpgradeProgress_TextBox") == "SerialNr is on device", 5);
        Assert.False(oWizard.Field<Button>("button_Next").Enabled);

        oBox.Text = "D4321";
        oWizard.Until(() => oWizard.Field<Button>("button_Next").Enabled, 5);
        oWizard.Click("button_Next");
        oWizard.WaitFor("SerialNumberChange_Successful_Pending", 60);
        // Bytes 33 and 173 at addresses 10 and 11 make 44321 low byte first (173·256 + 33). The
        // order of the writes is part of the check.
        Assert.Equal(new[] { "eeprom 10 33", "eeprom 11 173", "eeprom 12 0", "eeprom 13 0", "eeprom 200 8" },
                     oWizard.DeviceLog.FindAll(c => c.StartsWith("eeprom")));

        oWizard.Click("button_Next");
        oWizard.WaitFor("SerialNumberChange_ManualEntering_Pending");
        Assert.Equal("D4321", oBox.Text);
      }
    }

    [Fact]
    public void ClinoPlusReachesSerialEntry()
    {
      using (Wizard oWizard = new Wizard("ClinoPlus --build 206 --serial 31234"))
      {
        oWizard.Search();
        oWizard.WaitFor("SerialNumberChange_ManualEntering_Pending");
        // ClinoPlus is shown as "Clinotronic_" and goes straight to serial entry after the search.
        Assert.Equal("Clinotronic_", oWizard.Text("DeviceCName_TextBox"));
        Assert.Equal("C1234", oWizard.Text("DeviceSerialNr_TextBox"));
      }
    }
  }
}
