/*
 * Declares one method that reads ranges from an MSXML DOM node, returning a bool.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common.Kernel
{
	public interface IRangeDefinitions
	{
		bool ReadRanges(MSXML2.IXMLDOMNode AEvaluationNode);
	}
}
