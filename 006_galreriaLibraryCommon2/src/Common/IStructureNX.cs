using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation IStructureNX
    // base Interface of NX structures
    // ========================================================================
    /// <summary>
    /// Base Interface of the NX structures
    /// </summary>
    [Guid("478C4AE5-BA8E-4CA2-A324-D3364FD7085B")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IStructureNX
    {
      /// <summary>
      /// Each derived NX interface redeclares these with new, so a signature change here needs
      /// matching changes there.
      /// </summary>
      MSXML2.IXMLDOMDocument3 DataStore { get; }
      ILoggerNX Logger { get; set; }
      string ModuleName { get; }
    }

}
