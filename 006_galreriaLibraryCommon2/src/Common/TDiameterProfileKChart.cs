using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Information about one diameter profile circle evaluation.
	/// </summary>
	public class TDiameterProfileKChart : TKChart
	{
		/// <summary>
		/// Synchronize a profile circle evaluation to the data store.
		/// </summary>
		/// <param name="AKChartNode">Datastore element used as data backbone.</param>
		/// <remarks>
		/// For a profile diameter evaluation the data store node holds an involute profile.
		/// </remarks>
		public TDiameterProfileKChart(IXMLDOMNode AKChartNode)
			: base(AKChartNode)
		{
			// store the alignment range
			this._AlignmentRange = DOMDatastore.Get_DiameterInterval(AKChartNode.GetNode("range"), null);
		}

		/// <summary>
		/// Construct a contour for holding the profile deviation.
		/// </summary>
		/// <returns>New contour.</returns>
		protected override TContour CreateToleranceContour()
		{
			// The deviation contour is an involute profile, matching the involute profile held by
			// the datastore node.
			return new TInvoluteProfileContour();
		}

		/// <summary>
		/// Get alignment reference.
		/// </summary>
		/// <param name="AKChartNode">Datastore node for the profile circle evaluation.</param>
		/// <returns>2D location.</returns>
		protected override TVector2D ReadZeropoint(MSXML2.IXMLDOMNode AKChartNode)
		{
			// Stays NaN in both parts when zero_point is missing. A missing d or value attribute
			// leaves only that part as NaN.
			TVector2D Result = TVector2D.NaN;
			// pull out the zeropoint values as delivered from the api
			IXMLDOMNode lZeroPointNode = AKChartNode.GetNode("zero_point");
			if (lZeroPointNode != null)
			{
				Result.X = lZeroPointNode.GetAttributeValue("d", Double.NaN);
				Result.Y = lZeroPointNode.GetAttributeValue("value", Double.NaN);
			}
			return Result;
		}
	}
}
