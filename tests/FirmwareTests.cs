using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LanviVex.Tests
{
  /// <summary>
  /// Checks how Firmware loads the bundled images and what the wizard's Info page lists. Load gives
  /// Firmware a bare Device whose only set field is the device name, and the loader tests reuse it
  /// to get images to write. The image tests recompute the trailing checksum block and the block
  /// counts from the loaded bytes.
  /// </summary>
  public class FirmwareTests
  {
    internal static Firmware Load(DeviceName eDeviceName)
    {
      Device cDevice = new Device();
      cDevice.eDeviceName = eDeviceName;
      return new Firmware(cDevice);
    }

    [Fact]
    public void Info_ListsEveryBundledNameOnceWithItsBuildInVersionOrder()
    {
      // Nineteen names, each with its bundled build. ZEROMATIC 2/1 and 2/2 share build 210, so the
      // names, not the builds, are the keys.
      Dictionary<string, string> aExpected = new Dictionary<string, string>
      {
        { "BlueCLINO", "301" }, { "nivelSWISS-D", "302" }, { "BlueLEVEL", "176" }, { "BlueTC", "171" },
        { "BlueMETER", "170" }, { "BlueMETER SIGMA", "303" }, { "BlueLEVEL-2D", "304" },
        { "calsariaCLINO-3D", "305" }, { "LEVELMETER 2000", "383" }, { "CLINO 2000", "382" },
        { "ZEROMATIC 2/1", "210" }, { "ZEROMATIC 2/2", "210" }, { "Clinotronic PLUS", "307" },
        { "ZeroHLS32", "460" }, { "calsariaCUBE", "308" }, { "MultiTC", "306" },
        { "BlueLEVEL Basic", "176" }, { "BlueTC Basic", "171" }, { "BlueMETER Basic", "170" },
      };
      using (Wizard oWizard = new Wizard())
      {
        oWizard.WaitFor("PortSelection_Manual_Pending", 10);
        Assert.Equal("Info", oWizard.Text("button_Back"));
        // On the port selection page the Back button reads Info and opens the firmware list.
        oWizard.Click("button_Back");
        oWizard.WaitFor("DisplayInformation_Pending", 10);
        Assert.Equal("Available Firmware Versions", oWizard.Text("UpgradeProgress_TextBox"));
        List<ListViewItem> aRows = oWizard.Field<ListView>("Info_ListView").Items.Cast<ListViewItem>().ToList();
        Assert.Equal(aExpected.Count, aRows.Count);
        // Column 2 holds the name and column 1 the build. ToDictionary throws on a repeated name,
        // so this also checks that every name appears once.
        Assert.Equal(aExpected, aRows.ToDictionary(o => o.SubItems[2].Text, o => o.SubItems[1].Text));
        List<int> aBuilds = aRows.Select(o => int.Parse(o.SubItems[1].Text)).ToList();
        // The rows must already be in ascending build order.
        Assert.Equal(aBuilds.OrderBy(n => n), aBuilds);
      }
    }

    [Fact]
    public void TypeComesFromTheMarkedByteOrFromTheBuildNumber()
    {
      // Zeromatic22 maps to the shared Zeromatic type, and ClinoHLS yields Unknown.
      Assert.Equal(FirmwareType.calsariaCUBE, Load(DeviceName.calsariaCUBE).eFirmwareType);
      Assert.Equal(FirmwareType.BlueLEVEL, Load(DeviceName.BlueLEVEL).eFirmwareType);
      Assert.Equal(FirmwareType.Zeromatic, Load(DeviceName.Zeromatic22).eFirmwareType);
      Assert.Equal(FirmwareType.Unknown, Load(DeviceName.ClinoHLS).eFirmwareType);
    }

    [Fact]
    public void WindowedImageIsMovedDownAndEndsInItsChecksumBlock()
    {
      Firmware cFirmware = Load(DeviceName.BlueCLINO);
      Assert.False(cFirmware.fError);
      Assert.Equal(0xAA, cFirmware.aRomData[0]);
      Assert.Equal(16, cFirmware.nTotalBlocks64);
      // For each of the 64 byte columns, the bytes of the program blocks from nLoaderBlocks64 up
      // to the one before last are added and truncated to a byte. The last block must hold those
      // sums.
      for (int j = 0; j < 64; j++)
      {
        int nSum = 0;
        for (int i = cFirmware.nLoaderBlocks64; i < cFirmware.nTotalBlocks64 - 1; i++)
          nSum += cFirmware.aRomData[i * 64 + j];
        Assert.Equal((byte)nSum, cFirmware.aRomData[(cFirmware.nTotalBlocks64 - 1) * 64 + j]);
      }
    }

    [Fact]
    public void ResourcesFileWidensTheBlockCountPastTheMcuWindow()
    {
      Firmware cFirmware = Load(DeviceName.BlueMETER_SIGMA);
      Assert.False(cFirmware.fError);
      // Resource data starts at 0x80000, and 8200 blocks of 64 bytes cover 524800 bytes, which is
      // 512 bytes past that start.
      Assert.Equal((byte)'R', cFirmware.aRomData[0x80000]);
      Assert.Equal(8200, cFirmware.nTotalBlocks64);
    }

    [Fact]
    public void DeviceWithoutBundledImageEndsInError()
    {
      // MinilevelNT has no bundled image, so fError is set and the build stays 0.
      Firmware cFirmware = Load(DeviceName.MinilevelNT);
      Assert.True(cFirmware.fError);
      Assert.Equal(0, cFirmware.nBuildNumber);
    }
  }
}
