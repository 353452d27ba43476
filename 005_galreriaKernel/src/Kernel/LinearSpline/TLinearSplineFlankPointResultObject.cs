using System;
using Zenlelio.DortaRa.InvoluteNX;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
    /// <summary>Type representing an profile object.</summary>
    /// <seealso cref="TCommonRootPointResultsObject{TLinearSplinePointResult}" />
    /// <seealso cref="TCommonObjectPointResult" />
    public abstract class TLinearSplineFlankPointResultObject : TCommonRootPointResultsObject<TLinearSplinePointResult>
    {
        /// <summary>the required nominals</summary>
        public TLinearSplineNominals Nominals { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is pre-evaluated.
        /// </summary>
        /// <value><c>true</c> if this instance is pre-evaluated; otherwise, <c>false</c>.</value>
        protected bool IsPreEvaluated => _PreEvaluatedPointResults != null;

        /// <summary>Initializes a new instance of the <see cref="TLinearSplineFlankPointResultObject" /> class.</summary>
        /// <param name="ASourceObject">The source object to copy from.</param>
        protected TLinearSplineFlankPointResultObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TLinearSplineNominals ANominals, string AName)
            : base(AWorkpiece, AObjectManager, AName)
        {
            Nominals = ANominals;
        }

        /// <summary>
        /// The copy refers to the same nominals instance as the source.
        /// </summary>
        protected TLinearSplineFlankPointResultObject(TLinearSplineFlankPointResultObject ASourceObject) : base(ASourceObject)
        {
            Nominals = ASourceObject.Nominals;
        }

        /// <summary>Gets the flank direction of the current object.</summary>
        /// <value>The flank direction.</value>
        public TFlankDirection FlankDirection
        {
            get;
            protected set;
        }

        /// <summary>Performs the evaluation initialization.</summary>
        /// <returns>
        ///   <c>WorkpieceResult.NoError</c> if successful, or a specific <see cref="T:Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult" />
        ///   otherwise.
        /// </returns>
        protected override WorkpieceResult DoInitEvaluation()
        {
            WorkpieceResult ResultCode;

            if ((ResultCode = base.DoInitEvaluation()).IsNotOK())
                return ResultCode;

            TFlankDirection Direction;

            // FlankDirection is assigned only after the lookup succeeds, so a failed lookup leaves
            // the previous value.
            if ((ResultCode = GalreriaWorkpiece.GetObjectEvalInfo(this, out Direction, out _EvaluationNode)).IsNotOK())
                return ResultCode;

            FlankDirection = Direction;

            // Runs after _EvaluationNode is set, because derived classes read their ranges from
            // the evaluation node.
            if ((ResultCode = DoInit_ReadEvaluationInfo()).IsNotOK())
                return ResultCode;

            return WorkpieceResult.NoError;
        }

        /// <summary>Performs the object-specific point copying.</summary>
        /// <param name="ATransformation">intended point transformation</param>
        /// <returns>
        ///   <c>WorkpieceResult.NoError</c> if successful, or a specific <see cref="T:Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult" />
        ///   otherwise.
        /// </returns>
        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            WorkpieceResult ResultCode;

            if ((ResultCode = base.DoCopyPoints(ATransformation)).IsNotOK())
                return ResultCode;

            // Pre-evaluated results are copied one to one and ATransformation is not applied to
            // them.
            if (_PreEvaluatedPointResults != null)
            {
                _Points = new TLinearSplinePointResult[_PreEvaluatedPointResults.Count];

                for (var i = 0; i < _Points.Length; i++)
                {
                    _Points[i] = new TLinearSplinePointResult(_PreEvaluatedPointResults[i]);
                }

                return WorkpieceResult.NoError;
            }

            // One result per measuring point; XYZ is transformed and TransformedXYZ gets its own
            // vector built from the transformed value.
            _Points = new TLinearSplinePointResult[MeasuringPoints.Count];

            for (var i = 0; i < MeasuringPoints.Count; i++)
            {
                _Points[i] = new TLinearSplinePointResult(MeasuringPoints[i]);
                _Points[i].XYZ = ATransformation.Transform(_Points[i].XYZ);
                _Points[i].TransformedXYZ = new TVector3D(_Points[i].XYZ);
            }

            return WorkpieceResult.NoError;
        }
        
        /// <summary>Resets the evaluation results.</summary>
        /// <param name="AResetEvaluation">kind of reset evaluation</param>
        /// <returns>
        ///   <c>WorkpieceResult.NoError</c> if successful, or a specific <see cref="T:Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult" />
        ///   otherwise.
        /// </returns>
        public override WorkpieceResult DoResetEvaluation(ResetEvaluation AResetEvaluation)
        {
            WorkpieceResult ResultCode;

            if ((ResultCode = base.DoResetEvaluation(AResetEvaluation)).IsNotOK())
                return ResultCode;

            // Only a full reset drops the points and the transformation status; a partial reset
            // keeps them, so the points need not be copied again.
            if (AResetEvaluation.HasFlag(ResetEvaluation.Full))
            {
                _Points = null;
                PointTransformationStatus = PointTransformationSteps.None;
            }

            return WorkpieceResult.NoError;
        }

        /// <summary>Stores points from internal storage to the results node.</summary>
        /// <param name="AStoreAllPoints">
        ///   <c>true</c> if all points shall be stored; otherwise, <c>false</c> and
        ///   only points inside a range will be stored.
        /// </param>
        protected override void DoStorePoints(bool AStoreAllPoints)
        {
            // Requires _Points to be filled by DoCopyPoints. The count is written even when the
            // individual points are not.
            var Count = _Points.Length;
            var node = ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", Count);

            if (AStoreAllPoints)
            {
                for (var i = 0; i < Count; i++)
                {
                    var NewPoint = node.AddElement("point");
                    NewPoint.SetAttributeValue("x", _Points[i].OriginalXYZ.X);
                    NewPoint.SetAttributeValue("y", _Points[i].OriginalXYZ.Y);
                    NewPoint.SetAttributeValue("z", _Points[i].OriginalXYZ.Z);
                    NewPoint.SetAttributeValue("rT", _Points[i].TasterRadius);
                    // Stored as diameter, i.e. twice the nominal radius.
                    NewPoint.SetAttributeValue("d", _Points[i].NominalXYZ.Radius * 2, immutable: true);
                    NewPoint.SetAttributeValue("h", _Points[i].NominalXYZ.Z, immutable: true);
                    NewPoint.SetAttributeValue("f", _Points[i].F);
                    NewPoint.SetAttributeValue("u", _Points[i].NominalUVW[0], immutable: true);
                    NewPoint.SetAttributeValue("v", _Points[i].NominalUVW[1], immutable: true);
                    NewPoint.SetAttributeValue("w", _Points[i].NominalUVW[2], immutable: true);
                    // Written one-based from the zero-based ToothIndex.
                    NewPoint.SetAttributeValue("tooth_no", _Points[i].ToothIndex + 1);
                    NewPoint.SetAttributeValue("status", _Points[i].Status.ToString());
                }
            }
        }
        
        /// <summary>Gets a copy of point results.</summary>
        /// <param name="AIndex">the zero-based index of the intended point result</param>
        /// <param name="APointResult">
        ///   the new instance of <c>TLinearSplinePointResult</c> or <c>null</c> if
        ///   invalid index was requested.
        /// </param>
        /// <returns>
        ///   <c>true</c> on success, <c>false</c> otherwise
        /// </returns>
        public bool GetCopyOfPointResults(int AIndex, out TLinearSplinePointResult APointResult)
        {
            // _Points is null after a full reset, so this must follow DoCopyPoints.
            if (AIndex < 0 || AIndex >= _Points.Length)
            {
                APointResult = null;
                return false;
            }

            // A copy is handed out, so callers cannot alter the stored result.
            APointResult = new TLinearSplinePointResult(_Points[AIndex]);

            return true;
        }
    }
}
