/*
 * Base for point results objects, turning the stored measuring points into TPointResult entries
 * whenever points are copied under a transformation.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Logger;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
	public abstract class TCommonPointResultsObject : TCommonRootPointResultsObject<TPointResult>
	{
        protected TCommonPointResultsObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, string AName) : base(AWorkpiece, AObjectManager, AName)
        {
        }

        protected TCommonPointResultsObject(TCommonPointResultsObject ASourceObject) : base(ASourceObject)
        {
        }

        /// <summary>
        /// Runs the base copy first and returns its failure unchanged. It then rebuilds _Points
        /// from MeasuringPoints with one entry per point, transforms each XYZ and sets
        /// TransformedXYZ to a new vector holding the same transformed coordinates.
        /// </summary>
        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
		{
			WorkpieceResult LResult10;
			if ((LResult10 = base.DoCopyPoints(ATransformation)).IsNotOK())
			{
				return LResult10;
			}
			this._Points = new TPointResult[base.MeasuringPoints.Count];
			for (int LIndex = 0; LIndex < base.MeasuringPoints.Count; LIndex++)
			{
                this._Points[LIndex] = new TPointResult(base.MeasuringPoints[LIndex]);
                this._Points[LIndex].XYZ = ATransformation.Transform(this._Points[LIndex].XYZ);
                this._Points[LIndex].TransformedXYZ = new TVector3D(this._Points[LIndex].XYZ);
            }
			return WorkpieceResult.NoError;
		}
    }
}
