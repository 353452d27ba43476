/*
 * Holds the nominal gear geometry shared by the evaluation modules: reading it from the workpiece
 * XML, deriving pitch, lead and axial pitch, turning counting angles into zero-based tooth or gap
 * indices, and converting deviation values between measuring directions. Load must run first,
 * because Zz, the counting settings and the helix direction it fills feed the index and angle
 * arithmetic. Phi0 is shared state: the first counting-index calculation fixes it as the reference
 * angle, and every later index is measured from it until ResetPhi0 is called. Subclasses supply
 * the helix angle, reference radius and the sphere, thickness and best-fit calculations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
  public abstract class TNominals
  {
    /// <summary>
    /// Backing field for Phi0; the setter only writes it while it is NaN, so it keeps the first
    /// reference angle it is given.
    /// </summary>
    protected double _Phi0;
    /// <summary>
    /// Flag to indicate, that we can ignore missing indices in points.
    /// </summary>
    internal bool IgnoreMissingIndices;

    #region public properties

    public THelixDirection HelixDirection { get; internal set; }
    public RotationDirection TeethCountingDirection { get; protected set; }
    public TCountingType TeethCountingGaps { get; protected set; }
    public TCountingIndexMode TeethCountingIndexMode { get; protected set; }
    public TInternalExternal InternalExternal { get; protected set; }
    public TNominalOrientation NominalOrientation { get; protected set; }
    // raw, internally calculated

    public double Zz { get; internal set; }
    public double FaceWidth { get; internal set; }
    public double Mx { get; internal set; }

    /// <summary>
    /// Product of the orientation and the counting direction as integers; its sign decides which
    /// way pitch steps are added to or subtracted from angles below.
    /// </summary>
    public int AngularDirection { get { return NominalOrientation.AsInteger() * TeethCountingDirection.AsInteger(); } }

    /// <summary>
    /// Angular pitch in radians, e.g. Zz = 20 gives 2π/20 ≈ 0.314; Load rejects Zz &lt;= 0, so the
    /// division is finite after a successful load.
    /// </summary>
    public double Pitch { get { return 2.0 * Math.PI / Zz; } }
    /// <summary>
    /// Lead = Mx·π·Zz, rounded to 12 significant digits so that values which should be equal
    /// compare equal despite floating-point noise.
    /// </summary>
    public double Lead { get { return CommonMath.RoundToSignificantDigits(Mx * Math.PI * Zz, 12); } }
    public double Axialpitch { get { return CommonMath.RoundToSignificantDigits(Mx * Math.PI, 12); } }

    public abstract double HelixAngle { get; }
    public abstract double ReferenceRadius { get; protected set; }
    public abstract double CalculateFeedin(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection, int APresetCountingNo);

    public abstract double DoCalculateNominalSphereSteps(double AZ00, double ASphereDiameter, out double ALeftStep, out double ARightStep);
    public abstract TVector3D DoCalculateNominalSpherePosition(double AOffsetRight, double AOffsetLeft, double AZ00, double ASphereDiameter);
    public abstract double CalculateFlankBestfitOffset(IEnumerable<TPointResult> APoints, TFlankDirection AFlankDirection);
    public abstract bool ResetPhi0();
    public virtual double Phi0
    {
      get { return _Phi0; }
      // Write-once until reset: assignments are ignored while a value is already held, so only the
      // first caller after ResetPhi0 sets the reference.
      set
      {
        if (double.IsNaN(_Phi0))
          _Phi0 = value;
      }
    }

    public abstract double DoCalculateNominalToothThickness(double AZ00, double ARadius);
    public abstract double DoCalculateNominalSphereDistance(double AZ00, double ASphereDiameter);


    internal abstract double DoCalculateRadialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius);
    internal abstract double DoCalculateRadialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius);
    internal abstract double DoCalculateAxialToothThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius);
    internal abstract double DoCalculateAxialGapThicknessDeviation(double APhiLeft, double APhiRight, double AHeight, double ARadius);

    internal abstract double NeighboringToothOffset();


    #endregion

    protected TNominals()
    {
      // Run in the constructor so Phi0 is in its reset state before any counting index is
      // calculated.
      ResetPhi0();
    }

    #region public methods

    public virtual double GetDiameterFromString(string ADiameterName)
    {
      double dd;
      // Parses with the invariant culture so '.' is always the decimal separator; anything
      // unparsable yields NaN rather than an exception, and subclasses can override to accept
      // other diameter names.
      if (!double.TryParse(ADiameterName, NumberStyles.Any, CultureInfo.InvariantCulture, out dd))
        return double.NaN;

      return dd;
    }

    /// <summary>
    /// Loads the basic nominals and then lets the subclass store derived values; the first step
    /// that does not return OK stops the sequence and its status is returned.
    /// </summary>
    public WorkpieceResult Load(IWorkpieceNX ARootWorkpiece)
    {
      if (ARootWorkpiece == null)
        return WorkpieceResult.InvalidEvaluationInformation;

      // The basics data node is required; without it nothing can be loaded, and an error is
      // recorded on the parent of the results node.
      IXMLDOMNode nominalsNode = ARootWorkpiece.DataStore.GetNode("/*/nominals/basics/data");
      if (nominalsNode == null)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, @"invalid nominal_data", "{96BC3D04-6E50-4D99-AD2D-D8E30FF0B018}", WorkpieceResult.EvaluationError);

      WorkpieceResult retStatus;
      if ((retStatus = DoLoadNominals(ARootWorkpiece, nominalsNode)).IsNotOK())
        return retStatus;

      // The additionals path depends on the module name; the node found here, or whatever
      // GetNodeExt returns, is handed on to the subclass as is.
      IXMLDOMNode additionalNominalNode = ARootWorkpiece.DataStore.GetNodeExt("gear_data_interface_format/results/" + ARootWorkpiece.ModuleName + "/additionals/basics/data");
      if ((retStatus = DoStoreAdditionals(ARootWorkpiece, additionalNominalNode)).IsNotOK())
        return retStatus;

      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// stores the nominal values the module derives (e.g. base diameter) below results/&lt;module&gt;/additionals/basics/data
    /// </summary>
    protected virtual WorkpieceResult DoStoreAdditionals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode AAdditionaldataNode)
    {
      return WorkpieceResult.NoError;
    }

    protected virtual WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode ABasicdataNode)
    {
      WorkpieceResult result = WorkpieceResult.NoError;

      // Each conversion takes a default and a callback that sets result to an error on an
      // unrecognized string; result is checked right after each conversion so the message names
      // the field that failed.
      HelixDirection = ABasicdataNode.GetValue("helix_angle/@direction", "straight").TryConvertToHelixDirection(THelixDirection.Right
        , (str_direction) => { result = WorkpieceResult.EvaluationError; });
      if (result.IsNotOK())
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, @"invalid nominal_data(helix_direction)", "{2CC03E7A-90CD-4368-A67E-31A4EBD39E9C}", WorkpieceResult.EvaluationError);

      // The tooth count is read as a double; it must be a positive number, since Pitch, Lead and
      // index counting divide by it or take it modulo.
      Zz = ABasicdataNode.GetValue("number_of_teeth", double.NaN);
      if (double.IsNaN(Zz) || Zz <= 0)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, @"invalid nominal_data (number_of_teeth)", "{494B1379-9DF4-4C39-8F0D-B98D4BB099EC}", WorkpieceResult.EvaluationError);

      // Face width must likewise be present and positive.
      FaceWidth = ABasicdataNode.GetValue("face_width", double.NaN);
      if (double.IsNaN(FaceWidth) || FaceWidth <= 0)
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, @"invalid nominal_data(face_width)", "{25CC3373-292C-4ADE-820F-E7725D07A23A}", WorkpieceResult.EvaluationError);

      // internal / external
      InternalExternal = ABasicdataNode.GetValue("design_type", "external").TryConvertToIntExt(TInternalExternal.External
        , (str_direction) => { result = WorkpieceResult.EvaluationError; });
      if (result.IsNotOK())
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, @"invalid nominal_data(type)", "{D6F9C4B6-D689-4CBB-8E83-B8E3CCBE2833}", WorkpieceResult.EvaluationError);

      IXMLDOMNode countingNode = ABasicdataNode.GetNode("counting");

      // Counting direction
      TeethCountingDirection = countingNode.GetAttributeValue("direction", "clockwise").TryConvertToRotationDirection(RotationDirection.Counterclockwise
        , (str_direction) => { result = WorkpieceResult.EvaluationError; });
      if (result.IsNotOK())
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "invalid nominal_data (" + @"counting direction" + ")", "{00EEB08D-AFF2-485F-BB4D-7382188AF0B3}", WorkpieceResult.EvaluationError);

      // Counting gaps or teeth
      TeethCountingGaps = countingNode.GetAttributeValue("type", "teeth").TryConvertToTeethCountingType(TCountingType.Gaps
        , (str_direction) => { result = WorkpieceResult.EvaluationError; });
      if (result.IsNotOK())
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "invalid nominal_data (" + @"counting type" + ")", "{CB76D07A-0A02-4AAD-A4AA-DDD14B2FE85E}", WorkpieceResult.EvaluationError);

      // left / rightwinding
      NominalOrientation = countingNode.GetAttributeValue("orientation", "traditional").TryConvertToNominalOrientation(TNominalOrientation.ReferenceBased
        , (str_direction) => { result = WorkpieceResult.EvaluationError; });
      if (result.IsNotOK())
        return DOMDatastore.SetErrorInfo<WorkpieceResult>(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "invalid nominal_data (" + @"orientation" + ")", "{AD70DC4C-8FED-428B-89C6-909C51E60086}", WorkpieceResult.EvaluationError);

      // tto addendum 
      TeethCountingIndexMode = countingNode.GetAttributeValue("indexing", "").ConvertToIndexMode();

      // set missing index flag
      IgnoreMissingIndices = countingNode.GetAttributeValue("missing_indices", "") == "ignore";

      return WorkpieceResult.NoError;
    }
    /// <param name="AInternalIndex">The zero based index to shift</param>
    internal int DoShiftIndex(int AInternalIndex, bool AIsGapIndex, bool AShiftBackwards = false)
    {
      // N is the tooth count rounded up, and the modulo wraps the shifted index, e.g. N = 20:
      // index 19 shifted forward becomes 0, index 0 shifted backwards becomes 19. Inputs are
      // expected in the range 0..N-1.
      int N = (int)Math.Ceiling(this.Zz);
      int Delta = (AShiftBackwards) ? -1 : 1;

      int shifted = (AInternalIndex + Delta + N) % N;

      // Angle mode never shifts. VDI shifts only gap indices when gaps are counted. CZ shifts
      // according to internal or external gear, counting direction and counting type; every other
      // combination falls through and returns the index unchanged.
      switch (TeethCountingIndexMode)
      {
        case TCountingIndexMode.Angle: // 0
          return AInternalIndex;
        case TCountingIndexMode.VDI: //1
          if (AIsGapIndex && TeethCountingGaps == TCountingType.Gaps)
            return shifted;
          break;
        case TCountingIndexMode.CZ: //2
          if (InternalExternal == TInternalExternal.External)
          {
            if (TeethCountingDirection == RotationDirection.Counterclockwise)
            {
              if (TeethCountingGaps == TCountingType.Teeth && !AIsGapIndex)
                return shifted;
            }
            else
            {
              if (TeethCountingGaps == TCountingType.Gaps)
              {
                if (AIsGapIndex)
                  return shifted;
              }
            }
          }
          else
          {
            if (TeethCountingDirection == RotationDirection.Counterclockwise)
            {
              if (TeethCountingGaps == TCountingType.Gaps)
              {
                if (AIsGapIndex)
                  return shifted;
              }
            }
            else
            {
              if (TeethCountingGaps == TCountingType.Teeth && !AIsGapIndex)
                return shifted;
            }
          }
          break;
      }
      return AInternalIndex;
    }

    /// <summary>
    ///  shift the whole list
    /// </summary>
    /// <param name="AInternalIndices"></param>
    /// <param name="AShiftBackwards"></param>
    /// <returns></returns>
    internal IList<double> DoShiftIndex(IList<double> AInternalIndices, bool AIsGapIndex, bool AShiftBackwards = false)
    {
      // The result starts as a copy, so Angle mode returns the values in their original order;
      // otherwise each value is written to the slot its index maps to. The list is expected to
      // hold one entry per tooth (ceil(Zz)), since shifted indices wrap at that count.
      List<double> shiftedResult = new List<double>(AInternalIndices);

      if (TeethCountingIndexMode != TCountingIndexMode.Angle)
      {
        for (int x = 0; x < AInternalIndices.Count; x++)
        {
          shiftedResult[DoShiftIndex(x, AIsGapIndex, AShiftBackwards)] = AInternalIndices[x];
        }
      }
      return shiftedResult;
    }


    /// <summary>
    /// Preset tooth numbers are one-based, so n-1 pitches are removed in the angular direction,
    /// e.g. Zz = 20, preset tooth 3, AngularDirection 1: the angle is reduced by 2·0.314 ≈ 0.628
    /// and normalized.
    /// </summary>
    protected double BaseAngleFromPresetTooth(double ACountingAngle, int APresetToothNo)
    {
      if (APresetToothNo < 0) // -1, if not defined in nominals
        return ACountingAngle;

      return (ACountingAngle - AngularDirection * Pitch * (APresetToothNo - 1)).NormalizeAngle();
    }

    public int CalculateCountingIndex(double ACountingAngle, double AHeight, TCircleLocation ACirclePosition)
    {
      // Half a pitch is removed when exactly one of the two holds: teeth are counted, or the point
      // lies on the tip circle. Counting teeth off the tip, or gaps on the tip, moves the angle
      // onto the counted feature.
      if (TeethCountingGaps == TCountingType.Teeth ^ ACirclePosition == TCircleLocation.Tip) // xor
        ACountingAngle -= AngularDirection * Pitch / 2.0;

      return CalculateCountingIndex(ACountingAngle, AHeight);
    }

    /// <summary>
    /// Calulate tooth index from counting angle
    /// </summary>
    /// <param name="ACountingAngle">Angle in z direction</param>
    /// <param name="AHeight"></param>
    /// <returns>Zero based critical teeth/gap index</returns>
    public virtual int CalculateCountingIndex(double ACountingAngle, double AHeight = 0.0)
    {
      // Helix twist at this height: 2·h/(Mx·Zz) equals 2π·h/Lead, so the angle is brought back to
      // the height-zero plane before indexing.
      double d = HelixDirection.AsDouble() * 2 * AHeight / Mx / Zz;
      int teethCount = CommonMath.RoundUp(Zz);

      double phi0 = (ACountingAngle - d).NormalizeAngle();

      // Only the first call after a reset stores a reference here; for that call phi0 equals Phi0,
      // so it always returns index 0.
      Phi0 = phi0;

      // Index = distance from the reference in pitches, rounded, taken modulo the tooth count;
      // e.g. Zz = 20, Phi0 = 0.10, phi0 = 0.75, AngularDirection 1: 0.65/0.314 ≈ 2.07 → 2.
      int index = (int)CommonMath.Mod(Math.Round((AngularDirection * (phi0 - Phi0)).NormalizeAngle() / Pitch), teethCount);

      return index;
    }

    /// <summary>
    ///   Conversion factor between the different measuring directions
    /// </summary>
    /// <param name="ARadius"></param>
    /// <param name="ASourceDirection"></param>
    /// <param name="ADestinationDirection"></param>
    /// <returns>factor between source direction and destination direction</returns>
    public double GetConversionFactor(double ARadius, TDeviationDirection ASourceDirection, TDeviationDirection ADestinationDirection)
    {
      // Conversions always pass through the transverse plane: the source value is first turned
      // into transverse, then into the destination, so the result is the product of the two
      // factors.
      if (ASourceDirection == ADestinationDirection)
        return 1.0;

      double factorToTransverse = ConversionFactorToTransverse(ARadius, ASourceDirection);

      if (ADestinationDirection == TDeviationDirection.Transverse)
        return factorToTransverse;

      double factorFromTransverse = ConversionFactorFromTransverse(ARadius, ADestinationDirection);

      return factorFromTransverse * factorToTransverse;
    }

    /// <summary>
    /// Factor to convert values in a measuring plane. It is used in combination with
    /// Transverse to convert values between differnt measureing planes
    /// </summary>
    /// <param name="ARadius"></param>
    /// <param name="ADestinationDirection"></param>
    /// <returns></returns>
    protected virtual double ConversionFactorFromTransverse(double ARadius, TDeviationDirection ADestinationDirection)
    {
      switch (ADestinationDirection)
      {
        case TDeviationDirection.Axial:
          // b_1 = b_0 * Cos(beta) = b_0 * E / (2*r*Pi) 
          return Lead / (ARadius * 2.0 * Math.PI);
        case TDeviationDirection.Normal:
          // If Mx is not finite, the helix angle stays π/2 and the factor is 1.
          double helixAngle = Math.PI / 2;
          if (Mx.IsDoubleFinite())
          {
            helixAngle = Math.Atan2(Lead, ARadius * 2.0 * Math.PI);
          }
          // b_n = b_0 * Sin(beta)
          return Math.Sin(helixAngle);
        case TDeviationDirection.Transverse:
          return 1.0;
        case TDeviationDirection.AngularTransverse:
          return 1.0;
        default:
          return double.NaN;
      }
    }

    /// <summary>
    /// Factor to convert values in the transverse plane. It is used in combination with
    /// Transverse to convert values between different measuing planes
    /// </summary>
    /// <param name="ARadius"></param>
    /// <param name="ASourceDirection"></param>
    /// <returns></returns>
    protected virtual double ConversionFactorToTransverse(double ARadius, TDeviationDirection ASourceDirection)
    {
      switch (ASourceDirection)
      {
        case TDeviationDirection.Axial:
          // b_0 = b_1 / Cos(beta) = b_1 * (2*r*Pi) / E
          return ARadius * 2.0 * Math.PI / Lead;
        case TDeviationDirection.Normal:
          double helixAngle = Math.PI / 2;
          // Same fallback as above: with a non-finite Mx the helix angle is π/2, so normal values
          // convert one to one.
          if (Mx.IsDoubleFinite())
          {
            helixAngle = Math.Atan2(Lead, ARadius * 2.0 * Math.PI);
          }
          // b_0 = b_n * 1 / Sin(beta)  
          return 1.0 / Math.Sin(helixAngle);
        case TDeviationDirection.Transverse:
          return 1.0;
        case TDeviationDirection.AngularTransverse:
          // arc length along the circle in the transverse plane (as the nominal thickness functions return it)
          return 1.0;
        default:
          return double.NaN;
      }
    }

    #endregion
  }

}
