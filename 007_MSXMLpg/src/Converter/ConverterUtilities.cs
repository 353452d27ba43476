/*
 * Helpers for converting old nodes: one copies the regression values x0, x1 and x2 from source to
 * target, the other rewrites old path segment names.
 */
using MSXML2;
using System.Text;

using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Converter
{
	internal static class ConverterUtilities
	{
		#region Funktionen

		internal static void TransferRegression(IXMLDOMNode ASourceNode, IXMLDOMNode ATargetNode)
		{
			string[] lNames = { "x0", "x1", "x2" };
			foreach (string lName in lNames)
				ATargetNode.TransferValue(ASourceNode, lName);
		}

		internal static string PathConvert(this string APath)
		{
			StringBuilder lNewPath = new StringBuilder(APath);
			lNewPath.Replace("tooth_no", "counting_no");
			// Both old names map to counting_no, and every occurrence is replaced, including
			// inside longer names.
			lNewPath.Replace("thread", "counting_no");
			
			return lNewPath.ToString();
		}
		#endregion
	}
}
