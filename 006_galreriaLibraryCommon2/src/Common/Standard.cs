/*
 * Collects the designation strings of standards as compile-time constants, so that every caller
 * compares and displays one exact spelling.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class Standard
  {
    /// <summary>
    /// Const values are copied into calling assemblies at compile time, so any change to one needs
    /// those callers rebuilt.
    /// </summary>
    public const string DIN_3960_1987_03 = "DIN 3960:1987-03";
    public const string DIN_3960_1987_03_GON = "DIN 3960:1987-03/GON";
    public const string VDI_2612_2000_05 = "VDI 2612:2000-05";
    public const string DIN_21772_2012_07 = "DIN 21772:2012-07";
    public const string ISO_1328_1_2013_09 = "ISO 1328-1:2013-09";
    public const string ANSI_AGMA_2015_1_A01_2002_08 = "ANSI/AGMA 2015-1-A01:2002-08";
    public const string DIN_ISO_1328_2018 = "DIN ISO 1328-1:2018-03";
    public const string VDI_2607_2000_02 = "VDI 2607:2000-02";
    public const string VDI_2612_2018_11 = "VDI 2612:2018-11";
    public const string DIN_3960_2002_09 = "DIN 3960:2002:09";
  }
}
