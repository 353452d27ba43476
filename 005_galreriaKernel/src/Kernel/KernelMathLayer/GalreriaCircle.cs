/*
 * Evaluates the diameter features of a measured circle from probed points and writes the results
 * into XML result nodes. DoCalculate_Diameter creates the result nodes for D, D_mean, D_x, FrD,
 * RD, fxD and fcD and works out a nominal diameter. It then fits a circle in the chosen mode
 * through KernelMath2 and measures a diameter for each point about that fit with one of the two
 * helpers. Finally it stores the diameter values, mean, range, eccentricity, concentricity and
 * runout. CompressCirclePoints separately averages points in polar terms around a given center
 * into one point. Points whose status matches InvalidPointFlags are skipped when averaging and get
 * NaN diameters.
 */
using System;
using MSXML2;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
    public static class GalreriaCircle
    {
        /// <summary>
        /// A point whose status passes TestOneFlag against this mask is left out of the averages in
        /// CompressCirclePoints and gets a NaN diameter in both diameter helpers.
        /// </summary>
        private const StatusMask InvalidPointFlags = (StatusMask)0x1000021u;

        /// <summary>
        /// Averages the usable points around AFitCenter by mean polar angle, mean planar radius,
        /// mean Z offset and mean taster radius, then rebuilds one point from those means. Returns
        /// null for empty input. APoints is enumerated three times (Count, First, foreach), so it
        /// must yield the same sequence each time.
        /// </summary>
        public static TPointResult CompressCirclePoints(IEnumerable<TPointResult> APoints, TVector3D AFitCenter)
        {
            // The count only decides the empty case; the divisor later comes from validCount.
            int count = APoints.Count<TPointResult>();
            if (count == 0)
                return (TPointResult)null;
            int validCount = 0;
            double sumZ = 0.0;
            double sumRadius = 0.0;
            double sumAngle = 0.0;
            double sumTasterRadius = 0.0;
            // The reference angle is taken from the first point's absolute position, not its
            // offset from AFitCenter, and even when that point is flagged invalid. Every offset
            // angle is passed through CommonMath.NormalizeAngle against this one reference before
            // it is summed.
            double referenceAngle = APoints.First<TPointResult>().XYZ.PolarAngle;
            foreach (TPointResult point in APoints)
            {
                if (!point.Status.TestOneFlag(InvalidPointFlags))
                {
                    TVector3D offset = point.XYZ - AFitCenter;
                    sumAngle += CommonMath.NormalizeAngle(offset.PolarAngle, referenceAngle);
                    // Z is averaged separately from the radius, so height differences do not
                    // change the planar radius below.
                    sumZ += offset[2];
                    sumRadius += CommonMath.Hypot(offset[0], offset[1]);
                    sumTasterRadius += point.TasterRadius;
                    ++validCount;
                }
            }
            // If no point is usable, all sums stay 0 and dividing by 1 gives radius 0, angle 0 and
            // Z 0. The result is then AFitCenter itself with taster radius 0, not NaN from 0/0.
            double divisor = Math.Max(validCount, 1);
            double radius = sumRadius / divisor;
            double angle = sumAngle / divisor;
            double Z = sumZ / divisor;
            double tasterRadius = sumTasterRadius / divisor;
            // The mean angle and radius are turned back into Cartesian offsets and shifted by
            // AFitCenter. For example, offsets (1,0,0) and (0,1,2) give angles 0 and π/2, if
            // NormalizeAngle leaves them unchanged. Their mean angle is π/4 at radius 1 with Z 1,
            // so the point is (0.707,0.707,1) plus the center. The new point has status None.
            return new TPointResult(new TMeasuringPoint(new TVector3D(Math.Cos(angle) * radius, Math.Sin(angle) * radius, Z) + AFitCenter, tasterRadius, StatusMask.None));
        }

        /// <summary>
        /// Builds a diameter for each index by pairing it with the point half the array further on,
        /// wrapping round. It adds the Radius of both offsets from ACenter and applies a probe
        /// correction for both contacts. With 8 points, halfCount is 4, so index 5 pairs with index
        /// 1 and each pair is measured twice. With 5 points, halfCount is 2, so index 4 pairs with
        /// index 1.
        /// </summary>
        private static void Calculate_DiameterWithOppositeExtrema(
          TPointResult[] ACirclePoints,
          TInternalExternal AInEx,
          TVector3D ACenter,
          out IList<double> ADiameters)
        {
            // The output has the same length as the input, so every diameter index matches a point
            // index.
            ADiameters = (IList<double>)new double[ACirclePoints.Length];
            int count = ((IEnumerable<TPointResult>)ACirclePoints).Count<TPointResult>();
            int halfCount = count / 2;
            for (int index = 0; index < count; ++index)
            {
                // With one point, halfCount is 0 and the point pairs with itself. With no points
                // the loop never runs, so the modulo never divides by zero.
                int oppositeIndex = (index + halfCount) % count;
                TPointResult point = ACirclePoints[index];
                TPointResult oppositePoint = ACirclePoints[oppositeIndex];
                // NaN marks a null or invalid point on either side of the pair.
                double diameter = double.NaN;
                if (point != null && oppositePoint != null && !point.Status.TestOneFlag(InvalidPointFlags) && !oppositePoint.Status.TestOneFlag(InvalidPointFlags))
                {
                    TVector3D offset = point.XYZ - ACenter;
                    TVector3D oppositeOffset = oppositePoint.XYZ - ACenter;
                    diameter = offset.Radius + oppositeOffset.Radius;
                    // Both taster radii are subtracted because the diameter spans two contact
                    // points. Their sign and size come from AInEx.AsDouble().
                    diameter -= (point.TasterRadius + oppositePoint.TasterRadius) * AInEx.AsDouble();
                }
                ADiameters[index] = diameter;
            }
        }

        /// <summary>
        /// Gives each point a diameter of twice its planar distance from AAxisPoint, corrected by
        /// the taster radius. Z offsets are ignored. For example, offset (3,4,z) with taster radius
        /// 0.5 and AsDouble 1 gives 2*(5-0.5) = 9. Null or invalid points give NaN at their index.
        /// </summary>
        public static void Calculate_DiameterWithAxis(
          TPointResult[] ACirclePoints,
          TInternalExternal AInEx,
          TVector3D AAxisPoint,
          out IList<double> ADiameters)
        {
            ADiameters = (IList<double>)new double[ACirclePoints.Length];
            double direction = AInEx.AsDouble();
            // The LINQ Count is evaluated again on each pass and equals ACirclePoints.Length.
            for (int index = 0; index < ((IEnumerable<TPointResult>)ACirclePoints).Count<TPointResult>(); ++index)
            {
                double diameter = double.NaN;
                TPointResult point = ACirclePoints[index];
                if (point != null && !point.Status.TestOneFlag(InvalidPointFlags))
                {
                    TVector3D offset = point.XYZ - AAxisPoint;
                    diameter = 2.0 * (CommonMath.Hypot(offset[0], offset[1]) - point.TasterRadius * direction);
                }
                ADiameters[index] = diameter;
            }
        }

        /// <summary>
        /// Computes every diameter feature of one circle and writes it into the task's result
        /// nodes. The center comes from the fit selected by AFitMode. Errors in the nominal or in a
        /// required fit are recorded with SetErrorInfo and returned. An unknown fit mode throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static WorkpieceResult DoCalculate_Diameter(
          TCommonRootWorkpiece AWorkpiece,
          TCommonCircle ACommonCircle,
          double ARootRadius,
          double ATipRadius,
          TInternalExternal AIntExt,
          TPointResult[] ACirclePoints,
          IXMLDOMNode ATaskNode,
          TCircleLocation ACircleDirection,
          TCircleFit AFitMode)
        {
            // valuesNode is a new "values" child of the D result node. Its parent, the D result
            // node itself, is reached later through GetParentNode.
            IXMLDOMElement valuesNode = ((IXMLDOMNode)DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "D"))).AddElement("values", (XMLDOMNamespace)null);
            IXMLDOMElement fitValuesNode = (IXMLDOMElement)null;
            IXMLDOMElement meanNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "D_mean"));
            IXMLDOMElement xNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "D_x"));
            IXMLDOMElement runoutNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "FrD"));
            IXMLDOMElement rangeNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RD"));
            IXMLDOMElement eccentricityNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fxD"));
            IXMLDOMElement concentricityNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ((TCommonRootObject)ACommonCircle).ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "fcD"));
            // ASME adds a second "values" element under the same D result node. The first one then
            // holds the caliper diameters and this one holds the fit diameters.
            if (AFitMode == TCircleFit.ASME)
                fitValuesNode = ((IXMLDOMNode)valuesNode).GetParentNode().AddElement("values", (XMLDOMNamespace)null);
            // Returns NoError without computing anything when none of the feature nodes exists.
            if (valuesNode == null && meanNode == null && xNode == null && runoutNode == null && rangeNode == null && eccentricityNode == null && concentricityNode == null)
                return WorkpieceResult.NoError;
            // Reads the nominal from the D feature's "nominal/@value". NaN means it was not given.
            double nominal = ((IXMLDOMNode)DOMDatastore.GetFeatureNode(ATaskNode, "D")).GetValue("nominal/@value", double.NaN);
            if (CommonMath.IsInfinityOrNaN(nominal))
            {
                // Without an explicit nominal, it falls back to twice the tip or root radius, so a
                // tip radius of 25 gives 50. Other locations leave it NaN, which produces the
                // error below.
                switch (ACircleDirection)
                {
                    case TCircleLocation.Tip:
                        nominal = 2.0 * ATipRadius;
                        break;
                    case TCircleLocation.Root:
                        nominal = 2.0 * ARootRadius;
                        break;
                }
                // The error is attached only to the D values node.
                if (CommonMath.IsInfinityOrNaN(nominal))
                    return DOMDatastore.SetErrorInfo(new IXMLDOMNode[1]
                    {
                        (IXMLDOMNode) valuesNode
                    }, (TCommonRootObject)ACommonCircle, "invalid nominal_data", "{AEA1BDF6-0BA2-4937-B378-DBC97C96C6E5}", ATaskNode, WorkpieceResult.GeneralError);
            }
            IList<double> fitDiameters = (IList<double>)null;
            IEnumerable<int> fitMinIndices = (IEnumerable<int>)null;
            IEnumerable<int> fitMaxIndices = (IEnumerable<int>)null;
            IList<double> diameters;
            IEnumerable<int> minIndices, maxIndices;
            // The same silent flag is passed by reference to every fit call below.
            bool silent = false;
            double fitRadius;
            // center stays NaN in DistanceToAxis when the fit fails. The eccentricity is then NaN,
            // and fxD and fcD are not written.
            TVector3D center = TVector3D.NaN;
            TMathLayerResult result;
            double eccentricity, minDiameter, maxDiameter;
            int minIndex, maxIndex;
            TVector3D axisPoint;
            TMatrix3x3 rotationMatrix;
            switch (AFitMode)
            {
                // Measures diameters from the origin. The best-fit cylinder is used only for
                // eccentricity, so a failed fit just logs a warning. The center's Z is not cleared
                // in this branch.
                case TCircleFit.DistanceToAxis:
                    GalreriaCircle.Calculate_DiameterWithAxis(ACirclePoints, AIntExt, TVector3D.Zero, out diameters);
                    CommonMath.MinMaxIndices(diameters, out minIndices, out maxIndices);
                    result = KernelMath2.CalculateBestFitCylinder(ACirclePoints, AIntExt.AsDouble(), ref silent, out fitRadius, out axisPoint, out rotationMatrix);
                    if (result.IsError())
                        ((TCommonRootStructure)AWorkpiece).Logger?.Warn("error on excentricity calculation: " + result.Message + "(" + result.GUID + ")");
                    else
                        center = axisPoint;
                    break;
                case TCircleFit.CircumscribedCircle:
                    // The circumscribed fit supplies both the center for the diameters and
                    // fitRadius, which is later written to D_x.
                    result = KernelMath2.CalculateInscribedCircumscribedCylinder(ACirclePoints, AIntExt.AsDouble(), KernelMath2.CylinderMode.Circumscribed, ref silent, out fitRadius, out center, out rotationMatrix);
                    if (result.IsError())
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[7]
                        {
                            ((IXMLDOMNode) valuesNode).GetParentNode(),
                            (IXMLDOMNode) meanNode,
                            (IXMLDOMNode) xNode,
                            (IXMLDOMNode) runoutNode,
                            (IXMLDOMNode) rangeNode,
                            (IXMLDOMNode) eccentricityNode,
                            (IXMLDOMNode) concentricityNode
                        }, (TCommonRootObject)ACommonCircle, result.Message, result.GUID, ATaskNode, WorkpieceResult.EvaluationError);
                    // Z is cleared because the center is later inverse-transformed and used for
                    // the eccentricity. The diameter helper ignores Z anyway.
                    center[2] = 0.0;
                    GalreriaCircle.Calculate_DiameterWithAxis(ACirclePoints, AIntExt, center, out diameters);
                    CommonMath.MinMaxIndices(diameters, out minIndices, out maxIndices);
                    break;
                case TCircleFit.InscribedCircle:
                    result = KernelMath2.CalculateInscribedCircumscribedCylinder(ACirclePoints, AIntExt.AsDouble(), KernelMath2.CylinderMode.Inscribed, ref silent, out fitRadius, out center, out rotationMatrix);
                    if (result.IsError())
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[7]
                        {
                            ((IXMLDOMNode) valuesNode).GetParentNode(),
                            (IXMLDOMNode) meanNode,
                            (IXMLDOMNode) xNode,
                            (IXMLDOMNode) runoutNode,
                            (IXMLDOMNode) rangeNode,
                            (IXMLDOMNode) eccentricityNode,
                            (IXMLDOMNode) concentricityNode
                        }, (TCommonRootObject)ACommonCircle, result.Message, result.GUID, ATaskNode, WorkpieceResult.EvaluationError);
                    center[2] = 0.0;
                    GalreriaCircle.Calculate_DiameterWithAxis(ACirclePoints, AIntExt, center, out diameters);
                    CommonMath.MinMaxIndices(diameters, out minIndices, out maxIndices);
                    break;
                // The Gauss mode uses the best-fit center with axis-distance diameters. Its
                // fitRadius also feeds D_x.
                case TCircleFit.ConditionGauss:
                    result = KernelMath2.CalculateBestFitCylinder(ACirclePoints, AIntExt.AsDouble(), ref silent, out fitRadius, out center, out rotationMatrix);
                    if (result.IsError())
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[7]
                        {
                            ((IXMLDOMNode) valuesNode).GetParentNode(),
                            (IXMLDOMNode) meanNode,
                            (IXMLDOMNode) xNode,
                            (IXMLDOMNode) runoutNode,
                            (IXMLDOMNode) rangeNode,
                            (IXMLDOMNode) eccentricityNode,
                            (IXMLDOMNode) concentricityNode
                        }, (TCommonRootObject)ACommonCircle, result.Message, result.GUID, ATaskNode, WorkpieceResult.EvaluationError);
                    center[2] = 0.0;
                    GalreriaCircle.Calculate_DiameterWithAxis(ACirclePoints, AIntExt, center, out diameters);
                    CommonMath.MinMaxIndices(diameters, out minIndices, out maxIndices);
                    break;
                // ISO measures diameters between opposite points around the best-fit center. Its
                // error list leaves out xNode, which later gets the "not available" error through
                // the default branch.
                case TCircleFit.ISO:
                    result = KernelMath2.CalculateBestFitCylinder(ACirclePoints, AIntExt.AsDouble(), ref silent, out fitRadius, out center, out rotationMatrix);
                    if (result.IsError())
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[6]
                        {
                            ((IXMLDOMNode) valuesNode).GetParentNode(),
                            (IXMLDOMNode) meanNode,
                            (IXMLDOMNode) runoutNode,
                            (IXMLDOMNode) rangeNode,
                            (IXMLDOMNode) eccentricityNode,
                            (IXMLDOMNode) concentricityNode
                        }, (TCommonRootObject)ACommonCircle, result.Message, result.GUID, ATaskNode, WorkpieceResult.EvaluationError);
                    center[2] = 0.0;
                    GalreriaCircle.Calculate_DiameterWithOppositeExtrema(ACirclePoints, AIntExt, center, out diameters);
                    CommonMath.MinMaxIndices(diameters, out minIndices, out maxIndices);
                    break;
                case TCircleFit.ASME:
                    // ASME fits an inscribed cylinder for internal circles and a circumscribed one
                    // otherwise. fitDiameters are measured from that center.
                    result = KernelMath2.CalculateInscribedCircumscribedCylinder(ACirclePoints, AIntExt.AsDouble(), AIntExt == TInternalExternal.Internal ? KernelMath2.CylinderMode.Inscribed : KernelMath2.CylinderMode.Circumscribed, ref silent, out fitRadius, out center, out rotationMatrix);
                    if (result.IsError())
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[6]
                        {
                            ((IXMLDOMNode) valuesNode).GetParentNode(),
                            (IXMLDOMNode) meanNode,
                            (IXMLDOMNode) runoutNode,
                            (IXMLDOMNode) rangeNode,
                            (IXMLDOMNode) eccentricityNode,
                            (IXMLDOMNode) concentricityNode
                        }, (TCommonRootObject)ACommonCircle, result.Message, result.GUID, ATaskNode, WorkpieceResult.EvaluationError);
                    center[2] = 0.0;
                    GalreriaCircle.Calculate_DiameterWithAxis(ACirclePoints, AIntExt, center, out fitDiameters);
                    CommonMath.MinMaxIndices(fitDiameters, out fitMinIndices, out fitMaxIndices);
                    TVector3D bestFitCenter;
                    double bestFitRadius;
                    // A second, best-fit cylinder gives the center for the caliper diameters.
                    // rotationMatrix is overwritten, while center keeps the first fit's value for
                    // the eccentricity.
                    result = KernelMath2.CalculateBestFitCylinder(ACirclePoints, AIntExt.AsDouble(), ref silent, out bestFitRadius, out bestFitCenter, out rotationMatrix);
                    if (result.IsError())
                        return DOMDatastore.SetErrorInfo(new IXMLDOMNode[6]
                        {
                            ((IXMLDOMNode) valuesNode).GetParentNode(),
                            (IXMLDOMNode) meanNode,
                            (IXMLDOMNode) runoutNode,
                            (IXMLDOMNode) rangeNode,
                            (IXMLDOMNode) eccentricityNode,
                            (IXMLDOMNode) concentricityNode
                        }, (TCommonRootObject)ACommonCircle, result.Message, result.GUID, ATaskNode, WorkpieceResult.EvaluationError);
                    // Clears Z only on the best-fit center, which is used just for the
                    // opposite-point diameters.
                    bestFitCenter.Z = 0.0;
                    GalreriaCircle.Calculate_DiameterWithOppositeExtrema(ACirclePoints, AIntExt, bestFitCenter, out diameters);
                    CommonMath.MinMaxIndices(diameters, out minIndices, out maxIndices);
                    break;
                default:
                    throw new IndexOutOfRangeException("{B5D9D661-4949-40AD-A90F-5F839FE9A2A3} " + AFitMode.ToString());
            }
            // Maps the center back through the circle's external transformation, when one is
            // valid, before the eccentricity is taken.
            if (ACommonCircle.ExtTransformation != null && ACommonCircle.ExtTransformation.IsValid)
                center = ACommonCircle.ExtTransformation.InversTransform(center);
            // The eccentricity is the planar distance of the center from the origin axis. A center
            // of (0.03,0.04) gives 0.05, and fcD is then 0.1.
            eccentricity = CommonMath.Hypot(center[0], center[1]);
            // The first listed index of each extreme is used. An empty index list gives NaN.
            minDiameter = minIndices.Count<int>() > 0 ? diameters[minIndices.First<int>()] : double.NaN;
            maxDiameter = maxIndices.Count<int>() > 0 ? diameters[maxIndices.First<int>()] : double.NaN;
            ((IXMLDOMNode)valuesNode).GetParentNode().SetAttributeValue("reference_value", nominal, false);
            if (AFitMode != TCircleFit.ASME)
            {
                // Outside ASME, the D values are stored with their mean and min/max marks, and
                // D_mean gets the same mean.
                double mean = CommonMath.MeanIgnoreNaN((IEnumerable<double>)diameters);
                DOMDatastore.DoStoreVectorND(valuesNode, (IEnumerable<double>)diameters, mean, minIndices, maxIndices).SetAttributeValue("reference_value", nominal, false);
                meanNode.SetAttributeValue("value", mean, false);
            }
            switch (AFitMode)
            {
                case TCircleFit.ASME:
                    // The fit vector marks only the extreme the fit constrains: the minimum for
                    // internal circles, the maximum for external ones. The caliper vector below
                    // marks the opposite extreme.
                    IXMLDOMElement fitElement = DOMDatastore.DoStoreVectorND(fitValuesNode, (IEnumerable<double>)fitDiameters, double.NaN, AIntExt == TInternalExternal.Internal ? fitMinIndices : (IEnumerable<int>)null, AIntExt == TInternalExternal.External ? fitMaxIndices : (IEnumerable<int>)null);
                    fitElement.SetAttributeValue("type", AIntExt == TInternalExternal.External ? "circumscribe" : "inscribe", (XMLDOMNamespace)null);
                    fitElement.SetAttributeValue("reference_value", nominal, false);
                    IXMLDOMElement caliperElement = DOMDatastore.DoStoreVectorND(valuesNode, (IEnumerable<double>)diameters, double.NaN, AIntExt == TInternalExternal.External ? minIndices : (IEnumerable<int>)null, AIntExt == TInternalExternal.Internal ? maxIndices : (IEnumerable<int>)null);
                    caliperElement.SetAttributeValue("type", "caliper", (XMLDOMNamespace)null);
                    caliperElement.SetAttributeValue("reference_value", nominal, false);
                    // In ASME the range mixes both vectors. For an external circle, the caliper
                    // minimum 49.9 and the fit maximum 50.1 give RD 0.2. For an internal circle,
                    // the fit supplies the minimum and the caliper the maximum.
                    if (AIntExt == TInternalExternal.External)
                        maxDiameter = ((IEnumerable<double>)fitDiameters).Max();
                    if (AIntExt == TInternalExternal.Internal)
                        minDiameter = ((IEnumerable<double>)fitDiameters).Min();
                    // D_mean and D_x are reported as errors in ASME instead of being left empty.
                    if (meanNode != null)
                        DOMDatastore.SetErrorInfo((IXMLDOMNode)meanNode, (TCommonRootObject)ACommonCircle, "feature 'D_mean' is not available for 'ASME_Y14.5M'", "{17C77EC4-23C6-43C5-BE6F-3B28B96E1BDC}", ATaskNode, WorkpieceResult.EvaluationError);
                    if (xNode != null)
                        DOMDatastore.SetErrorInfo((IXMLDOMNode)xNode, (TCommonRootObject)ACommonCircle, "feature 'D_x' is not available for 'ASME_Y14.5M'", "{E336D397-C9E3-4DDA-9BB3-A16C88C83321}", ATaskNode, WorkpieceResult.EvaluationError);
                    break;
                case TCircleFit.CircumscribedCircle:
                case TCircleFit.InscribedCircle:
                case TCircleFit.ConditionGauss:
                    // D_x is twice the radius of the fitted circle.
                    xNode.SetAttributeValue("value", fitRadius * 2.0, false);
                    break;
                case TCircleFit.DistanceToAxis:
                // DistanceToAxis and ISO both land here, so D_x gets an error for them.
                default:
                    if (xNode != null)
                        DOMDatastore.SetErrorInfo((IXMLDOMNode)xNode, (TCommonRootObject)ACommonCircle, "feature 'D_x' is not available for '" + AFitMode.ConvertToString() + "'", "{FDC10538-C766-4282-823E-26AC5606F5FC}", ATaskNode, WorkpieceResult.EvaluationError);
                    break;
            }
            // RD is NaN whenever either extreme is missing.
            rangeNode.SetAttributeValue("value", maxDiameter - minDiameter, false);
            // fxD and fcD are written only when the center, and therefore the eccentricity, is
            // defined. fcD is twice fxD.
            if (!double.IsNaN(eccentricity))
            {
                eccentricityNode.SetAttributeValue("value", eccentricity, false);
                concentricityNode.SetAttributeValue("value", eccentricity * 2.0, false);
            }
            // Runout is always measured from the origin, whatever the fit mode. This call
            // overwrites diameters only after every store that used it.
            GalreriaCircle.Calculate_DiameterWithAxis(ACirclePoints, AIntExt, TVector3D.Zero, out diameters);
            // FrD is half the spread between the smallest and largest axis diameter: 50.02 and
            // 49.98 give 0.02. It is left unset if either value is NaN or MinMaxIndex returns
            // false.
            if (CommonMath.MinMaxIndex((IEnumerable<double>)diameters, out minIndex, out maxIndex))
            {
                double smallest = diameters[minIndex];
                double largest = diameters[maxIndex];
                if (!double.IsNaN(smallest) && !double.IsNaN(largest))
                    runoutNode.SetAttributeValue("value", (largest - smallest) / 2.0, false);
            }
            return WorkpieceResult.NoError;
        }
    }
}
