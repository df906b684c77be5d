/*
 * Declares the enums that name device brands, connection types, device models, firmware kinds and
 * the steps of a polling state machine, plus a small tick-based timeout helper. Firmware uses
 * DeviceName values to choose image resources and address handling, and casts FirmwareType values
 * directly from an image byte, so their numbers must stay as they are.
 */
using System;
using System.IO.Ports;
using System.Resources;
using System.Windows.Forms;

namespace LanviVex
{
  public enum DeviceBrand
  {
    Unknown = 0,
    Calsaria = 1,
    Basic = 2,
    Dallavel = 3,
  }

  public enum DeviceType
  {
    Cable = 0,
    Wireless = 1,
    WirelessJapan = 2,
    Unknown = 3,
  }

  /// <summary>
  /// Values are explicit and not in declaration order; Firmware switches on them to choose image
  /// files and address mapping.
  /// </summary>
  public enum DeviceName
  {
    Unknown         = 0,
    BlueCLINO       = 29,
    BlueLEVEL       = 30,
    BlueTC          = 31,
    BlueMETER       = 32,
    BlueMETER_SIGMA = 33,
    BlueCUBE        = 34,
    NivelSWISS_D    = 35,
    calsariaCUBE       = 36,
    BlueLEVEL_2D    = 37,

    Zeromatic21     = 21,
    Zeromatic22     = 22,
    MinilevelNT     =  4,
    ZeroPlus        =  3,
    ClinoHLS        =  6,
    ClinoPlus       =  7,
    MultiTC         =  8,
    Clino2000       =  9,
    Levelmeter2000  = 10,
    ZeroHLS32       = 11,

    // Legacy devices
    Legacy_BlueLEVEL        = 12,
    Legacy_BlueLEVEL_BASIC  = 13,
    Legacy_BlueLEVEL_JAPAN  = 14,
    Legacy_BlueMETER        = 15,
    Legacy_BlueMETER_BASIC  = 16,
    Legacy_BlueMETER_JAPAN  = 17,
    Legacy_BlueTC           = 18,

    LaserCollimator = 38,
    Zeromatic30     = 39,
    Zeromatic40     = 40,
    Zeromatic50     = 41,
    Zeromatic60     = 42,
    Zeromatic70     = 43,
    Zeromatic80     = 44,
  }

  /// <summary>
  /// The numbers 5 to 7 have no name, so an image byte holding one of them produces an unnamed
  /// FirmwareType value.
  /// </summary>
  public enum FirmwareType
  {
    Unknown           = 0,
    BlueLEVEL         = 1,
    BlueTC            = 2,
    BlueMETER         = 3,
    Zeromatic         = 4,
    calsariaCUBE         = 8,
    BlueCLINO         = 9,
    BlueMETER_SIGMA   = 10,
    BlueCUBE          = 11,
    NivelSWISS_D      = 12,
    BlueLEVEL_2D      = 13,
    MultiTC           = 14,
    Levelmeter2000    = 15,
    Clino2000         = 16,
    ZeroHLS32         = 17,
  }

  /// <summary>
  /// Members after Idle are numbered implicitly in order, so inserting one shifts the value of
  /// every member below it.
  /// </summary>
  public enum ExecState
  {
    Idle = 0,
    Status,

    ReadLegacyDeviceSerialNr_Start,
    ReadMinilevelSerialNr_Pending_LegacyDeviceConnected_Init,
    ReadMinilevelSerialNr_Pending_LegacyDeviceConnected_Pending,
    ReadLegacyDeviceSerialNr_Pending_ReadLegacyDeviceSerialNr_Init,
    ReadLegacyDeviceSerialNr_Pending_ReadLegacyDeviceSerialNr_Pending,
    ReadLegacyDeviceSerialNr_Done,
    ReadLegacyDeviceSerialNr_Error,

    ReadBuildNumber_Start,
    ReadBuildNumber_Pending_Assuming_BlueSYSTEM_Querry_Init,
    ReadBuildNumber_Pending_Assuming_BlueSYSTEM_Querry_Pending,
    ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2009_Init,
    ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2009_Pending,
    ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2005_Init,
    ReadBuildNumber_Pending_Assuming_BlueSYSTEM_2005_Pending,
    ReadBuildNumber_Pending_Assuming_LegacyDevice_Init,
    ReadBuildNumber_Pending_Assuming_LegacyDevice_Pending,
    ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Init,
    ReadBuildNumber_Pending_ReadDeviceTypeAndHasRadioAndRadioEnable_Pending,
    ReadBuildNumber_Done,
    ReadBuildNumber_Error,
  }

  /// <summary>
  /// Times are DateTime ticks of 100 ns, so 20,000,000 is 2 s.
  /// </summary>
  public class Timer
  {
    public static Int64 DateTimeNow()
    {
      return DateTime.Now.Ticks;
    }

    /// <summary>
    /// Returns true once at least nDelay ticks have passed since nSince; for example, with nDelay
    /// 20,000,000 it turns true 2 s after the stored tick. It follows the local wall clock, so a
    /// clock change moves it.
    /// </summary>
    public static Boolean DelayExpiredSince(Int64 nDelay, Int64 nSince)
    {
      return DateTimeNow() - nSince >= nDelay;
    }
  }
}
