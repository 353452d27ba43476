/*
 * Numeric interval held as a start and an end that may run in either direction; Start greater than
 * End is allowed, and most operations follow that orientation instead of sorting the ends. A NaN
 * in either end marks an undefined interval, which the parameterless constructor and NaN produce
 * and from which Expand can grow. IntervalExtension adds clamping, distance, shifting and copying
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Intervall definiert ueber Start und Ende-werte
  /// </summary>
  [DebuggerDisplay("TInterval[ {Start}, {End} ]")]
  public class TInterval
  {
    private double _Start;
    private double _End;

    public double Start
    {
      get { return _Start; }
      set { _Start = value; }
    }

    public double End
    {
      get { return _End; }
      set { _End = value; }
    }

    /// <summary>
    /// Gibt an ob der Intervall "keine Zahl (Double.NaN)" ist
    /// </summary>
    public bool IsNaN
    {
      get { return (Double.IsNaN(Start) || Double.IsNaN(End)); }
    }

    /// <summary>
    /// Zeigt an, ob dieser Interval von seiner Richtung aus normal (Start≤End) ist.
    /// </summary>
    public bool IsNormalised
    {
      // False when either end is NaN, since any comparison with NaN is false, so Expand and Spread
      // take their reversed branch for such intervals.
      get { return (_Start <= _End); }
    }

    /// <summary>
    /// Der Wert des Mittelpunktes vom Interval
    /// </summary>
    public double Mean
    {
      // Halving each end before adding keeps the result finite when both ends are near
      // double.MaxValue, where Start + End would overflow.
      get { return (0.5 * _Start + 0.5 * _End); }
    }

    public double Length
    {
      get { return Math.Abs(_End - _Start); }
    }

    public double Span
    {
      // Signed, unlike Length: [8, 2] gives -6 here and 6 from Length.
      get { return (_End - _Start); }
    }

    #region Konstruktoren

    /// <summary>
    /// Chains to the copy constructor with a null interval, which yields [NaN, NaN].
    /// </summary>
    public TInterval() : this(null)
    {
    }

    public TInterval(double AStartEnde)
    {
      _Start = AStartEnde;
      _End = AStartEnde;
    }

    public TInterval(double AStart, double AEnd)
    {
      _Start = AStart;
      _End = AEnd;
    }

    public TInterval(TInterval AInterval)
    {
      if (AInterval == null)
      {
        _Start = Double.NaN;
        _End = Double.NaN;
        return;
      }

      _Start = AInterval._Start;
      _End = AInterval._End;
    }
    #endregion

    #region Eigenschaften

    public static TInterval NaN => new TInterval();

    public static TInterval Infinity => new TInterval(Double.NegativeInfinity, Double.PositiveInfinity);

    #endregion

    #region Methoden

    public override bool Equals(object AObject)
    {
      // Requires the exact same runtime type. The ends are compared with ==, so an interval with a
      // NaN end never equals any interval, itself included.
      if (AObject == null || !GetType().Equals(AObject.GetType())) return false;
      var LObject = AObject as TInterval;

      if (LObject == null) return false;

      return (LObject._Start == _Start && LObject._End == _End);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        const uint fnvPrime = 16777619;
        uint result = 2166136261; // 2,166,136,261

        // FNV-1a-style mixing over the four bytes of each end's own hash code, with Start first,
        // so [1, 2] and [2, 1] normally hash differently.
        foreach (var b in BitConverter.GetBytes(_Start.GetHashCode()))
        {
          result = (result ^ b) * fnvPrime;
        }

        foreach (var b in BitConverter.GetBytes(_End.GetHashCode()))
        {
          result = (result ^ b) * fnvPrime;
        }
        return (int)result;
      }
    }

    public void Expand(double AValue)
    {
      if (Double.IsNaN(AValue))
        return;

      // Grows outward in the interval's own direction: [5, 1] expanded by 7 becomes [7, 1]. A NaN
      // end is replaced by the value, so [NaN, NaN] expanded by 3 becomes [3, 3], then by 5
      // becomes [3, 5].
      if (IsNormalised)
      {
        _Start = Double.IsNaN(_Start) ? AValue : Math.Min(_Start, AValue);
        _End = Double.IsNaN(_End) ? AValue : Math.Max(_End, AValue);
      }
      else
      {
        _Start = Double.IsNaN(_Start) ? AValue : Math.Max(_Start, AValue);
        _End = Double.IsNaN(_End) ? AValue : Math.Min(_End, AValue);
      }
    }

    public void Expand(TInterval AValue)
    {
      // Skipped if either end of the argument is NaN; otherwise both ends are folded in, one after
      // the other.
      if (AValue.IsNaN)
        return;

      Expand(AValue._Start);
      Expand(AValue._End);
    }

    public TInterval GetIntersection(TInterval AInterval)
    {
      if (IsNaN || AInterval.IsNaN)
      {
        return TInterval.NaN;
      }

      // Only the copy of the argument is normalised, and when this interval is reversed its lower
      // bound is End. For example, [0, 10] with [8, 3] gives [3, 8], and [0, 2] with [5, 6] gives
      // [5, 2], which is not normalised, so NaN is returned.
      TInterval LIntersection = AInterval.AsNormalizedCopy();

      if (IsNormalised)
      {
        LIntersection.Start = Math.Max(LIntersection.Start, Start);
        LIntersection.End = Math.Min(LIntersection.End, End);
      }
      else
      {
        LIntersection.Start = Math.Max(LIntersection.Start, End);
        LIntersection.End = Math.Min(LIntersection.End, Start);
      }
      return (LIntersection.IsNormalised) ? LIntersection : TInterval.NaN;
    }

    /// <summary>
    /// Vertauscht Start und Endwert, wenn der Start groesser als der Endwert ist
    /// </summary>
    /// <returns>True, wenn stattgefunden hat. Sonst False.</returns>
    public bool Normalize()
    {
      // A NaN end makes this comparison false, so NaN intervals also go on to the swap and return
      // true.
      if (Start <= End)
      {
        return false;
      }

      CommonMath.Swap(ref _Start, ref _End);
      return true;
    }

    public void Spread(double AValue)
    {
      if (Double.IsNaN(AValue))
      {
        return;
      }

      // Moves both ends outward by AValue in the interval's direction, so [2, 8] becomes [1, 9]
      // and [8, 2] becomes [9, 1]; a negative value narrows the interval.
      if (IsNormalised)
      {
        if (!Double.IsNaN(Start)) { _Start -= AValue; }
        if (!Double.IsNaN(End)) { _End += AValue; }
      }
      else
      {
        if (!Double.IsNaN(Start)) { _Start += AValue; }
        if (!Double.IsNaN(End)) { _End -= AValue; }
      }
    }

    /// <summary>
    /// Test, ob der Wert AValue im Intervall enthalten ist
    /// </summary>
    /// <param name="AValue">Wert</param>
    /// <param name="AClosed">Schliessung am Intervall auch mit Rundung? True=eingeschlossen, False=Normal (offen)</param>
    public bool IsIncluding(double AValue, bool AClosed = true)
    {
      if (IsNaN || CommonMath.IsNaN(AValue))
      {
        return false;
      }

      if (AClosed)
      {
        // Closed mode also accepts a value within the 1e-13 tolerance given to CommonMath.IsEqual
        // at either end; open mode skips this, so a degenerate [4, 4] then contains nothing.
        if (CommonMath.IsEqual(Start, AValue, 1e-13))
        {
          return true;
        }

        if (CommonMath.IsEqual(End, AValue, 1e-13))
        {
          return true;
        }
      }

      return IsNormalised ? ((Start < AValue) && (AValue < End))
                          : ((End < AValue) && (AValue < Start));
    }

    public bool IsIncluding(TInterval AInterval, bool AClosed = true)
    {
      return IsIncluding(AInterval.Start, AClosed) && IsIncluding(AInterval.End, AClosed);
    }

    /// <summary>
    /// Setze Werte Start und End
    /// </summary>
    /// <param name="AStart">Startwert</param>
    /// <param name="AEnd">Endwert</param>
    public void Set(double AStart, double AEnd)
    {
      _Start = AStart;
      _End = AEnd;
    }

    #endregion
  }

  public static class IntervalExtension
  {
    public static bool IsInInterval(this double AValue, TInterval AInterval)
    {
      return AInterval.IsIncluding(AValue, true);
    }

    /// <summary>
    /// Innerhalb des Intervalles oder den validen äußeren Grenzwert
    /// </summary>
    /// <param name="AValue">Wert</param>
    /// <param name="AInterval">Intervall</param>
    /// <param name="AValueWasCut">Wert wurde gekürzt</param>
    public static double CutToInterval(this double AValue, TInterval AInterval, out bool AValueWasCut)
    {
      // Clamps to the sorted bounds whatever the direction: 12 against [10, 0] returns 10 with the
      // flag set. A NaN value fails both comparisons and comes back unchanged with the flag false.
      AValueWasCut = true;
      double LIntervalStart = Math.Min(AInterval.Start, AInterval.End);
      double LIntervalEnd = Math.Max(AInterval.Start, AInterval.End);

      if (AValue < LIntervalStart) return LIntervalStart;
      if (AValue > LIntervalEnd) return LIntervalEnd;

      AValueWasCut = false;
      return AValue;
    }

    /// <summary>
    /// Berechnet die kuerzeste Distanz eines Wertes zum Intervall
    /// </summary>
    /// <param name="AInterval">Intervall</param>
    /// <param name="AValue">Wert</param>
    public static double Distance(this TInterval AInterval, double AValue)
    {
      // Outside the interval the distance is to the nearer end: 9 against [2, 5] gives min(7, 4) =
      // 4.
      if (AInterval.IsIncluding(AValue, true)) return 0;
      return Math.Min(Math.Abs(AValue - AInterval.Start), Math.Abs(AValue - AInterval.End));
    }

    public static TInterval AsNormalizedCopy(this TInterval AInterval)
    {
      // Goes through the copy constructor, so the source stays unchanged and a null source yields
      // a NaN interval.
      var LObjectToNormalize = new TInterval(AInterval);
      LObjectToNormalize.Normalize();

      return LObjectToNormalize;
    }

    public static TInterval Shift(this TInterval AInterval, double AShiftValue)
    {
      if (AInterval == null) return null;

      // Keeps direction and length, and a null interval comes back as null.
      return new TInterval(AInterval.Start + AShiftValue, AInterval.End + AShiftValue);
    }

    public static TInterval GetMinMaxInterval(this IEnumerable<double> AValueArray)
    {
      double LMin;
      double LMax;
      CommonMath.MinMaxIgnoreNaN(AValueArray, out LMin, out LMax);

      return new TInterval(LMin, LMax);
    }
  }
}
