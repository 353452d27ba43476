/*
 * Evaluates one gear flank pooled from profile and lead sections. Initialisation reads the flank
 * direction, the base regression and extension windows, the regression mode and the fit options
 * from the evaluation XML. DoBasicEvaluation fits the involute surface over the pooled points to
 * get base radius, base helix angle and base angle, then writes them with the tooth counting
 * number to the results node. DoAdditionalEvaluations builds one deviation line per section in
 * WavinessLines. These lines come from complete MKA data, from imported deviations, or from the
 * sections' own points with spacing weights. It then fits a plane and a quadric to them and runs
 * the enabled intersection, Fsigma, ffsigma and waviness tasks, which read WavinessLines, the
 * fits, CountingNo and PhiBase left by the earlier steps.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;


using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Common.KernelInterfaces;

using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Gear;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
	public partial class TGearSectionCompositeFlank : TCommonRootSectionsObject<TInvolutePointResult>, IFlankDeviations
	{
		/// <summary>
		/// Indexes the gear nominals by FlankDirection, so it only refers to the evaluated flank
		/// after DoInitEvaluation has read the direction; before that FlankDirection holds its
		/// default value.
		/// </summary>
		public TGearFlankNominals FlankNominals { get => Nominals.Flanks[FlankDirection]; }

		/// <summary>
		/// The as-cast yields null when the pooled points are not exposed as a read-only list of
		/// this point type.
		/// </summary>
		public IReadOnlyList<TInvolutePointResult> Results => Points as IReadOnlyList<TInvolutePointResult>;

		/// <summary>
		/// The evaluation mode starts as FitFlank; DoInit_ReadEvaluationInfo may switch it to
		/// Deviations, and DoBasicEvaluation may change it again depending on how far the points
		/// spread.
		/// </summary>
		public TGearSectionCompositeFlank(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals AGearNominals, string AName = "section_composite_flank") : base(AWorkpiece, AObjectManager,  AName)
		{
			deviations_normal = true;
			Nominals = AGearNominals;
			FlankEvalMode = EvalMode.FitFlank;
			SourceIDList = new List<int>();
		}

		/// <summary>
		/// Builds a diameter window from the df/da attributes and a height window from zu/zo, with
		/// NaN for any missing attribute. A window that tests as NaN is widened to
		/// TInterval.Infinity, so an absent limit does not restrict. Example: df=40, da=50 and no
		/// zu/zo give D=[40,50] and Z=Infinity.
		/// </summary>
		static public TInterval2D ReadQuadInterval(IXMLDOMNode ANode)
		{
			TInterval2D result = new TInterval2D { D = new TInterval(ANode.GetAttributeValue("df", double.NaN), ANode.GetAttributeValue("da", double.NaN)) };
			if (result.D.IsNaN)
			{
				result.D = TInterval.Infinity;
			}
			result.Z = new TInterval(ANode.GetAttributeValue("zu", double.NaN), ANode.GetAttributeValue("zo", double.NaN));
			if (result.Z.IsNaN)
			{
				result.Z = TInterval.Infinity;
			}
			return result;
		}

		/// <summary>
		/// Base initialisation runs first and stops the chain on failure; only then is the flank
		/// direction parsed and the matching evaluation info selected.
		/// </summary>
		protected override WorkpieceResult DoInitEvaluation()
		{
			WorkpieceResult result;
			result = WorkpieceResult.NoError;
			WorkpieceResult workpieceResult = (result = base.DoInitEvaluation());
			if (workpieceResult.IsNotOK())
			{
				return result;
			}
			// Right is only the fallback value; if the conversion calls the callback, the result
			// is set to InvalidEvaluationInformation and the check below ends initialisation with
			// an error on the results node.
			FlankDirection = ResultsNode.GetAttributeValue("direction", "").TryConvertToFlankDirection(TFlankDirection.Right, delegate(string str_direction)
			{
				result = WorkpieceResult.InvalidEvaluationInformation;
				((TCommonRootStructure)Workpiece).Logger?.Error("invalid direction: '" + str_direction + "' for object id: '" + ID + "' {596098E6-7512-48CC-9F3D-92B18C4DEF5D}");
			});
			if (result.IsNotOK())
			{
				return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, "invalid direction", "{2741222E-F4BC-4B48-8340-75D9F6DF2C69}", WorkpieceResult.InvalidEvaluationInformation);
			}
			// The direction is passed as text so that the evaluation info for this flank side is
			// selected.
			WorkpieceResult WorkpieceResult2 = (result = base.DoInit_DetermineEvaluationInfo(FlankDirection.ConvertToString()));
			if (WorkpieceResult2.IsNotOK())
			{
				return result;
			}
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Base reading runs first; the base range regression node is required and its absence is
		/// reported as InvalidEvaluationInformation.
		/// </summary>
		protected override WorkpieceResult DoInit_ReadEvaluationInfo()
		{
			WorkpieceResult WorkpieceResult;
			if ((WorkpieceResult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
			{
				return WorkpieceResult;
			}
			IXMLDOMNode node = base.EvaluationNode.GetNode("ranges/range[@specific='base']/regression");
			if (node == null)
			{
				return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, "Range definition missing!", "{90CC812C-13DD-4B26-ACFF-6C4A2E60F733}", WorkpieceResult.InvalidEvaluationInformation);
			}
			// Without an extension node the extension window is read from the regression node, so
			// Extension then equals Regression.
			IXMLDOMNode node2 = base.EvaluationNode.GetNode("ranges/range[@specific='base']/extension") ?? node;
			Regression = ReadQuadInterval(node);
			Extension = ReadQuadInterval(node2);
			// Only "linear" selects slope subtraction; any other value, including an absent mode
			// attribute, selects parabolic subtraction.
			switch (node.GetAttributeValue("mode", "parabolic"))
			{
				case "linear":
					RegressionMode = CompositeMode.Actual_Slope_Substracted;
					break;
				default:
					RegressionMode = CompositeMode.Actual_Parabolic_Subtracted;
					break;
			}
			IXMLDOMNode optionNode = base.EvaluationNode.GetNode("options");
			// "default" keeps the current mode and "reference" switches to plain deviations; any
			// other value only logs a warning and keeps the current mode.
			string option = DOMDatastore.GetOption(optionNode, "fit_compatibility", "default");
			if (!("default" == option))
			{
				if (!("reference" == option))
				{
					((TCommonRootStructure)base.Workpiece).Logger?.Warn("invalid value: '" + option + "' for options.option.fit_compatibility. fallback to: 'default'");
				}
				else
				{
					FlankEvalMode = EvalMode.Deviations;
				}
			}
			// An unknown deviation_direction value is logged and replaced by transverse, which is
			// also the default when the option is missing.
			DeviationDirection = DOMDatastore.GetOption(optionNode, "deviation_direction", "transverse").TryConvertToDeviationDirection(TDeviationDirection.Transverse, (string item) => ((TCommonRootStructure)base.Workpiece).Logger?.Warn("invalid value: '" + item + "' for options.option.deviation_direction. fallback to: '" + "transverse" + "'"));
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Turns the regression diameter window into a radius window by halving both ends, so
		/// D=[40,50] gives radius [20,25]. A null diameter window gives [0, +infinity) and a null
		/// height window gives Infinity. The shown code returns only NoError.
		/// </summary>
		public WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)
		{
			if (Regression.D == null)
			{
				ARadius = new TInterval(0.0, double.PositiveInfinity);
			}
			else
			{
				ARadius = new TInterval(0.5 * Regression.D.Start, 0.5 * Regression.D.End);
			}
			if (Regression.Z == null)
			{
				AMainHeight = TInterval.Infinity;
			}
			else
			{
				AMainHeight = Regression.Z;
			}
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// The source object's results node name decides the section type; a null source object or
		/// any other node name yields null.
		/// </summary>
		protected override ICommonSection<TInvolutePointResult> DoGenerateSection(TCommonRootPointResultsObject<TInvolutePointResult> ABaseObject)
		{
			// With a null base object the null-conditional makes the switch value null, which
			// falls to the default case.
			switch (ABaseObject?.ResultsNode.GetNodeName())
			{
				case "profile":
					return new TGearSectionProfile(this, ABaseObject);
				case "lead":
					return new TGearSectionLead(this, ABaseObject);
				default:
					return null;
			}
		}

		/// <summary>
		/// Bubble sort that swaps positions and sections together, so index i of both lists stays
		/// matched; passes repeat until one makes no swap. The comparison is strict, so equal
		/// positions keep their order. Example, descending: positions [1,3,2] become [3,2,1].
		/// APositions must have at least as many entries as ASections.
		/// </summary>
		internal static void SortSectionsByPosition(ICommonSection<TInvolutePointResult>[] ASections, IList<double> APositions, bool ADescending = true)
		{
			bool flag;
			do
			{
				flag = false;
				for (int i = 1; i < ASections.Length; i++)
				{
					if (ADescending ? (APositions[i] > APositions[i - 1]) : (APositions[i] < APositions[i - 1]))
					{
						APositions.Swap(i, i - 1);
						ASections.Swap(i, i - 1);
						flag = true;
					}
				}
			} while (flag);
		}

		/// <summary>
		/// Fills the flank's base values and counting number. When there are no pooled points and
		/// the first section carries imported deviations, it only copies the MKA data reference and
		/// counting number from the source flank node and returns. Otherwise it fits in several
		/// passes: a nominal deviation pass, optional sorting and filtering, the fit in
		/// FlankEvalMode, and a final pass for phi_baseN. Each point then gets an unfiltered normal
		/// deviation, and the RMS and counting number are stored.
		/// </summary>
		protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
		{
			const string CountingPointStr = "counting_no";
			if (Points.Count<TInvolutePointResult>() == 0 && Sections.Count > 0 && Sections.First<ICommonSection<TInvolutePointResult>>() is TGearSection t && t.ImportedDeviations != null)
			{
				// The source flank node is looked up by the section's SourceID among the children
				// of the parent of the workpiece results node.
				IXMLDOMNode WorkpieceNode = ((TCommonRootStructure)base.Workpiece).ResultsNode.GetParentNode();
				IXMLDOMNode FlankNode = WorkpieceNode.GetNode("*[@id='" + t.SourceID + "']");
				string mka_data = FlankNode.GetAttributeValue("mka_data", "");
				int countingNo = FlankNode.GetValue(CountingPointStr, -1);
				// With an empty mka_data attribute the early return is skipped and normal fitting
				// continues.
				if (!mka_data.IsNullOrEmpty())
				{
					base.ResultsNode.SetAttributeValue("mka_data", mka_data);
					base.ResultsNode.SetValue(CountingPointStr, countingNo);
					return WorkpieceResult.NoError;
				}
			}
			// Rb, Betabn and Phib are passed by reference to each fit, which overwrites them; Phib
			// starts as NaN so that the fit determines it.
			double Rb = FlankNominals.Rb;
			double Betabn = FlankNominals.Betabn;
			double Phib = double.NaN;
			WorkpieceResult workpieceResult;
			if ((workpieceResult = DoGetActiveTestRange(out TInterval ARadius, out TInterval AMainHeight)) != WorkpieceResult.NoError)
			{
				return workpieceResult;
			}
			ARadius.Normalize();
			AMainHeight.Normalize();
			TInvolutePointResult[] array = Points.ToArray<TInvolutePointResult>();
			array.ResetStatus(0U);
			// First pass in Deviations mode around the nominal base values; a failure here stops
			// the evaluation with the error written to the results node.
			TErrorInfo err = KernelMath2.EvolventenFlaeche2002(array, ARadius, AMainHeight, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref Rb, ref Betabn, ref Phib);
			if(err != null)
			{
				return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
			}
			// Spread of the points in nominal radius and in height; these decide below whether the
			// flank is wide enough in each direction for a full fit.
			TInterval interval = new TInterval(array.Min((TInvolutePointResult pt) => pt.NominalXYZ.Radius), array.Max((TInvolutePointResult pt) => pt.NominalXYZ.Radius));
			TInterval interval2 = new TInterval(array.Min((TInvolutePointResult pt) => pt.NominalXYZ.Z), array.Max((TInvolutePointResult pt) => pt.NominalXYZ.Z));
			// A radial spread below half the transverse module (Mn / cos Beta0n) is too short for
			// a profile fit, so only the lead is fitted. Example: Mn=2, Beta0n=0 gives a threshold
			// of 1.0, so a spread of 0.8 selects FitLead.
			if (interval.Length < 0.5 * Nominals.Mn / Math.Cos(Nominals.Beta0n))
			{
				FlankEvalMode = EvalMode.FitLead;
			}
			// A height spread below 20% of the face width turns FitLead into Deviations (both
			// directions too short); otherwise the mode becomes FitFlank, even if "reference" had
			// set Deviations. Example: face width 20 gives a threshold of 4.
			if (interval2.Length < 0.2 * Nominals.FaceWidth)
			{
				FlankEvalMode = ((FlankEvalMode == EvalMode.FitLead) ? EvalMode.Deviations : EvalMode.FitFlank);
			}
			IXMLDOMNode optionsNode = base.EvaluationNode.GetNode("options");
			// Sorting and filtering of section points only takes place when the options contain a
			// sort_and_filter node.
			IXMLDOMNode optionNode = DOMDatastore.GetOptionNode(optionsNode, "sort_and_filter");
			if (optionNode != null)
			{
				EvalMode eval_mode = FlankEvalMode;
				// Any sort mode other than best_fit filters with the base values left by the
				// earlier fit pass, without a fit of its own.
				if (optionNode.GetValue("parameter[@name='sort_mode']/@value", "best_fit") != "best_fit")
				{
					eval_mode = EvalMode.Deviations;
				}
				else
				{
					// Best fit in the current mode; if it fails, the base values are reset to
					// nominal and a Deviations pass is tried, and only a second failure ends the
					// evaluation.
					err = KernelMath2.EvolventenFlaeche2002(array, ARadius, AMainHeight, eval_mode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref Rb, ref Betabn, ref Phib);
					if (err != null)
					{
						eval_mode = EvalMode.Deviations;
						Rb = FlankNominals.Rb;
						Betabn = FlankNominals.Betabn;
						Phib = double.NaN;
						err = KernelMath2.EvolventenFlaeche2002(array, ARadius, AMainHeight, eval_mode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref Rb, ref Betabn, ref Phib);
						if (err != null)
						{
							return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
						}
					}
				}
				// Each section filters its points against the fitted base radius and base helix
				// angle. Every error is recorded on the results node, but only
				// InvalidEvaluationInformation lets the loop go on; any other result is returned
				// at once.
				foreach (ICommonSection<TInvolutePointResult> item in Sections)
				{
					err = item.FilterPoints(Rb, Betabn);
					if (err != null)
					{
						DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
						if (err.WorkpieceResult != WorkpieceResult.InvalidEvaluationInformation)
						{
							return err.WorkpieceResult;
						}
					}
				}
				// Counts points carrying none of the flags in this mask; with no such point left
				// the evaluation fails with EvaluationError.
				ValidPoints = Points.Where( delegate(TInvolutePointResult item)
				{
					return !((TPointStatus)item).Status.TestOneFlag((StatusMask)16777761u);
				}).Count();
				if (ValidPoints < 1)
				{
					return WorkpieceResult.EvaluationError;
				}
			}
			// Fit in the chosen FlankEvalMode. A failure is not fatal: the base values are set to
			// NaN and still written below.
			err = KernelMath2.EvolventenFlaeche2002(array, ARadius, AMainHeight, FlankEvalMode, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref Rb, ref Betabn, ref Phib);
			if(err != null)
			{
				Rb = double.NaN;
				Betabn = double.NaN;
				Phib = double.NaN;
				Rb = double.NaN;
			}
			ResultsNode.SetValue("phi_base", Phib.NormalizeAngle());
			ResultsNode.SetValue("beta_base", Betabn);
			// The nominal base radius goes next to the fitted one as the rb attribute.
			base.ResultsNode.SetValue("radius_base", Rb).SetAttributeValue("rb", FlankNominals.Rb, immutable: false);
			// The values are reset to nominal for the deviation pass; an immutable phi_baseN
			// already in the results node fixes the base angle.
			Rb = FlankNominals.Rb;
			Betabn = FlankNominals.Betabn;
			Phib = ResultsNode.GetValue("phi_baseN[@immutable='yes']", double.NaN);
			// Without a fixed base angle, a Deviations pass around the nominals finds Phib, which
			// is stored as phi_baseN and in PhiBase. PhiBase is set only on this branch.
			if (Phib.IsInfinityOrNaN())
			{
				if ((err = KernelMath2.EvolventenFlaeche2002(array, ARadius, AMainHeight, EvalMode.Deviations, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref Rb, ref Betabn, ref Phib)) != null)
				{
					return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
				}
				ResultsNode.SetValue("phi_baseN", Phib.NormalizeAngle());
				PhiBase = Phib;
			}
			else
			{
				// With a fixed base angle the pass starts from Phib = 0 in Deviations2FixValues
				// mode.
				Phib = 0.0;
				if ((err = KernelMath2.EvolventenFlaeche2002(array, ARadius, AMainHeight, EvalMode.Deviations2FixValues, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, ref Rb, ref Betabn, ref Phib)) != null)
				{
					return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
				}
			}
			// A foot point against the nominal involute is computed for each point. A new result
			// object built from the point receives the output, and only its FN is written back as
			// FN_unfiltered; when the computation fails, the ternary there always yields NaN.
			for (int i = 0; i < array.Length; i++)
			{
				IInvolutePointResult iInvolutePointResult = new TInvolutePointResult(array[i]);
				TErrorInfo err2 = KernelMath2.EvolventenFusspunkt(array[i].TransformedXYZ, iInvolutePointResult, FlankDirection, Nominals.InternalExternal, Nominals.NominalOrientation, Rb, Betabn, Phib);
				if (err2 != null)
				{
					array[i].FN_unfiltered = ((err2 == null) ? iInvolutePointResult.FN : double.NaN);
				}
				else
				{
					array[i].FN_unfiltered = iInvolutePointResult.FN;
				}
			}
			// Expresses F in the configured deviation direction before the RMS below uses it.
			array.Set_F_InDeviationDirection(DeviationDirection);
			// Validity here uses a different status mask than the filter count above. The RMS is
			// sqrt(sum F^2 / n): F = 3 and 4 over two points gives sqrt(25/2) = 3.54. With no
			// valid point this is 0/0, which gives NaN.
			TInvolutePointResult[] array2 = Points.Where((TInvolutePointResult item) => !((TPointStatus)item).Status.TestOneFlag((StatusMask)16777763u)).ToArray();
			ValidPoints = array2.Count();
			SigmaDevDirection = array2.Sum((TInvolutePointResult pt) => pt.F.Sqr());
			SigmaDevDirection = Math.Sqrt(SigmaDevDirection / (double)ValidPoints);
			// A stored 1-based counting number is shifted to 0-based, adjusted for gap counting
			// and shifted back; -1 (none stored) passes through unchanged.
			int counting_no = base.ResultsNode.GetAttributeValue(CountingPointStr, -1);
			if (counting_no != -1)
			{
				counting_no = Nominals.DoShiftIndex(counting_no - 1, Nominals.TeethCountingGaps == TCountingType.Gaps) + 1;
			}
			// The counting angle comes from the base angle Phib of the last pass, and it is
			// converted back into a 1-based counting index that is written to the results node.
			double counting_angle = Nominals.DoCalculateTeethCountingAngle(FlankDirection, Phib, counting_no);
			CountingNo = Nominals.CalculateCountingIndex(counting_angle);
			CountingNo = Nominals.DoShiftIndex(CountingNo, Nominals.TeethCountingGaps == TCountingType.Gaps, false) + 1;
			base.ResultsNode.SetValue(CountingPointStr, CountingNo);
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Lists the sections as source objects, then records the probe diameter and the point
		/// counts. Points are stored only when the data store declares a measuring-points or
		/// all-points feature. The previous evaluation result passes through unchanged.
		/// </summary>
		protected override WorkpieceResult DoBasicEvaluationFinalize(WorkpieceResult APreviousBasicEvaluationResult)
		{
			IXMLDOMNode nodeExt = base.ResultsNode.GetNodeExt("source_objects");
			// The foreach casts every section to TGearSection, so any other section type raises an
			// InvalidCastException here.
			foreach (TGearSection section in Sections)
			{
				nodeExt.AddElement("source_object").SetAttributeValue("type", section.SectionType).SetAttributeValue("id", section.SourceID);
			}
			DoDetermineProbeDiameter();
			base.ResultsNode.AddElement("measuringPoints").SetAttributeValue("pointscount", Points.Length).SetAttributeValue("valid_points", ValidPoints);
			if (((IXMLDOMNode)((TCommonRootStructure)base.Workpiece).DataStore).GetNode("gear_data_interface_format/system/features/feature[(@title='contains_measuring_points') or (@title='contains_all_points')]") != null)
			{
				DoStorePoints();
			}
			return APreviousBasicEvaluationResult;
		}

		/// <summary>
		/// Rebuilds WavinessLines on every call and collects, in two parallel lists, the fit points
		/// (roll position, height, deviation) and their weights for the plane and quadric fits.
		/// </summary>
		protected override WorkpieceResult DoAdditionalEvaluations()
		{
			WavinessLines = new List<TFlankDeviationInfo>(Sections.Count);
			List<TVector3D> elimination_2D_points = new List<TVector3D>(Points.Count<TInvolutePointResult>());
			List<double> list = new List<double>(Points.Count<TInvolutePointResult>());
			MKAData mKAData = (base.Workpiece as CoGearNX).MKAData;
			TErrorInfo err;
			// With complete MKA data, the topography lines for this flank side and counting number
			// are taken over. Profile lines are used only if a profile section exists, and lead
			// lines only if a lead section exists.
			if (mKAData.Complete)
			{
				List<TFlankDeviationInfo> source = ((FlankDirection == TFlankDirection.Right) ? mKAData.ProfileTopoRight : mKAData.ProfileTopoLeft);
				List<TFlankDeviationInfo> source2 = ((FlankDirection == TFlankDirection.Right) ? mKAData.LeadTopoRight : mKAData.LeadTopoLeft);
				IEnumerable<TFlankDeviationInfo> enumerable = source.Where((TFlankDeviationInfo line) => line.CountingNo == CountingNo);
				IEnumerable<TFlankDeviationInfo> enumerable2 = source2.Where((TFlankDeviationInfo line) => line.CountingNo == CountingNo);
				if (Sections.Where((ICommonSection<TInvolutePointResult> line) => line.SectionType == "profile").Count() > 0)
				{
					foreach (TFlankDeviationInfo item in enumerable)
					{
						WavinessLines.Add(item);
					}
				}
				if (Sections.Where((ICommonSection<TInvolutePointResult> line) => line.SectionType == "lead").Count() > 0)
				{
					foreach (TFlankDeviationInfo item2 in enumerable2)
					{
						WavinessLines.Add(item2);
					}
				}
				ResultsNode.GetNodeExt("probe_diameters").SetValue("probe_diameter", mKAData.ProbeDiameterScan);
				IXMLDOMNode nodeExt = ResultsNode.GetNodeExt("filter");
				if (Sections.Where((ICommonSection<TInvolutePointResult> line) => line.SectionType == "profile").Count() > 0)
				{
					// Filter length for profile lines: the MKA factor times the length of the
					// regression window converted to roll length on the base diameter.
					nodeExt.GetNodeExt("profile").SetValue("wtl", mKAData.WTLFactor_Profile * Regression.D.DiameterToRho(FlankNominals.Rb * 2.0).Length);
				}
				if (Sections.Where((ICommonSection<TInvolutePointResult> line) => line.SectionType == "lead").Count() > 0)
				{
					// Filter length for lead lines: the MKA factor times the height of the
					// regression window.
					nodeExt.GetNodeExt("lead").SetValue("wtl", mKAData.WTLFactor_Lead * Regression.Z.Length);
				}
				// Keeps only the file name after the last '/' or '\'. Example: "a/b\c.mka" gives
				// "c.mka"; with no separator LastIndexOfAny gives -1, and the whole name stays.
				int num3 = mKAData.Filename.LastIndexOfAny(new char[2] { '/', '\\' }) + 1;
				ResultsNode.SetAttributeValue("mka_data", mKAData.Filename.Substring(num3));
			}
			else if (!base.ResultsNode.GetAttributeValue("mka_data", "").IsNullOrEmpty())
			{
				foreach (TGearSection item3 in Sections.Cast<TGearSection>())
				{
					if (item3.ImportedDeviations != null)
					{
						WavinessLines.Add(new TFlankDeviationInfo(item3.ImportedDeviations));
					}
				}
			}
			// For lines from either source, points outside the regression window (profile scale
			// converted to diameter, and height) get status flag 2 and weight 0. Points inside get
			// weight 1 and enter the fit lists.
			if (WavinessLines.Count > 0)
			{
				foreach (TFlankDeviationInfo waviness_line in WavinessLines)
				{
					foreach (TFlankPointDeviation flankPointDeviation in waviness_line.FlankPointDeviations)
					{
						TVector2D position;
						if (!flankPointDeviation.Position[0].ConvertProfileScaleToDiameter(2.0 * FlankNominals.Rb, TProfileBase.WorkingLength).IsInInterval(Regression.D) || !flankPointDeviation.Position[1].IsInInterval(Regression.Z))
						{
							flankPointDeviation.Status |= (StatusMask)2;
							flankPointDeviation.Weight = 0.0;
							continue;
						}
						flankPointDeviation.Status &= ~(StatusMask)2;
						flankPointDeviation.Weight = 1.0;
						List<TVector3D> list2 = elimination_2D_points;
						position = flankPointDeviation.Position;
						double x = position[0];
						position = flankPointDeviation.Position;
						list2.Add(new TVector3D(x, position[1], flankPointDeviation.Deviation));
						list.Add(flankPointDeviation.Weight);
					}
				}
			}
			// Re-arms the one-time scaling of deviations in DoCalculateTopographicalWaviness for
			// this evaluation run.
			deviations_normal = true;
			// Without external lines, lines are built from the sections' own points, and each
			// point is weighted by the area it covers on the flank.
			if (WavinessLines.Count == 0)
			{
				DoGetActiveTestRange(out TInterval aRadius, out TInterval aMainHeight);
				// Every section, of any type, counts towards this share, so each line's weights
				// are scaled by 1/total sections.
				double num4 = 1.0 / (double)Sections.Count;
				ICommonSection<TInvolutePointResult>[] obj = Sections.Where((ICommonSection<TInvolutePointResult> line) => line.SectionType == "profile").ToArray();
				List<double> list3 = new List<double>(obj.Count());
				foreach (ICommonSection<TInvolutePointResult> section in obj)
				{
					// The mean nominal height of a profile section gives its position; sorting is
					// descending by height.
					double num5 = section.Points.Sum((TInvolutePointResult pt) => pt.NominalXYZ.Z) / (double)section.Points.Count();
					list3.Add(num5);
				}
				SortSectionsByPosition(obj, list3, true);
				double[] array = new double[list3.Count];
				// With fewer than three sections every section weight is 1. Otherwise each weight
				// is the gap between the neighbouring sections, with twice the one-sided gap at
				// the ends, scaled so the weights average 1. Example: heights 30, 25, 10 give -10,
				// -20, -30 with sum -60, and after scaling by 3/-60 they become 0.5, 1, 1.5.
				if (list3.Count < 3)
				{
					array.FillUpArray(1.0);
				}
				else
				{
					array[0] = 2.0 * (list3[1] - list3[0]);
					for (int i = 1; i < list3.Count - 1; i++)
					{
						array[i] = list3[i + 1] - list3[i - 1];
					}
					array[list3.Count - 1] = 2.0 * (list3[list3.Count - 1] - list3[list3.Count - 2]);
					double sum = array.Sum();
					for (int j = 0; j < array.Count(); j++)
					{
						array[j] *= (double)array.Count() / sum;
					}
				}
				ICommonSection<TInvolutePointResult>[] obj2 = Sections.Where((ICommonSection<TInvolutePointResult> line) => line.SectionType == "lead").ToArray();
				List<double> list4 = new List<double>(obj2.Count());
				foreach (ICommonSection<TInvolutePointResult> section2 in obj2)
				{
					// A lead section is placed by its mean roll length Rb * tan(alpha); sorting is
					// ascending.
					double value = section2.Points.Sum((TInvolutePointResult pt) => Math.Tan(pt.Alpha)) / (double)section2.Points.Count();
					list4.Add(value * FlankNominals.Rb);
				}
				SortSectionsByPosition(obj2, list4, false);
				double[] array2 = new double[list4.Count];
				if (list4.Count < 3)
				{
					array2.FillUpArray(1.0);
				}
				else
				{
					array2[0] = 2.0 * (list4[1] - list4[0]);
					for (int k = 1; k < list4.Count - 1; k++)
					{
						array2[k] = list4[k + 1] - list4[k - 1];
					}
					array2[list4.Count - 1] = 2.0 * (list4[list4.Count - 1] - list4[list4.Count - 2]);
					double sum2 = array2.Sum();
					for (int l = 0; l < array2.Count(); l++)
					{
						array2[l] *= (double)array2.Count() / sum2;
					}
				}
				// Point weight = section weight * section share * roll-length span, with Rb * (tan
				// alpha[m+1] - tan alpha[m-1]) inside a line and twice the one-sided span at the
				// ends. Points[1] is read, so each section must hold at least two points.
				foreach (ICommonSection<TInvolutePointResult> section3 in obj)
				{
					double num6 = array[Array.IndexOf(obj, section3)];
					// The new line's deviations are indexed with the same point index, which
					// relies on one deviation per section point in the same order.
					WavinessLines.Add(new TFlankDeviationInfo(section3, section3.SectionType, FlankNominals.Rb));
					double weight = num6 * num4 * 2.0 * FlankNominals.Rb * (Math.Tan(section3.Points[1].Alpha) - Math.Tan(section3.Points[0].Alpha));
					// Only points inside the active radius and height range enter the fit, at (Rb
					// * tan alpha, zeta, FN); the rest get status flag 2.
					if (section3.Points[0].NominalXYZ.Radius.IsInInterval(aRadius) && section3.Points[0].Zeta.IsInInterval(aMainHeight))
					{
						elimination_2D_points.Add(new TVector3D(FlankNominals.Rb * Math.Tan(section3.Points[0].Alpha), section3.Points[0].Zeta, section3.Points[0].FN));
						list.Add(weight);
						WavinessLines.Last().FlankPointDeviations[0].Weight = weight;
					}
					else
					{
						WavinessLines.Last().FlankPointDeviations[0].Status |= (StatusMask)2;
					}
					for (int m = 1; m < section3.Points.Count() - 1; m++)
					{
						double weight2 = num6 * num4 * FlankNominals.Rb * (Math.Tan(section3.Points[m + 1].Alpha) - Math.Tan(section3.Points[m - 1].Alpha));
						if (section3.Points[m].NominalXYZ.Radius.IsInInterval(aRadius) && section3.Points[m].Zeta.IsInInterval(aMainHeight))
						{
							elimination_2D_points.Add(new TVector3D(FlankNominals.Rb * Math.Tan(section3.Points[m].Alpha), section3.Points[m].Zeta, section3.Points[m].FN));
							list.Add(weight2);
							WavinessLines.Last().FlankPointDeviations[m].Weight = weight2;
						}
						else
						{
							WavinessLines.Last().FlankPointDeviations[m].Status |= (StatusMask)2;
						}
					}
					if (section3.Points.Count() > 1)
					{
						int num7 = section3.Points.Count() - 1;
						double weight3 = num6 * num4 * 2.0 * FlankNominals.Rb * (Math.Tan(section3.Points[num7].Alpha) - Math.Tan(section3.Points[num7 - 1].Alpha));
						if (section3.Points[num7].NominalXYZ.Radius.IsInInterval(aRadius) && section3.Points[num7].Zeta.IsInInterval(aMainHeight))
						{
							elimination_2D_points.Add(new TVector3D(FlankNominals.Rb * Math.Tan(section3.Points[num7].Alpha), section3.Points[num7].Zeta, section3.Points[num7].FN));
							list.Add(weight3);
							WavinessLines.Last().FlankPointDeviations[num7].Weight = weight3;
						}
						else
						{
							WavinessLines.Last().FlankPointDeviations[num7].Status |= (StatusMask)2;
						}
					}
				}
				// Lead sections are weighted the same way, but with spans in height (zeta) instead
				// of roll length.
				foreach (ICommonSection<TInvolutePointResult> section4 in obj2)
				{
					double num8 = array2[Array.IndexOf(obj2, section4)];
					WavinessLines.Add(new TFlankDeviationInfo(section4, section4.SectionType, FlankNominals.Rb));
					double weight4 = num8 * num4 * 2.0 * (section4.Points[1].Zeta - section4.Points[0].Zeta);
					if (section4.Points[0].NominalXYZ.Radius.IsInInterval(aRadius) && section4.Points[0].Zeta.IsInInterval(aMainHeight))
					{
						elimination_2D_points.Add(new TVector3D(FlankNominals.Rb * Math.Tan(section4.Points[0].Alpha), section4.Points[0].Zeta, section4.Points[0].FN));
						list.Add(weight4);
						WavinessLines.Last().FlankPointDeviations[0].Weight = weight4;
					}
					else
					{
						WavinessLines.Last().FlankPointDeviations[0].Status |= (StatusMask)2;
					}
					for (int n = 1; n < section4.Points.Count() - 1; n++)
					{
						double weight5 = num8 * num4 * (section4.Points[n + 1].Zeta - section4.Points[n - 1].Zeta);
						if (section4.Points[n].NominalXYZ.Radius.IsInInterval(aRadius) && section4.Points[n].Zeta.IsInInterval(aMainHeight))
						{
							elimination_2D_points.Add(new TVector3D(FlankNominals.Rb * Math.Tan(section4.Points[n].Alpha), section4.Points[n].Zeta, section4.Points[n].FN));
							list.Add(weight5);
							WavinessLines.Last().FlankPointDeviations[n].Weight = weight5;
						}
						else
						{
							WavinessLines.Last().FlankPointDeviations[n].Status |= (StatusMask)2;
						}
					}
					if (section4.Points.Count() > 1)
					{
						int num9 = section4.Points.Count() - 1;
						double weight6 = num8 * num4 * 2.0 * (section4.Points[num9].Zeta - section4.Points[num9 - 1].Zeta);
						if (section4.Points[num9].NominalXYZ.Radius.IsInInterval(aRadius) && section4.Points[num9].Zeta.IsInInterval(aMainHeight))
						{
							elimination_2D_points.Add(new TVector3D(FlankNominals.Rb * Math.Tan(section4.Points[num9].Alpha), section4.Points[num9].Zeta, section4.Points[num9].FN));
							list.Add(weight6);
							WavinessLines.Last().FlankPointDeviations[num9].Weight = weight6;
						}
						else
						{
							WavinessLines.Last().FlankPointDeviations[num9].Status |= (StatusMask)2;
						}
					}
				}
			}
			// Weighted least-squares plane over the collected points. On failure PlanarFit_2D
			// becomes null, and flag stays false so that the ffsigma tasks are refused below.
			bool flag = CommonMath.RegressionFunc3D(elimination_2D_points.ToArray(), out double[] CoeffsParam, false, list.ToArray(), false);
			if (flag)
			{
				PlanarFit_2D = CoeffsParam;
				IXMLDOMNode nodeExt2 = ResultsNode.GetNodeExt("regressions/regression[@name='main']");
				nodeExt2.SetValue("x0", PlanarFit_2D[0]);
				nodeExt2.SetValue("x1", PlanarFit_2D[1]);
				nodeExt2.SetValue("x2", PlanarFit_2D[2]);
			}
			else
			{
				PlanarFit_2D = null;
				((TCommonRootStructure)base.Workpiece).Logger.Warn("Section_Composite_Flank: Planar fit over 2D parameter area failed! {69B4D3EA-74CB-4B4F-9249-E5CABCB46145}");
			}
			// Weighted fit of the six-coefficient quadric. On failure ParabolicFit_2D becomes
			// null, which DoCalculateTopographicalWaviness turns into an error when parabolic
			// elimination is requested.
			if (CommonMath.RegressionFunc3D(elimination_2D_points.ToArray(), out CoeffsParam, true, list.ToArray(), false))
			{
				ParabolicFit_2D = CoeffsParam;
				IXMLDOMNode nodeExt3 = ResultsNode.GetNodeExt("regressions/regression[@name='elimination']");
				nodeExt3.SetValue("x0", CoeffsParam[0]);
				nodeExt3.SetValue("x1", CoeffsParam[1]);
				nodeExt3.SetValue("x2", CoeffsParam[2]);
				nodeExt3.SetValue("x3", CoeffsParam[3]);
				nodeExt3.SetValue("x4", CoeffsParam[4]);
				nodeExt3.SetValue("x5", CoeffsParam[5]);
			}
			else
			{
				ParabolicFit_2D = null;
				((TCommonRootStructure)base.Workpiece).Logger.Warn("Section_Composite_Flank: Fit over 2D parameter area failed! {69B4D3EA-74CB-4B4F-9249-E5CABCB46145}");
			}
			// Errors of intersection and Fsigma tasks are only recorded on the results node;
			// evaluation goes on.
			foreach (IXMLDOMNode item7 in EvaluationNode.GetNodes("tasks/task[@type='calculate intersections']").WhereIsEnabled())
			{
				if ((err = DoCalculateIntersectionDeviations(item7, ResultsNode)).IsNotOK())
				{
					DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
				}
			}
			foreach (IXMLDOMNode item8 in EvaluationNode.GetNodes("tasks/task[@type='calculate Fsigma']").WhereIsEnabled())
			{
				if ((err = DoCalculateFsigma(item8)).IsNotOK())
				{
					DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
				}
			}
			// Without a plane fit the first enabled ffsigma task records an error and ends the
			// loop. These tasks run before waviness, so they see deviations not yet reduced by
			// elimination.
			foreach (IXMLDOMNode item9 in EvaluationNode.GetNodes("tasks/task[@type='calculate ffsigma']").WhereIsEnabled())
			{
				if (!flag)
				{
					DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, "no planar distribution for flank evaluation", "{4202B7C3-57DE-4382-8C35-2D4DD9A63849}", WorkpieceResult.EvaluationError);
					break;
				}
				if ((err = DoCalculate_ffsigma(item9)).IsNotOK())
				{
					DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
				}
			}
			// Waviness needs at least three profile lines or at least three lead lines; otherwise
			// the method ends here with success.
			if (WavinessLines.Where((TFlankDeviationInfo line) => line.SectionType == "profile").Count() < 3 && WavinessLines.Where((TFlankDeviationInfo line) => line.SectionType == "lead").Count() < 3)
			{
				return WorkpieceResult.NoError;
			}
			// Unlike the other tasks, a waviness error ends the evaluation and is returned.
			foreach (IXMLDOMNode item10 in EvaluationNode.GetNodes("tasks/task[@type='calculate waviness']").WhereIsEnabled())
			{
				if ((err = DoCalculateTopographicalWaviness(item10)).IsNotOK())
				{
					return DOMDatastore.SetErrorInfo<WorkpieceResult>((IXMLDOMNode)base.ResultsNode, ((TCommonRootStructure)base.Workpiece)?.Logger, err.Message, err.GUID, err.WorkpieceResult);
				}
			}
			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// While true, the next waviness task scales deviations into the deviation direction and
		/// clears the flag, so a further task in the same run does not scale them again.
		/// </summary>
		private bool deviations_normal = true;

		/// <summary>
		/// Runs one waviness task on WavinessLines: it reads options, optionally pins the order
		/// from another object's spectrum, removes the requested form, scales deviations once, and
		/// writes waviness orders and helix angles. It returns null both on success and when the
		/// task has no waviness feature.
		/// </summary>
		private TErrorInfo DoCalculateTopographicalWaviness(IXMLDOMNode ATaskNode)
		{
			if (DOMDatastore.GetFeatureNode(ATaskNode, "waviness") == null)
			{
				return null;
			}
			TWavinessOptions twavinessOptions = WavinessMath.ReadWavinessOptions(ATaskNode, FlankNominals.Rb, Nominals.Zz.RoundUp());
			// The helix direction comes from the betaw feature option, defaulting to the gear's; a
			// straight gear is treated as right-handed for the sign below.
			THelixDirection thelixDirection = DOMDatastore.GetOption(DOMDatastore.GetFeatureNode(ATaskNode, "betaw"), "direction", "").TryConvertToHelixDirection(Nominals.HelixDirection, null);
			if (thelixDirection == THelixDirection.Straight)
			{
				thelixDirection = THelixDirection.Right;
			}
			// The beta limits are signed by -helix * flank and swapped if reversed. Example: 10
			// and 30 with a factor of -1 become -10 and -30, then [-30, -10].
			twavinessOptions.maxBeta *= -thelixDirection.AsDouble() * FlankDirection.AsDouble();
			twavinessOptions.minBeta *= -thelixDirection.AsDouble() * FlankDirection.AsDouble();
			if (twavinessOptions.minBeta > twavinessOptions.maxBeta)
			{
				CommonMath.Swap(ref twavinessOptions.minBeta, ref twavinessOptions.maxBeta);
			}
			string text = "";
			// With a test order path, the first selected object on the same flank side is
			// initialised, and the first spectrum index above Zz/4 pins the order with a single
			// result. Example: Zz=40 gives a threshold of 10, so indices 5, 12, 20 give 12. No
			// such index is an error.
			string option = DOMDatastore.GetOption(ATaskNode, "test_order_path", "");
			if (!option.IsNullOrEmpty())
			{
				bool flag = false;
				IEnumerable<TCommonRootObject> obj = from ewp in base.Workpiece.SelectObjects(option)
					where (ewp as TGearSingleFlankComposite).FlankDirection == FlankDirection
					select ewp;
				if (obj.Count() > 0)
				{
					TCommonRootObject tCommonRootObject = obj.First();
					EvaluationSteps evaluationSteps = default(EvaluationSteps);
					if (tCommonRootObject.DoEvaluation(EvaluationStage.Init, out evaluationSteps).IsNotOK())
					{
						return new TErrorInfo("Topography - Waviness order - SFC spectrum not calculated", "{6A67F912-5990-44D7-AFC7-3331F775EC4B}", WorkpieceResult.EvaluationError);
					}
					// The source object's name, or else its info_osa attribute, is later written
					// as ewp_name on each waviness value.
					text = tCommonRootObject.ResultsNode.GetAttributeValue("name", "");
					if (text.IsNullOrEmpty())
					{
						text = tCommonRootObject.ResultsNode.GetAttributeValue("info_osa", "");
					}
					IList<IXMLDOMNode> nodes = DOMDatastore.GetFeatureNode((IXMLDOMNode)tCommonRootObject.ResultsNode, "waviness").GetNodes("values/value");
					for (int i = 0; i < nodes.Count; i++)
					{
						int num = Utilities.TryParseInt(nodes[i].GetAttributeValue("index", ""), int.MaxValue);
						if ((double)num > Nominals.Zz * 0.25)
						{
							twavinessOptions.minOrder = num;
							twavinessOptions.maxOrder = num;
							twavinessOptions.maxResultCount = 1;
							flag = true;
							break;
						}
					}
				}
				if (!flag)
				{
					return new TErrorInfo("Topography - Waviness order from SFC spectrum not found", "{981CA84E-9686-4754-B4A2-F80247A8559E}", WorkpieceResult.EvaluationError);
				}
			}
			// Only one elimination is applied: parabolic takes precedence over planar, and planar
			// over crowning. The fitted surface value at each point's position is subtracted from
			// its Deviation, which changes the lines for later users.
			if (twavinessOptions.wavinessEliminationOptions.parabolicElimination == CorrectionType.Actual)
			{
				if (ParabolicFit_2D == null)
				{
					return new TErrorInfo("Topography - fit over 2D parameter area failed", "{69B4D3EA-74CB-4B4F-9249-E5CABCB46145}", WorkpieceResult.EvaluationError);
				}
				foreach (TFlankDeviationInfo wavinessLine in WavinessLines)
				{
					foreach (TFlankPointDeviation flankPointDeviation in wavinessLine.FlankPointDeviations)
					{
						flankPointDeviation.Deviation -= CommonMath.PolynomValue(flankPointDeviation.Position[0], flankPointDeviation.Position[1], ParabolicFit_2D);
					}
				}
			}
			else if (twavinessOptions.wavinessEliminationOptions.planarElimination == CorrectionType.Actual)
			{
				if (PlanarFit_2D == null)
				{
					return new TErrorInfo("Topography - planar fit over 2D parameter area failed", "{69B4D3EA-74CB-4B4F-9249-E5CABCB46145}", WorkpieceResult.EvaluationError);
				}
				foreach (TFlankDeviationInfo wavinessLine2 in WavinessLines)
				{
					foreach (TFlankPointDeviation flankPointDeviation2 in wavinessLine2.FlankPointDeviations)
					{
						flankPointDeviation2.Deviation -= CommonMath.PolynomValue(flankPointDeviation2.Position[0], flankPointDeviation2.Position[1], PlanarFit_2D);
					}
				}
			}
			else if (twavinessOptions.wavinessEliminationOptions.crowningElimination == CorrectionType.Actual)
			{
				// Crowning is fitted per line on the points inside the regression window (profile
				// lines by diameter, lead lines by height) and subtracted from all points of the
				// line; a line whose fit fails stays unchanged.
				foreach (TFlankDeviationInfo item in WavinessLines)
				{
					bool isProfile = item.SectionType == "profile";
					if (CommonMath.RegressionFunc2D(item.FlankPointDeviations.Where((TFlankPointDeviation pt) => isProfile ? pt.Position[0].ConvertProfileScaleToDiameter(2.0 * FlankNominals.Rb, TProfileBase.WorkingLength).IsInInterval(Regression.D) : pt.Position[1].IsInInterval(Regression.Z)).Select((TFlankPointDeviation pt) => new TVector2D(isProfile ? pt.Position[0] : pt.Position[1], pt.Deviation)).ToArray(), out TVector3D CoeffsParam, true, true, false))
					{
						foreach (TFlankPointDeviation flankPointDeviation3 in item.FlankPointDeviations)
						{
							flankPointDeviation3.Deviation -= CommonMath.PolynomValue(isProfile ? flankPointDeviation3.Position[0] : flankPointDeviation3.Position[1], CoeffsParam);
						}
					}
				}
			}
			// Deviations are scaled by 1/sin(beta base) for Normal, 1/cos(beta base) for
			// Transverse and 1 otherwise. Example: beta base 20 degrees, transverse, gives
			// 1/0.9397 = 1.064. A non-finite factor, such as Normal with beta base 0, is an error.
			if (deviations_normal)
			{
				double num2 = 0.0;
				foreach (TFlankDeviationInfo wavinessLine3 in WavinessLines)
				{
					foreach (TFlankPointDeviation flankPointDeviation5 in wavinessLine3.FlankPointDeviations)
					{
						num2 += flankPointDeviation5.Weight;
					}
				}
				double sumWeightedSquares = 0.0;
				double num3 = 1.0;
				switch (DeviationDirection)
				{
					case TDeviationDirection.Normal:
						num3 = 1.0 / Math.Sin(FlankNominals.Betabn);
						break;
					case TDeviationDirection.Transverse:
						num3 = 1.0 / Math.Cos(FlankNominals.Betabn);
						break;
				}
				if (!num3.IsDoubleFinite())
				{
					return new TErrorInfo("Topography - wrong nominals (BetaB)", "{7154F2F5-282A-4902-8780-179D2C80A1DF}", WorkpieceResult.EvaluationError);
				}
				for (int j = 0; j < WavinessLines.Count(); j++)
				{
					for (int num4 = 0; num4 < WavinessLines[j].FlankPointDeviations.Count(); num4++)
					{
						// Only finite deviations are scaled and summed, while the weight sum above
						// includes every point; remainingSigma is sqrt(sum w*d^2 / sum w) on the
						// measuringPoints node written in the finalize step.
						if (WavinessLines[j].FlankPointDeviations[num4].Deviation.IsDoubleFinite())
						{
							WavinessLines[j].FlankPointDeviations[num4].Deviation *= num3;
							sumWeightedSquares += WavinessLines[j].FlankPointDeviations[num4].Deviation * WavinessLines[j].FlankPointDeviations[num4].Deviation * WavinessLines[j].FlankPointDeviations[num4].Weight;
						}
					}
				}
				deviations_normal = false;
				double val = Math.Sqrt(sumWeightedSquares / num2);
				IXMLDOMNode node = ResultsNode.GetNode("measuringPoints");
				node.SetAttributeValue("remainingSigma", val, immutable: false);
			}
			IXMLDOMNode featureNode = null;
			IXMLDOMNode featureNodeStatus = null;
			IXMLDOMNode featureNode2 = null;
			IXMLDOMNode featureNodeStatus2 = null;
			DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "waviness"), out featureNode, out featureNodeStatus);
			DOMDatastore.CreateResultFeatureNode(ATaskNode, ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "betaw"), out featureNode2, out featureNodeStatus2);
			// Without a waviness result node the task ends here, after the deviations have already
			// been reduced and scaled.
			if (featureNode == null)
			{
				return null;
			}
			List<TWavinessOrder> list2 = WavinessMath.Analyze2DWaviness(WavinessLines, FlankNominals, twavinessOptions);
			foreach (TWavinessOrder item2 in list2)
			{
				IXMLDOMNode nodeExt = featureNode.GetNodeExt("values", true, false);
				double val2 = double.NaN;
				// Lead order = |tan beta / tan beta base| * order, skipped when beta base is
				// within 0.01 of zero. Example: order 40 with a tangent ratio of 0.5 gives 20,
				// which is written rounded up only if it lies between 1 and maxOrder.
				if (!CommonMath.IsEqual(FlankNominals.Betabn, 0.0, 0.01))
				{
					val2 = Math.Abs(Math.Tan(item2.Beta()) / Math.Tan(FlankNominals.Betabn) * (double)item2.Order());
				}
				IXMLDOMNode iXMLDOMNode = nodeExt.AddElement("value").SetAttributeValue("index", item2.Order()).SetAttributeValue("betaL", item2.Beta().RadToDeg(), immutable: false)
					.SetAttributeValue("phase", item2.Phase().NormalizeAngle().RadToDeg(), immutable: false)
					.SetAttributeValue("remainingSigma", item2.Remaining(), immutable: false)
					.SetValue(item2.Amplitude());
				if (!text.IsNullOrEmpty())
				{
					iXMLDOMNode.SetAttributeValue("ewp_name", text);
				}
				if (CommonMath.IsDoubleFinite(val2) && val2 < (double)twavinessOptions.maxOrder && val2 > 1.0)
				{
					iXMLDOMNode.SetAttributeValue("lead_order", val2.RoundUp());
				}
			}
			CommonTolerance.SetSpectrumOrderToleranceRating(featureNode, featureNodeStatus, CommonMath.RoundUp(Nominals.Zz), true);
			if (featureNode2 != null)
			{
				IXMLDOMNode nodeExt2 = featureNode2.GetNodeExt("values", true, false);
				nodeExt2.SetAttributeValue("direction", thelixDirection.ConvertToString());
				foreach (TWavinessOrder item3 in list2)
				{
					// The helix angle of each order is written with the same -flank * helix sign
					// that was used on the beta limits above.
					nodeExt2.AddElement("value").SetAttributeValue("index", item3.Order()).SetValue((double)(-FlankDirection.AsDouble() * thelixDirection.AsDouble()) * item3.Beta().RadToDeg());
				}
			}
			CoGearNX coGearNX = base.Workpiece as CoGearNX;
			if (coGearNX != null && coGearNX.MKAData.Complete)
			{
				int num5 = coGearNX.MKAData.Filename.LastIndexOfAny(new char[2] { '/', '\\' }) + 1;
				base.ResultsNode.SetAttributeValue("mka_data", coGearNX.MKAData.Filename.Substring(num5));
			}
			return null;
		}

		/// <summary>
		/// Fsigma is |max - min| of the original deviations: min over the material window and max
		/// over the non-material window, skipping points with these status flags. A window without
		/// limits falls back to Regression or Extension, or else to Infinity. Example: min -3, max
		/// 5 gives 8. An empty window leaves an infinity, which is reported as an error.
		/// </summary>
		internal TErrorInfo DoCalculateFsigma(IXMLDOMNode ATaskNode)
		{
			IXMLDOMNode iXMLDOMNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, base.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Fsigma"));
			if (iXMLDOMNode == null)
			{
				return null;
			}
			IXMLDOMNode node = ATaskNode.GetNode("option[@name='range']");
			TInterval2D BaseWindow = ReadQuadInterval(node.GetNode("parameter[@name='material']/interval"));
			TInterval2D ExtensionWindow = ReadQuadInterval(node.GetNode("parameter[@name='non_material']/interval"));
			if (BaseWindow.D.Start.IsInfinityOrNaN())
			{
				if (!Regression.D.Start.IsInfinityOrNaN())
				{
					BaseWindow = Regression;
				}
				else
				{
					BaseWindow.D = TInterval.Infinity;
					BaseWindow.Z = TInterval.Infinity;
				}
			}
			if (ExtensionWindow.D.Start.IsInfinityOrNaN())
			{
				if (!Extension.D.Start.IsInfinityOrNaN())
				{
					ExtensionWindow = Extension;
				}
				else
				{
					ExtensionWindow.D = TInterval.Infinity;
					ExtensionWindow.Z = TInterval.Infinity;
				}
			}
			// Diameter windows are converted to roll length on the base diameter, because line
			// positions along the profile are compared in that scale.
			TInterval rhoRange_BaseWindow = BaseWindow.D.DiameterToRho(2.0 * FlankNominals.Rb);
			TInterval rhoRange_ExtensionWindow = ExtensionWindow.D.DiameterToRho(2.0 * FlankNominals.Rb);
			double num = double.PositiveInfinity;
			double num2 = double.NegativeInfinity;
			foreach (TFlankDeviationInfo wavinessLine in WavinessLines)
			{
				foreach (TFlankPointDeviation flankPointDeviation in wavinessLine.FlankPointDeviations)
				{
					if (flankPointDeviation.Status.TestOneFlag((StatusMask)16777249u))
					{
						continue;
					}
					if (flankPointDeviation.Position[0].IsInInterval(rhoRange_BaseWindow) && flankPointDeviation.Position[1].IsInInterval(BaseWindow.Z))
					{
						num = Math.Min(num, flankPointDeviation.OriginalDeviation);
					}
					if (flankPointDeviation.Position[0].IsInInterval(rhoRange_ExtensionWindow) && flankPointDeviation.Position[1].IsInInterval(ExtensionWindow.Z))
					{
						num2 = Math.Max(num2, flankPointDeviation.OriginalDeviation);
					}
				}
			}
			if (iXMLDOMNode != null)
			{
				double value = Math.Abs(num2 - num);
				if (CommonMath.IsInfinityOrNaN(value))
				{
					return new TErrorInfo("failed calculation", "{7082FF8F-EDCD-47C9-B26B-FEAF8AEDAEE1}", WorkpieceResult.EvaluationError);
				}
				iXMLDOMNode.SetAttributeValue("value", value, immutable: false);
			}
			return null;
		}

		/// <summary>
		/// Same windows and flags as Fsigma, but on Deviation minus the plane value at each point,
		/// scaled by the deviation-direction factor. Needs PlanarFit_2D, which the caller checks.
		/// Example: residuals min -2, max 3, transverse factor 1.064 give 5.32.
		/// </summary>
		internal TErrorInfo DoCalculate_ffsigma(IXMLDOMNode ATaskNode)
		{
			IXMLDOMNode iXMLDOMNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, base.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "ffsigma"));
			if (iXMLDOMNode == null)
			{
				return null;
			}
			IXMLDOMNode node = ATaskNode.GetNode("option[@name='range']");
			TInterval2D BaseWindow = ReadQuadInterval(node.GetNode("parameter[@name='material']/interval"));
			TInterval2D ExtensionWindow = ReadQuadInterval(node.GetNode("parameter[@name='non_material']/interval"));
			if (BaseWindow.D.Start.IsInfinityOrNaN())
			{
				if (!Regression.D.Start.IsInfinityOrNaN())
				{
					BaseWindow = Regression;
				}
				else
				{
					BaseWindow.D = TInterval.Infinity;
					BaseWindow.Z = TInterval.Infinity;
				}
			}
			if (ExtensionWindow.D.Start.IsInfinityOrNaN())
			{
				if (!Extension.D.Start.IsInfinityOrNaN())
				{
					ExtensionWindow = Extension;
				}
				else
				{
					ExtensionWindow.D = TInterval.Infinity;
					ExtensionWindow.Z = TInterval.Infinity;
				}
			}
			TInterval rhoRange_BaseWindow = BaseWindow.D.DiameterToRho(2.0 * FlankNominals.Rb);
			TInterval rhoRange_ExtensionWindow = ExtensionWindow.D.DiameterToRho(2.0 * FlankNominals.Rb);
			double num = double.PositiveInfinity;
			double num2 = double.NegativeInfinity;
			foreach (TFlankDeviationInfo wavinessLine in WavinessLines)
			{
				foreach (TFlankPointDeviation flankPointDeviation in wavinessLine.FlankPointDeviations)
				{
					if (!flankPointDeviation.Status.TestOneFlag((StatusMask)16777249u))
					{
						double num3 = CommonMath.PolynomValue(flankPointDeviation.Position[0], flankPointDeviation.Position[1], PlanarFit_2D);
						if (flankPointDeviation.Position[0].IsInInterval(rhoRange_BaseWindow) && flankPointDeviation.Position[1].IsInInterval(BaseWindow.Z))
						{
							num = Math.Min(num, flankPointDeviation.Deviation - num3);
						}
						if (flankPointDeviation.Position[0].IsInInterval(rhoRange_ExtensionWindow) && flankPointDeviation.Position[1].IsInInterval(ExtensionWindow.Z))
						{
							num2 = Math.Max(num2, flankPointDeviation.Deviation - num3);
						}
					}
				}
			}
			if (iXMLDOMNode != null)
			{
				double num4 = 1.0;
				switch (DeviationDirection)
				{
					case TDeviationDirection.Normal:
						num4 = 1.0 / Math.Sin(FlankNominals.Betabn);
						break;
					case TDeviationDirection.Transverse:
						num4 = 1.0 / Math.Cos(FlankNominals.Betabn);
						break;
				}
				double value = Math.Abs(num2 - num) * num4;
				if (CommonMath.IsInfinityOrNaN(value))
				{
					return new TErrorInfo("failed calculation", "{0BDB1E45-B584-4468-A1ED-3B0E88E2D19E}", WorkpieceResult.EvaluationError);
				}
				iXMLDOMNode.SetAttributeValue("value", value, immutable: false);
			}
			return null;
		}

		/// <summary>
		/// Builds a grid with one row per profile line and one column per lead line, holding the
		/// crossing point of each pair. Numbering is 1-based, and the window comes only from the
		/// material interval. The task does nothing unless both line types exist. An empty grid
		/// while both section types exist is recorded on the node and returned as an error.
		/// </summary>
		internal TErrorInfo DoCalculateIntersectionDeviations(IXMLDOMNode ATaskNode, IXMLDOMNode AResultsNode)
		{
			TFlankDeviationInfo[] array = WavinessLines.Where((TFlankDeviationInfo section) => section.SectionType == "profile").ToArray();
			TFlankDeviationInfo[] array2 = WavinessLines.Where((TFlankDeviationInfo section) => section.SectionType == "lead").ToArray();
			if (array.Length == 0 || array2.Length == 0)
			{
				return null;
			}
			IXMLDOMNode node = DOMDatastore.CreateResultFeatureNode(ATaskNode, AResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "intersections"));
			if (node == null)
			{
				return null;
			}
			TInterval2D BaseWindow = ReadQuadInterval(ATaskNode.GetNode("option[@name='range']").GetNode("parameter[@name='material']/interval"));
			if (BaseWindow.D.Start.IsInfinityOrNaN())
			{
				BaseWindow.D = TInterval.Infinity;
				BaseWindow.Z = TInterval.Infinity;
			}
			IXMLDOMElement iXMLDOMElement = node.AddElement("values");
			int num = array.Count();
			int num2 = array2.Count();
			iXMLDOMElement.SetAttributeValue("rows", num).SetAttributeValue("columns", num2);
			for (int i = 0; i < num; i++)
			{
				for (int j = 0; j < num2; j++)
				{
					TInvolutePointResult tInvolutePointResult = DoCalculateIntersectionNew(array[i], array2[j], BaseWindow);
					if (tInvolutePointResult != null)
					{
						iXMLDOMElement.AddElement("value").SetValue(tInvolutePointResult.F).SetAttributeValue("row", i + 1)
							.SetAttributeValue("column", j + 1)
							.SetAttributeValue("xp", tInvolutePointResult.NominalXYZ.X, immutable: true)
							.SetAttributeValue("yp", tInvolutePointResult.NominalXYZ.Y, immutable: true)
							.SetAttributeValue("zp", tInvolutePointResult.NominalXYZ.Z, immutable: true)
							.SetAttributeValue("nx", tInvolutePointResult.NominalUVW.X, immutable: true)
							.SetAttributeValue("ny", tInvolutePointResult.NominalUVW.Y, immutable: true)
							.SetAttributeValue("nz", tInvolutePointResult.NominalUVW.Z, immutable: true)
							.SetAttributeValue("D", tInvolutePointResult.Alpha.AlphaToDiameter(2.0 * Nominals.Rb), immutable: false)
							.SetAttributeValue("Z", tInvolutePointResult.Zeta, immutable: false)
							.SetAttributeValue("fn", tInvolutePointResult.FN, immutable: false);
					}
				}
			}
			if (iXMLDOMElement.selectNodes("value").length > 0)
			{
				return null;
			}
			if (Sections.Count((ICommonSection<TInvolutePointResult> section) => section.SectionType == "profile") == 0)
			{
				return null;
			}
			if (Sections.Count((ICommonSection<TInvolutePointResult> section) => section.SectionType == "lead") == 0)
			{
				return null;
			}
			DOMDatastore.SetErrorInfo<WorkpieceResult>(node, ((TCommonRootStructure)base.Workpiece)?.Logger, "failed calculation of intersection points", "{915CD3EF-433B-4D05-A617-C70D2914E9C8}", WorkpieceResult.EvaluationError);
			return new TErrorInfo("failed calculation of intersection points", "{915CD3EF-433B-4D05-A617-C70D2914E9C8}", WorkpieceResult.EvaluationError);
		}

		/// <summary>
		/// Finds where a profile line crosses a lead line. Each line must be sorted ascending by
		/// its running position, because BinarySearch needs that. The insertion index of one line's
		/// average position in the other gives the segment [i-1, i], clamped to 1..length-1.
		/// </summary>
		private TInvolutePointResult DoCalculateIntersectionNew(TFlankDeviationInfo AProfile, TFlankDeviationInfo ALead, TInterval2D ARange)
		{
			double[] profileBasePositions = AProfile.FlankPointDeviations.Select((TFlankPointDeviation fp) => fp.Position[0]).ToArray();
			double[] leadBasePositions = ALead.FlankPointDeviations.Select((TFlankPointDeviation fp) => fp.Position[1]).ToArray();
			int num = Array.BinarySearch(leadBasePositions, AProfile.AverageLinePosition);
			if (num < 0)
			{
				num = ~num;
			}
			int num2 = Array.BinarySearch(profileBasePositions, ALead.AverageLinePosition);
			if (num2 < 0)
			{
				num2 = ~num2;
			}
			if (num == 0)
			{
				num = 1;
			}
			if (num >= leadBasePositions.Count())
			{
				num = leadBasePositions.Length - 1;
			}
			if (num2 == 0)
			{
				num2 = 1;
			}
			if (num2 >= profileBasePositions.Count())
			{
				num2 = profileBasePositions.Length - 1;
			}
			TVector2D position = ALead.FlankPointDeviations[num].Position;
			TVector2D position2 = AProfile.FlankPointDeviations[num2].Position;
			int num3 = 20;
			// The segment indices are moved for at most 20 steps until the lead point at num falls
			// inside the profile segment in x and the profile point at num2 falls inside the lead
			// segment in height. An index leaving its range ends the search and leads to null.
			while (!(position[0] <= profileBasePositions[num2]) || !(position[0] > profileBasePositions[num2 - 1]) || !(position2[1] <= leadBasePositions[num]) || !(position2[1] > leadBasePositions[num - 1]))
			{
				if (position[0] > profileBasePositions[num2])
				{
					num2++;
					if (num2 >= profileBasePositions.Length)
					{
						break;
					}
				}
				if (position[0] <= profileBasePositions[num2 - 1])
				{
					num2--;
					if (num2 < 1)
					{
						break;
					}
				}
				if (position2[1] > leadBasePositions[num])
				{
					num++;
					if (num >= leadBasePositions.Length)
					{
						break;
					}
				}
				if (position2[1] <= leadBasePositions[num - 1])
				{
					num--;
					if (num < 1)
					{
						break;
					}
				}
				position = ALead.FlankPointDeviations[num].Position;
				position2 = AProfile.FlankPointDeviations[num2].Position;
				num3--;
				if (num3 == 0)
				{
					break;
				}
			}
			if (num >= leadBasePositions.Length || num <= 0 || num2 >= profileBasePositions.Length || num2 <= 0)
			{
				return null;
			}
			// The crossing is the midpoint of the two bracketing x values and of the two heights,
			// and both lines are linearly interpolated there. Example: profile x 2 and 3 with
			// deviations 2 and 4 at crossing x 2.5 gives a fraction of 0.5 and a deviation of 3.
			TVector2D vector = new TVector2D(0.5 * (ALead.FlankPointDeviations[num].Position[0] + ALead.FlankPointDeviations[num - 1].Position[0]), 0.5 * (AProfile.FlankPointDeviations[num2].Position[1] + AProfile.FlankPointDeviations[num2 - 1].Position[1]));
			double num4 = (vector[0] - AProfile.FlankPointDeviations[num2 - 1].Position[0]) / (AProfile.FlankPointDeviations[num2].Position[0] - AProfile.FlankPointDeviations[num2 - 1].Position[0]);
			double num5 = (vector[1] - ALead.FlankPointDeviations[num - 1].Position[1]) / (ALead.FlankPointDeviations[num].Position[1] - ALead.FlankPointDeviations[num - 1].Position[1]);
			double num6 = num4 * AProfile.FlankPointDeviations[num2].Deviation + (1.0 - num4) * AProfile.FlankPointDeviations[num2 - 1].Deviation;
			double num7 = num4 * AProfile.FlankPointDeviations[num2].OriginalDeviation + (1.0 - num4) * AProfile.FlankPointDeviations[num2 - 1].OriginalDeviation;
			double num8 = num5 * ALead.FlankPointDeviations[num].Deviation + (1.0 - num5) * ALead.FlankPointDeviations[num - 1].Deviation;
			double num9 = num5 * ALead.FlankPointDeviations[num].OriginalDeviation + (1.0 - num5) * ALead.FlankPointDeviations[num - 1].OriginalDeviation;
			// FN and F are the means of the two interpolated deviations and original deviations;
			// F_unfiltered holds the difference profile minus lead. Alpha is recovered from the
			// roll length as atan(x / Rb).
			TInvolutePointResult tInvolutePointResult = new TInvolutePointResult
			{
				FN = 0.5 * (num6 + num8),
				F = 0.5 * (num7 + num9),
				Alpha = Math.Atan(vector[0] / FlankNominals.Rb),
				Zeta = vector[1],
				F_unfiltered = num7 - num9
			};
			// Crossings outside the range window give null; accepted ones get their nominal point
			// and normal on the involute placed by PhiBase.
			if (!tInvolutePointResult.Alpha.AlphaToDiameter(2.0 * Nominals.Rb).IsInInterval(ARange.D) || !tInvolutePointResult.Zeta.IsInInterval(ARange.Z))
			{
				return null;
			}
			tInvolutePointResult.NominalXYZ = tInvolutePointResult.Alpha.InvolutePoint(tInvolutePointResult.Zeta, PhiBase, FlankNominals.Rb, FlankNominals.Betabn, FlankDirection, FlankNominals.BaseNominals.NominalOrientation, out TVector3D NominalUVW);
			tInvolutePointResult.NominalUVW = NominalUVW;
			return tInvolutePointResult;
		}

		/// <summary>
		/// Zero until DoAdditionalEvaluations has built WavinessLines.
		/// </summary>
		public int Lines()
		{
			if (WavinessLines == null)
			{
				return 0;
			}
			return WavinessLines.Count;
		}

		/// <summary>
		/// Out-of-range indices give NaN instead of an exception.
		/// </summary>
		public double AveragePosition(int ALineIndex)
		{
			if (ALineIndex < 0 || ALineIndex >= Lines())
			{
				return double.NaN;
			}
			return WavinessLines[ALineIndex].AverageLinePosition;
		}

		/// <summary>
		/// Out-of-range indices give an empty string.
		/// </summary>
		public string LineType(int ALineIndex)
		{
			if (ALineIndex < 0 || ALineIndex >= Lines())
			{
				return "";
			}
			return WavinessLines[ALineIndex].SectionType;
		}

		/// <summary>
		/// Out-of-range indices give zero points.
		/// </summary>
		public int LineCount(int ALineIndex)
		{
			if (ALineIndex < 0 || ALineIndex >= Lines())
			{
				return 0;
			}
			return WavinessLines[ALineIndex].FlankPointDeviations.Count();
		}

		/// <summary>
		/// All outputs are preset (NaN, default position, no status) so callers get defined values
		/// when GeneralError reports a line or point index out of range.
		/// </summary>
		public CommonResult GetFlankPointDeviation(int ALineIndex, int AIndex, out TVector2D Position, out double Deviation, out double RemainingDeviation, out double OriginalDeviation, out StatusMask AStatus)
		{
			Position = default(TVector2D);
			Deviation = (RemainingDeviation = (OriginalDeviation = double.NaN));
			AStatus = StatusMask.None;
			if (ALineIndex < 0 || ALineIndex >= Lines())
			{
				return CommonResult.GeneralError;
			}
			if (AIndex >= 0 && AIndex < WavinessLines[ALineIndex].FlankPointDeviations.Count())
			{
				Position = WavinessLines[ALineIndex].FlankPointDeviations[AIndex].Position;
				Deviation = WavinessLines[ALineIndex].FlankPointDeviations[AIndex].Deviation;
				RemainingDeviation = WavinessLines[ALineIndex].FlankPointDeviations[AIndex].RemainingDeviation;
				OriginalDeviation = WavinessLines[ALineIndex].FlankPointDeviations[AIndex].OriginalDeviation;
				AStatus = WavinessLines[ALineIndex].FlankPointDeviations[AIndex].Status;
				return CommonResult.NoError;
			}
			return CommonResult.GeneralError;
		}
	}
}
