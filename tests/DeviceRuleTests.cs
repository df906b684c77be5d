/*
 * Pins down device-level rules without the form: how 19-bit serial numbers map to and from their
 * printed form, that answer frames with a wrong checksum are refused, and how a legacy device is
 * named from the id and build it reports. The last two talk to a Device over a FakeLine, whose
 * answer function decides what comes back.
 */
using System;
using Xunit;

namespace LanviVex.Tests
{
  /// <summary>Rules the search and serial jobs rest on: serial conversions, answer checks, ids.</summary>
  public class DeviceRuleTests
  {
    [Fact]
    public void SerialNr19ConvertsOnlyInsideItsBounds()
    {
      // From 20000 up, a value prints as a letter plus its last four digits, with a suffix that
      // depends on the device name: 23456 on a BlueLEVEL gives "B3456B". 524287, the all-ones
      // 19-bit value, prints as dashes.
      Assert.Equal("B3456B", Convert.DeviceNameAndSerialNr19_to_SerialNr(23456, DeviceName.BlueLEVEL));
      Assert.Equal("Z9999m", Convert.DeviceNameAndSerialNr19_to_SerialNr(269999, DeviceName.BlueMETER));
      Assert.Equal("-----B", Convert.DeviceNameAndSerialNr19_to_SerialNr(524287, DeviceName.BlueLEVEL));
      // For MultiTC both 270000 and 10000 fall outside the convertible range and print as five
      // dashes, while 10001 is the first value accepted.
      Assert.Equal("-----", Convert.DeviceNameAndSerialNr19_to_SerialNr(270000, DeviceName.MultiTC));
      Assert.Equal("-----", Convert.DeviceNameAndSerialNr19_to_SerialNr(10000, DeviceName.MultiTC));
      Assert.Equal("A0001", Convert.DeviceNameAndSerialNr19_to_SerialNr(10001, DeviceName.MultiTC));

      // The reverse direction ignores the suffix letter, a bare four-digit number lands in the
      // 10000 range, and an empty string gives 10000.
      Assert.Equal(23456, Convert.SerialNr_to_SerialNr19("B3456B", 0));
      Assert.Equal(11234, Convert.SerialNr_to_SerialNr19("1234", 0));
      Assert.Equal(10000, Convert.SerialNr_to_SerialNr19("", 0));
      Assert.Equal(12004, Convert.SerialNr_to_SerialNr19("b2x04", 0));
    }

    [Fact]
    public void AnswerWithBadChecksumIsNotTaken()
    {
      UInt32[] aDataIn = new UInt32[1];
      int nSumError = 1;
      // Every request gets the same frame carrying 0x1234. nSumError is read on each call, so
      // changing it between transfers changes the next answer's checksum.
      using (FakeLine oLine = new FakeLine(9600, 0x0D, c => FakeLine.Answer(0x1234, nSumError)))
      {
        Device cDevice = new Device(oLine.cPort);
        // A checksum one too high must make the transfer fail. The same frame with the right sum
        // succeeds and its value lands in aDataIn[0].
        Assert.False(cDevice.TransferMessageToWelroNia(0x0E, 0, aDataIn));
        nSumError = 0;
        Assert.True(cDevice.TransferMessageToWelroNia(0x0E, 0, aDataIn));
        Assert.Equal(0x1234u, aDataIn[0]);
      }
    }

    [Theory]
    [InlineData(6, 206, DeviceName.ClinoPlus)]
    [InlineData(6, 207, DeviceName.ClinoHLS)]
    [InlineData(3, 443, DeviceName.ZeroPlus)]
    [InlineData(3, 444, DeviceName.ZeroHLS32)]
    [InlineData(36, 308, DeviceName.calsariaCUBE)]
    public void LegacyIdAndBuildNameTheDevice(int nId, int nBuild, DeviceName eExpected)
    {
      // Only commands starting with "QU" get an answer, with the build in the high 16 bits and the
      // id in the low: build 206, id 6 gives 0x00CE0006. Anything else gets silence.
      using (FakeLine oLine = new FakeLine(9600, 0x7E, c => c.StartsWith("QU") ? FakeLine.Answer((UInt32)((nBuild << 16) + nId)) : null))
      {
        Device cDevice = new Device(oLine.cPort);
        Assert.True(cDevice.LegacyDeviceConnected());
        Assert.Equal(eExpected, cDevice.eDeviceName);
        Assert.Equal(nBuild, cDevice.nBuildNumber);
      }
    }
  }
}
