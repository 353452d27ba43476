using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
    /// <summary>
    /// Unknown is the first member, so it is the default value of this enum.
    /// </summary>
    internal enum HelixFitMode
    {
        /// <summary>
        /// Fitting turned into master, usual mode
        /// </summary>
        Unknown,

        /// <summary>
        /// Fit a circle in XZ
        /// </summary>
        Circle,

        /// <summary>
        /// Fit a cylinder in X,Y,Z
        /// </summary>
        Cylinder,
    }


}
