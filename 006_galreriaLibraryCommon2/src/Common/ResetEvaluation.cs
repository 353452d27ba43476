/*
 * Flags for resetting an evaluation: PointResults is 1 and TransformationInfo is 16, so Full
 * equals 17.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  [Flags]
  public enum ResetEvaluation
  {
    PointResults = 1 << 0,
    TransformationInfo = 1 << 4,
    Full = PointResults | TransformationInfo
  }
}
