/*
 * Implements the gear workpiece. It creates gear-specific measurement objects and pairs by name,
 * groups measured point objects into composite, gauge and pitch objects for collection tasks, and
 * evaluates in fixed stages before running the special-feature tasks. The base class calls the
 * overrides. They reset harmonics, read an MKA hardware code from the data store in
 * DoPrepareEvaluate, and evaluate objects in the order flank, pitch/circle/gauge, pairs,
 * composites, helix. Nominals, the gear's nominal geometry, is shared by every object created here
 * and by the calculations, which write their values into result feature nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
	/// <summary>
	/// A gear workpiece exposed to COM with no generated class interface. Its object model rests on
	/// TGearNominals, which the constructor creates and which every generated object receives.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("C302EC92-BC8F-40FA-AA54-02B3D99A9685")]
	[ComVisible(true)]
	[AutomationProxy(true)]
	public class CoGearNX : TRootWorkpiece<TGearNominals>
	{
		/// <summary>
		/// tooth counts of the gears that may be evaluated without a licence
		/// </summary>
		private readonly int[] DemoGears;

		/// <summary>
		/// deviations imported from an MKA file
		/// </summary>
		public MKAData MKAData { get; private set; }

		/// <summary>
		/// Passes "gear" to the base and sets the tooth counts that DoIsThisDemoData checks. It
		/// starts with an MKAData built from an empty hardware code, which DoPrepareEvaluate may
		/// replace.
		/// </summary>
		public CoGearNX()
			: base("gear")
		{
			DemoGears = new[] { 11, 14, 18, 22, 24, 47, 85, 92, 181 };
			Nominals = new TGearNominals();

			MKAData = new MKAData("");

		}

		/// <summary>
		/// Factory for objects named in the task data. The name is lowercased, so "Profile" and
		/// "profile" both give a TGearProfile. Every object receives this workpiece and the object
		/// manager, and most also get the shared Nominals. An unknown name is logged and yields
		/// null, which callers must handle.
		/// </summary>
		protected override TCommonRootObject DoGenerateObject(string AName)
		{
			switch (AName.ToLower())
			{
				case "profile":
					return new TGearProfile(this, ObjectManager, Nominals, "profile");

				case "lead":
					return new TGearLead(this, ObjectManager, Nominals, "lead");

				case "flank":
					return new TGearFlankBase(this, ObjectManager, Nominals, "flank");

				case "pitch":
					return new TGearPitch(this, ObjectManager, Nominals, "pitch");

				case "axial_pitch":
					return new TGearAxialPitch(this, ObjectManager, Nominals);

				case "gauge":
					// A gauge made here has no source objects, unlike the one
					// DoTaskCollectGearGauge builds from its sources. The error is logged but the
					// object is still returned.
					Logger?.Error("gauge aktuell nur mit interner Befüllung vorgesehen {49BEB30E-6BB2-4320-AE80-DE91449A58D3}");
					return new TGearGauge(this, ObjectManager, Nominals, "gauge");

				case "transverse_section":
					return new TGearTransverseSection(this, ObjectManager, Nominals, "transverse_section");

				case "circle":
					// Circle and helix need the cylindric view of the nominals, so Nominals is
					// cast to TCylindricNominals; cylinder takes no nominals at all.
					return new TCommonCircle(this, ObjectManager, (TCylindricNominals)Nominals, "circle");

				case "cylinder":
					return new TCommonCylinder(this, ObjectManager, "cylinder");

				case "feed_in":
					return new TCommonFeedInObject<TGearNominals>(this, ObjectManager, Nominals, "feed_in");

				case "helix":
					return new TCommonHelixCircle(this, ObjectManager, (TCylindricNominals)Nominals, "helix");

				default:
					Logger?.Error("can not generate a object of type: '" + AName + "', unknown object type {B04F9115-991F-440C-B6EE-9A9D393C69A1}");
					return null;
			}

		}

		/// <summary>
		/// Builds a pair from two existing objects. Both must be of the type matching AName and lie
		/// on opposite sides; the code then sorts them so the left (or tip) object fills the first
		/// factory argument, whatever order they were passed in. Wrong types reach the break and
		/// the invalid-source error below, while equal sides log and return null.
		/// </summary>
		public override IObjectNX AddPair(string AName, IObjectNX AObjectA, IObjectNX AObjectB)
		{
			switch (AName.ToLowerInvariant())
			{
				case "axial_pitch_pair":
					if (AObjectA is TGearAxialPitch axialPitchA && AObjectB is TGearAxialPitch axialPitchB)
					{
						if (axialPitchA.FlankDirection == axialPitchB.FlankDirection)
						{
							Logger?.Error($"generate a pair object of type: 'axial_pitch_pair' fails - objects have mismatch of direction: 'id:{axialPitchA.ID} - {axialPitchA.FlankDirection}' , 'id:{axialPitchB.ID} - {axialPitchB.FlankDirection}' {{444893D7-43D2-466C-A8D6-302157305E4E}}");
							return null;
						}

						// Example: A is Right and B is Left, so left becomes B and right becomes
						// A; passing A as Left and B as Right gives the same pair.
						var left = axialPitchA.FlankDirection == TFlankDirection.Left ? axialPitchA : axialPitchB;
						var right = axialPitchB.FlankDirection == TFlankDirection.Right ? axialPitchB : axialPitchA;

						// -1 is passed as the generating task ID; the same factory is handed to
						// DoTaskMakePairs in DoTaskMakeAxialPitchPairs.
						return DoCreateAxialPitchPair(left, right, -1);
					}

					break;

				case "circle_pair":
					if (AObjectA is TCommonCircle circleA && AObjectB is TCommonCircle circleB)
					{
						// A circle pair needs one tip and one root circle: two equal positions, or
						// either position None, are rejected.
						if (circleA.CirclePosition == circleB.CirclePosition
							|| circleA.CirclePosition == TCircleLocation.None || circleB.CirclePosition == TCircleLocation.None)
						{
							Logger?.Error($"generate a pair object of type: 'circle_pair' fails - objects have mismatch of direction: 'id:{circleA.ID} - {circleA.CirclePosition}' , 'id:{circleB.ID} - {circleB.CirclePosition}' {{CC4AFDF6-1025-4CCB-8475-18F8160CE321}}");
							return null;
						}

						// The tip circle goes into the left slot and the root circle into the
						// right slot of DoCreateCirclePair.
						var left = circleA.CirclePosition == TCircleLocation.Tip ? circleA : circleB;
						var right = circleB.CirclePosition == TCircleLocation.Root ? circleB : circleA;

						return DoCreateCirclePair(left, right, -1);
					}

					break;

				case "pitch_pair":
					if (AObjectA is TGearPitch pitchA && AObjectB is TGearPitch pitchB)
					{
						// Pitch pairs follow the same rule as axial pitch pairs: equal flank
						// directions are refused, otherwise the pair is ordered left then right.
						if (pitchA.FlankDirection == pitchB.FlankDirection)
						{
							Logger?.Error($"generate a pair object of type: '{AName}' fails - - objects have mismatch of direction: 'id:{pitchA.ID} - {pitchA.FlankDirection}' , 'id:{pitchB.ID} - {pitchB.FlankDirection}' {{A62CC38A-A05A-42CE-9675-D93979CAF4E4}}");
							return null;
						}

						var left = pitchA.FlankDirection == TFlankDirection.Left ? pitchA : pitchB;
						var right = pitchB.FlankDirection == TFlankDirection.Right ? pitchB : pitchA;

						return DoCreatePitchPair(left, right, -1);
					}

					break;

				default:
					Logger?.Error("can not generate a pair object of type: '" + AName + "', unknown pair object type {5BEFFBF4-8B50-4C71-879B-146075A5160C}");
					return null;
			}

			// hier landet man nur wenn die Objekte nicht passen
			Logger?.Error("can not generate a pair object of type: '" + AName + "', invalid source objects {1C52177D-ADF9-4113-ADEF-45380826A59E}");
			return null;
		}


		/// <summary>
		/// Treats the data as demo data when the tooth count Zz, after RoundUp, is one of
		/// DemoGears; any other count returns false.
		/// </summary>
		protected override bool DoIsThisDemoData()
		{
			if (DemoGears.Contains(Nominals.Zz.RoundUp())) return true;
			return false;
		}

		/// <summary>
		/// Runs the base reset first and stops on its error, so the harmonics results node is only
		/// removed after a successful base reset.
		/// </summary>
		protected override WorkpieceResult DoResetEvaluation()
		{
			var result = base.DoResetEvaluation();
			if (result.IsNotOK()) return result;

			ResultsNode.DeleteNode("harmonics");
			return WorkpieceResult.NoError;

		}

		/// <summary>
		/// After the base preparation succeeds, looks for item 21 of the gear data interface
		/// identification. If its title contains "MKA" and the item has a value, that value becomes
		/// the hardware version code of a new MKAData, which is checked against the tooth count,
		/// base radius and base helix angle. Missing nodes or an empty value keep the current
		/// MKAData, and the method still returns NoError.
		/// </summary>
		protected override WorkpieceResult DoPrepareEvaluate(IObjectNX AObject)
		{
			var result = base.DoPrepareEvaluate(AObject);
			if (result.IsNotOK()) return result;

			var identNode = DataStore.GetNodeExt("gear_data_interface_format/identification/description");
			if (identNode != null)
			{
				var node = identNode.GetNode("item[@index='21']");
				if (node != null)
				{
					var text = node.GetAttributeValue("title", "", (XMLDOMNamespace)null);
					if (text.Contains("MKA") && !node.GetValue2("").IsNullOrEmpty<char>())
					{
						var hardwareVersionCode = node.GetValue2("");
						MKAData = new MKAData(hardwareVersionCode);
						MKAData.CheckNominals(Nominals.Zz, Nominals.Rb, Nominals.Betabn);
					}

				}
			}

			return WorkpieceResult.NoError;
		}


		/// <summary>
		/// Evaluates objects in stages selected by type name. A stage starts only if the previous
		/// one returned OK, and the first failure is returned at once.
		/// </summary>
		protected override WorkpieceResult EvaluateObjects()
		{
			// Punktwertung mit Laufzeit-Minimierung. Wertung in nachfolgender Reihenfolge!!
			var result = DoEvaluateObjectList(SelectObjects("profile|lead|flank|root_shape|cylinder"),
											  EvaluationStage.Full,
											  "evaluation.flank_points");
			if (result.IsNotOK()) return result;

			result = DoEvaluateObjectList(SelectObjects("pitch|axial_pitch|circle|gauge"),
										  EvaluationStage.Full,
										  "evaluation.pitch_and_circle_points");
			if (result.IsNotOK()) return result;

			// Pairs are evaluated in their own stage after the pitch, axial pitch and circle
			// objects they are built from.
			result = DoEvaluateObjectList(SelectObjects("pitch_pair|axial_pitch_pair|circle_pair"),
										  EvaluationStage.Full,
										  "evaluation.pitch_and_circle_pairs");
			if (result.IsNotOK()) return result;

			// Topographie
			result = DoEvaluateObjectList(SelectObjects("single_flank_composite"),
										  EvaluationStage.Full,
										  "evaluation.pitch_and_circle_points");
			if (result.IsNotOK()) return result;

			result = DoEvaluateObjectList(SelectObjects("section_composite_flank"),
										  EvaluationStage.Full,
										  "evaluation.pitch_and_circle_points");
			if (result.IsNotOK()) return result;


			// The helix stage comes last and its result is returned as is, so a helix failure is
			// what the caller sees.
			result = DoEvaluateObjectList(SelectObjects("helix"),
										  EvaluationStage.Full,
										  "evaluation.helix_points");

			return result;


		}

		/// <summary>
		/// Runs the base special features, then every enabled conicity slope and variation
		/// allowance task, then the single enabled cuttervalley task. The results of these tasks do
		/// not reach the return value, which is NoError once the base step succeeded.
		/// </summary>
		protected override WorkpieceResult EvaluateSpecialFeatures()
		{
			var result = base.EvaluateSpecialFeatures();
			if (result.IsNotOK()) return result;

			var task_nodes = EvaluationNode
							.GetNodes("tasks/task[@type='calculate conicity_slope']").WhereIsEnabled();

			foreach (var task_node in task_nodes)
			{
				// Conicity slope is computed by the shared GalreriaWorkpiece helper with the
				// rounded-up tooth count.
				GalreriaWorkpiece.DoCalculate_ConicitySlope(this, Nominals.Zz.RoundUp(), task_node);
			}



			task_nodes = EvaluationNode
							.GetNodes("tasks/task[@type='calculate variation_allowance']").WhereIsEnabled();

			foreach (var task_node in task_nodes)
			{
				DoCalculate_VariationAllowance(task_node);
			}

			var cvTask = EvaluationNode
							.GetNode("tasks/task[@type='calculate cuttervalley_parameter']").WhereIsEnabled();
			// GetNode returns at most one task node; cuttervalley parameters are computed only if
			// it exists and is enabled.
			if (cvTask != null) DoTaskCalculateCuttervalleys(cvTask);

			return WorkpieceResult.NoError;
		}


		/// <summary>
		/// Clears the harmonics held in Nominals before the base class resets the index evaluation
		/// of the given point objects.
		/// </summary>
		protected override void ResetIndexEvaluation(TObjectList<TCommonRootObject> APointObjectsIndexEvaluation)
		{
			Nominals.ResetHarmonics();
			base.ResetIndexEvaluation(APointObjectsIndexEvaluation);
		}

		/// <summary>
		/// Pairs pitch objects for "pitch_pairs" tasks through the generic DoTaskMakePairs, with
		/// "left" and "right" as the two sides and DoCreatePitchPair as the factory.
		/// </summary>
		protected override IList<TCommonRootPair> DoTaskMakePitchPairs()
		{
			return DoTaskMakePairs<TGearPitchPair, TGearPitch, TInvolutePointResult>("pitch_pairs",
																					  "pitch",
																					  "left",
																					  "right",
																					  DoCreatePitchPair
																				);
		}


		/// <summary>
		/// Creates a pitch pair even when only one side is given; only two null inputs yield null.
		/// The constructor takes the right object before the left one, so the argument order here
		/// must stay as it is.
		/// </summary>
		private TGearPitchPair DoCreatePitchPair(TGearPitch APitchObjectLeft,
			TGearPitch APitchObjectRight,
			int AGeneratedbyTaskID)
		{
			if ((APitchObjectRight == null) && (APitchObjectLeft == null))
				return null;

			return new TGearPitchPair(this,
									  ObjectManager,
									  Nominals,
									  AGeneratedbyTaskID,
									  APitchObjectRight,
									  APitchObjectLeft,
									  "pitch_pair");
		}


		/// <summary>
		/// Same pairing as DoTaskMakePitchPairs, for axial pitch objects and "axial_pitch_pairs"
		/// tasks.
		/// </summary>
		protected override IList<TCommonRootPair> DoTaskMakeAxialPitchPairs()
		{


			return DoTaskMakePairs<TGearAxialPitchPair, TGearAxialPitch, TInvolutePointResult>("axial_pitch_pairs",
																						 "axial_pitch",
																						 "left",
																						 "right",
																						 DoCreateAxialPitchPair
																					   );
		}


		/// <summary>
		/// Like DoCreatePitchPair, it returns null only when both sides are null and passes right
		/// before left; this constructor takes no name argument.
		/// </summary>
		private TGearAxialPitchPair DoCreateAxialPitchPair(TGearAxialPitch AAxialPitchLeft,
			TGearAxialPitch AAxialPitchRight,
			int AGeneratedTaskID)
		{
			if ((AAxialPitchRight == null) && (AAxialPitchLeft == null))
				return null;

			return new TGearAxialPitchPair(this,
										   ObjectManager,
										   Nominals,
										   AGeneratedTaskID,
										   AAxialPitchRight,
										   AAxialPitchLeft);
		}

		/// <summary>
		/// Turns source point objects into new objects for one collection task. The type part
		/// returned by SplitTaskType picks the collector, which fills AGeneratedObjects. The list
		/// is created first, so callers get an empty list even on failure. Returns true only when
		/// the collector returned NoError.
		/// </summary>
		protected override bool DoCollectGeneratedObjects(MSXML2.IXMLDOMNode ATask,
			IEnumerable<TCommonRootObject> ASourceObjects,
			bool AIsPostEvaluation,
			out List<TCommonRootObject> AGeneratedObjects)
		{
			AGeneratedObjects = new List<TCommonRootObject>();


			if (PointObjectCollector.SplitTaskType(ATask, out _, out var type))
			{
				var result = WorkpieceResult.NoError;
				switch (type)
				{
					case "average_profile":
						result = DoTaskCollectAverageObject(ATask, "profile", ASourceObjects, AGeneratedObjects);
						break;

					case "average_lead":
						result = DoTaskCollectAverageObject(ATask, "lead", ASourceObjects, AGeneratedObjects);
						break;

					case "profiles":
						result = DoTaskCollectProfiles(ATask, ASourceObjects, AGeneratedObjects);
						break;

					case "pitches":
						// The pitch and axial pitch collectors receive DoGenerateObject to create
						// their objects and GetReferenceDiameter to resolve diameters per flank.
						result = GalreriaWorkpiece.DoTaskCollectPitches(this, ATask, ASourceObjects, AGeneratedObjects, Nominals, DoGenerateObject, GetReferenceDiameter);
						break;

					case "axial_pitch":
					case "axial_pitches":
						result = GalreriaWorkpiece.DoTaskCollectAxialPitches(this, ATask, ASourceObjects, AGeneratedObjects, Nominals, DoGenerateObject, GetReferenceDiameter);
						break;

					case "cylinder":
						result = DoTaskCollectCylinder(ATask, ASourceObjects, AGeneratedObjects);
						break;

					case "circles":
						result = DoTaskCollectCircles(ATask, ASourceObjects, AGeneratedObjects);
						break;

					case "gauge":
						result = DoTaskCollectGearGauge(ATask, ASourceObjects, AGeneratedObjects);
						break;

					case "flanks":
					// Both type names build section composite flanks.
					case "section_composite_flanks":
						result = DoTaskCollectGearFlanks(ATask, ASourceObjects, AGeneratedObjects);
						break;

					case "single_flank_composites":
						result = DoTaskCollectGearSingleFlankComposites(ATask, ASourceObjects, AGeneratedObjects);
						break;

					// An unknown type is only warned about: result stays NoError, so the method
					// returns true with an empty list.
					default:
						Logger?.Warn("unknown task type" + ATask.OnTaskMessage() + "' {C636A892-FF13-4F96-AA76-799C2BC76C77}");
						break;
				}

				if (result != WorkpieceResult.NoError)
					Logger.Warn("unexpected result " + ATask.OnTaskMessage() + ": " + result + " {30C24EB0-A221-4B74-BFD0-CF00F78105E5}");

				return result == WorkpieceResult.NoError;
			}

			// Reached when the task type cannot be split; it is logged as an error and reported as
			// false.
			Logger.Error("unexpected task type " + ATask.OnTaskMessage() + " {730C7E47-88D4-4ADC-A20C-3EEA19F1EB5F}");
			return false;
		}

		/// <summary>
		/// Resolves a diameter string on the given flank's nominals and falls back to twice Rv when
		/// that gives NaN; for example, Rv 40 gives 80.
		/// </summary>
		private double GetReferenceDiameter(string ADiameterString, TFlankDirection AFlankDirection)
		{
			var diameter = Nominals.Flanks[AFlankDirection].GetDiameterFromString(ADiameterString);
			if (diameter.IsNaN()) diameter = Nominals.Rv * 2.0;
			return diameter;
		}


		/// <summary>
		/// Wraps all source objects into one gauge object and always reports success.
		/// </summary>
		protected WorkpieceResult DoTaskCollectGearGauge(MSXML2.IXMLDOMNode ATask,
		   IEnumerable<TCommonRootObject> ASourceObjects,
		   List<TCommonRootObject> AGeneratedObjects)
		{
			var obj = new TGearGauge(this, ObjectManager, Nominals, "gauge", ASourceObjects);

			AGeneratedObjects.Add(obj);
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Groups matching source sections into one TGearSectionCompositeFlank per tooth and flank.
		/// The task's source option lists the flank directions; an unreadable list ends with
		/// NotEnoughPoints before any object is made.
		/// </summary>
		protected WorkpieceResult DoTaskCollectGearFlanks(MSXML2.IXMLDOMNode ATask,
			IEnumerable<TCommonRootObject> ASourceObjects,
			List<TCommonRootObject> AGeneratedObjects)
		{
			var optionNode = DOMDatastore.GetOptionNode(ATask, "source");
			var attribute = DOMDatastore.GetParameter(optionNode, "direction", null);
			var directions = attribute.TryGetFlankDirections();
			if (directions == null)
			{
				Logger?.Error($"invalid direction: '{attribute}' for direction '{ATask.OnTaskMessage()}' {{A23530DA-D6C1-4D18-B4B9-ECF50413F1C1}}");
				return WorkpieceResult.NotEnoughPoints;
			}
			foreach (var point_object in ASourceObjects)
			{
				var direction = point_object.ResultsNode.GetAttributeValue("direction", "");
				// Source objects whose direction attribute is not among the requested directions
				// are skipped.
				if (directions.Contains(item => item.ConvertToString() == direction))
				{
					// counting_no identifies the tooth. A missing value reads as 0, which puts all
					// such sections of one direction into the same group.
					var counting_no = point_object.ResultsNode.GetValue("counting_no", 0);

					TCommonRootObject generatedObject = null;
					// Looks for an earlier composite with the same tooth and direction through the
					// temporary _counting_no attribute. For example, left sections of teeth 1, 1
					// and 2 make two composites, the first holding two sections.
					foreach (var obj in AGeneratedObjects)
					{
						if (counting_no == obj.ResultsNode.GetAttributeValue("_counting_no", 0)
							&& direction == obj.ResultsNode.GetAttributeValue("direction", ""))
						{
							generatedObject = obj;
							break;
						}
					}

					if (generatedObject == null)
					{
						generatedObject = new TGearSectionCompositeFlank(this, ObjectManager, Nominals, "section_composite_flank");
						generatedObject.ResultsNode.SetAttributeValue("direction", direction);
						generatedObject.ResultsNode.SetAttributeValue("_counting_no", counting_no);
						AGeneratedObjects.Add(generatedObject);
					}

					// A composite that does not implement ICommonSections receives no section;
					// only an error is logged.
					if (!(generatedObject is ICommonSections<TInvolutePointResult> gearSectionComposite))
						Logger?.Error($"topography flank object {generatedObject.ID} does not implement sections {{CCC6CE29-0E6F-452F-A125-211B96CB76B8}}");
					else
						gearSectionComposite.AddSection(point_object as TCommonRootPointResultsObject<TInvolutePointResult>);
				}
			}

			// The _counting_no key serves only the grouping above and is removed from every
			// generated object before returning.
			foreach (var generatedObject in AGeneratedObjects)
			{
				generatedObject.ResultsNode.DeleteAttribute("_counting_no");
			}

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Builds one TGearSingleFlankComposite per requested flank direction from the source
		/// objects with that direction. A task for left and right therefore yields two composites,
		/// even when a direction has no matching objects.
		/// </summary>
		protected WorkpieceResult DoTaskCollectGearSingleFlankComposites(MSXML2.IXMLDOMNode ATask,
			IEnumerable<TCommonRootObject> ASourceObjects,
			List<TCommonRootObject> AGeneratedObjects)
		{
			var optionNode = DOMDatastore.GetOptionNode(ATask, "source");
			var attribute = DOMDatastore.GetParameter(optionNode, "direction", null);
			var directions = attribute.TryGetFlankDirections();
			if (directions == null)
			{
				Logger?.Error($"invalid direction: '{attribute}' for direction '{ATask.OnTaskMessage()}' {{A23530DA-D6C1-4D18-B4B9-ECF50413F1C1}}");
				return WorkpieceResult.NotEnoughPoints;
			}
			foreach (var flankDirection in directions)
			{
				var flankDirectionStr = flankDirection.ConvertToString();
				// pointobjects is a deferred LINQ query, not a list: it filters ASourceObjects
				// each time it is enumerated.
				var pointobjects = from rootObject in ASourceObjects
								   where rootObject.ResultsNode.GetAttributeValue("direction", "") == flankDirectionStr
								   let sourceObject = rootObject as TGearSurfacePointobject
								   select sourceObject;

				var generatedObject = new TGearSingleFlankComposite(this, ObjectManager, Nominals, pointobjects,
										"single_flank_composite");
				// Tags the composite with its direction string, in the same form used above to
				// filter the source objects.
				generatedObject.ResultsNode.SetAttributeValue("direction", flankDirection.ConvertToString());
				AGeneratedObjects.Add(generatedObject);

			}

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Gear workpieces compute no measurement parameters here and report success.
		/// </summary>
		protected override WorkpieceResult DoCalculateMeasurementParameter()
		{
			return WorkpieceResult.NoError;
		}



		/// <summary>
		/// Computes the Va feature per tooth from the pitch, profile and lead objects named in the
		/// task options. Each tooth gets 0.6 * (2 * signedFalpha maximum + Fbeta + Fp); the largest
		/// entry becomes the value, and the whole vector is stored. If no result node can be
		/// created the task is skipped with NoError, while missing object groups set error info
		/// with NotEnoughPoints.
		/// </summary>
		private WorkpieceResult DoCalculate_VariationAllowance(MSXML2.IXMLDOMNode ATaskNode)
		{
			var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Va"));
			if (resultNode == null)
				return WorkpieceResult.NoError;

			var pitchOptions = DOMDatastore.GetOptionNode(ATaskNode, "pitch");
			var profileOptions = DOMDatastore.GetOptionNode(ATaskNode, "profile");
			var leadOptions = DOMDatastore.GetOptionNode(ATaskNode, "lead");

			var pitch_objects = SelectObjects(DOMDatastore.GetParameter(pitchOptions, "path", string.Empty));
			if (pitch_objects.Count == 0)
				return DOMDatastore.SetErrorInfo(resultNode, this, "no pitch objekts found", "{FAD2E9D4-F41B-4B34-B49A-7517C9B5EB5F}", ATaskNode, WorkpieceResult.NotEnoughPoints);
			// Several pitch objects only produce a warning; the first one is used.
			if (pitch_objects.Count > 1)
				Logger?.Warn("pitch path, not unambiguous, multiple objekts found " + ATaskNode.OnTaskMessage());

			var profile_objects = SelectObjects(DOMDatastore.GetParameter(profileOptions, "path", string.Empty));
			if (profile_objects.Count == 0)
				return DOMDatastore.SetErrorInfo(resultNode, this, "no profile objekts found", "{D371E46C-E4B7-46DB-AF06-567EB8EFEF60}", ATaskNode, WorkpieceResult.NotEnoughPoints);

			var lead_objects = SelectObjects(DOMDatastore.GetParameter(leadOptions, "path", string.Empty));
			if (lead_objects.Count == 0)
				return DOMDatastore.SetErrorInfo(resultNode, this, "no lead objekts found", "{D40007C5-98CE-4372-8DEF-B2FD468F0289}", ATaskNode, WorkpieceResult.NotEnoughPoints);

			//Pitch: Suche nach maximaler Teilungstoleranz
			var fp_std = pitch_objects[0].ResultsNode.GetValue($"{DOMDatastore.GetParameter(pitchOptions, "feature", "feature[@type='Fp']")}/@value", double.NaN);

			// Fp is a single value for the whole gear, read from the first pitch object and copied
			// to every tooth. The array length is the rounded-up tooth count.
			var zz = Nominals.Zz.RoundUp();

			var Fp_all = new double[zz];
			for (var i = 0; i < Fp_all.Length; i++)
			{
				Fp_all[i] = fp_std;
			}

			//Profile: Ermittle max. vorhandene Faktoren
			var profile_fa = new double[zz];
			// NaN marks teeth without a profile value and carries through into the combined
			// result.
			for (var i = 0; i < profile_fa.Length; i++)
			{
				profile_fa[i] = double.NaN;
			}

			foreach (var obj in profile_objects)
			{
				// counting_no is 1-based, so tooth 1 goes to index 0. A missing counting_no gives
				// -2 and, like a number above the tooth count, aborts the task with GeneralError.
				var tindex = obj.ResultsNode.GetValue("counting_no", -1) - 1;
				if (tindex < 0 || tindex >= Fp_all.Length)
				{
					Logger?.Error("variation allowance signedFalpha - counting index out of range {22F5DD1D-F0FC-4DE3-BF57-B3DF45E16220}");
					return WorkpieceResult.GeneralError;
				}

				var node = obj.ResultsNode.GetNode($"{DOMDatastore.GetParameter(profileOptions, "feature", "feature[@type='signedFalpha']")}");
				// Only the maximum characteristic of the profile feature is used.
				profile_fa[tindex] = node.GetValue("values/value[@characteristic='maximum']", double.NaN);
			}

			//Lead: Ermittle max. vorhandene Faktoren
			var lead_fb = new double[zz];
			for (var i = 0; i < lead_fb.Length; i++)
			{
				lead_fb[i] = double.NaN;
			}

			foreach (var obj in lead_objects)
			{
				var tindex = obj.ResultsNode.GetValue("counting_no", -1) - 1;
				if (tindex < 0 || tindex >= Fp_all.Length)
				{
					Logger?.Error("variation allowance Fbeta - counting index out of range {2A26F191-AB72-4518-9AB2-ABD9F0DC60AB}");
					return WorkpieceResult.GeneralError;
				}

				var node = obj.ResultsNode.GetNode($"{DOMDatastore.GetParameter(leadOptions, "feature", "feature[@type='Fbeta']")}");
				// The lead feature contributes its value attribute.
				lead_fb[tindex] = node.GetAttributeValue("value", double.NaN);
			}

			//Ermittle die Teilungsabweichung für die Zahnflanke
			for (var i = 0; i < Fp_all.Length; i++)
			{
				// Example: Fp 5, profile maximum 2 and Fbeta 3 give 0.6 * (4 + 3 + 5) = 7.2. A
				// tooth with NaN in profile or lead stays NaN.
				Fp_all[i] = 0.6 * (2 * profile_fa[i] + lead_fb[i] + Fp_all[i]);
			}

			//Determine min/max index
			CommonMath.MinMaxIndex(Fp_all, out var min_t, out var max_t);

			// A max index of -1 is taken to mean there is no usable entry.
			if (max_t == -1)
				return DOMDatastore.SetErrorInfo(new[] { resultNode }, this, "invalid results", "{2A347AF0-A9DE-49E8-A57A-F137CCC460A3}", ATaskNode, WorkpieceResult.NotEnoughPoints);

			//Store result
			DOMDatastore.DoStoreVectorND(resultNode.AddElement("values"), Fp_all, double.NaN, min_t, max_t);
			// The feature value is the entry at max_t; with teeth [7.2, NaN, 5.4] it is 7.2.
			resultNode.SetAttributeValue("value", Fp_all[max_t]);

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Collects cuttervalley caches from every lead object, derives one main feed from all of
		/// them and a base helix value per flank, and stores both in each cache. Nothing is written
		/// when no lead yields a cache or the feed direction cannot be determined.
		/// </summary>
		private void DoTaskCalculateCuttervalleys(MSXML2.IXMLDOMNode ATaskNode)
		{
			var leadObjs = SelectObjects("lead").WhereCast<TCommonRootObject, TGearLead>();

			var cvCaches = new List<TCuttervalleyInfoCache>(leadObjs.Count());
			foreach (var gearlead in leadObjs)
			{
				var cache = gearlead.DoCuttervalleyEvaluation();
				if (cache != null)
					cvCaches.Add(cache);
			}

			if (cvCaches.Count() == 0) return;

			// Every cache is calculated with the main feed before CalculateFeedDirection may
			// change mainFeedVal through ref.
			var mainFeedVal = TCuttervalleyInfoCache.CalculateMainFeed(cvCaches);

			foreach (var infoCache in cvCaches)
				infoCache.Calculate(mainFeedVal);

			var c1 = cvCaches.Where(cv_cache => cv_cache.FlankDirection == TFlankDirection.Left);
			var c2 = cvCaches.Where(cv_cache => cv_cache.FlankDirection == TFlankDirection.Right);

			WorkpieceResult result;
			// The flank side with more caches decides the feed direction. On a tie, or with only
			// right flanks, the right flank group is used.
			if (c1.Count() > c2.Count())
				result = TCuttervalleyInfoCache.CalculateFeedDirection(c1, Nominals.Zz, ref mainFeedVal);
			else
				result = TCuttervalleyInfoCache.CalculateFeedDirection(c2, Nominals.Zz, ref mainFeedVal);

			if (result.IsNotOK()) return;


			var tbetab = mainFeedVal;
			// tbetab carries the main feed with its sign flipped when AngularDirection is -1,
			// while the stored feed keeps mainFeedVal.
			if (Nominals.AngularDirection == -1) tbetab = -mainFeedVal;

			// Computes betab = -direction * cos²(Betabn) * (tan(Betabn) + tbetab / (2π Rb)) from
			// the left flank's nominals. For example, Betabn 0 and Rb 50 leave -direction * tbetab
			// / 314.16.
			var betab = -TFlankDirection.Left.AsDouble() * (Math.Cos(Nominals.Flanks[TFlankDirection.Left].Betabn).Sqr())
									* (Math.Tan(Nominals.Flanks[TFlankDirection.Left].Betabn) +
																	tbetab /
																		(2 * Math.PI * Nominals.Flanks[TFlankDirection.Left].Rb))
									;
			foreach (var infoCache in c1)
			{
				infoCache.Store(ATaskNode, mainFeedVal, betab);
			}

			// Same formula with the right flank's nominals and direction, stored into the
			// right-flank caches.
			betab = -TFlankDirection.Right.AsDouble() * (Math.Cos(Nominals.Flanks[TFlankDirection.Right].Betabn).Sqr())
									* (Math.Tan(Nominals.Flanks[TFlankDirection.Right].Betabn) +
																	tbetab /
																		(2 * Math.PI * Nominals.Flanks[TFlankDirection.Right].Rb))
									;

			foreach (var infoCache in c2)
			{
				infoCache.Store(ATaskNode, mainFeedVal, betab);
			}
		}

		/// <summary>
		/// Base angle of a flank: half the transverse tooth thickness at R0 turned into an angle
		/// and signed by InternalExternal, plus Evolvence of acos(Rb / R0), with the sum signed by
		/// the flank direction. An Rb larger than R0 makes Math.Acos return NaN, which carries
		/// through.
		/// </summary>
		private double GetBaseAngle(TFlankDirection AFlankDirection)
		{
			var beta = Math.Acos(Nominals.Flanks[AFlankDirection].Rb / Nominals.R0);
			return AFlankDirection.AsDouble() *
				(Nominals.InternalExternal.AsDouble() * 0.5 * Nominals.TransverseToothThicknessR0
				/ Nominals.R0 + InvoluteMath.Evolvence(beta));
		}

		/// <summary>
		/// Computes the ball distance from the nominal sphere position for the given ball diameter
		/// and height, shifting the right flank's base angle by one pitch in the InternalExternal
		/// direction. The result feature node is created before the diameter is checked; a missing
		/// diameter returns InvalidEvaluationInformation.
		/// </summary>
		private WorkpieceResult DoCalculateBallDistance(MSXML2.IXMLDOMNode ATaskNode,
			MSXML2.IXMLDOMNode AResultNode)
		{
			var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "ball distance"));

			var diameter_b = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "ball distance"), "diameter", double.NaN);
			var height = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "ball distance"), "height", 0.0);
			if (diameter_b.IsNaN()) return WorkpieceResult.InvalidEvaluationInformation;

			// ermittle Nominalcenter
			var spherePositon = Nominals.DoCalculateNominalSpherePosition(GetBaseAngle(TFlankDirection.Right) + Nominals.InternalExternal.AsDouble() * Nominals.Pitch,
																		  GetBaseAngle(TFlankDirection.Left),
																		  height,
																		  diameter_b);

			// B adds or subtracts the ball radius depending on the InternalExternal sign. For
			// example, a centre radius of 52 with a ball diameter of 4 gives 54 for a sign of +1
			// and 50 for -1.
			var B = spherePositon.Radius + Nominals.InternalExternal.AsDouble() * 0.5 * diameter_b;

			//write result
			resultNode.SetAttributeValue("value", B);

			// Zahndickenmaß: Schriftenreihe VDI-Berichte, Band 1449, 1999 Gesamte Berichtsammlung VDI-Berichte Seite 261: Abbildung 4.
			// formula:
			// B = 2*R0*sin(gamma)*d(tan(gamma) + tan(gamma - eta) + Beta
			// gamma = acos((rb2 * tan(betabn1) - rb1 * tan(betabn2)) / (rb2 * tan(betabn1) - rb1 * tan(betanb1)))
			// eta = acos(Rb1/rb2)
			// Beta = -/+(d * Math.cos(betabn1) / (Math.cos(betabn2) - zahnweite(ball-radius) * tan(betabn2)))
			KernelMath2.ToothThickness4BallDistance(Nominals.Flanks[TFlankDirection.Right].Rb,
				Nominals.Flanks[TFlankDirection.Right].Betabn,
				Nominals.Flanks[TFlankDirection.Left].Rb,
				Nominals.Flanks[TFlankDirection.Left].Betabn,
				Nominals.Zz,
				Nominals.R0,
				Nominals.InternalExternal,
				0.5 * diameter_b,
				B);

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Nominal tooth thickness at the given height and at the diameter taken from the task's
		/// diameter string. It is converted from the transverse direction into the requested
		/// deviation direction, which defaults to transverse. A diameter string that yields NaN
		/// returns InvalidEvaluationInformation.
		/// </summary>
		private WorkpieceResult DoCalculateToothThickness(MSXML2.IXMLDOMNode ATaskNode,
								MSXML2.IXMLDOMNode AResultNode)
		{
			var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"));
			var diameterStr = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"), "diameter", "");
			var diameter = Nominals.GetDiameterFromString(diameterStr);
			var height = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"), "height", 0.0);

			if (diameter.IsNaN()) return WorkpieceResult.InvalidEvaluationInformation;

			var deviationDirection = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"), "deviation_direction", "")
											  .TryConvertToDeviationDirection(TDeviationDirection.Transverse);

			// The conversion factor is evaluated at radius d/2, the same radius used for the
			// thickness.
			var unit = Nominals.GetConversionFactor(0.5 * diameter, TDeviationDirection.Transverse, deviationDirection);

			var value = Nominals.DoCalculateNominalToothThickness(height, 0.5 * diameter);

			//write result
			resultNode.SetAttributeValue("value", unit * value);
			return WorkpieceResult.NoError;
		}


		/// <summary>
		/// Gap thickness is the arc of one pitch at radius d/2 minus the nominal tooth thickness
		/// there. For example, Pitch 0.1, d 100 and a tooth thickness of 2.3 give 5 - 2.3 = 2.7,
		/// which is then scaled by the unit factor.
		/// </summary>
		private WorkpieceResult DoCalculateGapThickness(MSXML2.IXMLDOMNode ATaskNode,
								MSXML2.IXMLDOMNode AResultNode)
		{
			var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "gap_thickness"));
			var height = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "gap_thickness"), "height", 0.0);
			var diameterStr = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "gap_thickness"), "diameter", "");
			var diameter = Nominals.GetDiameterFromString(diameterStr);

			if (diameter.IsNaN() || height.IsNaN()) return WorkpieceResult.InvalidEvaluationInformation;

			var deviationDirection = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "tooth_thickness"), "deviation_direction", "")
											  .TryConvertToDeviationDirection(TDeviationDirection.Transverse, null);

			var unit = Nominals.GetConversionFactor(0.5 * diameter, TDeviationDirection.Transverse, deviationDirection);

			var value = Nominals.Pitch * 0.5 * diameter - Nominals.DoCalculateNominalToothThickness(height, 0.5 * diameter);

			//write result
			resultNode.SetAttributeValue("value", value * unit);

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Base tangent length over numberOfTeeth teeth. The right flank is placed numberOfTeeth -
		/// 1 pitches (external) or numberOfTeeth pitches (internal) beyond its base angle, and
		/// KernelMath2.Zahnweite measures against the left flank at the given height. A missing or
		/// zero tooth count, or a NaN height, returns InvalidEvaluationInformation.
		/// </summary>
		private WorkpieceResult DoCalculateBaseTangentLength(MSXML2.IXMLDOMNode ATaskNode,
		   MSXML2.IXMLDOMNode AResultNode)
		{
			var result = new TGearPitchFitResult()
			{
				BetaBase = Nominals.Flanks[TFlankDirection.Right].Betabn,
				RadiusBase = Nominals.Flanks[TFlankDirection.Right].Rb

			};

			var resultNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultNode, DOMDatastore.GetFeatureNode(ATaskNode, "base_tangent_length"));
			var height = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "base_tangent_length"), "height", 0.0);
			var numberOfTeeth = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "base_tangent_length"), "no_of_teeth", -1);
			if (numberOfTeeth < 1 || height.IsNaN()) return
					WorkpieceResult.InvalidEvaluationInformation;

			if (Nominals.InternalExternal == TInternalExternal.External)
			{
				// Example: 3 teeth on an external gear span 2 pitches; on an internal gear they
				// span 3.
				result.PhiBase = GetBaseAngle(TFlankDirection.Right) + (numberOfTeeth - 1) * Nominals.Pitch;
			}
			else
			{
				result.PhiBase = GetBaseAngle(TFlankDirection.Right) + numberOfTeeth * Nominals.Pitch;
			}

			var gear_result = KernelMath2.Zahnweite(
				new TGearPitchFitResult()
				{
					RadiusBase = Nominals.Flanks[TFlankDirection.Left].Rb,
					BetaBase = Nominals.Flanks[TFlankDirection.Left].Betabn,
					PhiBase = GetBaseAngle(TFlankDirection.Left)
				},
				result,
				height,
				out var zahnweite);

			// Zahnweite signals failure with a non-null return, in which case no value is written.
			if (gear_result != null)
				return WorkpieceResult.InvalidEvaluationInformation;

			// Schriftenreihe VDI-Berichte, Band 1449, 1999 Gesamte Berichtsammlung VDI-Berichte Seite 261: Abbildung 3.
			resultNode.SetAttributeValue("value", zahnweite);

			KernelMath2.ToothThickness4BaseTangentlength(Nominals.Flanks[TFlankDirection.Left].Rb,
				Nominals.Flanks[TFlankDirection.Left].Betabn,
				Nominals.Flanks[TFlankDirection.Right].Rb,
				Nominals.Flanks[TFlankDirection.Right].Betabn,
				Nominals.Zz,
				Nominals.R0,
				Nominals.InternalExternal,
				numberOfTeeth,
				zahnweite);

			return WorkpieceResult.NoError;
		}
	}
}
