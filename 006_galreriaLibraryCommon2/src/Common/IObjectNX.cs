using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IObjectNX
    // gets a single object from workpiece
    // ========================================================================
    /// <summary>
    /// Gets an single object from workpiece
    /// </summary>
    [Guid("90094822-D434-4D02-8FA4-B7237ECD92F5")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IObjectNX
    {
        // ======================== getter/setter ===============================
        /// <summary>
        /// some reference id according to object
        /// </summary>
        int ID { get; }

        /// <summary>
        /// internal link of object
        /// </summary>
        IWorkpieceNX Parent { get; }

        /// <summary>
        /// Gets the results xml node of the object.
        /// </summary>
        MSXML2.IXMLDOMElement ResultsNode { get; }

        /// <summary>
        /// Gets the evaluation xml node of the object.
        /// </summary>
        MSXML2.IXMLDOMNode EvaluationNode { get; }
    }
}
// ----------------------------------- [EOF] -------------------------------------
