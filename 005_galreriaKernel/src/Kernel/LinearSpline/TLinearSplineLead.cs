using System;
using Zenlelio.DortaRa.InvoluteNX;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
    /// <summary>Type representing helix object.</summary>
    /// <seealso cref="Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline.TLinearSplinePointObject" />
    /// <seealso cref="IMeasuringPointsObject" />
    public class TLinearSplineLead : TLinearSplinePointObject, IMeasuringPointsObjectNX
    {
        /// <summary>
        /// Gets the mean radius based on the available measuring points.
        /// </summary>
        /// <value>The value of the R00 measure.</value>
        public double R00 { get; private set; } = Double.NaN;

        /// <summary>
        /// Created in DoInit_ReadEvaluationInfo and stays null until then.
        /// </summary>
        protected TLeadRangeDefinitions RangeDefinitions;

        /// <summary>Initializes a new instance of the <see cref="T:Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline.TLinearSplineLead" /> class.</summary>
        /// <param name="AWorkpiece">parent workpiece object</param>
        /// <param name="AObjectManager">specialized object manager</param>
        /// <param name="ANominals">point object's nominals</param>
        /// <param name="AName">name and type representation of the object used by <see cref="T:Zenlelio.DortaRa.InvoluteNX.Expert.IInvoluteNXExpert" /></param>
        /// <exception cref="MissingFieldException">missing WOVP object for nominals creation</exception>
        /// <exception cref="InvalidOperationException">missing WOVP object for nominals creation</exception>
        public TLinearSplineLead(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TLinearSplineNominals ANominals, string AName) : base(AWorkpiece, AObjectManager, ANominals, AName)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TLinearSplineLead"/> class.
        /// </summary>
        /// <param name="ASourceObject">The source object.</param>
        public TLinearSplineLead(TLinearSplineLead ASourceObject) : base(ASourceObject)
        {
        }

        /// <summary>Sets the new bogen value.</summary>
        protected override void DoSetBogen()
        {
            TLinearSplinePointResultExtension.SetBogen(_Points, FilterMode.fmFilterProjectedLead, Nominals);
        }

        /// <summary>
        /// Performs the instance initialization based on information stored in the internal evaluation node.
        /// </summary>
        /// <returns>
        /// <c>WorkpieceResult.NoError</c> if successful, or a specific <see cref="T:Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult" /> otherwise.
        /// </returns>
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult ResultCode;

            if ((ResultCode = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return ResultCode;
                        
            // Ranges are read against the face width; if reading fails, HandleError supplies the
            // result code.
            RangeDefinitions = new TLeadRangeDefinitions(Nominals.FaceWidth);
                
            if (!RangeDefinitions.ReadRanges(EvaluationNode))
                return ResultCode = HandleError(RangeDefinitions);

            return ResultCode;
        }

        /// <summary>Performs the evaluation preparation.</summary>
        /// <param name="AEvaluationStage">the intended calculation stage</param>
        /// <returns>
        ///   <c>WorkpieceResult.NoError</c> if successful, or a specific <see cref="T:Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult" />
        ///   otherwise.
        /// </returns>
        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            WorkpieceResult ResultCode;

            if ((ResultCode = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
                return ResultCode;

            // Runs after the base preparation so that MeasuringPoints are available.
            DoStoreAveragePosition();

            return WorkpieceResult.NoError;
        }

        /// <summary>
        /// Calculates and stores the mean radius based on provided measuring points.
        /// </summary>
        private void DoStoreAveragePosition()
        {
            // With no points, R00 stays NaN and no r00 value is written.
            var Count = MeasuringPoints.Count;

            if (Count > 0)
            {
                var Mean = 0.0;

                for (var i = 0; i < Count; i++)
                    Mean += CommonMath.Hypot(MeasuringPoints[i].XYZ[0], MeasuringPoints[i].XYZ[1]);

                // Mean distance from the axis in the xy plane, e.g. points at (3,4) and (6,8) give
                // radii 5 and 10, so R00 = 7.5.
                R00 = Mean / Count;

                ResultsNode.SetValue("r00", R00);
            }
        }

        /// <summary>Gets the active test range to be used for evaluations.</summary>
        /// <param name="ARadius">The range object to be used for form evaluations.</param>
        /// <param name="AMainHeight">The range object to be used for evaluations.</param>
        /// <returns>
        ///   <c>WorkpieceResult.NoError</c> if successful, or a specific <see cref="T:Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult" />
        ///   otherwise.
        /// </returns>
        protected override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
        {
            ARadius = null;
            AMainHeight = null;

            // Only the Base range is used here, and only for its height; the radius comes from
            // root and tip radius.
            var MainRange = RangeDefinitions.Find(item => item.Type == RangeSpecific.Base);

            if (MainRange is null)
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, "missing evaluation_main_range", "{2C5F89A3-9141-405C-AB61-A30F1AE688E0}", WorkpieceResult.InvalidEvaluationInformation);

            // the radius range have to be spread due to turned angle + projection effect along the lead trace
            ARadius = new TInterval(Nominals.RootRadius, Nominals.TipRadius);
            // Widened by half its own length.
            ARadius.Spread(ARadius.Length / 2);

            // Rejects a degenerate interval, for example when root and tip radius coincide.
            if (ARadius.Length <= 1E-13)
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{6F069242-E922-4D15-91FA-7CB42EB2E1E2}", WorkpieceResult.InvalidEvaluationInformation);

            AMainHeight = new TInterval(MainRange.Z.Start, MainRange.Z.End);

            if (AMainHeight.Length <= 1E-13)
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, "invalid evaluation_main_range", "{D737FCA6-9F4B-4147-878C-F8EAFA722094}", WorkpieceResult.InvalidEvaluationInformation);

            return WorkpieceResult.NoError;
        }

        /// <summary>Performs copy operation and creates a new instance of this object.</summary>
        /// <returns>new object</returns>
        public IObjectNX CopyObject()
        {
            // Copies through the copy constructor, which shares the nominals with this instance.
            return new TLinearSplineLead(this);
        }
    }
}
