/*
 * Runs Search Device against the python device script, once for each way the search can find a
 * device, and checks the shown serial, name, picture, type, device build and bundled build.
 * Whether the device build equals the bundled one decides the final state. If they match, Next
 * offers Upgrade anyway; otherwise Next offers Upgrade from the found-device state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanviVex.Tests
{
  /// <summary>Search Device against the stand-in, one test for each protocol the search tries.</summary>
  public class SearchTests
  {
    private static void AssertFound(Wizard oWizard, string cSerialNr, string cName, string cType, string cDeviceBuild, string cBundledBuild)
    {
      Assert.Equal(cSerialNr, oWizard.Text("DeviceSerialNr_TextBox"));
      Assert.Equal(cName, oWizard.Text("DeviceCName_TextBox"));
      Assert.NotNull(oWizard.Field<PictureBox>("DeviceCName_PictureBox").Image);
      Assert.Equal(cType, oWizard.Text("DeviceType_TextBox"));
      Assert.Equal(cDeviceBuild, oWizard.Text("DeviceFirmware_TextBox"));
      Assert.Equal(cBundledBuild, oWizard.Text("LoaderFirmware_TextBox"));
    }

    private static void AssertUpToDate(Wizard oWizard)
    {
      oWizard.WaitFor("FirmwareUpgrade_NotNeeded_Pending");
      Assert.Equal("device firmware is up-to-date", oWizard.Text("UpgradeProgress_TextBox"));
      Assert.Equal("Upgrade anyway", oWizard.Text("button_Next"));
    }

    private static void AssertOutOfDate(Wizard oWizard)
    {
      oWizard.WaitFor("DeviceSelection_Done_Pending");
      Assert.Equal("device firmware is out-of-date", oWizard.Text("UpgradeProgress_TextBox"));
      Assert.Equal("Upgrade", oWizard.Text("button_Next"));
    }

    [Fact]
    public void QueryFindsWirelessDeviceThatIsUpToDate()
    {
      // The script answers the query with build 176, the bundled BlueLEVEL build, so no upgrade is
      // needed. Type 1 is shown as Wireless.
      using (Wizard oWizard = new Wizard("BlueLEVEL --build 176 --type 1"))
      {
        oWizard.Search();
        AssertUpToDate(oWizard);
        AssertFound(oWizard, "B3456", "BlueLEVEL", "Wireless", "176", "176");
      }
    }

    [Fact]
    public void Frames2009FindDeviceWithoutQueryAndWriteItsBrandBack()
    {
      // With --no-query the search has to fall back to the 2009 frames. Brand 0 on the device must
      // be followed by the program writing brand 1, which the script logs.
      using (Wizard oWizard = new Wizard("BlueTC --no-query --build 160 --brand 0"))
      {
        oWizard.Search();
        AssertOutOfDate(oWizard);
        AssertFound(oWizard, "B3456", "BlueTC", "Cable", "160", "171");
        Assert.Contains("brand 1", oWizard.DeviceLog);
      }
    }

    [Fact]
    public void Frames2005FindLegacyDevice()
    {
      using (Wizard oWizard = new Wizard("Legacy_BlueTC --build 152"))
      {
        oWizard.Search();
        AssertOutOfDate(oWizard);
        AssertFound(oWizard, "B3456", "BlueTC", "Unknown", "152", "181");
      }
    }

    [Fact]
    public void LegacyFramesThroughLM2000FindClinoHLSWithItsEepromSerial()
    {
      // The stored serial 31234 shows as C1234, and the ClinoHLS is shown under the Clinotronic
      // PLUS name with bundled build 307.
      using (Wizard oWizard = new Wizard("ClinoHLS --build 300 --serial 31234"))
      {
        oWizard.Search();
        AssertOutOfDate(oWizard);
        AssertFound(oWizard, "C1234", "Clinotronic PLUS", "Cable", "300", "307");
      }
    }

    [Fact]
    public void MultiTCFrameFindsMultiTC()
    {
      using (Wizard oWizard = new Wizard("MultiTC --build 306"))
      {
        oWizard.Search();
        AssertUpToDate(oWizard);
        // MultiTC shows its serial in its own form, @MT00.
        AssertFound(oWizard, "@MT00", "MultiTC", "Cable", "306", "306");
      }
    }

    [Fact]
    public void NoAnswerFor20SecondsOpensManualDeviceSelection()
    {
      // Started with no arguments, the Levelmeter2000 script never answers the search.
      using (Wizard oWizard = new Wizard("Levelmeter2000"))
      {
        oWizard.Search();
        Stopwatch oWatch = Stopwatch.StartNew();
        oWizard.WaitFor("DeviceSelection_Manual_Pending", 60);
        // Manual selection must not open before about 20 seconds have passed.
        Assert.InRange(oWatch.Elapsed.TotalSeconds, 19, 60);
        Assert.Equal("select device", oWizard.Text("UpgradeProgress_TextBox"));
        // The combo offers the same 19 names as the Info list, and Next stays disabled until one
        // is picked.
        Assert.Equal(19, oWizard.Field<ComboBox>("DeviceCName_ComboBox").Items.Count);
        Assert.False(oWizard.Field<Button>("button_Next").Enabled);
      }
    }
  }
}
