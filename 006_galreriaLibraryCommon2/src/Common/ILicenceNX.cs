/*
 * Declares a COM interface that takes a licence string and an ASanity string and reports the
 * outcome as a LicenceResult.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    [Guid("919FA25D-CA13-4ECD-B39A-F1670B7582D6")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface ILicenceNX
    {
        LicenceResult SetLicence(string ALicence, string ASanity);
    }
}
