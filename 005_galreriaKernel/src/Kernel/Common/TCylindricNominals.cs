/*
 * Adds the tip and root radii of cylindric parts to the nominals loaded from basic data, and tests
 * whether a radius falls between them.
 */
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Logger;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
	public abstract class TCylindricNominals : TNominals
	{
		public double RootRadius { get; internal set; }

		public double TipRadius { get; internal set; }

		/// <summary>
		/// After the base load succeeds, reads tip_diameter and root_diameter and halves each into
		/// a radius. It fails with GeneralError, recorded on the parent of the workpiece results
		/// node, when a value is missing (NaN) or not positive. The tip is checked first, so a bad
		/// tip returns before the root is read.
		/// </summary>
		protected override WorkpieceResult DoLoadNominals(IWorkpieceNX ARootWorkpiece, IXMLDOMNode ABasicdataNode)
		{
			WorkpieceResult LResult = base.DoLoadNominals(ARootWorkpiece, ABasicdataNode);
			if (LResult.IsNotOK())
			{
				return LResult;
			}
			this.TipRadius = ABasicdataNode.GetValue("tip_diameter", double.NaN) / 2.0;
			if (double.IsNaN(this.TipRadius) || this.TipRadius <= 0.0)
			{
				return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "invalid nominal_data (tip_diameter)", "{BC4EEAFC-187A-464A-8A81-B083C6F7B208}", WorkpieceResult.GeneralError);
			}
			this.RootRadius = ABasicdataNode.GetValue("root_diameter", double.NaN) / 2.0;
			if (double.IsNaN(this.RootRadius) || this.RootRadius <= 0.0)
			{
				return DOMDatastore.SetErrorInfo(ARootWorkpiece.ResultsNode.parentNode, ARootWorkpiece?.Logger, "invalid nominal_data(root_diameter)", "{BD3E4552-0F13-4F07-BEBF-1C81B8B15318}", WorkpieceResult.GeneralError);
			}
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Builds an interval from RootRadius to TipRadius and normalizes it before testing whether
		/// ARadius lies in it.
		/// </summary>
		public bool IsInFlankRange(double ARadius)
		{
			TInterval LFlankRange = new TInterval(RootRadius, TipRadius);
			LFlankRange.Normalize();
            if (ARadius.IsInInterval(LFlankRange))
			{
				return true;
			}
			return false;
		}
	}
}
