/*
 * Three status levels with implicit values 0, 1 and 2: Info, Warning, Error.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
	public enum MathLayerResultStatus
	{
		Info,
		Warning,
		Error
	}
}
