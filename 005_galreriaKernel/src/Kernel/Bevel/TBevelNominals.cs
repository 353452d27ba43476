/*
 * Holds the nominal geometry of a bevel gear read from an XML basic-data node, and turns measured
 * probe points into angular offsets and tooth counting indices. DoLoadNominals reads the scalar
 * values, picks the flank form and loads the left and right flank nominals. It then derives the
 * reference length, the tooth thickness angle and a height-correction polynomial, in that order,
 * because each step reads values set by the earlier ones. CalculateFeedin matches a measured point
 * to a flank grid point and passes the fitted angle to DoCalculateRelativeAngle, which sets Phi0
 * and the write-once Offset. Sphere-based and axial calculations throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
  using Common;
  using KernelMathLayer;

  public class
  TBevelNominals : TNominals
  {
    /// <summary>
    /// Starts as NaN. The setter only writes while the field is still NaN, so Offset keeps the
    /// first value assigned and ignores every later assignment.
    /// </summary>
    protected double _Offset = Double.NaN;
    public double Offset
    {
      get
      {
        return _Offset;
      }
      internal set
      {
        if (Double.IsNaN(_Offset))
        {
          _Offset = value;
        }
      }
    }
    /// <summary>
    /// Polynomial of polar angle over radius fitted in CalculateHeightCorrectionPoly. Its first
    /// coefficient is reduced by the fitted angle at the mean reference meshpoint radius.
    /// </summary>
    public TVector3D HeightCorrectionPolynom { get; internal set; }

    public TFlankNominalsContainer<TBevelNominals, TBevelFlankNominals> Flanks { get; private set; }

    public TBevelFlankForm FlankForm { get; protected set; }
    public double HeelLength { get; protected set; }
    public double HeelDiameter { get; protected set; }
    public double ToeLength { get; protected set; }
    public double Delta0 { get; protected set; } // Ritzelkegelwinkel
    public double ToothThicknessAngle { get; protected set; }
    public Kernel.KernelMathLayer.Bevel.TBevelToothForm ToothForm { get; protected set; }
    public double DeltaRoot { get; protected set; }
    public double DeltaTip { get; protected set; }

    public double ToothHeight { get; protected set; }
    public double ReferenceLength { get; protected set; }
    public double Module { get; protected set; }
    public double ZOffset { get; protected set; } // =mounting_distance
    public double ZOffsetDiff { get; protected set; }
    public double SpiralAngle { get; protected set; }
    public override double HelixAngle
    {
      get
      {
        return SpiralAngle;
      }
    }

    public override double ReferenceRadius { get; protected set; }

    public TFlankDirection FirstDirection { get; protected set; }

    public
    TBevelNominals()
    {
      // Both flanks are created here with a back reference to this instance, so Flanks[Left] and
      // Flanks[Right] already exist when DoLoadNominals loads them.
      Flanks = new TFlankNominalsContainer<TBevelNominals, TBevelFlankNominals>(new TBevelFlankNominals(this), new TBevelFlankNominals(this));
    }

    protected override WorkpieceResult
    DoLoadNominals(IWorkpieceNX ARootWorkpiece, MSXML2.IXMLDOMNode ABasicdataNode)
    {
      WorkpieceResult res;
      if ((res = base.DoLoadNominals(ARootWorkpiece, ABasicdataNode))
        .IsNotOK())
      { return res; }
      // The direction attribute defaults to "straight". The lambda sets res only when the string
      // cannot be converted, and the check below detects that.
      HelixDirection = DOMDocumentExtension
        .GetValue(ABasicdataNode, "spiral_angle/@direction", "straight")
        .TryConvertToHelixDirection(
        THelixDirection.Straight
        , (str_direction) => res = WorkpieceResult.InvalidNominalParameter);
      if (res.IsNotOK())
      { // alle Fehler über Workpiece melden
        // The error is attached to the parent of the workpiece results node and always returns
        // InvalidNominalParameter.
        return ARootWorkpiece.ResultsNode.parentNode
        .SetErrorInfo(ARootWorkpiece?.Logger, "invalid nominal_data(helix_direction)", "{2CC03E7A-90CD-4368-A67E-31A4EBD39E9C}"
          , WorkpieceResult.InvalidNominalParameter);
      }
      // Missing values become NaN; CalculateReferenceLength later fills some of them from other
      // values.
      Module = DOMDocumentExtension.GetValue(ABasicdataNode, "module", Double.NaN);
      Delta0 = CommonMath.DegToRad(DOMDocumentExtension.GetValue(ABasicdataNode, "pitch_cone_angle", Double.NaN));
      ZOffset = DOMDocumentExtension.GetValue(ABasicdataNode, "pitch_tip_offset", 0.0);
      // mounting_distance overrides pitch_tip_offset when both are present; with neither, ZOffset
      // stays 0.
      ZOffset = DOMDocumentExtension.GetValue(ABasicdataNode, "mounting_distance", ZOffset);
      if (HelixDirection == THelixDirection.Straight)
      {
        SpiralAngle = 0.0;
      }
      else
      {
        // Degrees are converted to radians, then the sign is adjusted to the helix direction.
        SpiralAngle = CommonMath.DegToRad(DOMDocumentExtension.GetValue(ABasicdataNode, "spiral_angle", Double.NaN))
      .AdjustBetaSign(HelixDirection);
      }
      // A missing pitch_diameter gives NaN, which makes CalculateReferenceLength derive the radius
      // from the heel and toe lengths.
      ReferenceRadius = 0.5 * DOMDocumentExtension.GetValue(ABasicdataNode, "pitch_diameter", Double.NaN);
      ReferenceLength = DOMDocumentExtension.GetValue(ABasicdataNode, "reference_length", Double.NaN);
      HeelDiameter = DOMDocumentExtension.GetValue(ABasicdataNode, "heel_diameter", Double.NaN);
      DeltaRoot = CommonMath.DegToRad(DOMDocumentExtension.GetValue(ABasicdataNode, "root_cone_angle", Double.NaN));
      DeltaTip = CommonMath.DegToRad(DOMDocumentExtension.GetValue(ABasicdataNode, "tip_cone_angle", Double.NaN));
      ToothThicknessAngle =
        CommonMath.DegToRad(DOMDocumentExtension.GetValue(ABasicdataNode, "tooththickness_angle", Double.NaN));

      // Lower-casing makes the match case-insensitive. An empty or unknown type falls to the
      // default branch, which chooses straight or arc from the helix direction.
      string str = DOMDocumentExtension.GetValue(ABasicdataNode, "helix_type", "").ToLower();
      switch (str)
      {
        case "bevel_straight":
          HelixDirection = THelixDirection.Straight;
          FlankForm = TBevelFlankForm.bevStraight;
          break;

        case "bevel_continous_helix":
          FlankForm = TBevelFlankForm.bevHelixContinous;
          break;
        case "bevel_arc":
          FlankForm = TBevelFlankForm.bevArc;
          break;
        case "bevel_involute":
          FlankForm = TBevelFlankForm.bevInvolute;
          break;
        case "bevel_epicycloid":
          throw new Exception("ist leer hier richtig ???");
        default:
          if (HelixDirection == THelixDirection.Straight)
          {
            FlankForm = TBevelFlankForm.bevStraight;
          }
          else
          {
            FlankForm = TBevelFlankForm.bevArc;
          }
          break;
      }
      // load flanks
      res = Flanks[TFlankDirection.Left].Load(ARootWorkpiece, this, TFlankDirection.Left);
      if (res.IsNotOK())
      {
        return res;
      }
      res = Flanks[TFlankDirection.Right].Load(ARootWorkpiece, this, TFlankDirection.Right);
      if (res.IsNotOK())
      {
        return res;
      }
      // FirstDirection is set only when exactly one flank has a zero flank shift angle; otherwise
      // it keeps its previous value.
      if (Flanks[TFlankDirection.Left].FlankShiftAngle == 0.0 && Flanks[TFlankDirection.Right].FlankShiftAngle != 0.0)
      {
        FirstDirection = TFlankDirection.Left;
      }
      else if (Flanks[TFlankDirection.Right].FlankShiftAngle == 0.0 && Flanks[TFlankDirection.Left].FlankShiftAngle != 0.0)
      {
        FirstDirection = TFlankDirection.Right;
      }
      // Both derived steps must run after the flanks are loaded, because they read flank shift
      // angles, meshpoints and grid points.
      res = CalculateReferenceLength();
      if (res.IsNotOK())
      {
        return res;
      }
      res = CalculateHeightCorrectionPoly();

      return res;
    }

    private WorkpieceResult
    CalculateReferenceLength()
    {
      // A reference length from the node is kept. Otherwise it comes from the radius as R /
      // sin(Delta0), e.g. R = 50 and Delta0 = 30° give 100. Failing that, it is the mean of heel
      // and toe lengths, and the radius becomes L·sin(Delta0).
      if (CommonMath.IsNaN(ReferenceLength))
      {
        // Fails only when a heel or toe length and the reference radius are both missing.
        if (CommonMath.IsNaN(HeelLength) || CommonMath.IsNaN(ToeLength))
        {
          if (CommonMath.IsNaN(ReferenceRadius))
          {
            return WorkpieceResult.InvalidNominalParameter;
          }
        }
        if (CommonMath.IsNaN(ReferenceRadius))
        {
          ReferenceLength = 0.5 * (HeelLength + ToeLength);
          ReferenceRadius = ReferenceLength * Math.Sin(Delta0);
        }
        else
        {
          ReferenceLength = ReferenceRadius / Math.Sin(Delta0);
        }
      }

      if (!CommonMath.IsNaN(FaceWidth) && !CommonMath.IsNaN(ReferenceRadius))
      {
        // When the heel length lies within 10 % of the face width of the reference length, the
        // length moves half a face width inward. For example, FaceWidth 20, HeelLength 100 and
        // ReferenceLength 99 give |1| < 2, so 89.
        if (Math.Abs(HeelLength - ReferenceLength) < 0.1 * FaceWidth)
        {
          ReferenceLength = ReferenceLength - 0.5*FaceWidth;
        }
      }

      // The left shift angle is normalized into the 2π window around the right one before
      // differencing. A zero result falls back to the angular distance between the two reference
      // meshpoints.
      double flankshift = Math.Abs(Flanks[TFlankDirection.Right].FlankShiftAngle
        - CommonMath.Normalize2FirstValue(Flanks[TFlankDirection.Left].FlankShiftAngle, CommonMath.TWO_PI, Flanks[TFlankDirection.Right].FlankShiftAngle));
      if (flankshift == 0.0)
      {
        double a_right = Flanks[TFlankDirection.Right].ReferenceMeshpoint.XYZ.PolarAngle;
        double a_left = CommonMath.Normalize2FirstValue(Flanks[TFlankDirection.Left].ReferenceMeshpoint.XYZ.PolarAngle, CommonMath.TWO_PI, a_right);
        flankshift = Math.Abs(a_right - a_left);
      }

      // A thickness angle given in the node wins. Otherwise the flank shift is used, and failing
      // that π/Zz, e.g. 0.157 rad for Zz = 20.
      if (CommonMath.IsNaN(ToothThicknessAngle))
      {
        if (flankshift > 0.0)
        {
          ToothThicknessAngle = flankshift;
        }
        else
        {
          ToothThicknessAngle = Math.PI / Zz; // sicher nicht exakt
        }
      }

      return WorkpieceResult.NoError;
    }

    internal double
    DoCalculateTeethCountingAngle(TFlankDirection AFlankDirection, double APhiFit, int APresetToothNo)
    {
      // X combines the flank sign with the nominal orientation, and C1 is the internal/external
      // sign.
      double X = AFlankDirection.AsDouble() * NominalOrientation.AsDouble();
      double C1 = InternalExternal.AsDouble();

      double halfToothThicknessAngle = 0.5 * ToothThicknessAngle;
      double phiFit = APhiFit;
      // Moves the fit angle from the flank to the gap centre or the tooth centre. With X·C1 = 1,
      // Pitch 0.314 and thickness 0.157, gaps add 0.0785 and teeth subtract 0.0785. A NaN result
      // leaves Phi0 unchanged.
      if (TeethCountingGaps == TCountingType.Gaps)
      {
        phiFit = APhiFit + X * C1 * (0.5 * Pitch - halfToothThicknessAngle);
      }
      else
      {
        phiFit = APhiFit - X * C1 * halfToothThicknessAngle;
      }
      if (!CommonMath.IsNaN(phiFit))
      {
        Phi0 = BaseAngleFromPresetTooth(phiFit, APresetToothNo);
      }

      return phiFit;
    }

    public double
    DoCalculateRelativeAngle(double AOffset, int APresetToothNo)
    {
      // For external gears, subtracts half the thickness angle from the offset plus the right
      // reference polar angle. Otherwise, half of (pitch − thickness) is added instead, signed by
      // nominal orientation.
      double offa = AOffset + Flanks[TFlankDirection.Right].ReferenceMeshpoint.XYZ.PolarAngle - 0.5 * ToothThicknessAngle
        * NominalOrientation.AsDouble();
      if (InternalExternal != TInternalExternal.External)
      {
        offa = (AOffset + Flanks[TFlankDirection.Right].ReferenceMeshpoint.XYZ.PolarAngle) + 0.5 * (Pitch - ToothThicknessAngle)
          * NominalOrientation.AsDouble();
      }

      if (!Double.IsNaN(offa))
      {
        Phi0 = BaseAngleFromPresetTooth(offa, APresetToothNo);
      }
      // Because Offset is write-once, this only takes effect on the first call after construction.
      Offset = BaseAngleFromPresetTooth(AOffset, APresetToothNo);
      return offa;
    }

    public override double
    GetDiameterFromString(string ADiameterName)
    {
      switch (ADiameterName)
      {
        // An empty name is treated as pitch_diameter.
        case "":
        case "pitch_diameter":
          return ReferenceRadius * 2;
        case "reference_point":
          // The radii of the two flank reference meshpoints are summed, which equals a diameter
          // when both lie at the same radius.
          return Flanks[TFlankDirection.Left].ReferenceMeshpoint.XYZ.Radius + Flanks[TFlankDirection.Right].ReferenceMeshpoint.XYZ.Radius;
        default:
          // Other names go to the base class; a non-finite result becomes NaN.
          double AdditionalDiameter = base.GetDiameterFromString(ADiameterName);
          if (CommonMath.IsDoubleFinite(AdditionalDiameter))
          {
            return AdditionalDiameter;
          }
          break;
      }
      return Double.NaN;
    }

    public override int
    CalculateCountingIndex(double ACountingAngle, double ARadius = Double.NaN)
    {
      double heightCorrection = 0.0;
      // With a finite radius, the height-correction angle at that radius is removed before
      // normalizing.
      if (CommonMath.IsDoubleFinite(ARadius))
      {
        heightCorrection = CalculateHeightCorrectionPolarAngle(ARadius);
      }

      double offsetAngle = (ACountingAngle - heightCorrection).NormalizeAngle();
      Phi0 = offsetAngle;

      double relangle = ((double)AngularDirection * (offsetAngle-Phi0)).NormalizeAngle();
      // The index is the rounded number of pitches modulo Zz rounded up, e.g. relangle 0.63 and
      // Pitch 0.314 give 2.006 → 2, and mod 20 gives 2.
      return (int)Math.Round(relangle / (Pitch)).Mod(Zz.RoundUp());
    }
    #region V8 7.2.23017.3
    public int
    CalculateCountingIndexRelative(double AOffsetAngle)
    {
      // Assigns only when Offset is still NaN.
      Offset = AOffsetAngle;
      double relangle = ((double)AngularDirection * (AOffsetAngle - Offset)).NormalizeAngle();
      return (int)Math.Round(relangle/ (Pitch)).Mod(Zz.RoundUp());
    }

    #endregion
    public WorkpieceResult
    CalculateHeightCorrectionPoly()
    {
      List<TVector2D> input = new List<TVector2D>();
      // Uses only the grid points of the last line on each flank, and pairs right and left points
      // by their position in these arrays.
      TBevelPointResult[] right = Flanks[TFlankDirection.Right].Gridpoints
        .Where(pt => pt.LineIndex == Flanks[TFlankDirection.Right].LineInterval.End)
        .ToArray();
      TBevelPointResult[] left = Flanks[TFlankDirection.Left].Gridpoints
        .Where(pt => pt.LineIndex == Flanks[TFlankDirection.Left].LineInterval.End)
        .ToArray();
      for (int iy = 0; iy < Math.Min(right.Count(), left.Count()); iy++)
      {
        double radius = 0.5 * (right[iy].R + left[iy].R);
        // The tooth-middle angle is the right angle plus half the normalized left-minus-right
        // difference, which keeps the midpoint correct across the ±π wrap.
        double phi = right[iy].XYZ.PolarAngle + (left[iy].XYZ.PolarAngle - right[iy].XYZ.PolarAngle).NormalizeAngle(true) * 0.5;
        if (CommonMath.IsDoubleFinite(radius) && CommonMath.IsDoubleFinite(phi))
        {
          input.Add(new TVector2D(radius, phi));
        }
      }
      // A quadratic fit needs at least three finite pairs.
      if (input.Count < 3)
      {
        return WorkpieceResult.InvalidNominalParameter;
      }
      TVector3D result;
      if (!CommonMath.RegressionFunc2D(input.ToArray(), out result, true, false, false))
      {
        return WorkpieceResult.InvalidNominalParameter;
      }
      // The fit is evaluated at the mean reference meshpoint radius and subtracted from the first
      // coefficient.
      var value = CommonMath.PolynomValue((0.5 * (Flanks[TFlankDirection.Right].ReferenceMeshpoint.R
        + Flanks[TFlankDirection.Left].ReferenceMeshpoint.R)), result);
      HeightCorrectionPolynom = new TVector3D(result[0] - value, result[1], result[2]);

      // calculate the height correction phi along the reference cone
      var count = input.Count;
      for (int iI = 0; iI < count; iI++)
      {
        input.Add(new TVector2D(input[iI][0], CalculateHeightCorrectionPolarAngle(input[iI][0]) + value));
      }

      return WorkpieceResult.NoError;
    }

    public double
    CalculateHeightCorrectionPolarAngle(TPointResult APoint)
    {
      TVector3D v = APoint.XYZ;
      // If a nominal normal exists and the point is not yet transformed, the probe radius is
      // removed along that normal. The polynomial is then evaluated at the distance from the
      // origin.
      if (!APoint.NominalUVW.IsNaN && !APoint.Status.TestOneFlag(StatusMask.VectorTransformed))
      {
        // backtransform
        v -= APoint.TasterRadius * APoint.NominalUVW;
      }
      return CommonMath.PolynomValue(v.Norm, HeightCorrectionPolynom);
    }

    public double
    CalculateHeightCorrectionPolarAngle(double ARadius)
    {
      return CommonMath.PolynomValue(ARadius, HeightCorrectionPolynom);

    }

    protected override WorkpieceResult
    DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, MSXML2.IXMLDOMNode AAdditionaldataNode)
    {
      WorkpieceResult res;
      // Angles are stored in degrees and the radius as a diameter. The left flank then the right
      // flank store their data, and the first failure is returned.
      DOMDocumentExtension.SetValue(AAdditionaldataNode, "tooth_thickness_angle", CommonMath.RadToDeg(ToothThicknessAngle));
      DOMDocumentExtension.SetValue(AAdditionaldataNode, "pitch_diameter", 2 * ReferenceRadius);
      DOMDocumentExtension.SetValue(AAdditionaldataNode, "Phi0", CommonMath.RadToDeg(Phi0));
      if ((res = Flanks[TFlankDirection.Left].StoreAdditionals(ARootWorkpiece))
        .IsNotOK())
      {
        return res;
      }
      if ((res = Flanks[TFlankDirection.Right].StoreAdditionals(ARootWorkpiece))
        .IsNotOK())
      {
        return res;
      }
      return WorkpieceResult.NoError;
    }

    public override double
    CalculateFeedin(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection, int APresetCountingNo)
    {
      var Flank = Flanks[AFlankDirection];
      // Only the first measured point is used; an empty sequence gives NaN.
      TPointResult measPoint = APoints.FirstOrDefaultIfEmpty(null);
      if (measPoint == null)
      {
        return Double.NaN;
      }
      TBevelPointResult refPoint = Flank.ReferenceMeshpoint;
      // The nominal probe-centre position is the reference meshpoint shifted by the probe radius
      // along its normal.
      TVector3D nomOuter = Flank.ReferenceMeshpoint.XYZ + measPoint.TasterRadius
        * Flank.ReferenceMeshpoint.UVW;
      double refDist = nomOuter.Distance(TVector3D.Zero);
      double mesdiff = refDist - measPoint.XYZ.Distance(TVector3D.Zero);
      // A measured point more than 25 % closer to the origin than that nominal position is shifted
      // by −ZOffset in Z. Its FN and F are zeroed, which modifies the caller's point.
      if (mesdiff > 0.25 * refDist)
      {
        TVector3D tv3value = new TVector3D(measPoint.XYZ.X, measPoint.XYZ.Y, measPoint.XYZ.Z - ZOffset);
        measPoint.XYZ = tv3value;
        measPoint.FN = 0;
        measPoint.F = 0;
        mesdiff = refDist - measPoint.XYZ.Distance(TVector3D.Zero);
      }
      // Combines the arc along the cone angle with the radial difference.
      double gridDist = CommonMath.Hypot(refDist * (nomOuter.ConicalAngle - measPoint.XYZ.ConicalAngle), mesdiff);
      // The tolerance is the arc between the reference point and the grid point one line before it
      // in the same column; First throws when that point is absent.
      double deadrad =

      Math.Abs(refDist * (nomOuter.ConicalAngle - Flank.Gridpoints
      .Where(nompt => nompt.LineIndex == (Flank.ReferenceLineIndex - 1)
      && nompt.ColumnIndex == Flank.ReferenceColumnIndex)
      .First().XYZ.ConicalAngle));
      // Outside the tolerance, the nearest grid point by conical distance is searched, and if it
      // is still outside, NaN is returned.
      if (gridDist > deadrad)
      {
        foreach (var pt in Flank.Gridpoints)
        {
          double testDist = BevelMath.ConicalPositionDistance(pt, measPoint);
          if (testDist < gridDist)
          {
            refPoint = pt;
            gridDist = testDist;
          }
        }
        if (gridDist > deadrad)
        {
          return Double.NaN;
        }
      }

      double diffa = BevelMath.BevelPointSimpleFit(refPoint, measPoint);
      // In CZ mode, right flank with tooth counting, one pitch signed by internal/external is
      // added.
      if ((TeethCountingIndexMode == TCountingIndexMode.CZ)
        && (AFlankDirection == TFlankDirection.Right)
        && (TeethCountingGaps == TCountingType.Teeth))
      {
        diffa += InternalExternal.AsDouble() * Pitch;
      }
      return DoCalculateRelativeAngle(diffa, APresetCountingNo);
    }

    public override double DoCalculateNominalSphereSteps(double AZ00, double ASphereDiameter, out double ALeftStep, out double ARightStep)
    {
      throw new NotSupportedException();
    }

    public override TVector3D DoCalculateNominalSpherePosition(double AOffsetRight, double AOffsetLeft, double AZ00, double ASphereDiameter)
    {
      throw new NotSupportedException();
    }

    public override double CalculateFlankBestfitOffset(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection)
    {
      throw new NotSupportedException();
    }

    public override bool
    ResetPhi0()
    {
      if (Double.IsNaN(Phi0))
      {
        return false;
      }
      // Clears the backing field directly; returns false when Phi0 was already NaN.
      _Phi0 = Double.NaN;
      return true;
    }

    public override double DoCalculateNominalToothThickness(double AZ00, double ARadius)
    {
      // Arc length at the radius, e.g. 0.157 rad · 50 = 7.85.
      return ToothThicknessAngle * ARadius;
    }

    public override double DoCalculateNominalSphereDistance(double AZ00, double ASphereDiameter)
    {
      throw new NotSupportedException();
    }

    internal override double
    DoCalculateRadialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
    {
      // The signed, normalized angle difference is converted to arc length at the radius, with the
      // sign flipped for internal gears.
      return InternalExternal.AsDouble() * CommonMath.NormalizeAngle(APhiLeft - APhiRight, true) * ARadius;
    }

    internal override double
    DoCalculateRadialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
    {
      // Removes the nominal tooth thickness angle from the flank difference before converting to
      // arc length.
      return InternalExternal.AsDouble() * CommonMath.NormalizeAngle(APhiRight - APhiLeft - ToothThicknessAngle, true) * ARadius;
    }

    internal override double
    DoCalculateAxialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
    {
      throw new NotSupportedException();
    }

    internal override double
    DoCalculateAxialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius)
    {
      throw new NotSupportedException();
    }
    internal override double
    NeighboringToothOffset()
    {
      // One pitch in the nominal orientation.
      return NominalOrientation.AsDouble() * Pitch;
    }

    protected override double ConversionFactorFromTransverse(double ARadius, TDeviationDirection ADestinationDirection)
    {
      // Transverse to normal multiplies by cos(SpiralAngle), e.g. 35° gives 0.819; any other
      // direction value gives NaN.
      switch (ADestinationDirection)
      {
        case TDeviationDirection.Axial:
          throw new NotSupportedException();
        case TDeviationDirection.Normal:
          return Math.Cos(SpiralAngle);
        case TDeviationDirection.Transverse:
          return 1.0;
      }
      return double.NaN;
    }

    protected override double ConversionFactorToTransverse(double ARadius, TDeviationDirection ASourceDirection)
    {
      // The inverse factor, e.g. 1/cos 35° = 1.221; any other direction value gives NaN.
      switch (ASourceDirection)
      {
        case TDeviationDirection.Axial:
          throw new NotSupportedException();
        case TDeviationDirection.Normal:
          return 1 / Math.Cos(SpiralAngle);
        case TDeviationDirection.Transverse:
          return 1.0;
      }
      return double.NaN;
    }
  }
}
