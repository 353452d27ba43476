/*
 * Computes cylinder diameter results for a measured workpiece and writes them as attributes into
 * MSXML result nodes under the cylinder's results node. DoCalculate_Diameter first creates the
 * result nodes for the requested features and returns early if none exists. It then turns each
 * probe point into a per-point diameter, either straight from the points (DistanceToAxis) or after
 * a KernelMath2 inscribed, circumscribed or best-fit cylinder fit. Finally it writes the per-point
 * values, their mean, range and half-range into the nodes. Fit failures are reported through
 * SetErrorInfo instead of being thrown.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public static class GalreriaCylinder
    {
        #region private-methods
		/// <summary>
		/// Pairs each point with the point half the list ahead, wrapping around. With 8 points the
		/// offset is 4, so index 5 pairs with (5+4)%8=1. With 5 points the offset is 2, so index 3
		/// pairs with 0. The diameter is the sum of both points' distances from ACenter, less both
		/// probe radii scaled by AInEx. If either point is null, the entry is NaN. An empty list
		/// skips the loop, so the modulo never runs.
		/// </summary>
		private static void Calculate_DiameterWithOppositeExtrema(IList<TPointResult> ACirclePoints, TInternalExternal AInEx, TVector3D ACenter, out IList<double> ADiameters)
        {
             ADiameters = new double[ACirclePoints.Count];

			var LPointsCount = ACirclePoints.Count();
			var LOffsetHalf = LPointsCount / 2;

			for (var LPointIndex = 0; LPointIndex < LPointsCount; LPointIndex++)
			{
				var LOppositeIndex = (LPointIndex + LOffsetHalf) % LPointsCount;

				var LPoint = ACirclePoints[LPointIndex];
				var LOppositePoint = ACirclePoints[LOppositeIndex];

                var LDiameter = double.NaN;
                if ((LPoint != null) && (LOppositePoint != null))
                {
                    var LVectorPoint = LPoint.XYZ - ACenter;
                    var LVectorOppositePoint = LOppositePoint.XYZ - ACenter;

                    LDiameter = LVectorPoint.Radius + LVectorOppositePoint.Radius;

                    // Abzug der Tastkugelradien
                    LDiameter -= (LPoint.TasterRadius + LOppositePoint.TasterRadius) * AInEx.AsDouble();
                }

                ADiameters[LPointIndex] = LDiameter;
			}
        }

        /// <summary>
        /// Gives each point a diameter of twice the Radius of its NominalXYZ, after removing the
        /// probe radius in the direction set by AInEx. For example, if AsDouble() gives 1, radius
        /// 10 and probe radius 1.5 give 17. The deviation is twice the point's FN value. A null
        /// point yields NaN in both outputs, so the arrays stay index-aligned with ACylPoints.
        /// </summary>
        private static void Calculate_DiameterWithAxis(TPointResult[] ACylPoints, TInternalExternal AInEx, out IList<double> ADiameters, out IList<double> ADiameterDeviations)
        {
            ADiameters = new double[ACylPoints.Length];
            ADiameterDeviations = new double[ACylPoints.Length];
            var LInEx = AInEx.AsDouble();
            for (var LPointIndex = 0; LPointIndex < ACylPoints.Count(); LPointIndex++)
            {
                var LDiameter = double.NaN;
				var LPoint = ACylPoints[LPointIndex];
				if (LPoint != null)
					LDiameter = 2.0 * (LPoint.NominalXYZ.Radius - LPoint.TasterRadius * LInEx);
				ADiameters[LPointIndex] = LDiameter;

				ADiameterDeviations[LPointIndex] = LPoint != null ? LPoint.FN * 2 : double.NaN;
			}
        }

        #endregion

        #region public-methods

        // DO NOT USE CYLINDER AS COMMON TYPE!
        // BECAUSE OF A LACK OF FUNCTIONALITY!
        public static WorkpieceResult DoCalculate_Diameter(
            TCommonRootWorkpiece AWorkpiece,
            TCommonCylinder ACommonCylinder,
            TInternalExternal ADirection,
            TPointResult[] APoints,
            IXMLDOMNode ATaskNode,
            TCylinderFit AFitMode,
            bool ADoRotation = false)
        {
            // The node for feature "D" gets a "values" child that later holds the per-point
            // vector. "D_mean" receives only the mean.
            var LDiameterMeanDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode,
                ATaskNode.GetFeatureNode("D")).AddElement("values");
			var LDiameterDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode, ATaskNode.GetFeatureNode("D_mean"));
            var LDiameterXDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode, ATaskNode.GetFeatureNode("D_x"));
            var LDiameterTiltDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode, ATaskNode.GetFeatureNode("FrD"));
            var LDiameterRangeDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode, ATaskNode.GetFeatureNode("RD"));
            IXMLDOMElement LDiameterMinDom = null;
            IXMLDOMElement LDiameterMaxDom = null;

            // The fxD and fcD nodes are created only for the three fitting modes. For
            // DistanceToAxis they stay null.
            switch (AFitMode)
            {
                case TCylinderFit.Circumscribed:
                case TCylinderFit.Inscribed:
                case TCylinderFit.ConditionGauss:
                    LDiameterMinDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode, ATaskNode.GetFeatureNode("fxD"));
                    LDiameterMaxDom = ATaskNode.CreateResultFeatureNode(ACommonCylinder.ResultsNode, ATaskNode.GetFeatureNode("fcD"));
                    break;
            }

			// Returns 0 when none of the feature nodes was created, which skips every calculation.
			if ((LDiameterMeanDom == null) && (LDiameterDom == null) && (LDiameterXDom == null) && (LDiameterTiltDom == null) && (LDiameterRangeDom == null) && (LDiameterMinDom == null) && (LDiameterMaxDom == null))
				return 0;

			IList<double> LDiameters, LDiameterDeviations;
			IEnumerable<int> LDiameterIndicesMin, LDiameterIndicesMax;
			var LDiameterVal = double.NaN;
			var LDiameterXVal = double.NaN;
			TVector3D LCircleCenter;
			// Passed by ref into the KernelMath2 fits, seeded from ADoRotation.
			var LCircleAngle = ADoRotation;
            TMatrix3x3 LMat;

			switch (AFitMode)
			{
                default:
                   // Any fit mode not handled below throws before any result attribute is written.
                   throw new IndexOutOfRangeException("{B5D9D661-4949-40AD-A90F-5F839FE9A2A3} " + AFitMode.ToString());
				case TCylinderFit.DistanceToAxis:
				{
                    // No fit is run here, so LDiameterVal and LDiameterXVal stay NaN.
                    Calculate_DiameterWithAxis(APoints, ADirection, out LDiameters, out LDiameterDeviations);
					
					LDiameters.MinMaxIndices(out LDiameterIndicesMin, out LDiameterIndicesMax);
					
					break;
				}
				case TCylinderFit.Inscribed:
				case TCylinderFit.Circumscribed:
				{
					// The fit returns its own diameter value, the circle centre and a matrix. Only
					// the value and the centre's Radius are used afterwards.
					var LKernErr = KernelMath2.CalculateInscribedCircumscribedCylinder(
                        APoints, ADirection.AsDouble(),
                        AFitMode == TCylinderFit.Inscribed ? KernelMath2.CylinderMode.Inscribed : KernelMath2.CylinderMode.Circumscribed,
                        ref LCircleAngle,
                        out LDiameterVal,
                        out LCircleCenter,
                        out LMat);

                    if (LKernErr.IsError())
                    {
                        // On a kernel error, the error is attached to the parent of the "values"
                        // node and its result is returned, so no values are written.
                        return LDiameterMeanDom.GetParentNode().SetErrorInfo(AWorkpiece,
                            LKernErr.Message, LKernErr.GUID, ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
                    }
                    
                    // Per-point diameters are computed the same way as for DistanceToAxis,
                    // independent of the fitted centre.
                    Calculate_DiameterWithAxis(APoints, ADirection, out LDiameters, out LDiameterDeviations);

					LDiameters.MinMaxIndices(out LDiameterIndicesMin, out LDiameterIndicesMax);
                    LDiameterXVal = LCircleCenter.Radius;
                    
                    break;
				}
				case TCylinderFit.ConditionGauss:
				{
					var LKernErr = KernelMath2.CalculateBestFitCylinder(
						APoints, ADirection.AsDouble(),
						ref LCircleAngle,
						out LDiameterVal,
						out LCircleCenter,
						out LMat);
					if (LKernErr.IsError())
					{
						return LDiameterMeanDom.GetParentNode().SetErrorInfo(AWorkpiece,
							LKernErr.Message, LKernErr.GUID, ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
					}
                    
                    Calculate_DiameterWithAxis(APoints, ADirection, out LDiameters, out LDiameterDeviations);

					LDiameters.MinMaxIndices(out LDiameterIndicesMin, out LDiameterIndicesMax);
                    LDiameterXVal = LCircleCenter.Radius;
                    
					break;
				}
			}

			// Only the first index of each extremum is used. An empty index set gives NaN, which
			// then spreads into the tilt and the range.
			var LDiameterMin = LDiameterIndicesMin.Count() > 0 ? LDiameters[LDiameterIndicesMin.First()] : double.NaN;
			var LDiameterMax = LDiameterIndicesMax.Count() > 0 ? LDiameters[LDiameterIndicesMax.First()] : double.NaN;

			var LDiameterMean = LDiameters.MeanIgnoreNaN();
			// For example, max 20.04 and min 19.98 give a range of 0.06 and a tilt of 0.03.
			var LDiameterTilt = (LDiameterMax - LDiameterMin) / 2.0;
			var LDiameterRange = LDiameterMax - LDiameterMin;

			// Stores the per-point vector together with its mean and extremum indices, and returns
			// the element whose "value" children are numbered below.
			var LDiameterDistVD = LDiameterMeanDom.DoStoreVectorND(LDiameters, LDiameterMean, LDiameterIndicesMin, LDiameterIndicesMax);
			// store diameter deviations individually on VectorND points
			{
				// Assumes the indexed "value" children appear in the same order as
				// LDiameterDeviations, so each child at position LIndex gets the deviation of the
				// point at LIndex as its "f" attribute.
				var LNodeList = LDiameterDistVD.selectNodes("value[@index]");
				for (var LIndex = 0; LIndex < LNodeList.length; LIndex++)
					LNodeList[LIndex].SetAttributeValue("f", LDiameterDeviations[LIndex]);
			}
			LDiameterDom.SetAttributeValue("value", LDiameterMean);
			if (LDiameterXDom != null)
			{
				// Flags D_x as not available when no fit was done, since LDiameterVal is NaN in
				// that mode.
				if (AFitMode == TCylinderFit.DistanceToAxis)
				{
					LDiameterXDom.SetErrorInfo(ACommonCylinder,
						"feature 'D_x' is not available for '" + AFitMode.ConvertToString() + "'",
						"{BBA1D1C3-A8B3-400E-A2CF-3B29E22E0602}",
						ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
				}
				LDiameterXDom.SetAttributeValue("value", LDiameterVal * 2.0);
			}
			LDiameterTiltDom.SetAttributeValue("value", LDiameterTilt);
			LDiameterRangeDom.SetAttributeValue("value", LDiameterRange);
			LDiameterMinDom.SetAttributeValue("value", LDiameterXVal);
			LDiameterMaxDom.SetAttributeValue("value", LDiameterXVal * 2.0);

			return 0; // no error
		}
		#endregion
    }
}
