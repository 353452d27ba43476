/*
 * Declares a COM interface, exposed through IUnknown, that extends the base point results with
 * per-index Alpha, Zeta and Ly values.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [Guid("250BE7E4-8D9B-4D47-8947-AACA193135F3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IInvolutePointResultsNX : IPointResultsNX
    {
        /// <summary>
        /// Writes the three values and the point's StatusMask through out parameters and reports
        /// success as a CommonResult code.
        /// </summary>
        CommonResult GetResultsFn(int AIndex, out double AAlpha, out double AZeta, out double ALy, out StatusMask AStatus);
    }
}
