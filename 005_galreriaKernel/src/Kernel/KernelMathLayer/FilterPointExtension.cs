/*
 * Smooths measured values held on point objects, writing each point's result into F from its FN,
 * and returns null on success or an error object on failure. Points flagged Outside or Invalid are
 * dropped first and keep their F untouched. GaussFilter computes a Gaussian weighted average over
 * neighbours up to about 0.74 filter wavelengths away. It stops at double gaps and at edge points,
 * and can wrap a periodic curve by adding shifted copies of end points. KnickFilter fits a spline,
 * looks for kinks at both ends with Knicksuche, then either falls back to GaussFilter or refits
 * through KnickFilterResult and copies the spline values back.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using System.Threading.Tasks;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
  /// <summary>
  /// Erweiterungsmethoden für Filterpunkt-Informationselementes
  /// </summary>
  public static class IFilterPointBaseInfoExtension
  {
    /// <summary>
    /// Scales a Gaussian weight for a widely spaced support point, where xl is that spacing divided
    /// by the wavelength. Spacings up to 0.15 keep fg. Up to 1.05 it is multiplied by
    /// kf[round(10·xl)], e.g. xl = 0.5 gives fg·0.466. Beyond that it is fg·0.235/xl, e.g. xl = 2
    /// gives fg·0.1175.
    /// </summary>
    private static double CorrectWeightFactor(double xl, double fg, double[] kf)
    {
      if (xl > 0.15)
      {
        if (xl <= 1.05)
        {
          return fg * kf[(int)Math.Round(10 * xl)];
        }
        else
        {
          return fg * kf[10] / xl;
        }
      }
      else
      {
        return fg;
      }
    }

    /// <summary>
    /// Bandpass filter analog VDI
    /// </summary>
    public static TErrorInfo GaussFilter(this IFilterPointBaseInfo[] APoints, double AFilterWtl, double ACurveLengthPeriod = 0)
    {
      double CutOff = 0.74;
      // The weight table index is the distance in hundredths of a wavelength, and lookups only
      // accept indices below 75, so weights vanish at about 0.745 wavelengths, just past CutOff.
      int MaxSteps = 75;
      double[] kf = new double[11] { 1, 0.954, 0.839, 0.697, 0.568, 0.466, 0.391, 0.335, 0.294, 0.261, 0.235 };

      // A wavelength below this limit is rejected before any point is touched.
      if (AFilterWtl < 2.5e-6)
      {
        return new TErrorInfo("WTL zu klein", "{105FEB81-F552-4270-8ED1-241200EAB1D5}", WorkpieceResult.EvaluationError);
      }

      double lw = AFilterWtl;
      double MaxAbstand = AFilterWtl * CutOff;

      double alpha = Math.Log(2) / Math.PI;
      double[] gg = new double[MaxSteps + 1];

      for (int i = 0; i <= MaxSteps; i++)
      {
        // gg[i] is the Gaussian weight at distance i/100 wavelengths, with pi/alpha = pi²/ln2 ≈
        // 14.24. At 0.5 wavelengths that gives exp(−3.56), about 2.8% of the centre weight.
        gg[i] = Math.Exp(-(Math.PI/alpha) * i * i / 10000) / (AFilterWtl * Math.Sqrt(alpha));
      }

      var eff_filtered_points = 0;

      // Only points without Outside or Invalid status take part, both as targets and as
      // neighbours.
      var validPoints = APoints.Where(item => !item.Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid | StatusMask.Invalid)).ToArray();
      var points_prefix = 0;
      var points_suffix = validPoints.Length - 1;
      // For a periodic curve, points within MaxAbstand of the wrap-around join are copied across
      // it, so windows near either end see the other end's data.
      if (ACurveLengthPeriod > 0)
      {
        var prependPoints = validPoints.ToList();
        // Copies tail points, shifted back by one period, in front of the first point until the
        // wrapped distance reaches MaxAbstand. With no valid points, First() throws.
        while (validPoints.First().Position + ACurveLengthPeriod - validPoints[points_suffix].Position < MaxAbstand)
        {
          var tmpPoint = new TTempFilterPointBaseInfo(validPoints[points_suffix], -ACurveLengthPeriod);
          prependPoints.Insert(0, tmpPoint);
          points_suffix -= 1;
        }
        // Copies head points, shifted forward by one period, behind the last point.
        while ((validPoints[points_prefix].Position + ACurveLengthPeriod) - validPoints.Last().Position < MaxAbstand)
        {
          var tmpPoint = new TTempFilterPointBaseInfo(validPoints[points_prefix], ACurveLengthPeriod);
          prependPoints.Add(tmpPoint);
          points_prefix += 1;
        }
        // Turns the counters into the index range of the original points in the extended array.
        // For example, 10 points with 2 copies in front give the range 2 to 12 (exclusive), so the
        // copies are never written.
        points_suffix = validPoints.Length - points_suffix - 1;
        points_prefix = validPoints.Length + points_suffix;
        validPoints = prependPoints.ToArray();
      }
      else
      {
        points_suffix = 0;
        points_prefix = validPoints.Length;
      }

      // Each iteration writes only its own point's F. The success counter is shared, which is why
      // it is updated with Interlocked.
      Parallel.For(points_suffix, points_prefix, ii =>
      {
        double abstand = 0;
        var current = validPoints[ii];
        int LMeas = ii;
        int Anz1 = 1;
        var umkehr_aktL = current.Status.TestOneFlag(StatusMask.EdgePoint);

        // Widens the window leftwards until two adjacent points are both gaps, until the next
        // point is an edge point while the current one is not, or until the first point beyond
        // MaxAbstand has been included.
        while (LMeas > 0 && ((!validPoints[LMeas].Status.TestFlags(StatusMask.Gap) || !validPoints[LMeas - 1].Status.TestFlags(StatusMask.Gap)) && !(!umkehr_aktL && validPoints[LMeas - 1].Status.TestFlags(StatusMask.EdgePoint))))
        {
          LMeas--;
          Anz1++;

          abstand = current.Position - validPoints[LMeas].Position;

          if (Math.Abs(abstand) > MaxAbstand)
            break;
        }

        int RMeas = ii;
        // Same rules going right, so the window always stays inside one gap- and edge-bounded
        // segment.
        while (RMeas < validPoints.Length - 1 && ((!validPoints[RMeas + 1].Status.TestFlags(StatusMask.Gap) || !validPoints[RMeas].Status.TestFlags(StatusMask.Gap)) && !(!umkehr_aktL && validPoints[RMeas + 1].Status.TestFlags(StatusMask.EdgePoint))))
        {
          RMeas++;
          Anz1++;

          abstand = validPoints[RMeas].Position - current.Position;

          if (Math.Abs(abstand) > MaxAbstand)
            break;
        }

        // A point with no usable neighbour is copied unfiltered, and it does not count as
        // filtered.
        if (Anz1 <= 1)
        {
          current.F = current.FN;
          return;
        }

        double SumFe = 0;	// Partielle Summe
        double Sumgs = 0;   // Partielle Summe für spätere Normierung

        // für alle Zwischenwerte
        if (RMeas - LMeas > 1)
        {
          // Interior points are weighted by the span between their two neighbours, a trapezoid
          // rule scaled by 2. Because the final division normalises, the constant factor cancels.
          for (int MessNr = LMeas + 1; MessNr < RMeas; MessNr++)
          {
            int MessNrM1 = MessNr - 1; // eins vorher
            int MessNrP1 = MessNr + 1; // eins nachher
            double hn = validPoints[MessNrP1].Position - validPoints[MessNrM1].Position;

            abstand = validPoints[MessNr].Position - current.Position;

            // Rounds the distance to the nearest table step; distances at or beyond 75 steps get
            // weight zero.
            int gindex = (int)Math.Round(100 * Math.Abs(abstand) / lw);
            double gs = 0;
            if (0 <= gindex && gindex < MaxSteps)
            {
              gs = gg[gindex];
            }
            else
            {
              gs = 0;
            }

            // When the span exceeds a quarter wavelength, the two half-intervals are corrected
            // separately and recombined, weighted by their lengths.
            if (Math.Abs(hn) > lw / 4)
            {
              double xl1 = Math.Abs((validPoints[MessNrM1].Position - validPoints[MessNr].Position) / lw);
              double gs1 = CorrectWeightFactor(xl1, gs, kf);
              double xl2 = Math.Abs((validPoints[MessNrP1].Position - validPoints[MessNr].Position) / lw);
              double gs2 = CorrectWeightFactor(xl2, gs, kf);
              gs = (xl1 * gs1 + xl2 * gs2) / Math.Abs(hn);
            }
            SumFe += hn * validPoints[MessNr].FN * gs;
            Sumgs += hn * gs;
          }
        }

        // The window's end points carry only their single adjacent interval. Their correction
        // starts at a fifth of a wavelength instead of a quarter.
        int mmt = LMeas;
        int mmtp1 = LMeas + 1;
        double h1 = validPoints[mmtp1].Position - validPoints[mmt].Position;
        abstand = validPoints[mmt].Position - current.Position;

        int index = (int)Math.Round(100 * Math.Abs(abstand) / lw);
        double g1;
        if (0 <= index && index < MaxSteps)
        {
          g1 = gg[index];
        }
        else
        {
          g1 = 0;
        }

        if (Math.Abs(h1) > lw / 5)
        {
          g1 = CorrectWeightFactor(Math.Abs(h1 / lw), g1, kf);
        }
        SumFe += h1 * validPoints[mmt].FN * g1;
        Sumgs += h1 * g1;

        mmt = RMeas - 1;
        mmtp1 = RMeas;
        double h2 = validPoints[mmtp1].Position - validPoints[mmt].Position;

        abstand = validPoints[mmtp1].Position - current.Position;
        index = (int)Math.Round(100 * Math.Abs(abstand) / lw);
        double g2;
        if (0 <= index && index < MaxSteps)
        {
          g2 = gg[index];
        }
        else
        {
          g2 = 0;
        }

        if (Math.Abs(h2) > lw / 5)
        {
          g2 = CorrectWeightFactor(Math.Abs(h2 / lw), g2, kf);
        }
        // A NaN interval on the right is left out of both sums rather than poisoning them.
        if (!double.IsNaN(h2))
        {
          SumFe += h2 * validPoints[mmtp1].FN * g2;
          Sumgs += h2 * g2;
        }

        // Dividing by the sum of weights normalises the kernel. When the weights sum to zero or
        // NaN, F keeps its previous value and the point is not counted.
        if (Sumgs != 0 && !double.IsNaN(Sumgs) && !double.IsNaN(SumFe))
        {
          current.F = SumFe / Sumgs;
          System.Threading.Interlocked.Add(ref eff_filtered_points, 1);
        }
      });

      // Reported only when no point at all received a normalised value.
      if (eff_filtered_points == 0)
      {
        return new TErrorInfo("Effektiv keine Filterung!", "{736294EC-F790-4131-85F9-2A19E7EADBB8}", WorkpieceResult.EvaluationError);
      }

      return null;
    }

    /// <summary>
    /// Bandass filter analog VDI
    /// </summary>
    public static TErrorInfo KnickFilter(this IFilterPointBaseInfo[] APoints, double AFilterWtl)
    {
      // Unlike GaussFilter, this works on the valid points as one contiguous sequence, without gap
      // or edge handling in the search itself.
      var ValidPoints = APoints.Where(item => !item.Status.TestOneFlag(StatusMask.Outside | StatusMask.Invalid | StatusMask.Invalid)).ToArray();
      // Start values (index list start with 0)
      int iNumber = ValidPoints.Length;
      var fit_spline = new FitSpline(1, iNumber, 1e-6, SplineMode.Standard); // Warning: used index range [0, N]!
      var fn = ValidPoints.Select(item => item.Status).ToArray();
      var y = ValidPoints.Select(item => item.FN).ToArray();
      var ret = fit_spline.AssignPoints(y, fn);

      if (ret != null) { return ret; }

      for (int kay = 0; kay < iNumber; kay++)
      {
        fit_spline.T[kay] = ValidPoints[kay].Position;
      }

      // rough base fit
      double rough_wtl = Math.Abs(ValidPoints.Last().Position - ValidPoints.First().Position) * 40 / iNumber;
      // A rough fit with a wavelength of 40 mean point spacings: a span of 10 over 200 points
      // gives 2. Its curvatures drive the kink search.
      fit_spline.SetWTL(rough_wtl, 0.05);
      ret = fit_spline.Calculate();

      if (ret != null) { return ret; }

      // smooth the curvatures
      var curvature = new double[iNumber];

      for (int kay = 0; kay < iNumber; kay++)
      {
        curvature[kay] = Math.Abs(fit_spline.Curvature(kay));
      }

      // final base fit
      double WTL = (ValidPoints.Last().Position - ValidPoints.First().Position) / 10;
      // The base fit uses a tenth of the total span. It is computed after the loop below has set
      // the weights.
      fit_spline.SetWTL(WTL, 1);

      // look for kinks on both sides
      double MaxKruemmunglinks = 0;
      double MaxKruemmungrechts = 0;
      int left_index = -1; // invalid index
      int right_index = iNumber; // invalid index

      for (int kay = 0; kay < iNumber; kay++)
      {
        if (!fn[kay].TestOneFlag(StatusMask.Outside | StatusMask.Invalid | StatusMask.Invalid))
        {
          if (fn[kay].TestOneFlag(StatusMask.Invalid))
          {
            fit_spline.Weight[kay] = 1e-8;
            // Anderen Stützstellen nicht mehr zu volles Gewicht geben...
          }

          // left_index ends as the last point whose predecessor lies within WTL of the start.
          // right_index becomes the first point lying within WTL of the end. Points between them
          // define the noise estimate.
          if (kay > 0 && ValidPoints[kay - 1].Position - ValidPoints.First().Position < WTL)  // Danach kam noch eine stark vernachlässigbare Stütze
            left_index = kay;
          if (right_index == iNumber && ValidPoints.Last().Position - ValidPoints[kay].Position < WTL)  // Danach kam noch eine stark vernachlässigbare Stütze
            right_index = kay;
          // For an even count, index N/2 belongs to neither half.
          if (kay < iNumber / 2)
          {
            MaxKruemmunglinks = Math.Max(MaxKruemmunglinks, curvature[kay]); 	// searched first edge
          }
          if (kay > iNumber / 2)
          {
            MaxKruemmungrechts = Math.Max(MaxKruemmungrechts, curvature[kay]);  // searched seccond edge
          }
        }
      }
      ret = fit_spline.Calculate();
      if (ret != null)
        return ret;
      double noise_level = 0;
      int cnt = right_index - left_index - 1;
      for (int kay = left_index + 1; kay < right_index; kay++)
      {
        noise_level += CommonMath.Sqr(y[kay] - fit_spline[kay, 0, 0]); // Schätzung der Rauschamplitude der Messkurve
      }

      // The noise level is twice the RMS residual between y and the base fit over the middle
      // points. For example, an RMS of 0.01 gives 0.02.
      noise_level = 2 * Math.Sqrt(noise_level / cnt);
      // Search for kinks on the left hand side
      double max_curve = Math.Max(5 * noise_level, 0.5 * MaxKruemmunglinks);
      // The threshold is the larger of five noise levels and half the side's maximum curvature.
      // The left search walks from left_index towards index 0.
      int knick_index_left = Knicksuche(fit_spline, curvature, max_curve, noise_level, left_index, -1);

      // Search for kinks on the right hand side
      max_curve = Math.Max(5 * noise_level, 0.5 * MaxKruemmungrechts);
      int knick_index_right = Knicksuche(fit_spline, curvature, max_curve, noise_level, right_index, +1);

      // Filter result and mark detected kinks

      if ((knick_index_left < 0) && (knick_index_right < 0))
      {
        // Without any kink, the plain Gaussian filter runs on the original array, without a
        // period.
        return APoints.GaussFilter(AFilterWtl);
      }

      // Marked edge points later stop GaussFilter windows from crossing them.
      if (knick_index_left > 1)
      {
        ValidPoints[knick_index_left].SetFlags(StatusMask.EdgePoint);
      }

      if (knick_index_right > 1)
      {
        ValidPoints[knick_index_right].SetFlags(StatusMask.EdgePoint);
      }

      // Spline values are copied into F only if the refit reports no error.
      ret = KnickFilterResult(fit_spline, knick_index_left, knick_index_right, AFilterWtl);

      if (ret == null)
      {
        for (int kay = 0; kay < iNumber; kay++)
        {
          ValidPoints[kay].F = fit_spline[kay, 0, 0];
        }
      }

      return ret;
    }

    /// <summary>
    /// Returns the index of a kink between the search border and the curve end, or −1. The search
    /// runs only when the end point deviates by more than five noise levels; a found index is
    /// passed to AssignEdge. Any direction other than ±1 throws.
    /// </summary>
    private static int Knicksuche(FitSpline fit_spline, double[] curvature, double max_curvature, double noise_level, int border, int direction)
    {
      int knick_index = -1;
      if (Math.Abs(direction) != 1)
        throw new Exception("Parameter invalid");

      double max_abweichung = Math.Abs(fit_spline.F[0][0] - fit_spline[0, 0, 0]);
      if (direction == 1)
      {
        max_abweichung = Math.Abs(fit_spline.F[0][fit_spline.N] - fit_spline[fit_spline.N, 0, 0]);
      }

      if (max_abweichung > 5 * noise_level)
      {
        double max_kruemm_ohne_knick = 0;

        // Walks outwards from the border and stops at index 0 or N. It keeps advancing while
        // curvature exceeds the threshold and either the deviation is small or the curvature
        // rises, and it stops at the first point after a candidate that fails this test.
        for (int kay = border; (kay > 0) && (kay < fit_spline.N); kay += direction)
        {
          double abweichung = Math.Abs(fit_spline.F[0][kay] - fit_spline[kay, 0, 0]);

          if (curvature[kay] > max_curvature)
          {
            if (abweichung < 5 * noise_level || curvature[kay] > max_kruemm_ohne_knick)
            {
              knick_index = kay;
              max_curvature = Math.Max(max_curvature, curvature[kay]);
              max_kruemm_ohne_knick = curvature[kay];
              continue; // don't proceed
            }
          }

          if (knick_index > -1) break; // Found edge!

          if (knick_index < 0)
            max_kruemm_ohne_knick = curvature[kay];
        }

        // Candidates at the first two or last two indices are discarded.
        if (knick_index > 1 && knick_index < fit_spline.N - 1)
        {
          // Steps back towards the border, moving the kink while curvature stays above half the
          // last reference value and the deviation keeps shrinking. It stops once the deviation
          // falls below the noise level.
          for (int kay = knick_index; direction * kay > direction * border; kay -= direction)
          {
            double d1 = fit_spline.F[0][kay] - fit_spline[kay, 0, 0];
            if (curvature[kay] > 0.5 * max_kruemm_ohne_knick && Math.Abs(d1) < Math.Abs(fit_spline.F[0][kay + direction] - fit_spline[kay + direction, 0, 0]))
            {
              knick_index = kay;

              // When the deviation changes sign against the inner neighbour, the kink goes to
              // whichever of the two deviates less.
              if (d1 * (fit_spline.F[0][kay - direction] - fit_spline[kay - direction, 0, 0]) < 0)
              {
                knick_index = Math.Abs(d1) < Math.Abs(fit_spline.F[0][kay - direction] - fit_spline[kay - direction, 0, 0]) ? kay : kay - direction;
                break;
              }

              if (Math.Abs(d1) < noise_level)
                break;
            }
          }


          if (knick_index > 1 && knick_index < fit_spline.N - 1)
          {
            fit_spline.AssignEdge(knick_index);
          }
          else
          {
            knick_index = -1;
          }
        }
        else
        {
          knick_index = -1;
        }
      }
      return knick_index;
    }

    /// <summary>
    /// Refits with the requested filter wavelength. When a kink lies within two wavelengths of its
    /// curve end, the points beyond it are weighted down by 10⁻⁴ and the spline is recalculated, so
    /// that short outer segments barely pull on the fit.
    /// </summary>
    private static TErrorInfo KnickFilterResult(FitSpline fit_spline, int left_index, int right_index, double AFilterWtl)
    {
      fit_spline.SetWTL(AFilterWtl, 1);

      TErrorInfo tErrorInfo;
      if ((tErrorInfo = fit_spline.Calculate()) != null)
        return tErrorInfo;

      int N1 = fit_spline.N + 1;
      if (left_index > 0 && fit_spline.T[left_index] - fit_spline.T[0] < 2 * AFilterWtl)
      {
        for (int i = 0; i < left_index; i++)
          fit_spline.Weight[i] = 0.0001 * fit_spline.Weight[i]; // bewußt schlechte Knotenwichtung!
      }

      if (right_index > 0 && fit_spline.T[N1 - 1] - fit_spline.T[right_index] < 2 * AFilterWtl)
      {
        // On the right, the very last point keeps its weight.
        for (int i = right_index + 1; i < N1 - 1; i++)
          fit_spline.Weight[i] = 0.0001 * fit_spline.Weight[i]; // bewußt schlechte Knotenwichtung!
      }
      fit_spline.Calculate();
      return null;
    }

    /// <summary>
    /// A copy of a point shifted by one period, used only as a neighbour in periodic filtering.
    /// Status, FN and F are taken over from the source point.
    /// </summary>
    private class TTempFilterPointBaseInfo : TPointStatus, IFilterPointBaseInfo
    {
      public double Position { get; protected set; }
      public double FN { get; protected set; }
      public double F { get; set; }

      public TTempFilterPointBaseInfo(IFilterPointBaseInfo AFilterPointBaseInfo, double APostionDelta)
      {
        Status = AFilterPointBaseInfo.Status;
        Position = AFilterPointBaseInfo.Position + APostionDelta;
        FN = AFilterPointBaseInfo.FN;
        F = AFilterPointBaseInfo.F;
      }
    }
  }
}
