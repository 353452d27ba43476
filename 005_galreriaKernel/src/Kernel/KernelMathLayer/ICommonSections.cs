/*
 * Section collection that adds a section built from a point results object whose point type
 * implements IFitPoint.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface ICommonSections<PointResultType> : ISections
        where PointResultType : IFitPoint
    {
        ISection AddSection(TCommonRootPointResultsObject<PointResultType> AObject);
    }
}
