/*
 * Orders elements by a numeric key and holds small result records. GnomeSort works out a
 * permutation of positions by key, and SortByIndex applies it to build the reordered list.
 * TPitchFitResult holds four fit values that start as NaN, and PointCollection pairs two measuring
 * points with a distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zenlelio.DortaRa.InvoluteNX.Common;
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public static class BevelSorter
  {
    public delegate double AKeyExtractor<Type>(Type AValue);
    /// <summary>
    /// Returns the original positions in ascending key order and leaves the input unchanged; an
    /// empty list gives an empty result.
    /// </summary>
    public static IList<int> GnomeSort<Type>(IList<Type> AElements, AKeyExtractor<Type> AKeyExtractor)
    {
      int _n = AElements.Count();
      List<int> _sorted = new List<int>(_n);
      List<double> _data = new List<double>(_n);
      if (_n <= 0) return _sorted;
      for (int _pos = 0; _pos < _n; _pos++)
      {
        _sorted.Add(_pos);
        _data.Add(AKeyExtractor.Invoke(AElements[_pos]));
      }
      // Reversing when the first key exceeds the last turns descending input into ascending order
      // before the scan, e.g. keys 5,4,1 become 1,4,5 with positions 2,1,0, needing no swap.
      if (_data[0] > _data[_n - 1])
      {
        _data.Reverse();
        _sorted.Reverse();
      }
      int _index = 0;
      while (_index < (_n - 1))
      {
        // A step back from position 0 lands on -1, so the scan resumes at 1.
        if (_index == (-1)) _index = 1;
        else if (_data[_index] > _data[_index + 1])
        {
          // Keys and positions get the same move so they stay paired.
          _data.Swap(_index, _index + 1);
          _sorted.Swap(_index, _index + 1);
          _index = _index - 1;
        }
        else _index = _index + 1;
      }

      return _sorted;
    }
    public static IList<Type> SortByIndex<Type>(IList<Type> AElements, IEnumerable<int> AIndices)
    {
      // The output follows AIndices, so its length is the number of indices, not of elements.
      List<Type> _copy = new List<Type>(AElements.Count());
      foreach (int _index in AIndices) _copy.Add(AElements[_index]);
      return _copy;
    }
  }
}
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public class TPitchFitResult
  {
    public double PhiBase;
    public double PhiP;
    public double TransverseAngularDeviation;
    public double AxialPitchDeviation;
    public TPitchFitResult()
    {
      PhiBase = double.NaN;
      PhiP = double.NaN;
      PhiP = double.NaN;
      TransverseAngularDeviation = double.NaN;
      AxialPitchDeviation = double.NaN;
    }
    public TPitchFitResult(TPitchFitResult ASource)
    {
      if (ASource == null)
      {
        PhiBase = double.NaN;
        PhiP = double.NaN;
        TransverseAngularDeviation = double.NaN;
        AxialPitchDeviation = double.NaN;
      }
      else
      {
        PhiBase = ASource.PhiBase;
        PhiP = ASource.PhiP;
        TransverseAngularDeviation = ASource.TransverseAngularDeviation;
        AxialPitchDeviation = ASource.AxialPitchDeviation;
      }
    }
    /// <summary>
    /// True only when PhiP and both deviations are NaN; PhiBase is not consulted.
    /// </summary>
    public bool IsNaN()
    {
      return double.IsNaN(TransverseAngularDeviation) && double.IsNaN(AxialPitchDeviation) && double.IsNaN(PhiP);
    }
  }
}
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  internal class PointCollection
  {
    internal TMeasuringPoint Support;
    internal TMeasuringPoint Point;
    internal double Distance;
    public PointCollection(TMeasuringPoint ASupport, TMeasuringPoint APoint, double ADistance)
    {
      Support = ASupport;
      Point = APoint;
      Distance = ADistance;
    }
  }
}
