using System;
using System.Collections.Generic;using System.Text;

namespace LanviVex
{
  class Convert
  {
    public Convert()
    {

    }

    /// <summary>
    /// !!! NUR VOM EINTRAG 19070 ab de Gerätenamen !!!
    /// </summary>
    public static String DeviceNameAndSerialNr19_to_SerialNr(Int32 nSerialNr19, DeviceName eDeviceName)
    {
      // Values of 10000 or less, and of 270000 or more, give "-----"; in between, the leading
      // letter is value / 10000 + 64, so 1 to 26 map to 'A' to 'Z', followed by the last four
      // digits. Example: 23456 gives "B3456".
      StringBuilder cTmp = new StringBuilder();
      if (nSerialNr19 < 27 * 10000 && nSerialNr19 > 1 * 10000)
      {
        Int32 nTmp = nSerialNr19 / 10000;
        cTmp.Append((Char)(nTmp + 64));
        nTmp = nSerialNr19 / 1000 % 10;
        cTmp.Append((Char)(nTmp + 48));
        nTmp = nSerialNr19 / 100 % 10;
        cTmp.Append((Char)(nTmp + 48));
        nTmp = nSerialNr19 / 10 % 10;
        cTmp.Append((Char)(nTmp + 48));
        nTmp = nSerialNr19 % 10;
        cTmp.Append((Char)(nTmp + 48));
      }
      else
      {
        cTmp.Append("-----");
      }

      // The device code letter comes after the serial text and is case-sensitive ('m' and 'M' mean
      // different devices). ClinoHLS and ClinoPlus share 'C'. Devices not listed add no letter.
      switch (eDeviceName)
      {
        case DeviceName.BlueLEVEL:
          cTmp.Append("B");
          break;
        case DeviceName.BlueMETER_SIGMA:
          cTmp.Append("S");
          break;
        case DeviceName.BlueLEVEL_2D:
          cTmp.Append("D");
          break;
        case DeviceName.BlueCUBE:
          cTmp.Append("Q");
          break;
        case DeviceName.BlueMETER:
          cTmp.Append("m");
          break;
        case DeviceName.BlueTC:
          cTmp.Append("t");
          break;
        case DeviceName.MinilevelNT:
          cTmp.Append("M");
          break;
        case DeviceName.ZeroPlus:
        case DeviceName.ZeroHLS32:
          cTmp.Append("Z");
          break;
        case DeviceName.calsariaCUBE:
          cTmp.Append("q");
          break;
        case DeviceName.ClinoHLS:
          cTmp.Append("C");
          break;
        case DeviceName.ClinoPlus:
          cTmp.Append("C");
          break;
        case DeviceName.Zeromatic21:
          cTmp.Append("x");
          break;
        case DeviceName.Zeromatic22:
          cTmp.Append("X");
          break;
        case DeviceName.NivelSWISS_D:
          cTmp.Append("N");
          break;
        case DeviceName.LaserCollimator:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.MultiTC:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Clino2000:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Levelmeter2000:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Zeromatic30:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Zeromatic40:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Zeromatic50:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Zeromatic60:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Zeromatic70:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.Zeromatic80:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
        case DeviceName.BlueCLINO:
          // Kein Serialnummer-Check hier, da die Seriennummer nicht verwendet wird!
          break;
      }

      return cTmp.ToString();
    }

    /// <summary>
    /// Konvertieren einer Seriennummer, wie sie in der nichtflüchtigen Konfigurations-
    /// datei der Geräte verwendet wird, in eine zwischen USB-Stick und PC verwendete Seriennummer.
    /// Dabei wird die ganzen Zahl nSerialNr wie im Gerät mit Buchstabe und Zahl verwendet und im
    /// weiteren als ganze Zahl in der dIn WelroNiaLoad zwischengespeichert.
    /// </summary>
    public static Int32 SerialNr_to_SerialNr19(String cSerialNr, Int32 nEditIndex)
    {
      // Inverse of DeviceNameAndSerialNr19_to_SerialNr: the letter gives ten-thousands ('A' = 1)
      // and characters 2 to 5 give the digits. Example: "B3456" gives 23456. Characters after the
      // fifth, such as the device code letter, are ignored. A null string throws.
      Int32 retVal = 0;

      if (cSerialNr.Length >= 1)
      {
        // Kleiner Check, falls die Seriennummer falsch im TextBox eingegeben wurde
        if (cSerialNr[0] >= '0' && cSerialNr[0] <= '9')
        {
          // A bare number is read as series 'A'. Example: "1234" gives 11234. With five digits the
          // last one is dropped, so "12345" also gives 11234.
          cSerialNr = cSerialNr.Insert(0, "A");
        }
        if (cSerialNr[0] >= 'A' && cSerialNr[0] <= 'Z')
        {
          retVal = (cSerialNr[0] - 64) * 10000;
        }
        else
        {
          // A first character outside 'A' to 'Z', lowercase included, counts as series 1.
          retVal = 10000;
        }
        if (cSerialNr.Length >= 2)
        {
          // A non-digit here adds nothing to that place.
          if (cSerialNr[1] >= '0' && cSerialNr[1] <= '9')
          {
            retVal = retVal + (cSerialNr[1] - 48) * 1000;
          }
          if (cSerialNr.Length >= 3)
          {
            if (cSerialNr[2] >= '0' && cSerialNr[2] <= '9')
            {
              retVal = retVal + (cSerialNr[2] - 48) * 100;
            }
            if (cSerialNr.Length >= 4)
            {
              if (cSerialNr[3] >= '0' && cSerialNr[3] <= '9')
              {
                retVal = retVal + (cSerialNr[3] - 48) * 10;
              }
              if (cSerialNr.Length >= 5)
              {
                if (cSerialNr[4] >= '0' && cSerialNr[4] <= '9')
                {
                  retVal = retVal + (cSerialNr[4] - 48);
                }
              }
            }
          }
        }
      }
      else
      {
        // An empty string gives 10000.
        retVal = 10000;
      }

      return retVal;
    }


  }
}
