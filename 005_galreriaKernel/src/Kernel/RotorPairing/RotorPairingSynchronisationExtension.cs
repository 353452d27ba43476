/*
 * Converts RotorPairingSynchronisation values to and from the lowercase text tokens held in the
 * four constants, so both directions use the same spellings.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.RotorPairing;

using System;

/// <summary>
/// DebuggerStepThrough makes the debugger step over these conversion methods instead of into them.
/// </summary>
[System.Diagnostics.DebuggerStepThrough]
public static class RotorPairingSynchronisationExtension
{
    public const string Direct = "direct";
    public const string ContourPoint = "contour_point";
    public const string Symmetric = "symmetric";
    public const string FreeSymmetric = "free_symmetric";

    public static string ConvertToString(this RotorPairingSynchronisation ARotorPairingSynchronisation)
    {
        switch (ARotorPairingSynchronisation)
        {
            case RotorPairingSynchronisation.Direct:
                return Direct;
            case RotorPairingSynchronisation.ContourPoint:
                return ContourPoint;
            case RotorPairingSynchronisation.Symmetric:
                return Symmetric;
            case RotorPairingSynchronisation.FreeSymmetric:
                return FreeSymmetric; 
            default:
                // Any value not among the four listed throws, with a fixed identifier placed
                // before the value's name in the message.
                throw new System.IndexOutOfRangeException("{414E40AE-9B07-48CE-96EB-4DF841DADAEA}" + ARotorPairingSynchronisation.ToString());
        }
    }

    public static RotorPairingSynchronisation TryConvertToRotorSync(this string AString,
        RotorPairingSynchronisation ADefault,
        Action<string> AFallback = null)
    {
        // Matching is exact and case-sensitive. An unknown string, including null, is passed to
        // AFallback when one is given, and ADefault is returned instead of throwing.
        switch (AString)
        {
            case Direct:
                return RotorPairingSynchronisation.Direct;
            case ContourPoint:
                return RotorPairingSynchronisation.ContourPoint;
            case Symmetric:
                return RotorPairingSynchronisation.Symmetric;
            case FreeSymmetric:
                return RotorPairingSynchronisation.FreeSymmetric;
            default:
                AFallback?.Invoke(AString);
                return ADefault;
        }
    }

}
