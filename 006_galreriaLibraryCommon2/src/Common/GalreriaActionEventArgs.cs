/*
 * Carries one action's progress report to event handlers: its ID, state, a message and a progress
 * value, all fixed at construction.
 */
using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    public class GalreriaActionEventArgs : EventArgs
    {
        public double Progress { get; private set; }
        public string Message { get; private set; }
        public Guid ActionID { get; private set; }
        public GalreriaActionState State { get; private set; }
        /// <summary>
        /// Message defaults to an empty string and Progress to 1.0.
        /// </summary>
        public GalreriaActionEventArgs(Guid AActionID, GalreriaActionState AState, string AMessage = "", double AProgress = 1.0)
        {
            ActionID = AActionID;
            State = AState;
            Message = AMessage;
            Progress = AProgress;
        }
    }
}
