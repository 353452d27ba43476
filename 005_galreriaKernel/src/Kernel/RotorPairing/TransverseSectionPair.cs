/*
 * Pairs one transverse section of the main (male) rotor with one of the second (female) rotor and
 * computes synchronisation offsets and clearance features for them, writing every result into the
 * XML results node. The base class drives the stages in order: DoPrepareEvaluation reads and
 * checks the options, DoBasicEvaluation aligns both nominal profiles and fills per-position sync
 * offsets and tooth indices, and DoAdditionalEvaluations then runs the clearance tasks. The
 * clearance methods only read the arrays and offsets that DoBasicEvaluation leaves in the fields,
 * so they give NaN or empty results if that stage did not fill them. Positions where
 * synchronisation fails stay NaN and are ignored in the mean, max and min statistics.
 */
using System;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.RotorPairing
{
    public class TTransverseSectionPair : TCommonRootOperationItem
    {
        #region Section Variables

        /// <summary>
        /// Status flag tested on points returned by RotorPairingMath; when set, the point or
        /// synchronisation is treated as invalid, and the position is either skipped or the stage
        /// is aborted.
        /// </summary>
        const StatusMask InvalidNominalResult = (StatusMask)0x1000021u;

        /// <summary>
        /// Nominal profile of the main rotor, set from the operation, plus the measured deviations
        /// of the male section; the nominal-only copies made later carry the same nominals with
        /// null deviations.
        /// </summary>
        TRotorSectionDeviationShape Male;
        TRotorSectionDeviationShape Female;

        /// <summary>
        /// Per-position fit offsets of each rotor, one slot per tooth position up to
        /// TeethPositionsLimit; DoBasicEvaluation resets each slot to NaN and overwrites it only
        /// when the position could be synchronised.
        /// </summary>
        double[] MaleSyncOffset;
        double[] FemaleSyncOffset;
        /// <summary>
        /// Tooth indices paired at each position, produced by RotorPairingMath.PairingToothIndex
        /// from the position number and written as male_index and female_index attributes in every
        /// per-position result.
        /// </summary>
        int[] MaleToothPositions;
        int[] FemaleToothPositions;

        /// <summary>
        /// Fit offsets of position 0 computed on the nominal shapes only, used to calculate the
        /// reference_value of the clearance features.
        /// </summary>
        double MaleNominalOffset;
        double FemaleNominalOffset; // Hilfsvariablen für ooT-Berechnung, kann aber auch für add Feature verwendet werden

        /// <summary>
        /// Mean of the two sections' Z00 values, or NaN when either section was missing at
        /// construction; written as "z00" only when it is a number.
        /// </summary>
        public double Z00 { get; private set; }

        #endregion

        #region Option Properties

        /// <summary>
        ///   Specifies the plane of clearance:
        ///   normal: standard calculation at actual contact point, no deviations of section in z-direction 
        ///   (reference: actual contact normal plane (ctNormalPlane))
        ///   axial: as seen from z-axis of rotor (reference: plane through apex and actual contact normal (ctNormalPlane))
        ///   radial: radial direction of main rotor before synchronisation (reference: plane through apex and actual axis of dd rotors (axisOfDDRotors))
        /// </summary>
        public TDeviationDirection ClearanceDeviationDirection { get; private set; }

        /// <summary>
        ///   Specifies the mode of synchronisation:
        /// </summary>
        public RotorPairingSynchronisation SyncMode { get; private set; }

        /// <summary>
        ///   Specifies the main rotor rotation direction.
        /// </summary>
        public RotationDirection MainRotationDirection { get; private set; }

        /// <summary>
        /// Combined nominal offset: female offset scaled by SecondTeeth/MainTeeth plus male offset;
        /// for example 0.1 rad with 6 and 4 teeth gives 0.15, plus a male offset of -0.05 gives
        /// 0.1. Phi_delta and Fs subtract it from every position.
        /// </summary>
        public double NominalSyncDifference { get; internal set; }

        /// <summary>
        ///   False for tooth gap interpolation
        /// </summary>
        public bool CheckGaps { get; private set; }

        /// <summary>
        /// Flank of the male rotor used as the driving flank; Left for a clockwise main rotation in
        /// direct sync mode, Right for counterclockwise and in every other mode. The female side
        /// uses the negated value of this flank.
        /// </summary>
        public TRotorFlankDirection MaleCoast { get; private set; }

        #endregion

        #region Constructors...

        /// <summary>
        /// Records each section ID as a results attribute only if that section is given, so a
        /// missing section leaves the attribute absent and DoPrepareEvaluation later rejects the
        /// pair.
        /// </summary>
        public TTransverseSectionPair(CoOperationRotorPairingNX AOperationRotorSpMNX,
                                      int AGeneratedbyTaskID,
                                      TRotorTransverseSection AMaleTransverseSection,
                                      TRotorTransverseSection AFemaleTransverseSection)
          : base(AOperationRotorSpMNX, AGeneratedbyTaskID, "transverse_section_pair")
        {
            if (AMaleTransverseSection != null)
            {
                ResultsNode.SetAttributeValue("male", AMaleTransverseSection.ID);
            }
            if (AFemaleTransverseSection != null)
            {
                ResultsNode.SetAttributeValue("female", AFemaleTransverseSection.ID);
            }

            // Z00 needs both sections; with one missing it becomes NaN instead of half a value.
            Z00 = AMaleTransverseSection != null && AFemaleTransverseSection != null
                  ? (AMaleTransverseSection.Z00 + AFemaleTransverseSection.Z00) / 2
                  : double.NaN;
            // Stays NaN until DoBasicEvaluation has aligned both nominal profiles.
            NominalSyncDifference = double.NaN;

            // All four arrays share the operation's TeethPositionsLimit as length, so the index i
            // means the same tooth position in each of them.
            MaleSyncOffset = new double[AOperationRotorSpMNX.TeethPositionsLimit];
            FemaleSyncOffset = new double[AOperationRotorSpMNX.TeethPositionsLimit];
            MaleToothPositions = new int[AOperationRotorSpMNX.TeethPositionsLimit];
            FemaleToothPositions = new int[AOperationRotorSpMNX.TeethPositionsLimit];

            Male.Nominals = AOperationRotorSpMNX.MainNominals;
            // PrepareDeviations turns the measured section into the deviation list;
            // DoPrepareEvaluation requires at least two entries on each side.
            Male.Deviations = RotorPairingMath.PrepareDeviations(AMaleTransverseSection);
            Female.Nominals = AOperationRotorSpMNX.SecondNominals;
            Female.Deviations = RotorPairingMath.PrepareDeviations(AFemaleTransverseSection);
        }

        #endregion

        #region Section of TCommonTransverseSectionPair Methods...

        /// <summary>
        /// Reads the evaluation options for this pair and checks the input. Any failure returns an
        /// error result and writes error information into the results node, so the later stages do
        /// not run on bad setup.
        /// </summary>
        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult result;

            // The base preparation must succeed first; its result is passed on unchanged when it
            // fails.
            if ((result = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
            {
                return result;
            }

            // The evaluation definition is looked up by this results node's element name together
            // with Link.
            string nodeType = ResultsNode.GetNodeName();

            EvaluationNode = ParentOperation.DataStore
              .GetNode("operation_interface_format/evaluation")
              .GetEvaluationNode(nodeType, null, Link);

            if (EvaluationNode == null)
            {
                return ResultsNode.SetErrorInfo(ParentOperation.Logger,
                                                "invalid evaluation_option",
                                                "{537CB3A2-84BE-4BB2-B010-6A04529A2C30}", WorkpieceResult.InvalidEvaluationInformation);
            }


            // GetAttributeValue returns -1 when an ID attribute is missing, so a missing section
            // or a non-positive ID both fail here.
            if (ResultsNode.GetAttributeValue("female", -1) <= 0
                || ResultsNode.GetAttributeValue("male", -1) <= 0)
            {
                return ResultsNode.SetErrorInfo(ParentOperation.Logger,
                                                "invalid pair",
                                                "{126092C8-EADF-4D17-B747-63E361E969A2}", WorkpieceResult.InvalidEvaluationInformation);
            }

            // The evaluation must define a rid; it is copied onto the results node.
            int rid = EvaluationNode.GetAttributeValue("rid", -1);
            if (rid == -1)
            {
                return ResultsNode.SetErrorInfo(ParentOperation.Logger,
                                                "invalid pair",
                                                "{42D69625-54AF-46B7-A33F-582AF9FA1677}", WorkpieceResult.InvalidEvaluationInformation);
            }
            ResultsNode.SetAttributeValue("rid", rid);


            // The null-conditional chain gives null when the tasks node, the clearance task or the
            // synchronisation option is missing; SyncMode then keeps its default value.
            var syncNode = EvaluationNode.GetNode("tasks")?
              .GetNode("task[@type='calculate clearance']")?
              .GetOptionNode("synchronisation");

            if (syncNode != null)
            {
                // An unknown modus text falls back to Direct through TryConvertToRotorSync.
                SyncMode = syncNode
                  .GetParameter("modus", "direct")
                  .TryConvertToRotorSync(RotorPairingSynchronisation.Direct);
            }

            // The rotation direction is read only for direct synchronisation; with any other mode
            // or no sync node, MaleCoast is fixed to Right.
            if (syncNode != null
                && SyncMode == RotorPairingSynchronisation.Direct)
            {
                MainRotationDirection = syncNode
                  .GetParameter("main_rotor_rotation_direction", "clockwise")
                  .TryConvertToRotationDirection(RotationDirection.Clockwise);

                MaleCoast = MainRotationDirection == RotationDirection.Counterclockwise
                            ? TRotorFlankDirection.Right
                            : TRotorFlankDirection.Left;
            }
            else
            {
                MaleCoast = TRotorFlankDirection.Right;
            }

            // Gap interpolation on turns CheckGaps off; CheckGaps is passed as ACheckLocal to all
            // later distance and deviation calculations.
            CheckGaps = !EvaluationNode.GetNode("options")
              .GetOption("gap_interpolation", false);

            ClearanceDeviationDirection = EvaluationNode.GetNode("options")
              .GetOption("deviation_direction", "normal")
              .TryConvertToDeviationDirection();

            // Each rotor needs at least two deviation entries; fewer count as invalid measuring
            // data and stop the evaluation.
            if (Male.Deviations == null || Female.Deviations == null
                || Male.Deviations.Count < 2 || Female.Deviations.Count < 2)
            {
                return ResultsNode.SetErrorInfo(ParentOperation.Logger,
                                                "invalid measuring data",
                                                "{4DB5AEE5-A287-412D-A798-268A59648E20}", WorkpieceResult.EvaluationError);
            }



            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Aligns the nominal male and female profiles at their roll radii, derives
        /// NominalSyncDifference, then synchronises every tooth position and stores its offsets and
        /// tooth indices. It returns NoError even when some positions fail; only the count written
        /// to calculated_positions and a logged error show the gap.
        /// </summary>
        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            CoOperationRotorPairingNX op = ParentOperation;

            // Copies that carry only nominals, with null deviations, so distance calculations on
            // them use the ideal geometry.
            TRotorSectionDeviationShape maleNominal = new TRotorSectionDeviationShape(Male.Nominals, null);
            TRotorSectionDeviationShape femaleNominal = new TRotorSectionDeviationShape(Female.Nominals, null);

            if (!CommonMath.IsNaN(Z00))
            {
                ResultsNode.SetValue("z00", Z00);
            }

            // Start point on the female nominal at the second roll radius on the coast flank of
            // tooth 0, found through the spline parameter at that radius.
            TRotorPointResult fromP = new TRotorPointResult(new TMeasuringPoint(TVector3D.Zero, 0d, 0))
            {
                T = Female.Nominals.Shape.FindParameterAtRadius(op.SecondRollRadius, MaleCoast),
                V = 0d,
                ToothIndex = 0,
                FlankDirection = MaleCoast
            };

            TRotorFitResult female_fit1 = new TRotorFitResult(0d, 0d);
            // First pass with offset zero only serves to get the polar angle of this point;
            // failure means the nominal data are unusable.
            if (!RotorMath.CalculateSurfacepoint(Female.Nominals, Female.Nominals, ref fromP, female_fit1))
            {
                op.Logger.Error("Keine gültigen Nominaldaten{7182004C-A342-450C-8D12-58EB58F15E43}");
                return WorkpieceResult.GeneralError;
            }

            // Setting the offset to the negated polar angle and recomputing gives a fit in which
            // the offset cancels that angle, making it the female reference rotation.
            female_fit1.Offset = -fromP.NominalXYZ.PolarAngle;
            if (!RotorMath.CalculateSurfacepoint(Female.Nominals, Female.Nominals, ref fromP, female_fit1))
            {
                op.Logger.Error("Keine gültigen Nominaldaten{7182004C-A342-450C-8D12-58EB58F15E43}");
            }

            // Same two-pass alignment for the male nominal at the main roll radius.
            TRotorPointResult nominalKnot = new TRotorPointResult
            {
                T = Male.Nominals.Shape.FindParameterAtRadius(op.MainRollRadius, MaleCoast),
                V = 0d,
                ToothIndex = 0,
                FlankDirection = MaleCoast
            };

            TRotorFitResult male_fit1 = new TRotorFitResult(0d, 0d);
            if (!RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref nominalKnot, male_fit1))
            {
                op.Logger.Error("Keine gültigen Nominaldaten{7182004C-A342-450C-8D12-58EB58F15E43}");
                return WorkpieceResult.GeneralError;
            }
            male_fit1.Offset = -nominalKnot.NominalXYZ.PolarAngle;

            if (!RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref nominalKnot, male_fit1))
            {
                op.Logger.Error("Keine gültigen Nominaldaten{7182004C-A342-450C-8D12-58EB58F15E43}");
                return WorkpieceResult.InvalidEvaluationInformation;
            }

            // The male reference point has zero normal distance on its own nominal.
            nominalKnot.FN = 0d;

            // Symmetric mode synchronises on both flanks and uses the average, so the result is
            // not biased to the coast flank.
            if (SyncMode == RotorPairingSynchronisation.Symmetric)
            { // Synchronisation bestimmen
                // Synchronisation on the coast flank; an invalid result turns the offset into NaN,
                // which then passes through the average below.
                fromP = RotorPairingMath.CalculateNominalPointSynchronisation(Female.Nominals, op.AxisDistance,
                                                                              Female.Nominals.Zz / Male.Nominals.Zz,
                                                                              MaleCoast.AsDouble(), nominalKnot, ref female_fit1);

                if (fromP.Status.TestOneFlag(InvalidNominalResult))
                {
                    female_fit1.Offset = double.NaN;
                }

                // Keeps the coast-flank offset before female_fit1 is overwritten by the
                // opposite-flank synchronisation.
                double sign1 = female_fit1.Offset;

                // Moves the male point to the opposite flank at the same roll radius.
                nominalKnot.T = Male.Nominals.Shape.FindParameterAtRadius(op.MainRollRadius, MaleCoast.AsOpposite());
                nominalKnot.V = 0d;
                nominalKnot.ToothIndex = 0;
                nominalKnot.FlankDirection = MaleCoast.AsOpposite();

                if (!RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref nominalKnot, male_fit1))
                {
                    op.Logger.Error("Keine gültigen Nominaldaten{7182004C-A342-450C-8D12-58EB58F15E43}");
                    return WorkpieceResult.InvalidEvaluationInformation;
                }

                // Checks that the female, at the coast-flank offset, has non-negative clearance to
                // the opposite male flank; NaN or a negative FN means the rotors overlap and
                // symmetric sync is rejected.
                fromP = RotorPairingMath.OppositeNominalPoint(Female.Nominals, nominalKnot, op.AxisDistance,
                                                              Female.Nominals.Zz / Male.Nominals.Zz, female_fit1,
                                                              -nominalKnot.NominalXYZ.PolarAngle, true);

                if (CommonMath.IsNaN(fromP.FN) || fromP.FN < 0d)
                {
                    op.Logger.Error("Keine symmetrische Synchronisierung möglich{0A25BB75-8EE3-47C0-A691-75831D84479D}");
                    return WorkpieceResult.InvalidEvaluationInformation;
                }


                // Synchronisation on the opposite flank, using the negated flank sign.
                fromP = RotorPairingMath.CalculateNominalPointSynchronisation(Female.Nominals, op.AxisDistance,
                                                                              Female.Nominals.Zz / Male.Nominals.Zz,
                                                                              -MaleCoast.AsDouble(), nominalKnot, ref female_fit1);
                if (fromP.Status.TestOneFlag(InvalidNominalResult))
                {
                    op.Logger.Error("Keine symmetrische Synchronisierung möglich{0A25BB75-8EE3-47C0-A691-75831D84479D}");
                    return WorkpieceResult.InvalidEvaluationInformation;
                }

                // Average of both flank offsets; for example 0.02 and 0.04 give 0.03.
                female_fit1.Offset = 0.5 * (sign1 + female_fit1.Offset);
            }

            // Computed from the two aligned offsets before the per-position loop changes any of
            // them.
            NominalSyncDifference = female_fit1.Offset * op.SecondTeeth / op.MainTeeth + male_fit1.Offset;
            // Reference tooth indices for position 0: female counted with the negated flank sign,
            // male with the flank sign.
            fromP.ToothIndex = RotorPairingMath.PairingToothIndex(Female.Nominals.TeethCountingDirection,
                                                                  -MaleCoast.AsDouble(), 0, op.SecondTeeth);
            int indexMaleE = RotorPairingMath.PairingToothIndex(Male.Nominals.TeethCountingDirection,
                                                                MaleCoast.AsDouble(), 0, op.MainTeeth);

            // Offsets of position 0 derived from the aligned fits by CalculateFitPosition.
            TRotorFitResult fitE0 = RotorPairingMath.CalculateFitPosition(female_fit1, 0, op.SecondTeeth,
                                                                          -MaleCoast.AsDouble());
            TRotorFitResult fitEm0 = RotorPairingMath.CalculateFitPosition(male_fit1, 0, op.MainTeeth,
                                                                           MaleCoast.AsDouble());
            // In non-symmetric modes position 0 is synchronised again on the nominal-only shapes;
            // the offsets refined through the ref arguments become MaleNominalOffset and
            // FemaleNominalOffset.
            if (SyncMode != RotorPairingSynchronisation.Symmetric)
            { // note: Tooth 0 asym: evaluate but do not use

                var found = RotorPairingMath.CalculateToothPairSynchronisation(SyncMode, maleNominal, femaleNominal,
                                                                               op.AxisDistance,
                                                                               fromP, fromP.ToothIndex, indexMaleE,
                                                                               ref fitEm0, ref fitE0, CheckGaps);

                // An invalid synchronisation at position 0 aborts the whole basic evaluation,
                // unlike later positions which are only skipped.
                if (found.Status.TestOneFlag(InvalidNominalResult))
                {
                    return WorkpieceResult.InvalidEvaluationInformation;
                }

                if (SyncMode == RotorPairingSynchronisation.Symmetric
                    || SyncMode == RotorPairingSynchronisation.FreeSymmetric)
                {
                    // In the symmetric modes a negative normal distance means the rotors overlap,
                    // which is reported as a general error.
                    if (found.FN < 0d)
                    {
                        op.Logger.Error("Synchronisation - male and female rotors do not fit {C6EC4A0A-4F85-4D7E-85AC-5EACD0C9080D}");
                        return WorkpieceResult.GeneralError;
                    }
                }
            }

            MaleNominalOffset = fitEm0.Offset;
            FemaleNominalOffset = fitE0.Offset;

            // For each position the tooth indices and starting offsets are derived from the
            // aligned fits; non-symmetric modes then refine them against the measured shapes.
            for (int i = 0; i < op.TeethPositionsLimit; i++)
            {
                fromP.ToothIndex = RotorPairingMath.PairingToothIndex(Female.Nominals.TeethCountingDirection,
                                                                      -MaleCoast.AsDouble(), i, op.SecondTeeth);
                indexMaleE = RotorPairingMath.PairingToothIndex(Male.Nominals.TeethCountingDirection,
                                                                MaleCoast.AsDouble(), i, op.MainTeeth);

                fitE0 = RotorPairingMath.CalculateFitPosition(female_fit1, i, op.SecondTeeth,
                                                              -MaleCoast.AsDouble());
                fitEm0 = RotorPairingMath.CalculateFitPosition(male_fit1, i, op.MainTeeth, MaleCoast.AsDouble());

                // Reset to NaN first, so a position skipped by continue stays marked as not
                // calculated.
                MaleSyncOffset[i] = double.NaN;
                FemaleSyncOffset[i] = double.NaN;
                FemaleToothPositions[i] = fromP.ToothIndex;
                MaleToothPositions[i] = indexMaleE;


                if (SyncMode != RotorPairingSynchronisation.Symmetric)
                {
                    // Unlike position 0 above, the measured shapes with deviations are passed
                    // here.
                    var found = RotorPairingMath.CalculateToothPairSynchronisation(SyncMode, Male, Female,
                                                                                   op.AxisDistance,
                                                                                   fromP, fromP.ToothIndex, indexMaleE,
                                                                                   ref fitEm0, ref fitE0, CheckGaps);

                    if (found.Status.TestOneFlag(InvalidNominalResult))
                    {
                        // Leaves the offsets of this position NaN; the tooth indices already
                        // stored are kept.
                        continue;
                    }

                    if (SyncMode == RotorPairingSynchronisation.Symmetric
                        || SyncMode == RotorPairingSynchronisation.FreeSymmetric)
                    {
                        if (found.FN < 0d)
                        {
                            op.Logger.Error("Synchronisation - male and female rotors do not fit {C6EC4A0A-4F85-4D7E-85AC-5EACD0C9080D}");
                            return WorkpieceResult.GeneralError;
                        }
                    }
                }
                // In Symmetric mode these are the unrefined CalculateFitPosition offsets.
                MaleSyncOffset[i] = fitEm0.Offset;
                FemaleSyncOffset[i] = fitE0.Offset;
            }

            ParentOperation.Logger.Info($"Basic evaluation of {ResultsNode.nodeName} ID: {ID} successful!");

            ResultsNode.SetValue("NominalSyncDifference", NominalSyncDifference);
            // A position counts as calculated only when both male and female offsets are numbers;
            // the lower of the two counts is reported.
            int count = Math.Min(MaleSyncOffset.Count(value => !CommonMath.IsNaN(value)),
                                 FemaleSyncOffset.Count(value => !CommonMath.IsNaN(value)));
            ResultsNode.SetValue("calculated_positions", count);

            // Missing positions are logged as an error, but the stage still returns NoError.
            if (count < op.TeethPositionsLimit)
            {
                ParentOperation.Logger.Error($"Basic evaluation of {ResultsNode.nodeName} ID: {ID} "
                                             + $"only {count} Positions of {op.TeethPositionsLimit} calculated! "
                                             + $"{{EDA513B7-8BD2-4FCA-A045-AE0DF9E88B10}}");
            }


            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Runs every enabled clearance task and then every enabled base clearance task against the
        /// offsets from DoBasicEvaluation; the results of the individual calls are not checked.
        /// </summary>
        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            foreach (var calculateClearanceNode in EvaluationNode.GetNodes("tasks/task[@type='calculate clearance']").WhereIsEnabled())
            {
                DoCalculateClearanceFeatures(calculateClearanceNode, CheckGaps);
            }

            foreach (var calculateBaseClearanceNode in EvaluationNode.GetNodes("tasks/task[@type='calculate base_clearance']").WhereIsEnabled())
            {
                DoCalculateBaseClearanceFeatures(calculateBaseClearanceNode, CheckGaps);
            }


            return WorkpieceResult.NoError;
        }

        #endregion

        #region Section of TCommonTransverseSectionPair Methods...

        /// <summary>
        /// Writes the TS and TN features from base clearances at the main roll radius. TN per
        /// position is the sum of the normal distances of the coast flank and the opposite flank to
        /// the female; TS per position is AxisDistance minus the minimum axial distance on the
        /// right flank. The reference values use the nominal shapes with position-0 nominal
        /// offsets, while the per-position values use measured shapes and sync offsets.
        /// </summary>
        WorkpieceResult DoCalculateBaseClearanceFeatures(MSXML2.IXMLDOMNode ATask, bool ACheckLocal = true)
        {
            CoOperationRotorPairingNX op = ParentOperation;

            IXMLDOMNode trueNode = ATask.CreateResultFeatureNode(ResultsNode, ATask.GetFeatureNode("TS"));
            IXMLDOMNode falseNode = ATask.CreateResultFeatureNode(ResultsNode, ATask.GetFeatureNode("TN"));

            // Start as NaN, so positions whose calculation fails, or whose sync offsets are NaN,
            // are left out of mean, max and min.
            double[] trueValues = Enumerable.Repeat(double.NaN, op.TeethPositionsLimit).ToArray();
            double[] falseValues = Enumerable.Repeat(double.NaN, op.TeethPositionsLimit).ToArray();

            double trueRef = double.NaN;
            double falseRef = double.NaN;

            TRotorSectionDeviationShape maleNominal = new TRotorSectionDeviationShape(Male.Nominals, null);
            TRotorSectionDeviationShape femaleNominal = new TRotorSectionDeviationShape(Female.Nominals, null);

            // When the task defines neither feature, nothing is calculated and NoError is returned
            // at once.
            if (trueNode != null || falseNode != null)
            {

                TRotorPointResult fromP = new TRotorPointResult(new TMeasuringPoint(TVector3D.Zero, 0d, 0))
                {
                    T = Male.Nominals.Shape.FindParameterAtRadius(op.MainRollRadius, MaleCoast),
                    V = 0d,
                    ToothIndex = MaleToothPositions[0]
                };

                TRotorFitResult femaleEvalFit1 = new TRotorFitResult(FemaleNominalOffset, 0d);
                TRotorFitResult maleEvalFit1 = new TRotorFitResult(MaleNominalOffset, 0d);

                // The male nominal point uses the position-0 nominal offset; MapDeviation on the
                // nominal-only copy then gives the distance calculation its input.
                RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref fromP, maleEvalFit1);
                fromP = RotorPairingMath.MapDeviation(maleNominal, fromP, ACheckLocal);

                TRotorPointResult pAsc = RotorPairingMath.MinimumDistance(femaleNominal, fromP,
                                                                          op.AxisDistance,
                                                                          Female.Nominals.Zz / Male.Nominals.Zz,
                                                                          femaleEvalFit1, 0.05, ACheckLocal);
                // The opposite flank and the axial distance are calculated only if the coast-flank
                // distance is valid; otherwise both references stay NaN.
                if (!pAsc.Status.TestOneFlag(InvalidNominalResult))
                {
                    // Same roll radius, but on the flank opposite to MaleCoast.
                    TRotorPointResult pDesc = new TRotorPointResult(new TMeasuringPoint(TVector3D.NaN, 0d, 0))
                    {
                        T = Male.Nominals.Shape.FindParameterAtRadius(op.MainRollRadius,
                                                                      MaleCoast == TRotorFlankDirection.Right
                                                                        ? TRotorFlankDirection.Left
                                                                        : TRotorFlankDirection.Right),
                        V = 0d,
                        ToothIndex = MaleToothPositions[0]
                    };

                    RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref pDesc, maleEvalFit1);
                    pDesc = RotorPairingMath.MapDeviation(maleNominal, pDesc, ACheckLocal);
                    pDesc = RotorPairingMath.MinimumDistance(femaleNominal, pDesc,
                                                             op.AxisDistance,
                                                             Female.Nominals.Zz / Male.Nominals.Zz, femaleEvalFit1,
                                                             0.05, ACheckLocal);

                    falseRef = pAsc.FN + pDesc.FN;

                    if (trueNode != null)
                    {
                        // The axial distance is evaluated on the right flank, regardless of
                        // MaleCoast.
                        var distM0 = RotorPairingMath.CalculateMinimumAxialDistance(maleNominal, femaleNominal, op.AxisDistance,
                                                                                    TRotorFlankDirection.Right,
                                                                                    MaleToothPositions[0],
                                                                                    FemaleToothPositions[0],
                                                                                    maleEvalFit1, femaleEvalFit1, ACheckLocal);

                        trueRef = op.AxisDistance - distM0;
                    }
                }


                // Per-position values: same calculation as the reference, but with measured
                // deviations (Male, Female), the offsets of position i and the tooth pair stored
                // for i.
                for (int i = 0; i < op.TeethPositionsLimit; i++)
                {
                    fromP = new TRotorPointResult(new TMeasuringPoint(TVector3D.Zero, 0d, 0))
                    {
                        T = Male.Nominals.Shape.FindParameterAtRadius(op.MainRollRadius, MaleCoast),
                        V = 0d,
                        ToothIndex = MaleToothPositions[i]
                    };

                    femaleEvalFit1 = new TRotorFitResult(FemaleSyncOffset[i], 0d);
                    maleEvalFit1 = new TRotorFitResult(MaleSyncOffset[i], 0d);

                    RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref fromP, maleEvalFit1);
                    fromP = RotorPairingMath.MapDeviation(Male, fromP, ACheckLocal);

                    pAsc = RotorPairingMath.MinimumDistance(Female, fromP,
                                                            op.AxisDistance,
                                                            Female.Nominals.Zz / Male.Nominals.Zz,
                                                            femaleEvalFit1, 0.05, ACheckLocal);
                    if (!pAsc.Status.TestOneFlag(InvalidNominalResult))
                    {
                        TRotorPointResult pDesc = new TRotorPointResult(new TMeasuringPoint(TVector3D.NaN, 0d, 0))
                        {
                            T = Male.Nominals.Shape.FindParameterAtRadius(op.MainRollRadius,
                                                                          MaleCoast == TRotorFlankDirection.Right
                                                                            ? TRotorFlankDirection.Left
                                                                            : TRotorFlankDirection.Right),
                            V = 0d,
                            ToothIndex = MaleToothPositions[i]
                        };

                        RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref pDesc, maleEvalFit1);
                        pDesc = RotorPairingMath.MapDeviation(Male, pDesc, ACheckLocal);
                        pDesc = RotorPairingMath.MinimumDistance(Female, pDesc,
                                                                 op.AxisDistance,
                                                                 Female.Nominals.Zz / Male.Nominals.Zz, femaleEvalFit1,
                                                                 0.05, ACheckLocal);

                        falseValues[i] = pAsc.FN + pDesc.FN;

                        if (trueNode != null)
                        {
                            var distM0 = RotorPairingMath.CalculateMinimumAxialDistance(Male, Female, op.AxisDistance,
                                                                                        TRotorFlankDirection.Right,
                                                                                        MaleToothPositions[i],
                                                                                        FemaleToothPositions[i],
                                                                                        maleEvalFit1, femaleEvalFit1, ACheckLocal);

                            trueValues[i] = op.AxisDistance - distM0;
                        }
                    }
                }
            }
            else
            {
                return WorkpieceResult.NoError;
            }

            if (trueNode != null)
            {
                // If every value is NaN the mean is not finite and no values node is written.
                double trueMean = trueValues.MeanIgnoreNaN();
                if (!trueMean.IsInfinityOrNaN())
                {
                    var valuesNode = trueNode.GetNodeExt("values", true);

                    if (!CommonMath.IsNaN(trueRef))
                    {
                        valuesNode.SetAttributeValue("reference_value", trueRef);
                    }

                    // Summary values are written first, then one value per position carrying its
                    // index and tooth pair.
                    valuesNode.AddElement("value").SetValue(trueMean).SetAttributeValue("characteristic", "mean");
                    double trueMax = trueValues.MaxIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(trueMax).SetAttributeValue("characteristic", "maximum");
                    double trueMin = trueValues.MinIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(trueMin).SetAttributeValue("characteristic", "minimum");
                    for (int j = 0; j < op.TeethPositionsLimit; j++)
                    {
                        var node = valuesNode.AddElement("value");
                        node.SetValue(trueValues[j]).SetAttributeValue("index", j);
                        // NaN never compares equal, so NaN positions get no characteristic; if all
                        // values are equal, minimum is written last and replaces maximum.
                        if (trueValues[j] == trueMax)
                        {
                            node.SetAttributeValue("characteristic", "maximum");
                        }
                        if (trueValues[j] == trueMin)
                        {
                            node.SetAttributeValue("characteristic", "minimum");
                        }
                        node.SetAttributeValue("male_index", MaleToothPositions[j])
                          .SetAttributeValue("female_index", FemaleToothPositions[j]);
                    }
                }
            }

            if (falseNode != null)
            {
                // TN output follows the same rules as TS above, using falseValues and falseRef.
                double falseMean = falseValues.MeanIgnoreNaN();
                if (!falseMean.IsInfinityOrNaN())
                {
                    var valuesNode = falseNode.GetNodeExt("values", true);

                    if (!CommonMath.IsNaN(falseRef))
                    {
                        valuesNode.SetAttributeValue("reference_value", falseRef);
                    }

                    valuesNode.AddElement("value").SetValue(falseMean).SetAttributeValue("characteristic", "mean");
                    double falseMax = falseValues.MaxIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(falseMax).SetAttributeValue("characteristic", "maximum");
                    double falseMin = falseValues.MinIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(falseMin).SetAttributeValue("characteristic", "minimum");
                    for (int j = 0; j < op.TeethPositionsLimit; j++)
                    {
                        var node = valuesNode.AddElement("value");
                        node.SetValue(falseValues[j]).SetAttributeValue("index", j);
                        if (falseValues[j] == falseMax)
                        {
                            node.SetAttributeValue("characteristic", "maximum");
                        }
                        if (falseValues[j] == falseMin)
                        {
                            node.SetAttributeValue("characteristic", "minimum");
                        }
                        node.SetAttributeValue("male_index", MaleToothPositions[j])
                          .SetAttributeValue("female_index", FemaleToothPositions[j]);
                    }
                }
            }



            return WorkpieceResult.NoError;
        }


        /// <summary>
        /// Writes the clearance results of one task. In non-symmetric modes it first writes
        /// phi_delta (per-position sync deviation in angle) and Fs (the same deviation as distance
        /// on the main roll circle, with an out-of-tolerance flag). It then calculates, for each
        /// clearance feature, the minimum distance to the female at the male nominal point carrying
        /// that feature's mark, for every tooth position.
        /// </summary>
        WorkpieceResult DoCalculateClearanceFeatures(MSXML2.IXMLDOMNode ATask, bool ACheckLocal = true)
        {
            CoOperationRotorPairingNX op = ParentOperation;

            TRotorSectionDeviationShape maleNominal = new TRotorSectionDeviationShape(Male.Nominals, null);
            TRotorSectionDeviationShape femaleNominal = new TRotorSectionDeviationShape(Female.Nominals, null);

            // Phi_delta and Fs use the per-position sync offsets, which in Symmetric mode are not
            // refined by synchronisation, so both are skipped in that mode.
            if (SyncMode != RotorPairingSynchronisation.Symmetric)
            {
                IXMLDOMNode phiDeltaNode = ATask.CreateResultFeatureNode(ResultsNode, ATask.GetFeatureNode("phi_delta"));
                if (phiDeltaNode != null)
                {
                    var valuesNode = phiDeltaNode.GetNodeExt("values", true);

                    double[] phiDelta = new double[op.TeethPositionsLimit];

                    for (int j = 0; j < op.TeethPositionsLimit; j++)
                    {
                        // Per-position sync deviation: male offset minus NominalSyncDifference
                        // plus the female offset scaled by SecondTeeth/MainTeeth, normalised by
                        // Normalize2FirstValue with the main tooth pitch 2π/MainTeeth as period,
                        // for example π/2 for four main teeth.
                        phiDelta[j] = (MaleSyncOffset[j]
                                       - NominalSyncDifference
                                       + FemaleSyncOffset[j] * op.SecondTeeth / op.MainTeeth
                          ).Normalize2FirstValue(2d * Math.PI / op.MainTeeth);
                        var node = valuesNode.AddElement("value");
                        node.SetValue(phiDelta[j])
                          .SetAttributeValue("index", j)
                          .SetAttributeValue("male_index", MaleToothPositions[j])
                          .SetAttributeValue("female_index", FemaleToothPositions[j]);
                    }

                    double phiDeltaMean = phiDelta.MeanIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(phiDeltaMean).SetAttributeValue("characteristic", "mean");
                    double phiDeltaMax = phiDelta.MaxIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(phiDeltaMax).SetAttributeValue("characteristic", "maximum");
                    double phiDeltaMin = phiDelta.MinIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(phiDeltaMin).SetAttributeValue("characteristic", "minimum");

                    // The rotation label follows MaleCoast: Right is written as clockwise, Left as
                    // counterclockwise.
                    phiDeltaNode.SetAttributeValue("male_rotation", MaleCoast == TRotorFlankDirection.Right ? "clockwise" : "counterclockwise");
                    // The feature value is the spread max minus min of the phi_delta values.
                    phiDeltaNode.SetAttributeValue("value", phiDeltaMax - phiDeltaMin, false);
                }


                // outside of tolerance test:
                IXMLDOMNode fsNode = ATask.CreateResultFeatureNode(ResultsNode, ATask.GetFeatureNode("Fs"));
                // Fs converts the same angular deviation into an arc length relative to position 0
                // and compares its spread with the plain tolerance when one is given.
                if (fsNode != null)
                {
                    IXMLDOMNode toleranceNode = ATask.GetFeatureNode("Fs").GetNode("tolerance");
                    double tol = double.NaN;
                    if (toleranceNode != null)
                    {
                        // Without a tolerance node or plain attribute, tol stays NaN and no ooT
                        // check is done.
                        tol = toleranceNode.GetAttributeValue("plain", double.NaN);
                    }

                    var valuesNode = fsNode.GetNodeExt("values", true);

                    double[] distValues = new double[op.TeethPositionsLimit];
                    double minimum = 0;
                    for (int i = 0; i < op.TeethPositionsLimit; i++)
                    {
                        double synOffset = (MaleSyncOffset[i]
                                            - NominalSyncDifference
                                            + FemaleSyncOffset[i] * op.SecondTeeth / op.MainTeeth)
                          .Normalize2FirstValue(2d * Math.PI / op.MainTeeth);
                        // Position 0 is the zero reference; if its offset is NaN, every distance
                        // becomes NaN.
                        if (i == 0)
                        {
                            minimum = synOffset;
                        }

                        var node = valuesNode.AddElement("value");
                        // Angle difference times main roll radius, scaled by the teeth counting
                        // direction; for example 0.002 rad minus 0.0005 rad at radius 50 gives
                        // 0.075 before the direction factor.
                        distValues[i] = (synOffset - minimum) * op.MainRollRadius * Male.Nominals.TeethCountingDirection.AsDouble();
                        node.SetValue(distValues[i])
                          .SetAttributeValue("index", i)
                          .SetAttributeValue("male_index", MaleToothPositions[i])
                          .SetAttributeValue("female_index", FemaleToothPositions[i]);
                    }

                    double distMean = distValues.MeanIgnoreNaN();
                    valuesNode.AddElement("value").SetValue(distMean).SetAttributeValue("characteristic", "mean");
                    int min, max;
                    // MinMaxIndex gives array positions; since the per-position value nodes are
                    // added before the mean node, index i in vals is the node of position i.
                    distValues.MinMaxIndex(out min, out max);
                    var vals = valuesNode.selectNodes("value");
                    vals[min].SetAttributeValue("characteristic", "minimum");
                    vals[max].SetAttributeValue("characteristic", "maximum");
                    // The Fs value is the spread of the distances, compared with tol only when tol
                    // is finite.
                    double val = distValues.MaxIgnoreNaN() - distValues.MinIgnoreNaN();

                    fsNode.SetAttributeValue("value", val, false);

                    if (tol.IsDoubleFinite() && val > tol)
                    {
                        fsNode.SetAttributeValue("ooT", "yes");
                    }
                }
            }


            // calculate clearance values for all features of this task, i.e.
            // features marked with type clearance (added to the task during parsing of the
            // evaluation file)
            foreach (IXMLDOMNode node in ATask.GetNodes("feature[@type='clearance']"))
            {
                // A clearance feature refers to a male nominal point through its mark; with no
                // matching point, only a warning is logged and no result node is created.
                string mark = node.GetOption("mark", "");
                var p = Male.Nominals.Shape.Points.Find(pt => pt.Mark == mark);
                if (p == null)
                {
                    op.Logger.Warn("mark: '" + mark + "' of clearance feature not found in male nominal points! {BBE1CB49-8DBB-47F7-B45B-CE3802A1CFB5}");
                    continue;
                }

                IXMLDOMNode resultNode = ATask.CreateResultFeatureNode(ResultsNode, node);

                // Point on the male nominal at the marked spline parameter, first on tooth 0 of
                // the pairing.
                TRotorPointResult fromP = new TRotorPointResult(new TMeasuringPoint(TVector3D.NaN, 0d, 0))
                {
                    T = p.SplineParameter,
                    V = 0d,
                    ToothIndex = MaleToothPositions[0]
                };

                double clearanceValue = double.NaN;
                // The reference and all per-position values are calculated only when both nominal
                // offsets exist; otherwise the result node stays without values.
                if (!CommonMath.IsNaN(MaleNominalOffset)
                    && !CommonMath.IsNaN(FemaleNominalOffset))
                {
                    TRotorFitResult femaleEvalFit1 = new TRotorFitResult(FemaleNominalOffset, 0d);
                    TRotorFitResult maleEvalFit1 = new TRotorFitResult(MaleNominalOffset, 0d);

                    RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref fromP, maleEvalFit1);
                    fromP = RotorPairingMath.MapDeviation(maleNominal, fromP, ACheckLocal);
                    TRotorPointResult result = RotorPairingMath.MinimumDistance(femaleNominal, fromP,
                                                                                op.AxisDistance,
                                                                                Female.Nominals.Zz / Male.Nominals.Zz,
                                                                                femaleEvalFit1, 0.05, ACheckLocal);

                    // Axial divides the normal distance by the Z component of NominalUVW,
                    // Transverse by its radius, and every other direction uses the normal distance
                    // unchanged.
                    switch (ClearanceDeviationDirection)
                    {
                        case TDeviationDirection.Axial:
                            clearanceValue = result.FN / result.NominalUVW.Z;
                            break;
                        case TDeviationDirection.Transverse:
                            clearanceValue = result.FN / result.NominalUVW.Radius;
                            break;
                        default:
                            clearanceValue = result.FN;
                            break;
                    }
                    // Tooth positions for miniumum distance of main and second
                    // via syncValue... can only differ WRT reference tooth
                    double[] clearanceValues = new double[op.TeethPositionsLimit];
                    // Female tooth indices reported per position come from the distance result,
                    // not from FemaleToothPositions; skipped positions keep 0.
                    int[] toothPositions = new int[op.TeethPositionsLimit];


                    for (int i = 0; i < op.TeethPositionsLimit; i++)
                    {
                        clearanceValues[i] = double.NaN;
                        // The same point object is reused for every position; V and tooth index
                        // are reset before the surface point is computed again.
                        fromP.V = 0d;
                        fromP.ToothIndex = MaleToothPositions[i];

                        // Positions without sync offsets stay NaN and are left out of the
                        // statistics.
                        if (!CommonMath.IsNaN(MaleSyncOffset[i]) && !CommonMath.IsNaN(FemaleSyncOffset[i]))
                        {
                            femaleEvalFit1 = new TRotorFitResult(FemaleSyncOffset[i], 0d);
                            maleEvalFit1 = new TRotorFitResult(MaleSyncOffset[i], 0d);

                            RotorMath.CalculateSurfacepoint(Male.Nominals, Male.Nominals, ref fromP, maleEvalFit1);
                            // Local nominal correction
                            fromP = RotorPairingMath.MapDeviation(Male, fromP, ACheckLocal);
                            // A NaN distance after MapDeviation means the point could not be
                            // mapped on the measured male shape, so the position is skipped.
                            if (CommonMath.IsNaN(fromP.FN))
                            {
                                continue;
                            }

                            result = RotorPairingMath.MinimumDistance(Female, fromP,
                                                                      op.AxisDistance,
                                                                      Female.Nominals.Zz / Male.Nominals.Zz,
                                                                      femaleEvalFit1, 0.05, ACheckLocal);
                            // An invalid minimum distance leaves this position NaN.
                            if (result.Status.TestOneFlag(InvalidNominalResult))
                            {
                                continue;
                            }

                            switch (ClearanceDeviationDirection)
                            {
                                case TDeviationDirection.Axial:
                                    clearanceValues[i] = result.FN / result.NominalUVW.Z;
                                    break;
                                case TDeviationDirection.Transverse:
                                    clearanceValues[i] = result.FN / result.NominalUVW.Radius;
                                    break;
                                default:
                                    clearanceValues[i] = result.FN;
                                    break;
                            }
                            toothPositions[i] = result.ToothIndex;
                        }
                    }

                    double clearingValuesMean = clearanceValues.MeanIgnoreNaN();
                    // If no position gave a value, the mean is not finite and nothing is written
                    // for this feature.
                    if (!clearingValuesMean.IsInfinityOrNaN())
                    {
                        IXMLDOMNode valuesNode = resultNode.GetNodeExt("values", true);

                        if (!CommonMath.IsNaN(clearanceValue))
                        {
                            valuesNode.SetAttributeValue("reference_value", clearanceValue);
                        }

                        valuesNode.AddElement("value").SetValue(clearingValuesMean).SetAttributeValue("characteristic", "mean");
                        double clearingValuesMax = clearanceValues.MaxIgnoreNaN();
                        valuesNode.AddElement("value").SetValue(clearingValuesMax).SetAttributeValue("characteristic", "maximum");
                        double clearingValuesMin = clearanceValues.MinIgnoreNaN();
                        valuesNode.AddElement("value").SetValue(clearingValuesMin).SetAttributeValue("characteristic", "minimum");
                        for (int j = 0; j < op.TeethPositionsLimit; j++)
                        {
                            var valueNode = valuesNode.AddElement("value");
                            valueNode.SetValue(clearanceValues[j]).SetAttributeValue("index", j);
                            // Marking follows the same rules as the base clearance output: NaN
                            // values get no characteristic, and with all values equal, minimum
                            // replaces maximum.
                            if (clearanceValues[j] == clearingValuesMax)
                            {
                                valueNode.SetAttributeValue("characteristic", "maximum");
                            }

                            if (clearanceValues[j] == clearingValuesMin)
                            {
                                valueNode.SetAttributeValue("characteristic", "minimum");
                            }

                            valueNode.SetAttributeValue("male_index", MaleToothPositions[j])
                              .SetAttributeValue("female_index", toothPositions[j]);
                        }
                    }
                }
            }


            return WorkpieceResult.NoError;
        }
        #endregion
    }
}
