/*
 * Collects measuring points from flank result objects for axial pitch evaluation, and reads task
 * type attributes. Three generic iterators walk each point of every IPointResultsNX source
 * (probe-corrected, original or projected). They filter the points by diameter, height and angle
 * window and fold the survivors through a DoStuffWithPoint accumulator, each call returning the
 * value passed to the next. DoCollectAxialPitchPoints drives the main path. GetAxialPitchSupports
 * folds the radius and height span and then the point nearest a target angle, and builds evenly
 * spaced nominal supports from them. SelectMeasuringPointForSupport keeps the closest measured
 * point for each support, and those points are written into the target object in ascending height.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Logger;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
    /// <summary>
    /// action on one point of an object for the area iterations of <see cref="PointObjectCollector"/>
    /// </summary>
    public delegate T DoStuffWithPoint<T>(TMeasuringPoint APoint, T AInput, TCommonRootObject AObject, int AIndex, object AArgs);

	public static partial class PointObjectCollector
	{
	    /// <summary>
	    /// Accumulator for ForAllProbeCorrectedPointsInArea that keeps, per support, the nearest
	    /// point seen so far. Each PointCollection's Distance acts as the current best and starts
	    /// as the caller's limit, so a point only takes a support when it is strictly closer than
	    /// that. The stored winner is the original point at AIndex with its taster radius, not the
	    /// probe-corrected APoint used for the distance. Sources that are not IPointResultsNX leave
	    /// the list unchanged.
	    /// </summary>
	    private static List<PointCollection> SelectMeasuringPointForSupport(TMeasuringPoint APoint, List<PointCollection> APointList, TCommonRootObject ASourceObject, int AIndex, object AArgs)
	    {
	        IPointResultsNX STempPoints = ASourceObject as IPointResultsNX;
	        if (STempPoints == null)
	        {
	            return APointList;
	        }

	        // The supports are taken up front because the loop removes and re-adds entries, which
	        // moves each replaced entry to the end of the list; the caller sorts afterwards.
	        var LSupports = APointList.Select(p => p.Support).ToArray();
	        for (int LSupportCount = 0; LSupportCount < LSupports.Length; LSupportCount++)
	        {
	            var LNominalSupport = LSupports[LSupportCount];

	            // Single throws if two collections share the same support, so each support must
	            // appear only once in the list.
	            var LPointCollection = APointList.Single(p => p.Support == LNominalSupport); 

	            double LBisSupport = APoint.XYZ.Distance(LNominalSupport.XYZ);
	            if (LBisSupport < LPointCollection.Distance)
	            {
	                // true, if we find an Point that is closer to the support then all others
	                STempPoints.GetOriginalPoint(AIndex, out double LX, out double LY, out double LZ, out double LTasterRad, out StatusMask LStatus);
	                APointList.Remove(LPointCollection);
	                APointList.Add(new PointCollection(LNominalSupport, new TMeasuringPoint(LX, LY, LZ, LTasterRad, LStatus), LBisSupport));
	            }
	        }

	        return APointList;
	    }
        

        /// <summary>
        /// Accumulator that widens the first interval by each point's radius and the second by its
        /// Z, giving the radial and axial span of the visited points.
        /// </summary>
        private static Tuple<TInterval, TInterval> ExpandPointRadiusHeightRange(TMeasuringPoint APoint, Tuple<TInterval, TInterval> AInput, TCommonRootObject ASourceObject, int AIndex, object AArgs)
        {
            AInput.Item1.Expand(APoint.XYZ.Radius);
            AInput.Item2.Expand(APoint.XYZ.Z);
            return AInput;
        }
        /// <summary>
        /// Accumulator that keeps the point whose polar angle is nearest the target angle passed in
        /// AArgs, using zero when AArgs is not a double. Item1 holds the best absolute normalized
        /// angle difference, so starting it at positive infinity lets the first point win, and
        /// because the test is strict a tie keeps the earlier point.
        /// </summary>
        private static Tuple<double, TMeasuringPoint> GetCenterPoint(TMeasuringPoint APoint, Tuple<double, TMeasuringPoint> AInput, TCommonRootObject ASourceObject, int AIndex, object AArgs)
        {
            double dummy;
            if (AArgs is double) { dummy = (double) AArgs; } else dummy = 0;
            double LAngle = Math.Abs(CommonMath.NormalizeAngle(APoint.XYZ.PolarAngle - dummy, true));
            if (LAngle < AInput.Item1)
            {
                AInput = new Tuple<double, TMeasuringPoint>(LAngle, APoint);
            }
            return AInput;
        }

        

        /// <summary>
        /// Writes ASourceID into the datasource attribute of the object's results node when that
        /// attribute is missing or ADoUpdate is set; a null object or a missing results node does
        /// nothing.
        /// </summary>
        public static void AddSourceID(TCommonRootObject AObject, int ASourceID, bool ADoUpdate = false)
        {
            IXMLDOMElement LResultsNode = AObject?.ResultsNode;
            if (LResultsNode == null)
            {
                return;
            }
            if (LResultsNode.getAttributeNode("datasource") == null | ADoUpdate)
            {
                LResultsNode.SetAttributeValue("datasource", ASourceID);
            }
        }

        /// <summary>
        /// Fills AAxialPitchObject with one measured point per nominal support along a line at the
        /// given angle. The datasource ID comes from the first source object, so the sequence must
        /// not be empty. Supports lie at radius ADiameter / 2, and a point is only taken if its
        /// probe-corrected position lies closer than a quarter of ANominalAxialpitch to a support,
        /// for example within 2.5 for a pitch of 10.
        /// </summary>
        public static void DoCollectAxialPitchPoints(double ANominalAxialpitch, IMeasuringPointsNX AAxialPitchObject, IEnumerable<TCommonRootObject> AFlankedSourceObjects, double ADiameter, TInterval ADiameterScopeInterval, TInterval AHeightInterval, double AAngle, TInterval AAngleInterval)
        {
            AddSourceID(AAxialPitchObject as TCommonRootObject, AFlankedSourceObjects.First().ID);
            var LPointListTemp = GetAxialPitchSupports(ANominalAxialpitch, AFlankedSourceObjects, new TInterval(ADiameter / 2.0, ADiameter / 2.0), AHeightInterval, AAngle, AAngleInterval);
            var LPointTemp = new List<PointCollection>();
            foreach (var LPoint in LPointListTemp)
            {
                LPointTemp.Add(new PointCollection(LPoint, null, ANominalAxialpitch/4));
            }
            // Only the angle window restricts which points are compared with the supports here.
            LPointTemp = ForAllProbeCorrectedPointsInArea(SelectMeasuringPointForSupport, LPointTemp, AFlankedSourceObjects, TInterval.Infinity, TInterval.Infinity, AAngleInterval);

            // The remove and re-add during selection changes the order, so entries are sorted by
            // the found point's Z; supports that found no point sort last and are skipped below.
            LPointTemp.SortAscending(p => p.Point != null ? p.Point.XYZ.Z : double.PositiveInfinity);

            foreach (var LPoint in LPointTemp.Select(p => p.Point))
            {
                if (LPoint != null)
                {
                    AAxialPitchObject.AddPoint(LPoint.XYZ.X, LPoint.XYZ.Y, LPoint.XYZ.Z, LPoint.TasterRadius, LPoint.Status);
                }
            }
        }

        /// <summary>
        /// Builds nominal supports spaced ALead apart in Z at angle AAngle. It folds the radius and
        /// height span of all probe-corrected points in the angle window, and uses ARadiusInterval
        /// instead of the radius span when that interval is set and included in the span. It then
        /// anchors the supports on the point nearest AAngle in a one-lead band near the height
        /// centre. Returns an empty list when that band holds no point.
        /// </summary>
        public static List<TMeasuringPoint> GetAxialPitchSupports(double ALead, IEnumerable<TCommonRootObject> AFlankedSourceObjects, TInterval ARadiusInterval, TInterval _1, double AAngle, TInterval AAngleInterval)
        {
            var LResultPoints = new List<TMeasuringPoint>();

            var LSpan = new Tuple<TInterval, TInterval>(new TInterval(), new TInterval());
            LSpan = ForAllProbeCorrectedPointsInArea(ExpandPointRadiusHeightRange, LSpan, AFlankedSourceObjects, TInterval.Infinity, TInterval.Infinity, AAngleInterval);
            
            var LRadiusInterval = LSpan.Item1;
            var LHeightInterval = LSpan.Item2;

            if (!ARadiusInterval.IsNaN)
            {
                if (LRadiusInterval.IsIncluding(ARadiusInterval, true))
                {
                    LRadiusInterval = ARadiusInterval;
                }
            }

            var LAngle = AAngle;
            double LHeightIntervalMid = LHeightInterval.Mean;

            double d = (2.0 * LHeightInterval.Span / ALead);
            // n is the parity of round(2 * span / lead), so 0 or 1. Example: span 10 and lead 4
            // give d = 5 and n = 1, so the lower bound is mean - 2 and the search band runs from
            // mean - 4 to mean.
            int n = (int)System.Math.Round(d) - 2 * ((int)System.Math.Round(d) / 2);

            double LLowerBound = LHeightIntervalMid - n * ALead / 2.0;

            var LPoint = new Tuple<double, TMeasuringPoint>(double.PositiveInfinity, null);
            LPoint = ForAllProbeCorrectedPointsInArea(GetCenterPoint, LPoint, AFlankedSourceObjects, TInterval.Infinity, new TInterval(LLowerBound - ALead / 2.0, LLowerBound + ALead / 2.0), AAngleInterval, AAngle);

            if (LPoint.Item2 == null)
            {
                return LResultPoints;
            }

            // Five extra leads beyond the span give margin, and the integer halving centres the
            // supports on the anchor. With span 10 and lead 4 the count is ceil(7.5) = 8, the
            // first support sits 4 leads (16) below the anchor's Z and the last sits 3 leads above
            // it.
            int LNumberOfPitch = (int)System.Math.Ceiling(LHeightInterval.Span / ALead + 5.0);
            double LMinAxialPosition = LPoint.Item2.XYZ.Z - LNumberOfPitch / 2 * ALead;
            for (int LAxialPosition = 0; LAxialPosition < LNumberOfPitch; LAxialPosition++)
            {
                // Every support takes the anchor's taster radius, which is zero because the
                // probe-corrected iteration builds its points with zero taster radius.
                LResultPoints.Add(new TMeasuringPoint(System.Math.Cos(LAngle) * LRadiusInterval.Mean, System.Math.Sin(LAngle) * LRadiusInterval.Mean, LAxialPosition * ALead + LMinAxialPosition, LPoint.Item2.TasterRadius, 0));
            }
            return LResultPoints;
        }

        /// <summary>
        /// Visits each probe-corrected point of every IPointResultsNX source in order and passes
        /// those inside all three windows to ADelegate, feeding the returned value into the next
        /// call. Points whose read does not return NoError are skipped, and objects of other types
        /// are ignored. The diameter test uses twice the XY distance from the axis.
        /// </summary>
        private static T ForAllProbeCorrectedPointsInArea<T>(DoStuffWithPoint<T> ADelegate, T AInput, IEnumerable<TCommonRootObject> AFlankedSourceObjects, TInterval ADiamaterInterval, TInterval AHeightInterval, TInterval AAngleInterval, object AArgs = null)
        {
            var LResult = AInput;
            foreach (var LObj in AFlankedSourceObjects)
            {
                if (LObj is IPointResultsNX LTempPoints)
                {
                    for (int i = 0; i < LTempPoints.Count; i++)
                    {
                        if (LTempPoints.GetProbecorrectedPoint(i, out double LX, out double LY, out double LZ, out StatusMask LStatus) == CommonResult.NoError)
                        {
                            double LD = CommonMath.Hypot(LX, LY) * 2;
                            if (ADiamaterInterval.IsIncluding(LD, true))
                            {
                                if (AHeightInterval.IsIncluding(LZ, true))
                                {
                                    // The polar angle is normalized with the window's mean as
                                    // reference before it is compared with the window.
                                    double LA = CommonMath.NormalizeAngle(Math.Atan2(LY, LX), AAngleInterval.Mean);
                                    if (AAngleInterval.IsIncluding(LA, true))
                                    {
                                        var LPoint = new TMeasuringPoint(LX, LY, LZ, 0, LStatus);
                                        LResult = ADelegate(LPoint, LResult, LObj, i, AArgs);
                                    }
                                }
                            }
                        }
                    }

                }
            }

            return LResult;
        }

        /// <summary>
        /// Same walk over the original points. Each point's taster radius widens a normalized copy
        /// of the diameter window before the test and is passed on in the point.
        /// </summary>
        private static T ForAllMeasuringPointsInArea<T>(DoStuffWithPoint<T> ADelegate, T AInput, IEnumerable<TCommonRootObject> AFlankedSourceObjects, TInterval ADiamaterInterval, TInterval AHeightInterval, TInterval AAngleInterval, object AArgs = null)
        {
            var LResult = AInput;
            foreach (var LObj in AFlankedSourceObjects)
            {
                if (LObj is IPointResultsNX LTempPoints)
                {
                    for (int i = 0; i < LTempPoints.Count; i++)
                    {
                        if (LTempPoints.GetOriginalPoint(i, out double LX, out double LY, out double LZ, out double LTaster, out StatusMask LStatus) == CommonResult.NoError)
                        {
                            TInterval LDExpand = ADiamaterInterval.AsNormalizedCopy();
                            LDExpand.Spread(LTaster);
                            double LD = CommonMath.Hypot(LX, LY) * 2;
                            if (LDExpand.IsIncluding(LD, true))
                            {
                                if (AHeightInterval.IsIncluding(LZ, true))
                                {
                                    double LA = CommonMath.NormalizeAngle(Math.Atan2(LY, LX), AAngleInterval.Mean);
                                    if (AAngleInterval.IsIncluding(LA, true))
                                    {
                                        var LPoint = new TMeasuringPoint(LX, LY, LZ, LTaster, LStatus);
                                        LResult = ADelegate(LPoint, LResult, LObj, i, AArgs);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return LResult;
        }

        /// <summary>
        /// Same walk over projected points. The radius read with each point widens a normalized
        /// copy of the diameter window, and the points handed on carry zero taster radius.
        /// </summary>
        private static T ForAllResultPointsInArea<T>(DoStuffWithPoint<T> ADelegate, T AInput, IEnumerable<TCommonRootObject> AFlankedSourceObjects, TInterval ADiamaterInterval, TInterval AHeightInterval, TInterval AAngleInterval, object AArgs = null)
        {
            var LResult = AInput;
            foreach (var LObj in AFlankedSourceObjects)
            {
                if (LObj is IPointResultsNX LTempPoints)
                {
                    for (int i = 0; i < LTempPoints.Count; i++)
                    {
                        if (LTempPoints.GetProjectedPoint(i, out double LX, out double LY, out double LZ, out double LRadius, out StatusMask LStatus) == CommonResult.NoError)
                        {
                            TInterval LDExpand = ADiamaterInterval.AsNormalizedCopy();
                            LDExpand.Spread(LRadius);
                            double LD = CommonMath.Hypot(LX, LY) * 2;
                            if (LDExpand.IsIncluding(LD, true))
                            {
                                if (AHeightInterval.IsIncluding(LZ, true))
                                {
                                    double LA = CommonMath.NormalizeAngle(Math.Atan2(LY, LX), AAngleInterval.Mean);
                                    if (AAngleInterval.IsIncluding(LA, true))
                                    {
                                        var LPoint = new TMeasuringPoint(LX, LY, LZ, 0, LStatus);
                                        LResult = ADelegate(LPoint, LResult, LObj, i, AArgs);
                                    }
                                }
                            }
                        }
                    }

                }
            }

            return LResult;
        }

        /// <summary>
        /// Splits the task's type attribute on spaces, dropping empty entries. Exactly two tokens
        /// yield the task type and object type and return true, so "measure gear" gives "measure"
        /// and "gear". Any other token count sets both outputs to empty strings and returns false.
        /// </summary>
        public static bool SplitTaskType(this IXMLDOMNode ATask, out string ATaskType, out string AObjectType)
        {
            string[] LTasks = ATask.GetAttributeValue("type", "", null).Split(_EmptyStringArray, StringSplitOptions.RemoveEmptyEntries);
            if (LTasks.Length == 2)
            {
                ATaskType = LTasks[0];
                AObjectType = LTasks[1];
                return true;
            }
            else
            {
                ATaskType = "";
                AObjectType = "";
                return false;
            }
        }

        /// <summary>
        /// Separator array for SplitTaskType, holding a single space.
        /// </summary>
        private static readonly string[] _EmptyStringArray = new string[1] {" "};
	}
}
