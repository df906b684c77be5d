/*
 * Runs the firmware upgrade against the device script and checks what the device received.
 * UpgradeFound searches, starts the upgrade from the given found state and waits for the restart
 * after a successful write. It then expects the new build both in the form and as the script's
 * last log line. SelectManually interrupts the search to pick a device by name. Blocks collects
 * the script's block lines in arrival order, so tests can check which blocks were written and how
 * many.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanviVex.Tests
{
  /// <summary>The upgrade job against the stand-in, from Search Device and from manual selection.</summary>
  public class UpgradeTests
  {
    private static void UpgradeFound(Wizard oWizard, string cFoundState, string cBuild)
    {
      oWizard.Search();
      oWizard.WaitFor(cFoundState);
      oWizard.Click("button_Next");
      // Next is relabelled Abort Upgrade once writing starts, and the wait for the restart allows
      // two minutes.
      oWizard.Until(() => oWizard.Text("button_Next") == "Abort Upgrade", 10);
      oWizard.WaitFor("FirmwareUpgrade_RestartAfterWritingSuccessful_Pending", 120);
      Assert.Equal("upgrade completed successfully", oWizard.Text("UpgradeProgress_TextBox"));
      Assert.Equal(cBuild, oWizard.Text("DeviceFirmware_TextBox"));
      Assert.Equal("upgrade " + cBuild, oWizard.DeviceLog.Last());
    }

    /// <summary>Presses "Select Device" while the search runs and picks the name.</summary>
    private static void SelectManually(Wizard oWizard, string cDeviceCName)
    {
      oWizard.Search();
      oWizard.WaitFor("DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Pending");
      Assert.Equal("Select Device", oWizard.Text("button_Next"));
      oWizard.Click("button_Next");
      oWizard.WaitFor("DeviceSelection_Manual_Pending");
      oWizard.Field<ComboBox>("DeviceCName_ComboBox").SelectedItem = cDeviceCName;
    }

    private static string[] Blocks(Wizard oWizard)
    {
      return oWizard.DeviceLog.Where(c => c.StartsWith("block ")).ToArray();
    }

    [Fact]
    public void OutOfDate512ByteDeviceIsUpgradedAndFoundAgain()
    {
      using (Wizard oWizard = new Wizard("calsariaCUBE --build 300"))
      {
        // calsariaCUBE's image is written as blocks 0 and 1.
        UpgradeFound(oWizard, "DeviceSelection_Done_Pending", "308");
        Assert.Equal("calsariaCUBE", oWizard.Text("DeviceCName_TextBox"));
        Assert.Equal(new[] { "block 0", "block 1" }, Blocks(oWizard));
      }
    }

    [Fact]
    public void UpToDateZeroHLS32IsUpgradedAnywayIn128ByteSectors()
    {
      using (Wizard oWizard = new Wizard("ZeroHLS32 --build 460"))
      {
        // An up-to-date ZeroHLS32 is upgraded through Upgrade anyway, and only block 1 is written.
        UpgradeFound(oWizard, "FirmwareUpgrade_NotNeeded_Pending", "460");
        Assert.Equal("ZeroHLS32", oWizard.Text("DeviceCName_TextBox"));
        Assert.Equal(new[] { "block 1" }, Blocks(oWizard));
      }
    }

    [Fact]
    public void OutOfDate64ByteDeviceIsUpgradedFromItsLoaderEnd()
    {
      using (Wizard oWizard = new Wizard("BlueLEVEL --build 170"))
      {
        UpgradeFound(oWizard, "DeviceSelection_Done_Pending", "176");
        // For BlueLEVEL, writing begins at block 2.
        Assert.Equal(new[] { "block 2", "block 3" }, Blocks(oWizard));
      }
    }

    [Fact]
    public void DeviceWithResourcesGetsEverySectorWithTheProgressBarMoving()
    {
      using (Wizard oWizard = new Wizard("BlueMETER_SIGMA --build 200"))
      {
        oWizard.Search();
        oWizard.WaitFor("DeviceSelection_Done_Pending");
        oWizard.Click("button_Next");
        ProgressBar oBar = oWizard.Field<ProgressBar>("UpgradeProgress_ProgressBar");
        // The bar counts 64-byte blocks, hence a maximum of 8200. The check needs it past halfway
        // while writing is still running.
        oWizard.Until(() => oBar.Visible && oBar.Value > 4000, 120);
        Assert.Equal(8200, oBar.Maximum);
        oWizard.WaitFor("FirmwareUpgrade_RestartAfterWritingSuccessful_Pending", 120);
        Assert.Equal("303", oWizard.Text("DeviceFirmware_TextBox"));
        // 8200 blocks of 64 bytes are 524800 bytes, which is 1025 blocks of 512 bytes, 0 through
        // 1024. Distinct allows a block to be logged more than once.
        Assert.Equal(1025, Blocks(oWizard).Distinct().Count());
        Assert.Equal("block 1024", Blocks(oWizard).Last());
      }
    }

    [Fact]
    public void AbortStopsTheWriting()
    {
      using (Wizard oWizard = new Wizard("BlueLEVEL_2D --build 200"))
      {
        oWizard.Search();
        oWizard.WaitFor("DeviceSelection_Done_Pending");
        oWizard.Click("button_Next");
        oWizard.Until(() => Blocks(oWizard).Length > 10, 60);
        // The second click on Next, now Abort Upgrade, stops the writing and returns to the found
        // device.
        oWizard.Click("button_Next");
        oWizard.WaitFor("DeviceSelection_Done_Pending");
        Assert.Equal("upgrade aborted", oWizard.Text("UpgradeProgress_TextBox"));
        int nBlocks = Blocks(oWizard).Length;
        // No further block may arrive in the second after the abort, and the total stays below the
        // full 1025.
        oWizard.Pump(1000);
        Assert.Equal(nBlocks, Blocks(oWizard).Length);
        Assert.True(nBlocks < 1025);
      }
    }

    [Fact]
    public void ManuallySelectedDeviceIsUpgraded()
    {
      using (Wizard oWizard = new Wizard("BlueTC --build 150 --no-query"))
      {
        SelectManually(oWizard, "BlueTC");
        // A picture and the cable hint appear for the chosen name, and the bundled BlueTC build
        // 171 is offered before anything is read from the device.
        Assert.NotNull(oWizard.Field<PictureBox>("DeviceCName_PictureBox").Image);
        Assert.Equal("connect blue cable and power", oWizard.Text("UpgradeProgress_TextBox"));
        Assert.Equal("171", oWizard.Text("LoaderFirmware_TextBox"));
        Assert.Equal("Upgrade Device", oWizard.Text("button_Next"));
        oWizard.Click("button_Next");
        oWizard.WaitFor("FirmwareUpgrade_RestartAfterWritingSuccessful_Pending", 60);
        Assert.Equal("171", oWizard.Text("DeviceFirmware_TextBox"));
        Assert.Equal("upgrade 171", oWizard.DeviceLog.Last());
      }
    }

    [Fact]
    public void Levelmeter2000IsWrittenThroughItsLoaderAndEndsInSuccess()
    {
      using (Wizard oWizard = new Wizard("Levelmeter2000"))
      {
        SelectManually(oWizard, "LEVELMETER 2000");
        oWizard.Click("button_Next");
        // The loader starts once the device is switched on, as the prompt says. The whole write is
        // allowed five minutes.
        oWizard.Until(() => oWizard.Text("UpgradeProgress_TextBox") == "switch device on", 10);
        oWizard.WaitFor("FirmwareUpgrade_RestartAfterWritingSuccessful_Pending", 300);
        Assert.Equal("upgrade completed successfully", oWizard.Text("UpgradeProgress_TextBox"));
        Assert.Equal("383", oWizard.Text("DeviceFirmware_TextBox"));
        // 2048 sectors of 256 bytes starting at 0x80000, the last at 0x80000 + 2047·256, which
        // makes 512 KiB in all.
        Assert.Equal(2048, oWizard.DeviceLog.Count(c => c.StartsWith("sector ")));
        Assert.Equal("sector " + (0x80000 + 2047 * 256), oWizard.DeviceLog.Last());
      }
    }
  }
}
