/*
 * Holds a list of fitted point results and hands out each point's fields through index-based
 * getters. Points enter through either constructor or AddPoint, and none are ever removed. Every
 * getter follows one pattern: a valid index copies fields from the stored result and returns
 * NoError. An out-of-range index fills the outputs with NaN, sets the status to Invalid and
 * returns GeneralError. Callers should therefore check the returned code before using the values.
 */
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
/// <summary>
/// A fitted set of points, typically created by the surface or helix fitter.
/// The main purpose of the "TPointSet" class is to be converted to ASCII format. 
/// Other outputs are possible by adding other interfaces.
/// </summary>
  public class TPointSet : IPointResultsNX
  {
    /// <summary>
    /// Shared by all getters; both constructors assign a fresh list, so it starts non-null.
    /// </summary>
    protected IList<Kernel.KernelMathLayer.TPointResult> _Points;

    public TPointSet()
    {
      _Points = new List<Kernel.KernelMathLayer.TPointResult>();
    }

    /// <summary>
    /// Copies the given points into a new list, so later changes to the caller's list do not reach
    /// this set; a null argument throws.
    /// </summary>
    public TPointSet(IReadOnlyList<Kernel.KernelMathLayer.TPointResult> AFitPoints)
    {
      _Points = new List<Kernel.KernelMathLayer.TPointResult>(AFitPoints);
    }

    /// <summary>
    /// Appends without checks; the new point is then read through index Count-1.
    /// </summary>
    public void AddPoint(TPointResult AFitPoint)
    {
      _Points.Add(AFitPoint);
    }

    public int Count => _Points.Count;

    public CommonResult GetProjectedPoint(int AIndex, out double AX, out double AY, out double AZ, out double AFx, out StatusMask AStatus)
    {
      // Valid indices run from 0 to Count-1; with 3 points, for example, index 3 or -1 takes the
      // NaN path below.
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];

        AX = tResult.NominalXYZ.X;
        AY = tResult.NominalXYZ.Y;
        AZ = tResult.NominalXYZ.Z;
        // The nominal XYZ is passed out unchanged, with no offset along the normal, unlike
        // GetProbecorrectedPoint.
        AFx = tResult.F;
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AX = double.NaN;
      AY = double.NaN;
      AZ = double.NaN;
      AFx = double.NaN;
      // The status is Invalid so callers can tell the NaN outputs apart from real coordinates.
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }

    public CommonResult GetProbecorrectedPoint(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
    {
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];
        // Offsets the nominal point along its normal by FN; e.g. nominal (10, 0, 0), normal (1, 0,
        // 0) and FN 0.2 give X 10.2, Y 0, Z 0.
        AX = tResult.NominalXYZ.X + tResult.NominalUVW.X * tResult.FN; // 3/3-information
        AY = tResult.NominalXYZ.Y + tResult.NominalUVW.Y * tResult.FN; // 3/3-information
        AZ = tResult.NominalXYZ.Z + tResult.NominalUVW.Z * tResult.FN; // 3/3-information
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AX = double.NaN;
      AY = double.NaN;
      AZ = double.NaN;
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }

    public CommonResult GetOriginalPoint(int AIndex, out double AX, out double AY, out double AZ, out double ATasterRad, out StatusMask AStatus)
    {
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];
        AX = tResult.OriginalXYZ.X;
        AY = tResult.OriginalXYZ.Y;
        AZ = tResult.OriginalXYZ.Z;
        // No offset is applied here; TasterRadius is passed out unchanged beside the raw
        // OriginalXYZ.
        ATasterRad = tResult.TasterRadius;
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AX = double.NaN;
      AY = double.NaN;
      AZ = double.NaN;
      ATasterRad = double.NaN;
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }

    public CommonResult GetTransformedPoint(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
    {
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];
        AX = tResult.TransformedXYZ.X;
        AY = tResult.TransformedXYZ.Y;
        AZ = tResult.TransformedXYZ.Z;
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AX = double.NaN;
      AY = double.NaN;
      AZ = double.NaN;
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }

    public CommonResult GetNormal(int AIndex, out double AX, out double AY, out double AZ, out StatusMask AStatus)
    {
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];
        // The normal is returned as stored, without normalisation; it is the same vector
        // GetProbecorrectedPoint scales by FN.
        AX = tResult.NominalUVW.X;
        AY = tResult.NominalUVW.Y;
        AZ = tResult.NominalUVW.Z;
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AX = double.NaN;
      AY = double.NaN;
      AZ = double.NaN;
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }

    public CommonResult GetSpecialDeviations(int AIndex, out double AFN, out double AFNUnfiltered, out double AFUnfiltered, out StatusMask AStatus)
    {
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];
        // FN comes out together with the unfiltered FN and F, so callers can compare filtered and
        // unfiltered values for one point.
        AFN = tResult.FN;
        AFNUnfiltered = tResult.FN_unfiltered;
        AFUnfiltered = tResult.F_unfiltered;
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AFN = double.NaN;
      AFNUnfiltered = double.NaN;
      AFUnfiltered = double.NaN;
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }

    public CommonResult GetFilteredPoint(int AIndex, out double AX, out double AY, out double AZ, out double ATasterRad, out StatusMask AStatus)
    {
      if (_Points is object & 0 <= AIndex && AIndex < _Points.Count)
      {
        var tResult = _Points[AIndex];
        // Reads XYZ, a field separate from NominalXYZ and OriginalXYZ, and pairs it with the same
        // TasterRadius as GetOriginalPoint.
        AX = tResult.XYZ.X;
        AY = tResult.XYZ.Y;
        AZ = tResult.XYZ.Z;
        ATasterRad = tResult.TasterRadius;
        AStatus = tResult.Status;
        return CommonResult.NoError;
      }

      AX = double.NaN;
      AY = double.NaN;
      AZ = double.NaN;
      ATasterRad = double.NaN;
      AStatus = StatusMask.Invalid | StatusMask.Invalid;
      return CommonResult.GeneralError;
    }
  }
}
