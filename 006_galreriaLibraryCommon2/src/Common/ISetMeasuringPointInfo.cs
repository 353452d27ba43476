/*
 * Collects double values under names, lists the names, and returns the values stored for each
 * name.
 */
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ISetMeasuringPointInfo
  {
    CommonResult AddPointInfo(string AName, double AValue);
    IEnumerable<string> Names { get; }
    IReadOnlyList<double> GetPointsInfos(string AName);
  }
}
