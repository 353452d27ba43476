/*
 * Turns per-tooth pitch fit results into gear pitch deviation results and writes them as value
 * attributes and value vectors on XML result nodes. DoCalculate_BasePitchVariation pairs each
 * tooth with a neighbour and evaluates the pitch between them at one radius. DoCalculate_Pitch
 * builds one cumulative deviation per tooth, measured from the first usable tooth. From that list
 * it derives the single-tooth differences, the differences of those differences, span values over
 * several teeth and an optional waviness analysis. Each stored result is then reduced to its
 * extremes. Both methods are static, share no state and rely only on their arguments and the task
 * node's options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

public static class GalreriaPitch
{
  /// <summary>
  /// Each usable tooth pair gives one value in loa, and the reported feature value is the larger
  /// absolute extreme. The first error returned by Eingriffsteilung aborts the whole evaluation
  /// before anything is stored.
  /// </summary>
  public static WorkpieceResult DoCalculate_BasePitchVariation(
    TCommonRootWorkpiece AWorkpiece,
    TGearPitch APointObject,
    TGearFlankNominals AFlankNominals,
    TGearPitchFitResult[] APitchFitResults,
    IXMLDOMNode ATaskNode
  )
  {
    var lNode2 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      DOMDatastore.GetFeatureNode(ATaskNode, "fpe")
    );
    var lNode3 = lNode2.AddElement("values");
    var lTransverse_Angular = DeviationDirectionExtension.TryConvertToDeviationDirection(
      DOMDatastore.GetOption(ATaskNode, "deviation_direction", "transverse")
    );
    // The diameter option defaults to NaN, which becomes a NaN radius and forces the fallback
    // radius below.
    var lRK = DOMDatastore.GetOption(ATaskNode, "diameter", double.NaN) / 2;
    var lZ00 = APointObject.Z00;
    var lRhoFa = AFlankNominals.BaseNominals.RootRadius;
    var lRhoFf = AFlankNominals.BaseNominals.TipRadius;
    // For a gear that is not external, the two radii are swapped so that lRhoFa and lRhoFf serve
    // as the lower and upper limits of the range check below.
    if (AFlankNominals.BaseNominals.InternalExternal != TInternalExternal.External)
    {
      lRhoFa.Swap(ref lRhoFf);
    }
    // Raising the lower limit to the base radius keeps Sqrt(r² − rb²) in the fallback formula
    // real.
    lRhoFa = Math.Max(lRhoFa, AFlankNominals.Rb);
    if (lRK < lRhoFa || lRK > lRhoFf || double.IsNaN(lRK))
    {
      var lSqr1 = AFlankNominals.Rb.Sqr();
      var lSqr2 = lRhoFf.Sqr();
      var lSqr3 = lRhoFa.Sqr();
      // The fallback radius is the one whose roll length Sqrt(r² − rb²) is the mean of the roll
      // lengths at both limits. For example, with rb 30, lower limit 34 and upper limit 50, the
      // roll lengths are 16 and 40, their mean is 28, and the radius is Sqrt(900 + 784) ≈ 41.04.
      lRK = Math.Sqrt(lSqr1 + (Math.Sqrt(lSqr2 - lSqr1) + Math.Sqrt(lSqr3 - lSqr1)).Sqr() / 4);
    }
    var NumEntries = APitchFitResults.Count();
    // Every slot starts as NaN, so teeth whose pair cannot be evaluated stay NaN in the stored
    // vector.
    var loa = new List<double>(FluentInterface.GenerateElements(NumEntries, _ => double.NaN));
    for (int lz = 0; lz < NumEntries; lz++)
    {
      // The partner index is offset from lz by minus the product of counting and flank direction,
      // and adding NumEntries keeps the modulo non-negative. With 20 entries, lz 0 and a product
      // of 1, the partner is (0 − 1 + 20) % 20 = 19.
      var lIndex = (lz - AFlankNominals.BaseNominals.TeethCountingDirection.AsInteger() * APointObject.FlankDirection.AsInteger() + NumEntries) % NumEntries;
      // Both teeth must have a fit result with a valid PhiBase, otherwise the slot stays NaN.
      if (APitchFitResults[lz] != null && APitchFitResults[lIndex] != null &&
        !APitchFitResults[lz].PhiBase.IsNaN() && !APitchFitResults[lIndex].PhiBase.IsNaN())
      {
        var lError = KernelMath2.Eingriffsteilung(
          AFlankNominals,
          APitchFitResults[lz],
          APitchFitResults[lIndex],
          APointObject.FlankDirection,
          lTransverse_Angular,
          lZ00, lRK,
          out var lfpe
        );
        if (lError != null) return lError.WorkpieceResult;

        // The slot that receives the value depends on direction: for a left flank it is lz itself,
        // and counterclockwise counting then moves it one tooth on, wrapping from the last slot to
        // 0.
        if (APointObject.FlankDirection == TFlankDirection.Left) lIndex = lz;
        if (AFlankNominals.BaseNominals.TeethCountingDirection == RotationDirection.Counterclockwise) lIndex = (lIndex + 1) % NumEntries;
        loa[lIndex] = lfpe;
      }
    }
    if (lNode2 != null || lNode3 != null)
    {
      // When MinMaxIndex fails, no value is set and an evaluation error is returned.
      if (loa.MinMaxIndex(out var index, out var index1))
      {
        lNode2.SetAttributeValue("value", Math.Max(Math.Abs(loa[index1]), Math.Abs(loa[index])));
        lNode3.DoStoreVectorND(loa, double.NaN, index, index1);
      }
      else return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lNode2, lNode3 }, APointObject, "failed calculation", "{09EFC095-1C4A-425E-B048-04B5CBB1B992}", ATaskNode, WorkpieceResult.EvaluationError);
    }
    return WorkpieceResult.NoError;
  }

  /// <summary>
  /// Computes the cumulative deviation Fp per tooth from the first usable tooth, then single pitch
  /// fp, the differences fu, the span values Fpk and waviness. Each result is written only when its
  /// feature node exists. An empty fit array returns an error.
  /// </summary>
  public static WorkpieceResult DoCalculate_Pitch(
    TCommonRootWorkpiece AWorkpiece,
    TCommonRootObject APointObject,
    TNominals ANominals,
    TPitchFitResult[] APitchFitResults,
    double AR0,
    double ABeta0n,
    IXMLDOMNode ATaskNode,
    TDeviationDirection ADefaultDeviationDirection = TDeviationDirection.Transverse
  )
  {
    if (APitchFitResults.Count() < 1) return APointObject.ResultsNode.SetErrorInfo(AWorkpiece?.Logger, "invalid measuring data", "{2FA1AEE3-4672-4616-A656-19E97994D796}", WorkpieceResult.EvaluationError);

    var lNode3 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      DOMDatastore.GetFeatureNode(ATaskNode, "Fp")
    );
    var lNode5 = lNode3.AddElement("values");
    var lNode6 = DOMDatastore.GetFeatureNode(
      ATaskNode,
      "fp"
    );
    var lNode9 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      lNode6
    );
    var lNode11 = lNode9.AddElement("values");
    var lNode14 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      DOMDatastore.GetFeatureNode(ATaskNode, "Rfp")
    );
    var lNode20 = DOMDatastore.GetFeatureNode(
      ATaskNode,
      "fu"
    );
    var lNode22 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      lNode20
    );
    var lNode24 = lNode22.AddElement("values");
    var lNode27 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      DOMDatastore.GetFeatureNode(ATaskNode, "fum")
    );
    var lNode33 = DOMDatastore.CreateResultFeatureNode(
      ATaskNode,
      APointObject.ResultsNode,
      DOMDatastore.GetFeatureNode(ATaskNode, "waviness")
    );
    var lNode36 = lNode33.AddElement("values");
    // Computation is skipped only when Fp, fp and fu all lack result nodes and the task has no Fpk
    // feature. Waviness, Rfp or fum alone do not trigger it.
    if (lNode3 == null && lNode9 == null && lNode22 == null)
    {
      var lNode43 = ATaskNode.GetNode("feature[@type='Fpk']");
      if (lNode43 == null) return WorkpieceResult.NoError;
    }
    var lTransverse_Angular = DeviationDirectionExtension.TryConvertToDeviationDirection(DOMDatastore.GetOption(
      ATaskNode,
      "deviation_direction",
      ADefaultDeviationDirection.ConvertToString()
    ), ADefaultDeviationDirection);
    var lCorrect_eccentricity = DOMDatastore.GetOption(ATaskNode, "correct_eccentricity", false);
    var lOptions_missing_indices = DOMDatastore.GetOption(ATaskNode, "missing_indices", "");
    if (lOptions_missing_indices == "share" && ANominals.IgnoreMissingIndices)
    {
      APointObject?.Parent?.Logger?.Info("handling of missing indices: pitch option 'share' and counting option 'ignore' selected - deviations may be reduced near skipped indices");
    }
    var lIncludeSign_fp = DOMDatastore.GetOption(lNode6, "signed", false);
    var lIncludeSign_fu = DOMDatastore.GetOption(lNode20, "signed", false);
    IList<TPitchResult> loc = new List<TPitchResult>(APitchFitResults.Count().GenerateElements(index => new TPitchResult()));
    double lFactor_Eta = 1;
    double lFactor_Chi = 1;
    // lFactor_Eta scales angle-based deviations, which are arc lengths at AR0, and lFactor_Chi
    // scales axial pitch deviations into the chosen direction. For example, with a helix angle of
    // 20° and normal direction, the factors are cos 20° ≈ 0.940 and sin 20° ≈ 0.342. In the axial
    // case lFactor_Chi stays 1.
    switch (lTransverse_Angular)
    {
      case TDeviationDirection.Axial:
        lFactor_Eta = 1 / Math.Tan(Math.Abs(ABeta0n));
        break;
      case TDeviationDirection.Normal:
        lFactor_Eta = Math.Cos(ABeta0n);
        lFactor_Chi = Math.Sin(Math.Abs(ABeta0n));
        break;
      default:
        lFactor_Eta = 1;
        lFactor_Chi = Math.Tan(Math.Abs(ABeta0n));
        break;
    }
    // The first tooth with a valid PhiBase is the reference, and its own Fp comes out as zero.
    // Teeth before it get no Fp in the loop below.
    var lz00 = APitchFitResults.IndexOf(p => p != null && !p.PhiBase.IsNaN());
    if (lz00 == -1) return WorkpieceResult.NotEnoughPoints;

    // The first of these reference values that is not NaN decides which source is used for every
    // tooth.
    var lPhiPRef = APitchFitResults[lz00].PhiP;
    var lTransverseAngularDeviationRef = APitchFitResults[lz00].TransverseAngularDeviation;
    var lAxialPitchDeviationRef = APitchFitResults[lz00].AxialPitchDeviation;
    var lharmonic_corrected = false;
    var lStdAngle = CommonMath.TWO_PI / ANominals.Zz;
    var NumEntries = APitchFitResults.Count();
    for (int lz = lz00; lz < NumEntries; lz++)
    {
      if (APitchFitResults[lz] != null)
      {
        if (!lPhiPRef.IsNaN())
        {
          // The measured angle minus the reference, minus the nominal angle of (lz − lz00)
          // pitches, is shifted by 2π whenever it is more than a quarter pitch from zero. With Zz
          // 20 (pitch 0.31416), lz − lz00 = 19 and a measured difference of −0.3132, lx = −6.282,
          // and adding 2π gives 0.001. With AR0 50 and a factor of 1, Fp is 0.05.
          var lx = APitchFitResults[lz].PhiP - lPhiPRef - (lz - lz00) * ANominals.AngularDirection * lStdAngle;
          if (lx > lStdAngle / 4) lx -= CommonMath.TWO_PI;
          if (lx < -lStdAngle / 4) lx += CommonMath.TWO_PI;
          loc[lz].Fp = ANominals.AngularDirection * lx * AR0 * lFactor_Eta;
        }
        else if (!lTransverseAngularDeviationRef.IsNaN())
        {
          loc[lz].Fp = (APitchFitResults[lz].TransverseAngularDeviation - lTransverseAngularDeviationRef) * AR0 * lFactor_Eta * ANominals.AngularDirection;
        }
        else if (!lAxialPitchDeviationRef.IsNaN())
        {
          // Only the axial source sets lharmonic_corrected. This later stops the first tooth from
          // taking the last tooth as its predecessor.
          loc[lz].Fp = (APitchFitResults[lz].AxialPitchDeviation - lAxialPitchDeviationRef) * lFactor_Chi;
          lharmonic_corrected = true;
        }
      }
    }
    // Waviness is analysed on the cumulative deviations placed at arc positions lz·Pitch, with
    // steps over 1.2 pitches marked as gaps. Up to NumEntries/4 orders are reported, largest
    // amplitude first, followed by sigma.
    if (lNode33 != null)
    {
      var lCompositeDeviations = new List<TCompositeDeviation>(NumEntries);
      for (int lz = lz00; lz < NumEntries; lz++)
      {
        lCompositeDeviations.Add(new(lz * ANominals.Pitch, loc[lz].Fp, APointObject.ID));
      }
      lCompositeDeviations.MarkGapsFillWeights(1.2 * ANominals.Pitch, TInterval.NaN);
      var lWavinessOpts = new TWavinessOptions() { maxOrder = NumEntries / 4, maxResultCount = NumEntries / 4 };
      var lOrders = lCompositeDeviations.AnalyzeWaviness(1, lWavinessOpts);
      var lSigma = lCompositeDeviations.OptimizeWaviness(lOrders, lWavinessOpts);
      lOrders.SortDescending(order => order.Amplitude());
      for (int index = 0; index < lOrders.Count; index++)
      {
        var lNode = lNode36.AddElement("value");
        lNode.SetAttributeValue("index", lOrders[index].Order()).SetValue(lOrders[index].Amplitude());
      }
      lNode36
        .AddElement("value")
        .SetAttributeValue("characteristic", "sigma")
        .SetValue(lSigma);
    }
    // The first harmonic fitted over the tooth angle is subtracted from every valid Fp, and its
    // value at the first valid tooth is added back. This leaves that tooth's Fp unchanged.
    if (lCorrect_eccentricity)
    {
      var lHarmonicWs = new List<TVector2D>();
      for (int k = 0; k < NumEntries; k++)
      {
        if (!double.IsNaN(loc[k].Fp))
        {
          var x = k * CommonMath.TWO_PI / ANominals.Zz;
          var y = loc[k].Fp;
          lHarmonicWs.Add(new(x, y));
        }
      }
      if (lHarmonicWs.Count > 0)
      {
        KernelMath2.DoCalculateHarmonics(lHarmonicWs, out var ErrorHarmonics);
        var fp0 = double.NaN;
        for (int k = 0; k < NumEntries; k++)
        {
          if (!double.IsNaN(loc[k].Fp))
          {
            var x = k * CommonMath.TWO_PI / ANominals.Zz;
            var fp = ErrorHarmonics.CosComponent * Math.Cos(x) + ErrorHarmonics.SinComponent * Math.Sin(x);
            if (double.IsNaN(fp0)) fp0 = fp;
            loc[k].Fp = loc[k].Fp - fp + fp0;
          }
        }
      }
    }
    // With only one entry, fp and fu are never assigned.
    if (NumEntries > 1)
    {
      var fpi = double.NaN;
      var NumMissing = 0;
      // fpi starts at the last valid Fp and NumMissing counts the NaN entries after it, so tooth 0
      // can bridge a gap that wraps around. With 10 entries and the last two NaN, fpi is Fp[7] and
      // NumMissing is 2.
      if (!lharmonic_corrected)
      {
        for (int index = NumEntries - 1; index >= 0; index--)
        {
          var ftemp = loc[index].Fp;
          if (!double.IsNaN(ftemp))
          {
            fpi = ftemp;
            break;
          }
          NumMissing++;
        }
      }
      for (int lz = 0; lz < NumEntries; lz++)
      {
        loc[lz].fp_virtual = false;
        var indexm = (lz + NumEntries - 1) % NumEntries;
        // Under harmonic correction tooth 0 has index −1 as predecessor, which yields NaN.
        if (lharmonic_corrected) indexm = lz - 1;
        var fp1 = loc[lz].Fp;
        var fpm = indexm < 0 ? double.NaN : loc[indexm].Fp;
        if (!fp1.IsNaN())
        {
          if (!fpm.IsNaN())
          {
            loc[lz].fp = fp1 - fpm;
          }
          else if (lOptions_missing_indices == "ignore")
          {
            // The whole difference to the last valid tooth is assigned to this tooth, which is
            // then marked virtual.
            loc[lz].fp = fp1 - fpi;
            loc[lz].fp_virtual = true;
          }
          else
          if (lOptions_missing_indices == "share")
          {
            // The difference is split evenly over this tooth and the missing teeth before it. With
            // fpi 2, fp1 8 and two missing teeth, dfp is 2, and it goes to lz, lz−1 and lz−2,
            // wrapping as needed.
            int NumGaps = NumMissing + 1;
            var dfp = (fp1 - fpi) / NumGaps;
            for (int lz2 = 0; lz2 < NumGaps; lz2++)
            {
              var indexp = (lz + NumEntries - lz2) % NumEntries;
              loc[indexp].fp = dfp;
              loc[indexp].fp_virtual = true;
            }
          }
          else
          {
            loc[lz].fp = double.NaN;
          }
          // Resetting the counter and fpi here ensures a later gap is measured from this tooth.
          NumMissing = 0;
          fpi = fp1;
        }
        else
        {
          loc[lz].fp = double.NaN;
          NumMissing++;
        }
      }
      var vfp = loc.Extract(item => item == null ? double.NaN : item.fp);
      var vfp_virtual = loc.Extract(item => item == null ? false : item.fp_virtual);
      // Each virtual fp is copied to the first slot after the nearest preceding non-NaN value. The
      // backward search stops at lz itself at worst, because vfp[lz] is not NaN. The copy is made
      // only when missing indices are not ignored by the nominals.
      if (lOptions_missing_indices == "ignore" && !lharmonic_corrected)
      {
        for (int lz = 0; lz < NumEntries; lz++)
        {
          if (vfp_virtual[lz] && !vfp[lz].IsNaN())
          {
            int indexp = (lz + NumEntries - 1) % NumEntries;
            while (vfp[indexp].IsNaN()) indexp = (indexp + NumEntries - 1) % NumEntries;
            var index = (indexp + 1) % NumEntries;
            if (!ANominals.IgnoreMissingIndices)
            {
              vfp[index] = vfp[lz];
              vfp_virtual[index] = true;
            }
          }
        }
      }
      for (int lz = 0; lz < NumEntries; lz++)
      {
        loc[lz].fu_virtual = false;
        var indexm = (lz + NumEntries - 1) % NumEntries;
        if (lharmonic_corrected) indexm = lz - 1;
        var fu1 = vfp[lz];
        var fum = indexm < 0 ? double.NaN : vfp[indexm];
        // Under "ignore", a virtual tooth looks further back for a valid predecessor, but never
        // below index 0.
        while (lOptions_missing_indices == "ignore" && vfp_virtual[lz] && fum.IsNaN() && indexm > 0)
        {
          indexm--;
          fum = vfp[indexm];
        }
        if (fu1.IsNaN() || fum.IsNaN())
        {
          loc[lz].fu = double.NaN;
        }
        else
        {
          loc[lz].fu = fu1 - fum;
          // fu is virtual when either fp value it came from is virtual.
          if (vfp_virtual[lz] || vfp_virtual[indexm]) loc[lz].fu_virtual = true;
        }
      }
    }
    // Each Fpk feature gets its own result. For every tooth i it takes the absolute Fp difference
    // to the tooth lteeth steps ahead, wrapping around. With maximum_over_span it instead takes
    // the largest such difference over all spans from 1 to lteeth.
    var lNodes = ATaskNode.GetNodes("feature[@type='Fpk']");
    foreach (IXMLDOMNode lNode in lNodes)
    {
      var lNode4 = DOMDatastore.CreateResultFeatureNode(
        ATaskNode,
        APointObject.ResultsNode,
        lNode
      );
      if (lNode4 != null)
      {
        var lNode5k = lNode4.AddElement("values");
        int lteeth = DOMDatastore.GetOption(lNode, "teeth", 1);
        var lmaximum_over_span = DOMDatastore.GetOption(lNode, "maximum_over_span", false);
        double lFi = double.NaN;
        if (lteeth <= 0)
        {
          // A tooth count of zero or less marks only this Fpk feature as failed, and the other Fpk
          // features are still evaluated.
          DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lNode4, lNode5k }, APointObject, "invalid evaluation_option", "{2AA696F4-204D-455A-B319-60AD6F7FC053}", ATaskNode, WorkpieceResult.EvaluationError);
        }
        else
        {
          IList<double> fpk = new List<double>(NumEntries.GenerateElements(index => double.NaN));
          var startOffset = lteeth;
          if (lmaximum_over_span) startOffset = 1;
          for (int i = 0; i < NumEntries; i++)
          {
            double fpk_i = double.NaN;
            for (int j = startOffset; j < lteeth + 1; j++)
            {
              var index = (i + j) % NumEntries;
              if (!double.IsNaN(loc[i].Fp) && !double.IsNaN(loc[index].Fp))
              {
                double fpkj = Math.Abs(loc[i].Fp - loc[index].Fp);
                if (double.IsNaN(fpk_i) || fpk_i < fpkj) fpk_i = fpkj;
              }
            }
            if (!double.IsNaN(fpk_i))
            {
              fpk[i] = fpk_i;
              if (double.IsNaN(lFi) || lFi < fpk_i) lFi = fpk_i;
            }
          }
          if (lNode4 != null || lNode5k != null)
          {
            if (fpk.MinMaxIndex(out var index, out var index1))
            {
              lNode4.SetAttributeValue("value", fpk[index1]);
              lNode5k.DoStoreVectorND(fpk, double.NaN, index, index1);
            }
            else DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lNode4, lNode5k }, APointObject, "failed calculation", "{0E44ECF4-0264-4B73-9531-07737963F6CA}", ATaskNode, WorkpieceResult.EvaluationError);
          }
        }
      }
    }
    if (lNode3 != null || lNode5 != null)
    {
      lNode5.SetAttributeValue("tolerance", false);
      var lvalues_temp = loc.Extract(item => item == null ? double.NaN : item.Fp);
      if (lvalues_temp.MinMaxIndex(out var index, out var index1))
      {
        // Fp is reported as the range of the cumulative deviations, maximum minus minimum.
        lNode3.SetAttributeValue("value", lvalues_temp[index1] - lvalues_temp[index]);
        lNode5.DoStoreVectorND(lvalues_temp, double.NaN, index, index1);
      }
      else
      {
        DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lNode3, lNode5 }, APointObject, "failed calculation", "{64D163DE-B31F-4B7F-AF37-21E70F4ACA70}", ATaskNode, WorkpieceResult.EvaluationError);
      }
    }
    if (lNode9 != null || lNode14 != null || lNode11 != null)
    {
      lNode11.SetAttributeValue("tolerance", false);
      var lvalues = loc.Extract(item => item == null ? double.NaN : item.fp);
      if (lvalues.MinMaxIndex(out var index, out var index1))
      {
        var lValue1 = lvalues[index1];
        var lValue2 = lvalues[index];
        // fp reports the larger absolute extreme, and the signed option keeps that extreme's sign.
        // Rfp is the difference between the two extremes.
        lNode9.SetAttributeValue("value", Math.Max(Math.Abs(lValue1), Math.Abs(lValue2)));
        lNode11.DoStoreVectorND(lvalues, double.NaN, index, index1);
        if (lIncludeSign_fp) lNode9.SetAttributeValue("value", Math.Abs(lValue1) > Math.Abs(lValue2) ? lValue1 : lValue2);
        // When a missing-index option is set, the value node whose index attribute equals the
        // tooth position is flagged virtual for each virtual fp.
        if (lOptions_missing_indices.Length > 0)
        {
          var lKnot_index = 0;
          for (int k = 0; k < loc.Count; k++)
          {
            var lpitch_item = loc[k];
            if (lpitch_item.fp_virtual)
            {
              var node_temp = lNode11.GetNode($"value[@index='{lKnot_index}']");
              if (node_temp != null)
              {
                node_temp.SetAttributeValue("virtual", true);
              }
            }
            lKnot_index++;
          }
        }
        lNode14.SetAttributeValue("value", Math.Abs(lValue1 - lValue2));
      }
      else
      {
        DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lNode9, lNode14, lNode11 }, APointObject, "failed calculation", "{CED9B4C1-8F7D-44F2-BA55-74C0109AB682}", ATaskNode, WorkpieceResult.EvaluationError);
      }
    }
    if (lNode22 != null || lNode24 != null)
    {
      var ltmp = loc.Extract(item => item == null ? double.NaN : item.fu);
      // fum is the mean absolute fu over the valid values, and it is NaN when none exist.
      var lFiavg = ltmp.Where(x => !double.IsNaN(x)).Select(x => Math.Abs(x)).DefaultIfEmpty(double.NaN).Average();
      lNode27.SetAttributeValue("value", lFiavg);
      if (!lIncludeSign_fu)
      {
        for (int k = 0; k < ltmp.Count; k++)
        {
          ltmp[k] = Math.Abs(ltmp[k]);
        }
      }
      if (ltmp.MinMaxIndex(out var index, out var index1))
      {
        var lValue1 = ltmp[index1];
        var lValue2 = ltmp[index];
        // When fu is unsigned, its values were already made absolute, and the minimum position is
        // replaced by −1 before storing.
        if (!lIncludeSign_fu) index = -1;
        lNode22.SetAttributeValue("value", Math.Max(Math.Abs(lValue1), Math.Abs(lValue2)));
        // Unlike the other vectors, fu is stored with the mean of its values, ignoring NaN,
        // instead of NaN as the extra argument.
        lNode24.DoStoreVectorND(ltmp, ltmp.MeanIgnoreNaN(), index, index1);
        if (lOptions_missing_indices.Length > 0)
        {
          var lKnot_index = 0;
          for (int k = 0; k < loc.Count; k++)
          {
            var lpitch_item = loc[k];
            if (lpitch_item.fu_virtual)
            {
              var node_temp = lNode24.GetNode($"value[@index='{lKnot_index}']");
              if (node_temp != null)
              {
                node_temp.SetAttributeValue("virtual", true);
              }
            }
            lKnot_index++;
          }
        }
      }
      else
      {
        DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lNode22, lNode24, lNode27 }, APointObject, "failed calculation", "{54AC35E1-CA0F-490B-B344-8F071DEE0556}", ATaskNode, WorkpieceResult.EvaluationError);
      }
    }
    return WorkpieceResult.NoError;
  }

}
