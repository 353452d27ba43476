/*
 * Lets an object hand out its transformation through a read-only property.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	public interface IGetTransformationInfo
	{
		ITransformation Transformation { get; }
	}
}
