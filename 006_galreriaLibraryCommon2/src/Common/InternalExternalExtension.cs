/*
 * Converts internal/external to a sign, to text and back. It offers a strict parse that throws and
 * a lenient one that falls back to a default.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [System.Diagnostics.DebuggerStepThrough]
  static public class InternalExternalExtension
  {
    public const string External = "external";
    public const string Internal = "internal";

    /// <summary>
    /// Internal is -1 and external +1. AsInteger uses the same mapping as integers.
    /// </summary>
    static public double AsDouble(this TInternalExternal AExInt)
    {
      switch (AExInt) {
        case TInternalExternal.Internal: return -1.0;
        case TInternalExternal.External: return 1.0;
      }
      throw new IndexOutOfRangeException("'" + AExInt.ToString() + "' is no valid TInternalExternal {7499E7E7-4634-4C8A-9AE1-D91CADB160D2}");
    }

    static public int AsInteger(this TInternalExternal AExInt)
    {
      switch (AExInt) {
        case TInternalExternal.Internal: return -1;
        case TInternalExternal.External: return 1;
      }
      throw new IndexOutOfRangeException("'" + AExInt.ToString() + "' is no valid TInternalExternal {58C6805F-8174-47E1-89BF-A30C5E6CC226}");
    }

    static public string ConvertToString(this TInternalExternal AExInt)
    {
      switch(AExInt) {
        case TInternalExternal.Internal: return Internal;
        case TInternalExternal.External: return External;
      }
      throw new IndexOutOfRangeException(AExInt.ToString());
    }

    /// <summary>
    /// Strict parse: null or any text other than the two exact names throws.
    /// </summary>
    static public TInternalExternal ConvertToIntExt(this string AString)
    {
      switch(AString) {
        case External: return TInternalExternal.External;
        case Internal: return TInternalExternal.Internal;
      }
      throw new IndexOutOfRangeException("'" + AString + "' is no valid TInternalExternal {61F8BA49-C958-4EEC-BBEA-36C122D84F85}");
    }

    /// <summary>
    /// Lenient counterpart of ConvertToIntExt: unmatched text is handed to the fallback, if given,
    /// and ADefault is returned.
    /// </summary>
    static public TInternalExternal TryConvertToIntExt(this string AString, TInternalExternal ADefault, Action<string> AFallback = null)
    {
      switch(AString) {
        case External: return TInternalExternal.External;
        case Internal: return TInternalExternal.Internal;
        default: {
          if(AFallback != null) AFallback(AString);
          return ADefault;
        }
      }
    }
  }
}
