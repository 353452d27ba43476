using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IObjectsNX
    // provides objects from a module
    // ========================================================================
    /// <summary>
    /// Provides object from a module
    /// </summary>
    [Guid("B080FCAD-AD6F-48D1-980B-D84AF50CE9B5")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IObjectsNX
    {
        // ======================== methods ===============================
        /// <summary>
        /// Select objects related to mask
        /// </summary>
        /// <param name="AMask">formating string: '@name' or '@mask'</param>
        /// <returns>Objectlist with elements suits mask</returns>
        IObjectListNX SelectObjects(string AMask);
    }
}
