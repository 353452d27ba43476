/*
 * Evaluates a gear's pair of right and left flank pitch results. It derives their mean height Z00,
 * computes one ball-centre position per tooth (either from the pitch fits or directly from probe
 * points), and computes a single base tangent length (either from pitch fits or from measuring
 * points collected per flank). DoBasicEvaluation first loads imported MKA deviations when the gear
 * workpiece holds complete MKAData, and the "mka_data" attribute this writes makes the normal
 * evaluation be skipped. The public methods validate the pair and its angles, then hand off to
 * Kugelposition, Zahnweite or the private micrometer helpers. Success comes back as null or
 * default, and per-tooth values that cannot be computed stay NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using static Zenlelio.DortaRa.InvoluteNX.Common.CommonMath;
using static Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.KernelMath2;
using static Zenlelio.DortaRa.InvoluteNX.Common.DOMDocumentExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
  public class TGearPitchPair
    : TCommonPitchPair<TGearPitch, TGearNominals, TInvolutePointResult>, ITransversePitchPair_BallPosition, ICommonPitchPair, IRootObject, IPitchPair_SingleBaseTangentLength
  {
    /// <summary>
    /// mean height of both pitch objects
    /// </summary>
    public double Z00 { get; private set; }

    public TGearPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals ANominals, int AGeneratedbyTaskID, TGearPitch APitchObjectRight, TGearPitch APitchObjectLeft, string APoName = "pitch_pair")
      : base(AWorkpiece, AObjectManager, ANominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft, APoName)
    {
    }

    protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
    {
      // Imported data is applied before the check below, so a complete MKAData set writes the
      // "mka_data" attribute and the base evaluation is then skipped.
      if (Workpiece is CoGearNX gearWorkpiece && gearWorkpiece.MKAData.Complete)
      {
        InitialiseWithImportedDeviations(0, Link, gearWorkpiece.MKAData);
      }

      // A non-empty "mka_data" attribute means the results node already holds imported deviations,
      // so the base evaluation must not overwrite them. An empty file name leaves the attribute
      // empty and lets evaluation continue.
      if (ResultsNode.GetAttributeValue("mka_data", "").Length > 0)
        return WorkpieceResult.NoError;
      var value = base.DoBasicEvaluation(AEvaluationStage);
      if (value.IsNotOK())
        return value;
      
      // A missing side is passed as NaN rather than dropped, so MeanIgnoreNaN still receives two
      // entries.
      Z00 = new[] { Pitch.Left?.Z00 ?? double.NaN, Pitch.Right?.Z00 ?? double.NaN }.MeanIgnoreNaN();
      ResultsNode.SetValue("z00", Z00);
      
      return WorkpieceResult.NoError;
    }

    /// <summary>
    /// Berechnung der Kugelmittelpunkt-Positionen nach Kugelposition-Algorithmus aus Vorgabe der Messsystemgeometrie und der Werkstückverzahndaten.
    /// </summary>
    /// <param name="APositions"></param>
    /// <param name="ABallDiameter"></param>
    /// <param name="AZ00"></param>
    /// <returns></returns>
    private TErrorInfo DoCalculateBallPositionZ(out IList<TVector3D> APositions, double ABallDiameter, double AZ00)
    {
      // The list gets one NaN entry per tooth, so any tooth without a usable pair of fits keeps
      // NaN in the output.
      int teeth = CommonMath.RoundUp(Nominals.Zz);
      APositions = new List<TVector3D>(teeth.GenerateElements(_ => TVector3D.NaN));
      if (Pitch.Left?.PitchFitResults == null || Pitch.Right?.PitchFitResults == null)
      {
        return new TErrorInfo("incomplete pitch_pair", "{A6D4EB7D-A86B-4557-BD0B-1CAF3F269505}", WorkpieceResult.InvalidEvaluationInformation);
      }

      for (int _teethNoRight = 0; _teethNoRight < teeth; _teethNoRight++)
      {
        var _teethNoLeft = _teethNoRight;
        // When teeth are not counted by gaps, the left flank belonging to a right flank sits one
        // tooth away. For example, with 20 teeth and a direction-times-internal/external product
        // of 1, right 0 pairs with left 19. Adding teeth before the modulo keeps the index
        // non-negative.
        if (Nominals.TeethCountingGaps != TCountingType.Gaps)
          _teethNoLeft = (_teethNoRight - Nominals.TeethCountingDirection.AsInteger() * Nominals.InternalExternal.AsInteger() + teeth) % teeth;

        var pitchRight = Pitch.Right.PitchFitResults[_teethNoRight];
        var pitchLeft = Pitch.Left.PitchFitResults[_teethNoLeft];
        if (pitchRight != null && pitchLeft != null && !pitchRight.IsNaN() && !pitchLeft.IsNaN())
        {
          var error = Kugelposition(
            pitchRight,
            pitchLeft,
            AZ00,
            Nominals.InternalExternal,
            Nominals.NominalOrientation,
            Nominals.Alpha0t,
            ABallDiameter / 2,
            out var position);
          // A failure returns at once, so the positions list stays partly filled up to the failing
          // tooth.
          if (error != null)
            return error;

          // Because == binds tighter than ^, this compares the two boolean tests. The result is
          // stored at the right-flank index when counting by gaps, or when the direction is
          // clockwise and the gear external, or when neither holds. Otherwise it is stored at the
          // shifted left index.
          if (Nominals.TeethCountingGaps == TCountingType.Gaps ||
             !(Nominals.TeethCountingDirection == RotationDirection.Clockwise ^ Nominals.InternalExternal == TInternalExternal.External))
            _teethNoLeft = _teethNoRight;

          APositions[_teethNoLeft] = position;
        }
      }

      return default;
    }

    /// <summary>
    /// Holt den Kleinstfehler aus den zu messenden Flankenpunkten
    /// </summary>
    /// <param name="pointsRight"></param>
    /// <param name="pointsLeft"></param>
    /// <param name="APhiB_right"></param>
    /// <param name="APhiB_left"></param>
    /// <returns></returns>
    private double DoCalculateBaseTangentLengthByMicrometer(
      TInvolutePointResult[] pointsRight, TInvolutePointResult[] pointsLeft,
      double APhiB_right, double APhiB_left)
    {
      if (pointsRight == null || pointsLeft == null)
        return double.NaN;

      
      // The orientation sign sets which way roll angles increase. The loop then unwraps the left
      // angle so it is not behind the right one, e.g. sign 1, right 1.0, left 0.5 becomes left 0.5
      // + 2π ≈ 6.78.
      var sign = Nominals.NominalOrientation.AsDouble();
      
      while (sign * APhiB_right > sign * APhiB_left)
        APhiB_left += sign * Math.PI*2;
      
      var APhi_mid = 0.5*(APhiB_left + APhiB_right);

      // This is the nominal length. For each flank, the roll-angle span from the flank to the mid
      // angle is multiplied by Rb·cos(Betabn), and the two flank parts are added.
      var fWzgMax = sign * (APhiB_left - APhi_mid) * Nominals.Flanks[TFlankDirection.Left].Rb * Math.Cos(Nominals.Flanks[TFlankDirection.Left].Betabn) +
                    sign * (APhi_mid - APhiB_right) * Nominals.Flanks[TFlankDirection.Right].Rb * Math.Cos(Nominals.Flanks[TFlankDirection.Right].Betabn);
      
      var FmaxR = TangentlengthByProbepoints( pointsRight, TFlankDirection.Right, APhiB_right, APhi_mid);
      var FmaxL = TangentlengthByProbepoints( pointsLeft,  TFlankDirection.Left,  APhiB_left,  APhi_mid);

      // Each flank's result is the largest value over its valid points, or negative infinity if
      // none is valid. The measured sum replaces the nominal value only when it is larger, so a
      // flank without valid points leaves the nominal value in place.
      var df = FmaxL + FmaxR;

      if (df > fWzgMax)
        fWzgMax = df;

      return fWzgMax;
    }

    
    /// <summary>
    /// The tangent length between a probepoint and a point with given roll angle (in this case the nominal aim).
    /// </summary>
    /// <param name="APoints"></param>
    /// <param name="ADirection">Flank direction property of the nominals</param>
    /// <param name="APhiB_flank"></param>
    /// <param name="APhi_mid">The roll angle given at the nominal target.</param>
    /// <returns></returns>
    private double TangentlengthByProbepoints(TInvolutePointResult[] APoints, TFlankDirection ADirection, double APhiB_flank, double APhi_mid)
    {
      // Starting at negative infinity makes a list with no valid points return negative infinity,
      // which the caller's max comparison then ignores.
      double df = double.NegativeInfinity;

      var Rb    = Nominals.Flanks[ADirection].Rb;
      var Beta  = Nominals.Flanks[ADirection].Betabn;
      
      var ext_int  = Nominals.InternalExternal.AsDouble();

      for (var i = 0; i < APoints.Length; i++)
        if ((APoints[i].Status & StatusMask.Invalid) == 0)
        {
          // delta is the roll-angle gap between the point and the mid angle. For a point with
          // Alpha equal to |APhiB_flank − APhi_mid|, delta is 0 and f reduces to
          // Rb·Alpha·cos(Beta) + FN·ext_int, i.e. the nominal half length plus the normal
          // deviation signed by internal/external.
          var delta = Math.Abs(APhiB_flank - APhi_mid) - APoints[i].Alpha;

          var f = Rb * Math.Sin(delta) * Math.Cos(Beta) +
                  Math.Cos(delta) * (Rb * APoints[i].Alpha * Math.Cos(Beta) + APoints[i].FN * ext_int);

          df = Math.Max(df, f);
        }
      return df;
    }

    /// <summary>
    /// Sammelt die messpunkte, aus denen die Fehler im Micrometerverfahren ermittelt werden.
    /// </summary>
    /// <param name="AObjektList"></param>
    /// <param name="ACountingNo"></param>
    /// <param name="ADirection"></param>
    /// <param name="APhiBase"></param>
    /// <returns></returns>
    private TInvolutePointResult[] DoCollectAllMeasuringPointsToFlank(IObjectListNX AObjektList, int ACountingNo, TFlankDirection ADirection, out double APhiBase)
    {
      // Gathers the non-invalid measuring points of every surface point object with the requested
      // counting number and flank direction. The capacity of 500 is only the initial size.
      List<TInvolutePointResult> _pl = new List<TInvolutePointResult>(500);
      for (var oi = 0; oi < AObjektList.Length; oi++)
      {
        if (AObjektList[oi] is TGearSurfacePointobject surfacePointobject &&
            surfacePointobject.CountingNo == ACountingNo &&
            surfacePointobject.FlankDirection == ADirection)
        {
          if (surfacePointobject is IGetMeasuringPoints getMeasuringPoints)
          {
            foreach (var measuringPoint in getMeasuringPoints.MeasuringPoints)
            {
              if(measuringPoint.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Invalid))
                continue;

              _pl.Add(new TInvolutePointResult(measuringPoint));
            }
          }
        }
      }

      var pointsToFlank = _pl.ToArray();

      // Rb and this value are passed by ref to the fit, and only APhiBase is used afterwards. Both
      // are reloaded from the nominals on each call.
      var RbKL = Nominals.Flanks[ADirection].Betabn;
      var Rb   = Nominals.Flanks[ADirection].Rb;

      APhiBase = double.NaN;
      
      // No points or a failed fit both yield null with APhiBase NaN, which the caller treats as
      // "no result" for this flank.
      if (pointsToFlank.Length == 0)
        return null;

      if (KernelMath2.EvolventenFlaeche2002(
            pointsToFlank,
            TInterval.Infinity,
            TInterval.Infinity,
            EvalMode.Deviations, ADirection,
            Nominals.InternalExternal, Nominals.NominalOrientation,
            ref Rb,
            ref RbKL,
            ref APhiBase)
          .IsNotOK())
      {
        APhiBase = double.NaN;
        return null;
      }

      return pointsToFlank;
    }
    
    
    /// <summary>
    /// Calculates the ball position depending on the tooth parameter Z00
    /// </summary>
    /// <param name="APositions"></param>
    /// <param name="ABallDiameter"></param>
    /// <param name="AZ00"></param>
    /// <returns></returns>
    public TErrorInfo DoCalculateBallPosition(out IList<TVector3D> APositions, double ABallDiameter, ref double AZ00)
    {
      APositions = null;

      if (Pitch.Left == null || Pitch.Right == null)
        return new TErrorInfo("incomplete pitch_pair", "{DA9A8096-E9B3-47D7-BFF7-65DB769FE03C}", WorkpieceResult.InvalidEvaluationInformation);

      // A NaN height is replaced by the plain mean of both sides' Z00 and written back through
      // ref. If either side is NaN, the mean is NaN too.
      if (double.IsNaN(AZ00))
        AZ00 = (Pitch.Left.Z00 + Pitch.Right.Z00) / 2;

      return DoCalculateBallPositionZ(out APositions, ABallDiameter, AZ00);
    }


    /// <summary>
    /// Calculates the ball position using the data of the probes
    /// </summary>
    /// <param name="APositions"></param>
    /// <param name="ABallDiameter"></param>
    /// <param name="AZ00"></param>
    /// <param name="ADeltaZ"></param>
    /// <returns></returns>
    public TErrorInfo DoCalculateBallPositionByProbe(out IList<TVector3D> APositions, out double ABallDiameter, out double AZ00, out double ADeltaZ)
    {
      var teeth = CommonMath.RoundUp(Nominals.Zz);
      var ok = true;
      APositions = new List<TVector3D>(teeth.GenerateElements(_ => TVector3D.NaN));
      ABallDiameter = double.NaN;
      ADeltaZ = double.NaN;
      AZ00 = double.NaN;

      if (Pitch.Left == null || Pitch.Right == null)
      {
        return new TErrorInfo("incomplete pitch_pair", "{D2CEEB74-4F47-4A4D-9278-1A36F94F0818}", WorkpieceResult.InvalidEvaluationInformation);
      }

      // Probe-based positions need both flanks to come from the same probe points. The checks
      // require equal point counts, a finite non-zero probe radius taken from the first right
      // point, and each compared pair coinciding within 1e-7 with the same radius.
      var count = Pitch.Left.Points.Count;
      if (count != Pitch.Right.Points.Count)
      {
        return new TErrorInfo("invalid evaluation_option", "{9C081AB8-99B5-4622-B2AB-E957A9587E22}", WorkpieceResult.InvalidEvaluationInformation);
      }

      var r_Taster = Pitch.Right.Points[0].TasterRadius;
      if (CommonMath.IsInfinityOrNaN(r_Taster) || CommonMath.IsEqual(r_Taster, 0, 1e-13))
      {
        return new TErrorInfo("invalid evaluation_option", "{231FE63B-80F3-4497-A85D-785CA67CCE29}", WorkpieceResult.InvalidEvaluationInformation);
      }

      for (var ti = 0; ti < count - 1; ti++)
      {
        if ((Pitch.Right.Points[ti].OriginalXYZ - Pitch.Left.Points[ti].OriginalXYZ).Norm > 1e-7)
          ok = false;

        if (r_Taster != Pitch.Left.Points[ti].TasterRadius || r_Taster != Pitch.Right.Points[ti].TasterRadius)
          ok = false;

        if (!ok) break;
      }

      if (!ok)
      {
        return new TErrorInfo("invalid evaluation_option", "{72D8D546-E980-4F5A-8C1B-F5F79EFD4A39}", WorkpieceResult.InvalidEvaluationInformation);
      }

      var _pitch = Pitch.Right;

      // Which flank's tooth-sorted points are used depends on gap counting combined with the
      // angular direction and internal/external flag, in the same XOR form as the ball-position
      // mapping.
      if (Nominals.TeethCountingGaps == TCountingType.Gaps &&
          Nominals.AngularDirection == -1 ^ Nominals.InternalExternal == TInternalExternal.External)
        _pitch = Pitch.Left;

      var minZ00 = double.PositiveInfinity;
      var maxZ00 = double.NegativeInfinity;
      AZ00 = 0;
      var valid = 0;
      for (var ti = 0; ti < teeth; ti++)
      {
        if (_pitch.ToothedPointsResults[ti] != null)
        {
          // The first point of each tooth is dropped to z = 0 and turned about Z by
          // z·tan(Betabn)/Rb, which removes the helix lead at that height. For example, z = 10,
          // tan β = 0.1 and Rb = 50 give a 0.02 rad rotation.
          var p = _pitch.ToothedPointsResults[ti][0].OriginalXYZ;
          var point = new TVector3D(p[0], p[1], 0);
          point = TMatrix3x3.RotMatZ(p[2]*Math.Tan(Nominals.Betabn) / Nominals.Rb) * point;

          APositions[ti] = point;

          minZ00 = Math.Min(minZ00, p[2]);
          maxZ00 = Math.Max(maxZ00, p[2]);
          AZ00 += p[2];
          ++valid;
        }
      }

      ABallDiameter = r_Taster * 2;

      // If no tooth had points, min and max stay at ±infinity, the spread becomes NaN, and AZ00 is
      // set to NaN instead of dividing by zero.
      ADeltaZ = (maxZ00-minZ00).InfinityToNaN();

      if (!ADeltaZ.IsNaN())
        AZ00 = AZ00 /= valid;
      else
        AZ00 = double.NaN;

      return default;
    }


    /// <summary>
    /// Berechnung der Tangentenpassung eines Flankenpaares gemäß gewählter Messmethode.
    /// </summary>
    /// <param name="ACountingNoRight"></param>
    /// <param name="ACountingNoLeft"></param>
    /// <param name="ASourceObjects"></param>
    /// <param name="ASingleBaseTangentLength"></param>
    /// <returns></returns>
    public TErrorInfo CalculateSingleBaseTangentLengthByMicrometer(
      int ACountingNoRight,
      int ACountingNoLeft,
      IObjectListNX ASourceObjects,
      out double ASingleBaseTangentLength)
    {
      ASingleBaseTangentLength = double.NaN;
      // Objects' CountingNo is matched against the argument plus one, so argument 0 selects
      // objects numbered 1.
      var pointsRight = DoCollectAllMeasuringPointsToFlank(ASourceObjects, ACountingNoRight + 1, TFlankDirection.Right, out var phib_right);

      var pointsLeft = DoCollectAllMeasuringPointsToFlank(ASourceObjects, ACountingNoLeft + 1, TFlankDirection.Left, out var phib_left);

      // When either flank yields no points, null is returned and the out value stays NaN. Failure
      // then shows only in that NaN.
      if (pointsRight == null || pointsLeft == null)
        return null;

      ASingleBaseTangentLength = DoCalculateBaseTangentLengthByMicrometer(pointsRight, pointsLeft, phib_right, phib_left);

      // Wenn die Zahndicke nicht ermittelt werden konnte, gibt es eine Warnung auf der Konsole.
      if (ASingleBaseTangentLength.IsNaN())
      {
        Workpiece.Logger?.Warn($"SingleBaseTangentLengthByMicrometer with right flank no. {ACountingNoRight} and left flank no. {ACountingNoLeft} failed! {{3AEB0A03-542C-473F-8016-FE3A3961F43B}}");
      }

      return null;
    }
    
    public TErrorInfo CalculateSingleBaseTangentLength(
      int ACountingNoRight,
      int ACountingNoLeft,
      int ATeeth,
      double AAngleOffset,
      double AZ00,
      bool AAllowVirtualContactPoints,
      out double ASingleBaseTangentLength)
    {
      ASingleBaseTangentLength = double.NaN;

      if (Pitch.Right.PitchFitResults == null || Pitch.Left.PitchFitResults == null)
        return new TErrorInfo(
          "no pitch results found, no calculation of base tangent length possible", "{21C2FD0B-F091-4EE5-B888-2DA4927C0D95}", WorkpieceResult.EvaluationError);

      if (ACountingNoRight < 0 || ACountingNoRight >= Pitch.Right.PitchFitResults.Count() || ACountingNoLeft < 0 ||
          ACountingNoLeft >= Pitch.Left.PitchFitResults.Count())
        return new TErrorInfo("index out of range for base tangent length", "{6DC510EE-F811-4A98-9B6D-1BC0F10F0F66}", WorkpieceResult.EvaluationError);

      // The PhiBase adjustments below are applied to these constructed fit objects.
      var foundRight = new TGearPitchFitResult(Pitch.Right.PitchFitResults[ACountingNoRight]);
      var foundLeft  = new TGearPitchFitResult(Pitch.Left.PitchFitResults[ACountingNoLeft]);

      if (double.IsNaN(AZ00))
      {
        // Without a given height, the mean of both sides' pitch plane parameters is used.
        var rng_R = Pitch.Right.GetPitchPlaneParameter();
        var rng_L = Pitch.Left.GetPitchPlaneParameter();
        AZ00 = (rng_R + rng_L) / 2;
      }

      if (foundRight == null || foundRight.IsNaN() || foundLeft == null || foundLeft.IsNaN())
        return null;

      // A negative offset is applied before the left angle is wrapped into [0, 2π] relative to the
      // right, and a positive one after. For example, right 0.2, left 6.9 gives a difference of
      // 6.7 > 2π, so left becomes about 0.617. Right 1.0, left 0.5 gives −0.5, so left becomes
      // about 6.78.
      if (!AAngleOffset.IsNaN() && AAngleOffset < 0)
        foundLeft.PhiBase -= Nominals.NominalOrientation.AsInteger() * AAngleOffset;

      if (foundLeft.PhiBase - foundRight.PhiBase > 2 * Math.PI)
        foundLeft.PhiBase -= 2 * Math.PI;

      if (foundLeft.PhiBase - foundRight.PhiBase < 0)
        foundLeft.PhiBase += 2 * Math.PI;

      if (!AAngleOffset.IsNaN() && AAngleOffset > 0)
        foundLeft.PhiBase += Nominals.NominalOrientation.AsInteger() * AAngleOffset;

      TErrorInfo error;
      
      // The orientation decides which flank is passed to Zahnweite first.
      if(Nominals.NominalOrientation == TNominalOrientation.Traditional)
        error = Zahnweite(foundRight, foundLeft, AZ00, out ASingleBaseTangentLength);
      else
        error = Zahnweite(foundLeft, foundRight, AZ00, out ASingleBaseTangentLength);


      if (error.IsNotOK())
        return error;

      if (!AAllowVirtualContactPoints)
      {
        foreach (var foundPitch in new[] { foundLeft, foundRight })
        {
          // The contact point lies half the tangent length times cos(BetaBase) along the base
          // tangent, so its radius is the hypotenuse with the base radius. For example, Rb 40,
          // length 60 and β 0 give 30, so the radius is 50, which is accepted for root 45 and tip
          // 55. ATeeth only appears in the message.
          var alpha_over_diameter = 0.5d * ASingleBaseTangentLength * Math.Cos(foundPitch.BetaBase);
          var norm_over_diameter = CommonMath.Hypot(foundPitch.RadiusBase, alpha_over_diameter);

          if (norm_over_diameter > Math.Max(Nominals.RootRadius, Nominals.TipRadius) ||
              norm_over_diameter < Math.Min(Nominals.RootRadius, Nominals.TipRadius))
          {
            return new TErrorInfo($"base tangent contact point over {ATeeth} teeth outside diameter range", "{03A9C8E2-C66D-4FD2-B1F0-49024CF55138}", WorkpieceResult.EvaluationError);
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Fills the results node from imported data and marks the values immutable. The left pitch row
    /// at AIndex is used, falling back to the right one.
    /// </summary>
    public void InitialiseWithImportedDeviations(int AIndex, String ALinkname, MKAData AMKAData)
    {
      ResultsNode.SetAttributeValue("link", ALinkname, null);

      Z00 = CommonMath.MeanIgnoreNaN(new[] { Pitch.Left?.Z00 ?? double.NaN, Pitch.Right?.Z00 ?? double.NaN });
      ResultsNode.SetValue("z00", Z00).SetAttributeValue("immutable", "yes", null);

      var imPitch = AMKAData.PitchLeft[AIndex];
      if (imPitch == null)
        imPitch = AMKAData.PitchRight[AIndex];
      if (imPitch == null)
        return;

      var pitch = new List<double>(imPitch.Select(pitchValue => pitchValue.Fr));
      // Fr values are shifted by their mid-range, e.g. 3, 7, 5 → mean 5 → −2, 2, 0. The later Fr
      // value max − min is then 4.
      if (pitch.MinMaxIndex(out var minIndex, out var maxIndex))
      {
        var mean = 0.5 * (pitch[maxIndex] + pitch[minIndex]);
        pitch = new List<double>(pitch.Select(value => value - mean));
      }

      THarmonicResult harmonics = THarmonicResult.NaN;
      double amplitude        = double.NaN;

      TVector2D[] inp = new TVector2D[pitch.Count];
      for (int i = 0; i < pitch.Count; i++)
      {
        // Each tooth index maps to its angle on the circle, e.g. ZZ = 20 and i = 5 give π/2, so
        // the harmonic fit uses period 2π.
        inp[i][0] = (2 * Math.PI) * i / AMKAData.ZZ;
        inp[i][1] = pitch[i];
      }

      if (inp.Length > 0)
      {
        // A null result is taken as success. The amplitude is the length of the cosine/sine
        // component vector and otherwise stays NaN.
        if (DoCalculateHarmonics(inp, out harmonics, 2 * Math.PI) == null)
        {
          var vector = new TVector3D(harmonics.CosComponent, harmonics.SinComponent, 0);

          amplitude = vector.Radius;
        }
      }

      var featureElement = ResultsNode.AddElement("feature");
      featureElement
        .SetAttributeValue("type", "Fr")
        .SetAttributeValue("name", "Fr")
        .SetAttributeValue("immutable", "yes");

      var valuesElement = featureElement.AddElement("values");

      GalreriaWorkpiece.DoStoreResults(valuesElement, pitch);
      valuesElement?.SetValue("@diameter_of_measuring_pin", AMKAData.ReadFirstDoubleFromKey(28));

      // The indices are checked against −1 before being used, so the Fr value is written only when
      // a minimum and maximum were found.
      if (minIndex != -1 && maxIndex != -1)
      {
        var feature_value = pitch[maxIndex] - pitch[minIndex];
        featureElement?.SetAttributeValue("value", feature_value);
      }

      var fepelement = ResultsNode.AddElement("feature");
      fepelement
        .SetAttributeValue("type", "fe")
        .SetAttributeValue("name", "fe")
        .SetAttributeValue("immutable", "yes");

      fepelement.SetAttributeValue("value", amplitude);

      // Only the file name after the last '/' or '\' is stored. With no separator, LastIndexOfAny
      // gives −1, so the +1 keeps the whole name, e.g. "dir\\file.dat" → "file.dat".
      var i_lastindex = AMKAData.Filename.LastIndexOfAny(new char[] { '/', '\\' }) + 1;
      ResultsNode.SetAttributeValue("mka_data", AMKAData.Filename.Substring(i_lastindex), null);
    }
  }
}
