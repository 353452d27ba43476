/*
 * Exposes deviation data as indexed entries, with each count property paired to an indexed getter
 * that returns its values through out parameters and yields a CommonResult. Points for one object
 * are read the same way, counted by ObjectPointCount for that object ID.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.KernelInterfaces
{
	public interface ICompositeDeviations
	{
		int DeviationsCount { get; }
		int WavinessDeviationsCount { get; }

		double Offset { get; }

		CommonResult GetDeviations(int AIndex, out double Position, out double Deviation, out double ShortTermDeviation, out double WavinessValue, out int ID, out StatusMask AStatus);
		CommonResult GetWavinessDeviations(int AIndex, out double Position, out double Deviation, out double WavinessValue, out int ID, out StatusMask AStatus);

		int ObjectPointCount(int AObjectID);
		CommonResult GetObjectPointDeviations(int AObjectID, int AIndex, out double Position, out double Deviation, out StatusMask AStatus);
	}
}
