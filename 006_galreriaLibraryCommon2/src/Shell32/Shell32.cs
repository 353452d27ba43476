/*
 * Imports the Shell FolderItem COM interface so managed code can read and rename an item and query
 * its link status. None of the members has a body: the runtime forwards each call to the COM
 * object by its DispId and marshals strings as BSTR. Warning 1591 is turned off because these
 * declarations carry no XML documentation.
 */
#pragma warning disable 1591

namespace Shell32
{
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport()]
    [Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
    [DefaultMember("Name")]
    public interface FolderItem
    {
        /// <summary>
        /// DispId 0 together with DefaultMember makes Name the default value for late-bound
        /// callers.
        /// </summary>
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [return: MarshalAsAttribute(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: MarshalAsAttribute(UnmanagedType.BStr)]
            [param: In()]
            set;
        }

        [DispId(1610743813)]
        object GetLink
        {
            [DispId(1610743813)]
            [return: MarshalAsAttribute(UnmanagedType.IDispatch)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        [DispId(1610743815)]
        bool IsLink
        {
            [DispId(1610743815)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    }
}
