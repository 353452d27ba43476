namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    /// <summary>
    /// Plain doubles go in and out, so the signature does not enforce units.
    /// </summary>
    public delegate double FuncConvertDiameterToModelBase(double ADiameter); // with MB ~ 2*R_Kopf
}
