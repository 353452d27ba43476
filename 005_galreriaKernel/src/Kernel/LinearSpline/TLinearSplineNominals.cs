/*
 * Holds the nominal geometry of a linear spline and reads it from an XML basic-data node. The
 * spline is either a serrated spline, described by tooth and gap angles, or a key-type spline,
 * described by a key width. DoLoadNominals reads the values in a fixed order because later ones
 * are derived from earlier ones: module, helix angle, reference radius, model, angles or key
 * width, then the tooth thickness on the reference radius. It finishes by loading the two flank
 * objects created in the constructor. The fit methods pass measured points to LinearSplineMath and
 * turn the fitted offset into Phi0 and the write-once Offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
  public class TLinearSplineNominals : TCylindricNominals
  {
    /// <summary>
    /// Left and right flank nominals; both are built in the constructor with this object as owner
    /// and filled at the end of DoLoadNominals.
    /// </summary>
    public TFlankNominalsContainer<TLinearSplineNominals, TLinearFlankNominals> Flanks { get; private set; }
    public TSplineModel Model { get; private set; }

    public double Mn { get; protected set; }
    public double Beta { get; protected set; }
    /// <summary>
    /// Signed helix angle: Beta multiplied by the helix direction's numeric value, so it is 0 for a
    /// straight spline because Beta is set to 0 there.
    /// </summary>
    public override double HelixAngle => HelixDirection.AsDouble() * Beta;

    public override double ReferenceRadius { get; protected set; }

    public double GapAngle { get; protected set; }
    public double ToothAngle { get; protected set; }

    public double KeyWidth { get; protected set; }

    /// <summary>
    /// Arc length of the tooth on the reference radius; for the key model it is the arc spanned by
    /// the key-width chord.
    /// </summary>
    public double ToothThicknessR0 { get; internal set; }

    protected double _Offset;
    public double Offset
    {
      get => _Offset;
      internal set
      {
        // Write-once guard: the constructor sets NaN, and the first non-NaN assignment freezes the
        // value for all later fits.
        if (double.IsNaN(_Offset))
          _Offset = value; // kann nur einmal geschrieben werden: beim Fit 
      }
    }

    public TLinearSplineNominals(): base()
    {
      Flanks = new TFlankNominalsContainer<TLinearSplineNominals, TLinearFlankNominals>(
        new TLinearFlankNominals(this), new TLinearFlankNominals(this));
      _Offset = double.NaN;
    }

    protected override WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode ABasicdataNode)
    {
      WorkpieceResult result;
      // A non-OK base result aborts loading; any other non-NoError base result is recorded below
      // but loading continues.
      if ((result = base.DoLoadNominals(ARootWorkpiece, ABasicdataNode)).IsNotOK())
        return result;
      if (result != WorkpieceResult.NoError)
        ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
          EvaluationError.IsInvalidNominalData("axial_module"), "{1EED05CB-180E-4CC4-98D4-4552C39EA49E}", WorkpieceResult.InvalidNominalParameter);

      // A missing reference_diameter leaves NaN here; it is derived from module and tooth count
      // further down.
      ReferenceRadius= .5 * ABasicdataNode.GetValue("reference_diameter", double.NaN);

      // Straight spline: the reference module is diameter over tooth count, for example 40 / 20 =
      // 2.
      var refmodule = 2 * ReferenceRadius / Zz;
      if (HelixDirection == THelixDirection.Straight)
      {
        Mx = double.PositiveInfinity;
        Beta = 0;
      }
      else
      {
        Beta = CommonMath.DegToRad(ABasicdataNode.GetValue("helix_angle", double.NaN)).AdjustBetaSign(HelixDirection);
        if (CommonMath.IsNaN(Beta))
          return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, "invalid nominal_data(helix_angle)", "{D2189EDE-26FE-4C95-B08B-86ABFB8EE32A}", WorkpieceResult.InvalidNominalParameter);

        // Helical: normal module = d / Zz · cos β and axial module = mn / sin|β|; for d = 40, Zz =
        // 20, β = 30° this gives 1.732 and 3.464.
        refmodule =2* ReferenceRadius / Zz * System.Math.Cos(Beta);
        Mx = refmodule / System.Math.Sin(System.Math.Abs(Beta));
      }

      // normal_module defaults to the module derived from the diameter, so giving only one of the
      // two is enough.
      Mn = ABasicdataNode.GetValue("normal_module", refmodule);
      // A mismatch is only logged, not rejected, and only when both values are NaN or both are
      // not.
      if (!CommonMath.IsEqual(Mn, refmodule) && !(CommonMath.IsNaN(refmodule) ^ CommonMath.IsNaN(Mn)))
        ARootWorkpiece.Logger?.Error("normal_module != reference_diameter / Zz {411A85BF-4A36-4E82-B948-E8D155929621}");
      // A straight spline has an infinite Mx, so it cannot be loaded without some module.
      if (CommonMath.IsNaN(Mn) && !CommonMath.IsDoubleFinite(Mx))
        return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, 
          "invalid nominal_data(normal_module)", "{FF4C63E5-70AA-4417-8B45-8E907AC8FB67}", WorkpieceResult.InvalidNominalParameter);


      // Fallback radius R = Zz · mn / (2 cos β); for Zz = 20, mn = 2, β = 0 this gives 20.
      if (CommonMath.IsInfinityOrNaN(ReferenceRadius))
        ReferenceRadius = Zz * Mn / 2.0 / System.Math.Cos(Beta);

      string modelString = ABasicdataNode.GetValue("linear_model", "");
      // An empty or unknown model string falls back to Serrated_spline unless the conversion
      // reports a failure through the callback, which marks result as invalid.
      Model = modelString.TryConvertToSplineModel(TSplineModel.Serrated_spline, s => result = WorkpieceResult.InvalidNominalParameter);
      if (result.IsNotOK())
        return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
          "Spline model not defined", "{38733A20-2B72-4EA7-8B40-EE9671EF205D}", WorkpieceResult.InvalidNominalParameter);
      if (Model == TSplineModel.Serrated_spline)
      {
        ToothAngle = CommonMath.DegToRad(ABasicdataNode.GetValue("tooth_angle", double.NaN));
        // A tooth angle is mandatory only when counting gaps, and a gap angle only when counting
        // teeth; the other one is derived from it below.
        if (double.IsNaN(ToothAngle) || ToothAngle < 0)
          if (TeethCountingGaps == TCountingType.Gaps)
            return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
              "invalid nominal_data", "{6C4D9C87-F5D1-44E7-8A6D-26700E207E9C}", WorkpieceResult.InvalidNominalParameter);
        GapAngle = CommonMath.DegToRad(ABasicdataNode.GetValue("gap_angle", double.NaN));
        if (double.IsNaN(GapAngle) || GapAngle < 0)
          if (TeethCountingGaps == TCountingType.Teeth)
            return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
              "invalid nominal_data(pressure_angle)", "{F74CD7B9-24B3-4192-BF69-D01A4E8ECBCC}", WorkpieceResult.InvalidNominalParameter);

        if (TeethCountingGaps == TCountingType.Gaps)
        {
          // Gap angle = tooth angle + sign · Pitch; with sign 1 and Pitch 18°, a 60° tooth angle
          // gives 78°. A given gap angle must match this value.
          double gapAngleNew = ToothAngle + InternalExternal.AsDouble() * Pitch;
          if (!CommonMath.IsNaN(GapAngle) && !CommonMath.IsEqual(GapAngle, gapAngleNew))
            return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
              "Gap vs. Tooth angleinvalid nominal_data", "{4D80381D-4E56-49F2-AFAB-068301C007D1}", WorkpieceResult.InvalidNominalParameter);
          if (CommonMath.IsNaN(GapAngle))
            GapAngle = gapAngleNew;
        } // Gap
        if (TeethCountingGaps == TCountingType.Teeth)
        {
          // Inverse of the gaps case: the tooth angle is derived from the gap angle, and a given
          // tooth angle must agree with it.
          double toothAngleNew = GapAngle - InternalExternal.AsDouble() * Pitch;
          if (!CommonMath.IsNaN(ToothAngle) && !CommonMath.IsEqual(ToothAngle, toothAngleNew))
            return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
              "Gap vs. Tooth angleinvalid nominal_data", "{B6F5C065-E286-4AC1-82F1-B13F1D65AEA8}", WorkpieceResult.InvalidNominalParameter);
          if (CommonMath.IsNaN(ToothAngle))
            ToothAngle = toothAngleNew;
        } // Tooth
      }
      else
      {
        KeyWidth = ABasicdataNode.GetValue("key_width", double.NaN);
        double gapWidth = ABasicdataNode.GetValue("gap_width", double.NaN);
        // For an internal spline a finite gap_width replaces key_width.
        if (InternalExternal == TInternalExternal.Internal && CommonMath.IsDoubleFinite(gapWidth))
          KeyWidth = gapWidth;
        // The width must be a chord strictly inside the reference circle, so that the asin of half
        // the width over the radius in the arc conversion stays defined.
        if (CommonMath.IsNaN(KeyWidth) || KeyWidth >= 2 * ReferenceRadius || KeyWidth <= 0)
          return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
            "Key width errorinvalid nominal_data", "{0A4768AE-A7D7-4833-8105-2E27DB41CAC9}", WorkpieceResult.InvalidNominalParameter);
      }

      // The key model converts the key chord to an arc: 2 · asin(w / 2R) · R; w = 6, R = 20 gives
      // about 6.023.
      if (Model == TSplineModel.Serrated_spline)
      {
        ToothThicknessR0 = ABasicdataNode.GetValue("tooththickness", double.NaN);

        // Thickness is converted to axial direction; a missing or unknown direction attribute is
        // treated as axial.
        var toothThicknessDirection = ABasicdataNode.GetValue("tooththickness/@direction", "").TryConvertToDeviationDirection(TDeviationDirection.Axial, null);
        switch (toothThicknessDirection)
        {
          case TDeviationDirection.Transverse:
            // A straight spline is rejected here because tan(0) = 0 would make the division
            // infinite.
            if (HelixDirection == THelixDirection.Straight)
              return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
                "Tooththickness must be defined in transverse directioninvalid nominal_data", "{7D070BB4-1A98-42F2-B262-D5A1F2342C82}", WorkpieceResult.InvalidNominalParameter);
            ToothThicknessR0 /= System.Math.Tan(Beta);
            break;
          case TDeviationDirection.Normal:
            ToothThicknessR0 *= System.Math.Cos(Beta);
            break;
          case TDeviationDirection.Axial:
            break;
          default:
            break;
        }
        // The diameter attribute defaults to the reference diameter, so only an explicit different
        // diameter is rejected.
        if (!CommonMath.IsEqual(ABasicdataNode.GetValue("tooththickness/@diameter", 2 * ReferenceRadius), 2 * ReferenceRadius))
          return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
            "Tooththickness must be defined on reference diameterinvalid nominal_data", "{758B3F4D-000D-46A5-8487-106B97D49BDC}", WorkpieceResult.InvalidNominalParameter);

        double gapWidth = ABasicdataNode.GetValue("gap_width", double.NaN);

        if (CommonMath.IsNaN(ToothThicknessR0))
        {
          // From gap width: pitch arc minus gap, e.g. R = 20, Zz = 20, gap 3 gives 2π − 3 ≈ 3.283.
          if (CommonMath.IsDoubleFinite(gapWidth))
            ToothThicknessR0 = 2.0 * System.Math.PI * ReferenceRadius / Zz - gapWidth;
          else
          {
            // Without thickness or gap width, half the pitch arc is assumed: π · 20 / 20 ≈ 3.142.
            ToothThicknessR0 = System.Math.PI * ReferenceRadius / Zz;
            ARootWorkpiece.Logger.Info("Nominal tooth thickness not defined -> assuming 1:1 on R0 {BE3BCB98-327A-4AA8-AF0B-803D2A37DE3B}");
          }

          // The range check covers only the derived value and compares it with the pitch arc Pitch
          // · ReferenceRadius.
          if (ToothThicknessR0 >= Pitch * ReferenceRadius || ToothThicknessR0 < 0)
            return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger,
            "Nominal tooth thickness errorinvalid nominal_data", "{D5AFE9F3-92EE-4326-8960-65CFD81FF421}", WorkpieceResult.InvalidNominalParameter);
        }
      }
      else
        ToothThicknessR0 = 2.0 * System.Math.Asin(.5 * KeyWidth / ReferenceRadius) * ReferenceRadius;

      // Flanks load last, after all tooth data are set; left loads first, and the first failing
      // flank result is returned.
      var leftResult = Flanks[TFlankDirection.Left].Load(this, TFlankDirection.Left);
      if (leftResult.IsNotOK())
        return leftResult.WorkpieceResult;
      var rightResult = Flanks[TFlankDirection.Right].Load(this, TFlankDirection.Right);
      if (rightResult.IsNotOK())
        return rightResult.WorkpieceResult;

      // Returns the base result, which may be a non-NoError value that still passed the checks
      // above.
      return result;
    }

    public override bool ResetPhi0()
    {
      // Returns false if Phi0 is already NaN; otherwise clears the backing field and reports
      // whether the Phi0 getter now yields NaN.
      if (double.IsNaN(Phi0))
        return false;
      _Phi0 = double.NaN;
      return double.IsNaN(Phi0);
    }

    protected override WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode AAdditionaldataNode)
    {
      AAdditionaldataNode.SetValue("reference_diameter", ReferenceRadius * 2);
      // Gap width on the reference radius is the pitch arc minus the tooth arc.
      double gapWidth = Pitch * ReferenceRadius - ToothThicknessR0;
      if (Model == TSplineModel.Serrated_spline)
      {
        // For an internal serrated spline the stored thickness describes the gap, so the two
        // values are written swapped.
        AAdditionaldataNode.SetValue("tooththickness", InternalExternal == TInternalExternal.External ? ToothThicknessR0 : gapWidth);
        AAdditionaldataNode.SetValue("gap_width", InternalExternal == TInternalExternal.External ? gapWidth : ToothThicknessR0);
      }
      else
      {
        AAdditionaldataNode.SetValue("tooththickness", ToothThicknessR0);
        AAdditionaldataNode.SetValue("gap_width", gapWidth);
      }
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// The tooth deviation is the angular difference between left and right flank, signed by
    /// internal/external and orientation, as an arc on ARadius. For left 0.001 rad, right 0, R = 20
    /// and both signs 1, it is 0.02. The gap variants negate it, and the radial and axial variants
    /// use the same formula.
    /// </summary>
    internal override double DoCalculateRadialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius) =>
      (APhiLeft - APhiRight) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;

    internal override double DoCalculateRadialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius) =>
      (APhiRight - APhiLeft) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;

    internal override double DoCalculateAxialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius) =>
      (APhiLeft - APhiRight) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;

    internal override double DoCalculateAxialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius) =>
      (APhiRight - APhiLeft) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;

    public double DoCalculateRelativeAngle(TRotorFitResult AFitResult, int APresetToothNo)
    {
      if (!double.IsNaN(AFitResult.Offset))
      {
        // BaseAngleFromPresetTooth turns the fitted offset into an angle relative to the preset
        // tooth.
        double newPhi0 = BaseAngleFromPresetTooth(AFitResult.Offset, APresetToothNo); // relative winkel 
        // The half-pitch shift applies when exactly one of gap counting and internal spline holds,
        // moving the reference from tooth to gap.
        if ((TeethCountingGaps == TCountingType.Gaps) ^ (InternalExternal == TInternalExternal.Internal))
          newPhi0 += .5 * AngularDirection * Pitch; // bezugswinkel im Zahnlückentyp
        Phi0 = CommonMath.NormalizeAngle(newPhi0, false); // alle Phi0 normalisieren sich auf den gleichen Wert
      }
      // Offset is written on every call, but the setter keeps only the first non-NaN value.
      Offset = BaseAngleFromPresetTooth(AFitResult.Offset, APresetToothNo);
      // The caller gets the raw fit offset, not Phi0 or the preset-tooth angle.
      return AFitResult.Offset; // bezugswinkel ist der relative winkel, wird als Offset zurückgegeben
    }

    public override double CalculateFeedin(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection, int APresetCountingNo)
    {
      // The fit starts from the current Phi0; every point is tagged with the measured flank before
      // fitting.
      TRotorFitResult fitResult = new TRotorFitResult(Phi0, 0);
      var points = APoints.Select(item => new TLinearSplinePointResult(item)).ToArray();
      foreach (var item in points)
        item.FlankDirection = AFlankDirection;
      // A non-null return from the fit marks a failure, and NaN is returned.
      if (LinearSplineMath.LinearSplineflaeche2021(this, RotorEvaluationMask.FitLead, points, 
          fitResult, TInterval.Infinity, TInterval.Infinity) != null)
        return double.NaN;
      else
      {
        // With VDI counting on gaps, right-flank results are shifted by one signed pitch before
        // conversion.
        if (TeethCountingIndexMode == TCountingIndexMode.VDI && AFlankDirection == TFlankDirection.Right && TeethCountingGaps == TCountingType.Gaps)
          fitResult.Offset += InternalExternal.AsDouble() * Pitch;
        return DoCalculateRelativeAngle(fitResult, APresetCountingNo);
      }
    }

    public override double CalculateFlankBestfitOffset(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection)
    {
      // Calibration fit starting from the stored Offset; Phi0 and Offset are left unchanged and
      // only the fitted value is returned.
      TRotorFitResult fitResult = new TRotorFitResult(Offset, 0);
      var points = APoints.Select(item => new TLinearSplinePointResult(item)).ToArray();
      if (LinearSplineMath.LinearSplineflaeche2021(this, RotorEvaluationMask.FitLead, points, fitResult, 
        TInterval.Infinity, TInterval.Infinity) != null)
        fitResult.Offset = double.NaN; // bei der Kalibrierung interessieren allenfalls Kugelwerte
      return fitResult.Offset;
    }

    public override double DoCalculateNominalSphereDistance(double AZ00, double ASphereDiameter)
    {
      double pressureAngle;
      StatusMask statusMask;
      TVector3D pos;

      // Nominal ball distance at axial position AZ00; the pressure angle, status and ball position
      // outputs are discarded.
      return LinearSplineMath.SphereDistance(this, ASphereDiameter, 0, 0, 0, AZ00, out pressureAngle, out statusMask, out pos);
    }

    /// <summary>
    /// ball distance and the axial steps of the ball centre when it touches only the left or only the right flank of a helical spline
    /// </summary>
    public override double DoCalculateNominalSphereSteps(double AZ00, double ASphereDiameter, out double ALeftStep, out double ARightStep)
    {
      // Each step is ±sin(helix angle) · ball radius; a straight spline gives 0 for both, and a
      // 30° helix with a 4 mm ball gives a magnitude of 1.
      ARightStep = -(InternalExternal.AsDouble() * TFlankDirection.Left.AsDouble() * Math.Sin(HelixAngle) * 0.5 * ASphereDiameter);
      ALeftStep = -(InternalExternal.AsDouble() * TFlankDirection.Right.AsDouble() * Math.Sin(HelixAngle) * 0.5 * ASphereDiameter);
      return DoCalculateNominalSphereDistance(AZ00, ASphereDiameter);
    }

    public override TVector3D DoCalculateNominalSpherePosition(double AOffsetRight, double AOffsetLeft, double AZ00, double ASphereDiameter)
    {
      double pressureAngle;
      StatusMask statusMask;
      TVector3D pos;

      // Same computation as the sphere distance, keeping only the ball centre; the offset
      // arguments do not enter it.
      LinearSplineMath.SphereDistance(this, ASphereDiameter, 0, 0, 0, AZ00, out pressureAngle, out statusMask, out pos);

      return pos;
    }

    public override double DoCalculateNominalToothThickness(double AZ00, double ARadius)
    {
      double angle2 = DoCalculateRefAngleFromRadius(AZ00, ARadius, TFlankDirection.Left);
      double angle3 = DoCalculateRefAngleFromRadius(AZ00, ARadius, TFlankDirection.Right);
      // Angular gap between the flanks at ARadius; for an internal spline the complement to one
      // pitch is taken so the result is still the tooth. Multiplying by the radius gives the arc
      // length.
      double angleThickness = NominalOrientation.AsDouble() * (angle3 - angle2);
      if (InternalExternal == TInternalExternal.Internal)
        angleThickness = Pitch - angleThickness;
      return angleThickness * ARadius;
    }

    public double DoCalculateParameterFromRadius(double AZ00, double ARadius, TFlankDirection AFlankDirection)
    {
      TLinearFlankNominals ln = Flanks[AFlankDirection];
      double d = ARadius - ReferenceRadius;
      // Rejects a negative radius; the starting parameter is the radial distance from the
      // reference radius.
      if (d < -ReferenceRadius)
        return double.NaN;
      double parameter = d;
      double delta;
      int cnt = 0;
      do
      {
        // Each step subtracts the full radius error from the parameter along the flank's reference
        // line. NaN is returned if the error is not within tolerance after 20 steps.
        delta = (ln.ReferencePoint + parameter * ln.ReferenceLine).Radius - ARadius;
        parameter -= delta;
        if (++cnt > 20)
          return double.NaN;
      } while (!CommonMath.IsEqual(delta, 0));
      return parameter;
    }

    public double DoCalculateRefAngleFromRadius(double AZ00, double ARadius, TFlankDirection AFlankDirection)
    {
      TLinearFlankNominals ln = Flanks[AFlankDirection];
      // Polar angle of the flank point at the given radius, found via the parameter search; a
      // negative radius yields NaN.
      if (ARadius - ReferenceRadius < -ReferenceRadius)
        return double.NaN;
      double parameter = DoCalculateParameterFromRadius(AZ00, ARadius, AFlankDirection);
      var vec = ln.ReferencePoint + parameter * ln.ReferenceLine;
      return vec.PolarAngle;
    }

    internal override double NeighboringToothOffset() => 0;
  }
}
