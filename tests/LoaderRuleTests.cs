/*
 * Checks when Device.Loader_WriteBlock64ToProg counts a block as written, and how the wizard's
 * write loop falls back in baud rate. The first two tests call the write directly against a
 * FakeLine. The third plants port, device, firmware and state into the form's fields and lets its
 * timer run.
 */
using System;
using Xunit;

namespace LanviVex.Tests
{
  /// <summary>Rules the upgrade rests on: what counts as a written block, and the baud fallback.</summary>
  public class LoaderRuleTests
  {
    [Fact]
    public void LoaderAnswerWithBadChecksumDoesNotCountAsWritten()
    {
      int nSumError = 1;
      // Every frame ending in '|' at 57600 baud gets the Answer frame for 1. A checksum that is
      // one off must not count as written.
      using (FakeLine oLine = new FakeLine(57600, (byte)'|', c => FakeLine.Answer(1, nSumError)))
      {
        Device cDevice = new Device(oLine.cPort);
        Firmware cFirmware = FirmwareTests.Load(DeviceName.BlueLEVEL);
        Assert.False(cDevice.Loader_WriteBlock64ToProg(cFirmware, 2));
        nSumError = 0;
        Assert.True(cDevice.Loader_WriteBlock64ToProg(cFirmware, 2));
      }
    }

    [Fact]
    public void Lm2000LoaderReplyOf0x3CDoesNotCountAsWritten()
    {
      byte nReply = 0x3C;
      // On this path frames end with 0x03 and the reply is a single byte: 0x3C is refused and 0x55
      // accepted.
      using (FakeLine oLine = new FakeLine(9600, 0x03, c => new byte[] { nReply }))
      {
        Device cDevice = new Device(oLine.cPort);
        Firmware cFirmware = FirmwareTests.Load(DeviceName.Levelmeter2000);
        Assert.False(cDevice.Loader_WriteBlock64ToProg(cFirmware, 4));
        nReply = 0x55;
        Assert.True(cDevice.Loader_WriteBlock64ToProg(cFirmware, 4));
      }
    }

    [Theory]
    [InlineData(DeviceName.BlueCLINO, 57600)]
    [InlineData(DeviceName.calsariaCUBE, 230400)]
    public void ThreeFailedWritesAfterTheSwitchTo230400FallBackTo57600(DeviceName eDeviceName, int nBaudrate)
    {
      // The line never answers, so every write at 230400 fails.
      using (FakeLine oLine = new FakeLine(230400, (byte)'|', c => null))
      using (Wizard oWizard = new Wizard())
      {
        oWizard.WaitFor("PortSelection_Manual_Pending", 10);
        Device cDevice = new Device(oLine.cPort);
        cDevice.eDeviceName = eDeviceName;
        Firmware cFirmware = FirmwareTests.Load(eDeviceName);
        // Writing resumes at block 8, and it must still be 8 after the failures, so no failed
        // block is skipped.
        cFirmware.nCurrentBlock = 8;
        oWizard.SetField("cPort", oLine.cPort);
        oWizard.SetField("cDevice", cDevice);
        oWizard.SetField("cFirmware", cFirmware);
        // The test starts this at 3 and waits until the form sets it to -1. By then BlueCLINO's
        // port is back at 57600 and calsariaCUBE's stays at 230400.
        oWizard.SetField("baudRateLock", 3);
        oWizard.SetField("eLoaderState", LanviVex.LoaderState.FirmwareUpgrade_WritingInProgress_Pending);
        oWizard.Until(() => oWizard.Field<int>("baudRateLock") == -1, 10);
        Assert.Equal(nBaudrate, oLine.cPort.GetBaudRate());
        Assert.Equal(8, cFirmware.nCurrentBlock);
        // Idle stops the write loop. A null cPort keeps Wizard.Dispose from disposing the port
        // that FakeLine owns.
        oWizard.SetField("eLoaderState", LanviVex.LoaderState.Idle);
        oWizard.SetField("cPort", null);
      }
    }
  }
}
