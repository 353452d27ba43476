using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MSXML2;


namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation WorkpieceResult_e
    // List of possible results of IKWorkpieceNX methods
    // ========================================================================
    /// <summary>
    /// List of possible results of IKWorkpieceNX methods
    /// </summary>
    [Guid("15AA3E34-D8F8-4A37-A13B-DD7620B36737")]
    [ComVisible(true)]
    public enum WorkpieceResult : uint
    {
        NoError = 0x00000000,

        ObjectNotFound = 9,
        InvalidNominalParameter = 16,
        InvalidEvaluationInformation = 32,
        EvaluationFailed = 48,
        EvaluationCanceled = 4096,
        NoLicence = 82,
        DataAccessError = 256,
        GeneralError = 0x0FFFFFFF,
    }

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
