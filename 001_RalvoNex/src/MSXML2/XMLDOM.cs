/*
 * Declares a COM interop interface for an XML DOM attribute node that inherits the node members
 * and adds a read-only name.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSXML2
{
    [ComImport, Guid("2933BF85-7B36-11D2-B20E-00C04F983E60")]
    public interface IXMLDOMAttribute : IXMLDOMNode
    {
        /// <summary>
        /// The getter is bound by dispatch ID 118, and its result is marshaled from a COM BSTR into
        /// a .NET string.
        /// </summary>
        [DispId(118)]
        string name { [MethodImpl(MethodImplOptions.InternalCall), DispId(118)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
