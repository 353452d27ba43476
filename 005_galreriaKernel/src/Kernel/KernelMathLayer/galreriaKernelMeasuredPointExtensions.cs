/*
 * Extension methods that work on measured points in place through their Status flags and deviation
 * fields. MarkGaps flags stretches where consecutive usable points lie too far apart along
 * CurveLengthPos. MarkOutlier flags points whose FN stands out from a moving average, then widens
 * those marks to nearby points. Both share one flag set, and MarkGaps treats Outlier points as
 * unusable, so outliers flagged earlier change which gaps it finds. GetPoints picks the points
 * inside a diameter and height range, and Set_F_InDeviationDirection rescales FN into F.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
     public static class PointResultExtension
    {
        ///<summary>Markiert  größere Messlücken</summary>
        public static int MarkGaps(this TPointResult[] APoints, double AGapthreshold = 0)
        {
            // With fewer than two points there is nothing to compare; returns 0 without clearing
            // existing Gap flags.
            if (APoints.Length < 2)
                return 0;

            if (AGapthreshold == 0)
            {
                // Default threshold is six times the mean spacing along CurveLengthPos, with the
                // count capped at 1000: a span of 10 over 201 points gives 10 / 201 * 6 ≈ 0.30,
                // over 5000 points 0.06.
                AGapthreshold = APoints.Max(pt => pt.CurveLengthPos) - APoints.Min(pt => pt.CurveLengthPos);
                AGapthreshold = AGapthreshold / Math.Min(APoints.Length, 1000) * 6.0;
                // A NaN position makes the threshold NaN, and the method leaves without touching
                // any flag.
                if (CommonMath.IsInfinityOrNaN(AGapthreshold))
                    return 0;
            }

            int ai = 0;

            // clear status
            for (int i = 0; i < APoints.Length; i++)
            {
                APoints[i].ClearFlags(StatusMask.Gap);
            }

            // search for first point that is valid
            int iStart = 0;
            // Usable means none of Invalid, Skip or Outlier is set; if no point is usable, iStart
            // stays 0.
            for (int i = 0; i < APoints.Length; i++)
            {
                if (!APoints[i].Status.TestOneFlag(StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier))
                {
                    iStart = i;
                    break;
                }
            }

            int iLast = iStart;
            for (int i = iStart + 1; i < APoints.Length; i++)
            {
                if (!APoints[i].Status.TestOneFlag(StatusMask.Invalid | StatusMask.Skip | StatusMask.Outlier))
                {
                    // Only consecutive usable points are compared, and the whole index range
                    // between them gets Gap: with threshold 0.3, usable points at 1.0 and 1.5 with
                    // two invalid points between flag all four and count one gap.
                    if (Math.Abs(APoints[i].CurveLengthPos - APoints[iLast].CurveLengthPos) > AGapthreshold)
                    {
                        for (int j = iLast; j <= i; j++)
                        {
                            APoints[j].SetFlags(StatusMask.Gap);
                        }
                        ai++;
                    }

                    iLast = i;
                }
            }

            // The ends are also compared by straight nominal XYZ distance; if it exceeds the
            // threshold, index 0 (not necessarily iStart) and the last usable point get Gap,
            // without adding to the count.
            if (((APoints[iStart].NominalXYZ - APoints[iLast].NominalXYZ).Norm > AGapthreshold))
            {
                APoints[0].SetFlags(StatusMask.Gap);
                APoints[iLast].SetFlags(StatusMask.Gap);
            }

            return ai;
        }

        // Markiert tiefe Punkt als stark abweichend und bringt diese an tiefe anliegende Punkte
        public static int MarkOutlier(this TPointResult[] APoints, double AThompsonFactor, int APeakbreite, int ARandPunkte, bool AInnerhalb)
        {
            // Residual of each point's FN against its local moving mean; stays 0 for Invalid
            // points.
            double[] FeltValues = new double[APoints.Length];
            // Becomes the mean absolute residual of interior, non-edge points, used below as floor
            // and ceiling for the local level.
            double fMeanDiffFN = 0;
            int iCounter = 0;

            int iOutlierDetectCounter = 0;

            int iPNachStreup = 2 * (int)APeakbreite;

            // eliminate vom gleitenden Mittelwert
            for (int i = 0; i < APoints.Length; i++)
            {
                if (!APoints[i].Status.TestFlags(StatusMask.Invalid))
                {
                    // Window within APeakbreite of i, leaving out Invalid and earlier Outlier
                    // points; the centre is added again below, so it counts twice. With
                    // APeakbreite 2 and FN 0, 0, 6, 0, 0: (6 + 6) / 6 = 2, residual 4.
                    IEnumerable<TPointResult> xSelection = APoints.Where((item, index) => (Math.Abs(index-i) <= APeakbreite) && (!item.Status.TestOneFlag(StatusMask.Invalid | StatusMask.Outlier)));
                    double fGleitenderMittelwert = 0;
                    foreach (TPointResult pfitem in xSelection)
                    {
                        fGleitenderMittelwert += pfitem.FN;
                    }
                    fGleitenderMittelwert += APoints[i].FN;
                    FeltValues[i] = APoints[i].FN - fGleitenderMittelwert / (xSelection.Count() + 1);
                    // Only points more than APeakbreite from both ends and without EdgePoint
                    // count; with 20 points and APeakbreite 2 that is indices 3 to 16.
                    if ((i > (int)APeakbreite) && (i < APoints.Length - (int)APeakbreite - 1) && (!(APoints[i].Status.TestFlags(StatusMask.EdgePoint))))
                    {
                        fMeanDiffFN += Math.Abs(FeltValues[i]);
                        iCounter++;
                    }
                }
            }

            // If no point qualified the level stays 0, the clamp below forces every local level to
            // 0, and any nonzero residual gets flagged.
            if (iCounter > 0) { fMeanDiffFN = fMeanDiffFN / iCounter; }

            // vergleiche die Mittelwert-Abweichung
            for (int i = 0; i < APoints.Length; i++)
            {
                if (!APoints[i].Status.TestOneFlag(StatusMask.Invalid))
                {
                    // Set status! correct for high frequency noise level
                    IEnumerable<double> xSelection2 = FeltValues.Where((item, index) => (Math.Abs(index - i) <= (int)(3 * APeakbreite)));
                    double fGleitenderMittelwert2 = 0;
                    foreach (double pfitem in xSelection2)
                    {
                        fGleitenderMittelwert2 += Math.Abs(pfitem);
                    }
                    fGleitenderMittelwert2 += Math.Abs(FeltValues[i]);
                    double fGlMittelwertFN = fGleitenderMittelwert2 / (xSelection2.Count() + 1);
                    // Clamped between the global level and five times it: with global 0.5, a local
                    // 0.2 becomes 0.5 and 4 becomes 2.5.
                    if (fGlMittelwertFN < fMeanDiffFN) { fGlMittelwertFN = fMeanDiffFN; }
                    if (fGlMittelwertFN > fMeanDiffFN * 5.0) { fGlMittelwertFN = fMeanDiffFN * 5.0; }

                    if (!(AInnerhalb && (APoints[i].Status.TestOneFlag(StatusMask.EdgePoint))))
                    {
                        if (Math.Abs(FeltValues[i]) > AThompsonFactor * fGlMittelwertFN)
                        {

                            iOutlierDetectCounter++;
                            // Temp keeps this call's detections apart from Outlier flags set
                            // before; the next pass turns it into Outlier.
                            APoints[i].SetFlags(StatusMask.Temp);
                        }
                    }
                }
            }


            // Counts usable points since the last detection; starting at 2 * APeakbreite means too
            // far to fill back.
            iPNachStreup = 2 * (int)APeakbreite;
            for (int i = 0; i < APoints.Length; i++)
            {
                if (!APoints[i].Status.TestOneFlag(StatusMask.Invalid))
                {
                    // Loop to Adjust tip Data. Reset cOutlier Flag 
                    // and update Status of points around
                    if (APoints[i].Status.TestOneFlag(StatusMask.Temp))
                    {
                        APoints[i].ClearFlags(StatusMask.Temp);
                        APoints[i].SetFlags(StatusMask.Outlier);
                        // A detection 1 to APeakbreite usable steps after the previous one flags
                        // the indices between, merging short runs: with APeakbreite 3, detections
                        // at 10 and 12 give a count of 1 at 12, flagging 11. Each filled point
                        // adds to the count even if already Outlier.
                        if ((iPNachStreup > 0) && (iPNachStreup <= APeakbreite))
                        {
                            for (int j = 1; j <= iPNachStreup; j++)
                            {
                                APoints[i - j].SetFlags(StatusMask.Outlier);
                                iOutlierDetectCounter++;
                            }
                        }
                        iPNachStreup = 0;
                    }
                    else
                    {
                        iPNachStreup++;
                    }
                    // abzugleich mit Evolventenbereich
                    if (APoints[i].Status.TestOneFlag(StatusMask.ExtOutside | StatusMask.Outside))
                    {
                        // Outside or ExtOutside points push the count beyond APeakbreite, so no
                        // fill reaches back across them.
                        iPNachStreup = 2 * (int)APeakbreite;
                    }
                }
            }

            // Erweiterung des Bereichs

            if (ARandPunkte > 0)
            {
                int jCount = 0;
                // search for end point before areas
                for (int i = 0; i < APoints.Length; i++)
                {
                    if (!APoints[i].Status.TestOneFlag(StatusMask.Invalid))
                    {
                        // At a usable Outlier point the next non-Invalid point is looked up;
                        // unless both are Inside, the following ARandPunkte usable non-Outlier
                        // points get flagged.
                        if ((APoints[i].Status.TestOneFlag(StatusMask.Outlier)) && (i < APoints.Length-1))
                        {
                            // search end of area
                            int i2 = 1;
                            while ((APoints[i+i2].Status.TestOneFlag(StatusMask.Invalid)) && (i + i2 < APoints.Length - 1)) { i2++; };
                            if (!((APoints[i].Status.TestFlags(StatusMask.Inside)) && (APoints[i + i2].Status.TestOneFlag(StatusMask.Inside))))
                            {
                                jCount = ARandPunkte;
                            }
                            else
                                jCount = 0;
                        }
                        else
                        {
                            // Flags one widened point; an Inside point ends the run after being
                            // flagged. With ARandPunkte 2, a run ending at 7 flags 8 and 9.
                            if (jCount != 0)
                            {
                                APoints[i].SetFlags(StatusMask.Outlier);
                                iOutlierDetectCounter++;
                                jCount--;
                                // Stop when section intervall is entered!
                                if ((APoints[i].Status.TestOneFlag(StatusMask.Inside)))
                                {
                                    jCount = 0;
                                }
                            }
                        }
                    }
                }

                // analog from the end
                jCount = 0;
                // search for end point before areas
                for (int i = APoints.Length-1; i > 0; i--)
                {
                    if (!APoints[i].Status.TestOneFlag(StatusMask.Invalid))
                    {
                        if ((APoints[i].Status.TestOneFlag(StatusMask.Outlier)) && (i > 0))
                        {
                            // search end of area
                            int i2 = 1;
                            while ((APoints[i - i2].Status.TestOneFlag(StatusMask.Invalid)) && (i- i2 > 0)) { i2++; };
                            if (!((APoints[i].Status.TestOneFlag(StatusMask.Inside)) && (APoints[i - i2].Status.TestOneFlag(StatusMask.Inside))))
                            {
                                jCount = ARandPunkte;
                            }
                            else
                                jCount = 0;
                        }
                        else
                        {
                            if (jCount != 0)
                            {
                                APoints[i].SetFlags(StatusMask.Outlier);
                                iOutlierDetectCounter++;
                                jCount--;
                                // Stop when section intervall is entered!
                                if ((APoints[i].Status.TestOneFlag(StatusMask.Inside)))
                                {
                                    jCount = 0;
                                }
                            }
                        }
                    }
                }

            }
            return iOutlierDetectCounter;
        }
        public static TPointSet GetPoints(this IEnumerable < TPointResult > APointResults, TInterval ADiameterRange, TInterval AHeightRange)

        { 
            TPointSet c_points = new TPointSet();

            if (APointResults.Count() == 0)
                return c_points;

            TPointResult ptNearest = null;
            double nearestDistance = 1e9;
            foreach (TPointResult pt in APointResults)
            {
                // Measured position is the nominal point moved by FN along the nominal normal; it
                // is only tested, the original point is added.
                TMeasuringPoint IPoint = new TMeasuringPoint(pt.NominalXYZ + pt.NominalUVW * pt.FN, pt.TasterRadius, pt.Status);

                if (ADiameterRange.IsIncluding(IPoint.XYZ.Radius*2.0))
                {
                    if (AHeightRange.IsIncluding(IPoint.XYZ.Z))
                    {
                        c_points.AddPoint(pt);
                        continue;
                    }
                }
                // Points outside the ranges compete for nearest by DistanceToCylinder; a distance
                // must be below 1e9 to count.
                double distance = IPoint.DistanceToCylinder(ADiameterRange, AHeightRange);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    ptNearest = pt;
                }
            }
            // When nothing falls inside, the single nearest point is returned, so a non-empty
            // result need not meet the ranges.
            if (c_points.Count ==0 && (ptNearest!=null))
            {
                c_points.AddPoint(ptNearest);
            }
            return c_points;
         }
        
        public static void Set_F_InDeviationDirection(this IEnumerable<TPointResult> APointResults, TDeviationDirection ADeviationDirection)
        {
            switch (ADeviationDirection)
            {
                case TDeviationDirection.Axial:
                    foreach (TPointResult pt in APointResults)
                    {
			            // Divides by the absolute third normal component: normal (0.6, 0, 0.8)
			            // with FN 0.04 gives 0.05; a zero component gives infinity or NaN.
			            pt.F = pt.FN / Math.Abs(pt.NominalUVW[2]);
                        pt.F_unfiltered = pt.FN_unfiltered / Math.Abs(pt.NominalUVW[2]);
                    }
                    break;
                case TDeviationDirection.Normal:
                    foreach (TPointResult pt in APointResults)
                    {
                        pt.F = pt.FN;
                        pt.F_unfiltered = pt.FN_unfiltered;
                    }
                    break;
                case TDeviationDirection.Transverse:
                    foreach (TPointResult pt in APointResults)
                    {
                        // Divides by the length of the first two components: the same example
                        // gives 0.04 / 0.6 ≈ 0.067.
                        pt.F = pt.FN / CommonMath.Hypot(pt.NominalUVW[0], pt.NominalUVW[1]);
                        pt.F_unfiltered = pt.FN_unfiltered / CommonMath.Hypot(pt.NominalUVW[0], pt.NominalUVW[1]);
                    }
                    break;
                default:
                    throw new IndexOutOfRangeException("{99E05E3F-DFF1-45A3-8A66-48A774DA8E0B}" + ADeviationDirection.ToString());
            }
        }
    }
} 
