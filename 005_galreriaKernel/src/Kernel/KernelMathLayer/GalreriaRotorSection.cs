/*
 * Evaluates measured rotor section points against the rotor nominals and writes the results as
 * values and attributes of XML result feature nodes. Each task method first asks the task node for
 * its result feature nodes and returns 0 without computing anything when none of them is
 * requested. The form and tolerance evaluations follow the same steps. They read material and
 * non-material diameter intervals from the task's range option through the diameter helper. They
 * then filter points by status and, for a transverse segment, by the selected tooth. Nominal
 * deviations come from a list-returning method whose result the task method turns into XML, and
 * radial offsets come from refitting each tooth separately. Failures are written to a feature node
 * with SetErrorInfo and their WorkpieceResult is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public static class GalreriaRotorSection
    {
        #region Helper
            /// <summary>
            /// Reads a diameter interval from the named parameter option: the "df" and "da"
            /// attributes of its "interval" child become start and end, each NaN when unset. A
            /// missing option yields ADefaultInterval, so callers only see NaN when the option
            /// exists but lacks its attributes.
            /// </summary>
            private static TInterval DoGetParameterDiameterIntervall(MSXML2.IXMLDOMNode ATaskNode, string AOptionName, TInterval ADefaultInterval)
            {
                MSXML2.IXMLDOMNode option_node = ATaskNode.GetParameterNode(AOptionName);
                if (option_node == null)
                    return ADefaultInterval;
                MSXML2.IXMLDOMNode interval = option_node.GetNode("interval");
                return new TInterval(interval.GetAttributeValue("df", double.NaN), interval.GetAttributeValue("da", double.NaN));
            }
           
            /// <summary>
            /// Same lookup as the diameter helper but for the "zu" and "zo" attributes, and a
            /// missing option gives TInterval.NaN instead of a caller-supplied default.
            /// </summary>
            private static TInterval DoGetParameterHeightIntervall(MSXML2.IXMLDOMNode ATaskNode, string AOptionName)
            {
                MSXML2.IXMLDOMNode option_node = ATaskNode.GetParameterNode(AOptionName);
                if (option_node == null)
                    return TInterval.NaN;
                MSXML2.IXMLDOMNode interval = option_node.GetNode("interval");
                return new TInterval(interval.GetAttributeValue("zu", double.NaN), interval.GetAttributeValue("zo", double.NaN));
            }

        #endregion

        /// <summary>
        /// Produces one deviation entry per nominal shape point and tooth, either from the measured
        /// point nearest along the curve or by interpolating between its two neighbours. Curve
        /// positions are periodic, with one revolution equal to Zz times the per-tooth parameter
        /// length SplineParameterEnd.
        /// </summary>
        public static List<RotorSectionNomdev> DoCalculateNominalDeviations(TRotorSection APointObject)
        {
            List<RotorSectionNomdev> definitions = new List<RotorSectionNomdev>();
            TRotorNominals nomDat = APointObject.Nominals;
            // Neighbours farther than 1% of one tooth's parameter length from a nominal position
            // are not used; e.g. SplineParameterEnd 10 gives a reach of 0.1.
            double tolerance = 0.01 * nomDat.Shape.SplineParameterEnd;
            int tooth_nr = (int)Math.Ceiling(nomDat.Zz);
            string[] teeth;
            int transSegToothNr = -1;
            TRotorTransverseSection transObj = APointObject as TRotorTransverseSection;
            if(transObj != null)
                transSegToothNr = transObj.SelectedCountingNumber;

            // A transverse section with a selected counting number restricts the evaluation to
            // that single tooth; otherwise teeth 1 to ceil(Zz) are listed as 1-based strings and
            // parsed back to 0-based indexes in the loop below.
            if (transSegToothNr >= 0)
            {
                tooth_nr = 1;
                teeth = new string[tooth_nr];
                teeth[0] = (transSegToothNr+1).ToString();
            }
            else
            {
                teeth = new string[tooth_nr];
                for (int i = 0; i < tooth_nr; i++)
                    teeth[i] = (i + 1).ToString();
            }
            // Outliers and NaN vectors are dropped and the rest sorted by curve position, which
            // the forward search for the first point beyond a nominal position relies on.
            List<TRotorPointResult> points = APointObject.Points.Where(item => !((TPointStatus)item).Status.TestOneFlag(StatusMask.Outlier | StatusMask.VectorIsNaN)).OrderBy(item => item.CurveLengthPos).ToList();

            if (points.Count == 0)
                return definitions;
            // A copy of the first point is appended one full revolution later so that nominal
            // positions after the last measured point still find a right-hand neighbour across the
            // wrap-around.
            TRotorPointResult duplicated_last_point = new TRotorPointResult(points.First());
            duplicated_last_point.CurveLengthPos += nomDat.Shape.SplineParameterEnd * nomDat.Zz;
            points.Add(duplicated_last_point);

            double last_parameter = double.NaN;
            for (int teeth_loop = 0; teeth_loop < tooth_nr; teeth_loop++)
            {
                int currentToothIndex = int.Parse(teeth[teeth_loop]) - 1;
                // A counting number outside the tooth count is only logged; that tooth is skipped
                // and the others are still evaluated.
                if (currentToothIndex < 0 || currentToothIndex >= nomDat.Zz)
                {
                    APointObject.Workpiece.Logger?.Warn(string.Format("Wrong option nominal_deviations/counting_no while evaluating object: {0}' {{2025E991-7D18-4346-909A-EB31AA9A253C}}", APointObject.ID));
                    continue;
                }

                for (int nomindex = 0; nomindex < nomDat.Shape.Count; nomindex++)
                {
                    {/* interpolate nominaldeviation */
                        double nomCurveParam;
                        // The last nominal point of the last tooth is skipped, so no entry is made
                        // for it.
                        if (currentToothIndex != nomDat.Zz - 1 || nomindex != nomDat.Shape.Count - 1)
                        {
                            nomCurveParam = nomDat.Shape.Parameter(nomindex) + currentToothIndex * nomDat.Shape.SplineParameterEnd;   // nominal parameter position 
                            // Because the final point lies one revolution past the first, this
                            // test holds exactly when the position lies before the first measured
                            // point, and such positions move up one revolution into the measured
                            // range. Example: Zz 4, SplineParameterEnd 10, first point at 25: a
                            // nominal at 3 becomes 43, before the duplicate at 65.
                            if (nomCurveParam + nomDat.Zz * nomDat.Shape.SplineParameterEnd < points.Last().CurveLengthPos)
                                nomCurveParam += nomDat.Zz * nomDat.Shape.SplineParameterEnd;
                        }
                        else
                            continue;

                        RotorSectionNomdev additionalnomdef = new RotorSectionNomdev(currentToothIndex + 1, nomindex, nomDat.Shape[nomindex].OriginalIndex, double.NaN, nomCurveParam, currentToothIndex);
                        additionalnomdef.toothNo = nomDat.Shape[nomindex].OriginalToothShift;

                        // measindex is the first point past the nominal position and idxl the one
                        // before it; either is set to -1 below when it may not be used.
                        int measindex = points.IndexOf(item => item.CurveLengthPos > nomCurveParam);
                        if (measindex != -1 && measindex != points.Count())
                        {
                            int idxl = (measindex - 1);
                            if (nomDat.Shape[nomindex].Status.TestOneFlag(NominalMask.Inserted)) idxl = (-1); // no interpolation between an ordinary point and an pseudo point
                            if (idxl >= 0 && nomCurveParam - points[idxl].CurveLengthPos > tolerance) idxl = (-1);
                            // Both neighbours are checked against the tolerance independently, so
                            // a nominal position may end up with two, one or no usable neighbours.
                            if (measindex >= 0 && points[measindex].CurveLengthPos - nomCurveParam > tolerance) measindex = (-1);
                            // Any exception during selection or interpolation is swallowed,
                            // leaving nomDeviation at the NaN it was constructed with, so the
                            // entry is then dropped.
                            try
                            {
                                // When both neighbours are usable and flagged Inside, only the
                                // nearer one is kept instead of interpolating; on equal distances
                                // the right-hand point is kept.
                                if (idxl >= 0 && measindex >= 0 && points[idxl].Status.TestOneFlag(StatusMask.Inside) && points[measindex].Status.TestOneFlag(StatusMask.Inside))
                                {
                                    if(points[measindex].CurveLengthPos - nomCurveParam > nomCurveParam - points[idxl].CurveLengthPos)
                                        measindex = -1;
                                    else
                                        idxl = -1;
                                }
                                if (idxl == -1 && measindex >= 0)
                                {
                                    additionalnomdef.nomDeviation = points[measindex].F;
                                }
                                if (measindex == -1 && idxl >= 0)
                                {
                                    additionalnomdef.nomDeviation = points[idxl].F;
                                }

                                if (measindex == idxl && idxl >= 0)
                                {
                                    additionalnomdef.nomDeviation = points[idxl].F;
                                }
                                // With two usable neighbours, at least one not flagged Inside, F
                                // is linearly interpolated at nomCurveParam between the two (curve
                                // position, F) pairs.
                                if (measindex != idxl && measindex >= 0 && idxl >= 0)
                                {
                                    additionalnomdef.nomDeviation = nomCurveParam.Interpolate(new TVector2D(points[idxl].CurveLengthPos, points[idxl].F), new TVector2D(points[measindex].CurveLengthPos, points[measindex].F), false);
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // if deviation is NaN, don't insert it in list.
                            additionalnomdef.toothNo += (int)Math.Floor(nomCurveParam / nomDat.Shape.SplineParameterEnd);
                            // The number of whole teeth in the shifted position is added to the
                            // original tooth shift and folded into 1..Zz; e.g. shift 0, position
                            // 43, SplineParameterEnd 10, Zz 4 gives 0 + 4 = 4, 4 % 4 = 0, counting
                            // number 1.
                            additionalnomdef.toothNo = (additionalnomdef.toothNo % (int)nomDat.Zz) + 1;
                            // Entries without a deviation are dropped, as are entries whose curve
                            // parameter equals the previously processed nominal position, which
                            // keeps consecutive duplicates out of the list.
                            if (!additionalnomdef.nomDeviation.IsNaN() && additionalnomdef.curveParameter != last_parameter)
                            {
                                definitions.Add(additionalnomdef);
                            }
                            // Updated whether or not the entry was added, so the duplicate check
                            // always compares against the directly preceding nominal position.
                            last_parameter = nomCurveParam;
                        }
                    }

                }
            }
            return definitions;
        }

        /// <summary>
        /// Computes form deviation in the F direction: the minimum F over points whose nominal
        /// diameter lies in the material interval, the maximum F over points in the non-material
        /// interval, the mean F of the material points, and the span between maximum and minimum.
        /// </summary>
        public static WorkpieceResult DoCalculateRotorFormdeviation(this Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor.TRotorSection APointObject, MSXML2.IXMLDOMNode ATaskNode)
        {
            MSXML2.IXMLDOMNode ff_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("ff"));
            MSXML2.IXMLDOMNode Rff_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("Rff"));
            MSXML2.IXMLDOMElement ffMax_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("ff_max"));
            MSXML2.IXMLDOMElement ffMin_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("ff_min"));
            MSXML2.IXMLDOMElement ffMean_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("ff_mean"));
            if (ff_node == null && Rff_node == null && ffMax_node == null && ffMin_node == null && ffMean_node == null)
                return 0;

            //evaluation interval
            TInterval evaltIntervall = new TInterval(APointObject.Nominals.RootRadius, APointObject.Nominals.TipRadius);
            // The default starts at the smaller of root and tip radius and ends at four times the
            // larger, and is compared against point diameters below; e.g. root radius 20 and tip
            // radius 30 give an end of 120. It is used only for a side whose option is missing.
            evaltIntervall.Normalize();
            evaltIntervall.End *= 4;
            MSXML2.IXMLDOMNode range = ATaskNode.GetNode("option[@name='range']");
            TInterval material_interval = DoGetParameterDiameterIntervall(range, "material", evaltIntervall);
            TInterval nonmaterial_interval = DoGetParameterDiameterIntervall(range, "non_material", evaltIntervall);
            if (material_interval.IsNaN || nonmaterial_interval.IsNaN)
                return ff_node.SetErrorInfo((TCommonRootObject)APointObject, "invalid evaluation_range", "{FAC8C52B-4A8A-49C9-A4A0-5EAE949391B1}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);

            // Outliers, NaN vectors and points flagged Outside are excluded from every statistic
            // below.
            IEnumerable<TRotorPointResult> handled_points = APointObject.Points.Where(item => !((TPointStatus)item).Status.TestOneFlag(StatusMask.Outlier | StatusMask.VectorIsNaN | StatusMask.Outside));
            TRotorTransverseSegment segment_object = APointObject as TRotorTransverseSegment;
            // For a transverse segment the selection is rebuilt from the segment's points,
            // restricted to the tooth whose index equals the selected counting number.
            if (segment_object != null)
                handled_points = segment_object.Points.Where(item => item.ToothIndex == segment_object.SelectedCountingNumber && !((TPointStatus)item).Status.TestOneFlag(StatusMask.Outlier | StatusMask.VectorIsNaN | StatusMask.Outside));

            //all values within the material interval
            IEnumerable<TRotorPointResult> material = handled_points.Where(item => (2 * item.NominalXYZ.Radius).IsInInterval(material_interval));
            // An empty material selection gives NaN here, which the ff check below turns into an
            // evaluation error; min_index is the position within the filtered material sequence,
            // not within Points.
            double ff_min = material.Select(item => item.F).DefaultIfEmpty(double.NaN).Min();
            int min_index = material.IndexOf(item => item.F == ff_min);
            // With no material points this is 0 divided by 0 and therefore NaN.
            double mean_ff_mat = material.Sum(item => item.F) / material.Count();

            //all values within the non-material interval
            IEnumerable<TRotorPointResult> non_material = handled_points.Where(item => (2 * item.NominalXYZ.Radius).IsInInterval(nonmaterial_interval));
            double ff_max = non_material.Select(item => item.F).DefaultIfEmpty(double.NaN).Max();
            int max_index = non_material.IndexOf(item => item.F == ff_max);

            //write maximums to document
            if (ff_node != null)
            {
                // Both extremes must be finite before the ff values are written; the absolute
                // characteristic is the larger magnitude, e.g. minimum -0.02 and maximum 0.015
                // give 0.02.
                if (ff_max.IsInfinityOrNaN() || ff_min.IsInfinityOrNaN())
                    return ff_node.SetErrorInfo((TCommonRootObject)APointObject, "failed calculation", "{19F159E4-D281-4DB1-9158-C3215A19C047}", ATaskNode, WorkpieceResult.EvaluationError);
                MSXML2.IXMLDOMElement ff = ff_node.AddElement("values");
                ff.AddElement("value").SetAttributeValue("characteristic", "absolute").SetValue(Math.Max(Math.Abs(ff_min), Math.Abs(ff_max)));
                ff.AddElement("value").SetAttributeValue("characteristic", "minimum").SetAttributeValue("index_min", min_index).SetValue(ff_min);
                ff.AddElement("value").SetAttributeValue("characteristic", "maximum").SetAttributeValue("index_max", max_index).SetValue(ff_max);
                ff.AddElement("value").SetAttributeValue("characteristic", "mean").SetValue(mean_ff_mat);
            }
            // When ff itself is not requested these single values are written even if they are
            // NaN.
            ffMax_node?.SetAttributeValue("value", ff_max);
            ffMin_node?.SetAttributeValue("value", ff_min);
            ffMean_node?.SetAttributeValue("value", mean_ff_mat);

            if (Rff_node != null)
            {
                // Rff is the span between the non-material maximum and the material minimum; its
                // error is reported on the ff node.
                double ff_centered = Math.Abs(ff_max - ff_min);
                if (ff_centered.IsInfinityOrNaN())
                    return ff_node.SetErrorInfo((TCommonRootObject)APointObject, "failed calculation", "{3FFFD00C-2203-4C6D-B99B-98556289205A}", ATaskNode, WorkpieceResult.EvaluationError);
                Rff_node.SetAttributeValue("value", ff_centered);
            }
            return 0;
        }

        /// <summary>
        /// Computes how far points exceed the nominal tolerance band: points below the lower limit
        /// count on the material side and points above the upper limit on the non-material side,
        /// each only when its nominal diameter lies in that side's interval.
        /// </summary>
        public static WorkpieceResult DoCalculateRotorToleranceOverrun(this TRotorSection APointObject, MSXML2.IXMLDOMNode ATaskNode)
        {
            MSXML2.IXMLDOMNode rot_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("k"));
            MSXML2.IXMLDOMElement rot_max_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("k_max"));
            MSXML2.IXMLDOMElement rot_min_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("k_min"));
             if (rot_node == null && rot_max_node == null && rot_min_node == null)
                return 0;

            //evaluation interval
            TInterval evaltIntervall = new TInterval(APointObject.Nominals.RootRadius, APointObject.Nominals.TipRadius);
            evaltIntervall.Normalize();
            evaltIntervall.End *= 4;
            MSXML2.IXMLDOMNode range = ATaskNode.GetNode("option[@name='range']");
            TInterval material_interval = DoGetParameterDiameterIntervall(range, "material", evaltIntervall);
            TInterval nonmaterial_interval = DoGetParameterDiameterIntervall(range, "non_material", evaltIntervall);
            if (material_interval.IsNaN || nonmaterial_interval.IsNaN)
                return rot_node.SetErrorInfo((TCommonRootObject)APointObject, "invalid evaluation_range", "{FAC8C52B-4A8A-49C9-A4A0-5EAE949391B1}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);

            IEnumerable<TRotorPointResult> handledPoints = APointObject.Points.Where(item => !((TPointStatus)item).Status.TestOneFlag(StatusMask.Outlier | StatusMask.VectorIsNaN | StatusMask.Outside));
            TRotorTransverseSegment segment_object = APointObject as TRotorTransverseSegment;
            if (segment_object != null)
                handledPoints = segment_object.Points.Where(item => item.ToothIndex == segment_object.SelectedCountingNumber && !((TPointStatus)item).Status.TestOneFlag(StatusMask.Outlier | StatusMask.VectorIsNaN | StatusMask.Outside));

            TRotorNominalShape nomShape = APointObject.Nominals.Shape;

            double ff_mat_max = double.NaN;
            double ff_mat_min = double.NaN;
            foreach (TRotorPointResult item in handledPoints)
            {
                double tolerance = double.NaN;
                ((IOutlineNX)nomShape.RotorBaseNominals).GetTolerance(item.T, out double dfN_T_up, out double dfN_T_low);
                if (item.FN < dfN_T_low)
                {
                    if ((2 * item.NominalXYZ.Radius).IsInInterval(material_interval))
                    {
                        // The excess over the lower limit is scaled by F/FN into the F direction;
                        // e.g. FN -0.05, lower limit -0.03, F -0.04 give -0.02 * 0.8 = -0.016. The
                        // most negative value is kept.
                        tolerance = (item.FN - dfN_T_low) * item.F / item.FN;
                        ff_mat_min = ff_mat_min.IsNaN() ? tolerance : Math.Min(tolerance, ff_mat_min);
                    }
                }
                if(item.FN > dfN_T_up)
                {
                    if ((2 * item.NominalXYZ.Radius).IsInInterval(nonmaterial_interval))
                    {
                        // Same scaling for the excess over the upper limit; the largest value is
                        // kept.
                        tolerance = (item.FN - dfN_T_up) * item.F / item.FN;
                        ff_mat_max = ff_mat_max.IsNaN() ? tolerance : Math.Max(tolerance, ff_mat_max);
                    }
                }
            }

            if (rot_node != null)
            {
                // "---" marks that no evaluated point left the band on either side.
                if (double.IsNaN(ff_mat_max) && double.IsNaN(ff_mat_min))
                    rot_node.SetAttributeValue("value", "---");
                else
                {
                    // The overall result is the side with the larger magnitude; a comparison
                    // involving NaN is false, so the two checks below replace it with whichever
                    // side is defined.
                    double ooT = Math.Abs(ff_mat_min) > Math.Abs(ff_mat_max) ? ff_mat_min : ff_mat_max;
                    if(double.IsNaN(ff_mat_max))
                        ooT = ff_mat_min;
                    if(double.IsNaN(ff_mat_min))
                        ooT = ff_mat_max;
                    rot_node.SetAttributeValue("value", ooT).SetAttributeValue("ooT", true);
                }
            }
            if (rot_max_node != null)
            {
                if (double.IsNaN(ff_mat_max))
                    rot_max_node.SetAttributeValue("value", "---");
                else
                    rot_max_node.SetAttributeValue("value", ff_mat_max).SetAttributeValue("ooT", true);
            }
            if (rot_min_node != null)
            {
                if (double.IsNaN(ff_mat_min))
                    rot_min_node.SetAttributeValue("value", "---");
                else
                    rot_min_node.SetAttributeValue("value", ff_mat_min).SetAttributeValue("ooT", true);
            }

            return 0;
        }
        /// <summary>
        /// Writes the list from DoCalculateNominalDeviations as value elements carrying the 1-based
        /// counting number, the nominal point index and the deviation; an empty list leaves an
        /// empty values element.
        /// </summary>
        public static WorkpieceResult DoCalculateNominalDeviationsTask(this TRotorSection APointObject, MSXML2.IXMLDOMNode ATaskNode)
        {
            MSXML2.IXMLDOMNode nomdev_node = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("nominal_deviation"));
            if (nomdev_node == null)
                return 0;

            List<RotorSectionNomdev> nomdevs = DoCalculateNominalDeviations(APointObject);

            MSXML2.IXMLDOMElement nomdev = nomdev_node.AddElement("values");
            for (int def_loop = 0; def_loop < nomdevs.Count; def_loop++)
            {
                nomdev.AddElement("value").SetAttributeValue("counting_no", nomdevs[def_loop].toothNo).SetAttributeValue("nom_index", nomdevs[def_loop].nomPtNo).SetValue(nomdevs[def_loop].nomDeviation);
            }
            return 0;
        }

        /// <summary>
        /// Refits each tooth of a transverse section separately and reports per tooth the radial
        /// offset (fx) and the angle between that tooth's fit and the section's overall fit (rho)
        /// in degrees.
        /// </summary>
        public static WorkpieceResult DoCalculateRotorSegmentRadialOffsets(TRotorTransverseSection APointObject, MSXML2.IXMLDOMNode ATaskNode)
        {
            MSXML2.IXMLDOMNode delFx_node     = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("fx"));
            MSXML2.IXMLDOMNode delFx_val_node = delFx_node?.AddElement("values");
            MSXML2.IXMLDOMNode delRho_node     = ATaskNode.CreateResultFeatureNode(APointObject.ResultsNode, ATaskNode.GetFeatureNode("rho"));
            MSXML2.IXMLDOMNode delRho_val_node = delRho_node?.AddElement("values");
            if (delFx_node == null && delRho_node == null)
                return 0;

            //Boundary diameter from option node
            double boundary_d = DOMDatastore.GetOption(ATaskNode, "boundary_diameter", double.NaN);

            // A boundary diameter option gives the interval between its radius and 0; for an
            // internal rotor the end is replaced by twice the root radius. A missing option makes
            // it NaN and selects the fallback below.
            TInterval normInterval = new TInterval(boundary_d / 2, 0);
            if (APointObject.Nominals.InternalExternal == TInternalExternal.Internal)
                normInterval.End = 2 * APointObject.Nominals.RootRadius;
            normInterval.Normalize();

            if (delFx_val_node != null)
            {
                delFx_val_node.SetAttributeValue("boundary_diameter", boundary_d);
            }
            if (delRho_val_node != null)
            {
                delRho_val_node.SetAttributeValue("boundary_diameter", boundary_d);
            }

            if (normInterval.IsNaN)
            {//if not set, fallback on old calculation:
                // Fallback from half the smaller to twice the larger of root and tip radius; e.g.
                // root radius 20 and tip radius 30 give 10 to 60.
                normInterval = new TInterval(APointObject.Nominals.RootRadius, APointObject.Nominals.TipRadius);
                normInterval.Normalize();
                normInterval.End *= 2;
                normInterval.Start /= 2;
            }

            // One slot per tooth, NaN until that tooth's fit fills it.
            double[] delFx = new double[(int)APointObject.Nominals.Zz].FillUpArray(double.NaN);
            double[] delRho = new double[(int)APointObject.Nominals.Zz].FillUpArray(double.NaN);

            for (int loop = 0; loop < APointObject.Nominals.Zz; loop++)
            {
                // Points of the current tooth are copied so the fit works on its own instances.
                TRotorPointResult[] points = APointObject.Points.ToArray();
                TRotorPointResult[] last_tooth = new TRotorPointResult[points.Length];

                int act_tooth = 0;
                foreach (TRotorPointResult item in points)
                {
                    if (item.ToothIndex == loop)
                    {
                        last_tooth[act_tooth] = new TRotorPointResult(item);
                        ++act_tooth;
                    }
                }
                last_tooth = last_tooth.Take(act_tooth).ToArray();

                // Each tooth fit starts from the section's overall offset and fit center.
                TRotorFitResult offsetfit = new TRotorFitResult(APointObject.Fit_params.Offset, 0);
                offsetfit.FitCenter = APointObject.Fit_params.FitCenter;

                RotorEvaluationMask rem = RotorEvaluationMask.RadialOffset | RotorEvaluationMask.RadialOffset;
                TErrorInfo res = RotorMath.Rotorflaeche2013(APointObject.Nominals, APointObject.Nominals, rem, last_tooth, offsetfit, 0, normInterval, TInterval.NaN, -1);

                // A failing tooth fit aborts the whole evaluation and records the error on both
                // feature nodes.
                if (res != null)
                {
                    MSXML2.IXMLDOMNode[] node = new MSXML2.IXMLDOMNode[] { delFx_node, delRho_node };
                    return node.SetErrorInfo((TCommonRootObject)APointObject, res.Message, res.GUID, ATaskNode, res.WorkpieceResult);
                }
                if (delFx_node != null)
                {
                    // The radial offset is taken only when the fit reports RadialOffset in its
                    // status.
                    delFx[loop] = offsetfit.Status.HasFlag(RotorEvaluationMask.RadialOffset) ? offsetfit.DR : double.NaN;
                }
                if (delRho_node != null)
                {
                    // The angle difference is normalized before conversion to degrees, and
                    // infinite results are stored as NaN.
                    double val = CommonMath.RadToDeg(CommonMath.NormalizeAngle(offsetfit.Offset - APointObject.Fit_params.Offset, true));
                    delRho[loop] = val.IsInfinityOrNaN() ? double.NaN : val;
                }
            }

            if (delFx_val_node != null)
            {
                int minE, maxE;
                // The vector is stored together with its minimum and maximum positions; when
                // MinMaxIndex reports failure the feature gets an evaluation error instead.
                if(delFx.MinMaxIndex(out minE, out maxE))
                    DOMDatastore.DoStoreVectorND(delFx_val_node, (System.Collections.Generic.IList<double>)delFx, double.NaN, minE, maxE);
                else
                    return delFx_node.SetErrorInfo((TCommonRootObject)APointObject, "Radial allowance for transverse segment can not be calculated", "{344AC116-6EDF-47BF-96F5-0A3C20821B69}", ATaskNode, WorkpieceResult.EvaluationError);
            }
            if (delRho_val_node != null)
            {
                int minE, maxE;
                if (delRho.MinMaxIndex(out minE, out maxE))
                    DOMDatastore.DoStoreVectorND(delRho_val_node, (System.Collections.Generic.IList<double>)delRho, double.NaN, minE, maxE);
                else
                    return delRho_node.SetErrorInfo((TCommonRootObject)APointObject, "failed calculation", "{12A6DA76-DADE-43DF-84CD-3E5E11B0E9F2}", ATaskNode, WorkpieceResult.EvaluationError);
            }
            return 0;
        }
    }
}
