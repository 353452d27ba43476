using System;

using Zenlelio.DortaRa.InvoluteNX.Common;

using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
  /// <summary>
  /// Base nominals for offset-type parts. Dm and Gamma are loaded here, and Offset can be written
  /// only once per reset.
  /// </summary>
  public abstract class TOffsetNominals : TCylindricNominals
  {
    protected Double _Offset = Double.NaN;
    /// <summary>
    /// for Rotors: Reference diameter
    /// for Worm: pitch diameter
    /// </summary>
    public Double Dm { get; protected set; }


    /// Timoschenko et al. Strength of Materials 1959: (p.69)
    ///   Angle of twist (at reference cross section)
    /// However, at the end of this section, he does introduce that torsion angle must be multipled
    /// with cos(gamma) in case of helical line, as comparing to a straight one.
    /// We make this production always, but it should be no problem for the straight case (gamma == pi/2)
    /// since in this case within the contact line of the analysed helical tooth there is no tortion
    /// beyond the tangential one wrt. to the worm axis (pi/2)
    /// Therefore, gamma becomes a constant property, not depending on any measuring points.
    /// It is stored always positiv in fact, HelixDirection decides the real sign
    public Double Gamma { get; protected set; }

    /// <summary>
    /// This is the complement of |Gamma|, signed by HelixDirection. In the straight case Gamma is
    /// pi/2, so the helix angle is 0.
    /// </summary>
    public override Double HelixAngle { get => HelixDirection.AsDouble() * (Math.PI / 2.0 - Math.Abs(Gamma)); }

    /// <summary>
    /// in case of worm: pitch diameter:
    ///         rotors: reference diameter:
    /// </summary>
    public override Double ReferenceRadius { get => Dm / 2.0; }

    /// <summary>
    /// This is the number of turns over the face width. For example, FaceWidth 30 with Lead 60
    /// gives 0.5, and Theta then gives pi.
    /// </summary>
    public Double Rotation { get => FaceWidth / Lead; }

    public Double Theta { get => Rotation * 2.0 * Math.PI; }

    /// <summary>
    /// The setter accepts a value only while _Offset is NaN. Later writes are dropped silently
    /// until ResetPhi0 clears it.
    /// </summary>
    public Double Offset {
      get => _Offset;
      internal set {
        if (_Offset.IsNaN()) { // Write Access only once
          _Offset = value;
        }
      }
    }

    public Boolean noShift { get; protected set; }

    protected TOffsetNominals() : base()
    {
    }


    protected override WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, MSXML2.IXMLDOMNode ABasicdataNode)
    {
      var result = base.DoLoadNominals(ARootWorkpiece, ABasicdataNode);

      if (result.IsNotOK()) { return result; }

      // A missing attribute reads as "straight". An unconvertible string only flags the result
      // through the callback, which is checked right after.
      HelixDirection = ABasicdataNode.GetValue("helix_angle/@direction", "straight").TryConvertToHelixDirection(THelixDirection.Straight, str_direction => {
        result = WorkpieceResult.InvalidNominalParameter;
      });

      if (result.IsNotOK()) {
        return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, $"invalid nominal_data(helix_direction)", "{CBEE363F-5958-48DD-9148-C2FAF449F629}", WorkpieceResult.InvalidNominalParameter);
      }

      Dm = ABasicdataNode.GetValue("reference_diameter", Double.NaN);

      if (Dm.IsNaN()) {
        return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, EvaluationError.IsInvalidNominalData("reference_diameter"), "{1964FE1A-CBF1-486B-B853-BDC8B65C20B7}", WorkpieceResult.InvalidNominalParameter);
      }

      // A non-positive diameter is replaced by the sum of the radii, which is the mean of the tip
      // and root diameters. For example, root radius 20 and tip radius 25 give Dm 45.
      if (Dm <= 0) {
        Dm = RootRadius + TipRadius;
        ARootWorkpiece?.Logger.Warn("reference_diameter replaced by Mean of Tip and Root circle - {6fb288d4-0571-42b7-bd9c-8c359ca58928}");
      }

      if (HelixDirection == THelixDirection.Straight) {
        // Straight teeth have no finite axial module, and a lead angle of pi/2 makes HelixAngle 0.
        Mx = Double.PositiveInfinity;
        Gamma = Math.PI / 2.0;
      } else {
        Mx = ABasicdataNode.GetValue("axial_module", Double.NaN);
        // An axial module within 0.01 of zero is rejected as well as a missing one. Otherwise the
        // atan below would give an unusable angle near zero.
        if (Mx.IsNaN() || Mx.IsEqual(0.0,0.01)) {
          return ARootWorkpiece.ResultsNode.parentNode.SetErrorInfo(ARootWorkpiece?.Logger, EvaluationError.IsInvalidNominalData("axial_module"), "{B6E92085-20A4-43B9-8037-AEDE5E607303}", WorkpieceResult.InvalidNominalParameter);
        }

        // The value carries the sign of HelixDirection. HelixAngle uses only its absolute value.
        Gamma = HelixDirection.AsDouble() * Math.Atan(Mx * Zz / Dm);
      }
      // This is true only for the exact string "false". A missing node gives false.
      noShift = ABasicdataNode.GetValue("nomPointsCheck", "") == "false";


      return WorkpieceResult.NoError;
    }



    protected override WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, MSXML2.IXMLDOMNode AAdditionaldataNode)
    {
      AAdditionaldataNode.SetValue("pz", Lead);

      AAdditionaldataNode.SetValue("rotation", Rotation);


      AAdditionaldataNode.SetValue("theta", Theta);
      AAdditionaldataNode.SetValue("reference_diameter", ReferenceRadius * 2.0);

      return WorkpieceResult.NoError;
    }


    /// <summary>
    /// Returns false when there is nothing to reset. Offset is cleared together with _Phi0 so the
    /// write-once setter accepts a new value.
    /// </summary>
    public override Boolean ResetPhi0()
    {
      if (Phi0.IsNaN()) {
        return false;
      }
      _Phi0 = Double.NaN;
      _Offset = Double.NaN;
      return Phi0.IsNaN();
    }

    internal override Double DoCalculateRadialToothThicknessDeviation(Double APhiLeft, Double APhiRight, Double AHeight, Double ARadius)
    {
      // The tooth form uses left minus right. The gap forms below use the opposite order, so the
      // two kinds have opposite signs for the same angles.
      return (APhiLeft - APhiRight) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;
    }

    internal override Double DoCalculateRadialGapThicknessDeviation(Double APhiLeft, Double APhiRight, Double AHeight, Double ARadius)
    {
      return (APhiRight - APhiLeft) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;
    }

    internal override Double DoCalculateAxialToothThicknessDeviation(Double APhiLeft, Double APhiRight, Double AHeight, Double ARadius)
    {
      return (APhiLeft - APhiRight) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;
    }

    internal override Double DoCalculateAxialGapThicknessDeviation(Double APhiLeft, Double APhiRight, Double AHeight, Double ARadius)
    {
      return (APhiRight - APhiLeft) * InternalExternal.AsDouble() * NominalOrientation.AsDouble() * ARadius;
    }
  }
}
