using System;
using System.Runtime.InteropServices;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    // ========================================================================
    // Documentation LicenceTimeCode
    // ========================================================================
    /// <summary>
    /// Validity state of the licence time
    /// </summary>
    [Guid("2D07A229-701A-4535-8B36-7B68B30CF088")]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    [ComVisible(true)]
    public enum LicenceTimeCode
    {
        /// <summary>
        /// valid
        /// </summary>
        OK = 1,
        /// <summary>
        /// time expired
        /// </summary>
        Expired = 2
      } 
    }
