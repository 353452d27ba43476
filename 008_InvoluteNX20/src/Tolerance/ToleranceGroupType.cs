/*
 * Declares the switch flags, tolerance-standard identifiers and feature codes that are exchanged
 * with the native tolerance library. Group types and feature types travel as plain integers in
 * native calls, so each member's numeric value matters, not its position in the list. The
 * Undefined members are the defaults that the wrappers start from before a native call writes a
 * value.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Tolerance
{
  /// <summary>
  /// Flags, so both switches can be combined, although the string conversions accept only single
  /// values.
  /// </summary>
  [Flags]
  public enum GalreriaToleranceGroupSwitch
  {
    IgnoreValidation = 0x00000001,
    FormDeviation = 0x00000002
  }

  public enum GalreriaToleranceGroupType
  {
    /// <summary>
    /// Undefined is the value GalreriaToleranceGroup.Type returns when the native call writes
    /// nothing.
    /// </summary>
    Undefined = -1,
    /// <summary>
    /// Members after this one are numbered implicitly (AGMA_2000_A88 = 2, AGMA_2009_A98 = 3, …), so
    /// inserting or reordering one renumbers every later member.
    /// </summary>
    AGMA_1102_A03 = 1,
    AGMA_2000_A88,
    AGMA_2009_A98,
    AGMA_2009_B01,
    AGMA_2015_1_A01,
    AGMA_390,
    ANSI_B92,
    CAT1E4157A,
    CAT1E4157B,
    CAT1E4157C,
    CAT1E4157D,
    CAT1E4157F,
    DIN_3961,
    DIN_3962,
    DIN_3965_86,
    DIN_3968,
    DIN_3974,
    DIN_5480,
    DIN_ISO_286,
    ISO_1328_1_1995,
    ISO_1328_1_2013,
    ISO_4156_1_2005,
    ISO_4468,
    JIS_B1702_1976,
    JIS_B1702_2008,
    JIS_B1704_1978,
    JIS_B1704_2010,
    RENAULT_01_33_001,
    ISO_17485_2006,
    CAT1E2028,
    JIS_B1702_1_2016,
    CAT1E2028_2015,
    JIS_B1702_1_1998,
    DIN_ISO_1328_1_2018,
    DIN_EN_ISO_286_2019,
    DIN_3963,
    DIN_3965_2023
  }

  /// <summary>
  /// Undefined is int.MaxValue so it cannot clash with a real code; All is -1.
  /// </summary>
  public enum GalreriaToleranceFeatureType
  {
    Undefined = 0x7FFFFFFF,
    All = -1,
    Fp = 0x00000001,      // 1
    fp = 0x00000002,      // 2
    Fr = 0x00000003,      // 3
    fu = 0x00000004,      // 4
    MdK = 0x00000005,      // 5
    MdR = 0x00000006,      // 6
    MrK = 0x00000007,      // 7
    M3R = 0x00000008,      // 8
    /// <summary>
    /// Rs breaks the sequence: its value is 0x100A, while 0x0A belongs to Fpk and 9 has no member.
    /// </summary>
    Rs = 0x0000100A,      // 4106
    Fpk = 0x0000000A,      // 10
    Falpha = 0x0000000B,      // 11
    fHalpha = 0x0000000C,      // 12
    ffalpha = 0x0000000D,      // 13
    Fbeta = 0x0000000E,      // 14
    fHbeta = 0x0000000F,      // 15
    ffbeta = 0x00000010,      // 16
    Ss = 0x00000011,      // 17
    Es = 0x00000012,      // 18
    Wk = 0x00000013,      // 19
    Df = 0x00000014,      // 20
    Da = 0x00000015,      // 21
    H1alpha = 0x00000016,      // 22
    Steps = 0x00000017,      // 23
    Undercut = 0x00000018,      // 24
    fum = 0x00000019,      // 25
    varfHbeta = 0x0000001A,      // 26
    fCalpha = 0x0000001B,      // 27
    fCbeta = 0x0000001C,      // 28
    fr = 0x0000001D,      // 29
    pz = 0x0000001E,      // 30
    Fpz = 0x0000001F,      // 31
    signedFalpha = 0x00000020,    // 32
    Va = 0x00000021,      // 33

    /// <summary>
    /// A second numeric range starting at 0x104, separate from the low codes above.
    /// </summary>
    frp = 0x00000104,      // 260
    fps = 0x00000105,      // 261
    frk = 0x00000106,      // 262
    FfN = 0x00000107,      // 263
    ftN = 0x00000108,      // 264
    fuN = 0x00000109,      // 265
    FtN = 0x0000010A,      // 266
    fHN = 0x0000010B,      // 267
    FfS = 0x0000010C,      // 268
    fs = 0x0000010D,      // 269
    fHF = 0x0000010E,      // 270
    FHF = 0x0000010F,    // 271
    fe = 0x00000110,    // 272
    Fe = 0x00000111,    // 273
    FHF3 = 0x00000112,    // 274
    FHFA = 0x00000113,    // 275
    fptz = 0x00000114,    // 276
    fptzA = 0x00000115,    // 277
    Fptz = 0x00000116,    // 278
    FptzA = 0x00000117,    // 279
    FfSA = 0x00000118,    // 280
    fpx = 0x00000119,    // 281
    Fpx3 = 0x0000011A,    // 282
    FHF3A = 0x0000011B,    // 283
    D = 0x0000011C,    // 284
    Sv = 0x0000011D,    // 285
    Ev = 0x0000011E,    // 286
    Fi = 0x0000011F,    // 287
    /// <summary>
    /// These two carry 0x000F0000 in their high bits, unlike the rest of this range.
    /// </summary>
    fi = 0x000F0120,      // 983328
    fis = 0x000F0121     // 983329
  }
}
