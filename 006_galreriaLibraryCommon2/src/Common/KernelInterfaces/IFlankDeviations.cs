/*
 * Exposes flank deviations as lines: Lines() gives how many there are, and a line index selects
 * that line's average position, type, point count and indexed points.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.KernelInterfaces
{
	public interface IFlankDeviations
	{
		int Lines();

		double AveragePosition(int ALineIndex);

		string LineType(int ALineIndex);

		int LineCount(int ALineIndex);

		CommonResult GetFlankPointDeviation(int ALineIndex, int AIndex, out TVector2D Position, out double Deviation, out double RemainingDeviation, out double OriginalDeviation, out StatusMask AStatus);
	}
}
