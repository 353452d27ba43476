/*
 * Turns per-tooth pitch angles or measured ball positions into gear inspection results and writes
 * them as XML result nodes under APointObject.ResultsNode. Each public method follows the same
 * path: it creates result feature nodes for its feature names, reads options from the task node,
 * and fills one value per tooth for RoundUp(Zz) teeth, using NaN where data is missing. It can
 * then remove a fitted first harmonic, reorders the list through ANominals.DoShiftIndex, and
 * stores the list and its max-minus-min range. The ball, pin and runout methods need APointObject
 * to implement ITransversePitchPair_BallPosition, and base tangent length needs
 * IPitchPair_SingleBaseTangentLength. Runout also adds its fitted eccentricity to the caller's
 * AExcenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using MSXML2;
using System.Collections;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    /// <summary>
    /// The class has no fields, so every method gets the task node, point object and nominals as
    /// arguments and keeps nothing between calls; each call stands alone and needs no call order.
    /// </summary>
    public static class GalreriaPitchPair
    {
        #region Tooth thickness

        /// <summary>
        /// Computes per-tooth thickness from the left and right flank pitch angles at one radius
        /// and height. Deviations from nominal go to "As", absolute thickness goes to "Ss" with the
        /// nominal as reference_value, and the range of deviations goes to "Rs". The values child
        /// of "Rs" holds the deviations centred on their midrange.
        /// </summary>
        public static WorkpieceResult DoCalculateTooththickness(IXMLDOMNode ATaskNode,
            TCommonRootPair APointObject,
            TNominals ANominals,
            IGetPitchParameter APitchLeft,
            IGetPitchParameter APitchRight)
        {
            // Each feature name gets its own result node. DoStoreResults later fills the "values"
            // children of "As" and "Ss", and GetParentNode climbs back from them to the feature
            // nodes when error info is written.
            IXMLDOMNode feature_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Rs"))!;
            IXMLDOMNode feature_values_node = feature_node!.AddElement("values");
            IXMLDOMNode minimum_feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "As")!))!.AddElement("values");
            IXMLDOMNode maximum_feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Ss")!))!.AddElement("values");

            if (feature_node == null && feature_values_node == null && minimum_feature_node == null && maximum_feature_node == null)
                return WorkpieceResult.NoError;

            string diameter_option = DOMDatastore.GetOption(ATaskNode, "diameter", "");
            // ANominals resolves the diameter option and the result is halved, so from here on
            // 'diameter' holds a radius and every arc, chord and angle conversion uses it as r; a
            // parsed diameter of 100 gives 50.
            double diameter = ANominals.GetDiameterFromString(diameter_option) / 2;
            bool correct_eccentricity = (bool)DOMDatastore.GetOption(ATaskNode, "correct_eccentricity", false);
            string force = DOMDatastore.GetOption(ATaskNode, "force", "");
            // Only the exact string "chord" switches to chord lengths; any other length_type, or
            // none, keeps arc lengths.
            bool chord = (string)DOMDatastore.GetOption(ATaskNode, "length_type", "arc") == "chord";

            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            // Without a height option the evaluation height is the midpoint of the two flanks'
            // pitch plane parameters, so 10 and 14 give 12.
            if (double.IsNaN(height))
            {
                height = 0.5 * (APitchRight.GetPitchPlaneParameter() + APitchLeft.GetPitchPlaneParameter());
            }

            // An unrecognised deviation_direction string falls back to transverse and only logs a
            // warning with its own tag; the evaluation goes on.
            var deviation_direction = ((string)DOMDatastore.GetOption(ATaskNode, "deviation_direction", "transverse")).TryConvertToDeviationDirection(TDeviationDirection.Transverse, dev_string =>
            {
                APointObject.Parent.Logger?.Warn($"invalid value: '{dev_string}' for deviation_direction {DOMDatastore.OnTaskMessage(ATaskNode)} / {{4E5589A7-5ABF-4FA2-8525-238DA4D98CD2}}");
            });

            // Factor from transverse to the chosen direction. It multiplies the deviation, the
            // absolute thickness and the stored reference value, so all three end up in the same
            // direction.
            double conversionFactor = ANominals.GetConversionFactor(diameter, TDeviationDirection.Transverse, deviation_direction);
            // DoCalculateNominalToothThickness gets the same height and radius as the per-tooth
            // deviation calls below, so nominal and deviation refer to one measuring circle.
            double nominalToothThickness = ANominals.DoCalculateNominalToothThickness(height, diameter);
            // A negative nominal records error info on all three feature nodes. Recording it does
            // not return, so the loop below still runs with this nominal and its results are
            // stored.
            if (nominalToothThickness < 0)
            {
                DOMDatastore.SetErrorInfo(new IXMLDOMNode[]
                {
                    feature_node!,
                    minimum_feature_node!.GetParentNode(),
                    maximum_feature_node!.GetParentNode()
                }, APointObject,
                    "negative nominal tooth thickness",
                    "{C7385079-65B9-4C54-A532-D05574EAE6AA}",
                    ATaskNode,
                    WorkpieceResult.InvalidNominalParameter);
            }

            // One slot per tooth, with a fractional Zz rounded up, so 20.3 gives 21 slots. Because
            // each index mapping below is a rotation modulo count, every slot is written exactly
            // once per pass.
            int count = CommonMath.RoundUp(ANominals.Zz);
            double[] values = new double[count];
            double[] values2 = new double[count];


            for (int i = 0; i < count; i++)
            {
                int i1 = i;
                // In gap counting the left flank is read from a neighbouring index. The offset is
                // TeethCountingDirection.AsInteger() times InternalExternal.AsInteger(), and count
                // is added before % because C# % keeps the sign of the dividend. With count 20 and
                // a product of -1, i = 0 reads left index 19.
                if (ANominals.TeethCountingGaps == TCountingType.Gaps)
                {
                    i1 = ((i + count +
                           ANominals.TeethCountingDirection.AsInteger() * ANominals.InternalExternal.AsInteger()) %
                          count);
                }

                // The right flank always uses tooth i; only the left flank's index is remapped.
                double rightAngle = APitchRight.GetPitchAngleAtRadius(i, diameter, height);
                double leftAngle = APitchLeft.GetPitchAngleAtRadius(i1, diameter, height);

                // The "from neighbor" option fills in a flank only when exactly one of the two
                // angles is NaN, which is what the ^ tests. With both missing or both present
                // nothing is borrowed.
                if (force == "from neighbor" && (Double.IsNaN(rightAngle) ^ Double.IsNaN(leftAngle)))
                {
                    //neighboring pitch
                    if (Double.IsNaN(rightAngle) && ANominals.TeethCountingDirection == RotationDirection.Counterclockwise)
                    {
                        // A missing right angle is borrowed only in counterclockwise counting.
                        // Outside gap counting the neighbour index steps back by
                        // InternalExternal.AsInteger() with wrap-around; in gap counting i1
                        // already points at the neighbour.
                        int i0 = i1;
                        if (ANominals.TeethCountingGaps != TCountingType.Gaps)
                        {
                            i0 = ((i1 + count - ANominals.InternalExternal.AsInteger()) % count);
                        }

                        rightAngle = APitchRight.GetPitchAngleAtRadius(i0, diameter, height);
                        // The borrowed right angle is shifted by minus NeighboringToothOffset, and
                        // the left case below uses plus, so the two corrections mirror each other.
                        rightAngle -= ANominals.NeighboringToothOffset();
                    }

                    // A missing left angle is borrowed only when counting is not counterclockwise,
                    // so at most one flank per tooth is ever replaced. Its neighbour index is
                    // built from i, not i1.
                    if (Double.IsNaN(leftAngle) && ANominals.TeethCountingDirection != RotationDirection.Counterclockwise)
                    {
                        int i0 = i;
                        if (ANominals.TeethCountingGaps != TCountingType.Gaps)
                        {
                            i0 = ((i + count - ANominals.InternalExternal.AsInteger()) % count);
                        }

                        leftAngle = APitchLeft.GetPitchAngleAtRadius(i0, diameter, height);
                        leftAngle += ANominals.NeighboringToothOffset();
                    }
                }

                // Slot for the result: i in gap counting, or when "clockwise counting" and
                // "external gear" are both true or both false; otherwise the remapped i1. Teeth
                // counting, clockwise, internal therefore stores at i1.
                int index = i1;
                if ((ANominals.TeethCountingGaps == TCountingType.Gaps ||
                     !(ANominals.TeethCountingDirection == RotationDirection.Clockwise ^
                       ANominals.InternalExternal == TInternalExternal.External)))
                {
                    index = i;
                }


                // A missing angle on either flank makes both the absolute value and the deviation
                // of this slot NaN, so the later fit, range and storage steps skip it.
                if (Double.IsNaN(rightAngle) || Double.IsNaN(leftAngle))
                {
                    values2[index] = Double.NaN;
                    values[index] = Double.NaN;
                }
                else
                {
                    // values2 holds the deviation from nominal, and values holds the actual
                    // thickness as deviation plus nominal.
                    values2[index] = ANominals.DoCalculateRadialToothThicknessDeviation((leftAngle), (rightAngle), height, diameter);
                    values[index] = values2[index] + nominalToothThickness;
                    if (chord)
                    {
                        // For chord output an arc thickness s at radius r becomes 2·r·sin(s / 2r),
                        // and the deviation is recomputed as the difference of two chords. With r
                        // = 50 and s = 10 the chord is 100·sin(0.1) ≈ 9.983.
                        values[index] = 2 * diameter * Math.Sin(values[index] / diameter / 2);
                        values2[index] = values[index] - 2 * diameter * Math.Sin(nominalToothThickness / diameter / 2);
                    }

                    // The conversion comes after the chord step, so arc and chord results both end
                    // in the chosen deviation direction.
                    values2[index] *= conversionFactor;
                    values[index] *= conversionFactor;
                }
            }

            // Eccentricity correction fits a first harmonic to the absolute thickness over the
            // nominal tooth angle i·2π/Zz. It subtracts the fitted harmonic from both arrays. Only
            // non-NaN teeth enter the fit, and NaN slots are left as they are.
            if (correct_eccentricity)
            {
                List<TVector2D> errors = new List<TVector2D>();
                var harmonic_data = THarmonicResult.NaN;
                for (int i = 0; i < count; ++i)
                {
                    if (!double.IsNaN(values[i]))
                        errors.Add(new TVector2D(i * 2 * Math.PI / ANominals.Zz, values[i]));
                }
                // With no valid tooth the fit is skipped and the values are stored without
                // correction.
                if (errors.Count > 0)
                {
                    var error = KernelMath2.DoCalculateHarmonics(errors, out harmonic_data, 2 * Math.PI);
                    // A fit error records its message and tag on the three feature nodes and ends
                    // the method with EvaluationError before anything is stored.
                    if (error != null)
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] {
                                    feature_node!,
                                    minimum_feature_node!.GetParentNode(),
                                    maximum_feature_node!.GetParentNode()
                            }, APointObject, error.Message, error.GUID, ATaskNode, WorkpieceResult.EvaluationError);

                    for (int i = 0; i < count; ++i)
                    {
                        if (!double.IsNaN(values[i]))
                        {
                            // The fitted part at this tooth's angle, CosComponent·cos +
                            // SinComponent·sin, is removed from deviation and absolute value
                            // alike; at angle 0 only CosComponent is subtracted.
                            var angle = i * 2 * Math.PI / ANominals.Zz;
                            var v = harmonic_data.CosComponent * Math.Cos(angle) +
                                    harmonic_data.SinComponent * Math.Sin(angle);
                            values2[i] -= v;
                            values[i] -= v;
                        }
                    }
                }
            }


            double[] values_2, values2_2;
            // Both arrays are reordered the same way, so the deviation and absolute value of one
            // tooth keep the same position. This method passes false as second argument, where gap
            // thickness passes true.
            values_2 = ANominals.DoShiftIndex(values, false,
                false).ToArray();
            values2_2 = ANominals.DoShiftIndex(values2, false,
                false).ToArray();

            GalreriaWorkpiece.DoStoreResults(minimum_feature_node!, values2_2);

            int imin = -1, imax = -1;

            // The range and the centred list are written only when MinMaxIndex succeeds and gives
            // indices into values2_2.
            if (CommonMath.MinMaxIndex(values2_2, out imin, out imax))
            {
                var minimum = values2_2[imin];
                var maximum = values2_2[imax];
                var mean = CommonMath.MeanIgnoreNaN(values2_2);
                
                // The range is maximum minus minimum deviation, and the stored list is each
                // deviation minus the midrange 0.5·(max + min). Deviations -4, 2, 6 give range 10,
                // midrange 1 and stored -5, 1, 5.
                var feature_tolerance = maximum - minimum;
                feature_node?.SetAttributeValue("value", feature_tolerance);
                mean = 0.5 * (maximum + minimum);
                var feature_values2 = new List<double>(from value in values2_2 select value - mean);
                GalreriaWorkpiece.DoStoreResults(feature_values_node, feature_values2);
                
                feature_values_node.SetAttributeValue("tolerance");
            }

            // The absolute per-tooth values go to "Ss", in the same order as the deviations stored
            // in "As".
            GalreriaWorkpiece.DoStoreResults(maximum_feature_node, values_2);

            // The reference nominal is turned into a chord with the same formula as the per-tooth
            // values, so the reference_value matches the stored lengths.
            if (chord)
            {
                nominalToothThickness = 2 * diameter * Math.Sin(nominalToothThickness / diameter / 2);
            }

            maximum_feature_node.SetValue("@reference_value", nominalToothThickness * conversionFactor);

            // length_type is written only for chords; arc results carry no such attribute.
            if (chord)
            {
                maximum_feature_node.SetValue("@length_type", "chord");
                minimum_feature_node.SetValue("@length_type", "chord");
                feature_values_node.SetValue("@length_type", "chord");
            }

            return WorkpieceResult.NoError;
        }

        #endregion

        #region Gap thickness

        /// <summary>
        /// Like DoCalculateTooththickness, but for the gap between flanks, writing deviations to
        /// "AEs", absolute values to "Es" and the range to "Re". It differs in the index remapping,
        /// the deviation call, the reference nominal and the DoShiftIndex argument.
        /// </summary>
        public static WorkpieceResult DoCalculateGapthickness(IXMLDOMNode ATaskNode,
            TCommonRootPair APointObject,
            TNominals ANominals,
            IGetPitchParameter APitchLeft,
            IGetPitchParameter APitchRight)
        {
            IXMLDOMNode feature_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Re"))!;
            IXMLDOMNode feature_values_node = feature_node!.AddElement("values");
            IXMLDOMNode minimum_feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "AEs")!))!.AddElement("values");
            IXMLDOMNode maximum_feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Es")!))!.AddElement("values");

            if (feature_node == null && feature_values_node == null && minimum_feature_node == null && maximum_feature_node == null)
                return WorkpieceResult.NoError;

            string diameter_option = DOMDatastore.GetOption(ATaskNode, "diameter", "");
            // As in tooth thickness, 'diameter' is half the parsed diameter and serves as the
            // radius in all later arc and chord formulas.
            double diameter = ANominals.GetDiameterFromString(diameter_option) / 2;
            bool correct_eccentricity = (bool)DOMDatastore.GetOption(ATaskNode, "correct_eccentricity", false);
            string force = (string)DOMDatastore.GetOption(ATaskNode, "force", "");
            bool chord = (string)DOMDatastore.GetOption(ATaskNode, "length_type", "arc") == "chord";

            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            // Without a height option the midpoint of both flanks' pitch plane parameters is used.
            if (double.IsNaN(height))
            {
                height = 0.5 * (APitchRight.GetPitchPlaneParameter() + APitchLeft.GetPitchPlaneParameter());
            }

            // An invalid deviation_direction falls back to transverse with only a logged warning.
            var deviation_direction = ((string)DOMDatastore.GetOption(ATaskNode, "deviation_direction", "transverse")).TryConvertToDeviationDirection(TDeviationDirection.Transverse, dev_string =>
            {
                APointObject.Parent.Logger?.Warn($"invalid value: '{dev_string}' for deviation_direction {DOMDatastore.OnTaskMessage(ATaskNode)} / {{843BC318-9242-4DC1-B019-73BA2AF8E57A}}");
            });

            double conversionFactor = ANominals.GetConversionFactor(diameter, TDeviationDirection.Transverse, deviation_direction);
            // The value from DoCalculateNominalToothThickness is subtracted from ANominals.Pitch
            // times the radius. The difference is the reference that every absolute value is built
            // on, and it is stored as reference_value. Pitch·r = 15.7 and 7.5 from the call give
            // 8.2.
            double nominalGapThickness = ANominals.DoCalculateNominalToothThickness(height, diameter);
            double nominalToothThickness = ANominals.Pitch * diameter - nominalGapThickness;
            // A negative reference records error info on all three features but does not stop the
            // evaluation.
            if (nominalToothThickness < 0)
            {
                DOMDatastore.SetErrorInfo(new IXMLDOMNode[]
                {
                    feature_node!,
                    minimum_feature_node!.GetParentNode(),
                    maximum_feature_node!.GetParentNode()
                }, APointObject,
                    "negative nominal gap width",
                    "{BD23D02F-485A-4690-B6FD-A3BB3B9EA9B3}",
                    ATaskNode,
                    WorkpieceResult.InvalidNominalParameter);
            }

            int count = CommonMath.RoundUp(ANominals.Zz);
            double[] values = new double[count];
            double[] values2 = new double[count];

            for (int i = 0; i < count; i++)
            {
                int i1 = i;
                // Here the left index is remapped when gaps are not counted, the opposite of tooth
                // thickness, and the offset is subtracted. With count 20 and a product of 1, i = 0
                // reads left index 19.
                if (ANominals.TeethCountingGaps != TCountingType.Gaps)
                {
                    i1 = ((i + count -
                           ANominals.TeethCountingDirection.AsInteger() * ANominals.InternalExternal.AsInteger()) %
                          count);
                }

                double rAngle = APitchRight.GetPitchAngleAtRadius(i, diameter, height);
                double lAngle = APitchLeft.GetPitchAngleAtRadius(i1, diameter, height);

                int index = i1;

                // Slot rule: i in gap counting, or when "counterclockwise counting" and "external
                // gear" are both true or both false; otherwise i1. This tests counterclockwise
                // where tooth thickness tests clockwise.
                if ((ANominals.TeethCountingGaps == TCountingType.Gaps ||
                     !((ANominals.TeethCountingDirection == RotationDirection.Counterclockwise) ^
                       ANominals.InternalExternal == TInternalExternal.External)))
                {
                    index = i;
                }


                // A NaN on either flank leaves both the deviation and the absolute value of the
                // slot NaN.
                if (Double.IsNaN(rAngle) || Double.IsNaN(lAngle))
                {
                    values2[index] = Double.NaN;
                    values[index] = Double.NaN;
                }
                else
                {
                    // The gap deviation plus the reference from above gives the absolute value
                    // before the chord and direction steps.
                    values2[index] = ANominals.DoCalculateRadialGapThicknessDeviation(lAngle, rAngle, height, diameter);
                    values[index] = values2[index] + nominalToothThickness;
                    if (chord)
                    {
                        // The chord formula 2·r·sin(s / 2r) is used as in tooth thickness, and the
                        // deviation becomes the chord difference.
                        values[index] = 2 * diameter * Math.Sin(values[index] / diameter / 2);
                        values2[index] = values[index] - 2 * diameter * Math.Sin(nominalToothThickness / diameter / 2);
                    }

                    values2[index] *= conversionFactor;
                    values[index] *= conversionFactor;
                }
            }


            // The same first-harmonic removal as in tooth thickness runs over the nominal tooth
            // angles, using only non-NaN teeth.
            if (correct_eccentricity)
            {
                var errors = new List<TVector2D>();
                var harmonic_data = THarmonicResult.NaN;
                for (int i = 0; i < count; ++i)
                {
                    if (!double.IsNaN(values[i]))
                        errors.Add(new TVector2D(i * 2 * Math.PI / ANominals.Zz, values[i]));
                }
                if (errors.Count > 0)
                {
                    var error = KernelMath2.DoCalculateHarmonics(errors, out harmonic_data, 2 * Math.PI);
                    // A fit error ends the method with EvaluationError before any results are
                    // stored.
                    if (error != null)
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] {
                                    feature_node!,
                                    minimum_feature_node!.GetParentNode(),
                                    maximum_feature_node!.GetParentNode()
                            }, APointObject, error.Message, error.GUID, ATaskNode, WorkpieceResult.EvaluationError);

                    for (int i = 0; i < count; ++i)
                    {
                        if (!double.IsNaN(values[i]))
                        {
                            var angle = i * 2 * Math.PI / ANominals.Zz;
                            var v = harmonic_data.CosComponent * Math.Cos(angle) +
                                    harmonic_data.SinComponent * Math.Sin(angle);
                            values2[i] -= v;
                            values[i] -= v;
                        }
                    }
                }
            }


            double[] values_2, values2_2;
            // DoShiftIndex gets true as second argument here, applied equally to both arrays.
            values_2 = ANominals.DoShiftIndex(values, true,
                false).ToArray();
            values2_2 = ANominals.DoShiftIndex(values2, true,
                false).ToArray();


            GalreriaWorkpiece.DoStoreResults(minimum_feature_node!, values2_2);

            int imin = -1, imax = -1;

            // Range and midrange-centred deviations are written only when MinMaxIndex succeeds.
            if (CommonMath.MinMaxIndex(values2_2, out imin, out imax))
            {
                var minimum = values2_2[imin];
                var maximum = values2_2[imax];
                var mean = CommonMath.MeanIgnoreNaN(values2_2);

                var feature_tolerance = maximum - minimum;
                feature_node?.SetAttributeValue("value", feature_tolerance);
                mean = 0.5 * (maximum + minimum);
                var feature_values2 = new List<double>(from value in values2_2 select value - mean);
                GalreriaWorkpiece.DoStoreResults(feature_values_node, feature_values2);

                feature_values_node.SetAttributeValue("tolerance");
            }

            GalreriaWorkpiece.DoStoreResults(maximum_feature_node, values_2);

            if (chord)
            {
                // The reference is converted to a chord so it matches the chord values stored in
                // "Es".
                nominalToothThickness = 2 * diameter * Math.Sin(nominalToothThickness / diameter / 2);
            }

            maximum_feature_node.SetValue("@reference_value", nominalToothThickness * conversionFactor);

            if (chord)
            {
                maximum_feature_node.SetValue("@length_type", "chord");
                minimum_feature_node.SetValue("@length_type", "chord");
                feature_values_node.SetValue("@length_type", "chord");
            }

            return WorkpieceResult.NoError;
        }

        #endregion

        public delegate TErrorInfo? BallPosition(out IList<TVector3D> APositions, double ABallDiameter, ref double AZ00);

        public delegate TErrorInfo? BallPositionByProbe(out IList<TVector3D> ball_positions, out double ball_diameter, out double z00, out double deltaz);


        #region Measurement over balls

        /// <summary>
        /// Single-ball measurement per tooth: the distance of each ball centre from the axis in the
        /// XY plane, offset by half the ball diameter, stored under "MrK" with its range under
        /// "RMrK". With pitch_double the probe supplies ball positions, diameter, height and
        /// deltaz; otherwise the diameter_of_pin option is used.
        /// </summary>
        public static WorkpieceResult DoCalculateMeasurementOverBallSingle(IXMLDOMNode ATaskNode,
            TCommonRootPair APointObject,
            TNominals ANominals)
        {
            IXMLDOMNode minimum_feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "MrK")!))!.AddElement("values");
            IXMLDOMNode feature_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RMrK"))!;
            // This test comes after both nodes have been created; if it passes, later writes go to
            // both nodes.
            if (feature_node == null && minimum_feature_node == null)
                return WorkpieceResult.NoError;
            bool correct_eccentricity = (bool)DOMDatastore.GetOption(ATaskNode, "correct_eccentricity", false);
            // pitch_double selects the probe-based position calculation, and only without it must
            // diameter_of_pin be a positive number.
            bool pitch_double = (bool)DOMDatastore.GetOption(ATaskNode, "pitch_double", false);

            double ball_diameter = (double)DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", double.NaN);
            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            var nominal_data = ATaskNode.GetValue("feature/nominal_value", Double.NaN);
            string parameter = ATaskNode.GetValue("feature/@name", "MrK")!;
            double deltaz = double.NaN;

            int count = CommonMath.RoundUp(ANominals.Zz);

            if (!pitch_double)
            {
                // A NaN, zero or negative diameter ends the method with EvaluationError recorded
                // on the whole results node.
                if (double.IsNaN(ball_diameter) || ball_diameter <= 0)
                {
                    return DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                        "invalid nominal_data(ball diameter)", "{D15E04C3-AF37-4D0A-B06D-413A4CD6C293}", ATaskNode,
                        WorkpieceResult.EvaluationError);
                }
            }

            IList<TVector3D>? ball_positions = null;
            // Ball positions come only through ITransversePitchPair_BallPosition; any other point
            // object ends the method with GeneralError on the MrK values node.
            if (APointObject is ITransversePitchPair_BallPosition transverse_pitch_pair)
            {
                TErrorInfo? calc;
                if (pitch_double)
                {
                    // In probe mode the out parameters overwrite ball_diameter and height with the
                    // probe's values and supply deltaz.
                    calc = transverse_pitch_pair.DoCalculateBallPositionByProbe(out ball_positions, out ball_diameter, out height, out deltaz);
                }
                else
                {
                    // Height is passed by ref, so the position calculation may replace the option
                    // value.
                    calc = transverse_pitch_pair.DoCalculateBallPosition(out ball_positions, ball_diameter, ref height);
                }

                // A failed position calculation stores its message on the MrK values node and
                // returns its own WorkpieceResult.
                if (calc.IsNotOK())
                {
                    return DOMDatastore.SetErrorInfo(minimum_feature_node, APointObject!,
                        calc!.Message, calc.GUID, ATaskNode,
                        calc.WorkpieceResult);
                }
            }
            else
            {
                return DOMDatastore.SetErrorInfo(minimum_feature_node, APointObject,
                    "interface not found: ITransversePitchPair_BallPosition",
                    "{828C976A-E2F2-463B-B7F1-593AC3D5B31C}", ATaskNode,
                    WorkpieceResult.GeneralError);
            }

            // The radius of each ball centre is Hypot(x, y); z does not take part. The position
            // list must hold at least count entries.
            List<double> values = new List<double>(count.GenerateElements(i =>
                CommonMath.Hypot((ball_positions[i])[0], (ball_positions[i])[1])));

            // Eccentricity correction fits a first harmonic to the radii over tooth angle i·2π/Zz
            // and subtracts it at every tooth. NaN radii stay NaN, because NaN minus a number is
            // NaN.
            if (correct_eccentricity)
            {
                List<TVector2D> errors = new List<TVector2D>();
                for (int i = 0; i < count; ++i)
                {
                    double error = values[i];
                    if (!double.IsNaN(error))
                        errors.Add(new TVector2D(i * 2 * Math.PI / ANominals.Zz, error));
                }

                if (errors.Count > 0)
                {
                    THarmonicResult data = THarmonicResult.NaN;
                    KernelMath2.DoCalculateHarmonics(errors, out data, 2 * Math.PI);
                    // If the harmonic result is not valid, the method returns NoError at once, so
                    // no values or range are written for this task.
                    if (!data.IsValid())
                        return WorkpieceResult.NoError;

                    for (int i = 0; i < count; ++i)
                    {
                        double angle = i * 2 * Math.PI / ANominals.Zz;
                        double error = data.CosComponent * Math.Cos(angle) +
                                       data.SinComponent * Math.Sin(angle);
                        values[i] -= error;
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (!double.IsNaN(values[i]))
                {
                    // Half the ball diameter, scaled by InternalExternal.AsDouble(), is added to
                    // each valid radius; with a factor of 1, radius 40 and ball 5 give 42.5.
                    values[i] += ball_diameter / 2 * ANominals.InternalExternal.AsDouble();
                }
            }

            // The list is reordered with true as second argument before it is stored.
            values = ANominals.DoShiftIndex(values, true, false).ToList();
            GalreriaWorkpiece.DoStoreResults(minimum_feature_node!, values);

            // In probe mode the parent feature node gets deltaZ as an absolute value and the
            // probe's ball diameter. Each stored value node found by its index attribute receives
            // the ball centre coordinates, and indices without a node are skipped.
            if (pitch_double)
            {
                minimum_feature_node.GetParentNode()
                    .SetAttributeValue("deltaZ", Math.Abs(deltaz))
                    .SetAttributeValue("diameter_of_measuring_pin", ball_diameter);
                for (int i = 0; i < count; i++)
                {
                    var node = minimum_feature_node.GetNode($"value[@index='{i.ToString()}']");
                    if (node is null)
                    {
                        continue;
                    }

                    node.SetAttributeValue("x", ball_positions[i][0])
                        .SetAttributeValue("y", ball_positions[i][1])
                        .SetAttributeValue("z", ball_positions[i][2]);
                }
            }

            // The range, max minus min over the stored values, goes to RMrK only when MinMaxIndex
            // succeeds.
            if (CommonMath.MinMaxIndex(values, out int imin, out int imax))
            {
                feature_node.SetAttributeValue("value", values[imax] - values[imin]);
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Two-ball measurement per tooth, stored under "MdK" with its range under "RMdK". The
        /// force option decides how each value is formed: from ball i's radius and a nominal
        /// distance, from ball i's radius alone, or by default from the measured distance between
        /// ball i and ball i + count/2.
        /// </summary>
        public static WorkpieceResult DoCalculateMeasurementOverBallDouble(IXMLDOMNode ATaskNode,
            TCommonRootPair APointObject,
            TNominals ANominals)
        {
            IXMLDOMNode feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "MdK")!))!.AddElement("values");
            IXMLDOMNode tolerance_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RMdK"))!;
            if (feature_node == null && tolerance_node == null)
                return WorkpieceResult.NoError;
            bool pitch_double = (bool)DOMDatastore.GetOption(ATaskNode, "pitch_double", false);

            double ball_diameter = (double)DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", double.NaN);
            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            var nominal_data = ATaskNode.GetValue("feature/nominal_value", Double.NaN);
            string parameter = ATaskNode.GetValue("feature/@name", "MdK")!;
            string force = (string)DOMDatastore.GetOption(ATaskNode, "force", "");
            double deltaz = double.NaN;
            // In probe mode the third out value lands in correction_factor rather than height, so
            // height keeps its option value for the nominal sphere distance.
            double correction_factor = double.NaN;

            int count = CommonMath.RoundUp(ANominals.Zz);

            if (!pitch_double)
            {
                // A NaN, zero or negative pin diameter fails only when the probe does not supply
                // one.
                if (double.IsNaN(ball_diameter) || ball_diameter <= 0)
                {
                    return DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                        "invalid nominal_data(ball diameter)", "{2C53F1D3-E12E-4FDA-9175-D9F18782180F}", ATaskNode,
                        WorkpieceResult.EvaluationError);
                }
            }

            IList<TVector3D>? ball_positions = null;
            // Without ITransversePitchPair_BallPosition there are no positions, and the method
            // ends with GeneralError on the MdK values node.
            if (APointObject is ITransversePitchPair_BallPosition transverse_pitch_pair)
            {
                TErrorInfo? calc;
                if (pitch_double)
                {
                    calc = transverse_pitch_pair.DoCalculateBallPositionByProbe(out ball_positions, out ball_diameter, out correction_factor, out deltaz);
                }
                else
                {
                    calc = transverse_pitch_pair.DoCalculateBallPosition(out ball_positions, ball_diameter, ref height);
                }

                if (calc.IsNotOK())
                {
                    return DOMDatastore.SetErrorInfo(feature_node, APointObject!,
                        calc!.Message, calc.GUID, ATaskNode,
                        calc.WorkpieceResult);
                }
            }
            else
            {
                return DOMDatastore.SetErrorInfo(feature_node, APointObject,
                    "interface not found: ITransversePitchPair_BallPosition",
                    "{FF3CC239-AA21-457B-BDF1-0204B78D3DF4}", ATaskNode,
                    WorkpieceResult.GeneralError);
            }

            // Every slot starts as NaN, so a tooth whose ball or partner ball has NaN coordinates
            // stays NaN.
            List<double> values = new List<double>(count.GenerateElements(i => (double.NaN)));

            switch (force)
            {
                case "from measurement_over_ball_single":
                {
                    // The measured radius of ball i and the nominal sphere distance are two sides
                    // of a triangle whose included angle spans floor(Zz/2) pitches. For Zz = 21
                    // this is 10·2π/21 ≈ 2.992 rad. For even Zz it is π, and the law of cosines
                    // reduces to radius plus nominal distance.
                    double calc_distance_between_spheres = ANominals.DoCalculateNominalSphereDistance(height, ball_diameter);
                    double delta_angle = Math.Floor(ANominals.Zz / 2) * 2 * Math.PI / ANominals.Zz;

                    for (int i = 0; i < count; ++i)
                    {
                        if (!double.IsNaN(ball_positions[i][1]))
                        {
                            double measuring_sphere_radius = CommonMath.Hypot(ball_positions[i][0], ball_positions[i][1]);
                            // The law of cosines gives the third side, and the ball diameter times
                            // InternalExternal.AsDouble() is added to it.
                            values[i] = Math.Sqrt((measuring_sphere_radius * measuring_sphere_radius +
                                                   calc_distance_between_spheres * calc_distance_between_spheres -
                                                   2.0 * measuring_sphere_radius * calc_distance_between_spheres *
                                                   Math.Cos(delta_angle))) + ball_diameter * ANominals.InternalExternal.AsDouble();
                        }
                    }
                    break;
                }
                case "from double measurement_over_ball_single":
                {
                    // Both balls are taken at ball i's measured radius R, so the distance is
                    // sqrt(2R²(1 − cos δ)) = 2R·sin(δ/2); for even Zz, δ = π gives 2R.
                    double delta_angle = Math.Floor(ANominals.Zz / 2) * 2 * Math.PI / ANominals.Zz;
                    for (int i = 0; i < count; ++i)
                    {
                        if (!double.IsNaN(ball_positions[i][0]))
                        {
                            double measurement_over_ball_single =
                                CommonMath.Hypot(ball_positions[i][0], ball_positions[i][1]);
                            values[i] = Math.Sqrt(2 * measurement_over_ball_single * measurement_over_ball_single -
                                                  2 * measurement_over_ball_single * measurement_over_ball_single *
                                                  Math.Cos(delta_angle)) + ball_diameter * ANominals.InternalExternal.AsDouble();
                        }
                    }
                    break;
                }
                default:
                {
                    for (int i = 0; i < count; i++)
                    {
                        // The partner index is half the count away, using integer division, so
                        // count 21 pairs tooth 0 with 10 and tooth 15 with 4.
                        int i1 = (i + count / 2) % count;

                        if (!double.IsNaN(ball_positions[i][1]))
                        {
                            if (!double.IsNaN(ball_positions[i1][1]))
                            {
                                // The 3D distance between the two ball centres, plus the ball
                                // diameter scaled by InternalExternal.AsDouble().
                                values[i] = ball_positions[i].Distance(ball_positions[i1]) + ball_diameter * ANominals.InternalExternal.AsDouble();
                            }
                        }
                    }

                    break;
                }
            }

            // A single tooth has no partner; the default branch would measure ball 0 against
            // itself. The value is therefore twice the radius of ball 0 plus the scaled diameter,
            // replacing whatever the force branch wrote.
            if (count == 1)
            {
                if (!double.IsNaN(ball_positions[0][1]))
                {
                    values[0] = (CommonMath.Hypot(ball_positions[0][0], ball_positions[0][1]) * 2.0 +
                                 ball_diameter * ANominals.InternalExternal.AsDouble());
                }
            }

            // Reordered with true as second argument, then stored under MdK.
            values = ANominals.DoShiftIndex(values, true, false).ToList();
            GalreriaWorkpiece.DoStoreResults(feature_node!, values);

            // In probe mode deltaZ and the probe's diameter go on the feature node, and the x, y,
            // z of each ball go on the matching indexed value nodes.
            if (pitch_double)
            {
                ((IXMLDOMNode)feature_node!).GetParentNode()
                    .SetAttributeValue("deltaZ", Math.Abs(deltaz))
                    .SetAttributeValue("diameter_of_measuring_pin", ball_diameter);

                for (int i = 0; i < count; i++)
                {
                    var node = feature_node.GetNode($"value[@index='{i.ToString()}']");
                    if (node is null)
                    {
                        continue;
                    }

                    node.SetAttributeValue("x", ball_positions[i][0])
                        .SetAttributeValue("y", ball_positions[i][1])
                        .SetAttributeValue("z", ball_positions[i][2]);
                }
            }

            // The range of the reordered values goes to RMdK only when MinMaxIndex succeeds.
            if (CommonMath.MinMaxIndex(values, out int imin, out int imax))
            {
                tolerance_node.SetAttributeValue("value", values[imax] - values[imin]);
            }

            return WorkpieceResult.NoError;
        }

        #endregion

        #region Measurement over pins

        /// <summary>
        /// Two-pin measurement per tooth, stored under "MdR" with its range under "RMdR". It
        /// follows the default branch of the two-ball method, with an extra scale factor for odd
        /// tooth counts on external helical gears.
        /// </summary>
        public static WorkpieceResult DoCalculateMeasurementOverPinsDouble(IXMLDOMNode ATaskNode,
            TCommonRootPair APointObject,
            TNominals ANominals)
        {
            IXMLDOMNode feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "MdR")!))!.AddElement("values");
            IXMLDOMNode tolerance_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RMdR"))!;
            // Only the MdR values node must exist to continue; the range is written to
            // tolerance_node near the end.
            if (feature_node == null)
                return WorkpieceResult.NoError;
            // Internal helical gears are rejected: error info goes on the results node, and the
            // method returns NoError without computing any values.
            if (ANominals.InternalExternal == TInternalExternal.Internal && ANominals.HelixAngle != 0)
            {
                DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                    "Measurement over Pins for internal helical gear not possible, Task ID: " + ATaskNode.GetAttributeValue("ID", -1),
                    "{2AFCFEB3-490C-456D-A327-414A79D8C582}", ATaskNode,
                    WorkpieceResult.EvaluationError);
                return WorkpieceResult.NoError;
            }

            bool pitch_double = (bool)DOMDatastore.GetOption(ATaskNode, "pitch_double", false);
            // Any calculation option other than exactly "ISO-TR-10064-2" allows the odd-count
            // factor below.
            bool iso_tr_10064 = (string)DOMDatastore.GetOption(ATaskNode, "calculation", "") == "ISO-TR-10064-2";
            double ball_diameter = (double)DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", double.NaN);
            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            string parameter = ATaskNode.GetValue("feature/@name", "MdR")!;
            double deltaz = double.NaN;
            double correction_factor = double.NaN;

            int count = CommonMath.RoundUp(ANominals.Zz);

            if (!pitch_double)
            {
                // Unlike the two ball methods, a zero pin diameter passes this check; only NaN or
                // negative values fail.
                if (double.IsNaN(ball_diameter) || ball_diameter < 0)
                {
                    return DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                        "invalid nominal_data(ball diameter)", "{03AAE507-2795-4A6D-B586-DF44C2DBA287}", ATaskNode,
                        WorkpieceResult.EvaluationError);
                }
            }

            IList<TVector3D>? ball_positions = null;
            if (APointObject is ITransversePitchPair_BallPosition transverse_pitch_pair)
            {
                TErrorInfo? calc;
                if (pitch_double)
                {
                    // In probe mode the third out value goes to correction_factor, and height
                    // stays as read from the options.
                    calc = transverse_pitch_pair.DoCalculateBallPositionByProbe(out ball_positions, out ball_diameter, out correction_factor, out deltaz);
                }
                else
                {
                    calc = transverse_pitch_pair.DoCalculateBallPosition(out ball_positions, ball_diameter, ref height);
                }

                if (calc.IsNotOK())
                {
                    return DOMDatastore.SetErrorInfo(feature_node, APointObject!,
                        calc!.Message, calc.GUID, ATaskNode,
                        calc.WorkpieceResult);
                }
            }
            else
            {
                return DOMDatastore.SetErrorInfo(feature_node, APointObject,
                    "interface not found: ITransversePitchPair_BallPosition",
                    "{5B4FD1F2-C99C-48BA-83C6-73D63CF817CA}", ATaskNode,
                    WorkpieceResult.GeneralError);
            }

            List<double> values = new List<double>(count.GenerateElements(i => (double.NaN)));
            // For external helical gears with an odd tooth count, and without ISO-TR-10064-2, each
            // centre distance is multiplied by 1/cos(π / (2·Zz)); Zz = 21 gives about 1.0028. In
            // every other case the factor stays 1.
            double offset = 1.0;
            if (!iso_tr_10064 && ANominals.InternalExternal == TInternalExternal.External && ANominals.HelixAngle != 0 &&
                count % 2 != 0)
            {
                offset = 1.0 / Math.Cos(Math.PI / 2 / ANominals.Zz);
            }

            for (int i = 0; i < count; i++)
            {
                // With an odd count, (i + count/2) % count is not exactly half a turn of indices
                // away, for example 0 and 10 of 21.
                int i1 = (i + count / 2) % count;

                if (!double.IsNaN(ball_positions[i][1]))
                {
                    if (!double.IsNaN(ball_positions[i1][1]))
                    {
                        // The factor scales only the centre distance, not the added pin diameter.
                        values[i] = offset * ball_positions[i].Distance(ball_positions[i1]) + ball_diameter * ANominals.InternalExternal.AsDouble();
                    }
                }
            }

            if (count == 1)
            {
                if (!double.IsNaN(ball_positions[0][1]))
                {
                    // A single tooth uses twice ball_positions[0].Radius plus the scaled pin
                    // diameter. This uses the vector's Radius property, where the ball methods use
                    // Hypot of x and y.
                    values[0] = (ball_positions[0].Radius * 2.0 + ball_diameter * ANominals.InternalExternal.AsDouble());
                }
            }

            values = ANominals.DoShiftIndex(values, true, false).ToList();
            GalreriaWorkpiece.DoStoreResults(feature_node!, values);

            // In probe mode the feature node gets deltaZ and the probe's pin diameter, and each
            // indexed value node gets its ball coordinates.
            if (pitch_double)
            {
                ((IXMLDOMNode)feature_node!).GetParentNode()
                    .SetAttributeValue("deltaZ", Math.Abs(deltaz))
                    .SetAttributeValue("diameter_of_measuring_pin", ball_diameter);

                for (int i = 0; i < count; i++)
                {
                    var node = feature_node.GetNode($"value[@index='{i.ToString()}']");
                    if (node is null)
                    {
                        continue;
                    }

                    node.SetAttributeValue("x", ball_positions[i][0])
                        .SetAttributeValue("y", ball_positions[i][1])
                        .SetAttributeValue("z", ball_positions[i][2]);
                }
            }

            // The range of the reordered values goes to RMdR only when MinMaxIndex succeeds.
            if (CommonMath.MinMaxIndex(values, out int imin, out int imax))
            {
                tolerance_node.SetAttributeValue("value", values[imax] - values[imin]);
            }

            return WorkpieceResult.NoError;
        }

        #endregion

        #region Runout

        /// <summary>
        /// Radial runout from ball positions. Each ball centre's radius is fitted with a first
        /// harmonic over its actual polar angle, and the fit's components are added to AExcenter.
        /// The radii, optionally with the harmonic removed, are stored under "Fr" centred on their
        /// midrange. The method also writes "fe", "fc", the Fr range, and the largest step between
        /// neighbouring teeth to "fr".
        /// </summary>
        public static WorkpieceResult DoCalculateRunout(IXMLDOMNode ATaskNode,
            TCommonRootObject APointObject,
            TNominals ANominals,
            ref TVector3D AExcenter)
        {
            TErrorInfo? interfaceError = null;

            // There are five result nodes: per-tooth values under a "values" child of "Fr", and
            // separate nodes for "fr", "fe" and "fc".
            IXMLDOMElement minimum_feature_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Fr"))!;
            IXMLDOMElement feature_node = minimum_feature_node!.AddElement("values");
            IXMLDOMElement twice_eccentricity_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fr"))!;
            IXMLDOMElement eccentricity_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fe"))!;
            IXMLDOMElement centerX_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fc"))!;

            if (minimum_feature_node == null && twice_eccentricity_node == null &&
                eccentricity_node == null && feature_node == null && centerX_node == null)
                return WorkpieceResult.NoError;

            bool correct_eccentricity = (bool)DOMDatastore.GetOption(ATaskNode, "correct_eccentricity", false);
            bool pitch_double = (bool)DOMDatastore.GetOption(ATaskNode, "pitch_double", false);

            double ball_diameter = (double)DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", double.NaN);
            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            double deltaz = double.NaN;

            int count = CommonMath.RoundUp(ANominals.Zz);

            if (!pitch_double)
            {
                // Zero passes this check; only a NaN or negative diameter fails when the probe
                // does not supply one.
                if (double.IsNaN(ball_diameter) || ball_diameter < 0)
                {
                    return DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                        "invalid nominal_data(ball diameter)", "{E99D9735-2EFD-45F6-9D03-4689AC176A9E}", ATaskNode,
                        WorkpieceResult.EvaluationError);
                }
            }

            IList<TVector3D>? ball_positions = null;
            if (APointObject is ITransversePitchPair_BallPosition transverse_pitch_pair)
            {
                TErrorInfo? calc;
                if (pitch_double)
                {
                    // In probe mode height becomes the probe's third out value. It later becomes
                    // the z of AExcenter and of the fe node.
                    calc = transverse_pitch_pair.DoCalculateBallPositionByProbe(out ball_positions, out ball_diameter, out height, out deltaz);
                }
                else
                {
                    calc = transverse_pitch_pair.DoCalculateBallPosition(out ball_positions, ball_diameter, ref height);
                }

                if (calc.IsNotOK())
                {
                    // A failed position calculation records its error on all five result nodes.
                    return DOMDatastore.SetErrorInfo(new IXMLDOMNode[]
                    {
                        minimum_feature_node,
                        twice_eccentricity_node,
                        eccentricity_node,
                        feature_node,
                        centerX_node
                    }, APointObject, calc!.Message, calc.GUID, ATaskNode,
                        calc.WorkpieceResult);
                }
            }
            else
            {
                return DOMDatastore.SetErrorInfo(feature_node, APointObject,
                    "interface not found: ITransversePitchPair_BallPosition",
                    "{5FB96F71-04B1-493A-BA37-8C8EBDF1F1CD}", ATaskNode,
                    WorkpieceResult.GeneralError);
            }

            // Per-tooth radius Hypot(x, y) of each ball centre.
            List<double> values = new List<double>(count.GenerateElements(i =>
                CommonMath.Hypot((ball_positions[i])[0], (ball_positions[i])[1])));

            var harmonic_data = THarmonicResult.NaN;
            double max_eccentricity = double.NaN;

            // Each fit point pairs a radius with the ball centre's own angle Atan2(y, x), not the
            // nominal tooth angle i·2π/Zz used by the other methods.
            TVector2D[] errors = new TVector2D[count];
            for (int i = 0; i < count; ++i)
            {
                errors[i][0] = Math.Atan2(ball_positions[i][1], ball_positions[i][0]);
                errors[i][1] = values[i];
            }

            // With count 0 there is nothing to fit. AExcenter then stays unchanged and
            // max_eccentricity stays NaN, so fe and fc are not written.
            if (errors.Length > 0)
            {
                // A fit error returns its WorkpieceResult directly, without writing error info to
                // the result nodes.
                if ((interfaceError = KernelMath2.DoCalculateHarmonics(errors, out harmonic_data, 2 * Math.PI)) != null)
                    return interfaceError.WorkpieceResult;

                // The correction subtracts the harmonic at each ball's actual angle, matching the
                // angles used in the fit.
                if (correct_eccentricity)
                {
                    for (int i = 0; i < count; ++i)
                    {
                        var angle = Math.Atan2(ball_positions[i][1], ball_positions[i][0]);
                        var v = harmonic_data.CosComponent * Math.Cos(angle) +
                                harmonic_data.SinComponent * Math.Sin(angle);
                        values[i] -= v;
                    }
                }

                // The fitted cos and sin components are added to the incoming AExcenter, and its Z
                // is set to the evaluation height. max_eccentricity is taken from the updated
                // vector, so the caller's prior value takes part in it.
                AExcenter += new TVector3D(harmonic_data.CosComponent, harmonic_data.SinComponent, 0);
                AExcenter.Z = height;
                max_eccentricity = AExcenter.Radius;
            }

            // Half the ball diameter, scaled by InternalExternal.AsDouble(), is added to each
            // valid radius.
            for (int i = 0; i < count; i++)
            {
                if (!double.IsNaN(values[i]))
                {
                    values[i] += ball_diameter / 2 * ANominals.InternalExternal.AsDouble();
                }
            }

            values = ANominals.DoShiftIndex(values, true, false).ToList();

            // The values are centred on the midrange of the reordered list, so radii 40.01, 40.03,
            // 40.02 become −0.01, 0.01, 0.0. Centring does not move the extremes, so imin and imax
            // stay valid.
            if (CommonMath.MinMaxIndex(values, out int imin, out int imax))
            {
                var mean = 0.5 * (values[imax] + values[imin]);
                values = new List<double>(from value in values select value - mean);
            }


            // The centred values are stored with the pin diameter as an attribute of the values
            // node.
            GalreriaWorkpiece.DoStoreResults(feature_node!, values);
            feature_node.SetAttributeValue("diameter_of_measuring_pin", ball_diameter);
            feature_node.SetAttributeValue("tolerance");
            // The eccentricity features are written only when a fit ran and the fe node exists. fe
            // gets the fitted components as x and y, the height as z, and max_eccentricity as
            // value; fc gets twice that value.
            if (!double.IsNaN(max_eccentricity) && eccentricity_node != null)
            {
                eccentricity_node.SetValue("@x", harmonic_data.CosComponent);
                eccentricity_node.SetValue("@y", harmonic_data.SinComponent);
                eccentricity_node.SetValue("@z", height);
                eccentricity_node.SetAttributeValue("value", max_eccentricity);

                centerX_node.SetAttributeValue("value", max_eccentricity * 2);
            }

            // imin and imax come from the MinMaxIndex call above, and the Fr range is written only
            // when both are set.
            if (imin != -1 && imax != -1)
            {
                var feature_tolerance = values[imax] - values[imin];
                minimum_feature_node?.SetAttributeValue("value", feature_tolerance);
            }

            // deltaZ is written in probe mode only when the probe returned a number.
            if (pitch_double && !double.IsNaN(deltaz) && feature_node != null)
            {
                feature_node.SetValue("deltaZ", Math.Abs(deltaz));
            }

            // Frr is the largest absolute difference between each tooth and the next, wrapping
            // from the last tooth to the first, with pairs containing a NaN skipped. It starts at
            // negative infinity, so with no valid pair it stays infinite and fr is not written.
            // Values 1, 3, 2 give differences 2, 1, 1 and Frr 2.
            double Frr = double.NegativeInfinity;
            for (int i = 0; i < count; ++i)
            {
                var value1 = values[i];
                var value2 = values[(i + 1) % count];
                if (!double.IsNaN(value1) && !double.IsNaN(value2))
                    Frr = Math.Max(Math.Abs(value1 - value2), Frr);
            }

            if (!double.IsInfinity(Frr) && !double.IsNaN(Frr) && twice_eccentricity_node != null)
            {
                twice_eccentricity_node.SetAttributeValue("value", Frr);
            }

            return WorkpieceResult.NoError;
        }

        #endregion

        #region Base Tangent

        public delegate double BaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00);
        public delegate double BaseTangentLengthByMicrometer(int i, int j, string AMicrometerPath);

        /// <summary>
        /// Base tangent length per tooth across number_of_teeth teeth. The point object computes
        /// each value through IPitchPair_SingleBaseTangentLength, either from flank data at a
        /// height and angle or from micrometer disk objects. The values go to "Wk" and their range
        /// to "Rw".
        /// </summary>
        public static WorkpieceResult DoCalculateBaseTangentLength(IXMLDOMNode ATaskNode,
            TCommonRootPair APointObject,
            TNominals ANominals)
        {
            IXMLDOMElement feature_node = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Rw"))!;
            IXMLDOMElement minimum_feature_node = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Wk")!))!.AddElement("values");

            if (feature_node == null && minimum_feature_node == null)
                return WorkpieceResult.NoError;

            double Zz = ANominals.Zz;
            double internal_external = ANominals.InternalExternal.AsDouble();

            string force = (string)DOMDatastore.GetOption(ATaskNode, "force", "");
            bool allow_virtual_contact_points = (bool)DOMDatastore.GetOption(ATaskNode, "allow_virtual_contact_points", false);
            // no_of_teeth defaults to -1, so a missing option fails the check below.
            int number_of_teeth = (int)DOMDatastore.GetOption(ATaskNode, "no_of_teeth", -1);
            double height = (double)DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
            int refTooth = (int)DOMDatastore.GetOption(ATaskNode, "ref_tooth", 0);



            // The mere presence of a micrometer_based option node switches to disk objects. They
            // are selected from the parent by its path parameter, which defaults to
            // "profile|lead"; otherwise an empty list is used.
            bool microBased = DOMDatastore.GetOptionNode(ATaskNode, "micrometer_based") != null;
            var disks = microBased
                ? APointObject.Parent.SelectObjects(
                    DOMDatastore.GetParameter(DOMDatastore.GetOptionNode(ATaskNode, "micrometer_based")!, "path",
                        "profile|lead"))
                : TCommonRootWorkpiece.EmptyObjectsList;

            if (number_of_teeth < 1)
            {
                return DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                    "invalid no_of_teeth", "{6F9E3E04-6B77-411B-A96F-2BB59E0A5791}", ATaskNode,
                    WorkpieceResult.EvaluationError);
            }

            int count = CommonMath.RoundUp(Zz);
            double constant_angle = Double.NaN;

            // CheckBaseTangentLengthParameters signals an invalid teeth count with NaN. Otherwise
            // its result is the angle passed on, unless a force option replaces it.
            constant_angle = KernelMath2.CheckBaseTangentLengthParameters(ANominals, number_of_teeth);
            if (constant_angle.IsNaN())
            {
                return DOMDatastore.SetErrorInfo(APointObject.ResultsNode, APointObject,
                    "invalid no_of_teeth", "{0A474FF5-4A8F-4C86-BEE1-E8237243BCBF}", ATaskNode,
                    WorkpieceResult.EvaluationError);
            }

            // from_teeth replaces the angle with a whole number of pitches, k − 1 for external and
            // k for internal gears, and negates it. Zz = 30 and k = 4 on an external gear give
            // −3·2π/30 ≈ −0.628 rad.
            if ((force == "from_teeth"))
            {
                //different force options with different measurings, but without angle offset
                if (ANominals.InternalExternal == TInternalExternal.External)
                {
                    constant_angle = (number_of_teeth - 1) * 2 * Math.PI / Zz;
                }
                else
                {
                    constant_angle = number_of_teeth * 2 * Math.PI / Zz;
                }

                constant_angle = -constant_angle;
            }

            // from_gaps makes the reverse choice, k − 1 pitches for internal and k for external,
            // also negated.
            if ((force == "from_gaps"))
            {
                if (ANominals.InternalExternal == TInternalExternal.Internal)
                {
                    constant_angle = (number_of_teeth - 1) * 2 * Math.PI / Zz;
                }
                else
                {
                    constant_angle = number_of_teeth * 2 * Math.PI / Zz;
                }
                constant_angle = -constant_angle;
            }

            // Without IPitchPair_SingleBaseTangentLength no value can be computed, and
            // GeneralError is recorded on both features.
            if (APointObject is not IPitchPair_SingleBaseTangentLength pitch_pair)
            {
                return DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { feature_node, minimum_feature_node },
                    APointObject, "interface not found: IPitchPair_SingleBaseTangentLength",
                    "{4AA368C2-7C1A-4069-A35B-E53B4D08989C}", ATaskNode,
                    WorkpieceResult.GeneralError);
            }

            // All slots start as NaN, so teeth that are skipped or not reached stay NaN in the
            // stored list.
            IList<double> values = new List<double>(count.GenerateElements(i => double.NaN));

            for (int i = 0; i < count; i++)
            {
                int i1 = i;
                // ref_tooth is 1-based. Zero or a negative value evaluates every tooth, and a
                // positive value only tooth ref_tooth − 1, leaving the others NaN; a ref_tooth
                // above count matches no tooth.
                if (refTooth <= 0 || i == refTooth - 1)
                {
                    // The second tooth index starts at i + count so that offsets which may be
                    // negative still leave a non-negative number before % count, since C# % keeps
                    // the sign of the dividend.
                    i1 = i + count;
                    //correction of reference tooth calculate angle for base tangent length measure
                    if ((force == "from_gaps") && ANominals.TeethCountingGaps == TCountingType.Gaps)
                    {
                        // When force matches the counting type, i1 moves one tooth in the counting
                        // direction: backwards for gaps, forwards for teeth. from_gaps with teeth
                        // counting, or from_teeth with gap counting, leaves i1 equal to i after
                        // the modulo.
                        i1 -= ANominals.TeethCountingDirection.AsInteger();
                    }
                    else if (force == "from_teeth" && ANominals.TeethCountingGaps == TCountingType.Teeth)
                    {
                        i1 += ANominals.TeethCountingDirection.AsInteger();
                    }
                    else if ((force != "from_teeth" && force != "from_gaps"))
                    {
                        // Without a force option, i1 moves the measured span in the counting
                        // direction: k − 1 teeth when exactly one of "external gear" and "teeth
                        // counting" holds, else k. With count 30, k = 4, direction factor 1 and
                        // the first case, i = 28 gives (28 + 30 + 3 + 30) % 30 = 1.
                        if ((ANominals.InternalExternal == TInternalExternal.External) ^
                            ANominals.TeethCountingGaps == TCountingType.Teeth)
                        {
                            i1 += ANominals.TeethCountingDirection.AsInteger() * (number_of_teeth - 1) + count;
                        }
                        else
                        {
                            i1 += ANominals.TeethCountingDirection.AsInteger() * number_of_teeth + count;
                        }
                    }

                    i1 %= count;

                    double value;
                    TErrorInfo? error;
                    // Micrometer mode passes only the two indices and the disks. Otherwise the
                    // teeth count, angle, height and virtual contact option are passed as well.
                    if (microBased)
                    {
                        error = pitch_pair.CalculateSingleBaseTangentLengthByMicrometer(i, i1, disks, out value);
                    }
                    else
                    {
                        error = pitch_pair.CalculateSingleBaseTangentLength(i, i1,
                                number_of_teeth, constant_angle, height, allow_virtual_contact_points, out value);
                    }

                    // The first failing tooth records its error on both features and stops the
                    // loop. Teeth not yet reached stay NaN, the values gathered so far are still
                    // stored, and the method returns NoError.
                    if (error.IsNotOK())
                    {
                        DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { minimum_feature_node, feature_node }, APointObject,
                            error.Message, error.GUID, ATaskNode,
                            error.WorkpieceResult);
                        break;
                    }

                    // Clockwise counting stores the value at i; otherwise it goes to the second
                    // tooth index i1.
                    if (ANominals.TeethCountingDirection == RotationDirection.Clockwise)
                    {
                        i1 = i;
                    }

                    values[i1] = value;
                }
            }

            // Reordered with false as second argument, as in tooth thickness, then stored under
            // Wk.
            values = ANominals.DoShiftIndex(values, false, false).ToList();
            GalreriaWorkpiece.DoStoreResults(minimum_feature_node, values);

            // The range, max minus min, goes to Rw only when MinMaxIndex succeeds.
            if (CommonMath.MinMaxIndex(values, out int imin, out int imax))
            {
                feature_node.SetAttributeValue("value", values[imax] - values[imin]);
            }

            return WorkpieceResult.NoError;
        }

        #endregion
    }
}
