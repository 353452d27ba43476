/*
 * Groups one point's tooth and spline numbers, point label, nomDeviation and curve parameter as a
 * mutable value type.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{

    public struct RotorSectionNomdev
    {
        public int toothNo;
        public int splineNo;
        public string nomPtNo;
        public double nomDeviation;
        public double curveParameter;
        public int toothIndex;
       

        /// <summary>
        /// The string argument fills nomPtNo, and toothNo and toothIndex are set from separate
        /// arguments.
        /// </summary>
        public RotorSectionNomdev(int tooth, int splno, string index, double dev, double clp,int toothindex)
        {
            toothNo = tooth; 
            nomPtNo = index;
            nomDeviation = dev;
            splineNo = splno;
            curveParameter = clp;
            toothIndex = toothindex;
        }
    }
}
