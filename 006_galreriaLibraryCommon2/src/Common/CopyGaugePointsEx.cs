using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Same as IGetCirclePoints.GetPoints, but adds an outline point index to the counting and
	/// circle location selection.
	/// </summary>
	public interface IGetCirclePointsByIndex
	{
		/// <summary>
		/// Returns reference to the readonly points interface for the given circle and location.
		/// </summary>
		/// <param name="ACounting"></param>
		/// <param name="ACirclePosition"></param>
		/// <param name="AOutlinePointIndex"></param>
		/// <param name="AReadMeasuringPointsNX"></param>
		/// <returns></returns>
		CommonResult GetPoints(int ACounting, TCircleLocation ACirclePosition, int AOutlinePointIndex, out IReadMeasuringPointsNX AReadMeasuringPointsNX);
	}
}
