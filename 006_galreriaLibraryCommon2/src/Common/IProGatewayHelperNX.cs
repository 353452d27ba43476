using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Docu IProDateWayHelperNX
    // provides access to shared gear structures
    // ========================================================================
    /// <summary>
    /// Interface that provides access to a gear structures
    /// </summary>
    [Guid("2264779F-FAC1-4327-8808-DADFC6822BA7")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IProGatewayHelperNX
    {
        // ======================== methods ===============================
        /// <summary>
        /// gains shared object by name
        /// </summary>
        /// <param name="AModulname">given a unique module name</param> 
        /// <returns>Structure type: Operation... objects</returns>
        IStructureNX GetStructure(string AModulname);
    }
}
// ----------------------------------- [EOF] -------------------------------------
