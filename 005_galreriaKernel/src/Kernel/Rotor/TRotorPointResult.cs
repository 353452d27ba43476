/*
 * Holds the result of one measuring point on a rotor flank on top of TPointResult: parameters T
 * and V, deviations, curve-length position, tooth and segment indices and two direction vectors.
 * It also adds extension methods for arrays of these results. SetBogen gives each point a
 * CurveLengthPos according to the filter mode and then marks with Skip any point lying almost on
 * its predecessor, so nominal coordinates and status flags must already be set. SortPoints then
 * orders an array by that position, by nominal radius or by nominal Z. Merge and Copy move data
 * from one result into another; Merge fills only values that are still NaN.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using System;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
#pragma warning disable 1591
    /// <summary>
    /// messpunktspezifische Angaben für Rotorflanken
    /// </summary>
    public class TRotorPointResult : TPointResult
    {
        #region public fields        
        
        /// <summary>
        /// Profilrichtung in Hubrichtung Absolut
        /// </summary>
        public TVector3D SplineDirection;

        /// <summary>
        /// Hubrichtung in Profilrichtung
        /// </summary> 
        public TVector3D HelixDirection;

        #endregion

        #region public properties.
        /// <summary>
        /// Flankenrichtung
        /// </summary>
        public TRotorFlankDirection FlankDirection;

        /// <summary>
        /// Shapepointindex
        /// </summary>
        public int ShapePointIndex;

        public override string ToString()
        {
            // Fixed-width columns padded to 12 characters: T and V with six decimals,
            // CurveLengthPos with seven, FN and F with nine, then the status flags; FN, F and
            // Status come from the base class.
            return string.Format("TVCF:{0,12:F6};{1,12:F6};{2,12:F7};{3,12:F9};{4,12:F9} Sts:{5}",
                T, V, CurveLengthPos, FN, F, Status);
        }

        /// <summary>
        /// parameter T (anstelle von Alpha)
        /// </summary>
        public double T;

        /// <summary>
        /// Parameter V (anstelle von Xsi)
        /// </summary>
        public double V;

        /// <summary>
        /// hälfte des Zahnindex
        /// </summary>
        public int ToothIndex { get; set; }

        /// <summary>
        /// Profil: Bogennr
        /// </summary>
        public int Segmentnumber;

        #endregion

        #region Additional Methods.

        /// <summary>
        /// Messpunktrückgabe this = ASource
        /// </summary>
        public TRotorPointResult(TRotorPointResult ASource)
            : base(ASource)
        {
            // The base constructor takes the inherited point data; the rotor-specific values, F
            // and CurveLengthPos are then assigned here from the source.
            this.T = ASource.T;
            this.V = ASource.V;
            this.F = ASource.F;
            this.ToothIndex = ASource.ToothIndex;

            this.CurveLengthPos = ASource.CurveLengthPos;
            this.FlankDirection = ASource.FlankDirection;
            this.Segmentnumber = ASource.Segmentnumber;
            this.ShapePointIndex = ASource.ShapePointIndex;
            this.SplineDirection = ASource.SplineDirection;
            this.HelixDirection = ASource.HelixDirection;            
        }

        /// <summary>
        /// Konstruktor 1 (not-a-number)
        /// </summary>
        public TRotorPointResult(TMeasuringPoint ASource) :
            base(ASource)
        {
            // T, V, F and CurveLengthPos start as NaN so that later IsNaN checks can tell an unset
            // value from a real zero; the status is set to Estimated.
            T = Double.NaN;
            V = Double.NaN;
            F = Double.NaN;
            CurveLengthPos = Double.NaN;
            Status = StatusMask.Estimated;
        }

        /// <summary>
        /// Konstruktor 2
        /// </summary>
        public TRotorPointResult()
        {
            // Same NaN start values and Estimated status as the TMeasuringPoint constructor, but
            // without source point data.
            T = Double.NaN;
            V = Double.NaN;
            F = Double.NaN;
            CurveLengthPos = Double.NaN;
            Status = StatusMask.Estimated;
        }

        /// <summary>
        /// Fills only the coordinates and the probe radius that are still NaN in this result,
        /// taking them from AOriginal; values already present are kept.
        /// </summary>
        public void Merge(TRotorPointResult AOriginal)
        {
            if (OriginalXYZ.IsNaN)
            {
                OriginalXYZ = AOriginal.OriginalXYZ;
            }

            if (OriginalUVW.IsNaN)
            {
                OriginalUVW = AOriginal.OriginalUVW;
            }

            if (XYZ.IsNaN)
            {
                XYZ = AOriginal.XYZ;
            }

            if (CommonMath.IsNaN(TasterRadius))
            {
                TasterRadius = AOriginal.TasterRadius;
            }

            // Status flags are combined by bitwise OR, so a flag set on either result stays set.
            this.Status |= AOriginal.Status;
        }

        /// <summary>
        /// Overwrites this result with the listed fields of sourcePt, Status included, and returns
        /// that status so the caller can test it directly; FlankDirection and OriginalUVW are not
        /// among the assigned fields.
        /// </summary>
        public StatusMask Copy(TRotorPointResult sourcePt)
        {
            CurveLengthPos = sourcePt.CurveLengthPos;          
            F = sourcePt.F;
            FN = sourcePt.FN;
            HelixDirection = sourcePt.HelixDirection;
            NominalUVW = sourcePt.NominalUVW;
            NominalXYZ = sourcePt.NominalXYZ;
            OriginalXYZ = sourcePt.OriginalXYZ;
            Segmentnumber = sourcePt.Segmentnumber;
            ShapePointIndex = sourcePt.ShapePointIndex;
            SplineDirection = sourcePt.SplineDirection;
            Status = sourcePt.Status;
            T = sourcePt.T;
            TasterRadius = sourcePt.TasterRadius;
            ToothIndex = sourcePt.ToothIndex;
            UVW = sourcePt.UVW;
            V = sourcePt.V;
            XYZ = sourcePt.XYZ;

            return Status;
        }
        #endregion
    }

    public static class TRotorPointResultExtension
    {
        /// <summary>
        /// Assigns CurveLengthPos to the points according to AMode and returns true if at least one
        /// point was marked Skip for lying too close to its predecessor. An empty array returns
        /// false at once. Positions are built and compared in array order, and an unlisted mode
        /// leaves the positions as they are before the Skip check.
        /// </summary>
        public static bool SetBogen(this TRotorPointResult[] AResults, FilterMode AMode, TOffsetNominals ABaseNominals, IShapeNominals ANominals)
        {
            bool Result = false;
            if (AResults.Length == 0)
            {
                return Result;
            }

            switch (AMode)
            {
                // Cumulative chord length through the nominal points. For example, neighbours 0.5
                // and 0.3 apart give positions 0, 0.5 and 0.8.
                case FilterMode.fmFilterContactPath:
                    AResults[0].CurveLengthPos = 0;
                    for (int i = 1; i < AResults.Length; i++)
                    {
                        double Abetrag = (AResults[i].NominalXYZ - AResults[i - 1].NominalXYZ).Norm;
                        AResults[i].CurveLengthPos = AResults[i - 1].CurveLengthPos + Abetrag;
                    }
                    break;
                case FilterMode.fmFilterProjectedLead:
                    double MeanRadius = 0;
                    // The mean nominal radius uses only points without the Outlier, Temp, Outside
                    // or Invalid flags, but every point is then scaled, including the excluded
                    // ones.
                    var mittelpunktnomial = AResults.Where(item => !item.Status.TestOneFlag(StatusMask.Outlier | StatusMask.Temp | StatusMask.Outside | StatusMask.Invalid));
                    foreach (var item in mittelpunktnomial)
                    {
                        MeanRadius += item.NominalXYZ.Radius;
                    }
                    MeanRadius /= mittelpunktnomial.Count();

                    // tan of the angle is the axial advance per radian (Lead / 2π) divided by the
                    // radius, so the angle is the helix angle against the circumferential
                    // direction, and Z divided by its sine gives the length along the helix. For
                    // example, Lead / 2π equal to the mean radius gives 45°, a scale of about
                    // 1.414, and Z = 10 maps to about 14.14.
                    double scale = 1.0 / Math.Sin(Math.Atan((ANominals.Lead / 2.0 / Math.PI) / MeanRadius));
                    for (int i = 0; i < AResults.Length; i++)
                    {
                        AResults[i].CurveLengthPos = AResults[i].NominalXYZ.Z * scale;
                    }
                    break;
                case FilterMode.fmFilterProjectedShape:
                    for (int i = 0; i < AResults.Length; i++)
                    {
                        // Each position is the nominal curve length in spline direction, which
                        // RotorMath computes from the base nominals and the shape nominals.
                        AResults[i].CurveLengthPos = RotorMath.CurveLengthSplineDirection(ABaseNominals, ANominals, AResults[i]);
                    }

                    // Punkte außerhalb des lichten Profils: 
                    // im Falle der SplineLength Berechnung würden die Profilbereiche, wegen der Projektionen überlappen
                    // Lösung: Um sicherzustellen dass diese Bereiche ausgefiltert werden führe ich zwei Korrekturen durch.
                    // 1. Abstand des ersten Punktes im Profilbereich zum letzten Punkt im vorherigen Bereich auf mindestens 10 nm setzen
                    // 2. Wenn letzter Punkt im Profilbereich ist zusätzlich noch jedem folgenden Punkt im selben Profilbereich jeweils nochmal 1 nm hinzurechnen

                    for (int i = 1; i < AResults.Length - 1; i++)
                    {
                        // Finds the start i of a run of Inaccessible points that follows an
                        // accessible point, then its last point p whose successor is accessible.
                        // Point j of the run gets (j - i) × 1e-8 added, so a run of three points
                        // gets offsets 0, 1e-8 and 2e-8. A run starting at index 0, or one with no
                        // accessible point after it, gets no offsets.
                        if (AResults[i].Status.TestOneFlag(StatusMask.Inaccessible) && !AResults[i-1].Status.TestOneFlag(StatusMask.Inaccessible))
                        {
                            for (int p = i; p < (AResults.Length - 1); p++)
                            {
                                if (AResults[p].Status.TestOneFlag(StatusMask.Inaccessible) && !AResults[p+1].Status.TestOneFlag(StatusMask.Inaccessible))
                                {
                                    double diffToAdd = 0.01e-6;

                                    // The sign is flipped when the next accessible point lies
                                    // below the point before the run, so the offsets grow in the
                                    // same direction as the surrounding positions.
                                    if (AResults[p+1].CurveLengthPos < AResults[i-1].CurveLengthPos)
                                    {
                                        diffToAdd = -diffToAdd;
                                    }
                                    
                                    for (int j = i; j <= p; j++)
                                    {
                                        AResults[j].CurveLengthPos += (j - i) * diffToAdd;
                                    }       
                                    break;
                                }
                            }
                        }
                    }
                    break;
                default: break;
            }

            // Messpunkte, die auf der gleichen Stelle liegen, sind nicht zulässig, und werden mit smJump markiert.
            double threshold = 0.1e-6;
            // Neighbours closer than 0.1e-6 mark the later point Skip unless that point is
            // Inaccessible, and each mark sets the return value to true.
            for (int i = 1; i < AResults.Length; i++)
            {
                if (Math.Abs(AResults[i - 1].CurveLengthPos - AResults[i].CurveLengthPos) < threshold
                    && !AResults[i].Status.TestOneFlag(StatusMask.Inaccessible))
                {
                    AResults[i].SetFlags(StatusMask.Skip);
                    Result = true;
                }
            }

            return Result;
        }

        /// <summary>
        /// AMode picks the sort key: nominal Z for Lead, nominal radius for Profile, CurveLengthPos
        /// for Spline. The acquisition type picks the method: SortAscending for manual points,
        /// Mergesort_Ascending for scanned points. An empty array returns unsorted, and any other
        /// combination reaches the exception.
        /// </summary>
        public static void SortPoints(this TRotorPointResult[] AResults, ElementMode AMode, PointAcquisitionCharakteristic ACharakteristic)
        {
            if (AResults.Length == 0)
            {
                return;
            }

            Func<TRotorPointResult, double> curvePointAccess = AItem => AItem.CurveLengthPos;
            Func<TRotorPointResult, double> profilePointAccess = AItem => AItem.NominalXYZ.Radius;
            Func<TRotorPointResult, double> leadPointAccess = AItem => AItem.NominalXYZ.Z;
            switch (ACharakteristic)
            {
                case PointAcquisitionCharakteristic.Manuell:
                    switch (AMode)
                    {
                        case ElementMode.Lead:
                            AResults.SortAscending(leadPointAccess);
                            return;
                        case ElementMode.Profile:
                            AResults.SortAscending(profilePointAccess);
                            return;
                        case ElementMode.Spline:
                            AResults.SortAscending(curvePointAccess);
                            return;
                    }
                    break;
                case PointAcquisitionCharakteristic.Scanning:
                    switch (AMode)
                    {
                        case ElementMode.Lead:
                            AResults.Mergesort_Ascending(leadPointAccess);
                            return;
                        case ElementMode.Profile:
                            AResults.Mergesort_Ascending(profilePointAccess);
                            return;
                        case ElementMode.Spline:
                            AResults.Mergesort_Ascending(curvePointAccess);
                            return;
                    }
                    break;
            }
            throw new Exception("TRotorPointResultExtension.SortPoints {143E2B8D-7131-4C3B-BCB5-E8225707D409}");
        }
    }
#pragma warning restore 1591
}
