/*
 * Event data deriving from EventArgs that carries one read-write NumericProperty value.
 */
using System;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.XXXCommon
{
    public class GalreriaUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// The setter is public, so any code holding these args can replace the value.
        /// </summary>
        public NumericProperty Source
        {
            get;
            set;
        }
    }
}
