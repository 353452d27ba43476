/*
 * Evaluates a gear flank scan along its height, treating each measured point's Zeta coordinate as
 * the lead-direction axis. Initialisation reads the enabled lead ranges from the evaluation node
 * into the shared _Ranges list. GetExtInterval and GetMeshingInterval then derive the height
 * window and its projection from those ranges. Regression corrections evaluate fitted polynomials
 * at each point's Zeta. SetIntervalStatus flags points that fall outside a height or diameter
 * window. Each override first calls the base step and stops on a non-OK result, so the base
 * initialisation and evaluation must succeed before this class's own work runs.
 */
using System;
using System.Linq;
using System.Security.Policy;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using static System.Net.Mime.MediaTypeNames;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    public class TGearFlankBase :TGearSurfacePointobject
    {
        public TGearFlankBase(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals AGearNominals, string AName = "flank")
            : base(AWorkpiece, AObjectManager, AGearNominals, AName)
        {
            // The constructor sets the mode after the base constructor, so it takes precedence
            // over any mode the base assigns.
            EvaluationMode = EvalMode.FitFlank;
        }

        public override double ReferenceHeight { get; protected set; }

        // a flank scan is evaluated along its height, as a lead
        public override double CalculateRegressionCorrection(TInvolutePointResult APoint, CompositeMode AMode)
        {
            // With Actual_Slope_Substracted only the linear fit is removed. With
            // Actual_Crowning_Substracted the difference of the quadratic and slope regressions is
            // evaluated, which removes only the part of the quadratic fit beyond the slope. Every
            // other mode applies no correction.
            switch (AMode)
            {
                case CompositeMode.Actual_Slope_Substracted:
                    return CommonMath.PolynomValue(APoint.Zeta, ActualSlopeRegression);
                case CompositeMode.Actual_Crowning_Substracted:
                    return CommonMath.PolynomValue(APoint.Zeta, ActualQuadraticRegression - ActualSlopeRegression);
                default:
                    return 0.0;
            }
        }

        internal override double CalculateRegressionCorrection(TInvolutePointResult APoint, TVector3D AMeanSlopeRegression)
            => CommonMath.PolynomValue(APoint.Zeta, AMeanSlopeRegression);

        internal override TInterval GetExtInterval()
        {
            // Starts from an empty interval and grows it by every range's Z start and end. For
            // example, ranges with Z [2,8] and [5,12] give [2,12].
            var window_height = new TInterval();
            foreach (TLeadRangeDefinition definition in base._Ranges)
            {
                window_height.Expand(definition.Z.End);
                window_height.Expand(definition.Z.Start);
            }
            return window_height;
        }

        internal override TInterval GetMeshingInterval(TInterval AExtInterval)
        {
            // A NaN argument falls back to the window built from the ranges. Both ends are then
            // scaled by tan(FlankNominals.Betabn), so [0,20] with a tangent of 0.5 becomes [0,10].
            if (AExtInterval.IsNaN)
                AExtInterval = GetExtInterval();
            return new TInterval(AExtInterval.Start * Math.Tan(FlankNominals.Betabn), AExtInterval.End * Math.Tan(FlankNominals.Betabn));
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult lresult;
            if ((lresult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return lresult;
            // The list is cleared before reading, so repeated initialisation does not duplicate
            // ranges. Ranges are built from enabled "range" nodes, each given the nominal face
            // width. The first invalid range returns an error, and any ranges added before it stay
            // in the list.
            base._Ranges.Clear();
            foreach (MSXML2.IXMLDOMNode lnode in base.EvaluationNode.GetNodeExt("ranges", false, false).GetNodes("range").WhereIsEnabled().ToList())
            {
                TLeadRangeDefinition lswatch = new TLeadRangeDefinition(lnode, this.Nominals.FaceWidth);

                if (!lswatch.IsValid())
                    return base.ResultsNode.SetErrorInfo(((TCommonRootStructure)base.Workpiece)?.Logger, "invalid evaluation_range", "{678519BC-ADED-445F-80C4-47F8EDC16F57}", WorkpieceResult.GeneralError);
                base._Ranges.Add(lswatch);
            }
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult lresult;
            if ((lresult = base.DoBasicEvaluation(AEvaluationStage)).IsNotOK())
                return lresult;
            // This runs only after the base evaluation has returned OK.
            this.DoStoreAveragePosition();
            return WorkpieceResult.NoError;
        }

        private void DoStoreAveragePosition()
        {
        }

        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            return WorkpieceResult.NoError;
        }

        internal override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
        {
            AMainHeight = null;
            // The radius window runs from root to tip radius and is extended to include Rb. It is
            // then passed half its own length through Spread. A window no longer than 1e-13 is
            // reported as an error.
            ARadius = new TInterval(this.Nominals.RootRadius, this.Nominals.TipRadius);
            ARadius.Expand(this.Nominals.Rb);
            ARadius.Spread((double)(ARadius.Length / 2.000));
            if ((double)ARadius.Length <= 0.0000000000001)
                return base.ResultsNode.SetErrorInfo(((TCommonRootStructure)base.Workpiece)?.Logger, "invalid evaluation_main_range", "{70EB22B9-D3E0-4166-936F-2A1E3585FD46}", WorkpieceResult.GeneralError);
            // The main height is unbounded, so the length check after it fails only if Infinity's
            // interval has a length at or below the threshold.
            AMainHeight = TInterval.Infinity;
            if (AMainHeight.Length <= 0.0000000000001)
                return base.ResultsNode.SetErrorInfo(((TCommonRootStructure)base.Workpiece)?.Logger, "invalid evaluation_main_range", "{33941B52-17DC-48E4-99EC-CCA78410FB51}", WorkpieceResult.GeneralError);
            return WorkpieceResult.NoError;

        }
        protected override void DoMarkExtRange()
        {
            

        }
        protected override void DoSetBogen(TFilterBase a)
        {

            double lBetaMuew = this.FlankNominals.Rb;
            double lBetabn_rad = this.FlankNominals.Betabn;

        }

        protected override WorkpieceResult DoSortPoints()
        {
            return WorkpieceResult.NoError;


        }
        protected override void SetIntervalStatus(TInterval diameterInterval,
                                                  TInterval heightInterval,
                                                  StatusMask mask)
        {
            // Nothing is done when both windows are NaN or the mask is None. The height and
            // diameter checks run independently and set the same mask, so a point outside either
            // window is flagged.
            if ((heightInterval.IsNaN && diameterInterval.IsNaN) || mask == StatusMask.None)
                return;

            if (!heightInterval.IsNaN)
            {
                foreach (TInvolutePointResult ipr in this._Points)
                {
                    if (!ipr.NominalXYZ.Z.IsInInterval(heightInterval))
                        ipr.SetFlags(mask);
                }
            }
            if (!diameterInterval.IsNaN)
            {
                foreach (TInvolutePointResult ipr in this._Points)
                {
                    //                                             Diameter
                    if (!(2.0 * ipr.NominalXYZ.Radius).IsInInterval(diameterInterval))
                        ipr.SetFlags(mask);
                }
            }
        }
        protected override TErrorInfo DoCheckScanType()
        {
            // Returning null reports no scan-type error.
            return null;
        }
    }
}
