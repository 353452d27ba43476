/*
 * Computes gear evaluation results and writes them into XML result nodes. The K-chart overrun
 * value is checked, computed and flagged as out of tolerance when positive. For profile and lead
 * twist, the public entry points choose the feature suffixes, the upper and lower names and the
 * sort order, then hand off to DoCalculateTwist. That method walks both flanks and every level,
 * groups matching fH feature nodes into TwistClass instances and sorts each group's deviations by
 * location. It takes the largest per-group RH value per level and has SaveTwist write one vector
 * per direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
	public static class GalreriaKChart
	{
		/// <summary>
		/// Creates the kchart_overrun result node and reports a missing chart or an unusable base
		/// range on that node. Otherwise it stores the overrun computed by the chart over all range
		/// points.
		/// </summary>
		internal static WorkpieceResult DoCalculateKChartOverrun<RangeDefinition>(TCommonRootObject APointObject, TRangeRegressions<RangeDefinition> ARangeRegressions, IXMLDOMNode ATaskNode, TKChart AKChart, double AShift) where RangeDefinition : TRangeSwatch
		{
			IXMLDOMNode kChartOverrunNode;
			// A null node means the feature was not requested, so the method returns without an
			// error.
			if ((kChartOverrunNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "kchart_overrun"))) == null)
				return WorkpieceResult.NoError;

			if (AKChart == null)
			{
				// invalid <evaluation_option>
				return DOMDatastore.SetErrorInfo(kChartOverrunNode, APointObject,
					"invalid evaluation_option",
					"{B1E8EBFB-3A96-45AD-8B4E-E82FBFCA2E84}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}

			// Only the range typed as Base is checked, but the overrun below is computed from
			// every point of the regression set.
			TRangeRegression<RangeDefinition> rangeRegression = ARangeRegressions.Find(item => item.Definition.Type == RangeSpecific.Base);
			if (rangeRegression == null || rangeRegression.Regression.IsNaN)
			{
				// <evaluation_main_range> is not available
				return DOMDatastore.SetErrorInfo(kChartOverrunNode, APointObject,
					"invalid evaluation_main_range",
					"{833E0785-E1BA-4890-B26C-1F88C75107FE}", ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}

			double kchartOverrun = AKChart.CalculateOverrun(ARangeRegressions.Points, AShift);

			// Comparisons with NaN are false, so NaN, zero, negatives and anything up to 1e-13
			// leave the node without a value or ooT flag.
			if (kchartOverrun > 1e-13)
			{
				kChartOverrunNode.SetAttributeValue("value", kchartOverrun);
				kChartOverrunNode.SetAttributeValue("ooT", true);
			}

			// The shift is recorded whenever the method reaches this point, whether or not an
			// overrun was flagged.
			kChartOverrunNode.SetValue("@shift", AShift);

			return WorkpieceResult.NoError;
		}
	}

	/// <summary>
	/// Maps TIntersectionMode values to the option strings read from the task node and back; both
	/// switches use the same four constants.
	/// </summary>
	public static class IntersectionModeExtension
	{
		public const string C_VDI_2607_MaxMin = "VDI 2607:2000-02";
		public const string C_Volvo_AbsObenUnten = "VOLVO 5082.81:2004-04";
		public const string C_VDI_2612_ObenUnten = "VDI 2612:2018-11";
		public const string C_BOSCH = "BOSCH F03ZY0003Z:2022-11";

		public static string ConvertToString(this TIntersectionMode AIntersectionMode)
		{
			switch (AIntersectionMode)
			{
				case TIntersectionMode.VDI_2607_MaxMin:
					return C_VDI_2607_MaxMin;
				case TIntersectionMode.Volvo_AbsObenUnten:
					return C_Volvo_AbsObenUnten;
				case TIntersectionMode.VDI_2612_ObenUnten:
					return C_VDI_2612_ObenUnten;
				case TIntersectionMode.BOSCH:
					return C_BOSCH;
			}

			// Any enum value without a case, for example an undefined cast integer, throws instead
			// of returning a string.
			throw new IndexOutOfRangeException(AIntersectionMode.ToString());
		}

		/// <summary>
		/// An unrecognised string, null included, matches no case. It is passed to AFallback, if
		/// one is given, and ADefault is returned.
		/// </summary>
		public static TIntersectionMode TryConvertToIntersectionMode(this string AString,
			TIntersectionMode ADefault, Action<string> AFallback = null)
		{
			switch (AString)
			{
				case C_VDI_2607_MaxMin:
					return TIntersectionMode.VDI_2607_MaxMin;
				case C_Volvo_AbsObenUnten:
					return TIntersectionMode.Volvo_AbsObenUnten;
				case C_VDI_2612_ObenUnten:
					return TIntersectionMode.VDI_2612_ObenUnten;
				case C_BOSCH:
					return TIntersectionMode.BOSCH;
			}

			if (AFallback != null) AFallback(AString);
			return ADefault;
		}
	}

	/// <summary>
	/// Collects deviation/location pairs for one group of equal fH feature nodes on one level and
	/// derives the twist values from their order along the location axis.
	/// </summary>
	internal class TwistClass
	{
		readonly List<Single_fH> List_fH;
		/// <summary>
		/// Chooses whether the list is kept in descending or ascending order of location, so First
		/// and Last mean lower or upper end depending on the caller.
		/// </summary>
		bool _OrderInvert;
		internal readonly IXMLDOMNode OperatingNode;

		public double EndRange_fH
		{
			get
			{
				// The four range properties return NaN for an empty list, so every RH derived from
				// them is NaN in that case.
				return !FluentInterface.IsNullOrEmpty(List_fH) ? List_fH.Last().Deviation : double.NaN;
			}
		}

		public double StartRange_fH
		{
			get
			{
				return !FluentInterface.IsNullOrEmpty(List_fH) ? List_fH.First().Deviation : double.NaN;
			}
		}

		public double Max_fH
		{
			get { return !FluentInterface.IsNullOrEmpty(List_fH) ? List_fH.Max(t => t.Deviation) : double.NaN; }
		}

		public double Min_fH
		{
			get { return !FluentInterface.IsNullOrEmpty(List_fH) ? List_fH.Min(t => t.Deviation) : double.NaN; }
		}

		internal TwistClass(IXMLDOMNode ANode, bool AOrderInvert)
		{
			OperatingNode = ANode;
			List_fH = new List<Single_fH>();
			_OrderInvert = AOrderInvert;
		}

		internal bool Add(double ADeviation, double ALocation)
		{
			// A pair is rejected only when both values are non-finite. A pair with just one
			// non-finite value is still stored and counted.
			if (ADeviation.IsInfinityOrNaN() && ALocation.IsInfinityOrNaN())
				return false;

			var single_fh = new Single_fH
			{
				Deviation = ADeviation,
				Location = ALocation
			};

			List_fH.Add(single_fh);

			// The list is re-sorted after each insertion, keeping First and Last at the location
			// extremes at all times.
			if (_OrderInvert) List_fH.SortDescending(t => t.Location);
			else List_fH.SortAscending(t => t.Location);

			return true;
		}

		struct Single_fH
		{
			internal double Deviation;
			internal double Location;
		}

		/// <summary>
		/// Example with deviations [2, 5, 3] in location order: MaxMin gives 5-2=3, Volvo gives
		/// |3-2|=1, and VDI 2612 and BOSCH both give 3-2=1. Any other mode returns NaN.
		/// </summary>
		internal double GetRH(TIntersectionMode AMode)
		{
			switch (AMode)
			{
				case TIntersectionMode.VDI_2607_MaxMin:
					return Max_fH - Min_fH;
				case TIntersectionMode.Volvo_AbsObenUnten:
					return Math.Abs(EndRange_fH - StartRange_fH);
				case TIntersectionMode.VDI_2612_ObenUnten:
				case TIntersectionMode.BOSCH:
					return EndRange_fH - StartRange_fH;
			}

			return double.NaN;
		}

		/// <summary>
		/// Only BOSCH mode with an odd count of at least 3 has a defined centre. For [2, 5, 3] the
		/// centre index is (3-1)/2=1, so the upper value is 3-5=-2 and the lower value is 2-5=-3.
		/// </summary>
		internal double GetUpperRH(TIntersectionMode AMode)
		{
			if (AMode != TIntersectionMode.BOSCH) return double.NaN;

			var count = List_fH.Count;
			if (count < 3 || count.IsEven()) return double.NaN;

			var centerDeviation = List_fH.ElementAt((count - 1)/2).Deviation;
			return EndRange_fH - centerDeviation;
		}

		internal double GetLowerRH(TIntersectionMode AMode)
		{
			if (AMode != TIntersectionMode.BOSCH) return double.NaN;

			var count = List_fH.Count;
			if (count < 3 || count.IsEven()) return double.NaN;

			var centerDeviation = List_fH.ElementAt((count - 1) / 2).Deviation;
			return StartRange_fH - centerDeviation;
		}
	}

	public static class GalreriaIntersection
	{
		public static WorkpieceResult DoCalculate_ProfileTwist<NominalsType>(TRootWorkpiece<NominalsType> AWorkpiece, IXMLDOMNode ATaskNode)
			where NominalsType : TNominals
		{
			// The Traditional orientation keeps ascending location order with _top as upper. Any
			// other orientation swaps the names and inverts the order.
			if (AWorkpiece.Nominals.NominalOrientation == TNominalOrientation.Traditional)
				return DoCalculateTwist(AWorkpiece, ATaskNode, "profile", "alpha", "z00", "_top", "_bottom");

			return DoCalculateTwist(AWorkpiece, ATaskNode, "profile", "alpha", "z00", "_bottom", "_top", true);
		}

		public static WorkpieceResult DoCalculate_LeadTwist<NominalsType>(TRootWorkpiece<NominalsType> AWorkpiece, IXMLDOMNode ATaskNode)
			where NominalsType : TNominals
		{
			// External gearing uses _tip as the upper name in ascending order. Otherwise the names
			// are swapped and the order is inverted.
			if (AWorkpiece.Nominals.InternalExternal == TInternalExternal.External)
				return DoCalculateTwist(AWorkpiece, ATaskNode, "lead", "beta", "r00", "_tip", "_root");

			return DoCalculateTwist(AWorkpiece, ATaskNode, "lead", "beta", "r00", "_root", "_tip", true);
		}

		static WorkpieceResult DoCalculateTwist<NominalsType>(
			TRootWorkpiece<NominalsType> AWorkpiece, IXMLDOMNode ATaskNode,
			string APOName, string ASuffix, string ALocationString, string AUpperName, string ALowerName, bool AOrderInvert = false)
			where NominalsType : TNominals
		{
			WorkpieceResult result = WorkpieceResult.NoError;

			IXMLDOMNode twistNode, twistUpperNode, twistLowerNode;

			// The non-short-circuit & makes all three result nodes get created. The method leaves
			// early only when none of them was requested.
			if ((twistNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode,
				DOMDatastore.GetFeatureNode(ATaskNode, "RH" + ASuffix))) == null &
				(twistUpperNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode,
				DOMDatastore.GetFeatureNode(ATaskNode, "RH" + ASuffix + AUpperName))) == null &
				(twistLowerNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AWorkpiece.ResultsNode,
				DOMDatastore.GetFeatureNode(ATaskNode, "RH" + ASuffix + ALowerName))) == null)
				return WorkpieceResult.NoError;

			// An unknown mode string sets result to InvalidEvaluationInformation and logs it.
			// Evaluation still goes on with VDI_2607_MaxMin, and that error is returned at the end
			// unless no results were stored.
			TIntersectionMode intersectionMode = DOMDatastore.GetOption(ATaskNode, "mode",
				IntersectionModeExtension.ConvertToString(TIntersectionMode.VDI_2607_MaxMin)).
				TryConvertToIntersectionMode(TIntersectionMode.VDI_2607_MaxMin,
				str_fitMode =>
				{
					result = WorkpieceResult.InvalidEvaluationInformation;
					AWorkpiece.Logger?.Error("invalid intersection mode  : \'" + str_fitMode + "\' {7B06CBFF-530E-4A4C-A60E-B04F222D0348}");
				});

			int tid = DOMDatastore.GetOption(ATaskNode, "tid", -1);
			string sPath = DOMDatastore.GetParameter(DOMDatastore.GetOptionNode(ATaskNode, "source"), "path", "*");

			// Zz rounded up gives the number of levels. Zero levels produce no results, which
			// leads to the EvaluationError branch at the end.
			int levelCount = AWorkpiece.Nominals.Zz.RoundUp();
			if (levelCount < 0) return WorkpieceResult.InvalidEvaluationInformation;

			bool signInverted = DOMDatastore.GetOption(ATaskNode, "sign_inverse", false);

			// For lead twist, the Volvo absolute difference is replaced by the signed VDI 2612
			// difference.
			if (intersectionMode == TIntersectionMode.Volvo_AbsObenUnten && APOName == "lead")
				intersectionMode = TIntersectionMode.VDI_2612_ObenUnten;

			// Two fH nodes belong to the same TwistClass only when these attributes and child
			// nodes compare equal.
			var checkList = new List<string>
			{
				"@name", "@sign", "projection", "@angle"
			};

			var resultCount = 0;

			string[] directions = new[] {"left", "right"};
			for (int directionIndex = 0; directionIndex < 2; directionIndex++)
			{
				string signDirection = directions[directionIndex];

				var intersectionsLevel = new SortedList<int, double>();
				var twistUpperLevel = new SortedList<int, double>();
				var twistLowerLevel = new SortedList<int, double>();
				for (int level = 1; level <= levelCount; level++)
				{
					var twistClasses = new List<TwistClass>();

					var counting = 0;
					foreach (TCommonRootObject Feature in AWorkpiece.SelectObjects(sPath))
					{
						IXMLDOMNode valuenode;
						IXMLDOMNode resultsNode = Feature.ResultsNode;

						// A feature counts for this level only when its result node has the
						// requested name, flank direction and counting_no.
						if (resultsNode.GetNodeName() != APOName || resultsNode.GetAttributeValue("direction") != signDirection ||
						    resultsNode.GetValue("counting_no", -1) != level) continue;

						if ((valuenode = resultsNode.GetNode("feature[@type='fH" + ASuffix + "']")) == null) continue;

						var matchingTwistClasses = twistClasses.Where(twistClass => DOMDatastore.IsResultTypeEqual(
							valuenode, twistClass.OperatingNode, checkList)).ToList();

						TwistClass ts;
						switch (matchingTwistClasses.Count())
						{
							case 0:
								ts = new TwistClass(valuenode, AOrderInvert);
								twistClasses.Add(ts);
								break;
							case 1:
								ts = matchingTwistClasses.Single();
								break;
							// More than one matching group makes the grouping ambiguous. The error
							// is stored on the main node only, and the whole calculation stops.
							default:
								return DOMDatastore.SetErrorInfo(twistNode, AWorkpiece,
									"Failed calculation of " + APOName + " twist",
									"{43486BD7-5A2A-4320-9C3F-FFB10AE5D5D4}", ATaskNode, WorkpieceResult.EvaluationError);
						}

						// fH_alpha... , tooth, location
						double SaveResultEinzelFall = valuenode.GetAttributeValue("value", double.NaN);

						double location = resultsNode.GetValue(ALocationString, double.NaN);

						if (ts.Add(SaveResultEinzelFall, location)) counting++;
					}

					// The threshold counts stored pairs across all groups, so a single group may
					// still hold just one pair. Its Volvo or 2612 RH is then 0.
					if (counting >= 2)
					{
						double result2607 = TwistCalculation(intersectionMode, signInverted, twistClasses);
						if (!result2607.IsInfinityOrNaN())
							intersectionsLevel.Add(level - 1, result2607);

						double twistUpper = UpperTwistCalculation(intersectionMode, signInverted, twistClasses);
						if (!twistUpper.IsInfinityOrNaN())
							twistUpperLevel.Add(level - 1, twistUpper);

						double twistLower = LowerTwistCalculation(intersectionMode, signInverted, twistClasses);
						if (!twistLower.IsInfinityOrNaN())
							twistLowerLevel.Add(level - 1, twistLower);
					}
				}

				resultCount += SaveTwist(twistNode, signDirection, intersectionsLevel);
				resultCount += SaveTwist(twistUpperNode, signDirection, twistUpperLevel);
				resultCount += SaveTwist(twistLowerNode, signDirection, twistLowerLevel);
			}

			if (resultCount == 0)
			{
				DOMDatastore.SetErrorInfo(twistNode, AWorkpiece, "Failed calculation of " + APOName + " twist",
					"{A676C911-FDE1-4697-93E7-2FA5EFDAFC0E}", ATaskNode, WorkpieceResult.EvaluationError);

				DOMDatastore.SetErrorInfo(twistUpperNode, AWorkpiece, "Failed calculation of " + APOName + " twist",
					"{A676C911-FDE1-4697-93E7-2FA5EFDAFC0E}", ATaskNode, WorkpieceResult.EvaluationError);

				DOMDatastore.SetErrorInfo(twistLowerNode, AWorkpiece, "Failed calculation of " + APOName + " twist",
					"{A676C911-FDE1-4697-93E7-2FA5EFDAFC0E}", ATaskNode, WorkpieceResult.EvaluationError);

				return WorkpieceResult.EvaluationError;
			}

			return result;
		}

		/// <summary>
		/// Returns the number of value nodes written, or 0 for a missing node or when MinMaxIndex
		/// finds no usable values.
		/// </summary>
		static int SaveTwist(IXMLDOMNode AResultNode, string ADirection, SortedList<int, double> ATwists)
		{
			if (AResultNode == null) return 0;

			var resultCount = 0;

			var values = ATwists.Select(item => item.Value).ToArray();
			var meanResult = values.MeanIgnoreNaN();

			int minIndex, maxIndex;
			if (values.MinMaxIndex(out minIndex, out maxIndex))
			{
				var vectorNode = AResultNode.GetNodeExt("values[@direction='" + ADirection + "']", true, true);
				DOMDatastore.DoStoreVectorND(vectorNode, values, meanResult, minIndex, maxIndex);

				var valueNodes = vectorNode.GetNodes("value[@index]");
				for (int index = 0; index < valueNodes.Count; index++)
					valueNodes[index].SetAttributeValue("index", ATwists.ElementAt(index).Key);

				resultCount += valueNodes.Count;
			}

			return resultCount;
		}

		/// <summary>
		/// Returns the largest sign-adjusted RH over all groups. For RH values 1 and 3 the result
		/// is 3; with inverted sign it is max(-1, -3) = -1. An empty list gives NaN.
		/// </summary>
		static double TwistCalculation(TIntersectionMode AMode, bool ASignInverted, List<TwistClass> ATwistClasses)
		{
			double SaveResult = double.NaN;
			foreach (var twistClass in ATwistClasses)
			{
				double result = twistClass.GetRH(AMode);
				if (ASignInverted) result = -result;

				// While SaveResult is NaN, any result replaces it. Afterwards a NaN result never
				// wins, because comparisons with NaN are false.
				if (CommonMath.IsNaN(SaveResult) || SaveResult < result)
					SaveResult = result;
			}

			return SaveResult;
		}

		/// <summary>
		/// Same maximum rule as TwistCalculation, applied to GetUpperRH. Outside BOSCH mode every
		/// group yields NaN, so nothing is stored for the upper node.
		/// </summary>
		static double UpperTwistCalculation(TIntersectionMode AMode, bool ASignInverted, List<TwistClass> ATwistClasses)
		{
			double SaveResult = double.NaN;
			foreach (var twistClass in ATwistClasses)
			{
				double result = twistClass.GetUpperRH(AMode);
				if (ASignInverted) result = -result;

				if (CommonMath.IsNaN(SaveResult) || SaveResult < result)
					SaveResult = result;
			}

			return SaveResult;
		}

		/// <summary>
		/// Same maximum rule applied to GetLowerRH. Groups with an even count or fewer than three
		/// pairs contribute NaN and are skipped once a number is held.
		/// </summary>
		static double LowerTwistCalculation(TIntersectionMode AMode, bool ASignInverted, List<TwistClass> ATwistClasses)
		{
			double SaveResult = double.NaN;
			foreach (var twistClass in ATwistClasses)
			{
				double result = twistClass.GetLowerRH(AMode);
				if (ASignInverted) result = -result;

				if (CommonMath.IsNaN(SaveResult) || SaveResult < result)
					SaveResult = result;
			}

			return SaveResult;
		}
	}
}
