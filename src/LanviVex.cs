/*
 * Drives a Windows Forms wizard that picks a serial port, identifies the instrument on it, writes
 * firmware to it block by block, and lets the user enter a serial number when the device reports
 * none. All flow runs through eLoaderState: timer1_Tick does the work for the current state and
 * sets the next one, while the button and combo handlers mostly just change eLoaderState for a
 * later tick to act on. Detection alternates between a build-number probe and a legacy
 * serial-number probe until a deadline passes, then falls back to manual device selection. The
 * cPort, cDevice and cFirmware fields are shared by all states and are replaced as the port, baud
 * rate or device identity changes.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Text;
using Microsoft.Win32;
using System.Reflection;

namespace LanviVex {
  /// <summary>
  /// Holds three objects that the states share and replace: cPort is rebuilt whenever the port or
  /// baud rate changes, cDevice whenever a new probe or manual selection starts, and cFirmware
  /// whenever a device identity is known. Order matters here: cFirmware is built from cDevice, so
  /// cDevice's name and brand must be set before a new Firmware is made.
  /// </summary>
  public class LanviVex : System.Windows.Forms.Form {

    /// <summary>
    /// States mostly come in pairs: an _Init state does one-time screen setup and sets its _Pending
    /// partner, which waits or polls on later ticks until a result or a button moves on. Idle is
    /// the first member, so a new form starts there. A state with no case in timer1_Tick, such as
    /// SerialNumberChange_Successful_Pending, keeps ticking with no effect until a button handler
    /// changes it.
    /// </summary>
    public enum LoaderState {
      Idle,
      PortSelection_Manual_Init,
      PortSelection_Manual_Pending,
      PortSelection_ManualError_Init,
      DisplayInformation_Init,
      DisplayInformation_Pending,
      DeviceSelection_Automatic_Init,
      DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init,
      DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Pending,
      DeviceSelection_Automatic_Pending_ScanForMinilevel_Init,
      DeviceSelection_Automatic_Pending_ScanForMinilevel_Pending,
      DeviceSelection_Manual_Init,
      DeviceSelection_Manual_Pending,
      DeviceSelection_Done_Init,
      DeviceSelection_Done_Pending,
      FirmwareUpgrade_NotNeeded_Init,
      FirmwareUpgrade_NotNeeded_Pending,
      FirmwareUpgrade_WaitingForPowerOff_Init,
      FirmwareUpgrade_WaitingForPowerOff_Pending,
      FirmwareUpgrade_WaitingForPowerOn_Init,
      FirmwareUpgrade_WaitingForPowerOn_Pending,
      FirmwareUpgrade_WritingInProgress_Init,
      FirmwareUpgrade_WritingInProgress_Pending,
      FirmwareUpgrade_WritingTimeout_Init,
      FirmwareUpgrade_WritingTimeout_Pending,
      FirmwareUpgrade_WritingAborted_Init,
      FirmwareUpgrade_WritingAborted_Pending,
      FirmwareUpgrade_WritingAborted_Done,
      FirmwareUpgrade_RestartAfterWriting_Init,
      FirmwareUpgrade_RestartAfterWriting_Pending,
      FirmwareUpgrade_RestartAfterWritingSuccessful_Init,
      FirmwareUpgrade_RestartAfterWritingSuccessful_Pending,
      SerialNumberChange_ManualEntering_Init,
      SerialNumberChange_ManualEntering_Pending,
      SerialNumberChange_WritingToDevice_Init,
      SerialNumberChange_WritingToDevice_Pending,
      SerialNumberChange_Successful_Init,
      SerialNumberChange_Successful_Pending,
      SerialNumberChange_Failed_Init,
      SerialNumberChange_Failed_Pending,
      ConfigurationChange_WritingInProgress_Init,
      ConfigurationChange_WritingInProgress_Pending,
      ConfigurationChange_RestartAfterWriting_Init
    }

    /// <summary>
    /// Orders port names by length first and only then by text, so "COM2" sorts before "COM10"
    /// although plain text order would put "COM10" first; ListedPorts uses this to get a natural
    /// order.
    /// </summary>
    private class PortNameComparer : IComparer<string> {
      public int Compare(string x, string y) {
        if (x.Length < y.Length) {
          return -1;
        } else if (x.Length > y.Length) {
          return 1;
        } else {
          // Names of equal length are compared case-insensitively, so "com3" and "COM3" compare
          // equal (0) and "COM3" comes before "COM4".
          return new System.Collections.CaseInsensitiveComparer().Compare(x, y);
        }
      }
    }

    /// <summary>
    /// Serial rates the state machine switches cPort between: 9600 for the build-number and legacy
    /// probes, for serial-number and configuration writes and for writing 2000-series firmware;
    /// 57600 as the normal upgrade rate; 230400 as the fast rate some firmware types switch to
    /// during block writing.
    /// </summary>
    private const int LoaderBaudrate230400 = 230400;
    private const int LoaderBaudrate57600  =  57600;
    private const int LoaderBaudrate23040  =  23040;
    private const int LoaderBaudrate9600   =   9600;

    /// <summary>
    /// Fallback counter for the 230400 rate during block writing; -1 means no fallback is pending.
    /// After a switch to 230400 it is set to 3, each failed block decrements it, and at 0 the port
    /// drops back to 57600 (except for calsariaCUBE) and the counter returns to -1. A successful
    /// later block of a fast-rate type also resets it to -1.
    /// </summary>
    private int baudRateLock = -1;

    /// <summary>
    /// Background colors of UpgradeProgress_TextBox: Color_Info_OK for normal progress,
    /// Color_Info_ERROR for failures and out-of-date firmware, Color_Instruction when the user has
    /// to act. FromWin32 reads its argument as a Win32 COLORREF, with red in the lowest byte.
    /// </summary>
    private System.Drawing.Color Color_Info_OK = Color.LightGreen;
    private System.Drawing.Color Color_Info_ERROR = ColorTranslator.FromWin32(0x4040FF);
    private System.Drawing.Color Color_Instruction = Color.Gold;

    /// <summary>
    /// Current wizard step, read and written by timer1_Tick and by the button and combo handlers. A
    /// Windows Forms Timer raises Tick on the UI thread, so these never run at the same time.
    /// </summary>
    private LoaderState eLoaderState;
    /// <summary>
    /// Each replacement is made with new Port(previous, name, rate), passing the current instance
    /// as the first argument; the constructor starts it as null.
    /// </summary>
    public Port cPort;
    private Device cDevice;
    private Firmware cFirmware;

    /// <summary>
    /// Order matters: DeviceName_From_DeviceCName and DeviceBrand_From_DeviceCName return the first
    /// name/brand pair whose display text matches, and the constructor lists names in this order
    /// within each brand. Legacy names are not listed, so a text they share resolves to the current
    /// name, e.g. "BlueMETER" resolves to DeviceName.BlueMETER.
    /// </summary>
    private DeviceName[] aDeviceNames =
    { 
      DeviceName.Unknown,
      DeviceName.BlueCLINO,
      DeviceName.NivelSWISS_D,
      DeviceName.BlueLEVEL,
      DeviceName.BlueTC,
      DeviceName.BlueMETER,
      DeviceName.BlueMETER_SIGMA,
      DeviceName.BlueLEVEL_2D,
      DeviceName.BlueCUBE,
      DeviceName.Levelmeter2000,
      DeviceName.Clino2000,
      DeviceName.MinilevelNT,
      DeviceName.Zeromatic21,
      DeviceName.Zeromatic22,
      DeviceName.ClinoHLS,
      DeviceName.ClinoPlus,
      DeviceName.ZeroPlus,
      DeviceName.ZeroHLS32,
      DeviceName.calsariaCUBE,
      DeviceName.MultiTC
    };

    /// <summary>
    /// Only Calsaria and Basic are listed, so the constructor offers names for these two brands and
    /// the reverse lookups return no other brand apart from the Unknown fallback.
    /// </summary>
    private List<DeviceBrand> aDeviceBrands;
    /// <summary>
    /// Display names offered in the manual combo and in the firmware list. The automatic scan and
    /// the re-read after writing accept a detected device only when its display text is in this
    /// list.
    /// </summary>
    private List<string> aDeviceCNames;
    /// <summary>
    /// Types searched by DeviceType_From_DeviceType; Unknown is not listed and is instead its
    /// result when nothing matches.
    /// </summary>
    private List<DeviceType> aDeviceTypes;

    /// <summary>
    /// Deadline in Timer.DateTimeNow() units for the automatic scan and for the re-read after
    /// writing; once it has passed, those states give up and go to DeviceSelection_Manual_Init.
    /// </summary>
    private long nEndDateTime_Automatic_Scan;
    private long nEndDateTime_Delay;
    /// <summary>
    /// Combo text captured at each key press; the matching TextUpdate handler writes it back, which
    /// undoes typed edits. These stay null until the first key press, so no restore happens before
    /// then.
    /// </summary>
    private string cSaved_DeviceCName_ComboBox_Text;
    private string cSaved_DeviceType_ComboBox_Text;
    private string cSaved_PortName_ComboBox_Text;
    
    /// <summary>
    /// Builds the controls, fills the type combo, sets the title, hides controls that only later
    /// states show, then fills aDeviceCNames. Filling loads an image and builds a Firmware for
    /// every brand/name pair, so the list reflects the resources and firmware available at startup.
    /// </summary>
    public LanviVex() {

      InitializeComponent();
      // The first Port created later receives this null as its predecessor.
      this.cPort = null;

      // Items are enum values, so the combo shows their ToString text; for Cable and Wireless this
      // equals the Text_DeviceType string that DeviceType_From_DeviceType compares against.
      this.DeviceType_ComboBox.Items.Add(DeviceType.Unknown);
      this.DeviceType_ComboBox.Items.Add(DeviceType.Cable);
      this.DeviceType_ComboBox.Items.Add(DeviceType.Wireless);

      String CurrentFirmwareVersion = "2017.10.1";

      this.Text = "FirmwareLoaderCalsaria." + CurrentFirmwareVersion;

      // PortSelection_Manual_Init shows what the first screen needs, so these start hidden.
      this.button_Back.Hide();
      this.PortName_ComboBox.Hide();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceType_ComboBox.Hide();

      this.aDeviceBrands = new List<DeviceBrand>();
      this.aDeviceBrands.Add(DeviceBrand.Calsaria);
      this.aDeviceBrands.Add(DeviceBrand.Basic);

      this.aDeviceTypes = new List<DeviceType>();
      this.aDeviceTypes.Add(DeviceType.Cable);
      this.aDeviceTypes.Add(DeviceType.Wireless);
      this.aDeviceTypes.Add(DeviceType.WirelessJapan);

      this.aDeviceCNames = new List<string>();

      // Brands form the outer loop, so all Calsaria names come before the Basic ones. A name is
      // kept only when both a picture and a firmware exist. The Contains check drops duplicate
      // display names.
      foreach (DeviceBrand eDeviceBrand in this.aDeviceBrands)
        foreach (DeviceName eDeviceName in this.aDeviceNames) {
          // The image is loaded only to test whether the resource exists and is disposed at once;
          // the null check below looks at the reference only and does not touch the disposed
          // bitmap.
          System.Drawing.Image oImage = this.Image_DeviceCName(eDeviceName, eDeviceBrand);
          if (oImage != null)
            oImage.Dispose();
          if ((oImage != null) && (this.Firmware_DeviceCName(eDeviceName, eDeviceBrand) != null) ) {
            string cDeviceCName = this.Text_DeviceCName(eDeviceName, eDeviceBrand);
	          if (!this.aDeviceCNames.Contains(cDeviceCName)) {
	            this.aDeviceCNames.Add(cDeviceCName);
	          }
	        }
	      }
    }

    /// <summary>
    /// Matches the UnhandledExceptionEventHandler signature; it calls Kill on whatever port cPort
    /// holds at that moment.
    /// </summary>
    public void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e) {
      this.cPort.Kill();
    }

	  private bool USBTryMyDeviceConnection() {
	    return true;
	  }

	  private void HideAllControls() {
	  }

    /// <summary>
    /// Formats a DateTime tick count (100 ns units). Negative values print as "-T" plus the time of
    /// day of their magnitude, values below the threshold as "+T" plus a time of day, larger values
    /// with the full date. Example: 600000000 ticks is one minute and gives "+T00:01:00.000";
    /// -600000000 gives "-T00:01:00.000".
    /// </summary>
    private string DateTimeTo_ISO8601_String(long nValue) {
        long   lValue;
        if (nValue < 0) {
          lValue = -nValue;
          return new DateTime(lValue).ToString("\\-\\THH\\:mm\\:ss\\.fff");    
        } else if (nValue>=624511296000000000) {
          return new DateTime(nValue).ToString("yyyyMMdd\\THH\\:mm\\:ss\\.fff");
        } else {
          return new DateTime(nValue).ToString("\\+\\THH\\:mm\\:ss\\.fff");
        }
    }

    /// <summary>
    /// Writes a double in plain decimal with nDigits digits after the point, truncated, not
    /// rounded. Example with 123.456 and 2: the first loop divides twice to get 1.23456 with
    /// nExponent 3, the value is scaled to about 123456000000000000, then 1, 2, 3 are emitted, a
    /// point once nExponent reaches 0, then 4 and 5, giving "123.45".
    /// </summary>
    private string nDoubleToSting(double nDouble, int nDigits) {

      System.Text.StringBuilder oStringBuilder = new System.Text.StringBuilder(30);

      if (nDouble < 0) {
        nDouble = -nDouble;
        oStringBuilder.Append('-');
      }

      // Divides by 10 until the value is at most 10, counting the steps plus one in nExponent;
      // 123.456 becomes 1.23456 with nExponent 3, and 0.5 keeps nExponent 1.
      int nExponent = 1;
      while (nDouble > 10) {
        nDouble /= 10;
        nExponent++;
      }

      // Keeps 17 decimal places of the scaled value as an integer; nDenom starts one place higher,
      // so the first digit read is a tens place that is 0 unless the value is exactly 10.
      Int64 nInt64 = (Int64)(nDouble * 1e17);
      Int64 nDenom = 1000000000000000000; // 10^18

      bool bHasLeadZeros = true;
      do {
        int nDigit = (int)(nInt64 / nDenom);
        if (nDigit > 0) {
          bHasLeadZeros = false;
        }
        // Leading zeros are skipped only while digits still stand before the point; once nExponent
        // is 0 or less every digit is written, which produces the "0" in "0.5".
        if (nExponent <= 0) {
          bHasLeadZeros = false;
        }
        if (!bHasLeadZeros) {
          oStringBuilder.Append(( char)(nDigit+48));
        }

        // The point is written right after the digit read while nExponent is 0, i.e. after the
        // last digit before it.
        if (nExponent == 0) {
          oStringBuilder.Append('.');
        }
        nInt64 %= nDenom;
        nDenom /= 10;
        nExponent--;
      } while (-nExponent <= nDigits);

      return oStringBuilder.ToString();
    }

  /// <summary>
  /// Returns the first five characters; a serial shorter than five makes Substring throw
  /// ArgumentOutOfRangeException, so callers depend on the device reporting at least five.
  /// </summary>
  private string Text_SerialNr(string cSerialNr) {
    return cSerialNr.Substring( 0, 5);
  }

  /// <summary>
  /// Of the listed types only WirelessJapan has a text that differs from its enum name; anything
  /// not listed prints "Unknown".
  /// </summary>
  private string Text_DeviceType(DeviceType eDeviceType) {
    switch (eDeviceType) {
    case DeviceType.Wireless:
      return "Wireless";
    case DeviceType.WirelessJapan:
      return "Wireless Japan";
    case DeviceType.Cable:
      return "Cable";
    default:
      return "Unknown";
    }
  }

	/// <summary>
	/// Maps a name/brand pair to the text shown in the UI, used as the picture's resource name and
	/// as the key of the reverse lookups. Unsupported brands of a known name give "??????"; names
	/// without a case give "Unknown". Different pairs can share a text, e.g. Legacy_BlueTC and
	/// BlueTC with Calsaria both give "BlueTC".
	/// </summary>
	private string Text_DeviceCName(DeviceName eDeviceName, DeviceBrand eDeviceBrand) {
	  switch (eDeviceName) {
    case DeviceName.Legacy_BlueLEVEL:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueLEVEL";
      default:
        return "??????";
	 	  }
    case DeviceName.Legacy_BlueLEVEL_BASIC:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueLEVEL Basic";
      default:
        return "??????";
	 	  }
    case DeviceName.Legacy_BlueLEVEL_JAPAN:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueLEVEL Japan";
      default:
        return "??????";
	 	  }
    case DeviceName.Legacy_BlueMETER:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueMETER";
      default:
        return "??????";
	 	  }
    case DeviceName.Legacy_BlueMETER_BASIC:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueMETER Basic";
      default:
        return "??????";
	 	  }
    case DeviceName.Legacy_BlueMETER_JAPAN:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueMETER Japan";
      default:
        return "??????";
	 	  }
    // BlueTC, BlueMETER and BlueLEVEL are the only names with Basic and Dallavel variants; the
    // constructor never asks for Dallavel texts because aDeviceBrands does not contain that brand.
    case DeviceName.BlueTC:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Basic:
	 		  return "BlueTC Basic";

	 	  case DeviceBrand.Calsaria:
	 		  return "BlueTC";

	 	  case DeviceBrand.Dallavel:
	 		  return "BlueTC Dallavel";
      default:
        return "??????";
	 	  }
    case DeviceName.Legacy_BlueTC:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueTC";
      default:
        return "??????";
	 	  }
      case DeviceName.BlueCLINO:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueCLINO";
      default:
        return "??????";
	 	  }
    case DeviceName.NivelSWISS_D:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "nivelSWISS-D";
      default:
        return "??????";
	 	  }
    case DeviceName.BlueMETER:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueMETER";

	 	  case DeviceBrand.Basic:
	 		  return "BlueMETER Basic";

	 	  case DeviceBrand.Dallavel:
	 		  return "BEVELmeter 2";
      default:
        return "??????";
	 	  }
    case DeviceName.BlueMETER_SIGMA:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueMETER SIGMA";
      default:
        return "??????";
	 	  }
    case DeviceName.BlueLEVEL_2D:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueLEVEL-2D";
      default:
        return "??????";
      }
    case DeviceName.BlueCUBE:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "calsariaCLINO-3D";
      default:
        return "??????";
	 	  }
    case DeviceName.BlueLEVEL:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "BlueLEVEL";

	 	  case DeviceBrand.Basic:
	 		  return "BlueLEVEL Basic";

	 	  case DeviceBrand.Dallavel:
	 		  return "BEVELtronic 2";
      default:
        return "??????";
	 	  }
    case DeviceName.MinilevelNT:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "Minilevel NT";
      default:
        return "??????";
	 	  }
    case DeviceName.ClinoHLS:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "Clinotronic PLUS";
      default:
        return "??????";
	 	  }
    case DeviceName.ClinoPlus:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "Clinotronic_";
      default:
        return "??????";
	 	  }
    case DeviceName.Levelmeter2000:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "LEVELMETER 2000";
      default:
        return "??????";
	 	  }
    case DeviceName.Clino2000:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "CLINO 2000";
      default:
        return "??????";
	 	  }
    case DeviceName.Zeromatic21:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "ZEROMATIC 2/1";
      default:
        return "??????";
	 	  }
    case DeviceName.Zeromatic22:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "ZEROMATIC 2/2";
      default:
        return "??????";
	 	  }
    case DeviceName.ZeroPlus:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "Zerotronic";
      default:
        return "??????";
	 	  }
    case DeviceName.MultiTC:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "MultiTC";
      default:
        return "??????";
	 	  }
    case DeviceName.ZeroHLS32:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "ZeroHLS32";
      default:
        return "??????";
	 	  }
    case DeviceName.calsariaCUBE:
	 	  switch (eDeviceBrand) {
	 	  case DeviceBrand.Calsaria:
	 		  return "calsariaCUBE";
      default:
        return "??????";
	 	  }
	  // This also covers DeviceName.Unknown, the first entry of aDeviceNames, so the text
	  // "Unknown" maps back to DeviceName.Unknown.
	  default:
      return "Unknown";
	 	}
	}

  /// <summary>
  /// Instruction shown after a manual selection. Only the name decides the text: blue-cable devices
  /// split into battery and power instructions, resistor-cable devices get their own, and names
  /// without a case, such as MinilevelNT and ZeroPlus, fall back to "select device".
  /// </summary>
  private string TextInfo_DeviceCName(DeviceName eDeviceName, DeviceBrand eDeviceBrand) {
	  switch (eDeviceName) {
    case DeviceName.Legacy_BlueLEVEL_BASIC:
    case DeviceName.Legacy_BlueLEVEL_JAPAN:
    case DeviceName.Legacy_BlueLEVEL:
      return "connect blue cable and enter battery";

    case DeviceName.Legacy_BlueMETER_BASIC:
    case DeviceName.Legacy_BlueMETER_JAPAN:
    case DeviceName.Legacy_BlueMETER:
      return "connect blue cable and power";

    case DeviceName.Legacy_BlueTC:
      return "connect blue cable and power";

    case DeviceName.BlueCLINO:
      return "connect blue cable and enter battery";
    case DeviceName.BlueLEVEL:
      return "connect blue cable and enter battery";
    case DeviceName.BlueTC:
      return "connect blue cable and power";
    case DeviceName.BlueMETER:
      return "connect blue cable and power";
    case DeviceName.BlueCUBE:
      return "connect blue cable and enter battery";
    case DeviceName.NivelSWISS_D:
      return "connect blue cable and enter battery";
    case DeviceName.BlueMETER_SIGMA:
      return "connect blue cable and power";
    case DeviceName.BlueLEVEL_2D:
      return "connect blue cable and power";
    case DeviceName.ClinoHLS:
      return "connect resistor cable and power";
    case DeviceName.ZeroHLS32:
      return "connect resistor cable and power";
    case DeviceName.Zeromatic21:
      return "connect resistor cable and power";
    case DeviceName.Zeromatic22:
      return "connect resistor cable and power";
    case DeviceName.calsariaCUBE:
      return "connect resistor cable and power";
    default:
      return "select device";
    }
	}

  /// <summary>
  /// Walks aDeviceNames in order, trying each brand, and returns the name of the first pair whose
  /// text equals cDeviceCName (case-sensitive compare). Example: "BlueLEVEL Basic" has no Calsaria
  /// match under BlueLEVEL but matches Basic, giving DeviceName.BlueLEVEL. No match, including an
  /// empty string, gives DeviceName.Unknown.
  /// </summary>
  private DeviceName DeviceName_From_DeviceCName(string cDeviceCName) {
    foreach (DeviceName eDeviceName in this.aDeviceNames) {
      foreach (DeviceBrand eDeviceBrand in this.aDeviceBrands) {
	      if (String.Compare(cDeviceCName, this.Text_DeviceCName(eDeviceName, eDeviceBrand)) == 0) {
	        return eDeviceName;
	      }
	    }
    }
    return DeviceName.Unknown;
  }

  /// <summary>
  /// Same search as DeviceName_From_DeviceCName but returns the brand. Since Unknown with Calsaria
  /// produces "Unknown", that text yields DeviceBrand.Calsaria; only unmatched text yields
  /// DeviceBrand.Unknown.
  /// </summary>
  private DeviceBrand DeviceBrand_From_DeviceCName(string cDeviceCName) {
    foreach (DeviceName eDeviceName in this.aDeviceNames) {
      foreach (DeviceBrand eDeviceBrand in this.aDeviceBrands) {
	      if (String.Compare(cDeviceCName, this.Text_DeviceCName(eDeviceName, eDeviceBrand)) == 0) {
	        return eDeviceBrand;
	      }
	    }
    }
    return DeviceBrand.Unknown;
  }

	/// <summary>
	/// Reverse of Text_DeviceType over aDeviceTypes; text such as "Unknown" or an empty combo finds
	/// no match and returns DeviceType.Unknown.
	/// </summary>
	private DeviceType DeviceType_From_DeviceType(string cDeviceType) {
    foreach (DeviceType eDeviceType in this.aDeviceTypes) {
      if (String.Compare(cDeviceType, this.Text_DeviceType(eDeviceType)) == 0) {
        return eDeviceType;
      }
    }
    return DeviceType.Unknown;
	}

	/// <summary>
	/// The resource name is the namespace of LanviVex, plus the display name with '/' replaced by
	/// '_', plus ".png". Example: "ZEROMATIC 2/1" becomes "LanviVex.ZEROMATIC 2_1.png". Returns
	/// null when no such resource is embedded, which also keeps that name out of aDeviceCNames.
	/// </summary>
	private System.Drawing.Image Image_DeviceCName(DeviceName eDeviceName, DeviceBrand eDeviceBrand) {
    String cDeviceCName = this.Text_DeviceCName( eDeviceName, eDeviceBrand);
    Assembly assembly = Assembly.GetExecutingAssembly();
    Stream oStream = assembly.GetManifestResourceStream(typeof(LanviVex), cDeviceCName.Replace('/','_') + ".png");
    if (oStream != null) {
      // Switching the picture box to stretch happens on every successful lookup, including the
      // constructor's existence checks.
      DeviceCName_PictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
      // The caller owns the bitmap: the constructor disposes it, and the picture-box callers
      // dispose the previous image before assigning a new one.
      return new Bitmap(oStream);
    }
	  return null;
	}

  /// <summary>
  /// Builds a throwaway Device holding only the name and brand and constructs a Firmware for it; a
  /// build number of 0 is taken as no firmware for that pair and becomes null, which the
  /// constructor and ListInformation test for.
  /// </summary>
  private Firmware Firmware_DeviceCName(DeviceName eDeviceName, DeviceBrand eDeviceBrand) {
    Device cDevice = new Device();
    cDevice.eDeviceName = eDeviceName;
    cDevice.eDeviceBrand = eDeviceBrand;
    Firmware cFirmware = new Firmware(cDevice);
    if (cFirmware.nBuildNumber == 0) {
      return null;
    } else {
      return cFirmware;
    }
  }

  /// <summary>
  /// Precondition: cDevice is set. MultiTC accepts any text. Otherwise the text must be exactly one
  /// uppercase A–Z letter followed by four digits: "A1234" passes, while "a1234", "A12-4" and
  /// "A123" fail. Text still holding a '-' placeholder from Validate_DeviceSerialNr_TextBox
  /// therefore never passes.
  /// </summary>
  private bool DeviceSerialNr_TextBox_Valid() {
    if (cDevice.eDeviceName == DeviceName.MultiTC) {
      return true;
    }
    if (this.DeviceSerialNr_TextBox.Text.Length != 5) {
      return false;
    }
    if ((this.DeviceSerialNr_TextBox.Text[0] >= 'A') && (this.DeviceSerialNr_TextBox.Text[0] <= 'Z') &&
        (this.DeviceSerialNr_TextBox.Text[1] >= '0') && (this.DeviceSerialNr_TextBox.Text[1] <= '9') &&
        (this.DeviceSerialNr_TextBox.Text[2] >= '0') && (this.DeviceSerialNr_TextBox.Text[2] <= '9') &&
        (this.DeviceSerialNr_TextBox.Text[3] >= '0') && (this.DeviceSerialNr_TextBox.Text[3] <= '9') &&
        (this.DeviceSerialNr_TextBox.Text[4] >= '0') && (this.DeviceSerialNr_TextBox.Text[4] <= '9')) {
      return true;
    } else {
      return false;
    }
  }

  /// <summary>
  /// Normalizes the serial box to five characters while typing, but only in the states listed.
  /// Typing acts like overwrite: with "A1234" and the caret after A, typing 9 gives "A91234" with
  /// caret 2, and removing index 2 leaves "A9234". Typing past the end trims back to five and puts
  /// the caret at 5. Short text is padded with '-'.
  /// </summary>
  private void Validate_DeviceSerialNr_TextBox() {
    switch (this.eLoaderState) {
    case LoaderState.SerialNumberChange_ManualEntering_Init:
    case LoaderState.SerialNumberChange_ManualEntering_Pending:
    case LoaderState.FirmwareUpgrade_NotNeeded_Pending:
      
      int nSelectionStart = this.DeviceSerialNr_TextBox.SelectionStart;

      StringBuilder cStringBuilder = new StringBuilder( this.DeviceSerialNr_TextBox.Text);
      if (cStringBuilder.Length > 5) {
         if (nSelectionStart <= 5) {
           cStringBuilder = cStringBuilder.Remove(nSelectionStart, 1);
         } else {
           cStringBuilder = cStringBuilder.Remove(5, cStringBuilder.Length - 5);
           nSelectionStart = 5;
         }
      }
      while (cStringBuilder.Length < 5) {
        cStringBuilder.Append("-");
      }
      // Position 0 must be A–Z and positions 1–4 digits, mirroring DeviceSerialNr_TextBox_Valid;
      // e.g. "a12x" is padded to "a12x-" and then becomes "-12--".
      if ((cStringBuilder[0] < 'A') || cStringBuilder[0] > 'Z') {
        cStringBuilder[0] = '-';
      }
      if ((cStringBuilder[1] < '0') || cStringBuilder[1] > '9') {
        cStringBuilder[1] = '-';
      }
      if ((cStringBuilder[2] < '0') || cStringBuilder[2] > '9') {
        cStringBuilder[2] = '-';
      }
      if ((cStringBuilder[3] < '0') || cStringBuilder[3] > '9') {
        cStringBuilder[3] = '-';
      }
      if ((cStringBuilder[4] < '0') || cStringBuilder[4] > '9') {
        cStringBuilder[4] = '-';
      }
      // Assigning Text raises TextChanged and re-enters this method; the second pass finds five
      // characters already in the right classes and produces the same string. Setting Text also
      // moves the caret, so the saved position is put back afterwards.
      this.DeviceSerialNr_TextBox.Text = cStringBuilder.ToString();
      this.DeviceSerialNr_TextBox.SelectionStart = nSelectionStart;
      break;
    }
  }

  /// <summary>
  /// Timer.Interval must be at least 1, so a request for 0 becomes 1 ms and means run the next
  /// state as soon as possible. The Windows Forms Timer is periodic, so this mainly picks the tick
  /// rate, which stays in effect until the next call.
  /// </summary>
  private void EnableTimerEventAfter(int nMilleseconds) {
    if (nMilleseconds == 0) {
      nMilleseconds = 1;
    }
    this.timer1.Interval = nMilleseconds;
    this.timer1.Enabled = true;
  }

  private void DisableTimerEvent() {
    this.timer1.Enabled = false;
  }

  /// <summary>
  /// Returns the system's serial port names sorted by PortNameComparer, e.g. COM1, COM3, COM10;
  /// callers test membership with Contains.
  /// </summary>
  public List<String> ListedPorts() {

    List<String> oList;
    String[] cPortNames = System.IO.Ports.SerialPort.GetPortNames();
    if (cPortNames != null) {
      oList = new List<String>(cPortNames.GetLength(0));
      for (int i = 0; i < cPortNames.GetLength(0); i++) {
        oList.Add(cPortNames[i]);
      }
      oList.Sort(new PortNameComparer());
    } else {
      oList = null;
    }
    return oList;
  }

  /// <summary>
  /// Fills Info_ListView with one row per name in aDeviceCNames, showing its firmware build number
  /// and ordered by that number's text.
  /// </summary>
  private void ListInformation() {

    this.Info_ListView.View = View.Details;
    this.Info_ListView.LabelEdit = true;
    this.Info_ListView.AllowColumnReorder = true;
    this.Info_ListView.CheckBoxes = true;
    this.Info_ListView.FullRowSelect = true;
    this.Info_ListView.GridLines = true;
    this.Info_ListView.Sorting = SortOrder.None;
    
    this.Info_ListView.Columns.Clear();
    this.Info_ListView.Columns.Add("Checked", -2, HorizontalAlignment.Left);
    this.Info_ListView.Columns.Add("Version", -2, HorizontalAlignment.Left);
    this.Info_ListView.Columns.Add("Name", -2, HorizontalAlignment.Left);
    // The zero width hides the first column, which only carries the empty item text and its
    // checkbox.
    this.Info_ListView.Columns[0].Width = 0;
    this.Info_ListView.Columns[1].Width = 100;
    this.Info_ListView.Columns[2].Width = 325;
    this.Info_ListView.Items.Clear();
    List<String> aVersions = new List<String>();
    foreach (String cDeviceCName in this.aDeviceCNames) {
      DeviceName eDeviceName = this.DeviceName_From_DeviceCName(cDeviceCName);
      DeviceBrand eDeviceBrand = this.DeviceBrand_From_DeviceCName(cDeviceCName);
      Firmware cFirmware = this.Firmware_DeviceCName(eDeviceName, eDeviceBrand);
      String cVersion;
      cVersion = "";
      if (cFirmware != null) {
          cVersion = cFirmware.nBuildNumber.ToString();
      }

      // Insertion sort keyed on the version string: a new row goes before the first existing
      // version that compares greater, so equal versions keep aDeviceCNames order. The comparison
      // is textual, so build numbers of equal length come out numerically, while "1000" would sort
      // before "999".
      int nInsertAt = 0;
      for (; nInsertAt < aVersions.Count; nInsertAt++) {
        if (String.Compare(cVersion, aVersions[nInsertAt]) < 0) {
  	      break;
        }
      }
      aVersions.Insert(nInsertAt, cVersion);

      ListViewItem listItem = new ListViewItem("", 0);
      listItem.SubItems.Add(cVersion);
      listItem.SubItems.Add(cDeviceCName);
      this.Info_ListView.Items.Insert(nInsertAt, listItem);
    }
    this.Info_ListView.Show();
  }

  /// <summary>
  /// Draws centered text straight onto the progress bar. The control does not keep such drawing and
  /// loses it when it repaints, which is why callers draw again after each Value change or tick.
  /// Example: a 472-pixel bar and 200-pixel-wide text put the text at x = 236 - 100 = 136.
  /// </summary>
  private void Write_UpgradeProgress_ProgressBar_Text(String cText) {
    Graphics oGraphics = this.UpgradeProgress_ProgressBar.CreateGraphics();
    oGraphics.DrawString(cText, this.UpgradeProgress_TextBox.Font, Brushes.Black, new PointF(this.UpgradeProgress_ProgressBar.Width / 2 - (oGraphics.MeasureString(cText, this.UpgradeProgress_TextBox.Font).Width / 2.0F), this.UpgradeProgress_ProgressBar.Height / 2 - (oGraphics.MeasureString(cText, this.UpgradeProgress_TextBox.Font).Height / 2.0F)));
    oGraphics.Dispose();
  }

  /// <summary>
  /// Advances the wizard one step per tick: runs the work for eLoaderState and usually sets the
  /// next state and tick interval. Slow steps are split into an _Init tick that updates the screen
  /// and later ticks that talk to the device, so the new text is painted first. Device probes are
  /// started with Execute and a *_Start state, then polled with Execute(ExecState.Status) on later
  /// ticks until they report Done or Error.
  /// </summary>
  private void timer1_Tick(object sender , EventArgs e) {

    // Diagnostic text boxes show the current state names on every tick.
    this.textBox_LoaderState.Text = this.eLoaderState.ToString();

    if (this.cDevice != null) {
	    this.textBox_ExecState.Text = this.cDevice.eExecState.ToString();
    }

    switch (this.eLoaderState) {
    // First tick after start-up goes to port selection.
    case LoaderState.Idle:
      this.eLoaderState = LoaderState.PortSelection_Manual_Init;
      this.EnableTimerEventAfter(10);
      break;

    // Info screen: hides the device controls and lists the available firmware. Next reads "Search
    // Device" when the typed port exists, else "Select Port"; button_Next_Click sends an unknown
    // port back to port selection either way.
    case LoaderState.DisplayInformation_Init:
      if (this.ListedPorts().Contains(this.PortName_ComboBox.Text)) {
	      this.button_Next.Text = "Search Device";
      } else {
	      this.button_Next.Text = "Select Port";
	      this.button_Next.Enabled = true;
      }
      this.button_Back.Hide();
      this.button_Next.Show();
      this.button_Quit.Show();
      this.PortName_Label.Hide();
      this.PortName_ComboBox.Hide();
      this.PortName_TextBox.Hide();
      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "Available Firmware Versions";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();
      this.DeviceSerialNr_Label.Hide();
      this.DeviceSerialNr_TextBox.Hide();
      this.DeviceCName_Label.Hide();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Hide();
      this.DeviceCName_PictureBox.Hide();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
	    this.ListInformation();
      this.eLoaderState = LoaderState.DisplayInformation_Pending;
      this.EnableTimerEventAfter(10);
      break;

    // Waits here until button_Next_Click changes the state.
    case LoaderState.DisplayInformation_Pending:
      this.EnableTimerEventAfter(10);
      break;

    // Port selection screen. The combo is refilled on every entry, so adapters plugged in since
    // the last visit appear.
    case LoaderState.PortSelection_Manual_Init:
      this.button_Next.Text = "Search Device";
      this.Info_ListView.Hide();
      this.button_Back.Text = "Info";
      this.button_Back.Show();
      this.button_Next.Show();
      this.button_Quit.Show();
      this.PortName_Label.Show();
      this.PortName_ComboBox.Show();
      this.PortName_TextBox.Hide();
      this.PortName_ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
      this.DeviceSerialNr_Label.Hide();
      this.DeviceSerialNr_TextBox.Hide();
      this.DeviceCName_Label.Hide();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Hide();
      this.DeviceCName_PictureBox.Hide();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
      this.LoaderFirmware_Label.Hide();
      this.LoaderFirmware_TextBox.Hide();
      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "select serial port";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Instruction;
      this.UpgradeProgress_TextBox.Show();
      this.PortName_ComboBox.Items.Clear();
      foreach (String cPortName in this.ListedPorts()) {
        this.PortName_ComboBox.Items.Add(cPortName);
      }

      this.PortName_ComboBox.Focus();
      this.eLoaderState = LoaderState.PortSelection_Manual_Pending;

      this.EnableTimerEventAfter(10);
      break;

    // Polled every 10 ms so Next is enabled only while the combo text names a port that currently
    // exists; unplugging the adapter disables it again.
    case LoaderState.PortSelection_Manual_Pending:
      if (this.ListedPorts().Contains(this.PortName_ComboBox.Text)) {
	      this.button_Next.Enabled = true;
      } else {
	      this.button_Next.Enabled = false;
      }
      this.EnableTimerEventAfter(10);
      break;

    // Same screen as PortSelection_Manual_Init but reached after cPort.Open failed, with the error
    // color; it continues in the same pending state.
    case LoaderState.PortSelection_ManualError_Init:
      this.button_Next.Text = "Search Device";
      this.Info_ListView.Hide();
      this.button_Back.Text = "Info";
      this.button_Back.Show();
      this.button_Next.Show();
      this.button_Quit.Show();
      this.PortName_Label.Show();
      this.PortName_ComboBox.Show();
      this.PortName_TextBox.Hide();
      this.PortName_ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
      this.DeviceSerialNr_Label.Hide();
      this.DeviceSerialNr_TextBox.Hide();
      this.DeviceCName_Label.Hide();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Hide();
      this.DeviceCName_PictureBox.Hide();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
      this.LoaderFirmware_Label.Hide();
      this.LoaderFirmware_TextBox.Hide();
      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "select an other serial port";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_ERROR;
      this.UpgradeProgress_TextBox.Show();
      this.PortName_ComboBox.Items.Clear();
      foreach (String cPortName in this.ListedPorts()) {
        this.PortName_ComboBox.Items.Add(cPortName);
      }
      this.PortName_ComboBox.Focus();
      this.eLoaderState = LoaderState.PortSelection_Manual_Pending;

      this.EnableTimerEventAfter(10);
      break;

    // Starts automatic detection: clears the screen and sets the deadline shared by both probes.
    case LoaderState.DeviceSelection_Automatic_Init:
      this.PortName_Label.Hide();
      this.PortName_ComboBox.Hide();
      this.PortName_TextBox.Hide();
      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "searching device ...";
      this.UpgradeProgress_TextBox.Select(0,0);
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();
      this.Info_ListView.Hide();
      this.button_Next.Text = "Select Device";
      this.button_Back.Text = "Back";
      this.button_Back.Show();
      this.button_Next.Show();
      this.button_Quit.Show();
      this.DeviceSerialNr_Label.Hide();
      this.DeviceSerialNr_TextBox.Hide();
      this.DeviceCName_Label.Hide();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Hide();
      this.DeviceCName_PictureBox.Hide();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
      this.LoaderFirmware_Label.Hide();
      this.LoaderFirmware_TextBox.Hide();

      this.nEndDateTime_Automatic_Scan = Timer.DateTimeNow() + 200000000; // 20 seconds
      this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init;

      this.EnableTimerEventAfter(10);
      break;

    // Build-number probe: a fresh Port at 9600 and a new Device, then the read is started; its
    // result is checked in the pending state.
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init:
      this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
      this.cDevice = new Device( this.cPort);
      this.cDevice.Execute(ExecState.ReadBuildNumber_Start);
      this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Pending;
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Pending:
      long nNow = Timer.DateTimeNow();

      // Past the deadline the scan stops and the user picks the device by hand.
      if (nNow > this.nEndDateTime_Automatic_Scan) {
	      this.eLoaderState = LoaderState.DeviceSelection_Manual_Init;
        this.EnableTimerEventAfter(0);
        break;
      }

      switch (this.cDevice.Execute(ExecState.Status)) {
      case ExecState.ReadBuildNumber_Done:

        // A reply counts only if its name/brand text is offered in aDeviceCNames; any other reply
        // goes on to the legacy probe.
        if (this.aDeviceCNames.Contains(this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand))) {

            // Known device: the link moves to 57600 and the serial, name, picture, type and both
            // build numbers are shown. cFirmware is built here from the detected device, so the
            // comparison below and any later upgrade use it.
            this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate57600);
            this.cDevice.cPort = this.cPort;

            this.DeviceFirmware_Label.Show();
            this.DeviceFirmware_TextBox.Text = this.cDevice.nBuildNumber.ToString();
            this.DeviceFirmware_TextBox.Show();
            this.LoaderFirmware_Label.Show();
            this.cFirmware = new Firmware(this.cDevice);

            this.LoaderFirmware_TextBox.Text = this.cFirmware.nBuildNumber.ToString();
            this.LoaderFirmware_TextBox.Show();

            this.DeviceSerialNr_Label.Show();
            this.DeviceSerialNr_TextBox.Text = this.Text_SerialNr(this.cDevice.cDeviceSerialNr);
            this.DeviceSerialNr_TextBox.ReadOnly = true;
            this.DeviceSerialNr_TextBox.BackColor = ColorTranslator.FromWin32(0xC0FFFF);
            this.DeviceSerialNr_TextBox.Show();

            this.DeviceCName_Label.Show();
            this.DeviceCName_TextBox.Text = this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
            this.DeviceCName_ComboBox.Hide();
            this.DeviceCName_TextBox.Show();
            if (this.DeviceCName_PictureBox.Image != null)
              this.DeviceCName_PictureBox.Image.Dispose();
            this.DeviceCName_PictureBox.Image = this.Image_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
            this.DeviceCName_PictureBox.Show();

            this.DeviceType_Label.Show();
            this.DeviceType_TextBox.Text = this.Text_DeviceType(this.cDevice.eDeviceType);
            this.DeviceType_ComboBox.Hide();
            this.DeviceType_TextBox.Show();

	          // A serial starting with '-' is treated as not set: the link drops back to 9600 and
	          // the user enters one. Otherwise equal build numbers lead to the up-to-date screen
	          // and different ones to the upgrade offer.
	          if (this.cDevice.cDeviceSerialNr[0] == '-') {
              this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
              this.cDevice.cPort = this.cPort;
	            this.eLoaderState = LoaderState.SerialNumberChange_ManualEntering_Init;
              this.EnableTimerEventAfter(0);
	          } else if (this.cDevice.nBuildNumber == this.cFirmware.nBuildNumber) {

        	  this.UpgradeProgress_ProgressBar.Hide();
	          this.UpgradeProgress_TextBox.Text = "device firmware is up-to-date";
	          this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
	          this.UpgradeProgress_TextBox.Show();

            this.eLoaderState = LoaderState.FirmwareUpgrade_NotNeeded_Init;
            this.EnableTimerEventAfter(0);
	    
	        } else {

        	  this.UpgradeProgress_ProgressBar.Hide();
	          this.UpgradeProgress_TextBox.Text = "device firmware is out-of-date";
	          this.UpgradeProgress_TextBox.BackColor = this.Color_Info_ERROR;
	          this.UpgradeProgress_TextBox.Show();

  	        this.eLoaderState = LoaderState.DeviceSelection_Done_Init;
            this.EnableTimerEventAfter(0);
	        }

        } else {
	        this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Init;
          this.EnableTimerEventAfter(0);
        }
	      break;
      // A failed read also moves to the legacy probe, so the two probes alternate until one gives
      // a usable answer or the deadline passes.
      case ExecState.ReadBuildNumber_Error:
	      this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Init;
        this.EnableTimerEventAfter(0);
	      break;
      // Probe still running: poll again on the next 1 ms tick.
      default:
        this.EnableTimerEventAfter(0);
        break;
      }
      break;
    // Legacy serial-number probe at 9600 with a new Device, polled in the next state.
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Init:
      this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
      this.cDevice = new Device( this.cPort);
      this.cDevice.Execute(ExecState.ReadLegacyDeviceSerialNr_Start);
      this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Pending;
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Pending:

      nNow = Timer.DateTimeNow();
      if (nNow > this.nEndDateTime_Automatic_Scan) {
	      this.eLoaderState = LoaderState.DeviceSelection_Manual_Init;
        this.EnableTimerEventAfter(0);
        break;
      }

      switch (this.cDevice.Execute(ExecState.Status)) {
      case ExecState.ReadLegacyDeviceSerialNr_Done:

	      // Only ZeroPlus, MinilevelNT and ClinoPlus found by this probe go straight to serial
	      // entry, keeping the 9600 link; any other name restarts the build-number probe.
	      switch (this.cDevice.eDeviceName) {
        case DeviceName.ZeroPlus:
        case DeviceName.MinilevelNT:
        case DeviceName.ClinoPlus:
          this.eLoaderState = LoaderState.SerialNumberChange_ManualEntering_Init;
          this.EnableTimerEventAfter(0);
          break;
        default:
	        this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init;
          this.EnableTimerEventAfter(0);
	        break;
	      }
	      break;
      case ExecState.ReadLegacyDeviceSerialNr_Error:
	      this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init;
        this.EnableTimerEventAfter(0);
	      break;
      default:
        this.EnableTimerEventAfter(0);
        break;
      }
      break;

    // Firmware already matches; Next offers "Upgrade anyway" and Back returns to port selection.
    case LoaderState.FirmwareUpgrade_NotNeeded_Init:
      this.button_Back.Text = "Back";
      this.button_Back.Show();
      this.button_Next.Text = "Upgrade anyway";
      this.button_Next.Show();
      this.eLoaderState = LoaderState.FirmwareUpgrade_NotNeeded_Pending;
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.FirmwareUpgrade_NotNeeded_Pending:
      this.EnableTimerEventAfter(10);
      break;

    // Upgrade offer: Next starts FirmwareUpgrade_WritingInProgress_Init.
    case LoaderState.DeviceSelection_Done_Init:
      this.button_Back.Text = "Back";
      this.button_Back.Show();
      this.button_Next.Text = "Upgrade";
      this.UpgradeProgress_ProgressBar.Hide();
      this.eLoaderState = LoaderState.DeviceSelection_Done_Pending;
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.DeviceSelection_Done_Pending:
      this.EnableTimerEventAfter(10);
      break;

    // Prepares block writing: tells the user to power the device, starts at nLoaderBlocks64 and
    // sets the bar range so its Value tracks the current block. The instruction text stays visible
    // until the first block is written.
    case LoaderState.FirmwareUpgrade_WritingInProgress_Init:
      this.button_Next.Text = "Abort Upgrade";

	    switch (this.cDevice.eDeviceName) {
	    case DeviceName.Clino2000:
	    case DeviceName.Levelmeter2000:
        this.UpgradeProgress_TextBox.Text = "switch device on";
	      break;
	    default:
        this.UpgradeProgress_TextBox.Text = "switch device off and on";
	      break;
	    }
      this.UpgradeProgress_TextBox.BackColor = this.Color_Instruction;
      this.UpgradeProgress_TextBox.Show();

      this.cFirmware.nCurrentBlock = this.cFirmware.nLoaderBlocks64;
      this.UpgradeProgress_ProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
      this.UpgradeProgress_ProgressBar.Minimum = this.cFirmware.nLoaderBlocks64;
      this.UpgradeProgress_ProgressBar.Maximum = this.cFirmware.nTotalBlocks64;
      this.UpgradeProgress_ProgressBar.Value = this.cFirmware.nLoaderBlocks64;
      // Clears any fallback count left over from an earlier attempt.
      this.baudRateLock = -1;
      
      // 2000-series firmware is written at 9600; every other type starts at 57600.
      switch (this.cFirmware.eFirmwareType) {
      case FirmwareType.Levelmeter2000:
      case FirmwareType.Clino2000:
        this.cPort.SetBaudRate(LoaderBaudrate9600);
        break;
      default:
        this.cPort.SetBaudRate(LoaderBaudrate57600);
        break;
      }

      this.eLoaderState = LoaderState.FirmwareUpgrade_WritingInProgress_Pending;
	    this.EnableTimerEventAfter(0);

      break;

    // Writes one block per tick. On success the block counter advances by a step that depends on
    // the firmware type (8, 4, 2 or 1). On failure it stays put, so the same block is tried again
    // next tick; only success or a Next or Back click leaves this loop.
    case LoaderState.FirmwareUpgrade_WritingInProgress_Pending:

      this.textBox_ExecState.Text = "Loading Block (" + this.cFirmware.nCurrentBlock.ToString() + ")";

      if (this.cDevice.Loader_WriteBlock64ToProg( this.cFirmware, this.cFirmware.nCurrentBlock)) {
        // The first successful block swaps the instruction text for the progress bar.
        if (this.cFirmware.nCurrentBlock == this.cFirmware.nLoaderBlocks64) {
          // prepare to write to device
          this.UpgradeProgress_TextBox.Hide();
          this.UpgradeProgress_ProgressBar.Show();
        }
        switch (this.cFirmware.eFirmwareType) {
        case FirmwareType.calsariaCUBE:
        case FirmwareType.BlueCLINO:
        case FirmwareType.BlueMETER_SIGMA:
        case FirmwareType.BlueCUBE:
        case FirmwareType.NivelSWISS_D:
        case FirmwareType.BlueLEVEL_2D:
        case FirmwareType.MultiTC:
          // For the fast types, success on block 0 switches to 230400 and arms the fallback
          // counter with 3; success on any later block clears it. Example: block 0 succeeds and
          // the rate goes to 230400; three failures on block 8 count 3→2→1→0, the port returns to
          // 57600 and block 8 is tried again there.
          if (this.cFirmware.nCurrentBlock == 0) {
            this.baudRateLock = 3;
            this.cPort.SetBaudRate(LoaderBaudrate230400);
          } else {
            this.baudRateLock = -1;
          }
	        this.cFirmware.nCurrentBlock = this.cFirmware.nCurrentBlock + 8;
          break;
        case FirmwareType.Levelmeter2000:
        case FirmwareType.Clino2000:
          this.cFirmware.nCurrentBlock = this.cFirmware.nCurrentBlock + 4;
          break;
        case FirmwareType.ZeroHLS32:
	        this.cFirmware.nCurrentBlock = this.cFirmware.nCurrentBlock + 2;
          break;
        default:
	        this.cFirmware.nCurrentBlock++;
          break;
        }
        // Value must stay between the bar's Minimum and Maximum, so the block steps need to land
        // exactly on nTotalBlocks64; ProgressBar throws when Value exceeds Maximum.
        this.UpgradeProgress_ProgressBar.Value = this.cFirmware.nCurrentBlock;
        this.Write_UpgradeProgress_ProgressBar_Text("upgrading device ...    DO NOT POWER OFF ");
      } else {
  	    if (this.baudRateLock > 0) {
          this.baudRateLock--;
        }
        // The counter reaches 0 only after being armed with 3; resetting it to -1 stops further
        // counting until the next switch to 230400.
        if (this.baudRateLock == 0) {
          // calsariaCUBE firmware stays at 230400 even when the failure count runs out.
          switch (this.cFirmware.eFirmwareType) {
          case FirmwareType.calsariaCUBE:
            break;
          default:
            this.cPort.SetBaudRate(LoaderBaudrate57600);
            break;
          }
          this.baudRateLock = -1;
        }
	    }

      // All blocks written: the upgrade is finished on the device, a pause follows, and
      // RestartAfterWriting_Init checks the result.
      if (this.cFirmware.nCurrentBlock < this.cFirmware.nTotalBlocks64) {
	      this.EnableTimerEventAfter(0);
	    } else {
	      this.cDevice.Loader_UpgradeProg(this.cFirmware);
	      eLoaderState = LoaderState.FirmwareUpgrade_RestartAfterWriting_Init;
        long nDelay = 20000000; // 2 second delay
        // The empty loop spins on the UI thread until Timer.DelayExpiredSince reports the delay
        // has passed, so the form handles no events during it.
        long nLastTimeStamp = Timer.DateTimeNow();
        do {
        } while (!Timer.DelayExpiredSince( nDelay, nLastTimeStamp));

	      this.EnableTimerEventAfter(0);
	    }
      break;

    // 2000-series devices are not read back: they get a fresh Port and Device and go straight to
    // the success screen. Other devices get a longer window in which the build number is read
    // again.
    case LoaderState.FirmwareUpgrade_RestartAfterWriting_Init:

	    switch (this.cFirmware.eFirmwareType) {
	    case FirmwareType.Levelmeter2000:
	    case FirmwareType.Clino2000:
        this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
        this.cDevice = new Device(this.cPort);
          this.nEndDateTime_Delay = Timer.DateTimeNow() + 100000000000;
	      this.eLoaderState = LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Init;
	      break;

      default:
        this.nEndDateTime_Automatic_Scan = Timer.DateTimeNow() + 1200000000; // 2 minutes
        this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
        this.cDevice = new Device( this.cPort);
        this.cDevice.Execute(ExecState.ReadBuildNumber_Start);
	      this.eLoaderState = LoaderState.FirmwareUpgrade_RestartAfterWriting_Pending;
	      break;
	    }
      this.EnableTimerEventAfter(10);
      break;

    // Re-read after writing, with the same deadline rule as the scan. A recognised device with a
    // matching build number counts as success, one without a serial goes to serial entry, and a
    // mismatch goes back to the upgrade offer. Unrecognised replies and errors restart the read
    // until the deadline.
    case LoaderState.FirmwareUpgrade_RestartAfterWriting_Pending:
      nNow = Timer.DateTimeNow();
      if (nNow > this.nEndDateTime_Automatic_Scan) {
	      this.eLoaderState = LoaderState.DeviceSelection_Manual_Init;
        this.EnableTimerEventAfter(0);
        break;
      }

      // Redrawn each tick because drawing on the bar does not persist.
      this.Write_UpgradeProgress_ProgressBar_Text("upgrading device ...    DO NOT POWER OFF ");
      switch (this.cDevice.Execute(ExecState.Status)) {
      case ExecState.ReadBuildNumber_Done:
        if (this.aDeviceCNames.Contains(this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand))) {

	        this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate57600);
	        this.cDevice.cPort = this.cPort;

	        this.DeviceFirmware_Label.Show();
	        this.DeviceFirmware_TextBox.Text = this.cDevice.nBuildNumber.ToString();
	        this.DeviceFirmware_TextBox.Show();
	        this.LoaderFirmware_Label.Show();

	        this.cFirmware = new Firmware(this.cDevice);
	        this.LoaderFirmware_TextBox.Text = this.cFirmware.nBuildNumber.ToString();
	        this.LoaderFirmware_TextBox.Show();

	        this.DeviceSerialNr_Label.Show();
	        this.DeviceSerialNr_TextBox.Text = this.Text_SerialNr(this.cDevice.cDeviceSerialNr);
          this.DeviceSerialNr_TextBox.ReadOnly = true;
          this.DeviceSerialNr_TextBox.BackColor = ColorTranslator.FromWin32(0xC0FFFF);
	        this.DeviceSerialNr_TextBox.Show();

	        this.DeviceCName_Label.Show();
	        this.DeviceCName_TextBox.Text = this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
	        this.DeviceCName_ComboBox.Hide();
	        this.DeviceCName_TextBox.Show();
	        if (this.DeviceCName_PictureBox.Image != null)
	          this.DeviceCName_PictureBox.Image.Dispose();
	        this.DeviceCName_PictureBox.Image = this.Image_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
	        this.DeviceCName_PictureBox.Show();

	        this.DeviceType_Label.Show();
	        this.DeviceType_TextBox.Text = this.Text_DeviceType(this.cDevice.eDeviceType);
	        this.DeviceType_ComboBox.Hide();
	        this.DeviceType_TextBox.Show();

	        if (this.cDevice.cDeviceSerialNr[0] == '-') {
	          this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
	          this.cDevice.cPort = this.cPort;
            this.eLoaderState = LoaderState.SerialNumberChange_ManualEntering_Init;
            this.EnableTimerEventAfter(0);
	        } else if (this.cDevice.nBuildNumber == this.cFirmware.nBuildNumber) {
	          this.eLoaderState = LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Init;
            this.EnableTimerEventAfter(0);
	        } else {
    	      this.UpgradeProgress_ProgressBar.Hide();
    	      this.UpgradeProgress_TextBox.Text = "device firmware is out-of-date";
    	      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_ERROR;
    	      this.UpgradeProgress_TextBox.Show();
  	        this.eLoaderState = LoaderState.DeviceSelection_Done_Init;
            this.EnableTimerEventAfter(0);
	        }

	      } else {
          this.cDevice.Execute(ExecState.ReadBuildNumber_Start);
          this.EnableTimerEventAfter(0);
	      }
	      break;
      case ExecState.ReadBuildNumber_Error:
        this.cDevice.Execute(ExecState.ReadBuildNumber_Start);
        this.EnableTimerEventAfter(0);
	      break;
      default:
        this.EnableTimerEventAfter(0);
        break;
      }
      break;

    // Copies the firmware build number into cDevice, since the 2000-series path never reads it
    // back, and offers the next device.
    case LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Init:
      this.cDevice.nBuildNumber = this.cFirmware.nBuildNumber;
      this.DeviceFirmware_TextBox.Text = this.cDevice.nBuildNumber.ToString();

      this.button_Next.Text = "Search Next Device";
      this.button_Next.Show();

      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "upgrade completed successfully";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();

      this.eLoaderState = LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Pending;
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Pending:
      this.EnableTimerEventAfter(10);
      break;

    // An abort returns to the upgrade offer so the user can retry.
    case LoaderState.FirmwareUpgrade_WritingAborted_Init:
      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "upgrade aborted";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_ERROR;
      this.UpgradeProgress_TextBox.Show();
      this.eLoaderState = LoaderState.DeviceSelection_Done_Init;
      this.EnableTimerEventAfter(10);
      break;

    // Serial entry: makes the serial box editable with a white background and shows only the name
    // and picture. Calling Validate here turns the device's current serial into the five-character
    // form, so a serial starting with '-' keeps that dash.
    case LoaderState.SerialNumberChange_ManualEntering_Init:
      this.DeviceSerialNr_Label.Show();
      this.DeviceSerialNr_TextBox.Text = this.Text_SerialNr(this.cDevice.cDeviceSerialNr);
      this.Validate_DeviceSerialNr_TextBox();
      this.DeviceSerialNr_TextBox.ReadOnly = false;
      this.DeviceSerialNr_TextBox.BackColor = ColorTranslator.FromWin32(0xFFFFFF);
      this.DeviceSerialNr_TextBox.Show();
      this.DeviceCName_Label.Show();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Text = this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
      this.DeviceCName_TextBox.Show();
      if (this.DeviceCName_PictureBox.Image != null)
        this.DeviceCName_PictureBox.Image.Dispose();
      this.DeviceCName_PictureBox.Image = this.Image_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
      this.DeviceCName_PictureBox.Show();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
      this.LoaderFirmware_Label.Hide();
      this.LoaderFirmware_TextBox.Hide();
      this.UpgradeProgress_TextBox.Text = "device found";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();
      
      this.DeviceSerialNr_TextBox.Focus();
      this.eLoaderState = LoaderState.SerialNumberChange_ManualEntering_Pending;
      this.EnableTimerEventAfter(10);
      break;

    // Recomputed every tick: Next is enabled only when the typed serial is valid and differs from
    // the first five characters stored on the device.
    case LoaderState.SerialNumberChange_ManualEntering_Pending:
      if (this.DeviceSerialNr_TextBox_Valid()) {
	      if (String.Compare(this.cDevice.cDeviceSerialNr.Substring(0, 5), this.DeviceSerialNr_TextBox.Text) == 0) {
	        this.UpgradeProgress_TextBox.Text = "SerialNr is on device";
	        this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
	        this.button_Next.Text = "Write SerialNr";
	        this.button_Next.Enabled = false;
	        this.button_Next.Show();
      	} else {
	        this.UpgradeProgress_TextBox.Text = "SerialNr to be written";
	        this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
	        this.button_Next.Text = "Write SerialNr";
	        this.button_Next.Enabled = true;
	        this.button_Next.Show();
      	}
      } else {
	      this.UpgradeProgress_TextBox.Text = "enter SerialNr of device";
	      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_ERROR;
	      this.button_Next.Text = "Write SerialNr";
	      this.button_Next.Enabled = false;
	      this.button_Next.Show();
      }
      this.EnableTimerEventAfter(10);
      break;

    // Shows the writing message and locks the box; the write itself happens on the next tick, so
    // this text is painted first.
    case LoaderState.SerialNumberChange_WritingToDevice_Init:
      this.button_Back.Hide();
      this.button_Next.Hide();
      this.UpgradeProgress_TextBox.Text = "writing SerialNr to device ..";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();
      this.DeviceSerialNr_TextBox.ReadOnly = true;
      this.DeviceSerialNr_TextBox.BackColor = ColorTranslator.FromWin32(0xC0FFFF);

      this.eLoaderState = LoaderState.SerialNumberChange_WritingToDevice_Pending;
      this.EnableTimerEventAfter(10);
      break;

    // The result of WriteSerialNr picks the success or failure screen; both offer searching the
    // next device.
    case LoaderState.SerialNumberChange_WritingToDevice_Pending:
      if (this.cDevice.WriteSerialNr(this.DeviceSerialNr_TextBox.Text)) {
  	    this.eLoaderState = LoaderState.SerialNumberChange_Successful_Init;
      } else {
          this.eLoaderState = LoaderState.SerialNumberChange_Failed_Init;
      }
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.SerialNumberChange_Successful_Init:
      this.button_Back.Show();
      this.button_Next.Text = "Search Next Device";
      this.button_Next.Show();
      this.UpgradeProgress_TextBox.Text = "SerialNr changed successfully";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();
      this.DeviceSerialNr_TextBox.ReadOnly = true;
      this.DeviceSerialNr_TextBox.BackColor = ColorTranslator.FromWin32(0xC0FFFF);

      this.eLoaderState = LoaderState.SerialNumberChange_Successful_Pending;
      this.EnableTimerEventAfter(10);
      break;

    case LoaderState.SerialNumberChange_Failed_Init:
      this.button_Back.Show();
      this.button_Next.Text = "Search Next Device";
      this.button_Next.Show();
      this.UpgradeProgress_TextBox.Text = "SerialNr change failed";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_ERROR;
      this.UpgradeProgress_TextBox.Show();
      this.DeviceSerialNr_TextBox.ReadOnly = true;
      this.DeviceSerialNr_TextBox.BackColor = ColorTranslator.FromWin32(0xC0FFFF);

      this.eLoaderState = LoaderState.SerialNumberChange_Failed_Pending;
      this.EnableTimerEventAfter(10);
      break;

    // Manual selection, reached when the scan gave up or Next was pressed during it. Next stays
    // disabled until DeviceCName_ComboBox_SelectedIndexChanged sets the device and builds
    // cFirmware.
    case LoaderState.DeviceSelection_Manual_Init:
      this.button_Back.Text = "Back";
      this.button_Back.Show();
      this.button_Next.Text = "Upgrade Device";
      this.button_Next.Enabled = false;
      this.button_Next.Show();

      // A new Device at 57600 replaces any probe result; the combo handler fills in its name and
      // brand.
      this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate57600);
      this.cDevice = new Device(this.cPort);
      this.DeviceSerialNr_Label.Hide();
      this.DeviceSerialNr_TextBox.Hide();
      this.DeviceCName_Label.Show();
      this.DeviceCName_ComboBox.Text = "";
      this.DeviceCName_ComboBox.Items.Clear();
      foreach (String cDeviceCName in this.aDeviceCNames) {
        this.DeviceCName_ComboBox.Items.Add(cDeviceCName);
      }
      this.DeviceCName_ComboBox.Show();
      this.DeviceCName_TextBox.Hide();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
      this.LoaderFirmware_Label.Hide();
      this.LoaderFirmware_TextBox.Hide();
      
      this.UpgradeProgress_TextBox.Text = "select device";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Instruction;
      this.UpgradeProgress_TextBox.Show();

      this.DeviceCName_ComboBox.Focus();
      this.eLoaderState = LoaderState.DeviceSelection_Manual_Pending;
      this.EnableTimerEventAfter(10);
      break;
    
    case LoaderState.DeviceSelection_Manual_Pending:
      this.EnableTimerEventAfter(10);
      break;


    // Configuration write: moves the current device's link to 9600 and does the writing on the
    // next tick.
    case LoaderState.ConfigurationChange_WritingInProgress_Init:
      this.button_Back.Hide();
	    this.button_Next.Hide();
      this.UpgradeProgress_TextBox.Text = "writing configuration to device ..";
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();

      this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
      this.cDevice.cPort = this.cPort;

	    this.eLoaderState = LoaderState.ConfigurationChange_WritingInProgress_Pending;
      this.EnableTimerEventAfter(10);

	    break;

    // Compares the type combo, name combo and serial box with what cDevice holds and writes only
    // what differs: type, then brand, then serial. A serial change writes the serial; otherwise a
    // name or type change calls SetDefaultValuesAndExecuteHardwareReset; either leads to the
    // restart state. With no change detection starts again. The link returns to 57600 afterwards.
    case LoaderState.ConfigurationChange_WritingInProgress_Pending:

      bool bSerialNrChanged;
	    bool bDeviceTypeChanged;
	    bool bDeviceNameChanged;

	    // device types
      
      bDeviceTypeChanged = (String.Compare(this.Text_DeviceType(this.cDevice.eDeviceType), this.DeviceType_ComboBox.Text) != 0);
      // Cable clears both radio flags; the two wireless types set a radio power level and enable
      // the radio, differing only in that level. The type text box then shows the written type.
      if (bDeviceTypeChanged) {
        DeviceType eDeviceType = this.DeviceType_From_DeviceType(this.DeviceType_ComboBox.Text);
	      switch (eDeviceType) {
        case DeviceType.Cable:
          this.cDevice.WriteHasRadio(false);
          this.cDevice.WriteRadioEnable(false);
          this.cDevice.eDeviceType = eDeviceType;
          this.DeviceType_TextBox.Text = this.Text_DeviceType(this.cDevice.eDeviceType);
          break;
        case DeviceType.Wireless:
	        this.cDevice.WriteRadioOutputPowerLevel(0x14);
          this.cDevice.WriteHasRadio(true);
          this.cDevice.WriteRadioEnable(true);
          this.cDevice.eDeviceType = eDeviceType;
          this.DeviceType_TextBox.Text = this.Text_DeviceType(this.cDevice.eDeviceType);
          break;
        case DeviceType.WirelessJapan:
	        this.cDevice.WriteRadioOutputPowerLevel(0x13);
          this.cDevice.WriteHasRadio(true);
          this.cDevice.WriteRadioEnable(true);
          this.cDevice.eDeviceType = eDeviceType;
          this.DeviceType_TextBox.Text = this.Text_DeviceType(this.cDevice.eDeviceType);
          break;
        }
      }
	    // device brand

      bDeviceNameChanged = (String.Compare(this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand), this.DeviceCName_ComboBox.Text) != 0);
      // The brand comes from DeviceBrand_From_DeviceCName, so an unmatched name text gives
      // Unknown, which no case handles and which writes nothing.
      if (bDeviceNameChanged) {
        DeviceBrand eDeviceBrand = this.DeviceBrand_From_DeviceCName(this.DeviceCName_ComboBox.Text);
	      switch (eDeviceBrand) {
          case DeviceBrand.Calsaria:
          case DeviceBrand.Basic:
	        case DeviceBrand.Dallavel:
	          this.cDevice.WriteDeviceBrand(eDeviceBrand);
	          this.cDevice.eDeviceBrand = eDeviceBrand;
            this.DeviceCName_TextBox.Text = this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
	          break;
	      }
      }
	    // device serial nr

      bSerialNrChanged = (String.Compare(this.cDevice.cDeviceSerialNr.Substring(0, 5), this.DeviceSerialNr_TextBox.Text) != 0);
      
      if (bSerialNrChanged) {
        this.cDevice.WriteSerialNr(this.DeviceSerialNr_TextBox.Text);
        this.eLoaderState = LoaderState.ConfigurationChange_RestartAfterWriting_Init;
      } else if (bDeviceNameChanged || bDeviceTypeChanged) {
        this.cDevice.SetDefaultValuesAndExecuteHardwareReset();
        this.eLoaderState = LoaderState.ConfigurationChange_RestartAfterWriting_Init;
      } else {
        this.eLoaderState = LoaderState.DeviceSelection_Automatic_Init;
      }
      this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate57600);
      this.cDevice.cPort = this.cPort;

      this.EnableTimerEventAfter(10);
      break;

    // Like DeviceSelection_Automatic_Init, but with a longer deadline because the device is
    // restarting.
    case LoaderState.ConfigurationChange_RestartAfterWriting_Init:
      this.PortName_Label.Hide();
      this.PortName_ComboBox.Hide();
      this.PortName_TextBox.Hide();
      this.UpgradeProgress_ProgressBar.Hide();
      this.UpgradeProgress_TextBox.Text = "restarting device ...";
      this.UpgradeProgress_TextBox.Select(0,0);
      this.UpgradeProgress_TextBox.BackColor = this.Color_Info_OK;
      this.UpgradeProgress_TextBox.Show();
      this.Info_ListView.Hide();
      this.button_Next.Text = "Select Device";
      this.button_Back.Text = "Back";
      this.button_Back.Show();
      this.button_Next.Show();
      this.button_Quit.Show();
      this.DeviceSerialNr_Label.Hide();
      this.DeviceSerialNr_TextBox.Hide();
      this.DeviceCName_Label.Hide();
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Hide();
      this.DeviceCName_PictureBox.Hide();
      this.DeviceType_Label.Hide();
      this.DeviceType_ComboBox.Hide();
      this.DeviceType_TextBox.Hide();
      this.DeviceFirmware_Label.Hide();
      this.DeviceFirmware_TextBox.Hide();
      this.LoaderFirmware_Label.Hide();
      this.LoaderFirmware_TextBox.Hide();
      this.nEndDateTime_Automatic_Scan = Timer.DateTimeNow() + 1200000000; // 2 minutes
      this.eLoaderState = LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init;

      this.EnableTimerEventAfter(10);
      break;
  	}    
  }

  /// <summary>
  /// Closes the form and ends the message loop; the quit button and the other menu item do the
  /// same.
  /// </summary>
  private void menuItem_Exit_Click(object sender, System.EventArgs e) {
    this.Close();
    System.Windows.Forms.Application.Exit();
  }

  private void menuItem18_Click(object sender, System.EventArgs e) {
    this.Close();
    System.Windows.Forms.Application.Exit();
  }

  private void button_Port_Exit_Click(object sender, System.EventArgs e) {
    this.Close();
    System.Windows.Forms.Application.Exit();
  }

  /// <summary>
  /// Mostly only changes eLoaderState; the running timer applies the change on its next tick.
  /// States not listed ignore the click.
  /// </summary>
  private void button_Next_Click(object sender, System.EventArgs e) {
	  this.textBox_LoaderState.Text = eLoaderState.ToString();
	  switch (eLoaderState) {
    case LoaderState.PortSelection_Manual_Pending:
    case LoaderState.DisplayInformation_Pending:
	    // The port is opened here at 9600, so a port that cannot be opened leads to the error
	    // screen instead of starting detection.
	    if (this.ListedPorts().Contains(this.PortName_ComboBox.Text)) {
        this.cPort = new Port(this.cPort, this.PortName_ComboBox.Text, LoaderBaudrate9600);
        if (this.cPort.Open()) {
	        eLoaderState = LoaderState.DeviceSelection_Automatic_Init;
	      } else {
	        eLoaderState = LoaderState.PortSelection_ManualError_Init;
  	    }
	    } else {
  	    eLoaderState = LoaderState.PortSelection_Manual_Init;
	    }
	    break;

    // Next during automatic detection skips straight to manual selection.
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init:
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Pending:
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Init:
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Pending:
      eLoaderState = LoaderState.DeviceSelection_Manual_Init;
      break;

    // Manual choice confirmed: writing starts with the cFirmware built by the combo handler.
    case LoaderState.DeviceSelection_Manual_Pending:
      this.DeviceCName_ComboBox.Hide();
      this.DeviceCName_TextBox.Show();
      eLoaderState = LoaderState.FirmwareUpgrade_WritingInProgress_Init;
      break;

    case LoaderState.DeviceSelection_Done_Pending:
	    eLoaderState = LoaderState.FirmwareUpgrade_WritingInProgress_Init;
      EnableTimerEventAfter(0);
      break;

    // Next during writing or during the read-back aborts; the abort screen leads back to the
    // upgrade offer.
    case LoaderState.FirmwareUpgrade_WritingInProgress_Pending:
	    eLoaderState = LoaderState.FirmwareUpgrade_WritingAborted_Init;
	    break;

    case LoaderState.FirmwareUpgrade_NotNeeded_Pending:
      this.eLoaderState = LoaderState.FirmwareUpgrade_WritingInProgress_Init;
      break;

    case LoaderState.FirmwareUpgrade_RestartAfterWriting_Pending:
	    this.eLoaderState = LoaderState.FirmwareUpgrade_WritingAborted_Init;
	    break;

    case LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Pending:
	    this.eLoaderState = LoaderState.DeviceSelection_Automatic_Init;
      break;

    case LoaderState.SerialNumberChange_ManualEntering_Pending:
	    this.eLoaderState = LoaderState.SerialNumberChange_WritingToDevice_Init;
	    break;

    case LoaderState.SerialNumberChange_Successful_Pending:
	    this.eLoaderState = LoaderState.DeviceSelection_Automatic_Init;
	    break;

    case LoaderState.SerialNumberChange_Failed_Pending:
	    this.eLoaderState = LoaderState.DeviceSelection_Automatic_Init;
	    break;
	  }  
  }

  /// <summary>
  /// Back returns to port selection from most waiting states; from port selection it shows the
  /// firmware info screen. Other states ignore it.
  /// </summary>
  private void button_Back_Click(object sender, System.EventArgs e) {
	  this.textBox_LoaderState.Text = eLoaderState.ToString();
	  switch (eLoaderState) {
    case LoaderState.PortSelection_Manual_Pending:
	    eLoaderState = LoaderState.DisplayInformation_Init;
	    break;

    case LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Init:
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForUpgradeDevice_Pending:
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Init:
    case LoaderState.DeviceSelection_Automatic_Pending_ScanForMinilevel_Pending:
    case LoaderState.DeviceSelection_Manual_Pending:
    case LoaderState.DeviceSelection_Done_Init:
    case LoaderState.DeviceSelection_Done_Pending:
    case LoaderState.FirmwareUpgrade_NotNeeded_Pending:
    case LoaderState.FirmwareUpgrade_WritingInProgress_Pending:
    case LoaderState.FirmwareUpgrade_RestartAfterWritingSuccessful_Pending:
    case LoaderState.SerialNumberChange_ManualEntering_Pending:
    case LoaderState.SerialNumberChange_Successful_Pending:
    case LoaderState.SerialNumberChange_Failed_Pending:
	    this.eLoaderState = LoaderState.PortSelection_Manual_Init;
      break;
    }  		  
  }

  private void button_Quit_Click(object sender, System.EventArgs e) {
    this.Close();
    System.Windows.Forms.Application.Exit();
  }
  /// <summary>
  /// In manual selection, picking a name sets cDevice's name and brand from the display text, shows
  /// the picture and instruction, builds cFirmware for that device and enables Next. In
  /// FirmwareUpgrade_NotNeeded_Pending only the picture changes.
  /// </summary>
  private void DeviceCName_ComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
      	switch (eLoaderState) {
      	case LoaderState.DeviceSelection_Manual_Pending:
          cDevice.eDeviceName = DeviceName_From_DeviceCName(this.DeviceCName_ComboBox.Text);
          cDevice.eDeviceBrand = DeviceBrand_From_DeviceCName(this.DeviceCName_ComboBox.Text);
          if (this.DeviceCName_PictureBox.Image != null)
            this.DeviceCName_PictureBox.Image.Dispose();
          this.DeviceCName_PictureBox.Image = this.Image_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
          this.DeviceCName_PictureBox.Show();
          this.DeviceCName_TextBox.Text = this.Text_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);

          this.UpgradeProgress_TextBox.Text = this.TextInfo_DeviceCName(this.cDevice.eDeviceName, this.cDevice.eDeviceBrand);
          this.UpgradeProgress_TextBox.BackColor = this.Color_Instruction;
          this.UpgradeProgress_TextBox.Show();

          // cFirmware must follow the name and brand just set, since
          // FirmwareUpgrade_WritingInProgress_Init uses it without rebuilding.
          this.cFirmware = new Firmware(this.cDevice);
          this.LoaderFirmware_TextBox.Text = this.cFirmware.nBuildNumber.ToString();
          this.LoaderFirmware_TextBox.Show();
          this.LoaderFirmware_Label.Show();
          this.button_Next.Text = "Upgrade Device";
          this.button_Next.Enabled = true;
          this.button_Next.Show();
          break;

      	case LoaderState.FirmwareUpgrade_NotNeeded_Pending:
          DeviceName eDeviceName = DeviceName_From_DeviceCName(this.DeviceCName_ComboBox.Text);
          DeviceBrand eDeviceBrand = DeviceBrand_From_DeviceCName(this.DeviceCName_ComboBox.Text);
          DeviceType eDeviceType = this.DeviceType_From_DeviceType(this.DeviceType_ComboBox.Text);

          if (this.DeviceCName_PictureBox.Image != null)
            this.DeviceCName_PictureBox.Image.Dispose();
          this.DeviceCName_PictureBox.Image = this.Image_DeviceCName(eDeviceName, eDeviceBrand);
          this.DeviceCName_PictureBox.Show();
          break;
    }
  }

  private void DeviceType_ComboBox_SelectedIndexChanged(object sender, System.EventArgs e) {
      	switch (eLoaderState) {
      	case LoaderState.FirmwareUpgrade_NotNeeded_Pending:
        DeviceName eDeviceName = DeviceName_From_DeviceCName(this.DeviceCName_ComboBox.Text);
        DeviceBrand eDeviceBrand = DeviceBrand_From_DeviceCName(this.DeviceCName_ComboBox.Text);
        DeviceType eDeviceType = this.DeviceType_From_DeviceType(this.DeviceType_ComboBox.Text);
        break;
	    }
  }

  private void DeviceSerialNr_TextBox_TextChanged(object sender, System.EventArgs e) {
    this.Validate_DeviceSerialNr_TextBox();
  }

  private void LanviVex_Load(object sender, System.EventArgs e) {
    
  }

  /// <summary>
  /// TextUpdate fires after the user types into the box; restoring the text saved by the preceding
  /// KeyPress undoes the edit, so only picks from the list change the value.
  /// </summary>
  private void DeviceCName_ComboBox_TextUpdate(object sender, System.EventArgs e) {
    if (this.cSaved_DeviceCName_ComboBox_Text != null) {
      this.DeviceCName_ComboBox.Text = this.cSaved_DeviceCName_ComboBox_Text;
    }
  }

  /// <summary>
  /// KeyPress fires before the key changes the text, so this captures the text as it was.
  /// </summary>
  private void DeviceCName_ComboBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
    this.cSaved_DeviceCName_ComboBox_Text = this.DeviceCName_ComboBox.Text;
  }

  private void DeviceType_ComboBox_TextUpdate(object sender, System.EventArgs e) {
    if (this.cSaved_DeviceType_ComboBox_Text != null) {
      this.DeviceType_ComboBox.Text = this.cSaved_DeviceType_ComboBox_Text;
    }
  }

  private void DeviceType_ComboBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
    this.cSaved_DeviceType_ComboBox_Text = this.DeviceType_ComboBox.Text;
  }

  /// <summary>
  /// Same pattern for the port combo: typing is undone, so a port has to be picked from the list.
  /// </summary>
  private void PortName_ComboBox_TextUpdate(object sender, System.EventArgs e) {
    if (this.cSaved_PortName_ComboBox_Text != null) {
      this.PortName_ComboBox.Text = this.cSaved_PortName_ComboBox_Text;
    }
  }

  private void PortName_ComboBox_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
    this.cSaved_PortName_ComboBox_Text = this.PortName_ComboBox.Text;
  }

  private void button_Next_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
  }
  #region Windows Form Designer generated code

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.MainMenu mainMenu1;
    /// <summary>
    /// Enabled in InitializeComponent, so ticking starts with the form; EnableTimerEventAfter sets
    /// its interval from then on.
    /// </summary>
    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.ProgressBar UpgradeProgress_ProgressBar;
    private System.Windows.Forms.ComboBox DeviceCName_ComboBox;
    private System.Windows.Forms.Label DeviceCName_Label;
    private System.Windows.Forms.Label LoaderFirmware_Label;
    private System.Windows.Forms.ComboBox DeviceType_ComboBox;
    private System.Windows.Forms.TextBox textBox_LoaderState;
    private System.Windows.Forms.Label DeviceType_Label;
    private System.Windows.Forms.Label DeviceFirmware_Label;
    private System.Windows.Forms.Label PortName_Label;
    private System.Windows.Forms.Button button_Next;
    private System.Windows.Forms.Button button_Back;
    private System.Windows.Forms.Button button_Quit;
    private System.Windows.Forms.TextBox PortName_TextBox;
    private System.Windows.Forms.TextBox DeviceCName_TextBox;
    private System.Windows.Forms.TextBox DeviceType_TextBox;
    private System.Windows.Forms.TextBox DeviceFirmware_TextBox;
    private System.Windows.Forms.TextBox LoaderFirmware_TextBox;
    private System.Windows.Forms.Label DeviceSerialNr_Label;
    private System.Windows.Forms.TextBox DeviceSerialNr_TextBox;
    private System.Windows.Forms.TextBox UpgradeProgress_TextBox;
    private System.Windows.Forms.TextBox textBox_ExecState;
    private System.Windows.Forms.PictureBox DeviceCName_PictureBox;
    private System.Windows.Forms.ListView Info_ListView;
    public System.Windows.Forms.ComboBox PortName_ComboBox;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
        if( disposing ) {
            if (components != null) 
                components.Dispose();
        }
        base.Dispose( disposing );
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LanviVex));
      this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
      this.timer1 = new System.Windows.Forms.Timer(this.components);
      this.PortName_Label = new System.Windows.Forms.Label();
      this.PortName_ComboBox = new System.Windows.Forms.ComboBox();
      this.PortName_TextBox = new System.Windows.Forms.TextBox();
      this.UpgradeProgress_ProgressBar = new System.Windows.Forms.ProgressBar();
      this.DeviceCName_ComboBox = new System.Windows.Forms.ComboBox();
      this.DeviceCName_Label = new System.Windows.Forms.Label();
      this.LoaderFirmware_Label = new System.Windows.Forms.Label();
      this.DeviceType_ComboBox = new System.Windows.Forms.ComboBox();
      this.textBox_LoaderState = new System.Windows.Forms.TextBox();
      this.DeviceType_Label = new System.Windows.Forms.Label();
      this.DeviceFirmware_Label = new System.Windows.Forms.Label();
      this.button_Quit = new System.Windows.Forms.Button();
      this.button_Back = new System.Windows.Forms.Button();
      this.button_Next = new System.Windows.Forms.Button();
      this.DeviceCName_TextBox = new System.Windows.Forms.TextBox();
      this.DeviceType_TextBox = new System.Windows.Forms.TextBox();
      this.DeviceFirmware_TextBox = new System.Windows.Forms.TextBox();
      this.LoaderFirmware_TextBox = new System.Windows.Forms.TextBox();
      this.DeviceSerialNr_Label = new System.Windows.Forms.Label();
      this.DeviceSerialNr_TextBox = new System.Windows.Forms.TextBox();
      this.UpgradeProgress_TextBox = new System.Windows.Forms.TextBox();
      this.textBox_ExecState = new System.Windows.Forms.TextBox();
      this.DeviceCName_PictureBox = new System.Windows.Forms.PictureBox();
      this.Info_ListView = new System.Windows.Forms.ListView();
      ((System.ComponentModel.ISupportInitialize)(this.DeviceCName_PictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // timer1
      // 
      this.timer1.Enabled = true;
      this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
      // 
      // PortName_Label
      // 
      this.PortName_Label.AutoSize = true;
      this.PortName_Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.PortName_Label.Location = new System.Drawing.Point(25, 34);
      this.PortName_Label.Name = "PortName_Label";
      this.PortName_Label.Size = new System.Drawing.Size(112, 25);
      this.PortName_Label.TabIndex = 1;
      this.PortName_Label.Text = "Serial Port";
      // 
      // PortName_ComboBox
      // 
      this.PortName_ComboBox.BackColor = System.Drawing.SystemColors.Window;
      this.PortName_ComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.PortName_ComboBox.ForeColor = System.Drawing.SystemColors.WindowText;
      this.PortName_ComboBox.FormattingEnabled = true;
      this.PortName_ComboBox.Location = new System.Drawing.Point(391, 29);
      this.PortName_ComboBox.Name = "PortName_ComboBox";
      this.PortName_ComboBox.Size = new System.Drawing.Size(111, 33);
      this.PortName_ComboBox.TabIndex = 0;
      this.PortName_ComboBox.TextUpdate += new System.EventHandler(this.PortName_ComboBox_TextUpdate);
      this.PortName_ComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.PortName_ComboBox_KeyPress);
      // 
      // PortName_TextBox
      // 
      this.PortName_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.PortName_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.PortName_TextBox.Location = new System.Drawing.Point(391, 31);
      this.PortName_TextBox.Name = "PortName_TextBox";
      this.PortName_TextBox.ReadOnly = true;
      this.PortName_TextBox.Size = new System.Drawing.Size(111, 31);
      this.PortName_TextBox.TabIndex = 39;
      // 
      // UpgradeProgress_ProgressBar
      // 
      this.UpgradeProgress_ProgressBar.BackColor = System.Drawing.Color.Gold;
      this.UpgradeProgress_ProgressBar.ForeColor = System.Drawing.Color.LightSeaGreen;
      this.UpgradeProgress_ProgressBar.Location = new System.Drawing.Point(30, 280);
      this.UpgradeProgress_ProgressBar.Name = "UpgradeProgress_ProgressBar";
      this.UpgradeProgress_ProgressBar.Size = new System.Drawing.Size(472, 31);
      this.UpgradeProgress_ProgressBar.TabIndex = 35;
      // 
      // DeviceCName_ComboBox
      // 
      this.DeviceCName_ComboBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceCName_ComboBox.FormattingEnabled = true;
      this.DeviceCName_ComboBox.Location = new System.Drawing.Point(260, 76);
      this.DeviceCName_ComboBox.Name = "DeviceCName_ComboBox";
      this.DeviceCName_ComboBox.Size = new System.Drawing.Size(242, 33);
      this.DeviceCName_ComboBox.TabIndex = 23;
      this.DeviceCName_ComboBox.SelectedIndexChanged += new System.EventHandler(this.DeviceCName_ComboBox_SelectedIndexChanged);
      this.DeviceCName_ComboBox.TextUpdate += new System.EventHandler(this.DeviceCName_ComboBox_TextUpdate);
      this.DeviceCName_ComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DeviceCName_ComboBox_KeyPress);
      // 
      // DeviceCName_Label
      // 
      this.DeviceCName_Label.AutoSize = true;
      this.DeviceCName_Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceCName_Label.Location = new System.Drawing.Point(24, 79);
      this.DeviceCName_Label.Name = "DeviceCName_Label";
      this.DeviceCName_Label.Size = new System.Drawing.Size(68, 25);
      this.DeviceCName_Label.TabIndex = 24;
      this.DeviceCName_Label.Text = "Name";
      // 
      // LoaderFirmware_Label
      // 
      this.LoaderFirmware_Label.AutoSize = true;
      this.LoaderFirmware_Label.Location = new System.Drawing.Point(25, 227);
      this.LoaderFirmware_Label.Name = "LoaderFirmware_Label";
      this.LoaderFirmware_Label.Size = new System.Drawing.Size(197, 25);
      this.LoaderFirmware_Label.TabIndex = 34;
      this.LoaderFirmware_Label.Text = "Upgrade to Version";
      // 
      // DeviceType_ComboBox
      // 
      this.DeviceType_ComboBox.FormattingEnabled = true;
      this.DeviceType_ComboBox.Location = new System.Drawing.Point(260, 126);
      this.DeviceType_ComboBox.Name = "DeviceType_ComboBox";
      this.DeviceType_ComboBox.Size = new System.Drawing.Size(242, 33);
      this.DeviceType_ComboBox.TabIndex = 27;
      this.DeviceType_ComboBox.SelectedIndexChanged += new System.EventHandler(this.DeviceType_ComboBox_SelectedIndexChanged);
      this.DeviceType_ComboBox.TextUpdate += new System.EventHandler(this.DeviceType_ComboBox_TextUpdate);
      this.DeviceType_ComboBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.DeviceType_ComboBox_KeyPress);
      // 
      // textBox_LoaderState
      // 
      this.textBox_LoaderState.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.textBox_LoaderState.Location = new System.Drawing.Point(26, 436);
      this.textBox_LoaderState.Name = "textBox_LoaderState";
      this.textBox_LoaderState.Size = new System.Drawing.Size(449, 22);
      this.textBox_LoaderState.TabIndex = 32;
      // 
      // DeviceType_Label
      // 
      this.DeviceType_Label.AutoSize = true;
      this.DeviceType_Label.Location = new System.Drawing.Point(24, 129);
      this.DeviceType_Label.Name = "DeviceType_Label";
      this.DeviceType_Label.Size = new System.Drawing.Size(60, 25);
      this.DeviceType_Label.TabIndex = 28;
      this.DeviceType_Label.Text = "Type";
      // 
      // DeviceFirmware_Label
      // 
      this.DeviceFirmware_Label.AutoSize = true;
      this.DeviceFirmware_Label.Location = new System.Drawing.Point(24, 181);
      this.DeviceFirmware_Label.Name = "DeviceFirmware_Label";
      this.DeviceFirmware_Label.Size = new System.Drawing.Size(195, 25);
      this.DeviceFirmware_Label.TabIndex = 30;
      this.DeviceFirmware_Label.Text = "Firmware in Device";
      // 
      // button_Quit
      // 
      this.button_Quit.Location = new System.Drawing.Point(26, 347);
      this.button_Quit.Name = "button_Quit";
      this.button_Quit.Size = new System.Drawing.Size(100, 40);
      this.button_Quit.TabIndex = 36;
      this.button_Quit.Text = "Quit";
      this.button_Quit.UseVisualStyleBackColor = true;
      this.button_Quit.Click += new System.EventHandler(this.button_Quit_Click);
      // 
      // button_Back
      // 
      this.button_Back.Location = new System.Drawing.Point(146, 347);
      this.button_Back.Name = "button_Back";
      this.button_Back.Size = new System.Drawing.Size(100, 40);
      this.button_Back.TabIndex = 37;
      this.button_Back.Text = "Back";
      this.button_Back.UseVisualStyleBackColor = true;
      this.button_Back.Click += new System.EventHandler(this.button_Back_Click);
      // 
      // button_Next
      // 
      this.button_Next.BackColor = System.Drawing.SystemColors.Control;
      this.button_Next.ForeColor = System.Drawing.SystemColors.ControlText;
      this.button_Next.Location = new System.Drawing.Point(260, 347);
      this.button_Next.Name = "button_Next";
      this.button_Next.Size = new System.Drawing.Size(242, 40);
      this.button_Next.TabIndex = 38;
      this.button_Next.Text = "Next";
      this.button_Next.UseVisualStyleBackColor = false;
      this.button_Next.Click += new System.EventHandler(this.button_Next_Click);
      this.button_Next.KeyDown += new System.Windows.Forms.KeyEventHandler(this.button_Next_KeyDown);
      // 
      // DeviceCName_TextBox
      // 
      this.DeviceCName_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.DeviceCName_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceCName_TextBox.Location = new System.Drawing.Point(260, 77);
      this.DeviceCName_TextBox.Name = "DeviceCName_TextBox";
      this.DeviceCName_TextBox.ReadOnly = true;
      this.DeviceCName_TextBox.Size = new System.Drawing.Size(242, 31);
      this.DeviceCName_TextBox.TabIndex = 40;
      // 
      // DeviceType_TextBox
      // 
      this.DeviceType_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.DeviceType_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceType_TextBox.Location = new System.Drawing.Point(260, 126);
      this.DeviceType_TextBox.Name = "DeviceType_TextBox";
      this.DeviceType_TextBox.ReadOnly = true;
      this.DeviceType_TextBox.Size = new System.Drawing.Size(242, 31);
      this.DeviceType_TextBox.TabIndex = 42;
      // 
      // DeviceFirmware_TextBox
      // 
      this.DeviceFirmware_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.DeviceFirmware_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceFirmware_TextBox.Location = new System.Drawing.Point(260, 178);
      this.DeviceFirmware_TextBox.Name = "DeviceFirmware_TextBox";
      this.DeviceFirmware_TextBox.ReadOnly = true;
      this.DeviceFirmware_TextBox.Size = new System.Drawing.Size(242, 31);
      this.DeviceFirmware_TextBox.TabIndex = 43;
      // 
      // LoaderFirmware_TextBox
      // 
      this.LoaderFirmware_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.LoaderFirmware_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.LoaderFirmware_TextBox.Location = new System.Drawing.Point(260, 223);
      this.LoaderFirmware_TextBox.Name = "LoaderFirmware_TextBox";
      this.LoaderFirmware_TextBox.ReadOnly = true;
      this.LoaderFirmware_TextBox.Size = new System.Drawing.Size(242, 31);
      this.LoaderFirmware_TextBox.TabIndex = 44;
      // 
      // DeviceSerialNr_Label
      // 
      this.DeviceSerialNr_Label.AutoSize = true;
      this.DeviceSerialNr_Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceSerialNr_Label.Location = new System.Drawing.Point(24, 33);
      this.DeviceSerialNr_Label.Name = "DeviceSerialNr_Label";
      this.DeviceSerialNr_Label.Size = new System.Drawing.Size(89, 25);
      this.DeviceSerialNr_Label.TabIndex = 45;
      this.DeviceSerialNr_Label.Text = "SerialNr";
      // 
      // DeviceSerialNr_TextBox
      // 
      this.DeviceSerialNr_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.DeviceSerialNr_TextBox.Font = new System.Drawing.Font("Courier New", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DeviceSerialNr_TextBox.Location = new System.Drawing.Point(260, 30);
      this.DeviceSerialNr_TextBox.Name = "DeviceSerialNr_TextBox";
      this.DeviceSerialNr_TextBox.ReadOnly = true;
      this.DeviceSerialNr_TextBox.Size = new System.Drawing.Size(242, 35);
      this.DeviceSerialNr_TextBox.TabIndex = 46;
      this.DeviceSerialNr_TextBox.TextChanged += new System.EventHandler(this.DeviceSerialNr_TextBox_TextChanged);
      // 
      // UpgradeProgress_TextBox
      // 
      this.UpgradeProgress_TextBox.AcceptsReturn = true;
      this.UpgradeProgress_TextBox.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(255)))), ((int)(((byte)(224)))));
      this.UpgradeProgress_TextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.UpgradeProgress_TextBox.Location = new System.Drawing.Point(26, 280);
      this.UpgradeProgress_TextBox.Name = "UpgradeProgress_TextBox";
      this.UpgradeProgress_TextBox.ReadOnly = true;
      this.UpgradeProgress_TextBox.Size = new System.Drawing.Size(476, 31);
      this.UpgradeProgress_TextBox.TabIndex = 48;
      this.UpgradeProgress_TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      // 
      // textBox_ExecState
      // 
      this.textBox_ExecState.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.textBox_ExecState.Location = new System.Drawing.Point(26, 464);
      this.textBox_ExecState.Name = "textBox_ExecState";
      this.textBox_ExecState.Size = new System.Drawing.Size(449, 22);
      this.textBox_ExecState.TabIndex = 49;
      // 
      // DeviceCName_PictureBox
      // 
      this.DeviceCName_PictureBox.Location = new System.Drawing.Point(130, 60);
      this.DeviceCName_PictureBox.Name = "DeviceCName_PictureBox";
      this.DeviceCName_PictureBox.Size = new System.Drawing.Size(105, 68);
      this.DeviceCName_PictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.DeviceCName_PictureBox.TabIndex = 50;
      this.DeviceCName_PictureBox.TabStop = false;
      // 
      // Info_ListView
      // 
      this.Info_ListView.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
      this.Info_ListView.ForeColor = System.Drawing.SystemColors.WindowText;
      this.Info_ListView.Location = new System.Drawing.Point(30, 30);
      this.Info_ListView.Name = "Info_ListView";
      this.Info_ListView.Size = new System.Drawing.Size(472, 224);
      this.Info_ListView.TabIndex = 51;
      this.Info_ListView.UseCompatibleStateImageBehavior = false;
      // 
      // LanviVex
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.ClientSize = new System.Drawing.Size(529, 407);
      this.Controls.Add(this.Info_ListView);
      this.Controls.Add(this.DeviceCName_PictureBox);
      this.Controls.Add(this.textBox_ExecState);
      this.Controls.Add(this.UpgradeProgress_TextBox);
      this.Controls.Add(this.DeviceSerialNr_TextBox);
      this.Controls.Add(this.DeviceSerialNr_Label);
      this.Controls.Add(this.LoaderFirmware_TextBox);
      this.Controls.Add(this.DeviceFirmware_TextBox);
      this.Controls.Add(this.DeviceType_TextBox);
      this.Controls.Add(this.DeviceCName_TextBox);
      this.Controls.Add(this.PortName_TextBox);
      this.Controls.Add(this.button_Next);
      this.Controls.Add(this.button_Back);
      this.Controls.Add(this.button_Quit);
      this.Controls.Add(this.PortName_Label);
      this.Controls.Add(this.UpgradeProgress_ProgressBar);
      this.Controls.Add(this.PortName_ComboBox);
      this.Controls.Add(this.DeviceFirmware_Label);
      this.Controls.Add(this.DeviceCName_ComboBox);
      this.Controls.Add(this.DeviceCName_Label);
      this.Controls.Add(this.DeviceType_Label);
      this.Controls.Add(this.LoaderFirmware_Label);
      this.Controls.Add(this.textBox_LoaderState);
      this.Controls.Add(this.DeviceType_ComboBox);
      this.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Menu = this.mainMenu1;
      this.Name = "LanviVex";
      this.Text = "LanviVex";
      this.Load += new System.EventHandler(this.LanviVex_Load);
      ((System.ComponentModel.ISupportInitialize)(this.DeviceCName_PictureBox)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
