using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Docu ILoggableNX
    // Interface for accessing the Log-Object
    // ========================================================================
    /// <summary>
    /// Interface for accessing the logger object
    /// </summary>
    [Guid("CFD24EC5-44E0-4189-9142-FA6909E25E2F")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface ILoggableNX
    {
        /// <summary>
        /// Readable and writable, so a caller can swap in another ILoggerNX, such as a nested one
        /// from MakeContext.
        /// </summary>
        ILoggerNX Logger { get; set; }
    }
}
