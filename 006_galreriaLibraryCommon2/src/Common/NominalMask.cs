using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation NominalMask
    // additional information about nominal point
    // ========================================================================
    /// <summary>
    /// Additional information of nominal point
    /// </summary>
    [Guid("418BEE9A-FCE5-495C-9CC9-072C9E3DBB52")]
    [ComVisible(true)]
    [Flags]
  public enum NominalMask : uint
  {
      /// <summary>
      /// No additional information
      /// </summary>
      None = 0x00000000,
      /// <summary>
      /// Is an edge point
      /// </summary>
      Edge = (1 << 0),
      /// <summary>
      /// Is part of a discontinous area of
      /// </summary>
      Discontinous = (1 << 1),
      /// <summary>
      /// Actual not used
      /// </summary>
      NoPlotSection = (1 << 2),
      /// <summary>
      /// excluded from evaluation
      /// </summary>
      NoFitSection = (1 << 3),
      /// <summary>
      /// Actual not used
      /// </summary>
      IgnoreFitSection = (1 << 4),
      /// <summary>
      /// definition point of blade/groove pairing.
      /// </summary>
      Pairing = (1 << 5),
      /// <summary>
      /// Actual not used
      /// </summary>
      Ignored = (1 << 6),
      /// <summary>
      /// internal use
      /// </summary>
      Inserted = (1 << 7),
      /// <summary>
      /// Optional used in case of touching substituted by contour points
      /// </summary>
      CylindricalPoint = (1 << 8),
      /// <summary>
      /// internal use
      /// </summary>
      EndPoint = (1 << 9),
      /// <summary>
      /// point of the nominal shape given by the host with its own coordinates (fit points)
      /// </summary>
      HZPoint = (1 << 10),
      /// <summary>
      /// nominal point carries its normal vector
      /// </summary>
      HasNormal = (1 << 11),
      /// <summary>
      /// coordinates calculated from the series of the worm flank
      /// </summary>
      CoordinatesCalculatedBySeries = (1 << 12),
      /// <summary>
      /// normal direction of the point is singular (cusp of the shape)
      /// </summary>
      SingularNormalDirection = (1 << 13),
      /// <summary>
      /// point lies on a circle concentric to the axis
      /// </summary>
      Concentric = (1 << 14),
      /// <summary>
      /// fixed point of the outline
      /// </summary>
      Fix = (1 << 15),
      /// <summary>
      /// point of the protuberance at the root
      /// </summary>
      Protuberance = (1 << 16)
    } 
}
