using System.Runtime.InteropServices;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region IChannelNX

    /// <summary>
    /// ACallback for optional callback to caller with Notify(IXMLDomNode AInfo, object AParam). If not set to null NXDataUit could get  informations.
    /// </summary>
    [Guid("133D955A-9487-445F-A66D-BF1DC68E47C5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)] // = TUIDL.Types.dwDispatchable
    [ComVisible(true)]
    public interface ICallbackNX
    {
        /// <summary>
        /// The return value reaches COM clients under this alias. Abort is -1 and Continue is 0.
        /// </summary>
        [return: ComAliasName("WorkpieceNX.CallbackCodeNX")]
        CallbackCodeNX Notify(IXMLDOMDocument3 AInfo, object AParam);
    }

    /// <summary>
    /// IUnknown-based COM interface: the Guid and member order define the vtable. Reordering or
    /// inserting members breaks existing COM clients unless the Guid changes as well.
    /// </summary>
    [Guid("DE56FD22-59C0-4D6D-A8BE-FD20C2EA363F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)] // = TUIDL.Types.dwDispatchable
    [ComVisible(true)]
    public interface IChannelNX
    {
        /// <summary>
        /// NXComponent Name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// NXComponent Logger
        /// </summary>
        ILoggerNX Logger { get; set; }

        /// <summary>
        /// NXApplication execute entry point
        /// </summary>
        /// <param name="ACommand"></param>
        /// <param name="AStructure"></param>
        /// <param name="AConfig"></param>
        /// <param name="AInfo"></param>
        /// <returns>ApplicationResult.Success if nothing dramatic happened.</returns>
        ChannelResult ExecuteCommand(string ACommand, IStructureNX AStructure, IXMLDOMDocument3 AConfig, IXMLDOMDocument3 AInfo, ICallbackNX ACallback);
    }
    #endregion

    #region IChannelWndNX

    /// <summary>
    /// Same shape as IChannelNX. ExecuteCommand additionally takes a window owner handle, and takes
    /// an IWorkpieceNX instead of an IStructureNX.
    /// </summary>
    [Guid("BBE3D7B9-7BC4-4874-80D1-BE818F6503BA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)] // = TUIDL.Types.dwDispatchable
    [ComVisible(true)]
    public interface IChannelWndNX
    {
        string Name { get; set; }
        ILoggerNX Logger { get; set; }
        ChannelResult ExecuteCommand(int AWindowsOwnerHandle, string ACommand, IWorkpieceNX AGear, IXMLDOMDocument3 AConfig, IXMLDOMDocument3 AInfo, ICallbackNX ACallBack);
    }

    #endregion
}
