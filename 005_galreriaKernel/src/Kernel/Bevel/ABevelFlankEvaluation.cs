/*
 * Base for one bevel gear flank evaluation. During init it looks up which flank side it handles
 * and its evaluation node, then reads the evaluation info. When points are copied, it wraps each
 * measuring point, applies the given transformation and then shifts the point along Z by the
 * nominal offset.
 */
using System;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
	public abstract class TBevelFlankEvaluation : TCommonRootPointResultsObject<TBevelPointResult>
	{
		protected TBevelNominals Nominals;

		public TFlankDirection FlankDirection { get; protected set; }

		protected TBevelFlankEvaluation(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TBevelNominals ANominals, string AName)
			: base(AWorkpiece, AObjectManager, AName) => Nominals = ANominals;

		protected TBevelFlankNominals FlankNominals
		{
			// Depends on FlankDirection, which DoInitEvaluation sets, so reading this before init
			// uses whatever direction the property holds then.
			get { return Nominals.Flanks[FlankDirection]; }
		}

		protected override WorkpieceResult DoInitEvaluation()
		{
			WorkpieceResult workpieceResult = WorkpieceResult.NoError;
			if ((workpieceResult = base.DoInitEvaluation()).IsNotOK())
				return workpieceResult;

			TFlankDirection flankSide;

			// One call yields both the flank side and the evaluation node. It must come before
			// DoInit_ReadEvaluationInfo, because derived versions read EvaluationNode.
			if (((workpieceResult = GalreriaWorkpiece.GetObjectEvalInfo(this, out flankSide, out this._EvaluationNode)).IsNotOK()))
				return workpieceResult;
			this.FlankDirection = flankSide;

			if ((workpieceResult = this.DoInit_ReadEvaluationInfo()).IsNotOK())
				return workpieceResult;

			return WorkpieceResult.NoError;
		}



		protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
		{
			WorkpieceResult workpieceResult;

			if ((workpieceResult = base.DoCopyPoints(ATransformation)).IsNotOK())
				return workpieceResult;

			// Subtracting ZOffset lowers every transformed point; for example, with ZOffset 5 a
			// point transformed to z 12 ends at z 7.
			TVector3D offset = new TVector3D(0, 0, -this.Nominals.ZOffset);

			Array.Resize(ref this._Points, this.MeasuringPoints.Count);

			for (int i = 0; i < this.MeasuringPoints.Count; i++)
			{
				this._Points[i] = new TBevelPointResult(this.MeasuringPoints[i]);
				this._Points[i].XYZ = ATransformation.Transform(this._Points[i].XYZ) + offset;
				// TransformedXYZ keeps the shifted position in its own vector, next to XYZ.
				this._Points[i].TransformedXYZ = new TVector3D(this._Points[i].XYZ);
			}

			return WorkpieceResult.NoError;

		}

	}

}
