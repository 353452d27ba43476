/*
 * Holds three double values, which the one-argument constructor sets to the same number.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public struct PitchValues
    {
        public double fp;
        public double Fp;
        public double Fr;
        
        public PitchValues(double a)
        {
            fp = a;
            Fp = a;
            Fr = a;
        }
    }
}
