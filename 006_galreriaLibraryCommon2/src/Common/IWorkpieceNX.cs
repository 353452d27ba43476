using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MSXML2;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Docu IWorkpieceNX
    // holds workpiece and provides main access to a Module
    // ========================================================================
    /// <summary>
    /// Holds workpiece and provides main access to a Module
    /// </summary>
    [Guid("F8D79738-EEE1-41B3-AC71-625F4074F894")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IWorkpieceNX
      : IStructureNX
    {
        /// <summary>
        /// This interface is an IUnknown COM interface. COM does not see .NET interface
        /// inheritance, so members of IStructureNX must be declared again with new to appear in
        /// this vtable. The vtable slots follow declaration order, so reordering members here
        /// breaks COM clients that were built against the existing layout.
        /// </summary>
        new IXMLDOMDocument3 DataStore { get; }
        new ILoggerNX Logger { get; set; }
        new string ModuleName { get; }

        // ======================== getter ===============================
        /// <summary>
        /// Gets structure related ressource data
        /// </summary>
        IXMLDOMElement ResultsNode { get; }

        // ======================== methods ===============================
        /// <summary>
        /// Add objects to be analyzed
        /// </summary>
        /// <param name="AName">'unique name'</param>
        /// <returns>objectresult-type, result could be: OTOK, OTOutOfMemory, OTInvalidParameter.</returns>
        IObjectNX AddObject(string AName);
        
        /// <summary>
        /// Execute evaluate task.
        /// </summary>
        /// <param name="ACallBack"> main to user interface callback backpointer for interrupts</param>
        /// <param name="AObject">evaluates desired object</param>
        /// <returns>OTOK if successful</returns>
        WorkpieceResult Evaluate(ICallbackNX ACallBack, IObjectNX AObject);
        
        /// <summary>
        /// Removes all objects from the workpiece.
        /// </summary>
        /// <returns>OTOK if successful.</returns>
        WorkpieceResult RemoveAllObjects();

        /// <summary>
        /// Removes an object from the workpiece.
        /// </summary>
        /// <returns>OTOK if successful.</returns>
        WorkpieceResult RemoveObject(IObjectNX AObject);

        /// <summary>
        /// Select objects related to mask
        /// </summary>
        /// <param name="AMask">formating string: '@name' or '@mask'</param>
        /// <returns>Objectlist with elements suits mask</returns>
        IObjectListNX SelectObjects(string AMask);
    }
}
// ----------------------------------- [EOF] -------------------------------------
