using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IWorkpieceListNX
    // provides workpieces from a module
    // ========================================================================
    /// <summary>
    /// Provides workpieces from a module
    /// </summary>
    [Guid("420049B8-AEE1-41D5-B6BF-9A35ED2FD8DE")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IWorkpieceListNX
    {
        // ======================== getter/setter ===============================
        /// <summary>
        /// Length of workpiecelist
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Access workpiece by index instead of name
        /// </summary>
        /// <param name="AIndex">index of objectlist</param>
        /// <returns>Single object</returns>
        IWorkpieceNX this[int AIndex] { get; }
    }
}
