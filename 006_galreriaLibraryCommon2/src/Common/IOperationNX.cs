/*
 * Declares the COM base for operations: a structure that also exposes a list of workpieces. Each
 * operation runs through Execute with an ICallbackNX and returns an OperationResult.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IOperationNX
    // base Interface of IOperation structures
    // ========================================================================
    /// <summary>
    /// Base Interface of the IOperation structures
    /// </summary>
    [Guid("68C2A1E7-A354-4772-9F3D-224D1C83B302")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IOperationNX : IStructureNX
    {
      /// <summary>
      /// The new keyword hides the IStructureNX members of the same name, so they also appear in
      /// this interface's own COM layout.
      /// </summary>
      new MSXML2.IXMLDOMDocument3 DataStore { get; }
      new ILoggerNX Logger { get; set; }
      new string ModuleName { get; }
      /// <summary>
      /// The list is read-only here; IWorkpieceListNX offers only Length and an index getter.
      /// </summary>
      IWorkpieceListNX Workpieces { get; }
      OperationResult Execute(ICallbackNX ACallBack);
    }
}
