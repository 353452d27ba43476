using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IObjectListNX
    // provides objects from a module
    // ========================================================================
    /// <summary>
    /// Provides objects from a module
    /// </summary>
    [Guid("1EB5DC8B-0D2C-446B-982B-31B76AC2FB5A")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IObjectListNX
    {
        // ======================== getter/setter ===============================
        /// <summary>
        /// Length of objectlist
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Access object by index instead of name
        /// </summary>
        /// <param name="AIndex">index of objectlist</param>
        /// <returns>Single object</returns>
        IObjectNX this[int AIndex] { get; }
    }
}
