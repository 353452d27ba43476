using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
	/// <summary>
	/// Status of the points of a measuring path.
	/// </summary>
	public static class MeasuringPathObject
	{
		/// <summary>
		/// a point the measuring program added to the path (estimated, not touched): left out where radii are taken from points
		/// </summary>
		public const StatusMask Status_PointFromIPS = StatusMask.Estimated;
	}
}
