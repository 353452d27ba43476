using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Worm;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    /// <summary>
    /// Schneckenklasse 
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [AutomationProxy(true)]
    [Guid("569D11FE-C676-4D2A-B378-9EB94DBB7156")]
    public class CoWormNX : TRootWorkpiece<Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormNominals>
    {
        /// <summary>
        /// The worm constructor.
        /// </summary>
        public CoWormNX() : base("worm")
        {
            // This single nominals instance is handed to every generated object and pair, so they
            // all share it.
            Nominals = new Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormNominals();
        }

        /// <summary>
        /// Generates objects within <see cref="DoGenerateObject"/>.
        /// </summary>
        /// <param name="AName">Name.</param>
        /// <returns>Generated <see cref="TCommonRootObject"/>.</returns>
        protected override TCommonRootObject DoGenerateObject(string AName)
        {
            // Name matching ignores case. An unknown name is logged and gives null, so callers
            // must handle a null object.
            switch (AName.ToLower())
            {
                case "profile":
                    return new Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormProfile(this, ObjectManager, Nominals, "profile");
                case "lead":
                    return new Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormLead(this, ObjectManager, Nominals, "lead");
                case "pitch":
                    return new Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormPitch(this, ObjectManager, Nominals);
                case "axial_pitch":
                    return new Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormAxialPitch(this, ObjectManager, Nominals);
                case "circle":
                    return new TCommonCircle(this, ObjectManager, Nominals, "circle");
                case "helix":
                    return new TCommonHelixCircle(this, ObjectManager, Nominals, "helix");
                case "cylinder":
                {
                    return new TCommonCylinder(this, ObjectManager, "cylinder");
                }
                case "feed_in":
                    return new TCommonFeedInObject<Zenlelio.DortaRa.InvoluteNX.Kernel.Worm.TWormNominals>(this, ObjectManager, Nominals, "feed_in");
                default:
                    Logger?.Error("can not generate a object of type: '"+ AName + "', unknown object type {BC0CD9C9-658F-4E27-83DF-2152E5013116}");
                    return null;
            }
        }

        /// <summary>
        /// Generates objects within <see cref="AddPair"/>.
        /// </summary>
        /// <param name="AName">Name.</param>
        /// <param name="AObjectA">First object.</param>
        /// <param name="AObjectB">Second object.</param>
        /// <returns>Generated <see cref="IObjectNX"/>.</returns>
        public override IObjectNX AddPair(string AName, IObjectNX AObjectA, IObjectNX AObjectB)
        {
            switch (AName.ToLowerInvariant())
            {
                case "axial_pitch_pair":
                {
                    // Two axial pitches on the same flank direction, or objects of another type,
                    // fall through to the invalid-source-objects error below.
                    if (AObjectA is TWormAxialPitch axialLeft && AObjectB is TWormAxialPitch axialRight && axialLeft.FlankDirection != axialRight.FlankDirection)
                    {
                        // The same pair results whichever order the two objects arrive in, because
                        // each argument is picked by its flank direction. The right-flank object
                        // always goes first and the left-flank object second. -1 is the task ID
                        // for pairs created here rather than by a task.
                        return DoCreateAxialPitchPair(axialLeft.FlankDirection != TFlankDirection.Right ? axialRight : axialLeft 
                                                    , axialRight.FlankDirection == TFlankDirection.Left ? axialRight : axialLeft, -1);
                    }
                    break;
                }
                case "circle_pair":
                {
                    // Both circles must have a location other than None, and the locations must
                    // differ. Any other combination breaks out of the switch and is logged as
                    // invalid source objects.
                    if (AObjectA is TCommonCircle circleLeft && AObjectB is TCommonCircle circleRight && circleLeft.CirclePosition != circleRight.CirclePosition 
                                                             && circleLeft.CirclePosition != TCircleLocation.None && circleRight.CirclePosition != TCircleLocation.None)
                    {
                        // The tip circle goes first and the root circle second, whichever order
                        // the caller used.
                        return DoCreateCirclePair(circleLeft.CirclePosition == TCircleLocation.Tip ? circleLeft : circleRight 
                                                , circleRight.CirclePosition == TCircleLocation.Root ? circleRight : circleLeft, -1);
                    }
                    break;
                }
                case "pitch_pair":
                {
                    if (AObjectA is TWormPitch pitchLeft && AObjectB is TWormPitch pitchRight && pitchLeft.FlankDirection != pitchRight.FlankDirection)
                    {
                        // The selection is independent of argument order. The right-flank pitch is
                        // passed first and the left-flank pitch second, the same pattern as the
                        // axial pitch pair.
                        return DoCreatePitchPair(pitchLeft.FlankDirection == TFlankDirection.Right ? pitchLeft : pitchRight
                                               , pitchRight.FlankDirection == TFlankDirection.Left ? pitchRight : pitchLeft, -1);
                    }
                    break;
                }
                default: 
                {
                    Logger?.Error("can not generate a pair object of type: '" + AName + "', unknown pair object type {4F03F43F-6C05-4FC5-8CAE-5ED7D173BCCB}");
                    return null;
                }
            }
            // Reached only when a known pair name was given but the source objects failed the type
            // or direction checks.
            Logger?.Error("can not generate a pair object of type: '" + AName + "', invalid source objects {0FD3F03A-D4AF-47C7-AA4C-0A8B548C8DCF}");
            return null;
        }

        /// <summary>
        /// Resets the evaluation index and calls the reset harmonics function.
        /// </summary>
        /// <param name="APointObjectsIndexEvaluation">Point object evaluation index.</param>
        protected override void ResetIndexEvaluation(TObjectList<TCommonRootObject> APointObjectsIndexEvaluation)
        {
            // Harmonics held in the shared nominals are cleared on every index reset, before the
            // base class resets the evaluation index.
            Nominals.GearBaseNominals.ResetHarmonics();
            base.ResetIndexEvaluation(APointObjectsIndexEvaluation);
        }

        /// <summary>
        /// Evaluated <see cref="TCommonRootObject"/> list within the Evaluation Stage EvalWormFlankpoints
        /// </summary>
        protected override WorkpieceResult EvaluateObjects()
        {
            WorkpieceResult lResult;
            // Evaluate all points, pitch and pair objects
            lResult = DoEvaluateObjectList(SelectObjects("profile|lead|cylinder"), EvaluationStage.Full, "evaluation.flank_points");
            if (lResult.IsNotOK())
            {
                return lResult;
            }

            lResult = DoEvaluateObjectList(SelectObjects("pitch|axial_pitch|circle"), EvaluationStage.Full, "evaluation.???");
            if (lResult.IsNotOK())
            {
                return lResult;
            }

            lResult = DoEvaluateObjectList(SelectObjects("pitch_pair| axial_pitch_pair|circle_pair"), EvaluationStage.Full, "evaluation.???");
            if (lResult.IsNotOK())
            {
                return lResult;
            }

            // Helix objects are evaluated last, after all flank points, pitches, circles and pairs
            // have succeeded.
            lResult = DoEvaluateObjectList(SelectObjects("helix"), EvaluationStage.Full, "evaluation.helix");
            if (lResult.IsNotOK())
            {
                return lResult;
            }

            return WorkpieceResult.NoError;
        }

        // task "makePitchPairs"
        /// <summary>
        /// Makes pitch pairs and adds them to the object manager.
        /// </summary>
        /// <remarks>Collects all pitches by name ("pitch") from the object manager.<br/>
        /// Collects source points by "tag" ("left", or "right").<br/>
        /// Sorts collected source points by pairNumber.<br/>
        /// Generates corresponding pitches by the objectManager.<br/>
        /// Checks the pitch[pairNumber] precondition.<br/>
        /// Adds to the objectManager by its name ("pitch_pair") and the pitch generating and correlation ID.<br/>
        /// In case of failure a error is logged adding the corresponding DOMNode.</remarks>
        /// <returns>The list of generated pitch pairs.</returns>
        protected override IList<TCommonRootPair> DoTaskMakePitchPairs()
        {
            // Source points are matched by their "left" and "right" tags, and each matched set is
            // turned into a pair by DoCreatePitchPair.
            return DoTaskMakePairs< TWormPitchPair, TWormPitch, TWormPointResult>("pitch_pairs", "pitch", "left", "right", DoCreatePitchPair);
        }

        /// <summary>
        /// Creates pitch pairs and add all ready made pitchobjects
        /// </summary>
        private TWormPitchPair DoCreatePitchPair(TWormPitch APitchObjectLeft, TWormPitch APitchObjectRight, int AGeneratedbyTaskID)
        {
            // A pair is still created when only one side is present; null is returned only if both
            // sides are missing.
            if (APitchObjectRight == null && APitchObjectLeft == null)
            {
                return null;
            }
            return new TWormPitchPair(this, ObjectManager, Nominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft);
        }

        // task "makeAxialPitchPairs"
        /// <summary>
        /// Makes axialpitch pairs and adds them to the object manager.
        /// </summary>
        /// <remarks>Collects all axialpitches by name ("axial_pitch") from the object manager.<br/>
        /// Collects source points by "tag" ("left", or "right").<br/>
        /// Sorts collected source points by pairNumber.<br/>
        /// Generates corresponding axialpitches by the objectManager.<br/>
        /// Checks the axialpitch[pairNumber] precondition.<br/>
        /// Adds to the objectManager by its name ("axial_pitch_pair") and the pitch generating and correlation ID.<br/>
        /// In case of failure a error is logged adding the corresponding DOMNode.</remarks>
        /// <returns>The list of generated axial_pitch pairs.</returns>
        protected override IList<TCommonRootPair> DoTaskMakeAxialPitchPairs()
        {
            // Works like pitch pairs, but uses axial pitch objects and DoCreateAxialPitchPair.
            return DoTaskMakePairs<TWormAxialPitchPair, TWormAxialPitch, TWormPointResult>("axial_pitch_pairs", "axial_pitch", "left", "right", DoCreateAxialPitchPair);
        }

        /// <summary>
        /// Creates axial pitch pair and adds all ready made pitchobjects
        /// </summary>
        /// <param name="AAxialPitchLeft">Left axial pitch.</param>
        /// <param name="AAxialPitchRight">Right axial pitch.</param>
        /// <param name="AGeneratedTaskID">The task ID.</param>
        /// <returns>The axial pitch pair.</returns>
        private TWormAxialPitchPair DoCreateAxialPitchPair(TWormAxialPitch AAxialPitchLeft, TWormAxialPitch AAxialPitchRight, int AGeneratedTaskID)
        {
            // As with pitch pairs, one missing side still yields a pair; only two missing sides
            // give null.
            if (AAxialPitchRight == null && AAxialPitchLeft == null)
            {
                return null;
            }
            return new TWormAxialPitchPair(this, ObjectManager, Nominals, AGeneratedTaskID, AAxialPitchRight, AAxialPitchLeft);
        }

        /// <summary>Gets the reference diameter.</summary>
        /// <param name="ADiameterString">diameter string.</param>
        /// <param name="AFlankDirection">Flank direction.</param>
        /// <returns>The parsed reference diameter.</returns>
        private double GetReferenceDiameter(string ADiameterString, TFlankDirection AFlankDirection)
        {
            double lDiameter = Nominals.Flanks[AFlankDirection].GetDiameterFromString(ADiameterString);
            // A diameter string that cannot be resolved for this flank falls back to the nominal
            // Dm. For example, an unparseable string yields Nominals.Dm instead of NaN.
            if (CommonMath.IsNaN(lDiameter))
            {
                lDiameter = Nominals.Dm;
            }
            return lDiameter;
        }

        /// <summary>Collects generated objects.</summary>
        /// <param name="ATask">The task.</param>
        /// <param name="ASourceObjects">The source objects.</param>
        /// <param name="AIsPostEvaluation">Can be used to indicate the creation of objects in stage <see cref="EvaluationStage.Full"/>.</param>
        /// <param name="AGeneratedObjects">Generated objects.</param>
        /// <returns>true if OK.</returns>
        /// <remarks>
        /// Evaluated tasks:
        /// Make Profiles
        /// Make Pitches
        /// Make Circles
        /// Make Cylinder
        /// </remarks>
        protected override bool DoCollectGeneratedObjects(IXMLDOMNode ATask, IEnumerable<TCommonRootObject> ASourceObjects, bool AIsPostEvaluation, out List<TCommonRootObject> AGeneratedObjects)
        {
            // The out list is always assigned, even when the task type cannot be split, so callers
            // never receive null.
            AGeneratedObjects = new List<TCommonRootObject>();
            string lFunction;
            if (PointObjectCollector.SplitTaskType(ATask, out lFunction, out string lTaskType))
            {
                // Because the default is NoError, an unknown task type only logs a warning and the
                // method still returns true.
                WorkpieceResult lResult = WorkpieceResult.NoError;   //to have a valid default return value
                switch (lTaskType)
                {
                    case "profiles":
                        lResult = DoTaskCollectProfiles(ATask, ASourceObjects, AGeneratedObjects);
                        break;
                    case "pitches":
                        // Reference diameters for the collected pitches come from
                        // GetReferenceDiameter, which falls back to Dm when the string cannot be
                        // resolved.
                        lResult = GalreriaWorkpiece.DoTaskCollectPitches(this, ATask, ASourceObjects, AGeneratedObjects, Nominals, DoGenerateObject, GetReferenceDiameter);
                        break;
                    case "axial_pitches":
                    // Both the plural and the singular spelling select axial pitch collection.
                    case "axial_pitch":
                        lResult = GalreriaWorkpiece.DoTaskCollectAxialPitches(this, ATask, ASourceObjects, AGeneratedObjects, Nominals, DoGenerateObject, GetReferenceDiameter);
                        break;
                    case "circles":
                        lResult = DoTaskCollectCircles(ATask, ASourceObjects, AGeneratedObjects);
                        break;
                    case "cylinder":
                        lResult = DoTaskCollectCylinder(ATask, ASourceObjects, AGeneratedObjects);
                        break;
                    default:
                        Logger?.Warn("unknown task type" + DOMDatastore.OnTaskMessage(ATask) + "' {FB72D62C-F222-41CA-81D0-6BB34C03790C}");
                        break;
                }
                if (lResult != WorkpieceResult.NoError)
                {
                    Logger.Warn("Unexpected result " + DOMDatastore.OnTaskMessage(ATask) + ": " + lResult.ToString() + " {ACE2582A-AEB6-4931-8105-EC73CA92F55A}");
                }
                // True only when the collector reported NoError; any other result has already been
                // logged as a warning.
                return lResult == WorkpieceResult.NoError;
            }
            // A task whose type cannot be split returns false and leaves the generated list empty.
            Logger.Error("unexpected task type " + DOMDatastore.OnTaskMessage(ATask) + " {14DA0F62-C78C-4308-94BE-05504E3DEDBF}");
            return false;
        }

    }
}
