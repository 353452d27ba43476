/*
 * Declares a COM operation that pairs two rotor workpieces, assigned through MainRotor and
 * SecondRotor, on top of the re-declared structure and operation members.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  // ========================================================================
  // Documentation IOperationRotorPairingNX
  // ========================================================================
  [Guid("674F184E-C81A-4C8C-B6BE-3A52AE572CD2")]
  [ComVisible(true)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
  public interface IOperationRotorPairingNX : IOperationNX, IStructureNX
  {
    new MSXML2.IXMLDOMDocument3 DataStore { get; }
    new ILoggerNX Logger { get; set; }
    new string ModuleName { get; }
    /// <summary>
    /// Hides IOperationNX.Execute with the same signature, so one implementing method covers both.
    /// </summary>
    new OperationResult Execute(ICallbackNX ACallBack);
    /// <summary>
    /// Both rotor properties are independently gettable and settable.
    /// </summary>
    IWorkpieceNX MainRotor { get; set; }
    IWorkpieceNX SecondRotor { get; set; }
  }
}
