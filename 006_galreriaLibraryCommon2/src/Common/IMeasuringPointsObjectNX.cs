using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IMeasuringPointsObjectNX
    // provides measurement point-data from one NX-module to another
    // in a object-style manner, as NX currently does not support sharing
    // interfaces (in contrary to actual objects) between modules
    // ========================================================================
    /// <summary>
    /// Provides measurement point-data from one NX-module to another
    /// in a object-style manner, as NX currently does not support sharing
    /// interfaces (in contrary to actual objects) between modules
    /// </summary>
    [Guid("6156D9F9-BC10-4C0B-89E2-F36957DE7822")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IMeasuringPointsObjectNX
    {
        // ======================== methods ===================================
        /// <summary>
        /// Obtains an actual valid and copied instance of the C# equivalent of an IMeasuringPointNX
        /// which is itself an IObjectNX
        /// in a object-style CLASS<=>INTERFACE workaround manner
        /// as NX currently does not support sharing interfaces
        /// (in contrary to actual objects) between modules
        /// </summary>
        /// <returns>A copy of the C# equivalent of an IMeasuringPointNX, which is itself an IObjectNX</returns>
        IObjectNX CopyObject();
    }
}
