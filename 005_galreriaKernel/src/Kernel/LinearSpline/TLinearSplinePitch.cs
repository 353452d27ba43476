/*
 * Evaluates pitch for one linear spline flank from its measured points and publishes the results
 * to the workpiece's results node and to pitch consumers. Init reads the tooth pairing option; the
 * basic evaluation fits an offset and, in pairing mode, borrows the measuring points of the paired
 * flank on the opposite side. It then computes per-tooth pitch results and Z00 and converts them
 * into PitchFitResults. The additional evaluation and the accessor methods all read
 * PitchFitResults and Z00, so they give NaN or zero results until the basic evaluation has filled
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
    public class TLinearSplinePitch : TLinearSplineFlankPointResultObject, IGetPitchParameter, IDistancedObject, IMeasuringPointsObjectNX
    {
        #region Public Properties

        /// <summary>
        /// One entry per tooth from StirnTeilungsBerechnung; entries whose Offset is NaN get no
        /// slot in PitchFitResults.
        /// </summary>
        public TRotorPitchResult[] LinearPitchResults { get; private set; }
        public bool ToothPairingMode { get; protected set; }
        public double ToothThicknessDeviation { get; protected set; }

        /// <summary>
        /// Set through the out parameter of StirnTeilungsBerechnung; read by GetPitchPlaneParameter
        /// and by Dist.
        /// </summary>
        public double Z00 { get; protected set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Pairing starts off and is switched on only by the options read during init.
        /// </summary>
        public TLinearSplinePitch(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager,
            TLinearSplineNominals ANominals, String AName)
            : base(AWorkpiece, AObjectManager, ANominals, AName)
        {
            this.ToothPairingMode = false;
            this.ToothThicknessDeviation = 0;
        }

        /// <summary>
        /// Pairing mode and deviation are reset rather than taken from the source, so a copy gets
        /// them from its own init and evaluation.
        /// </summary>
        public TLinearSplinePitch(TLinearSplinePitch ASourceObject)
            :base(ASourceObject)
        {
            this.ToothPairingMode = false;
            this.ToothThicknessDeviation = 0;
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult wpRes;
            if ((wpRes = base.DoInit_ReadEvaluationInfo()).IsNotOK())
            {
                return wpRes;
            }
            // An absent tooth_pairing option leaves pairing mode off.
            IXMLDOMNode optionsNode = this.EvaluationNode.GetNode("options");
            ToothPairingMode = optionsNode.GetOption("tooth_pairing", false);

            return WorkpieceResult.NoError;

        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // An empty point set stops evaluation before any fit is attempted.
            if (_Points.Length == 0)
            {
                return WorkpieceResult.NotEnoughPoints;
            }

            // Points with neither Left nor Right take this object's flank direction, so the fit
            // and the pitch calculation see only those two values.
            foreach (var item in _Points)
            {
                if (!(item.FlankDirection == TFlankDirection.Left || item.FlankDirection == TFlankDirection.Right))
                {
                    item.FlankDirection = this.FlankDirection;
                }
            }

            TRotorFitResult profRes = new TRotorFitResult();

            RotorEvaluationMask mask = RotorEvaluationMask.False;

            TErrorInfo errInfo = null;

            // Falls back to the nominal offset; if that is NaN too, a fit on the first point alone
            // seeds the offset before the full fit.
            if (profRes.Offset.IsNaN())
            {
                profRes.Offset = this.Nominals.Offset;

                if (profRes.Offset.IsNaN())
                {
                    TLinearSplinePointResult[] points = { _Points[0] };
                    errInfo = LinearSplineMath.LinearSplineflaeche2021(Nominals, mask, points, profRes, TInterval.NaN, TInterval.NaN);
                }
                profRes.Status = RotorEvaluationMask.FitLead;
            }


            // The full fit uses every point; a non-null error is written to the results node and
            // its result is returned.
            errInfo = LinearSplineMath.LinearSplineflaeche2021(Nominals, mask, _Points, profRes, TInterval.NaN, TInterval.NaN);
            if (errInfo != null)
            {
                return ((IXMLDOMNode)this.ResultsNode).SetErrorInfo(this.Workpiece?.Logger, errInfo.Message, errInfo.GUID, errInfo.WorkpieceResult);
            }

            List<TLinearSplinePointResult> tipPoints = new List<TLinearSplinePointResult>();

            if (ToothPairingMode)
            {
                // Finds the pair that holds this object on the opposite side: a left flank looks
                // for itself as Right and takes the pair's Left, and vice versa. A later matching
                // pair overwrites an earlier one.
                var pitches = this.Workpiece.SelectObjects("pitch_pair");

                TLinearSplinePitch adjPitch = null;
                
                foreach (var pitch in pitches)
                {
                    TLinearSplinePitchPair pitchPair = pitch as TLinearSplinePitchPair;

                    if (this.FlankDirection == TFlankDirection.Left && pitchPair.Right == this)
                    {
                        adjPitch = pitchPair.Left as TLinearSplinePitch;
                    }

                    if (this.FlankDirection == TFlankDirection.Right && pitchPair.Left == this)
                    {
                        adjPitch = pitchPair.Right as TLinearSplinePitch;
                    }
                }

                if (adjPitch != null)
                {
                    // Direction changes go onto new point result objects built from the partner's
                    // points, each flipped to the flank opposite to this one. Without a partner,
                    // tipPoints stays empty.
                    tipPoints = adjPitch.MeasuringPoints.Select(pt => new TLinearSplinePointResult(pt)).ToList();
                    foreach (var item in tipPoints)  //flankdirections are {L R R L} but tippoints are on the underlying gear´s tooth
                    {
                        if (this.FlankDirection == TFlankDirection.Right)
                        {
                            item.FlankDirection = TFlankDirection.Left;
                        }
                        if (this.FlankDirection == TFlankDirection.Left)
                        {
                            item.FlankDirection = TFlankDirection.Right;
                        }
                    }
                    

                }

            }

            double Z00_;  // Stirnteilungsebene
            // profRes comes back by reference with the offset and DTooth used below.
            LinearPitchResults = LinearSplineMath.StirnTeilungsBerechnung(this.Nominals, this._Points, tipPoints.ToArray(), TInterval.NaN, TInterval.NaN, this.FlankDirection, ref profRes, out Z00_);
            Z00 = Z00_;

            this.ResultsNode.SetValue("z00", this.Z00);

            // Storing the fitted offset in the nominals means a later evaluation that falls back
            // to Nominals.Offset starts from this value.
            this.Nominals.Offset = profRes.Offset;
            this.ResultsNode.SetValue("offset", profRes.Offset);

            if (this.ToothPairingMode)
            {
                this.ResultsNode.SetValue("average_tooth_thickness_deviation", profRes.DTooth);
                this.ToothThicknessDeviation = profRes.DTooth;
                // Warns when the deviation exceeds a tenth of ToothThicknessR0, e.g. R0 2.0 gives
                // a limit of 0.2, so DTooth -0.25 warns; evaluation still continues.
                if (Math.Abs(profRes.DTooth) > 0.1 *Nominals.ToothThicknessR0)
                {
                    this.Workpiece?.Logger.Warn($"Pitch ID: {this.ID} - Deviation of actual tooththickness or gapwidth to nominal model {{75D2E8D0-360F-4FA4-B99A-FB0BEB36A109}}");
                }
            }


            // Sized from Nominals.Zz through CommonMath.RoundUp. Slots stay null where the offset
            // is NaN, and the accessors report those teeth as NaN.
            PitchFitResults = new TGearPitchFitResult[CommonMath.RoundUp(this.Nominals.Zz)];
            for (int i = 0; i < LinearPitchResults.Length; i++)
            {
                if (!LinearPitchResults[i].Offset.IsNaN())
                {
                    PitchFitResults[i] = new TGearPitchFitResult() { TransverseAngularDeviation = LinearPitchResults[i].TotalPitchDeviation, PhiBase = LinearPitchResults[i].Offset };
                }
            }
            

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            // Each enabled "calculate pitch" task runs on PitchFitResults with the reference
            // radius and helix angle in the transverse direction.
            foreach (IXMLDOMNode taskNode in this.EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
            {
                KernelMathLayer.GalreriaPitch.DoCalculate_Pitch(this.Workpiece, this, this.Nominals, this.PitchFitResults, this.Nominals.ReferenceRadius, this.Nominals.HelixAngle, taskNode, TDeviationDirection.Transverse);
            }

            return WorkpieceResult.NoError;

        }

        private TGearPitchFitResult[] PitchFitResults;

        /// <summary>
        /// Returns NaN for an index at or beyond Zz, before evaluation, or for a tooth without a
        /// result. Otherwise it shifts PhiBase by half the tooth thickness deviation turned into an
        /// angle at the reference radius. The sign comes from flank direction times orientation:
        /// with deviation 0.02, radius 10 and both factors 1, it subtracts 0.02 / 10 / 2 = 0.001.
        /// </summary>
        public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
        {
            if (AToothIndex >= this.Nominals.Zz)
            {
                return Double.NaN;
            }

            if (PitchFitResults == null)
            {
                return Double.NaN;
            }

            if (PitchFitResults[AToothIndex] == null)
            {
                return Double.NaN;
            }

            return PitchFitResults[AToothIndex].PhiBase - this.FlankDirection.AsDouble() * this.Nominals.NominalOrientation.AsDouble() * this.ToothThicknessDeviation / this.Nominals.ReferenceRadius / 2.0;
        }

        /// <summary>
        /// The index is checked against both ends of the array, unlike GetPitchAngleAtRadius.
        /// </summary>
        public double GetPitchHeight(int AToothIndex)
        {
            if (PitchFitResults == null || AToothIndex < 0 || AToothIndex >= PitchFitResults.Length || PitchFitResults[AToothIndex] == null)
                return double.NaN;
            return PitchFitResults[AToothIndex].Height;
        }

        public double GetPitchPlaneParameter()
        {
            return Z00;
        }

        /// <summary>
        /// Counts null slots too; zero before the basic evaluation.
        /// </summary>
        public int PitchParamCount()
        {
            if (PitchFitResults == null)
            {
                return 0;
            }

            return PitchFitResults.Length;
        }

        /// <summary>
        /// Z00 values of 3.5 and 1.0 give 2.5; any other kind of object gives NaN.
        /// </summary>
        double IDistancedObject.Dist(IDistancedObject AOtherObject)
        {
            if (AOtherObject is TLinearSplinePitch otherLinear)
            {
                return Math.Abs(this.Z00 - otherLinear.Z00);
            }

            if (AOtherObject is TRotorPitch other)
            {
                return Math.Abs(this.Z00 - other.Z00);
            }

            return Double.NaN;
        }

        /// <summary>
        /// Goes through the copy constructor, so the copy starts with pairing off and zero
        /// deviation.
        /// </summary>
        public IObjectNX CopyObject()
        {
            return new TLinearSplinePitch(this);
        }

        #endregion

    }
}
