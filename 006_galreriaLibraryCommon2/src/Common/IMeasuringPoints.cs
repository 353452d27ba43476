/*
 * Declares a sink that accepts a read-only batch of measuring points and returns an int, plus
 * flags for point transformation steps.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IMeasuringPoints
  {
    int AddPoints(IReadOnlyList<TMeasuringPoint> AMeasuringPoints);
  }

  [Flags]
  public enum PointTransformationSteps : uint
  {
    None = 0,
    /// <summary>
    /// The flags start at bit 1, not bit 0, so NonTransformedPoints is 2, TransformedPoints is 4,
    /// and both together are 6.
    /// </summary>
    NonTransformedPoints = 1 << 1,
    TransformedPoints = 1 << 2
  }
}
