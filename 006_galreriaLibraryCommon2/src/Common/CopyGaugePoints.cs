using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// IUnknown-based COM interface extending IPointResultsNX. The Guid and member order define its
	/// layout for COM clients, so do not reorder members.
	/// </summary>
	[Guid("89E89343-BDA0-4461-AB5B-E43C1575C686")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[TypeLibType(TypeLibTypeFlags.FOleAutomation)]
	public interface ICopyGaugePointsNX : IPointResultsNX
	{
		/// <summary>
		/// Returns the working point with the given index together with its flank direction and tooth index.
		/// </summary>
		CommonResult GetWorkingPoint(int AIndex, out double AX, out double AY, out double AZ, out TFlankDirection AFlankDirection, out int AToothIndex);
	}

	/// <summary>
	/// Counting and circle location select the point set. It comes back through the out parameter,
	/// and success is reported in the result code.
	/// </summary>
	public interface IGetCirclePoints
	{
		/// <summary>
		/// Returns reference to the readonly points interface for the given circle and location.
		/// </summary>
		/// <param name="ACounting"></param>
		/// <param name="ACirclePosition"></param>
		/// <param name="AReadMeasuringPointsNX"></param>
		/// <returns></returns>
		CommonResult GetPoints(int ACounting, TCircleLocation ACirclePosition, out IReadMeasuringPointsNX AReadMeasuringPointsNX);
	}
}
