using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Interface for the calls of methods of the evaluation interface, that return callpoint results.
	/// </summary>
	public interface IGetFlankPoints
	{
		/// <summary>
		/// Returns reference to the collectpoint results interface for the given circle and location.
		/// </summary>
		/// <param name="ACounting"></param>
		/// <param name="AFlankDirection"></param>
		/// <param name="ACollectPointsNX"></param>
		/// <param name="ADiameterRange"></param>
		/// <param name="AHeightRange"></param>
		/// <returns>Success when AIndex is in range 0..Count-1.</returns>
		CommonResult GetFlankPoints(int ACounting, TFlankDirection AFlankDirection, out IPointResultsNX ACollectPointsNX, TInterval ADiameterRange, TInterval AHeightRange);
	}
}
