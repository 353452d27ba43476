/*
 * Carries the values Fp, fp and fu, each NaN until assigned, plus flags saying whether fp and fu
 * are virtual.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer {
public class TPitchResult {
public double Fp = Double.NaN;
public double fp = Double.NaN, fu= Double.NaN;
public bool fp_virtual = false, fu_virtual = false;
public TPitchResult() {
}
}
} 
