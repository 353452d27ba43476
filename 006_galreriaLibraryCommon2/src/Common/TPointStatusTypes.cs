using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Base class for holding point status flags.
    /// </summary>
    public abstract class TPointStatus : IPointStatus
    {
        #region IPointStatus Members

        /// <summary>
        /// Current status of the point.
        /// </summary>
        public StatusMask Status
        {
            // PermanentInvalid can only be set through ResetStatus or a derived class. SetFlags
            // filters it out and ClearFlags always keeps it.
            get;
            protected set;
        }

        /// <summary>
        /// Set some status indication flags.
        /// </summary>
        /// <param name="AStatusMask">Flags to set.</param>
        public void SetFlags(StatusMask AStatusMask)
        {
            // get all derived flags, except the permanent
            this.Status |= (AStatusMask & ~StatusMask.PermanentInvalid);
        }

        /// <summary>
        /// Reset some status indication flags.
        /// </summary>
        /// <param name="AStatusMask">Flags to clear.</param>
        public void ClearFlags(StatusMask AStatusMask)
        {
            // get all derived flags
            this.Status = (StatusMask)((uint)this.Status & (~(uint)AStatusMask | (uint)StatusMask.PermanentInvalid));
        }

        /// <summary>
        /// Preserve some flags, reset everything.
        /// </summary>
        /// <param name="AStatusMask">Flags to preserve.</param>
        /// <remarks>
        /// Everythinng not preserved gets cleared.
        /// Every is nothing permanent invalid is
        /// preserved.
        /// </remarks>
        public void ResetStatus(StatusMask AStatusMask)
        {
            // AStatusMask replaces every other flag. For example, Status A|PermanentInvalid
            // followed by ResetStatus(B) gives B|PermanentInvalid.
            this.Status = AStatusMask | (this.Status & StatusMask.PermanentInvalid);
        }

        #endregion
    }
}
