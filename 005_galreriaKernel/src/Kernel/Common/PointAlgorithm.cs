/*
 * Declares a generic delegate that builds a pair object from two point-result objects and the ID
 * of the generating task.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;


namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
    public delegate PairType CreatePairAction<PairType, PointObjectType, PointResultType>(
                PointObjectType APointObject1, PointObjectType APointObject2, int AGeneratedbyTaskID)
                    where PointObjectType : TCommonRootPointResultsObject<PointResultType>
                    where PointResultType : IFitPoint;
}
