/*
 * Section with a generic point result type: exposes its points and measuring points, copies points
 * through a transformation, and filters them by base radius and angle.
 */
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public interface ICommonSection<PointResultType> : ISection
    {
        PointResultType[] Points { get; }
        void CopyPoints(ITransformation ATransformation);
        TErrorInfo FilterPoints(double ARadiusbase, double ABetabase);
        IEnumerable<TMeasuringPoint> MeasuringPoints { get; }
    }
}
