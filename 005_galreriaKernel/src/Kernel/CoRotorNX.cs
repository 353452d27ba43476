/*
 * Builds the rotor workpiece: it creates rotor-specific measurement objects by type name, pairs
 * left/right pitch and tip/root circle objects, and turns measurement tasks into generated objects
 * such as transverse sections and per-tooth-space transverse segments. EvaluateObjects runs the
 * object groups in a fixed order, so flank point sources are done before pitches and circles, and
 * those before the pairs that combine them. In post-evaluation, generated objects inherit offset,
 * transformation, filter, technology and name data from their source.
 * DoCalculateMeasurementParameter computes ball, tooth thickness and gap width values from the
 * nominal geometry. Every method reads the shared Nominals instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
	/// <summary> workpiece class implementation for rotors </summary>
	[AutomationProxy(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("58197575-432F-46B0-8535-6CA342AEEC0F")]
	public class CoRotorNX : TRootWorkpiece<TRotorNominals>, IOutlineWorkpieceNX
	{
		#region constructor

		#region ctor

		/// <summary>
		/// Standard-Constructor
		/// </summary>
		public CoRotorNX()
			: base("rotor")
		{
			// Nominals is set after the base constructor runs, so every later factory and
			// calculation method can read it.
			Nominals = new TRotorNominals();
		}

		#endregion

		#endregion

		#region object interface

		#region new object

		/// <summary>
		/// error output to null if not supported
		/// </summary>
		/// <param name="AName">object type name</param>
		/// <returns>new workpiece object or null</returns>
		protected override TCommonRootObject DoGenerateObject(String AName)
		{
			// The match ignores case, so "Profile" and "profile" build the same object. The string
			// given to each constructor is the lower-case canonical name, not the caller's
			// spelling.
			switch (AName.ToLower()) {
				case "profile":
					return new TRotorProfile(this, ObjectManager, Nominals, "profile");
				case "lead":
					return new TRotorLead(this, ObjectManager, Nominals, "lead");
				case "pitch":
					return new TRotorPitch(this, ObjectManager, Nominals, "pitch");
				case "axial_pitch":
					return new TRotorAxialPitch(this, ObjectManager, Nominals, "axial_pitch");
				case "transverse_section":
					return new TRotorTransverseSection(this, ObjectManager, Nominals, "transverse_section");
				case "transverse_segment":
					// A segment built here has counting index -1. Real tooth-space segments are
					// built in CollectSegmentPoints with their own zero-based index.
					return new TRotorTransverseSegment(this, ObjectManager, Nominals, "transverse_segment", -1);
				case "axial_section":
					return new TRotorAxialSection(this, ObjectManager, Nominals, "axial_section");
				case "circle":
					return new TRotorCircle(this, ObjectManager, Nominals, "circle");
				case "cylinder":
					// The cylinder is the only type here that is built without the rotor nominals.
					return new TCommonCylinder(this, ObjectManager, "cylinder");
				case "feed_in":
					return new TCommonFeedInObject<TRotorNominals>(this, ObjectManager, Nominals, "feed_in");
				case "helix":
					return new TRotorHelixCircle(this, ObjectManager, Nominals, "helix");
				default:
					// An unknown name is logged and gives null instead of throwing, so callers
					// must handle a null object.
					Logger?.Error($"can not generate a object of type: '{AName}', unknown object type {{8677DE9E-2EF9-48B8-B865-B5957B3A14B8}}");
					return null;
			}
		}

		#endregion

		#region add pair

		/// <summary>
		/// Erzeugung eines Objektpaares
		/// </summary>
		public override IObjectNX AddPair(String AName, IObjectNX AObjectA, IObjectNX AObjectB)
		{
			switch (AName.ToLowerInvariant()) {
				case "axial_pitch_pair":
					// A pair is built only when both objects are axial pitches with different
					// flank directions. The ternaries put the Left flank object first whatever the
					// argument order. Example: A=Right, B=Left gives first=B and second=A.
					if (AObjectA is TRotorAxialPitch leftObject && AObjectB is TRotorAxialPitch rightObject && leftObject.FlankDirection != rightObject.FlankDirection) {
						return DoCreateAxialPitchPair(leftObject.FlankDirection == TFlankDirection.Left ? leftObject : rightObject, rightObject.FlankDirection == TFlankDirection.Right ? rightObject : leftObject, -1);
					}
					break;
				case "circle_pair":
					// Both circles must have a location, and the locations must differ. The Tip
					// circle becomes the first argument and the Root circle the second.
					if (AObjectA is TCommonCircle circleObjectLeft && AObjectB is TCommonCircle circleObjectRight && circleObjectLeft.CirclePosition != circleObjectRight.CirclePosition && circleObjectLeft.CirclePosition != TCircleLocation.None && circleObjectRight.CirclePosition != TCircleLocation.None) {
						return DoCreateCirclePair(circleObjectLeft.CirclePosition == TCircleLocation.Tip ? circleObjectLeft : circleObjectRight, circleObjectRight.CirclePosition == TCircleLocation.Root ? circleObjectRight : circleObjectLeft, -1);
					}
					break;
				case "pitch_pair":
					// This uses the same rule as axial pitches: differing flank directions, with
					// the Left object placed first and the Right object second.
					if (AObjectA is TRotorPitch leftPitch && AObjectB is TRotorPitch rightPitch && leftPitch.FlankDirection != rightPitch.FlankDirection) {
						return DoCreatePitchPair(leftPitch.FlankDirection == TFlankDirection.Left ? leftPitch : rightPitch, rightPitch.FlankDirection == TFlankDirection.Right ? rightPitch : leftPitch, -1);
					}
					break;
				default:
					Logger?.Error($"can not generate a pair object of type: '{AName}', unknown pair object type {{37D02899-9572-4F52-BDC7-594FDC69D5FE}}");
					return null;
			}

			// This is reached through break, when the pair name is known but the two objects fail
			// the type or direction check.
			Logger?.Error($"can not generate a pair object of type: '{AName}', invalid source objects {{B272A9E4-EC05-46C5-B62C-8743FB68A31F}}");
			return null;
		}

		#endregion

		#endregion

		#region evaluation

		#region evaluate objects		

		/// <summary>
		/// evaluates all object groups one after another
		/// </summary>
		protected override WorkpieceResult EvaluateObjects()
		{
			// This first stage evaluates the objects that hold raw flank points. The later pitch,
			// circle and pair stages depend on their results. A cancel at any stage stops the
			// remaining stages at once.
			if (DoEvaluateObjectList<TCommonRootObject>(SelectObjects("transverse_section|transverse_segment|profile|lead|axial_section|gauge|cylinder"), EvaluationStage.Full, "evaluation.flank_points").IsCanceled()) {
				return WorkpieceResult.EvaluationCanceled;
			}
			// Pitch, axial pitch and circle objects with evaluation='ignore' are skipped here, and
			// again in the pair stage below.
			if (DoEvaluateObjectList<TCommonRootObject>(SelectObjects("(pitch|axial_pitch|circle)[not(@evaluation) or not(@evaluation='ignore')]"), EvaluationStage.Full, "evaluation.???").IsCanceled()) {
				return WorkpieceResult.EvaluationCanceled;
			}
			if (DoEvaluateObjectList<TCommonRootObject>(SelectObjects("(pitch_pair|axial_pitch_pair|circle_pair)[not(@evaluation) or not(@evaluation='ignore')]"), EvaluationStage.Full, "evaluation.???").IsCanceled()) {
				return WorkpieceResult.EvaluationCanceled;
			}
			// Helix objects are evaluated last, after every other group has finished.
			if (DoEvaluateObjectList<TCommonRootObject>(SelectObjects("helix"), EvaluationStage.Full, "evaluation.helix").IsCanceled()) {
				return WorkpieceResult.EvaluationCanceled;
			}

			return WorkpieceResult.NoError;
		}

		#endregion

		#region pitch pairs

		/// <summary>
		/// computes all defined pitch pairs
		/// <para>schema: galreria_kernel.dll/schema/inv_pitch_pair.def.xml </para>
		/// </summary>
		protected override IList<TCommonRootPair> DoTaskMakePitchPairs()
		{
			// The base pairing routine groups pitch objects by their left and right flank roles.
			// It calls DoCreatePitchPair for each group, which may pass null for a missing side.
			return DoTaskMakePairs<TRotorPitchPair, TRotorPitch, TRotorPointResult>("pitch_pairs", "pitch", "left", "right", DoCreatePitchPair);
		}

		/// <summary>
		/// create a new pitch pair for Rotor with all known points
		/// </summary>
		/// <param name="APitchObjectLeft">left pitch object, or null</param>
		/// <param name="APitchObjectRight">right pitch object, or null</param>
		/// <param name="AGeneratedbyTaskID">task pair id</param>
		/// <returns>new pitch pair object or null</returns>
		private TRotorPitchPair DoCreatePitchPair(TRotorPitch APitchObjectLeft, TRotorPitch APitchObjectRight, int AGeneratedbyTaskID)
		{
			// A pair needs at least one side. With both sides null, no object is made and null is
			// returned.
			if (APitchObjectRight == null && APitchObjectLeft == null) {
				return null;
			}

			// The constructor receives the right pitch object before the left one.
			return new TRotorPitchPair(this, ObjectManager, Nominals, AGeneratedbyTaskID, APitchObjectRight, APitchObjectLeft);
		}

		#endregion

		#region axial pitch pairs

		/// <summary>
		/// make axial pitch pairs for all entries of type "inv_axial_pitch_pair" attached to the results.
		/// It first searches all inv_axial_pitch objects in target and reference workpieces, then for each group 
		/// of inv_axial_pitch objects, find inv_axial_pitch measured from left flank and inv_axial_pitch measured 
		/// from right flank. Then combines each left & right pitch pair of the same group into inv_axial_pitch_pair-
		/// type object. 
		/// <para>schema: galreria_kernel.dll/schema/inv_axial_pitch_pair.def.xml </para>
		/// </summary>
		protected override IList<TCommonRootPair> DoTaskMakeAxialPitchPairs()
		{
			// This works the same way as the pitch pairs, but over axial_pitch objects, and builds
			// pairs with DoCreateAxialPitchPair.
			return DoTaskMakePairs<TRotorAxialPitchPair, TRotorAxialPitch, TRotorPointResult>("axial_pitch_pairs", "axial_pitch", "left", "right", DoCreateAxialPitchPair);
		}

		/// <summary>
		/// createa a axial pitch pair for Rotor with all known points
		/// </summary>
		/// <param name="AAxialPitchLeft">left flank inv_axial_pitch object or null</param>
		/// <param name="AAxialPitchRight">right flank inv_axial_pitch object or null</param>
		/// <param name="AGeneratedTaskID">task pair id</param>
		/// <returns>new inv_axial_pitch_pair or null</returns>
		private TRotorAxialPitchPair DoCreateAxialPitchPair(TRotorAxialPitch AAxialPitchLeft, TRotorAxialPitch AAxialPitchRight, int AGeneratedTaskID)
		{
			// A missing side alone is allowed, but both sides null gives no pair.
			if (AAxialPitchRight == null && AAxialPitchLeft == null) {
				return null;
			}

			// As with pitch pairs, the right object is passed to the constructor before the left.
			return new TRotorAxialPitchPair(this, ObjectManager, Nominals, AGeneratedTaskID, AAxialPitchRight, AAxialPitchLeft);
		}

		#endregion

		#region collect generated objects

		/// <summary>
		/// delegate method to analyze diameter string and evaluate right or left diameter
		/// </summary>
		private double GetReferenceDiameter(String ADiameterString, TFlankDirection AFlankDirection)
		{
			// The flank direction argument is not used. Left and right flanks resolve the same
			// string to the same diameter.
			double diameter = Nominals.GetDiameterFromString(ADiameterString);
			if (CommonMath.IsNaN(diameter)) {
				// A string that does not resolve to a diameter (NaN) falls back to the nominal Dm.
				diameter = Nominals.Dm;
			}

			return diameter;
		}

		/// <summary>
		/// create all generated objects from task information
		/// </summary>
		protected override Boolean DoCollectGeneratedObjects(IXMLDOMNode ATask, IEnumerable<TCommonRootObject> ASourceObjects, Boolean AIsPostEvaluation, out List<TCommonRootObject> AGeneratedObjects)
		{
			AGeneratedObjects = new List<TCommonRootObject>();
			// The task node must split into an identifier and a type. If it does not, the output
			// list stays empty and false is returned.
			if (!PointObjectCollector.SplitTaskType(ATask, out var identifier, out var taskType)) {
				Logger.Error($"unexpected task type {DOMDatastore.OnTaskMessage(ATask)} {{D284150C-3927-4EA6-9028-87E5DFDFFFFB}}");
				return false;
			}

			// check task type and generate command to compute shape
			var result = WorkpieceResult.NoError;

			switch (taskType) {
				case "transverse_section":
					result = DoTaskCollectTransverseSection(ATask, ASourceObjects, AGeneratedObjects);
					break;
				case "transverse_segments":
					result = DoTaskCollectTransverseSegment(ATask, ObjectManager, ASourceObjects, AIsPostEvaluation, AGeneratedObjects);
					break;
				case "pitches":
					// The shared pitch collector gets this class's factory and diameter resolver
					// as delegates, so the objects it creates are rotor pitch objects.
					result = GalreriaWorkpiece.DoTaskCollectPitches(this, ATask, ASourceObjects, AGeneratedObjects, Nominals, DoGenerateObject, GetReferenceDiameter);
					break;
				case "axial_pitch":
				case "axial_pitches":
					result = GalreriaWorkpiece.DoTaskCollectAxialPitches(this, ATask, ASourceObjects, AGeneratedObjects, Nominals, DoGenerateObject, GetReferenceDiameter);
					break;
				case "cylinder":
					result = DoTaskCollectCylinder(ATask, ASourceObjects, AGeneratedObjects);
					break;
				case "gauge":
					// Gauge and flank tasks throw instead of returning a result, so the exception
					// reaches the caller.
					throw new NotSupportedException("gauge tasks are not supported for rotors");
				case "flank":
					throw new NotSupportedException("flank tasks are not supported for rotors");
				case "circles":
					result = DoTaskCollectCircles(ATask, ASourceObjects, AGeneratedObjects);
					break;
				default:
					// An unknown task type only logs a warning. The result stays NoError, so the
					// method returns true with an empty list.
					Logger?.Warn($"unknown task type{DOMDatastore.OnTaskMessage(ATask)}' {{41798D3F-5A6B-443C-9B90-E189E5CDF5B3}}");
					break;
			}

			if (result != WorkpieceResult.NoError) {
				Logger.Warn($"Unexpected result {DOMDatastore.OnTaskMessage(ATask)}: {result} {{4AA96BC6-E864-4B1F-8D00-5906E49650E2}}");
			}

			// True means the collector returned NoError. Any other result has already been logged
			// as a warning above.
			return result == WorkpieceResult.NoError;
		}

		#endregion

		#region transverse section

		/// <summary>
		/// create and computes definition of  a transverse section region
		/// <para>schema: galreria_kernel.dll/schema/inv_rotor_transverse_section.def.xml </para>
		/// </summary>
		protected WorkpieceResult DoTaskCollectTransverseSection(IXMLDOMNode ATask, IEnumerable<TCommonRootObject> ASourceList, List<TCommonRootObject> AGeneratedObjects)
		{
			var source = DOMDatastore.GetOptionNode(ATask, "source");
			var height = DOMDatastore.GetParameterNode(source, "height");
			var z = DOMDatastore.GetParameter(height, "z", double.NaN);
			// The height interval is optional. It stays TInterval.NaN when the scope holds no
			// interval node.
			var interval = DOMDatastore.Get_HeightInterval(DOMDatastore.GetParameterNode(height, "scope").GetNode("interval"), TInterval.NaN);

			// With no explicit z, the middle of the interval is used. Example: interval [10, 30]
			// gives z = 20.
			if (CommonMath.IsNaN(z) && !interval.IsNaN) {
				z = interval.Mean;
			}

			if (CommonMath.IsNaN(z)) {
				Logger?.Error($"no height definition {{146DFC51-D657-4A90-A6E8-74461ED403B7}}");
				return WorkpieceResult.InvalidEvaluationInformation;
			}

			// With no interval, a band of plus or minus 5 around z is used. Example: z = 20 gives
			// [15, 25].
			if (interval.IsNaN) {
				interval = new TInterval(z - 5, z + 5);
			}

			var section = DoGenerateObject("transverse_section");
			var sectionMeasurements = section as IMeasuringPointsNX;
			foreach (var obj in ASourceList) {
				// A source counts only if it offers both probe-corrected results and raw measuring
				// points, with equal counts, so each index refers to the same point in both.
				if (!(obj is IPointResultsNX resultPoints)) {
					continue;
				}
				if (!(obj is IReadMeasuringPointsNX pointResults) || resultPoints.Count != pointResults.Count) {
					continue;
				}
				for (var index = 0; index < pointResults.Count; index++) {
					// The height test uses the probe-corrected point. The point that is added is
					// then read again from the raw measuring data, which overwrites x, y and
					// height.
					if (resultPoints.GetProbecorrectedPoint(index, out var x, out var y, out var heightOfpoint, out var status).IsNotOK()) {
						continue;
					}
					if (!heightOfpoint.IsInInterval(interval)) {
						continue;
					}
					if (pointResults.GetPoint(index, out x, out y, out heightOfpoint, out var deviation, out status).IsNotOK()) {
						continue;
					}
					sectionMeasurements.AddPoint(x, y, heightOfpoint, deviation, status);
				}
			}

			// The section is added even when no point fell inside the band, so an empty section
			// can be generated.
			AGeneratedObjects.Add(section);

			return WorkpieceResult.NoError;
		}

		#endregion

		#region transverse segments

		/// <summary>
		/// create and computes definition of transverse segment regions
		/// <para>schema: galreria_kernel.dll/schema/inv_rotor_transverse_segment.def.xml </para>
		/// </summary>
		protected WorkpieceResult DoTaskCollectTransverseSegment(IXMLDOMNode ATask, TObjectManager<TCommonRootObject> AObjectManager, IEnumerable<TCommonRootObject> ASourceList, Boolean AIsPostEvaluation, List<TCommonRootObject> AGeneratedObjects)
		{
			var source = DOMDatastore.GetOptionNode(ATask, "source");
			var indexes = DOMDatastore.GetParameter(source, "indexes", (string)null);
			// The index list is parsed against the tooth count rounded up, and null means the text
			// could not be parsed. The numbers are 1-based, so i - 1 below is the zero-based
			// tooth-space index.
			var markedNumbers = FluentInterface.GetAllMarkedNumbers(indexes, CommonMath.RoundUp(Nominals.Zz));
			if (markedNumbers == null) {
				Logger?.Error($"invalid indexes: '{indexes}' for indexes '{DOMDatastore.OnTaskMessage(ATask)}' {{0E3300DB-1570-4233-B9F8-7B6B88D0A716}}");
				return WorkpieceResult.InvalidEvaluationInformation;
			}

			foreach (var i in markedNumbers) {
				// In post-evaluation CollectSegmentPoints can return null, and that null is added
				// to the list unchanged.
				var segment = CollectSegmentPoints(this, AObjectManager, ASourceList, AIsPostEvaluation, i - 1);
				AGeneratedObjects.Add(segment);
			}

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// collect all measuring points within a transverse segment
		/// </summary>
		/// <typeparam name="NominalsType">nominal data type</typeparam>
		/// <param name="AWorkpiece">owner workpiece</param>
		/// <param name="AObjectManager">object manager singleton</param>
		/// <param name="ASourceList">all measured data sources for this task</param>
		/// <param name="AIsPostEvaluation">is post evaluation task?</param>
		/// <param name="counting_index">select actual tooth space</param>
		/// <returns>new transverse segment or null</returns>
		private static TRotorTransverseSegment CollectSegmentPoints<NominalsType>(TRootWorkpiece<NominalsType> AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, IEnumerable<TCommonRootObject> ASourceList, Boolean AIsPostEvaluation, int counting_index) where NominalsType : TRotorNominals
		{
			var embodingSources = "";

			// Create TRotorTransverseSegment, but store shape points as ordinary results
			var result = new TRotorTransverseSegment(AWorkpiece, AObjectManager, AWorkpiece.Nominals, "transverse_segment", counting_index);
			var shape = result as IMeasuringPointsNX;
			IList<TRotorPointResult> preSegmentEvaluationResults = null;

			if (AIsPostEvaluation) {
				// In post-evaluation, the new segment's cache receives copies of the source point
				// results for the points it collects.
				preSegmentEvaluationResults = ((IPointResultsCache<TRotorPointResult>)result)?.CreatePreEvaluatedPointResultsCache();
				if (preSegmentEvaluationResults is null) {
					// This normally should not happen, because we can use full_outline results of the preceding ProfileFlank Task on this source.
					// If not, then this task is hopeless anyway
					return null;
				}
			}

			// add points of all source objects
			foreach (var obj in ASourceList) {
				if (!(obj is IOutlinePointResultsNX resultPoints)) {
					continue;
				}
				IRotorPointResults sourceTransverseSegment = null;
				if (AIsPostEvaluation) {
					// In post-evaluation, a source must also expose rotor point results so its
					// evaluated point data can be copied. Sources without them are skipped.
					sourceTransverseSegment = obj as IRotorPointResults;
					if (sourceTransverseSegment is null) {
						continue;
					}
				}
				var first = true;
				// The end of the shape's spline parameter is used as the width in v of one tooth
				// space.
				var angularPeriod = AWorkpiece.Nominals.Shape.SplineParameterEnd;
				// Tooth space k covers v from k·P to (k+1)·P. Spread then widens this window by a
				// quarter period, so points from neighbouring segments near the borders are kept.
				var window = new TInterval(counting_index * angularPeriod, (counting_index + 1) * angularPeriod);
				window.Spread(0.25 * angularPeriod);
				for (var index = 0; index < resultPoints.Count; index++) {
					if (resultPoints.GetResults(index, out var u, out var v, out var w, out var segment, out var status).IsNotOK()) {
						continue;
					}

					// Segments appear to be 1-based. The filter keeps the previous, own and
					// following segment, with wrap-around. Example: Zz=4, k=1 keeps segments 1, 2
					// and 3. For k=0 it keeps 4, 1 and 2, because 4 % 4 == 0.
					if (segment % AWorkpiece.Nominals.Zz != counting_index &&
					    segment != counting_index + 1 && segment - 1 != (counting_index + 1) % AWorkpiece.Nominals.Zz) {
						continue;
					}
					// This turns the segment-local v into an angle over all tooth spaces by adding
					// the start of that segment.
					v += (segment - 1) * angularPeriod;

					// A point beyond the last tooth space, measured from the window start, is
					// moved back by one full turn (Zz·P). In this way, last-segment points can
					// land just before the first space's window.
					if (v > AWorkpiece.Nominals.Zz * angularPeriod + window.Start) {
						v -= AWorkpiece.Nominals.Zz * angularPeriod;
					}

					// A point below the window start is moved up by one full turn, but only when
					// the window crosses the upper end of the turn. This wraps first-segment
					// points into the last tooth space.
					if (v < window.Start && window.End > AWorkpiece.Nominals.Zz * angularPeriod) {
						v += AWorkpiece.Nominals.Zz * angularPeriod;
					}

					if (!v.IsInInterval(window)) {
						continue;
					}
					// The point that is stored is the original measured point. u, v and w are used
					// only to decide whether the point belongs to the window.
					if (resultPoints.GetOriginalPoint(index, out var x, out var y, out var z, out var deviation, out status).IsNotOK()) {
						continue;
					}
					shape.AddPoint(x, y, z, deviation, status);

					if (AIsPostEvaluation && sourceTransverseSegment.GetCopyOfPointResults(index, out var sourcePointResult)) {
						// Points borrowed from neighbouring segments are marked Temp in the copied
						// results, so the segment's own points can be told apart from them.
						if (counting_index != segment - 1) {
							sourcePointResult.SetFlags(StatusMask.Temp);
						}

						preSegmentEvaluationResults.Add(sourcePointResult);
					}

					// The first flag makes sure each contributing source ID is written only once,
					// even when many of its points are taken.
					if (!first) {
						continue;
					}
					if (embodingSources.Length > 0) {
						embodingSources = embodingSources + ";";
					}
					embodingSources += obj.ID.ToString();
					first = false;
				}
			}

			// The recorded source list holds, separated by semicolons, only the IDs of sources
			// that gave at least one point.
			result.ResultsNode.AddElement("source").SetAttributeValue("id", embodingSources).SetAttributeValue("immutable", true);
			return result;
		}

		#endregion

		#region transfer attributes

		/// <summary>
		/// transfer attributes from source objects to generated objects.
		/// <para/>
		/// handle: 'offset' only if "based_on_id" defined or inherited. <para/>
		/// handle: 'transformation_source'<para/>
		/// handle: 'transformation'<para/>
		/// handle: 'filter'<para/>
		/// handle: 'technology'<para/>
		/// handle: 'name'<para/>
		/// </summary>
		protected override void DoTransferAttributesForGeneratedObjects(IXMLDOMNode ATask, TCommonRootObject ASource, Boolean AIsPostEvaluation, List<TCommonRootObject> AGeneratedObjects)
		{
			base.DoTransferAttributesForGeneratedObjects(ATask, ASource, AIsPostEvaluation, AGeneratedObjects);

			// Only post-evaluation runs copy the source's result attributes. Other runs get only
			// the base class transfer.
			if (!AIsPostEvaluation) {
				return;
			}

			var source = ASource;
			var offsetNode = source.ResultsNode.GetNode("offset");
			// This follows the based_on_id chain through the point objects to the first offset
			// node without that attribute. source ends as the object that owns that offset.
			while (offsetNode.HasAttribute("based_on_id")) {
				offsetNode = (source = DoGetPointObject(offsetNode.GetAttributeValue("based_on_id", -1))).ResultsNode.GetNode("offset");
			}

			foreach (var obj in AGeneratedObjects) {
				// Each generated object gets the offset value from the end of the chain. The value
				// is NaN when the node has none.
				obj.ResultsNode.AddElement("offset").SetValue(offsetNode.GetValue2(double.NaN))
					.SetAttributeValue("based_on_id", source?.ID.ToString() ?? "?")
					.SetAttributeValue("immutable", true);
			}

			var sourceFile = ASource.ResultsNode.GetValue("transformation_source/@id", -1);
			// A transformation source id is copied only when it is positive. The default -1 means
			// there is none.
			if (sourceFile > 0) {
				foreach (var obj in AGeneratedObjects) {
					obj.ResultsNode.AddElement("transformation_source").SetAttributeValue("id", sourceFile)
						.SetAttributeValue("immutable", true);
				}
			}

			var source_trafo = ASource.ResultsNode.GetNode("transformation");
			if (source_trafo != null) {
				foreach (var obj in AGeneratedObjects) {
					// The transformation node is deep-cloned once per target, because appending
					// the same DOM node to a second parent would move it from the first.
					var node = source_trafo.cloneNode(true).SetAttributeValue("immutable", true);
					obj.ResultsNode.appendChild(node);
				}
			}

			// The name is always written. A source without a name gives an empty string.
			var workpieceName = ASource.ResultsNode.GetAttributeValue("name", "");
			foreach (var obj in AGeneratedObjects) {
				obj.ResultsNode.SetAttributeValue("name", workpieceName);
			}

			var source_filter = ASource.ResultsNode.GetNode("filter");
			if (source_filter != null) {
				foreach (var obj in AGeneratedObjects) {
					var node = source_filter.cloneNode(true).SetAttributeValue("immutable", true);
					obj.ResultsNode.appendChild(node);
				}
			}

			// The filter and technology nodes are cloned per target in the same way. A missing
			// technology node ends the method early.
			var source_tech = ASource.ResultsNode.GetNode("technology");
			if (source_tech == null) {
				return;
			}
			foreach (var obj in AGeneratedObjects) {
				var node = source_tech.cloneNode(true).SetAttributeValue("immutable", true);
				obj.ResultsNode.appendChild(node);
			}
		}

		#endregion		

		#region calculate measurement parameters

		/// <summary>
		/// compute all measurement parameter.
		/// <para> schema: galreria_kernel.dll/schema/measurement_parameter.def.xml </para>
		/// </summary>
		protected override WorkpieceResult DoCalculateMeasurementParameter()
		{
			WorkpieceResult CalculateSphere(IXMLDOMNode ATaskNode, IXMLDOMNode AResultNode)
			{
				var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "ball measurement diameter"));
				var diamterOfContactText = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "ball measurement diameter"), "diameter_of_contact", "");
				var diameter_of_contact = Nominals.GetDiameterFromString(diamterOfContactText);
				if (CommonMath.IsNaN(diameter_of_contact)) {
					return WorkpieceResult.GeneralError;
				}

				var radius_of_contact = 0.5 * diameter_of_contact;
				// SphereDiameter returns the ball diameter for the contact radius, and updates
				// radius_of_contact by ref. Any of the listed status flags counts as a failed
				// calculation.
				var diameter = RotorMath.SphereDiameter(Nominals, Nominals, Nominals, 0.0, ref radius_of_contact, out var lastPoint, out var status);
				if (status.TestOneFlag(StatusMask.VectorIsNaN | StatusMask.CalculationProblems | StatusMask.Outside)) {
					return WorkpieceResult.EvaluationError;
				}

				// The diameter is rounded to two decimals before the distance is computed, so the
				// stored distance belongs to the rounded ball. Example: 3.456 becomes 3.46, with
				// radius 1.73.
				diameter = Math.Round(diameter, 2);
				var distance = RotorMath.SphereDistance(Nominals, Nominals, Nominals, 0.5 * diameter, 0.0, 0.0, 0.0, out radius_of_contact, out status, out var hitPoint);
				// InternalExternal adds or subtracts the ball radius, so the distance is measured
				// to the far side of the ball rather than to its center.
				distance += Nominals.InternalExternal.AsDouble() * 0.5 * diameter;

				resultNode
					.SetAttributeValue("value", diameter)
					.SetAttributeValue("ball_distance", distance)
					.SetAttributeValue("diameter_of_contact", 2 * radius_of_contact);
				return WorkpieceResult.NoError;
			}

			WorkpieceResult CalculateBallDistance(IXMLDOMNode ATaskNode, IXMLDOMNode AResultNode)
			{
				var result = WorkpieceResult.NoError;

				var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "ball distance"));
				var diameter = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "ball distance"), "diameter", double.NaN);
				// The ball diameter comes straight from the option and is NaN when the option is
				// missing.
				var distance = RotorMath.SphereDistance(Nominals, Nominals, Nominals, 0.5 * diameter, 0.0, 0.0, 0.0, out var radius_of_contact, out var status, out var hitPoint);
				distance += Nominals.InternalExternal.AsDouble() * 0.5 * diameter;

				// On a failed calculation the distance is set to NaN, but the result node is still
				// written.
				if (status.TestOneFlag(StatusMask.VectorIsNaN | StatusMask.CalculationProblems | StatusMask.Outside)) {
					distance = double.NaN;
					result = WorkpieceResult.EvaluationError;
				}

				resultNode
					.SetAttributeValue("value", distance)
					.SetAttributeValue("diameter_of_contact", 2 * radius_of_contact);

				return result;
			}

			WorkpieceResult CalculateToothThickness(IXMLDOMNode ATaskNode, IXMLDOMNode AResultNode)
			{
				var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"));
				var diamterOfContactText = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"), "diameter", "");
				var diameter = Nominals.GetDiameterFromString(diamterOfContactText);
				if (CommonMath.IsNaN(diameter)) {
					return WorkpieceResult.GeneralError;
				}

				var deviationDirectionText = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"), "deviation_direction", "");
				var deviationDirection = deviationDirectionText.TryConvertToDeviationDirection(TDeviationDirection.Transverse);
				// The thickness uses the radius at the given diameter. When no direction is given,
				// it is measured in the transverse direction.
				var tooth_thickness = RotorMath.NominalTooththickness(Nominals, Nominals, Nominals, 0.5 * diameter, deviationDirection);

				resultNode.SetAttributeValue("value", tooth_thickness);

				return WorkpieceResult.NoError;
			}

			WorkpieceResult CalculateGapWidth(IXMLDOMNode ATaskNode, IXMLDOMNode AResultNode)
			{
				var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "gap_thickness"));
				var diamterOfContactText = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "gap_thickness"), "diameter", "");
				var diameter = Nominals.GetDiameterFromString(diamterOfContactText);
				if (CommonMath.IsNaN(diameter)) {
					return WorkpieceResult.GeneralError;
				}

				var deviationDirectionText = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "gap_thickness"), "deviation_direction", "");
				var deviationDirection = deviationDirectionText.TryConvertToDeviationDirection(TDeviationDirection.Normal);
				// Gap width is the arc length Pitch·r minus the nominal tooth thickness at that
				// radius. Example: Pitch=0.5, r=40 gives 20 minus the thickness.
				var gap_thickness = Nominals.Pitch * 0.5 * diameter - Nominals.DoCalculateNominalToothThickness(0.0, 0.5 * diameter);
				var lead_angle = RotorMath.LeadAngleFromAxialmodule(Nominals, 0.5 * diameter);

				// The transverse gap is converted by the lead angle: axial uses tan and normal
				// uses sin. When no direction is given, normal applies.
				switch (deviationDirection) {
					case TDeviationDirection.Axial:
						gap_thickness *= Math.Tan(lead_angle);
						break;
					case TDeviationDirection.Transverse:
						break;
					case TDeviationDirection.Normal:
						gap_thickness *= Math.Sin(lead_angle);
						break;
					default:
						break;
				}

				resultNode.SetAttributeValue("value", gap_thickness);

				return WorkpieceResult.NoError;
			}

			// Only the first task of type 'calculate measurement_parameter' is used. Without it
			// the method fails before any result node is created.
			var task_node = EvaluationNode.GetNode("tasks/task[@type='calculate measurement_parameter']");
			if (task_node == null) {
				return WorkpieceResult.EvaluationError;
			}

			var resultNode = ResultsNode.GetNodeExt("additionals/measurement_parameter", true);
			// Each local function returns a result, but the loop ignores it. The method returns
			// NoError even when a feature fails.
			foreach (var featureNode in task_node.GetNodes("feature")) {
				var measurementType = featureNode.GetAttributeValue("type", "");
				switch (measurementType) {
					case "ball measurement diameter":
						CalculateSphere(task_node, resultNode);
						break;
					case "ball distance":
						CalculateBallDistance(task_node, resultNode);
						break;
					case "tooth_thickness":
						CalculateToothThickness(task_node, resultNode);
						break;
					case "gap_thickness":
						CalculateGapWidth(task_node, resultNode);
						break;
					default:
						Logger.Error($"Calculation of measurement parameter '{measurementType}' not implemented!");
						break;
				}
			}

			return WorkpieceResult.NoError;
		}

		#endregion

		#endregion

		#region interface IOutlineWorkpieceNX

		IOutlineNX IOutlineWorkpieceNX.GetAxialShape()
		{
			// Rotors provide only a transverse outline. Asking for an axial or normal shape
			// throws.
			throw new NotSupportedException("axial shape is not supported for rotors");
		}

		IOutlineNX IOutlineWorkpieceNX.GetNormalShape()
		{
			throw new NotSupportedException("normal shape is not supported for rotors");
		}

		IOutlineNX IOutlineWorkpieceNX.GetShape()
		{
			// The nominal data itself serves as the outline, both for the general shape and for
			// the transverse shape.
			return Nominals;
		}

		IOutlineNX IOutlineWorkpieceNX.GetTransversalShape()
		{
			return Nominals;
		}

		#endregion
	}

}
