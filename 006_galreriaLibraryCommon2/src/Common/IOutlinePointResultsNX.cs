using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IOutlinePointResultsNX
    // provides data from profile line points
    // ========================================================================
    /// <summary>
    /// Provides data from a spline shape lines profile points
    /// </summary>
    [Guid("522209EC-8214-4D1B-85FD-02E7579C4940")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IOutlinePointResultsNX : IPointResultsNX
    {
        // ======================== methods ===============================
        /// <summary>
        /// Provides point data of spline profile points
        /// </summary>
        /// <param name="AIndex">Profile point index</param>
        /// <param name="AF">Parameter of (normed) spline</param> 
        /// <param name="AT">Parameter of tooth outline</param>
        /// <param name="AV">Parameter of tooth</param>
        /// <param name="ATooth">Tooth index of point</param>
        /// <param name="AStatus">point status</param>
        /// <returns>AKCommonResult - see CommonResult_e for details</returns>
        CommonResult GetResults(int AIndex,
            out Double AF, out Double AT,
            out Double AV, out Int32 ATooth,
            out StatusMask AStatus);
    }
}
