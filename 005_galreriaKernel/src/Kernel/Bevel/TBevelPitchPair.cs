/*
 * computes the results of a bevel gear pitch pair from its right-flank and left-flank pitch
 * objects. The basic evaluation stores the pair's mean reference height z00. The additional
 * evaluations run every enabled tooth-thickness task and every enabled runout task found under the
 * evaluation node. Ball positions come either from the fitted base angles of matching right and
 * left gaps through a sphere-distance routine, or directly from probe points where one ball
 * touched both flanks. Runout estimation turns the fitted angles into a radial displacement per
 * gap, fits the first harmonic over one turn, and writes range, eccentricity and adjacent-gap jump
 * into result feature nodes.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    using Zenlelio.DortaRa.InvoluteNX.Common;
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
    using MSXML2;
    public class TBevelPitchPair : TCommonPitchPair<TBevelPitch, TBevelNominals, TBevelPointResult>, ITransversePitchPair_BallPosition, ICommonPitchPair, IRootObject
    {
        /// <summary>
        /// mean of the two flank z00 values; it stays NaN until DoBasicEvaluation has passed the
        /// base evaluation.
        /// </summary>
        public double Z00 { get; private set; } = double.NaN;

        public TBevelPitchPair(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TBevelNominals ANominals, int AGeneratedbyTaskID, TBevelPitch APitchObjectRight, TBevelPitch APitchObjectLeft, string AName = "pitch_pair")
            : base(AWorkpiece, AObjectManager, ANominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft, AName)
        {
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            var result = base.DoBasicEvaluation(AEvaluationStage);
            // returning here leaves z00 unwritten whenever the inherited evaluation failed.
            if (result.IsNotOK())
                return result;
            // a missing flank contributes NaN in place of its z00 rather than causing a null
            // dereference.
            this.Z00 = CommonMath.MeanIgnoreNaN(new[] { this.Pitch.Left?.Z00 ?? double.NaN, this.Pitch.Right?.Z00 ?? double.NaN });
            this.ResultsNode.SetValue("z00", this.Z00);
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            // a half pair skips every task and still reports NoError.
            if (this.Pitch.Left == null || this.Pitch.Right == null)
                return WorkpieceResult.NoError;
            foreach(var task in EvaluationNode.GetNodes("tasks/task[@type='calculate tooth_thickness']").WhereIsEnabled())
            {
                GalreriaPitchPair.DoCalculateTooththickness(task, this, this.Nominals, this.Pitch.Left, this.Pitch.Right);
            }

            var jobs = EvaluationNode.GetNodes("tasks/task[@type='calculate runout']").WhereIsEnabled();
            foreach(var task in jobs)
            {
                // the returned WorkpieceResult is discarded, so a failing runout task neither
                // stops the loop nor changes the NoError returned below.
                this.DoEstimateRunout(task);
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// one slot per tooth (Zz rounded up) is prefilled with NaN vectors, so gaps without usable
        /// fits stay NaN; the first error from SphereDistance is returned at once, keeping the
        /// positions already filled.
        /// </summary>
        TErrorInfo DoCalculateBallPositionZ(out IList<TVector3D> APositions, double ABallDiameter, double AZ00, double ARadius = double.NaN)
        {
            var zz = CommonMath.RoundUp(Nominals.Zz);

            APositions = new List<TVector3D>(zz.GenerateElements(i => TVector3D.NaN));
            if (Pitch.Left?.PitchFitResults == null || Pitch.Right?.PitchFitResults == null)
                return new TErrorInfo("incomplete pitch_pair", "{A6D4EB7D-A86B-4557-BD0B-1CAF3F269505}", WorkpieceResult.EvaluationError);
            for(int k = 0; k < zz; k++)
            {
                int j = k;
                if (Nominals.TeethCountingGaps != TCountingType.Gaps)
                {
                    // when teeth rather than gaps are counted, the left flank belonging to right
                    // gap k sits at a shifted index; adding zz keeps the dividend non-negative,
                    // e.g. zz=20, product 1, k=0 gives j=(0-1+20)%20=19.
                    j = (k - (int)Nominals.TeethCountingDirection.AsInteger() * Nominals.InternalExternal.AsInteger() + zz) % zz;
                }
                var resultR = Pitch.Right.PitchFitResults?[k];
                var resultL = Pitch.Left.PitchFitResults?[j];
                if (resultR != null && resultL != null && (!resultR.IsNaN()) && (!resultL.IsNaN()))
                {
                    // the ball diameter is halved to a radius here, and ARadius is passed on
                    // unchanged.
                    var error = BevelMath.SphereDistance(Nominals, ABallDiameter / 2, resultL.PhiBase, resultR.PhiBase, AZ00, ARadius, out var st, out var position);
                    if (error != null)
                        return error;
                    // decides the storage index: under gap counting, or when counting direction -1
                    // and internal gear are both true or both false, the result goes to k;
                    // otherwise it stays at the shifted left index j.
                    if(Nominals.TeethCountingGaps == TCountingType.Gaps || !((int)Nominals.TeethCountingDirection== -1 ^ Nominals.InternalExternal==TInternalExternal.Internal))
                        j = k;
                    APositions[j] = position;
                }
            }
            return null;
        }

        public TErrorInfo DoCalculateBallPosition(out IList<TVector3D> APositions, double ABallDiameter, ref double AZ00)
        {
            APositions = null;
            if (Pitch.Left == null || Pitch.Right == null)
                return new TErrorInfo("incomplete pitch_pair", "{DA9A8096-E9B3-47D7-BFF7-65DB769FE03C}", WorkpieceResult.EvaluationError);
            // NaN means no height was given; the mean flank z00 is used and written back through
            // ref so the caller sees the height applied.
            if (double.IsNaN(AZ00))
                AZ00 = (this.Pitch.Left.Z00 + this.Pitch.Right.Z00) / 2;
            // no radius is passed, so the sphere routine receives the NaN default.
            return DoCalculateBallPositionZ(out APositions, ABallDiameter, AZ00);
        }

        /// <summary>
        /// ball positions where the pitch was probed with one ball touching both flanks of each gap: the right and left points
        /// coincide and carry the ball radius
        /// </summary>
        public TErrorInfo DoCalculateBallPositionByProbe(out IList<TVector3D> APositions, out double ABallDiameter, out double AZ00, out double ADeltaZ)
        {
            var zz = CommonMath.RoundUp(Nominals.Zz);
            APositions = new List<TVector3D>(zz.GenerateElements(i => TVector3D.NaN));
            ABallDiameter = AZ00 = ADeltaZ = double.NaN;
            if (Pitch.Left == null || Pitch.Right == null)
                return new TErrorInfo("incomplete pitch_pair", "{5E0B7C2A-9D41-4F3E-A8C6-1B2D3E4F5A60}", WorkpieceResult.EvaluationError);
            // the probe radius is taken from the first right point; the check below also requires
            // equal point counts, a finite non-zero radius, and each right/left pair (in list
            // order) within 1e-7 of each other with the same radius.
            var radius = Pitch.Right.Points.FirstOrDefault()?.TasterRadius ?? double.NaN;
            if (Pitch.Left.Points.Count != Pitch.Right.Points.Count || CommonMath.IsInfinityOrNaN(radius) || radius == 0.0
                || Pitch.Right.Points.Zip(Pitch.Left.Points, (r, l) => (r.OriginalXYZ - l.OriginalXYZ).Norm > 1e-7 || r.TasterRadius != radius || l.TasterRadius != radius).Any(differs => differs))
                return new TErrorInfo("invalid evaluation_option", "{6F1C8D3B-0E52-4A4F-B9D7-2C3E4F5A6B71}", WorkpieceResult.EvaluationError);
            var heights = new List<double>();
            for (int k = 0; k < zz; k++)
            {
                var points = Pitch.Right.ToothedPointsResults?[k];
                // only the first right point of each tooth is used; teeth without points keep NaN
                // and add no height.
                if (points == null || points.Count == 0)
                    continue;
                APositions[k] = points[0].OriginalXYZ;
                heights.Add(points[0].OriginalXYZ.Z);
            }
            // the diameter is set even when no tooth had points; AZ00 and ADeltaZ then stay NaN.
            // Example: heights 10.0, 10.2, 9.9 give AZ00 10.033 and ADeltaZ 0.3.
            ABallDiameter = 2.0 * radius;
            if (heights.Count > 0)
            {
                AZ00 = heights.Average();
                ADeltaZ = heights.Max() - heights.Min();
            }
            return null;
        }

        public WorkpieceResult DoEstimateRunout(IXMLDOMNode ATaskNode)
        {
            TErrorInfo error = null;
            var result_feature_fr = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Fr"));
            // the values element hangs under the Fr feature node, so it is null whenever that node
            // is.
            var result_validation_fr = result_feature_fr?.AddElement("values");
            var result_feature_deltainfr = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fr"));
            var result_feature_Fd = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fe"));
            var result_feature_deltaFd = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fc"));
            // if the task requests none of the result features nothing is computed.
            if (result_feature_fr == null && result_feature_Fd == null && result_feature_deltainfr == null && result_validation_fr == null && result_feature_deltaFd == null)
                return WorkpieceResult.NoError;

            var eccentricity_correction = DOMDatastore.GetOption(ATaskNode, "correct_eccentricity", false);
            var pitch_double = DOMDatastore.GetOption(ATaskNode, "pitch_double", false);
            var pin_diameter = DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", double.NaN);
            var pin_height = DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            double deltaz = double.NaN;

            var zz = CommonMath.RoundUp(Nominals.Zz);
            if (pitch_double)
            {
                // the error is recorded in the results node before returning.
                return DOMDatastore.SetErrorInfo(this.ResultsNode, (TCommonRootObject)this, "pitch_double for bevel not implemented", "{1F28F637-AB14-4BA7-9C3B-78D19E186851}", ATaskNode, WorkpieceResult.EvaluationError);
            }

            var harmonic_distance = new List<TVector2D>(zz.GenerateElements(i => TVector2D.NaN));
            if (Pitch.Left == null || Pitch.Right == null)
                return DOMDatastore.SetErrorInfo(this.ResultsNode, Workpiece.Logger, "incomplete pitch_pair", "{016D8A49-939E-47AE-B106-D858FF999D35}", WorkpieceResult.EvaluationError);

            // the first left gap with a valid base angle becomes the reference gap; its left angle
            // and its right angle serve as the zero of all deviations below. If there is none, or
            // the right fit is missing there, EvaluationError is returned without writing error
            // info.
            var index = Pitch.Left.PitchFitResults.IndexOf(p => p != null && !CommonMath.IsNaN(p.PhiBase));
            if (index == -1|| Pitch.Right.PitchFitResults[index]==null)
                return WorkpieceResult.EvaluationError;
            var phidlr = Pitch.Left.PitchFitResults[index].PhiBase;

            var flank_right = Nominals.Flanks[TFlankDirection.Right];
            var flank_left = Nominals.Flanks[TFlankDirection.Left];
            TVector3D rmp_right = flank_right.ReferenceMeshpoint.XYZ;
            TVector3D rmp_left = flank_left.ReferenceMeshpoint.XYZ;
            TVector3D rmp_left_nrm = flank_left.ReferenceMeshpoint.UVW;
            TVector3D baseline_left = new TVector3D(0,-1,0);
            TVector3D baseline_right = new TVector3D(0, 1, 0);
            // the marks bound a tooth: the left one turned clockwise by a pitch, onto the neighbouring tooth, bounds one gap with the right one, as the paired flanks do
            TMatrix3x3 rot_m = TMatrix3x3.RotMatZ(Nominals.Pitch);
            rmp_left = rot_m * rmp_left;
            rmp_left_nrm = rot_m * rmp_left_nrm;
            // each baseline is turned by the negative polar angle of its own meshpoint.
            baseline_left = TMatrix3x3.RotMatZ(-rmp_left.PolarAngle) * baseline_left;
            baseline_right = TMatrix3x3.RotMatZ(-rmp_right.PolarAngle) * baseline_right;
            // the right angle is related to the left one by whole turns of 2π before subtracting,
            // so phi_left is the angular span between the two meshpoints.
            var phi_left = rmp_left.PolarAngle - CommonMath.Normalize2FirstValue(rmp_right.PolarAngle, 2 * Math.PI, rmp_left.PolarAngle);
            // unit x axis tilted by Delta0 about Y, then turned about Z by minus the left
            // meshpoint angle plus half the span.
            var xy_vect = TMatrix3x3.RotMatZ(-(rmp_left.PolarAngle - 0.5 * phi_left)) * TMatrix3x3.RotMatY(this.Nominals.Delta0) * new TVector3D(1, 0, 0);
            // reciprocal projections of that direction onto the flank normals; a normal
            // perpendicular to xy_vect makes the factor infinite.
            var fac_t_right = 1 / CommonMath.Dot(xy_vect, flank_right.ReferenceMeshpoint.UVW);
            var fac_t_left = 1 / CommonMath.Dot(xy_vect, rmp_left_nrm);
            var fac_h_right = CommonMath.Dot(baseline_right, flank_right.ReferenceMeshpoint.UVW);
            var fac_h_left = CommonMath.Dot(baseline_left, rmp_left_nrm);
            for (var i = 0; i < zz; i++)
            {
                int j = i;
                if (this.Nominals.TeethCountingGaps != TCountingType.Gaps)
                {
                    // same index shift as in DoCalculateBallPositionZ, driven here by
                    // AngularDirection.
                    j = (i - Nominals.AngularDirection * this.Nominals.InternalExternal.AsInteger() + zz) % zz;
                }
                var resultR = Pitch.Right.PitchFitResults?[i];
                var resultL = Pitch.Left.PitchFitResults?[j];
                if (resultR != null && resultL != null && !resultR.IsNaN() && !resultL.IsNaN())
                {
                    // measured angle minus the nominal advance of (i-index) pitches minus the
                    // reference angle, scaled to arc length at the reference radius. Example:
                    // i-index=2, pitch 0.3142, direction 1, reference 0.5, measured 1.1290 give
                    // 0.0006 rad, which at radius 40 is a magnitude of 0.024.
                    var delta_pitch_R = CommonMath.NormalizeAngle(resultR.PhiBase - (i - index) * this.Nominals.AngularDirection * Nominals.Pitch - Pitch.Right.PitchFitResults[index].PhiBase, true) * (-Nominals.NominalOrientation.AsDouble() * this.Nominals.InternalExternal.AsInteger() * Nominals.ReferenceRadius);
                    var delta_pitch_L = CommonMath.NormalizeAngle(resultL.PhiBase - ((j - index) * this.Nominals.AngularDirection * Nominals.Pitch) - phidlr, true) * (Nominals.NominalOrientation.AsDouble() * this.Nominals.InternalExternal.AsInteger() * this.Nominals.ReferenceRadius) * fac_h_right;
                    // each flank term is the ball's whole radial displacement: their mean
                    var delta_pitch = 0.5 * (fac_t_right * delta_pitch_L + fac_t_left * (delta_pitch_R * fac_h_left));
                    // same storage-index rule as for ball positions.
                    if (this.Nominals.TeethCountingGaps == TCountingType.Gaps || !((int)Nominals.TeethCountingDirection == -1 ^ this.Nominals.InternalExternal == TInternalExternal.Internal))
                        j = i;

                    // X holds the mean of the two fitted angles, after Normalize2FirstValue
                    // relates the left angle to the right one by whole turns; Y holds the
                    // displacement.
                    var pp = new TVector2D(0.5 * (resultR.PhiBase + CommonMath.Normalize2FirstValue(resultL.PhiBase, 2 * Math.PI, resultR.PhiBase)), delta_pitch);
                    harmonic_distance[j] = pp;
                }
            }
            // gaps without both fits keep NaN here.
            IList<double> distance = new List<double>(zz.GenerateElements((i) => harmonic_distance[i][1]));

            THarmonicResult result_harmonic_fr = THarmonicResult.NaN;
            double delta_valf = double.NaN;
            var query = harmonic_distance.ToArray();
            // the list always has zz entries, so this is false only when zz is 0.
            if (query.Length > 0)
            {
                if ((error = KernelMath2.DoCalculateHarmonics(query, out result_harmonic_fr, 2 * Math.PI)) != null)
                    return error.WorkpieceResult;
                // subtracts the fitted first harmonic at each gap's angle; with cos component 0.01
                // and sin 0, a gap at angle 0 loses 0.01 and one at π gains 0.01.
                if (eccentricity_correction)
                    for (var i = 0; i < zz; i++)
                    {
                        var phi = harmonic_distance[i].X;
                        var err_ecc = result_harmonic_fr.CosComponent * Math.Cos(phi) + result_harmonic_fr.SinComponent * Math.Sin(phi);
                        distance[i] -= err_ecc;
                    }

                TVector3D p = new TVector3D(result_harmonic_fr.CosComponent, result_harmonic_fr.SinComponent);
                p.Z = pin_height;
                // the eccentricity value is read from this vector's Radius, with Z set to the pin
                // height.
                delta_valf = p.Radius;
            }

            // the list is reordered by the nominals before centring, so the stored values and the
            // adjacent jumps below follow that order.
            distance = this.Nominals.DoShiftIndex(distance, true, false);
            if (CommonMath.MinMaxIndex(distance, out var index_min, out var index_max))
            {
                // centring on the midpoint of min and max: values 3, -1, 5 give midpoint 2 and
                // become 1, -3, 3.
                var mean = 0.5 * (distance[index_max] + distance[index_min]);
                distance = new List<double>(distance.Select(value => value - mean));
            }
            GalreriaWorkpiece.DoStoreResults(result_validation_fr, distance);
            result_validation_fr?.SetValue("@diameter_of_measuring_pin", pin_diameter);
            if (!double.IsNaN(delta_valf) && result_feature_Fd != null)
            {
                result_feature_Fd.SetValue("@x", result_harmonic_fr.CosComponent);
                result_feature_Fd.SetValue("@y", result_harmonic_fr.SinComponent);
                result_feature_Fd.SetValue("@z", pin_height);
                result_feature_Fd.SetAttributeValue("value", delta_valf);
                // fc receives twice the eccentricity.
                result_feature_deltaFd?.SetAttributeValue("value", 2 * delta_valf);
            }

            if (index_min != -1 && index_max != -1)
            {
                // the range is unaffected by the centring above.
                var delta = distance[index_max] - distance[index_min];
                result_feature_fr?.SetAttributeValue("value", delta);
            }

            if (pitch_double && !double.IsNaN(deltaz) && result_validation_fr != null)
                result_validation_fr.SetValue("deltaZ", Math.Abs(deltaz));

            // largest absolute jump between cyclically adjacent gaps, last to first included
            // through the modulo. Pairs with a NaN are skipped, and if none is valid the value
            // stays negative infinity and nothing is written. Example: 1, -3, 3 give jumps 4, 6,
            // 2, so 6.
            var delta_phi = double.NegativeInfinity;
            for (var i = 0; i < zz; i++)
            {
                var deltain_phi1 = distance[i % zz];
                var deltain_phi2 = distance[(i + 1) % zz];
                if (!double.IsNaN(deltain_phi1) && !double.IsNaN(deltain_phi2))
                    delta_phi = Math.Max(Math.Abs(deltain_phi1 - deltain_phi2), delta_phi);
            }
            if (!double.IsInfinity(delta_phi) && !double.IsNaN(delta_phi) && result_feature_deltainfr != null)
                result_feature_deltainfr.SetAttributeValue("value", delta_phi);

            return WorkpieceResult.NoError;
        }
    }
}
