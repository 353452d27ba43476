using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Docu IOutlineWorkpieceNX                                                    096
    // Provide access to the transformed, clean contours of the measured flank. Whole specrum is excluded.
    // Teeth counting is in mathematcal positive -> counterclockwise.
    // First tooth is at 0 degrees.
    // ATooth:    given index-range 1...n  -> inner coding: 0..n-1
    // ========================================================================
    /// <summary>
    /// Provide access to the transformed, clean contours of the measured flank. Whole specrum is excluded.
    /// Teeth counting is in mathematcal positive -> counterclockwise.
    /// First tooth is at 0 degrees.
    /// ATooth:    given index-range 1...n  -> inner coding: 0..n-1
    /// </summary>
    [Guid("4A7AB296-C235-4C8A-A8BB-A1E7079A73F8")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    public interface IOutlineWorkpieceNX
    {
        // ======================== methods ===============================
        IOutlineNX GetAxialShape();
        /// <summary>
        /// COM clients call these getters by vtable slot in declared order; inserting or reordering
        /// them shifts slots.
        /// </summary>
        IOutlineNX GetNormalShape();
        /// <summary>
        /// GetShape names no plane; the returned outline's Type property tells which
        /// RotordefinitionPlane applies.
        /// </summary>
        IOutlineNX GetShape();
        IOutlineNX GetTransversalShape();
    }
}
