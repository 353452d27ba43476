/*
 * Evaluates a worm lead measurement on top of TWormSurfacePointObject, always in EvalMode.FitLead.
 * Initialisation reads the base evaluation info and then lead range definitions sized by the face
 * width. These ranges must be loaded before DoGetActiveTestRange, which takes its Base range from
 * them. DoSetBogen picks a filter mode from the worm model and FilterBase and hands it to the
 * point set, and DoSortPoints orders the points as lead.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    using Zenlelio.DortaRa.InvoluteNX.Common;
    using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

    public partial class TWormLead : TWormSurfacePointObject, IMeasuringPointsObjectNX
    {
        #region Constructors

        /// <param name="AName">Default = "lead"</param>
        public TWormLead(
            TCommonRootWorkpiece AWorkpiece,
            TObjectManager<TCommonRootObject> AObjectManager,
            TWormNominals AWormNominals,
            string AName = "lead") :
            base(AWorkpiece, AObjectManager, AWormNominals, AName)
        {
            // Set after the base constructor has run, so the object starts without a point set
            // whatever the base assigned.
            _Points = null;
            EvaluationMode = EvalMode.FitLead;
        }

        public TWormLead(TWormLead ASourceObject) : base(ASourceObject)
        {
            // Runs after the base copy, so the clone starts without a point set instead of sharing
            // the source's points.
            _Points = null;
            EvaluationMode = EvalMode.FitLead;
        }

        #endregion

        public TLeadRangeDefinitions RangeDefinitions { get; private set; }

        #region Methods

        protected override void DoSetBogen()
        {
            // ZI worms pass Rb and Betabn from the gear flank nominals, while any other model
            // passes the whole Nominals and FlankNominals.
            switch (Nominals.Model)
            {
                case TWormModel.ZI:
                    // For ZI worms, a FilterBase outside these three cases makes no SetBogen call
                    // at all.
                    switch (FilterBase)
                    {
                        case TFilterBase.Reference:
                            _Points.SetBogen(
                                FilterMode.fmFilterHeight,
                                FlankNominals.GearFlankNominals.Rb,
                                FlankNominals.GearFlankNominals.Betabn);
                            break;

                        case TFilterBase.CurvePath:
                            _Points.SetBogen(
                                FilterMode.fmFilterProjectedLead,
                                FlankNominals.GearFlankNominals.Rb,
                                FlankNominals.GearFlankNominals.Betabn);
                            break;

                        case TFilterBase.ContactPath:
                            _Points.SetBogen(
                                FilterMode.fmFilterContactPath,
                                FlankNominals.GearFlankNominals.Rb,
                                FlankNominals.GearFlankNominals.Betabn);
                            break;
                    }
                    break;

                default:
                    // Reference and CurvePath both fall through to the projected lead filter here,
                    // and only ContactPath differs.
                    if (FilterBase == TFilterBase.ContactPath)
                    {
                        _Points.SetBogen(
                            FilterMode.fmFilterContactPath,
                            Nominals,
                            FlankNominals);
                    }
                    else
                    {
                        _Points.SetBogen(
                            FilterMode.fmFilterProjectedLead,
                            Nominals,
                            FlankNominals);
                    }
                    break;
            }
        }

        protected override WorkpieceResult DoSortPoints()
        {
            // Always reports NoError, because no outcome of SortPoints is turned into a result
            // here.
            _Points.SortPoints(ElementMode.Lead, Charakteristic);

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult result;

            result = base.DoInit_ReadEvaluationInfo();
            if (result.IsNotOK())
            {
                return result;
            }

            // Built from the face width and replaced on every call. DoGetActiveTestRange
            // dereferences it, so this step must run first.
            RangeDefinitions = new TLeadRangeDefinitions(Nominals.FaceWidth);
            if (!RangeDefinitions.ReadRanges(EvaluationNode))
            {
                // A failed read goes to HandleError, and init continues only when that returns an
                // OK result.
                result = HandleError(RangeDefinitions);
                if (result.IsNotOK())
                {
                    return result;
                }
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// obtain apex-contour radius and main
        /// </summary>
        protected override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
        {
            // Cleared first so that every error return leaves both outputs null.
            ARadius = null;
            AMainHeight = null;

            TLeadRangeDefinition mainRange = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);
            if (mainRange == null)
            {
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "missing evaluation_main_range", "{D5888643-9A78-4FE5-9C96-35999ECE5F05}", WorkpieceResult.EvaluationError);
            }

            // The radius is not taken from the ranges. It spans root to tip radius and goes to
            // Spread with half its own length before the 1e-13 length check.
            ARadius = new TInterval(Nominals.RootRadius, Nominals.TipRadius);
            ARadius.Spread(ARadius.Length/2);
            
            if (ARadius.Length <= 0.0000000000001)
            {
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range", "{70EB22B9-D3E0-4166-936F-2A1E3585FD46}", WorkpieceResult.EvaluationError);
            }

            // Taken from the Base range's Z. For example, Z 10..50 gives length 40 and passes,
            // while Z 20..20 gives 0 and fails.
            AMainHeight = new TInterval(mainRange.Z.Start, mainRange.Z.End);
            if (AMainHeight.Length <= 0.0000000000001)
            {
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range", "{2C329F74-5F26-4E7A-A13E-F051000C9B52}", WorkpieceResult.EvaluationError);
            }

            return WorkpieceResult.NoError;
        }

        public IObjectNX CopyObject()
        {
            return new TWormLead(this);
        }

        #endregion
    }
}
