/*
 * Declares the read-only nominal shape values an implementer exposes, a delegate that makes a
 * point result from a measuring point under a transformation, and NominalState levels numbered 0
 * to 4.
 */
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public interface IShapeNominals
    {
        double Mx { get; }
        double Gamma { get; }
        double Lead { get; }
        double Axialpitch { get; }
        THelixDirection HelixDirection { get; }
        TNominalShape Shape { get; }
        RotordefinitionPlane DefinitionPlane { get; }
    }

    public delegate PointResultType MakeTransformedPointFunc<PointResultType>(ITransformation ATransformation, TMeasuringPoint AMeasuringPoint);

    public enum NominalState
    {
        Unknown = 0,
        Fixed = 1,
        Estimated = 2,
        Calculated = 3,
        Final = 4,
    }
}
