/*
 * Exposes an element count as a method rather than a property.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public interface ICount
	{
		int Count();
	}
}
