/*
 * Declares a COM operation interface built around one master workpiece that is read and written
 * through the Master property. It also re-declares the structure and operation members with new.
 */
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IOperationMasterNX
    // ========================================================================
    [Guid("D5F45AED-D63B-4D98-A5A4-3A41EC6C8AD5")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IOperationMasterNX : IOperationNX, IStructureNX
    {
      new MSXML2.IXMLDOMDocument3 DataStore { get; }
      new ILoggerNX Logger { get; set; }
      new string ModuleName { get; }
      /// <summary>
      /// Hides the IOperationNX Execute with an identical signature, so one implementation serves
      /// both interfaces.
      /// </summary>
      new OperationResult Execute(ICallbackNX ACallBack);
      /// <summary>
      /// The property has both a getter and a setter, so the master workpiece can be replaced on an
      /// existing operation.
      /// </summary>
      IWorkpieceNX Master
      {
        get;
        set;
      }
    }
}
