/*
 * Defines the COM-visible bevel workpiece, which creates its measurement objects by name, builds
 * left/right and tip/root pairs from them and evaluates everything in stages. DoGenerateObject
 * maps an object name to a bevel object type, while AddPair and the task-driven DoTaskMake*Pairs
 * methods both go through the same private DoCreate*Pair factories. DoEvaluateAllPointObjects sets
 * the order: index evaluation, then single objects, then MakePairingObjects, then the pairs,
 * stopping at the first result that is not OK. Demo detection compares the rounded Nominals.Zz
 * with a fixed list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [AutomationProxy(true)]
    [Guid("4BE70C2A-1F61-4F07-800B-CB44A919F564")]
    public partial class CoBevelNX : Common.TRootWorkpiece<Bevel.TBevelNominals>
    {
        /// <summary>
        /// Values that DoIsThisDemoData compares against Nominals.Zz after CommonMath.RoundUp; a
        /// match marks the data as demo data.
        /// </summary>
        private readonly int[] DemoBevels;

        /// <summary>
        /// Passes "bevel" to the base class and creates a new TBevelNominals, which the generated
        /// objects and the pitch pair receive through Nominals.
        /// </summary>
        public CoBevelNX() : base("bevel")
        {
            DemoBevels = new int[] { 11, 16, 20, 24, 45, 85, 92, 181 };
            Nominals = new TBevelNominals();
        }

        protected override TCommonRootObject DoGenerateObject(string AName)
        {

            // Matching is case-insensitive through ToLower, and each created object gets the
            // lowercase literal as its name; any other name returns null.
            switch (AName.ToLower())
            {
                case "grid_flank":
                    return new TBevelGridFlank(this, ObjectManager, Nominals, "grid_flank");
                case "flank":
                    return new TBevelFlankTopography(this, ObjectManager, Nominals, "flank");
                case "pitch":
                    return new TBevelPitch(this, ObjectManager, Nominals, "pitch");
                case "feed_in":
                    return new Common.TCommonFeedInObject<TBevelNominals>(this, ObjectManager, Nominals, "feed_in");
            }
            return null;
        }

        public override IObjectNX AddPair(string AName, IObjectNX AObjectA, IObjectNX AObjectB)
        {
            // Builds one pair from two existing objects; each case checks the runtime types and
            // that the two sides differ, and otherwise breaks to the "invalid source objects"
            // error below. An unknown pair name logs a separate error and returns null at once.
            switch (AName.ToLowerInvariant())
            {
                case "circle_pair":
                    if (AObjectA is Common.TCommonCircle CircleObjectA &&
                        AObjectB is Common.TCommonCircle CircleObjectB &&
                        CircleObjectA.CirclePosition != CircleObjectB.CirclePosition &&
                        CircleObjectA.CirclePosition != TCircleLocation.None &&
                        CircleObjectB.CirclePosition != TCircleLocation.None)
                    {
                        // If A is at Tip, A becomes the tip and B the root; otherwise B is taken
                        // as the tip and A as the root. Example: A at Root and B at Tip gives ctip
                        // = B, croot = A.
                        var ctip = CircleObjectA.CirclePosition == TCircleLocation.Tip ? CircleObjectA : CircleObjectB;
                        var croot = CircleObjectA.CirclePosition != TCircleLocation.Tip ? CircleObjectA:  CircleObjectB;
                        // Root is passed before tip, the reverse of the selection order above.
                        return DoCreateCirclePair(croot, ctip, AGeneratedbyTaskID: -1);
                    }
                    break;
                case "pitch_pair":
                    if (AObjectA is TBevelPitch PitchObjectA &&
                        AObjectB is TBevelPitch PitchObjectB &&
                        PitchObjectA.FlankDirection != PitchObjectB.FlankDirection)
                    {
                        // Left is A when A points left, else B; right is B when B points right,
                        // else A. Example: A right and B left gives left = B, right = A.
                        TBevelPitch PitchObjectLeft = PitchObjectA.FlankDirection == TFlankDirection.Left ? PitchObjectA : PitchObjectB;
                        TBevelPitch PitchObjectRight = PitchObjectB.FlankDirection == TFlankDirection.Right ? PitchObjectB : PitchObjectA;
                        return DoCreatePitchPair(PitchObjectLeft, PitchObjectRight, AGeneratedbyTaskID: -1);
                    }
                    break;

                case "flank_pair":
                    if (AObjectA is TBevelFlankTopography FlankObjectA &&
                        AObjectB is TBevelFlankTopography FlankObjectB &&
                        FlankObjectA.FlankDirection != FlankObjectB.FlankDirection)
                    {
                        // Same left/right selection as for pitch pairs, here for flank topography
                        // objects.
                        TBevelFlankTopography FlankObjectLeft = FlankObjectA.FlankDirection == TFlankDirection.Left ? FlankObjectA : FlankObjectB;
                        TBevelFlankTopography FlankObjectRight = FlankObjectB.FlankDirection == TFlankDirection.Right ? FlankObjectB : FlankObjectA;
                        return DoCreateFlankPair(FlankObjectLeft, FlankObjectRight, AGeneratedbyTaskID: -1);
                    }
                    break;

                case "grid_flank_pair":
                    if (AObjectA is TBevelGridFlank GridFlankObjectA &&
                        AObjectB is TBevelGridFlank GridFlankObjectB &&
                        GridFlankObjectA.FlankDirection != GridFlankObjectB.FlankDirection)
                    {
                        // Grid flanks use the same selection, and their pair is also a
                        // TBevelFlankPair, told apart only by the name DoCreateGridFlankPair gives
                        // it.
                        TBevelGridFlank FlankObjectLeft = GridFlankObjectA.FlankDirection == TFlankDirection.Left ? GridFlankObjectA : GridFlankObjectB;
                        TBevelGridFlank FlankObjectRight = GridFlankObjectB.FlankDirection == TFlankDirection.Right ? GridFlankObjectB : GridFlankObjectA;
                        return DoCreateGridFlankPair(FlankObjectLeft, FlankObjectRight, AGeneratedbyTaskID: -1);
                    }
                    break;
                default:
                    // The braced identifiers tell the two failure cases apart in the log; the
                    // doubled braces write literal braces in the interpolated string.
                    Logger?.Error($"can not generate a pair object of type: '{AName}', unknown pair object type {{8056332E-AE8E-4AB8-B7A0-B5027B7CDA72}}");
                    return null;
            }
            // Reached only after a case broke because the source objects had the wrong type or
            // matching sides.
            Logger?.Error($"can not generate a pair object of type: '{AName}', invalid source objects {{B683BDA7-EED2-4BE3-B998-3CABE6D04F57}}");
            return null;
        }

        protected override bool DoIsThisDemoData()
        {
            // True only when the rounded value equals a DemoBevels entry, for example a result of
            // 20; a result of 21 gives false.
            if (DemoBevels.Contains(CommonMath.RoundUp(Nominals.Zz)))
                return true;
            return false;
        }

        protected override void MakePairingObjects()
        {
            IList<TCommonRootPair> tmp;
            tmp = DoTaskMakePitchPairs();
            if (tmp != null)
                Callbacker?.IncTodos(tmp.Count());
            tmp = DoTaskMakeFlankPairs();
            if (tmp != null)
                Callbacker?.IncTodos(tmp.Count());
            tmp = DoTaskMakeGridFlankPairs();
            if (tmp != null)
                Callbacker?.IncTodos(tmp.Count());
        }
        protected override IList<TCommonRootPair> DoTaskMakePitchPairs()
        {
            // Hands the shared DoTaskMakePairs the pair list name, the source object name, the two
            // side names and DoCreatePitchPair as the factory.
            return DoTaskMakePairs<TBevelPitchPair, TBevelPitch, TBevelPointResult>(
                "pitch_pairs", 
                "pitch",
                "left",
                "right",
                DoCreatePitchPair);
        }

        protected IList<TCommonRootPair> DoTaskMakeFlankPairs()
        {
            return DoTaskMakePairs<TBevelFlankPair, TBevelFlankTopography, TBevelPointResult>(
                "flank_pairs", 
                "flank",
                "left",
                "right",
                DoCreateFlankPair);
        }

        protected IList<TCommonRootPair> DoTaskMakeGridFlankPairs()
        {
            // Grid flank pairs reuse TBevelFlankPair as the pair type; only the source type, names
            // and factory differ from DoTaskMakeFlankPairs.
            return DoTaskMakePairs<TBevelFlankPair, TBevelGridFlank, TBevelPointResult>(
                "grid_flank_pairs",
                "grid_flank",
                "left",
                "right",
                DoCreateGridFlankPair);
        }

        private TBevelPitchPair DoCreatePitchPair(TBevelPitch APitchObjectLeft, TBevelPitch APitchObjectRight, int AGeneratedbyTaskID)
        {
            // A pair with one missing side is still created; null is returned only when both sides
            // are missing. The constructor takes the right object before the left, the reverse of
            // this method's parameter order.
            if (APitchObjectRight == null && APitchObjectLeft == null)
                return null;
            return new TBevelPitchPair(this, ObjectManager, Nominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft, "pitch_pair");
        }

        private TBevelFlankPair DoCreateFlankPair(TBevelFlankTopography AFlankObjectLeft, TBevelFlankTopography AFlankObjectRight, int AGeneratedbyTaskID)
        {
            // Same null rule as DoCreatePitchPair, but flank pairs are built without Nominals.
            if (AFlankObjectRight == null && AFlankObjectLeft == null)
                return null;
            return new TBevelFlankPair(this, ObjectManager, AGeneratedbyTaskID, AFlankObjectRight, AFlankObjectLeft, "flank_pair");
        }
        private TBevelFlankPair DoCreateGridFlankPair(TBevelGridFlank AFlankObjectLeft, TBevelGridFlank AFlankObjectRight, int AGeneratedbyTaskID)
        {
            if(AFlankObjectRight == null && AFlankObjectLeft == null)
                return null;
            // Differs from DoCreateFlankPair only in the source type and the "grid_flank_pair"
            // name, which the pair mask in DoEvaluateAllPointObjects matches.
            return new TBevelFlankPair(this, ObjectManager, AGeneratedbyTaskID, AFlankObjectRight, AFlankObjectLeft, "grid_flank_pair");
        }

        protected override WorkpieceResult DoEvaluateAllPointObjects()
        {
            WorkpieceResult res;
            // Index evaluation runs first on the point objects the base class picks, and a failure
            // ends the whole evaluation.
            var pointobject = GetPointObjectsForIndexEvaluation();
            if ((res = InitialIndexEvaluation(pointobject)).IsNotOK())
                return res;

            // Single objects are fully evaluated before any pair is built or evaluated; the mask
            // separates object names with |.
            res = DoEvaluateObjectList<TCommonRootObject>(SelectObjects("profile|lead|flank|grid_flank|pitch|circle|cone"), EvaluationStage.Full, "evaluation.flank_points");
            if (res.IsNotOK())
                return res;

            // MakePairingObjects builds pitch, flank and grid flank pairs but no circle pairs;
            // circle_pair in the next mask picks up circle pairs made elsewhere, such as through
            // AddPair.
            MakePairingObjects();

            res = DoEvaluateObjectList<TCommonRootObject>(SelectObjects("pitch_pair|flank_pair|grid_flank_pair|circle_pair"), EvaluationStage.Full, "evaluation.pitch_and_circle_pairs");
            if (res.IsNotOK())
                return res;
            return WorkpieceResult.NoError;
        }
    }
}
