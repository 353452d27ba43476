namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Tests on the point status flags.
  /// </summary>
  static public class StatusMaskExtension
  {
    /// <summary>
    /// True if all the flags are set.
    /// </summary>
    static public bool TestFlags(this StatusMask ACurrentFlags, StatusMask ATestFlags)
    {
      // An empty ATestFlags makes this always true, while TestOneFlag is then always false.
      return (ACurrentFlags & ATestFlags) == ATestFlags;
    }

    /// <summary>
    /// True if one of the flags is set.
    /// </summary>
    static public bool TestOneFlag(this StatusMask ACurrentFlags, StatusMask ATestFlags)
    {
      return (ACurrentFlags & ATestFlags) != 0;
    }

    /// <summary>
    /// True if the point may be drawn: it is not invalid.
    /// </summary>
    static public bool IsDrawStatusOK(this StatusMask AStatus)
    {
      // Any Invalid bit blocks drawing, whatever other flags are set.
      return !AStatus.TestOneFlag(StatusMask.Invalid);
    }
  }
}
