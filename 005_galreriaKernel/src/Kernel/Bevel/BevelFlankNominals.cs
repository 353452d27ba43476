/*
 * Reads the nominal measuring grid for one bevel-gear flank from the workpiece XML store, fits a
 * spherical-involute flank model to those points, and can write the fitted parameters back to the
 * results tree. Load collects the flagged grid points, tracks their line and column index ranges
 * and picks a reference point, then calls GridCalculate. GridCalculate first runs GridTest, which
 * estimates a cone and reorients the points, then a fixed series of KugelEvolventenFlaeche2015
 * fits and a 2D modification polynomial. After fitting, Load builds per-line length and per-column
 * angle intervals, so SetIndices and StoreAdditionals only work once Load has succeeded.
 */
using System;
using MSXML2;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.Bevel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{

	/// <summary>
	/// Holds one flank's grid points together with the fitted flank parameters, modification
	/// polynomial and index lookup intervals derived from them.
	/// </summary>
	public class TBevelFlankNominals: TFlankNominals<TBevelNominals>
  {
    #region Properties

    /// <summary>
    /// Only loaded points whose status carries the Gridpoint flag, in document order.
    /// </summary>
    public TBevelPointResult[] Gridpoints { get; internal set; }
    /// <summary>
    /// Reset by GridTest and filled with cone-based alphas, then widened by GridCalculate with each
    /// fitted point's Alpha.
    /// </summary>
    public TInterval AlphaRange { get; internal set; }
    /// <summary>
    /// Norms of the point coordinates as they are when GridTest starts, before the reorientation is
    /// applied.
    /// </summary>
    public TInterval RRange { get; internal set; }
    /// <summary>
    /// Smallest and largest line index among the grid points; Load compares its Length with the
    /// declared line count.
    /// </summary>
    public TIndexInterval LineInterval { get; internal set; }
    public TIndexInterval ColumnInterval { get; internal set; }
    /// <summary>
    /// -1 until Load sets it from a point marked "pitch" or from the middle of the index interval.
    /// </summary>
    public int ReferenceLineIndex { get; private set; }
    public int ReferenceColumnIndex { get; private set; }
    /// <summary>
    /// Point at the reference line and column; Load fails with EvaluationError when no grid point
    /// has both indices.
    /// </summary>
    public TBevelPointResult ReferenceMeshpoint { get; private set; }
    /// <summary>
    /// Radians; NaN until Load reads it, and GridTest rotates all points about Z by this angle when
    /// it is nonzero.
    /// </summary>
    public double FlankShiftAngle { get; protected set; }
    /// <summary>
    /// Radians, read from the grid node with a 20° default, and overwritten with the fitted
    /// AlphaRef at the end of GridCalculate.
    /// </summary>
    public double AlphaT { get; protected set; }
    public double SpiralAngle { get; protected set; }
    /// <summary>
    /// Set by GridTest when the estimated cone angle is negative; nothing shown sets it back to
    /// false.
    /// </summary>
    public bool UpsideDown { get; protected set; }
    public TBevelFlankFitResult NominalFlankParameter { get; protected set; }
    public TBevelFlankModification NominalFlankModification { get; protected set; }
    /// <summary>
    /// Indexed directly by line index, so the array is sized End + 1 and slots below Start stay
    /// null.
    /// </summary>
    public TInterval[] RefLineLengthIntervals { get; protected set; }
    public TInterval[] RefColumnDeltaIntervals { get; protected set; }

    #endregion

    /// <summary>
    /// Index sentinels of -1 tell Load whether a pitch-marked point was found. The fit result
    /// starts from NaN, and GridCalculate computes the base cone and estimates the tool only while
    /// the matching fields test as NaN.
    /// </summary>
    public TBevelFlankNominals(TBevelNominals ABaseNominals) : base(ABaseNominals)
    {
      ReferenceLineIndex = -1;
      ReferenceColumnIndex = -1;
      LineInterval = new TIndexInterval();
      ColumnInterval = new TIndexInterval();
      FlankShiftAngle = double.NaN;
      NominalFlankParameter = new TBevelFlankFitResult(double.NaN);
      HelixDirection = ABaseNominals.HelixDirection;
    }

    /// <summary>
    /// Sets direction and base data, reads flank angles and grid points, checks the grid, fits the
    /// flank and finally builds the index lookup intervals. Returns EvaluationError for a missing
    /// grid node, an empty grid or a missing reference point, and otherwise the error result of the
    /// fit.
    /// </summary>
    public WorkpieceResult Load(IWorkpieceNX ARootWorkpiece, TBevelNominals ABaseNominals, TFlankDirection ADirection)
    {
      BaseNominals = ABaseNominals;
      Direction = ADirection;
      HelixDirection = BaseNominals.HelixDirection;

      // The grid node is chosen by an XPath predicate on the flank direction string, so each
      // direction has its own grid element.
      var flankNode = ARootWorkpiece.DataStore.GetNode("gear_data_interface_format/nominals/basics/grids/grid[@direction='" + ADirection.ConvertToString() + "']");

      FlankShiftAngle = flankNode.GetAttributeValue("tooththickness_angle", 0d).DegToRad();
      AlphaT = flankNode.GetValue("pressure_angle", 20d).DegToRad();
      // Only the magnitude of the stored spiral angle is kept; AdjustBetaSign then gives it the
      // sign that matches the helix direction.
      SpiralAngle = System.Math.Abs(flankNode.GetValue("spiral_angle", ABaseNominals.SpiralAngle)).DegToRad().AdjustBetaSign(ABaseNominals.HelixDirection);

      var gridnode = flankNode;

      // A missing grid node ends Load with EvaluationError before any fitting.
      if (gridnode != null)
      {
				// Declared counts default to -1 when the attribute is absent; they are used only
				// for the consistency checks below.
				var columns = gridnode.GetAttributeValue("columns", -1);
				var lines = gridnode.GetAttributeValue("lines", -1);
        var pointNodes = gridnode.GetNodes("point");

        if (pointNodes.Count > 0)
        {
          var meshPoints = new List<TBevelPointResult>();
          foreach (var node in pointNodes)
          {
            // Points without the Gridpoint status flag are skipped entirely and do not widen the
            // index intervals.
            TBevelPointResult meshpoint = node.Load();
            if (meshpoint.Status.TestFlags(StatusMask.Gridpoint))
            {
							LineInterval.Expand(meshpoint.LineIndex);
							ColumnInterval.Expand(meshpoint.ColumnIndex);
              meshPoints.Add(meshpoint);

              // If several points carry the "pitch" mark, the last one read sets the reference
              // indices.
              if (meshpoint.Mark == "pitch")
              {
                ReferenceLineIndex = meshpoint.LineIndex;
                ReferenceColumnIndex = meshpoint.ColumnIndex;
              }
            }
          }

          // Count mismatches are only logged as errors; loading carries on with whatever points
          // were found.
          if (columns * lines > 0)
          {
            if (LineInterval.Length != lines)
              ARootWorkpiece.Logger.Error("Bevel grid definition " + Direction.ConvertToString() + " direction contains only " + LineInterval.Length + " lines! {50216ABF-E7DF-4718-9474-BB9C84646493}");
            if (ColumnInterval.Length != columns)
              ARootWorkpiece.Logger.Error("Bevel grid definition " + Direction.ConvertToString() + " direction contains only " + ColumnInterval.Length + " columns! {8DE73E5F-31B2-4B0E-89AB-1E90E376017C}");
            if (meshPoints.Count != columns * lines)
              ARootWorkpiece.Logger.Error("Bevel grid definition " + Direction.ConvertToString() + " direction contains only " + meshPoints.Count + " points! {3F12BFED-92BE-4A41-AB1E-76AB12188D8C}");
          }

          // Without a pitch mark the reference falls back to the middle index of each interval.
          if (ReferenceLineIndex < 0) 
            ReferenceLineIndex = LineInterval.MeanIndex;
          if (ReferenceColumnIndex < 0) 
            ReferenceColumnIndex = ColumnInterval.MeanIndex;

          Gridpoints = meshPoints.ToArray();
          ReferenceMeshpoint = Gridpoints.Where(x => x.LineIndex == ReferenceLineIndex && x.ColumnIndex == ReferenceColumnIndex).FirstOrDefault();
          if (ReferenceMeshpoint == null)
          {
            ARootWorkpiece.Logger.Error("Bevel grid definition " + Direction.ConvertToString() + " flank direction contains no reference point!");
            return WorkpieceResult.EvaluationError;
          }
        }
        else
        {
          ARootWorkpiece.Logger.Error("Bevel grid definition " + Direction.ConvertToString() + " flank direction contains no points! {D97E31DE-E023-4CC3-94E8-9175FE80C85A}");
          return WorkpieceResult.EvaluationError;
        }
      }
      else
      {
        ARootWorkpiece.Logger.Error("No grid definition for " + Direction.ConvertToString() + " flank direction! {6DE86DBF-2F66-4A26-BB03-4A725CE35E07}");
        return WorkpieceResult.EvaluationError;
      }


      // GridCalculate returns null on success; a non-null error is written to the results node and
      // its result code is returned.
      TErrorInfo errorinfo = GridCalculate();
      if (errorinfo != null)
        return ARootWorkpiece.ResultsNode.SetErrorInfo(ARootWorkpiece?.Logger, errorinfo.Message, errorinfo.GUID, errorinfo.WorkpieceResult);

      // Sigma is taken here as millimetres, so 0.001 matches the 1 µm threshold in the message;
      // exceeding it only warns.
      if (NominalFlankParameter.Sigma > 0.001)
        ARootWorkpiece?.Logger.Warn(Direction.ConvertToString() + " nominal flank approximation with mean deviation above 1 µm");

      RefLineLengthIntervals = new TInterval[LineInterval.End + 1];
      for (var index = LineInterval.Start; index <= LineInterval.End; index++)
      {
        RefLineLengthIntervals[index] = new TInterval();
        foreach (var p in Gridpoints.Where(x => x.LineIndex == index))
          RefLineLengthIntervals[index].Expand(p.NominalXYZ.Norm);
      }

      // The same scheme per column, using each point's conical angle instead of its length.
      RefColumnDeltaIntervals = new TInterval[ColumnInterval.End + 1];
      for (var index = ColumnInterval.Start; index <= ColumnInterval.End; index++)
      {
        RefColumnDeltaIntervals[index] = new TInterval();
        foreach (var p in Gridpoints.Where(x => x.ColumnIndex == index))
          RefColumnDeltaIntervals[index].Expand(p.NominalXYZ.ConicalAngle);
      }

      return WorkpieceResult.NoError;
    }

    
    /// <summary>
    /// Builds root and tip boundary points as (slant length, cone angle, radial position) vectors
    /// from the root_cone and tip_cone entries, falling back to toe and heel lengths and the root
    /// or tip cone angle. Example for measured data: axial 30 and radial 40 give the angle
    /// atan(40/30) ≈ 0.927 rad and the slant length 30 / cos(0.927) = 50. Returns 1 as soon as a
    /// fallback point still has a NaN component and 0 otherwise.
    /// </summary>
    private int SetFlankBoundary(TBevelNominals ABaseNominals, IXMLDOMNode ABasicDataNode, List<TVector3D> ATipBoundary, List<TVector3D> ARootBoundary)
    {
      var result = new TVector3D();
      switch (ABaseNominals.ToothForm)
      {
        case TBevelToothForm.btfToothStandardCone:
          result[2] = ABasicDataNode.GetValue("root_cone/radial_position_toe", double.NaN);
          result[0] = ABasicDataNode.GetValue("root_cone/axial_position_toe", double.NaN); 
          // A NaN angle here means the axial or radial entry was missing, which selects the
          // fallback below.
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.ToeLength;
            if (double.IsNaN(result[2]))
              result[2] = ABaseNominals.ToeLength * Math.Sin(ABaseNominals.DeltaRoot);
            // With the defaults, asin(L·sin δ / L) gives back the root cone angle, and result[0]
            // stays the slant length.
            result[1] = Math.Asin(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          else
            result[0] /= Math.Cos(result[1]);
          ARootBoundary.Add(new TVector3D(result));

          // The midface point is optional: it is only added when its axial position exists.
          result[0] = ABasicDataNode.GetValue("root_cone/axial_position_midface", double.NaN); 
          if (!double.IsNaN(result[0]))
          {
            result[2] = ABasicDataNode.GetValue("root_cone/radial_position_midface", double.NaN);
            result[1] = Math.Atan(result[2] / result[0]);
            result[0] /= Math.Cos(result[1]);
            ARootBoundary.Add(new TVector3D(result));
          }

          result[2] = ABasicDataNode.GetValue("root_cone/radial_position_heel", double.NaN);
          result[0] = ABasicDataNode.GetValue("root_cone/axial_position_heel", double.NaN);
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.HeelLength;
            if (double.IsNaN(result[2]))
              result[2] = ABaseNominals.HeelLength * Math.Sin(ABaseNominals.DeltaRoot);
            result[1] = Math.Asin(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          else
            result[0] /= Math.Cos(result[1]);
          ARootBoundary.Add(new TVector3D(result));

          result[2] = ABasicDataNode.GetValue("tip_cone/radial_position_toe", double.NaN); 
          result[0] = ABasicDataNode.GetValue("tip_cone/axial_position_toe", double.NaN); 
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.ToeLength;
						if (double.IsNaN(result[2]))
							result[2] = ABaseNominals.ToeLength * Math.Sin(ABaseNominals.DeltaTip);
						result[1] = Math.Asin(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          ATipBoundary.Add(new TVector3D(result));

          result[0] = ABasicDataNode.GetValue("tip_cone/axial_position_midface", double.NaN);
          if (!double.IsNaN(result[0]))
          {
            result[2] = ABasicDataNode.GetValue("tip_cone/radial_position_midface", double.NaN);
            result[1] = Math.Atan(result[2] / result[0]);
            if (!result.IsNaN)
            {
              result[0] /= Math.Cos(result[1]);
              ARootBoundary.Add(new TVector3D(result));
            }
          }

          result[2] = ABasicDataNode.GetValue("tip_cone/radial_position_heel", double.NaN); 
          result[0] = ABasicDataNode.GetValue("tip_cone/axial_position_heel", double.NaN); 
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.HeelLength;
						if (double.IsNaN(result[2]))
							result[2] = ABaseNominals.HeelLength * Math.Sin(ABaseNominals.DeltaTip);
						result[1] = Math.Asin(result[2] / result[0]);
						if (result.IsNaN) return 1;
          }
          ATipBoundary.Add(new TVector3D(result));
          break;
        case TBevelToothForm.btfToothConstantHeight:
          // For constant-height teeth, each cone is offset along the axis, by default half the
          // tooth height divided by sin(DeltaRoot), with opposite signs for root and tip.
          var baseConeOffset = -0.5*ABaseNominals.ToothHeight/Math.Sin(ABaseNominals.DeltaRoot);
          baseConeOffset = ABasicDataNode.GetValue("root_cone/cone_offset", baseConeOffset);
          result[2] = ABasicDataNode.GetValue("root_cone/radial_position_toe", double.NaN);
          result[0] = System.Math.Abs(ABasicDataNode.GetValue("root_cone/axial_position_toe", double.NaN));
          result[1] = Math.Atan(result[2] / result[0]);
          // If the node gives NaN as the offset, it is derived from the first measured point as
          // axial minus radial / tan(DeltaRoot).
          if (double.IsNaN(baseConeOffset) && !double.IsNaN(result[1]))
            baseConeOffset = result[0] - result[2] / Math.Tan(ABaseNominals.DeltaRoot);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.ToeLength + baseConeOffset * Math.Cos(ABaseNominals.DeltaRoot);
            if (double.IsNaN(result[2]))
              result[2] = result[0] * Math.Sin(ABaseNominals.DeltaRoot);
            result[0] = result[0] * Math.Cos(ABaseNominals.DeltaRoot) - baseConeOffset;
            result[1] = Math.Atan(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          // The angle is made positive after the slant length is computed, so only the stored
          // angle loses its sign.
          result[0] /= Math.Cos(result[1]); result[1] = Math.Abs(result[1]);
          ARootBoundary.Add(new TVector3D(result));

          result[2] = ABasicDataNode.GetValue("root_cone/radial_position_heel", double.NaN);
          result[0] = System.Math.Abs(ABasicDataNode.GetValue("root_cone/axial_position_heel", double.NaN));
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(baseConeOffset) && !double.IsNaN(result[1]))
            baseConeOffset = result[0] - result[2] / Math.Tan(ABaseNominals.DeltaRoot);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.HeelLength + baseConeOffset * Math.Cos(ABaseNominals.DeltaRoot);
            if (double.IsNaN(result[2]))
              result[2] = result[0] * Math.Sin(ABaseNominals.DeltaRoot);
            result[0] = result[0] * Math.Cos(ABaseNominals.DeltaRoot) - baseConeOffset;
            result[1] = Math.Atan(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          result[0] /= Math.Cos(result[1]); result[1] = Math.Abs(result[1]);
          ARootBoundary.Add(new TVector3D(result));

          // The tip offset defaults to the positive half tooth height over sin(DeltaRoot), but the
          // derivation below uses DeltaTip.
          var tipConeOffset = 0.5*ABaseNominals.ToothHeight/Math.Sin(ABaseNominals.DeltaRoot);
          tipConeOffset = ABasicDataNode.GetValue("tip_cone/cone_offset", tipConeOffset);
          result[2] = ABasicDataNode.GetValue("tip_cone/radial_position_toe", double.NaN);
          result[0] = System.Math.Abs(ABasicDataNode.GetValue("tip_cone/axial_position_toe", double.NaN));
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(tipConeOffset) && !double.IsNaN(result[1]))
            tipConeOffset = result[0] - result[2] / Math.Tan(ABaseNominals.DeltaTip);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.ToeLength + tipConeOffset * Math.Cos(ABaseNominals.DeltaTip);
            if (double.IsNaN(result[2]))
              result[2] = result[0] * Math.Sin(ABaseNominals.DeltaTip);
            result[0] = result[0] * Math.Cos(ABaseNominals.DeltaTip) - tipConeOffset;
            result[1] = Math.Atan(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          result[0] /= Math.Cos(result[1]); result[1] = Math.Abs(result[1]);
          ATipBoundary.Add(new TVector3D(result));

          result[2] = ABasicDataNode.GetValue("tip_cone/radial_position_heel", double.NaN);
          result[0] = System.Math.Abs(ABasicDataNode.GetValue("tip_cone/axial_position_heel", double.NaN));
          result[1] = Math.Atan(result[2] / result[0]);
          if (double.IsNaN(tipConeOffset) && !double.IsNaN(result[1]))
            tipConeOffset = result[0] - result[2] / Math.Tan(ABaseNominals.DeltaTip);
          if (double.IsNaN(result[1]))
          {
            if (double.IsNaN(result[0]))
              result[0] = ABaseNominals.HeelLength + tipConeOffset * Math.Cos(ABaseNominals.DeltaTip);
            if (double.IsNaN(result[2]))
              result[2] = result[0] * Math.Sin(ABaseNominals.DeltaTip);
            result[0] = result[0] * Math.Cos(ABaseNominals.DeltaTip) - tipConeOffset;
            result[1] = Math.Atan(result[2] / result[0]);
            if (result.IsNaN) return 1;
          }
          result[0] /= Math.Cos(result[1]); result[1] = Math.Abs(result[1]);
          ATipBoundary.Add(new TVector3D(result));
          break;
      }
      return 0;
    }

    /// <summary>
    /// Base cone angle from sin δb = sin δ0 · cos αt. Example: δ0 = 30° and αt = 20° give 0.5 ·
    /// 0.9397 = 0.4698, so δb ≈ 28.02°. AlphaRef and the signed PhiBaseDiff follow from δ0 and δb.
    /// </summary>
    private void InitializeBaseCone()
    {
      NominalFlankParameter.DeltaB = Math.Asin(Math.Sin(BaseNominals.Delta0) * Math.Cos(AlphaT));
      NominalFlankParameter.AlphaRef = BevelMath.AlphaAtCone(BaseNominals.Delta0, NominalFlankParameter.DeltaB);
      NominalFlankParameter.PhiBaseDiff = (BevelMath.SphericalInvolutePointAngle(BaseNominals.Delta0, NominalFlankParameter.DeltaB) - NominalFlankParameter.AlphaRef).AdjustBetaSign(BaseNominals.HelixDirection);
    }

    /// <summary>
    /// Estimates the flank cone, flips and shifts the points into the cone frame, collects the
    /// alpha range and applies the flank shift rotation. Only a failed estimation returns
    /// EvaluationError.
    /// </summary>
    private WorkpieceResult GridTest(TBevelPointResult[] AMeshPoints)
    {

      AlphaRange = new TInterval();
      RRange = new TInterval();

      var CsXi = TMatrix3x3.Identity;

      for (var i = 0; i < AMeshPoints.Count(); i++)
        RRange.Expand(AMeshPoints[i].XYZ.Norm);

      // EstimateConeParameter returns the identity as its rotation, so CsXi differs from identity
      // only through the flip below.
      if (EstimateConeParameter(AMeshPoints, out var delta, out var Z0, out CsXi) != WorkpieceResult.NoError)
        return WorkpieceResult.EvaluationError;

      if (delta < 0.0)
      {
        CsXi = TMatrix3x3.RotationMatrix(Math.PI, 0.0, 0.0) * CsXi;
        UpsideDown = true;
      }

      // Z0 snaps to whichever of 0 or ZOffset is closer. Example: Z0 = 0.3 and ZOffset = 10 give
      // 0.3 < 9.7, so Z0 becomes 0 and the cone center is left unchanged.
      if (Math.Abs(Z0) < Math.Abs(BaseNominals.ZOffset - Z0))
        Z0 = 0;
      else
      {
        Z0 = BaseNominals.ZOffset;
        NominalFlankParameter.ConeCenter[2] = BaseNominals.ZOffset;
      }

      foreach (var meshpoint in AMeshPoints)
      {
        // Coordinates are rebuilt from OriginalXYZ and OriginalUVW, so a repeated call starts
        // again from the loaded values instead of stacking transforms.
        meshpoint.XYZ = CsXi * meshpoint.OriginalXYZ + NominalFlankParameter.ConeCenter;
        meshpoint.UVW = CsXi * meshpoint.OriginalUVW;

        // Polar angle measured from the negative Z axis, using the distance from the Z axis
        // against -z.
        var vPhi = Math.Atan2(CommonMath.Hypot(meshpoint.XYZ[0], meshpoint.XYZ[1]), -meshpoint.XYZ[2]);
        AlphaRange.Expand(BevelMath.AlphaAtCone(vPhi, NominalFlankParameter.DeltaB));
      }

      // GridCalculate passes Gridpoints itself, so this rotation acts on the same points
      // transformed above.
      if (FlankShiftAngle != 0d)
      {
        var rotMat = TMatrix3x3.RotMatZ(FlankShiftAngle);
        foreach (var p in Gridpoints)
        {
          p.XYZ = rotMat*p.XYZ;
          p.UVW = rotMat*p.UVW;
        }
      }

      return WorkpieceResult.NoError;
    }

    /// <summary>gives a simple parameter estimation of a conical tooth flank</summary>
    private WorkpieceResult EstimateConeParameter(TBevelPointResult[] APoints, out double ADelta, out double AZ0, out TMatrix3x3 ARotMat)
    {
      // Outputs are preset so that the rotation stays the identity and Z0 and delta stay NaN
      // unless the fit sets them.
      ARotMat = TMatrix3x3.Identity;
      AZ0 = double.NaN;
      ADelta = double.NaN;

      var XZ = new List<TVector2D>();
      var YZ = new List<TVector2D>();
      var XY = new List<TVector2D>();

      foreach (var meshpoint in APoints)
      {
        // Despite the list name, each entry pairs z with the distance from the Z axis; only this
        // list's fit feeds the outputs.
        var point1 = new TVector2D(meshpoint.OriginalXYZ[2], CommonMath.Hypot(meshpoint.OriginalXYZ[0], meshpoint.OriginalXYZ[1]));
        XY.Add(point1);

        var point2 = new TVector2D(meshpoint.OriginalXYZ[0], CommonMath.Hypot(meshpoint.OriginalXYZ[1], meshpoint.OriginalXYZ[2]));
        XZ.Add(point2);

        var point3 = new TVector2D(meshpoint.OriginalXYZ[1], CommonMath.Hypot(meshpoint.OriginalXYZ[0], meshpoint.OriginalXYZ[2]));
        YZ.Add(point3);
      }

      var function1 = new TVector3D();
      var function2 = new TVector3D();
      var function3 = new TVector3D();

      // Each regression gives a line whose element 0 is used as the intercept and element 1 as the
      // slope in the residuals below.
      CommonMath.RegressionFunc2D(XZ.ToArray(), out function1, false, false, false);
      CommonMath.RegressionFunc2D(YZ.ToArray(), out function2, false, false, false);
      CommonMath.RegressionFunc2D(XY.ToArray(), out function3, false, false, false);

      var sum1 = 0.0;
      var sum2 = 0.0;
      var sum3 = 0.0;

      foreach (var point in XZ)
        sum1 += CommonMath.Sqr(point[1] - (function1[1] * point[0] + function1[0]));

      foreach (var point in YZ)
        sum2 += CommonMath.Sqr(point[1] - (function2[1] * point[0] + function2[0]));

      foreach (var point in XY)
        sum3 += CommonMath.Sqr(point[1] - (function3[1] * point[0] + function3[0]));

      // Root-mean-square residual of each line fit.
      sum1 = Math.Sqrt(sum1 / XZ.Count());
      sum2 = Math.Sqrt(sum2 / YZ.Count());
      sum3 = Math.Sqrt(sum3 / XY.Count());

      var sigma = Math.Min(sum1, Math.Min(sum2, sum3));

      var C3 = function3;
      // Z0 is where the fitted radius reaches zero, and delta is atan(-slope). Example: radius =
      // 50 - 0.5·z gives Z0 = 100 and delta = atan(0.5) ≈ 26.57°.
      AZ0 = -C3[0] / C3[1];
      ADelta = Math.Atan(-C3[1]);

      return WorkpieceResult.NoError;
    }

    /// <summary>fits flank parameter and sets the nominal points</summary>
    private TErrorInfo GridCalculate()
    {
      // The fit runs in stages: cone test, optional tool estimation on the reference line, a
      // base-cone fit on the reference column, then widening fits over the line, the whole grid
      // and the reference point, a modification polynomial, and a final polynomial-based pass.
      var estimation = new TBevelFlankFitResult(double.NaN);
      if (GridTest(Gridpoints) != WorkpieceResult.NoError)
      {
        return new TErrorInfo("Nominal mesh points " + Direction.ToString() + " flank do not fit", "{D6F50836-7268-4C39-BD1B-E83D8E5CA071}", WorkpieceResult.EvaluationError);
      }

      // The base cone is computed only while DeltaB is still NaN.
      if (CommonMath.IsNaN(NominalFlankParameter.DeltaB)) InitializeBaseCone();

      // The reference length is taken after GridTest has moved the points into the cone frame.
      estimation.LRef = ReferenceMeshpoint.XYZ.Norm;
      estimation.DeltaB = NominalFlankParameter.DeltaB;
      estimation.PhiBaseDiff = NominalFlankParameter.PhiBaseDiff;
      estimation.FitMode = BevelEvaluationMask.Offset | BevelEvaluationMask.ArcParameter;
      estimation.FlankForm = TBevelFlankForm.bevArc;

      // Points on the reference line drive the tool estimation and the lead-circle fit.
      var lineOfPitchPoints = Gridpoints.Where(gp => gp.LineIndex == ReferenceLineIndex).ToArray();

      // Tool estimation needs at least three points and runs only while the tool circle or
      // eccentricity is unknown.
      if (lineOfPitchPoints.Count() >= 3)
      {
        if (CommonMath.IsNaN(NominalFlankParameter.ToolCircle) || CommonMath.IsNaN(NominalFlankParameter.ToolEcc))
        {
          var estimationResult = BevelMath.EstimateFlankParameter(BaseNominals.HelixDirection, lineOfPitchPoints, estimation);
          // A continuous-helix result whose tool circle lies within 2 % of ReferenceLength of the
          // first point's TasterRadius is treated as straight. For example, a reference length of
          // 100 allows a difference of up to 2.
          if (estimation.FlankForm == TBevelFlankForm.bevHelixContinous && estimationResult == WorkpieceResult.NoError && Math.Abs(estimation.ToolCircle - Gridpoints[0].TasterRadius) < 0.02 * BaseNominals.ReferenceLength)
          {
            estimation.FlankForm = TBevelFlankForm.bevStraight;
            estimation.ToolCircle = 0;
          }
          // The detected flank form must match the declared one, otherwise the fit stops with
          // EvaluationError.
          if (BaseNominals.FlankForm != estimation.FlankForm)
          {
            return new TErrorInfo("Nominal grid points " + Direction.ToString() + " flank and flankform declaration do not match", "{1D9D2462-CDB5-492A-A6F8-6F366D70429F}", WorkpieceResult.EvaluationError);
          }
          estimation.Mue0 = BevelMath.CalculateMueGenerating(estimation, estimation.LRef);
          // The estimate replaces the fit object; DeltaB and PhiBaseDiff were copied into it
          // above.
          NominalFlankParameter = estimation;
        }
      }

      var columnOfPitchPoints = Gridpoints.Where(gp => gp.ColumnIndex == ReferenceColumnIndex).ToArray();
      var evalMask = BevelEvaluationMask.False;

      // The reference column, given three or more points, fits offset and base cone first.
      if (columnOfPitchPoints.Count() >= 3)
      {
        //Evaluation of offset by surface epsilon at reference line
        evalMask = BevelEvaluationMask.Offset | BevelEvaluationMask.BaseCone;

        // The mask is passed by ref and may change, so each stage sets it again before its call.
        var errorinfo = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, columnOfPitchPoints.ToArray(), NominalFlankParameter);
        if (errorinfo != null) return errorinfo;
      }

      //Kugel-Evolventenfläche iterative Berechnung
      evalMask = BevelEvaluationMask.Offset | BevelEvaluationMask.LeadCircle | BevelEvaluationMask.ArcParameter;

      // This reference-line stage runs even when the line has fewer than three points.
      var errorinfo1 = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, lineOfPitchPoints, NominalFlankParameter);
      if (errorinfo1 != null)
        return errorinfo1;

      // The reference length and alpha are taken from the fitted reference point, and Mue0 is
      // recomputed to match.
      NominalFlankParameter.LRef = ReferenceMeshpoint.R;
			NominalFlankParameter.AlphaRef = ReferenceMeshpoint.Alpha;
			NominalFlankParameter.Mue0 = BevelMath.CalculateMueGenerating(NominalFlankParameter, NominalFlankParameter.LRef);

      evalMask = BevelEvaluationMask.Offset | BevelEvaluationMask.LeadCircle | BevelEvaluationMask.BaseCone | BevelEvaluationMask.ArcParameter;

			var errorinfo2 = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, Gridpoints, NominalFlankParameter);
			if (errorinfo2 != null)
        return errorinfo2;

      evalMask = BevelEvaluationMask.Offset | BevelEvaluationMask.BaseCone | BevelEvaluationMask.ConeCorrection;
			var errorinfo3 = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, Gridpoints, NominalFlankParameter);
			if (errorinfo3 != null)
        return errorinfo3;

			evalMask = BevelEvaluationMask.Offset | BevelEvaluationMask.SecondEvaluation;
			// This evaluation covers only the reference point.
			var errorinfo4 = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, new TBevelPointResult[] { ReferenceMeshpoint }, NominalFlankParameter);
			if (errorinfo4 != null)
        return errorinfo4;

      NominalFlankParameter.Mue0 = BevelMath.CalculateMueGenerating(NominalFlankParameter, NominalFlankParameter.LRef);
			evalMask = BevelEvaluationMask.SecondEvaluation;
			var errorinfo5 = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, Gridpoints, NominalFlankParameter);
			if (errorinfo5 != null)
        return errorinfo5;

      NominalFlankParameter.LRef = ReferenceMeshpoint.R;
      NominalFlankParameter.AlphaRef = ReferenceMeshpoint.Alpha;

      NominalFlankModification = new TBevelFlankModification();

      // Values for Calculate are one less than the column and line counts, capped at 3 and 5.
      // Example: 4 columns and 9 lines give 3 and 5, and 2 columns give 1.
      var testAlphaRef = Math.Min(ColumnInterval.Length - 1, 3);
      var testRRef = Math.Min(LineInterval.Length - 1, 5);

      if (NominalFlankModification.Calculate(Gridpoints, testAlphaRef, testRRef, NominalFlankParameter.AlphaRef, NominalFlankParameter.LRef) != WorkpieceResult.NoError)
      {
        return new TErrorInfo("polynom calculation failed", "{2B413BDC-AE83-4014-8342-A9D2D166682E}", WorkpieceResult.GeneralError);
      }

			// The last pass uses PolynomBase as the fit mode, so the modification polynomial takes
			// part in the final offsets.
			NominalFlankParameter.FitMode = BevelEvaluationMask.PolynomBase;
			evalMask = BevelEvaluationMask.Offset;
			var errorinfo6 = BevelMath.KugelEvolventenFlaeche2015(this, ref evalMask, Gridpoints, NominalFlankParameter); //2. and further iteration
			if (errorinfo6 != null)
        return errorinfo6;

      // AlphaT now holds the fitted reference alpha, which StoreAdditionals writes as
      // generating_tool_angle.
      AlphaT = NominalFlankParameter.AlphaRef;

      // AlphaRange is widened, not reset, so it covers both the cone-based and the fitted alphas.
      foreach (var p in Gridpoints)
        AlphaRange.Expand(p.Alpha);

      // Null tells Load that every stage succeeded.
      return null;
    }

		/// <summary>
		/// Performs no checks and returns NoError in every case.
		/// </summary>
		public WorkpieceResult CheckNominals()
    {
      return WorkpieceResult.NoError;
    }

		/// <summary>
		/// Writes the fit results under the module's additionals path: one data node per flank
		/// direction and a grid element inside the shared grids node. Angles are converted from
		/// radians to degrees.
		/// </summary>
		public WorkpieceResult StoreAdditionals(IWorkpieceNX ARootWorkpiece)
    {
      //for backward compatibility
      var gridsAdditionals =
        ARootWorkpiece.DataStore.GetNodeExt("gear_data_interface_format/results/" + ARootWorkpiece.ModuleName + "/additionals/basics/grids", true);
      var dataNode =
        ARootWorkpiece.DataStore.GetNodeExt(
          "gear_data_interface_format/results/" + ARootWorkpiece.ModuleName + "/additionals/basics/data[@direction='" + Direction.ConvertToString() + "']",
          true, true);

      // The stored spiral angle is recomputed from the fit at LRef rather than taken from the
      // SpiralAngle property.
      var spiralAngle = BevelMath.CalculateBeta(NominalFlankParameter, NominalFlankParameter.LRef);

      dataNode.SetValue("base_cone_angle", NominalFlankParameter.DeltaB.RadToDeg());
      dataNode.SetValue("generating_tool_angle", AlphaT.RadToDeg());
      dataNode.SetValue("tool_circle_radius", NominalFlankParameter.ToolCircle);
      dataNode.SetValue("tool_eccentricity", NominalFlankParameter.ToolEcc);
      dataNode.SetValue("spiral_angle", spiralAngle.RadToDeg());
      dataNode.SetValue("mid_flank_offset", NominalFlankParameter.PhiFit.RadToDeg());
      dataNode.SetValue("cone_correction", NominalFlankParameter.ConeCorrection);
      dataNode.SetValue("mean_deviation", NominalFlankParameter.Sigma);
      var node = dataNode.AddElement("modification_polynom2D").SetAttributeValue("max_alpha_order", NominalFlankModification.MaxAlphaOrder);
      node.SetAttributeValue("max_r_order", NominalFlankModification.MaxROrder);
      node.SetAttributeValue("alpha_ref", NominalFlankModification.AlphaRef, false);
      node.SetAttributeValue("r_ref", NominalFlankModification.RRef, false);

      // Coefficients are written with r as the outer loop and alpha as the inner loop, and each
      // element carries both indices as attributes.
      for (var indexR = 0; indexR <= NominalFlankModification.MaxROrder; indexR++)
      {
        var IndexAlpha = "";
        for (var indexAlpha = 0; indexAlpha <= NominalFlankModification.MaxAlphaOrder; indexAlpha++)
        {
          var coefficient = NominalFlankModification.Coefficient[indexAlpha, indexR];
          var coeffNode = node.AddElement("coefficient").SetValue(coefficient);
          coeffNode.SetValue("@index_alpha", indexAlpha);
          coeffNode.SetValue("@index_r", indexR);
          IndexAlpha = IndexAlpha + coefficient.ToString("G8", System.Globalization.CultureInfo.InvariantCulture) + "\t ";
        }
      }

      var gridNode = gridsAdditionals;
      // The grid element is added only when there are grid points to store.
      if (Gridpoints.Length != 0)
      {
        IXMLDOMNode gridpointsNode = gridNode.AddElement("grid");
        gridpointsNode.SetAttributeValue("direction", Direction.ConvertToString());
        for (var i = 0; i < Gridpoints.Length; i++)
          Gridpoints[i].Store(gridpointsNode, true);
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Assigns line and column indices to a point by matching its nominal length and conical angle
    /// against the intervals built by Load. It returns false for a null point, NaN coordinates or
    /// no matching interval.
    /// </summary>
    public bool SetIndices(TBevelPointResult point)
    {

      if (point == null || point.NominalXYZ.IsNaN) return false;
      var lineIndex = -1;
      var length = point.NominalXYZ.Norm;
      // When intervals overlap, the last matching index, which is the highest one, wins. Example:
      // line intervals [40,42] and [45,47] put a length of 46 on the second line.
      for (var index = LineInterval.Start; index <= LineInterval.End; index++)
      {
        if (length.IsInInterval(RefLineLengthIntervals[index]))
          lineIndex = index;
      }

      // A failed line match leaves the point untouched, but a failed column match returns false
      // after LineIndex has already been set.
      if (lineIndex == -1) return false;
      point.LineIndex = lineIndex;

      var columnIndex = -1;
      var angle = point.NominalXYZ.ConicalAngle;
      for (var index = ColumnInterval.Start; index <= ColumnInterval.End; index++)
      {
        if (angle.IsInInterval(RefColumnDeltaIntervals[index]))
          columnIndex = index;
      }

      if (columnIndex == -1) return false;
      point.ColumnIndex = columnIndex;

      return true;
    }

  }
}
