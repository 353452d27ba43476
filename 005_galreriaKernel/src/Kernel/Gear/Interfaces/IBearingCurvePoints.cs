/*
 * COM IUnknown interface giving indexed access to result pairs: ResultsCount gives the count, and
 * GetResults returns one reference and value with error info.
 */
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear.Interfaces
{
    [Guid("282115B8-5EF8-46CE-B104-63B059D6B9EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IBearingCurvePoints
    {
        [DispId(0x60010001)]
        int ResultsCount { get; }
        TErrorInfo GetResults(int AIndex, out double AReference, out double AValue);
    }
}
