using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    /// <summary>
    /// Root workpiece document for linear spline measurement data.
    /// </summary>
    [System.Runtime.InteropServices.AutomationProxy(true)]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.Guid("5071C817-047C-484C-9A6B-C5A5065F5754")]
    public class CoLinearSplineNX: TRootWorkpiece<TLinearSplineNominals>
    {
        /// <summary>
        /// The "linear_spline" tag goes to the base workpiece, and Nominals is created here so that
        /// every object made by DoGenerateObject shares this one instance.
        /// </summary>
        public CoLinearSplineNX() : base("linear_spline")
        {
            Nominals = new TLinearSplineNominals();
        }

        /// <summary>
        /// Names match without regard to case. An unknown name is logged and gives null, so callers
        /// must handle a null object. The cylinder is the only object built without Nominals.
        /// </summary>
        protected override TCommonRootObject DoGenerateObject(string AName)
        {
            switch (AName.ToLower())
            {
                case "profile": return new TLinearSplineProfile(this, ObjectManager, Nominals, "profile");
                case "lead": return new TLinearSplineLead(this, ObjectManager, Nominals, "lead");
                case "pitch": return new TLinearSplinePitch(this, ObjectManager, Nominals, "pitch");
                case "circle": return new TCommonCircle(this, ObjectManager, Nominals, "circle");
                case "cylinder": return new TCommonCylinder(this, ObjectManager, "cylinder");
                case "feed_in": return new TCommonFeedInObject<TLinearSplineNominals>(this, ObjectManager, Nominals, "feed_in");
                case "helix": return new TCommonHelixCircle(this, ObjectManager, Nominals, "helix");
            }
            Logger?.Error("can not generate a object of type: '" + AName + "', unknown object type {23F7D66D-A7AC-4E31-B4AE-EF557CD4C1BC}");
            return null;
        }

        /// <summary>
        /// adds a complementary data relationship between to data objects
        /// </summary>
        /// <param name="AName">name of the relationship tag, known types are: circle_pair, pitch_pair</param>
        /// <param name="AObjectA">object A of the object pair</param>
        /// <param name="AObjectB">object B of the object pair</param>
        /// <returns>completed pair object or null</returns>
        public override IObjectNX AddPair(string AName, IObjectNX AObjectA, IObjectNX AObjectB)
        {
            // Both pair kinds need two objects of the right type with different positions or
            // directions. If they don't match, the break leads to the "invalid source objects"
            // error.
            switch (AName.ToLowerInvariant())
            {
                case "circle_pair":
                    // Both circles need a position other than None, and the two positions must
                    // differ. Arguments may come in either order; the tip circle becomes the top
                    // and the root circle the bottom.
                    if ((AObjectA is TCommonCircle circleA) && (AObjectB is TCommonCircle circleB) && circleA.CirclePosition != circleB.CirclePosition && circleA.CirclePosition != TCircleLocation.None && circleB.CirclePosition != TCircleLocation.None)
                    {
                        var circleTop = circleA.CirclePosition == TCircleLocation.Tip ? circleA : circleB;
                        var circleBottom = circleB.CirclePosition == TCircleLocation.Root ? circleB : circleA;
                        return DoCreateCirclePair(circleTop, circleBottom, -1);
                    }
                    break;
                case "pitch_pair":
                    // The flank directions must differ. The left and right pitch objects are then
                    // chosen by direction, whatever the argument order.
                    if ((AObjectA is TLinearSplinePitch pitchObjectA) && (AObjectB is TLinearSplinePitch pitchObjectB) && pitchObjectA.FlankDirection != pitchObjectB.FlankDirection)
                    {
                        var pitchObjectLeft = pitchObjectA.FlankDirection == TFlankDirection.Left ? pitchObjectA : pitchObjectB;
                        var pitchObjectRight = pitchObjectB.FlankDirection == TFlankDirection.Right ? pitchObjectB : pitchObjectA;
                        return DoCreatePitchPair(pitchObjectLeft, pitchObjectRight, -1);
                    }
                    break;
                default:
                    Logger?.Error("can not generate a pair object of type: '" + AName + "', unknown pair object type {CA2B762A-EF36-4FCF-98B6-A54CDE407B24}");
                    return null;
            }
            Logger?.Error("can not generate a pair object of type: '" + AName + "', invalid source objects {36779235-FA05-414C-AFB7-6C04A9A7F6A7}");
            return null;
        }

        /// <summary>
        /// Creates pitch pairs for all available left and right flanks. If pitch objects are in ignored tasks, they'll be skipped
        /// too. Therefore you won't get a pitch pair object if there are no pitch objects at all.
        /// Avoid creating more than one pitch pair object per APitchObjectLeft/APitchObjectRight object, if you do so, only
        /// the first one is available in your XML date tree.
        /// </summary>
        /// <returns>returns a list with all pitch pairs, or null if there is no pair at all</returns>
        protected override IList<TCommonRootPair> DoTaskMakePitchPairs()
        {
            // Pairs are built from "pitch" objects, split into "left" and "right" flanks, and
            // grouped under "pitch_pairs".
            return DoTaskMakePairs<
                TLinearSplinePitchPair,
                TLinearSplinePitch,
                TLinearSplinePointResult>("pitch_pairs", "pitch", "left", "right",
                DoCreatePitchPair);
        }

        private TLinearSplinePitchPair DoCreatePitchPair(
            TLinearSplinePitch APitchObjectLeft,
            TLinearSplinePitch APitchObjectRight,
            int AGeneratedbyTaskID)
        {
            // A pair with only one side is still created. Null is returned only when both sides
            // are missing.
            if ((APitchObjectRight == null) && (APitchObjectLeft == null))
                return null;
            // The pair constructor takes the right flank before the left; keep this order if the
            // call changes.
            return new TLinearSplinePitchPair(this, ObjectManager, Nominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft);
        }

        /// <summary>
        /// not used in this workpiece class
        /// </summary>
        /// <returns>null</returns>
        protected override IList<TCommonRootPair> DoTaskMakeAxialPitchPairs()
        {
            // This workpiece never produces axial pitch pairs.
            return null;
        }

        /// <summary>
        /// This method is called if the master process signals, that measurement and report is done, so
        /// the IWorkpieceNX document must do its final evaluation.
        /// </summary>
        /// <returns></returns>
        protected override WorkpieceResult EvaluateObjects()
        {
            // The stages run in a fixed order, and pairs come last so the objects they combine are
            // already evaluated. A cancel at any stage skips the later stages.
            if (DoEvaluateObjectList(SelectObjects("profile|lead|cylinder"), EvaluationStage.Full, "evaluation.flank_points").IsCanceled())
                return WorkpieceResult.EvaluationCanceled;

            // Pitch and circle objects with evaluation="ignore" are left out. Profile, lead and
            // cylinder objects are never filtered this way.
            if (DoEvaluateObjectList(SelectObjects("(pitch|circle)[not(@evaluation) or not(@evaluation='ignore')]"), EvaluationStage.Full, "evaluation.???").IsCanceled())
                return WorkpieceResult.EvaluationCanceled;

            if (DoEvaluateObjectList(SelectObjects("(pitch_pair|circle_pair)[not(@evaluation) or not(@evaluation='ignore')]"), EvaluationStage.Full, "evaluation.???").IsCanceled())
                return WorkpieceResult.EvaluationCanceled;

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// returns true, when Nominals.Zz equals 8, 20 or 49 teeth. Otherwise returns false
        /// </summary>
        protected override bool DoIsThisDemoData()
        {
            // Demo detection depends only on the rounded tooth count.
            if ((CommonMath.RoundUp(Nominals.Zz) == 8)
                || (CommonMath.RoundUp(Nominals.Zz) == 20)
                || (CommonMath.RoundUp(Nominals.Zz) == 49))
                return true;
            else
                return false;
        }

    }
}
