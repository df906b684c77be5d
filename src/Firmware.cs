/*
 * Builds a 2 MiB memory image of a device's firmware from Intel HEX text stored as embedded
 * assembly resources, then reads build data from that image. The constructor picks a main image
 * and, for some devices, a second resources image. It parses both, record by record, into
 * aRomData. It then scans the image for a marker pattern to fill in the block counts, build number
 * and firmware type, and writes a per-column checksum into the last counted 64-byte block.
 * Failures after the name lookup are caught and reported through fError and cError.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace LanviVex
{
  /// <summary>
  /// Holds the parsed image and its block layout; the constructor fills every field except
  /// nCurrentBlock, which stays at its default of zero.
  /// </summary>
  class Firmware
  {
    /// <summary>
    /// Taken from the image byte at marker offset +28 when offset +29 holds 0x0e; otherwise looked
    /// up from a table of build numbers, and left Unknown for any build outside that table.
    /// </summary>
    public  FirmwareType  eFirmwareType;
    public  int           nBuildNumber;
    /// <summary>
    /// Always 2 MiB after construction; bytes that no record covers keep the fill value chosen for
    /// the device.
    /// </summary>
    public  byte[]        aRomData;
    /// <summary>
    /// Counts 64-byte blocks; for example, 8192 blocks cover 524288 bytes, the size of the 512 KiB
    /// window mapped from 32-bit addresses.
    /// </summary>
    public  int           nTotalBlocks64;
    /// <summary>
    /// Number of leading 64-byte blocks that are left out of the checksum sum.
    /// </summary>
    public  int           nLoaderBlocks64;
    public  int           nCurrentBlock;

    /// <summary>
    /// Set to true only in the catch; a successful construction leaves it false.
    /// </summary>
    public  bool          fError;
    /// <summary>
    /// Ends as "None" on success, or as the exception message on failure.
    /// </summary>
    public  string        cError;
    
    /// <summary>
    /// Only eDeviceName is read from cDevice; everything after the name lookup runs inside one try,
    /// so parse and index errors end up in fError and cError.
    /// </summary>
    public Firmware(Device cDevice)
    {
      // Load binary firmware file
      // --------------------
      string cResourceNameHexFileMCU, cResourceNameHexFileCPLD;
      // Maps each device to its main image resource and, for devices that also carry a resources
      // image, a second name; any device not listed gets null for both.
      switch (cDevice.eDeviceName)
      {
        case DeviceName.BlueCLINO:
          cResourceNameHexFileMCU  = "2010_BlueCLINO.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.NivelSWISS_D:
          cResourceNameHexFileMCU  = "2012_NivelSWISS_D.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.BlueMETER_SIGMA:
          cResourceNameHexFileMCU  = "2011_BlueMETER_SIGMA.hex";
          cResourceNameHexFileCPLD = "2011_BlueMETER_SIGMA_Resources.hex";
          break;
        case DeviceName.BlueLEVEL_2D:
          cResourceNameHexFileMCU  = "2012_BlueLEVEL_2D.hex";
          cResourceNameHexFileCPLD = "2012_BlueLEVEL_2D_Resources.hex";
          break;
        case DeviceName.BlueCUBE:
          cResourceNameHexFileMCU  = "2014_calsariaCLINO-3D.hex";
          cResourceNameHexFileCPLD = "2014_calsariaCLINO-3D_Resources.hex";
          break;
        case DeviceName.BlueLEVEL:
          cResourceNameHexFileMCU  = "2009_BlueLEVEL.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.BlueTC:
          cResourceNameHexFileMCU  = "2009_BlueTC.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.BlueMETER:
          cResourceNameHexFileMCU  = "2009_BlueMETER.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.MultiTC:
          cResourceNameHexFileMCU  = "2013_MultiTC.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.ClinoHLS:
          cResourceNameHexFileMCU  = "2010_ClinoHLS.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.ZeroHLS32:
          cResourceNameHexFileMCU  = "2014_ZeroHLS32.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.calsariaCUBE:
          cResourceNameHexFileMCU  = "2015_calsariaCUBE.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Zeromatic21:
        case DeviceName.Zeromatic22:
          cResourceNameHexFileMCU  = "2009_Zeromatic2X.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Levelmeter2000:
          cResourceNameHexFileMCU = "1996_Levelmeter2000.HEX";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Clino2000:
          cResourceNameHexFileMCU = "1996_Clino2000.HEX";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueLEVEL:
          cResourceNameHexFileMCU = "2005_BlueLEVEL.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueLEVEL_BASIC:
          cResourceNameHexFileMCU = "2005_BlueLEVEL_BASIC.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueLEVEL_JAPAN:
          cResourceNameHexFileMCU = "2005_BlueLEVEL_JAPAN.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueMETER:
          cResourceNameHexFileMCU = "2005_BlueMETER.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueMETER_BASIC:
          cResourceNameHexFileMCU = "2005_BlueMETER_BASIC.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueMETER_JAPAN:
          cResourceNameHexFileMCU = "2005_BlueMETER_JAPAN.hex";
          cResourceNameHexFileCPLD = null;
          break;
        case DeviceName.Legacy_BlueTC:
          cResourceNameHexFileMCU = "2005_BlueTC.hex";
          cResourceNameHexFileCPLD = null;
          break;

        default:
          cResourceNameHexFileMCU  = null;
          cResourceNameHexFileCPLD = null;
          break;
      }
      cError = "Error accessing resources!";
      try
      {
        Assembly presentAssembly;
        presentAssembly = Assembly.GetExecutingAssembly();
        StreamReader cStreamReader;
        string cLine;
        UInt32 nSectionBaseAddress;
        UInt32 nAddress;
        byte[] aRow;
        byte[] aData;
        byte nCheckSum;
        uint i;
        uint j;
        uint nRecordAddress;
        UInt32 nMaxCPLD;
        nSectionBaseAddress = 0;

        // Every device gets the same 2 MiB buffer; the record addresses are translated into
        // indexes of it below.
        aRomData = new byte[2 * 1024 * 1024];

        // Unwritten bytes read as 0 for two devices and 0xFF for all others; these fill bytes take
        // part in the marker search and in the checksum sums.
        for (i = 0; i < 2 * 1024 * 1024; i++)
          switch (cDevice.eDeviceName)
          {
            case DeviceName.Clino2000:
            case DeviceName.Levelmeter2000:
              aRomData[i] = 0;
              break;
            default:
              aRomData[i] = 0xff;
              break;
          }

        // Tracks the highest end offset written by the resources image; it stays 0 when no second
        // image is loaded.
        nMaxCPLD = 0;
        // Each line of the resource is one Intel HEX record: a colon followed by hex digit pairs.
        using (cStreamReader = new StreamReader(presentAssembly.GetManifestResourceStream("LanviVex." + cResourceNameHexFileMCU)))
        while (!cStreamReader.EndOfStream)
        {
          cLine = cStreamReader.ReadLine();
          // Check length and start character
          // -----------------------
          if (cLine.Substring(0, 1) != ":")
            throw new System.Exception("HexFile: Invalid start of line");
          // A valid record is a colon plus an even number of hex digits, so its total length is
          // odd; 11 characters is the colon plus the 10 digits for count, address, type and
          // checksum with no data.
          if (cLine.Length % 2 == 0)
            throw new System.Exception("HexFile: Invalid line length");
          if (cLine.Length < 11)
            throw new System.Exception("HexFile: line length too short");
          // Convert every character into a value 0..F
          // --------------------
          aData = new ASCIIEncoding().GetBytes(cLine.Substring(1));

          // In ASCII, '0' is 48, 'A' is 65 and 'a' is 97, so the subtractions map each digit to
          // 0..15; for example, 'C' gives 67 - 55 = 12.
          for (i = 0; i < aData.Length; i++)
          {
            if (aData[i] >= '0' && aData[i] <= '9')
              aData[i] -= 48;
            else
            if (aData[i] >= 'A' && aData[i] <= 'F')
              aData[i] -= 55;
            else
            if (aData[i] >= 'a' && aData[i] <= 'f')
              aData[i] -= 87;
            else
              throw new System.Exception("HexFile: line contains non hex chracter");
          }
          // Create new buffer with value-bytes (8bit 0..255)
          // --------------------
          aRow = new byte[aData.Length / 2];
          // Each pair of nibbles forms one byte. aRow[0] is the data count, aRow[1..2] the 16-bit
          // address, aRow[3] the record type, then the data bytes, then the checksum byte.
          for (i = 0; i < aRow.Length; i++)
            aRow[i] = (byte)((aData[2 * i] << 4) + aData[2 * i + 1]);

          // Check checksum
          // --------------------
          nCheckSum = 0;
          // The byte sum wraps modulo 256; a correct line, including its own checksum byte, sums
          // to 0.
          for (i = 0; i < aRow.Length; i++)
            nCheckSum += aRow[i];
          if (nCheckSum != 0)
            throw new System.Exception("HexFile: line has checksum error");

          // Type 00 carries data, types 02 and 04 set the base address, and types 01, 03 and 05
          // (end of file and start addresses) are accepted and ignored.
          switch (aRow[3])
          {
            case 0x00:
              // The 16-bit record address is added to the current base.
              nRecordAddress = (uint)((aRow[1] << 8) + aRow[2]);
              nAddress = nSectionBaseAddress + nRecordAddress;
              // These devices use 32-bit addresses. Only data inside the 512 KiB window starting
              // at 0x1D000000 is kept, shifted down to offset 0; for example, base 0x1D000000 plus
              // record address 0x0100 lands at aRomData[0x100].
              if (cDevice.eDeviceName == DeviceName.BlueCLINO ||
                  cDevice.eDeviceName == DeviceName.BlueMETER_SIGMA ||
                  cDevice.eDeviceName == DeviceName.BlueLEVEL_2D ||
                  cDevice.eDeviceName == DeviceName.BlueCUBE ||
                  cDevice.eDeviceName == DeviceName.MultiTC ||
                  cDevice.eDeviceName == DeviceName.ZeroHLS32 ||
                  cDevice.eDeviceName == DeviceName.calsariaCUBE ||
                  cDevice.eDeviceName == DeviceName.NivelSWISS_D)
              {
                if ((nAddress < 0x1fc00000) && (nAddress >= 0x1d000000) && (nAddress < 0x1d080000))
                {
                  switch (cDevice.eDeviceName)
                  {
                    default:
                      for (j = 0; j < aRow[0]; j++)
                        aRomData[nAddress - 0x1d000000 + j] = aRow[4 + j];
                      break;
                  }
                }
              }
              else
              {
                // Other devices use the address directly as the index into aRomData.
                if (nAddress <= 2 * 1024 * 1024)
                {
                  for (j = 0; j < aRow[0]; j++)
                    aRomData[nAddress + j] = aRow[4 + j];
                }
              }
              break;
            case 0x02:
              // Extended segment address: the 16-bit value times 16, so 0x1000 gives a base of
              // 0x10000.
              nSectionBaseAddress = (UInt32)(((aRow[4] << 8) + aRow[5]) << 4);
              break;
            case 0x04:
              // Extended linear address: the 16-bit value becomes the upper half, so 0x1D00 gives
              // a base of 0x1D000000.
              nSectionBaseAddress = (UInt32)(((aRow[4] << 8) + aRow[5]) << 16);
              break;
            case 0x01:
            case 0x03:
            case 0x05:
              break;
            default:
              throw new System.Exception("HexFile: Unknown record");
          }
        }
        // The second image keeps the base address left by the first image's last base record until
        // its own type 04 record replaces it.
        if (cResourceNameHexFileCPLD != null)
        {
          using (cStreamReader = new StreamReader(presentAssembly.GetManifestResourceStream("LanviVex." + cResourceNameHexFileCPLD)))
          while (!cStreamReader.EndOfStream)
          {
            cLine = cStreamReader.ReadLine();
            // Check length and start character
            // -----------------------
            if (cLine.Substring(0, 1) != ":")
              throw new System.Exception("HexFile: Invalid start of line");
            if (cLine.Length % 2 == 0)
              throw new System.Exception("HexFile: Invalid line length");
            if (cLine.Length < 11)
              throw new System.Exception("HexFile: line length too short");
            // Convert every character into a value 0..F
            // --------------------
            aData = new ASCIIEncoding().GetBytes(cLine.Substring(1));

            for (i = 0; i < aData.Length; i++)
            {
              if (aData[i] >= '0' && aData[i] <= '9')
                aData[i] -= 48;
              else
              if (aData[i] >= 'A' && aData[i] <= 'F')
                aData[i] -= 55;
              else
              if (aData[i] >= 'a' && aData[i] <= 'f')
                aData[i] -= 87;
              else
                throw new System.Exception("HexFile: line contains non hex chracter");
            }
            // Create new buffer with value-bytes (8bit 0..255)
            // --------------------
            aRow = new byte[aData.Length / 2];
            for (i = 0; i < aRow.Length; i++)
              aRow[i] = (byte)((aData[2 * i] << 4) + aData[2 * i + 1]);

            // Check checksum
            // --------------------
            nCheckSum = 0;
            for (i = 0; i < aRow.Length; i++)
              nCheckSum += aRow[i];
            if (nCheckSum != 0)
              throw new System.Exception("HexFile: line has checksum error");

            switch (aRow[3])
            {
              case 0x00:
                nRecordAddress = (uint)((aRow[1] << 8) + aRow[2]);
                // Resource data is placed 0x80000 past the computed address, right after the 512
                // KiB main window, and only for five of the devices; no window check is made here.
                nAddress = nSectionBaseAddress + nRecordAddress + 0x80000;
                if (cDevice.eDeviceName == DeviceName.BlueCLINO ||
                    cDevice.eDeviceName == DeviceName.BlueMETER_SIGMA ||
                    cDevice.eDeviceName == DeviceName.BlueLEVEL_2D ||
                    cDevice.eDeviceName == DeviceName.BlueCUBE ||
                    cDevice.eDeviceName == DeviceName.NivelSWISS_D)
                {
                  for (j = 0; j < aRow[0]; j++)
                    aRomData[nAddress + j] = aRow[4 + j];
                  // Records the end of the highest data record, which later sets the size of
                  // nTotalBlocks64.
                  if (nMaxCPLD < (nAddress + aRow[0]))
                    nMaxCPLD = (nAddress + aRow[0]);
                }
                break;
              case 0x04:
                nSectionBaseAddress = (UInt32)(((aRow[4] << 8) + aRow[5]) << 16);
                break;
              case 0x01:
              // Type 02 records are ignored in this image, unlike in the main image.
              case 0x02:
              case 0x03:
              case 0x05:
                break;
              default:
                throw new System.Exception("HexFile: Unknown record");
            }
          }
        }

        eFirmwareType   = FirmwareType.Unknown;
        nBuildNumber    = 0;
        nTotalBlocks64  = 0;
        nLoaderBlocks64 = 0;
        // Two devices get fixed layout values; all others read theirs from the marker in the
        // image.
        switch (cDevice.eDeviceName)
        {
          case DeviceName.Levelmeter2000:
            nTotalBlocks64  = 8192;
            nLoaderBlocks64 = 0;
            nBuildNumber    = 383;
            eFirmwareType   = FirmwareType.Levelmeter2000;
            break;
          case DeviceName.Clino2000:
            nTotalBlocks64  = 8192;
            nLoaderBlocks64 = 0;
            nBuildNumber    = 382;
            eFirmwareType   = FirmwareType.Clino2000;
            break;
          default:
            // The marker is AA 55 CC 33 on even offsets, then 8 data bytes, then 33 CC 55 AA. The
            // 16-bit fields are stored low byte first, on every second byte. The loop bound keeps
            // the highest read, offset +29, inside the buffer, and the first match ends the
            // search.
            for (i = 0; i < 2 * 1024 * 1024 - 3 * 8 - 6; i++)
              if (aRomData[i + 0] == 0xAA &&
                  aRomData[i + 2] == 0x55 &&
                  aRomData[i + 4] == 0xCC &&
                  aRomData[i + 6] == 0x33 &&
                  aRomData[i + 8 + 8 + 0] == 0x33 &&
                  aRomData[i + 8 + 8 + 2] == 0xCC &&
                  aRomData[i + 8 + 8 + 4] == 0x55 &&
                  aRomData[i + 8 + 8 + 6] == 0xAA)
              {
                // For example, 0x00 at +8 and 0x20 at +10 give 0x2000, which is 8192 blocks.
                nTotalBlocks64  = (aRomData[i + 8 + 2] << 8) + aRomData[i + 8 + 0];
                nLoaderBlocks64 = (aRomData[i + 8 + 6] << 8) + aRomData[i + 8 + 4];
                nBuildNumber    = (aRomData[i + 8 + 8 + 8 + 2] << 8) + aRomData[i + 8 + 8 + 8 + 0];
                // When +29 holds 0x0e, the byte at +28 is cast straight to FirmwareType and the
                // build table below is skipped.
                if (aRomData[i + 8 + 8 + 8 + 5] == 0x0e)
                {
                  eFirmwareType = (FirmwareType)aRomData[i + 8 + 8 + 8 + 4];
                  break;
                }
                // Images without that tag are classified by known build numbers; any other build
                // leaves the type Unknown.
                switch (nBuildNumber)
                {
                  case 165:
                  case 167:
                  case 168:
                  case 176:
                    eFirmwareType = FirmwareType.BlueLEVEL;
                    break;
                  case 171:
                    eFirmwareType = FirmwareType.BlueTC;
                    break;
                  case 166:
                  case 169:
                  case 170:
                    eFirmwareType = FirmwareType.BlueMETER;
                    break;
                  case 139:
                  case 183:
                  case 210:
                    eFirmwareType = FirmwareType.Zeromatic;
                    break;
                }
                break;
              }
            break;
        }
        // A zero build number is taken to mean the marker was not found; the two fixed-layout
        // devices always pass this check.
        if (nBuildNumber == 0)
          throw new System.Exception("RomData: No Mark found");
        switch (cDevice.eDeviceName)
        {
          case DeviceName.Clino2000:
            break;
          case DeviceName.Levelmeter2000:

            break;
          default:
            // Clears the last counted block, then gives each of its 64 positions the wrapping byte
            // sum of that position over blocks nLoaderBlocks64 to nTotalBlocks64 - 2. For example,
            // with 8192 blocks and 32 loader blocks, offset 524224 gets the sums over blocks
            // 32..8190.
            for (i = 0; i < 64; i++)
              aRomData[(nTotalBlocks64 - 1) * 64 + i] = 0;
            for (i = (uint)nLoaderBlocks64; i < nTotalBlocks64 - 1; i++)
            {
              for (j = 0; j < 64; j++)
                aRomData[(nTotalBlocks64 - 1) * 64 + j] += aRomData[i * 64 + j];
            }
            // This runs after the checksum, so the checksum block stays where the marker put it
            // while the count grows to cover the resources data.
            if (cDevice.eDeviceName == DeviceName.BlueCLINO ||
                cDevice.eDeviceName == DeviceName.BlueMETER_SIGMA ||
                cDevice.eDeviceName == DeviceName.BlueLEVEL_2D ||
                cDevice.eDeviceName == DeviceName.BlueCUBE ||
                cDevice.eDeviceName == DeviceName.NivelSWISS_D)
            {
              if (nMaxCPLD > 0)
              {
                // Rounds the resource end up to whole 512-byte units of 8 blocks each. For
                // example, nMaxCPLD 0x80300 (525056) gives (525056 + 511) / 512 = 1026, so 8208
                // blocks.
                nTotalBlocks64 = (int)(8 * ((nMaxCPLD + 511) / 512));
              }
            }
            break;
        }
        cError = "None";
        fError = false;
      }
      catch (Exception e)
      {
        // Every parse, lookup or index error ends here; aRomData keeps whatever had been written
        // before the failure.
        cError = e.Message;
        fError = true;
      }
    }
  }
}
