/*
 * Evaluates a worm profile measurement on top of TWormSurfacePointObject, always in
 * EvalMode.FitProfile. Initialisation reads the base evaluation info and then profile range
 * definitions, which DoGetActiveTestRange needs for its Base range. DoSetBogen chooses a filter
 * mode from the worm model, SortMode, FilterBase and ScanType. DoSortPoints chooses spline or
 * profile ordering from SortMode alone. The private helpers read intervals and a reference
 * position from XML nodes, falling back to range definitions or nominal values when that data is
 * absent.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Worm
{
    using MSXML2;
    using Zenlelio.DortaRa.InvoluteNX.Common;
    using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
    using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

    public class TWormProfile : TWormSurfacePointObject, IMeasuringPointsObjectNX
    {
        #region Constructors

        /// <param name="AName">Default = "profile"</param>
        public TWormProfile(
            TCommonRootWorkpiece AWorkpiece,
            TObjectManager<TCommonRootObject> AObjectManager,
            TWormNominals AWormNominals,
            string AName = "profile") :
            base(AWorkpiece, AObjectManager, AWormNominals, AName)
        {
            // Set after the base constructor has run, so the object starts without a point set
            // whatever the base assigned.
            _Points = null;
            EvaluationMode = EvalMode.FitProfile;
        }

        public TWormProfile(TWormProfile ASourceObject) : base(ASourceObject)
        {
            // Runs after the base copy, so the clone starts without a point set instead of sharing
            // the source's points.
            _Points = null;
            EvaluationMode = EvalMode.FitProfile;
        }

        #endregion

        #region Properties

        public TProfileRangeDefinitions RangeDefinitions { get; private set; }

        #endregion

        #region Methods

        protected override void DoSetBogen()
        {
            // The choice runs in three levels: model (ZI or other), then SortMode, then
            // FilterBase. Only EvalMode.Deviations reaches the FilterBase switch, and every other
            // sort mode uses the contact path filter.
            switch (Nominals.Model)
            {
                case TWormModel.ZI:
                {
                    switch (SortMode)
                    {
                        case EvalMode.Deviations:
                        {
                            // For ZI worms, a FilterBase outside these three cases makes no
                            // SetBogen call.
                            switch (FilterBase)
                            {
                                case TFilterBase.Reference:
                                    _Points.SetBogen(
                                        FilterMode.fmFilterRollingLength,
                                        FlankNominals.GearFlankNominals.Rb,
                                        FlankNominals.GearFlankNominals.Betabn);
                                    break;

                                case TFilterBase.CurvePath:
                                {
                                    // For CurvePath, the scan type picks the projection. An axial
                                    // profile gets the axial projection, transverse or plain
                                    // profile gets the profile projection, and any other scan type
                                    // falls back to the contact path.
                                    if (ScanType == ElementMode.AxialProfile)
                                    {
                                        _Points.SetBogen(
                                            FilterMode.fmFilterProjectedAxialProfile,
                                            FlankNominals.GearFlankNominals.Rb,
                                            FlankNominals.GearFlankNominals.Betabn);
                                    }
                                    else
                                    {
                                        if (ScanType == ElementMode.TransverseProfile || ScanType == ElementMode.Profile)
                                        {
                                            _Points.SetBogen(
                                                FilterMode.fmFilterProjectedProfile,
                                                FlankNominals.GearFlankNominals.Rb,
                                                FlankNominals.GearFlankNominals.Betabn);
                                        }
                                        else
                                        {
                                            _Points.SetBogen(
                                                FilterMode.fmFilterContactPath,
                                                FlankNominals.GearFlankNominals.Rb,
                                                FlankNominals.GearFlankNominals.Betabn);
                                        }
                                    }

                                    break;
                                }

                                case TFilterBase.ContactPath:
                                    _Points.SetBogen(
                                        FilterMode.fmFilterContactPath,
                                        FlankNominals.GearFlankNominals.Rb,
                                        FlankNominals.GearFlankNominals.Betabn);
                                    break;
                            }
                            break;
                        }
                        default:
                                _Points.SetBogen(
                                    FilterMode.fmFilterContactPath,
                                    FlankNominals.GearFlankNominals.Rb,
                                    FlankNominals.GearFlankNominals.Betabn);
                        break;
                    }

                    break;
                }

                default:
                {
                    switch (SortMode)
                    {
                        case EvalMode.Deviations:
                        {
                            switch (FilterBase)
                            {
                                case TFilterBase.ContactPath:
                                    _Points.SetBogen(
                                        FilterMode.fmFilterContactPath,
                                        Nominals,
                                        FlankNominals);
                                    break;

                                // Reference and CurvePath both land here and get the projected
                                // shape filter.
                                default:
                                    _Points.SetBogen(
                                        FilterMode.fmFilterProjectedShape,
                                        Nominals,
                                        FlankNominals);

                                    // The mismatch is recorded on ResultsNode and the logger after
                                    // the filter is already set. DoSetBogen returns nothing, so
                                    // this error does not stop the evaluation at this point.
                                    if (ScanType != ElementMode.AxialProfile)
                                    {
                                        DOMDatastore.SetErrorInfo(
                                            ResultsNode,
                                            Workpiece?.Logger,
                                            "Profile scan does not match axial plane!",
                                            "{8D81797D-D709-4FF6-B91F-80A648C28694}",
                                            WorkpieceResult.EvaluationError);
                                    }

                                    break;
                            }

                            break;
                        }
                        default:
                            _Points.SetBogen(FilterMode.fmFilterContactPath, Nominals, FlankNominals);
                            break;
                    }

                    // Checked after the filter is set, so a Reference FilterBase still gets a
                    // filter (projected shape or contact path) and only adds a warning. The whole
                    // call is skipped when Workpiece is null.
                    if (FilterBase == TFilterBase.Reference)
                    {
                        Workpiece
                            ?.Logger.Warn(
                                "Option Filterbase='reference' not defined for contour-based worms {04B6EFDF-F253-4788-AB2A-3CB54A3E3C79}");
                    }

                    break;
                }
            }
        }

        protected override WorkpieceResult DoSortPoints()
        {
            // Deviations sorting orders the points as a spline, and every other sort mode orders
            // them as a profile. The method always returns NoError.
            if (SortMode != EvalMode.Deviations)
            {
                _Points.SortPoints(ElementMode.Profile, Charakteristic);
            }
            else
            {
                _Points.SortPoints(ElementMode.Spline, Charakteristic);
            }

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

            // Unlike the lead ranges, profile ranges need no face width. The object is recreated
            // on each call, and DoGetActiveTestRange requires it.
            RangeDefinitions = new TProfileRangeDefinitions();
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

            TProfileRangeDefinition mainRange = RangeDefinitions.Find(
                item => item.Type == RangeSpecific.Base);
            if (mainRange == null)
            {
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "missing evaluation_main_range", "{745250B6-4E2E-41F1-A0B1-18D3BAABC381}", WorkpieceResult.EvaluationError);
            }

            // The range limits are diameters and are halved to radii. For example, D 40..60 gives
            // radius 20..30 with length 10, which passes the check.
            ARadius = new TInterval(mainRange.D.Start / 2, mainRange.D.End / 2);
            // IsNaN rejects ranges with NaN diameter limits, and a length at or below 1e-13
            // rejects empty ranges.
            if (ARadius.IsNaN || ARadius.Length <= 0.0000000000001)
            {
                return DOMDatastore.SetErrorInfo(ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range", "{84708B93-95DF-4076-BC3B-1CC5069A4EC2}", WorkpieceResult.EvaluationError);
            }

            // Profile evaluation bounds only the radius, so the main height is left unlimited as
            // TInterval.Infinity.
            AMainHeight = TInterval.Infinity;

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Returns a constant 0.5 regardless of worm model or nominals.
        /// </summary>
        private double GetLengthFactor()
        {
            return 0.5;
        }

        /// <summary>
        /// Both conversions return their input unchanged, so a model base value and a diameter are
        /// the same number here.
        /// </summary>
        private double ConvertModelBaseToDiameter(double ADiameter)
        {
            return ADiameter;
        }

        private double ConvertDiameterToModelBase(double ADiameter)
        {
            return ADiameter;
        }

        private TInterval GetInterval(
            IXMLDOMNode ASourceNode,
            TProfileRangeDefinition ARangeDefinition,
            bool ADefaultIsExtension)
        {
            // Without a node, the range definition supplies the interval: D_Extension when
            // ADefaultIsExtension is set, otherwise D. A null definition yields null.
            if (ASourceNode == null)
            {
                return ADefaultIsExtension ? ARangeDefinition?.D_Extension : ARangeDefinition?.D;
            }

            IXMLDOMNode intervalNode = ASourceNode.GetNode("interval");

            // Reads df and da from the child interval node as start and end. A missing attribute
            // becomes NaN rather than a number.
            return new TInterval(
                intervalNode.GetAttributeValue("df", double.NaN),
                intervalNode.GetAttributeValue("da", double.NaN));
        }

        private double GetReferencePosition(IXMLDOMNode ASourceNode)
        {
            // Falls back to BaseNominals.Dm when the node has no value attribute.
            double result = ASourceNode.GetAttributeValue("value", FlankNominals.BaseNominals.Dm);

            // ZI worms convert the diameter with InvoluteMath.DiameterToRho against a diameter of
            // twice Rb. Other models return the diameter as read.
            if (Nominals.Model == TWormModel.ZI)
            {
                return InvoluteMath.DiameterToRho(result, FlankNominals.GearFlankNominals.Rb * 2);
            }

            return result;
        }

        public IObjectNX CopyObject()
        {
            // Clones through the copy constructor, so the copy starts with no point set.
            return new TWormProfile(this);
        }

        #endregion
    }
}
