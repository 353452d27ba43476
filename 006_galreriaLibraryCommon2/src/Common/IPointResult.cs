/*
 * Declares a generic source that builds a list of pre-evaluated fit-point results.
 */
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IPointResultsCache<PointResultType> where PointResultType : IFitPoint
  {
      IList<PointResultType> CreatePreEvaluatedPointResultsCache();
  }
}
