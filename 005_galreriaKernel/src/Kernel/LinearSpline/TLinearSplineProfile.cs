/*
 * Profile measurement object for a straight-sided spline. After base initialization it reads its
 * evaluation range definitions. After base preparation it stores the mean z of its measuring
 * points as z00. It derives the active radius range from the Base range's diameters and filters
 * along the projected profile.
 */
using MSXML2;
using System;
using Zenlelio.DortaRa;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
	public class TLinearSplineProfile : TLinearSplinePointObject, IMeasuringPointsObjectNX
	{
		/// <summary>
		/// Stays NaN until preparation finds at least one measuring point.
		/// </summary>
		public double Z00 { get; protected set; } = double.NaN;

		protected TProfileRangeDefinitions RangeDefinitions;
		
		public TLinearSplineProfile(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TLinearSplineNominals ANominals, string AName)
			: base(AWorkpiece, AObjectManager, ANominals, AName)
		{
		}
		public TLinearSplineProfile(TLinearSplineProfile ASourceObject)
			: base(ASourceObject)
		{
		}
			
		/// <summary>
		/// Defaults to twice the reference radius, a diameter, when the node has no value
		/// attribute.
		/// </summary>
		private double GetReferencePosition(MSXML2.IXMLDOMNode ASourceNode)
			=> ASourceNode.GetAttributeValue("value", 2 * Nominals.ReferenceRadius);

		private double GetLengthFactor()
			=> 0.5;

		private double ConvertModelBaseToDiameter(double ADiameter)
			=> ADiameter;


		private TInterval GetInterval(MSXML2.IXMLDOMNode ASourceNode, TProfileRangeDefinition ARangeDefinition, bool ADefaultIsExtension)
		{
			// Without a source node, this returns the range definition's extension or main
			// diameter interval, or null when there is no definition. Otherwise df and da are
			// read, with NaN where an attribute is missing.
			if (ASourceNode is null) return ADefaultIsExtension ? ARangeDefinition?.D_Extension : ARangeDefinition?.D;
			MSXML2.IXMLDOMNode xInterval = ASourceNode.GetNode("interval");

			return new TInterval(
				xInterval.GetAttributeValue("df", double.NaN),
				xInterval.GetAttributeValue("da", double.NaN)
				);
		}

		protected override WorkpieceResult DoInit_ReadEvaluationInfo()
		{
			var retVal = base.DoInit_ReadEvaluationInfo();
			if (retVal.IsNotOK())
				return retVal;

			RangeDefinitions = new TProfileRangeDefinitions();
			// A failed read returns the result of HandleError. A base error returns before any
			// ranges are read.
			if (!RangeDefinitions.ReadRanges(EvaluationNode))
				retVal = HandleError(RangeDefinitions);

			return retVal;	
		}

		protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
		{
			var retVal = base.DoPrepareEvaluation(AEvaluationStage);
			if (retVal.IsNotOK())
				return retVal;

			DoStoreAveragePosition();

			return 0; // OK
		}

		private void DoStoreAveragePosition()
		{
			int xCount = MeasuringPoints.Count;
			if (xCount > 0)
			{
				double xSum = 0;
				for (int i = 0; i < xCount; i++)
					xSum += MeasuringPoints[i].XYZ[2];
				// Mean z over all points, so z values 1, 2 and 6 give 3.
				Z00 = xSum / xCount;

				ResultsNode.SetValue("z00", Z00);
			}
		}

		protected override WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
		{
			// Both outputs are set first so they are defined on every error return.
			ARadius = null;
			AMainHeight = null;
			var xMainRange = RangeDefinitions.Find(AItem => AItem.Type == RangeSpecific.Base);
			if (xMainRange is null)
				return DOMDatastore.SetErrorInfo<WorkpieceResult>(ResultsNode, Workpiece?.Logger, "missing evaluation_main_range", "{885CE484-06B6-48AA-A62A-CD194041AD65}", WorkpieceResult.InvalidEvaluationInformation);

			// The Base range holds diameters, so D from 20 to 24 gives radii 10 to 12. A NaN
			// interval, or one with length up to 0.0001, is rejected.
			ARadius = new TInterval(xMainRange.D.Start / 2, xMainRange.D.End / 2);
			if (ARadius.IsNaN || ARadius.Length <= 0.0001)
				return DOMDatastore.SetErrorInfo<WorkpieceResult>(ResultsNode, Workpiece?.Logger, "invalid evaluation_main_range", "{D5832494-65AF-449C-8649-25D5E30E2792}", WorkpieceResult.InvalidEvaluationInformation);

			// No height limit applies to the active range.
			AMainHeight = TInterval.Infinity;

			return 0; // OK
		}

		protected override void DoSetBogen() 
			=> TLinearSplinePointResultExtension.SetBogen(_Points, FilterMode.fmFilterProjectedProfile, Nominals);

		public IObjectNX CopyObject()
			=> new TLinearSplineProfile(this);
	}
}
