/*
 * Declares a COM operation interface for an actual-to-actual comparison. It takes workpieces one
 * at a time through AddWorkpiece and runs through Execute with a callback, reporting results as
 * OperationResult codes.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IOperationActualActualComparisonNX
    // ========================================================================
    [Guid("1559E4C1-30A1-4251-85A7-6C330F435F16")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IOperationActualActualComparisonNX : IOperationNX, IStructureNX
    {
      /// <summary>
      /// These new declarations hide the same-named members of IOperationNX and IStructureNX. In
      /// C#, a single public member of the implementing class satisfies all of them.
      /// </summary>
      new MSXML2.IXMLDOMDocument3 DataStore { get; }
      new ILoggerNX Logger { get; set; }
      new string ModuleName { get; }
      new OperationResult Execute(ICallbackNX ACallBack);
      /// <summary>
      /// Reports success or failure of adding the workpiece as an OperationResult code.
      /// </summary>
      OperationResult AddWorkpiece(IWorkpieceNX AWorkpiece);
    }
}
