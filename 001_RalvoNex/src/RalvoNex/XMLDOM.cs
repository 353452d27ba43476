using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2
{
    [ComImport, Guid("2933BF85-7B36-11D2-B20E-00C04F983E60"), TypeIdentifier]
    public interface IXMLDOMAttribute : IXMLDOMNode
    {
        [DispId(118)]
        string name { [MethodImpl(MethodImplOptions.InternalCall), DispId(118)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("2933BF96-7B36-11D2-B20E-00C04F983E60"), TypeIdentifier]
    public interface IXMLDOMDocument3 : IXMLDOMDocument2
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3f)]
        bool loadXML([In][MarshalAs(UnmanagedType.BStr)] string bstrXML);
    }
}
