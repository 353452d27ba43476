/*
 * Extension methods for equality checks on double pairs and arrays, where a null tuple, two null
 * arrays and NaNs at the same positions all count as equal.
 */
using System;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  public static class DoubleTupleExtension
  {
    public static bool IsEqualOrNull(this Tuple<double, double> t)
    {
      if (t == null)
        return true;
      else
        return t.Item1 == t.Item2;
    }

    public static bool IsEqualOrNan(this double[] r, double[] l)
    {
      if (r == null && l == null)
        return true;
      if (r == null || l == null)
        return false;
      if (r.Length != l.Length)
        throw new ArgumentException("Comparison of double-arrays with different length");

      // Positions where CommonMath.IsNaN holds for both entries are skipped, so paired NaNs
      // compare equal.
      for (int i = 0; i < r.Length; i++)
        if (!CommonMath.IsNaN(r[i]) || !CommonMath.IsNaN(l[i]))
          if (r[i] != l[i])
            return false;
      return true;
    }
  }

}
