/*
 * Evaluates one measured tip or root circle of a toothed workpiece and keeps its results in XML
 * nodes. Initialisation reads the circle direction from the results node, then reads the fit mode
 * and the nominal diameter from the evaluation options. The basic evaluation fits a cylinder to
 * the inherited _Points, derives each point's deviations, assigns the points to teeth and reduces
 * them to one point per tooth in _Indexed_Points, which the enabled "calculate diameter" tasks
 * then consume. When the results node carries an "mka_data" attribute, imported diameter tables
 * replace this whole path. Z00, the mean probing height, is mirrored into the results node on
 * every assignment.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Common
{
	public class TCommonCircle : TCommonPointResultsObject, IMeasuringPointsObjectNX, IDistancedObject
	{
		#region [PubProps]
		/// <summary>
		/// Taken from the "nominal_diameter" option, otherwise twice the tip or root radius; if it
		/// is still NaN, DoBasicEvaluation falls back to the fitted radius.
		/// </summary>
		protected double NominalDiameter
		{ get; set; }

		public TCircleLocation CirclePosition
		{ get; protected set; }

		public TCylindricNominals Nominals
		{ get; private set; }

		public TCircleFit FitMode
		{ get; protected set; }

		public TVector3D FitCenter
		{ get; private set; }

		public double Z00
		{
			get
			{
				return _Z00;
			}

			// Assigning through this setter also writes the value as "z00" into the results node,
			// so the field and the node stay in step.
			private set
			{
				_Z00 = value;
				DOMDocumentExtension.SetValue(this.ResultsNode, @"z00", _Z00);
			}
		}
		#endregion [PubProps]
		#region [PrivFields]
		/// <summary>
		/// NaN means no height is known yet; Dist then yields NaN through the subtraction.
		/// </summary>
		private double _Z00 = double.NaN;

		/// <summary>
		/// Holds one entry per tooth and has length Zz rounded up. A tooth that received no
		/// measured point keeps a null entry.
		/// </summary>
		private Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.TPointResult[] _Indexed_Points;
		#endregion [PrivFields]
		#region [Constructor]
		public TCommonCircle(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TCylindricNominals ANominals, string AName = @"circle")
			: base(AWorkpiece, AObjectManager, AName)
		{
			_Z00 = double.NaN;
			Nominals = ANominals;
			FitMode = TCircleFit.DistanceToAxis;
			// Assigning through the property, not only the field, also stores NaN as z00 in the
			// results node.
			Z00 = double.NaN;
		}

		/// <summary>
		/// The copy keeps the nominals but resets the fit mode to DistanceToAxis and clears Z00.
		/// The direction and the nominal diameter are left for a later initialisation to read
		/// again.
		/// </summary>
		protected TCommonCircle(TCommonCircle ASourceObject)
			: base(ASourceObject)
		{
			Nominals = ASourceObject.Nominals;
			FitMode = TCircleFit.DistanceToAxis;
			Z00 = double.NaN;
		}
		#endregion [Constructor|protected]

		#region [Init]
		protected override WorkpieceResult DoInitEvaluation()
		{
			WorkpieceResult result = WorkpieceResult.NoError;
			WorkpieceResult loc_doInitKernel;

			if ((loc_doInitKernel = base.DoInitEvaluation()).IsNotOK())
				return loc_doInitKernel;

			// An unreadable direction falls back to Tip, but the callback marks the result as
			// failed, so the check below still rejects it.
			CirclePosition = DOMDocumentExtension.GetAttributeValue(this.ResultsNode, @"direction", string.Empty).TryConvertToCircleLocation(TCircleLocation.Tip, (str_direction) =>
			{
				result = WorkpieceResult.EvaluationError;
				(this.Workpiece as TCommonRootStructure).Logger?.Error(@"invalid direction: '" + str_direction +
					@"' for object id: '" + ID + "' " + @"{32EF4CEA-A94B-4120-850E-4ECF91D101F7}");
			});

			if (result.IsNotOK())
				return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, (Workpiece as TCommonRootStructure)?.Logger, @"invalid direction", @"{21D3B997-5B16-44DB-9217-76E7FAE7B3DA}", WorkpieceResult.InvalidEvaluationInformation);


			if ((loc_doInitKernel = DoInit_DetermineEvaluationInfo(CirclePosition.ConvertToString())).IsNotOK())
				return loc_doInitKernel;

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoInit_ReadEvaluationInfo()
		{
			WorkpieceResult result = WorkpieceResult.NoError;
			WorkpieceResult loc_doInitKernel;

			if ((loc_doInitKernel = base.DoInit_ReadEvaluationInfo()).IsNotOK())
				return loc_doInitKernel;

			IXMLDOMNode loc_EvaluationOptions = DOMDocumentExtension.GetNode(EvaluationNode, @"options");

			FitMode =
				DOMDatastore.GetOption(loc_EvaluationOptions, @"fitmode", @"distance_to_axis").TryConvertToCircleFit(TCircleFit.DistanceToAxis, (str_fitMode) =>
				{
					result = WorkpieceResult.EvaluationError;

					(this.Workpiece as TCommonRootStructure).Logger?.Error(@"invalid fitmode for circle id: '" + ID +
						@"' : '" + str_fitMode + "' " + @"{055FB131-E754-4FC5-9CE0-AF2621DA09D2}");
				});

			if (result.IsNotOK())
				return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, (Workpiece as TCommonRootStructure)?.Logger, @"invalid evaluation_option", @"{DBF9691C-9D50-4EAB-B30C-C2FAA687BFD6}", WorkpieceResult.InvalidEvaluationInformation);

			#region [GetNommDiameter]
			// The switch below uses CirclePosition, so the direction must already have been read.
			// For example, TipRadius 25 with no option gives a nominal diameter of 50; any
			// location other than Tip or Root is rejected.
			NominalDiameter = DOMDatastore.GetOption(loc_EvaluationOptions, @"nominal_diameter", double.NaN);

			if (CommonMath.IsNaN(NominalDiameter))
			{
				switch (CirclePosition)
				{
					case TCircleLocation.Tip:
						NominalDiameter = Nominals.TipRadius * 2;
						break;

					case TCircleLocation.Root:
						NominalDiameter = Nominals.RootRadius * 2;
						break;

					default:
						return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, (Workpiece as TCommonRootStructure)?.Logger,
							@"invalid diameter type (" + CirclePosition.ConvertToString() + @")", @"{7A0A1017-FBA5-47E4-A1FB-880028CC8164}", WorkpieceResult.InvalidEvaluationInformation);
				}
			}
			#endregion [GetNommDiameter]

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
		{
			WorkpieceResult loc_PrepResult;

			if ((loc_PrepResult = base.DoPrepareEvaluation(AEvaluationStage)).IsNotOK())
				return loc_PrepResult;

			return WorkpieceResult.NoError;
		}
		#endregion [Init]

		#region [Evaluation]
		protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
		{
			// The "mka_data" attribute is set by InitialiseWithImportedDeviations. In that case
			// the imported values stand in for a fit, so no point evaluation happens.
			if (DOMDocumentExtension.GetAttributeValue(this.ResultsNode, "mka_data", string.Empty).Length > 0)
			{ return WorkpieceResult.NoError; }

			// The mean height is stored from the original coordinates before any fit runs.
			DoStoreAveragePosition();

			TVector3D fitPosition = TVector3D.NaN;
			// A zero rotation about X, i.e. identity, serves as the default before the fit fills
			// it.
			TMatrix3x3 fitRotation = TMatrix3x3.RotMatX(0d);
			double lclRadius = double.NaN;
			bool lclReduced = false;
			TMathLayerResult lclMathLayerResult = null;
			switch (this.FitMode)
			{
				case TCircleFit.DistanceToAxis:
					fitPosition = TVector3D.Zero;

					// In this mode the cylinder fit supplies only the center. The radius is then
					// replaced by the mean probe-corrected XYZ.Radius of the points, which ignores
					// the fitted center. Example: radii 50.02 and 49.98, probe radius 1 and sign
					// +1 give (49.02 + 48.98) / 2 = 49.0.
					lclMathLayerResult = (_Points as TPointResult[]).CalculateBestFitCylinder(
						(int)(this.Nominals.InternalExternal.AsDouble()), ref lclReduced, out lclRadius, out fitPosition, out fitRotation);

					lclRadius = (_Points as TPointResult[]).Sum((item) =>
					{
						return item.XYZ.Radius - (this.Nominals.InternalExternal.AsDouble() * item.TasterRadius);
					}) / (_Points as TPointResult[]).Length;

					break;

				case TCircleFit.CircumscribedCircle:
					lclMathLayerResult = (_Points as TPointResult[]).CalculateInscribedCircumscribedCylinder(
						(int)(this.Nominals.InternalExternal.AsDouble()), KernelMath2.CylinderMode.Circumscribed, ref lclReduced, out lclRadius, out fitPosition, out fitRotation);

					break;

				case TCircleFit.InscribedCircle:
					lclMathLayerResult = (_Points as TPointResult[]).CalculateInscribedCircumscribedCylinder(
						(int)(this.Nominals.InternalExternal.AsDouble()), KernelMath2.CylinderMode.Inscribed, ref lclReduced, out lclRadius, out fitPosition, out fitRotation);

					break;

				case TCircleFit.ISO:
					lclMathLayerResult = (_Points as TPointResult[]).CalculateBestFitCylinder(
						(int)(this.Nominals.InternalExternal.AsDouble()), ref lclReduced, out lclRadius, out fitPosition, out fitRotation);

					break;

				case TCircleFit.ConditionGauss:
					lclMathLayerResult = (_Points as TPointResult[]).CalculateBestFitCylinder(
						(int)(this.Nominals.InternalExternal.AsDouble()), ref lclReduced, out lclRadius, out fitPosition, out fitRotation);
					break;

				case TCircleFit.ASME:
					// For ASME, an internal feature uses the inscribed cylinder and any other uses
					// the circumscribed one.
					lclMathLayerResult = (_Points as TPointResult[]).CalculateInscribedCircumscribedCylinder(
						(int)(this.Nominals.InternalExternal.AsDouble()),
						this.Nominals.InternalExternal == TInternalExternal.Internal ?
						KernelMath2.CylinderMode.Inscribed : KernelMath2.CylinderMode.Circumscribed, ref lclReduced, out lclRadius, out fitPosition, out fitRotation);
					break;

				default:
					throw new IndexOutOfRangeException(@"{AD09A04D-ECAF-43AA-BDBE-5900ADDD9818} " + this.FitMode);
			}

			FitCenter = fitPosition;
			// In DistanceToAxis mode, tooth indexing below is measured from the origin, not from
			// the fitted center. A failed fit is not treated as an error here: the center becomes
			// NaN and the math result is dropped.
			if (this.FitMode == TCircleFit.DistanceToAxis)
			{
				fitPosition = TVector3D.Zero;

				if (lclMathLayerResult.IsError())
				{
					FitCenter = TVector3D.NaN;
					lclMathLayerResult = null;
				}
			}

			if (lclMathLayerResult.IsWarning())
			{
				(this.Workpiece as TCommonRootStructure).Logger?.Warn(
					"base evaluation of circle id: '" + this.ID + @"' (" + lclMathLayerResult.Message + " / " + lclMathLayerResult.GUID + ") " + @"{640FA744-D22B-4D81-AE60-890145E44627}");
			}

			if (lclMathLayerResult.IsError())
			{
				(this.Workpiece as TCommonRootStructure).Logger?.Error(
					"base evaluation of circle id: '" + this.ID + @"' failed (" + lclMathLayerResult.Message + " / " + lclMathLayerResult.GUID + ") " + @"{53732F34-2D71-4211-8F82-B228690777C1}");

				return DOMDatastore.SetErrorInfo<WorkpieceResult>(this.ResultsNode, (Workpiece as TCommonRootStructure)?.Logger,
					lclMathLayerResult.Message, lclMathLayerResult.GUID, WorkpieceResult.GeneralError);
			}

			// The nominal radius is preferred; the fitted radius is used only when no nominal
			// diameter was found.
			double r0 = NominalDiameter / 2;

			if (CommonMath.IsNaN(r0))
			{
				r0 = lclRadius;
			}

			// For each point, UVW is the unit XY direction from FitCenter, and the nominal point
			// lies r0 along it. F measures the XY distance from the coordinate axis, while FN
			// measures it from FitCenter. Both are signed by InternalExternal and reduced by the
			// probe radius. Example: 50.3 from the center, r0 50, sign +1 and probe radius 0.2
			// give FN = 0.1.
			foreach (var point in _Points as TPointResult[])
			{
				TVector3D xyz_4_F = point.XYZ - FitCenter;
				xyz_4_F.Z = 0;
				point.UVW = xyz_4_F * (1.0 / (xyz_4_F.Norm));
				point.NominalUVW = point.UVW;
				point.NominalXYZ = FitCenter + r0 * point.NominalUVW;

				TVector3D xy_4_F = point.XYZ;
				xy_4_F.Z = 0;
				point.F = ((xy_4_F.Norm - r0) * (Nominals.InternalExternal.AsDouble()) - point.TasterRadius);
				point.FN = ((xyz_4_F.Norm - r0) * (Nominals.InternalExternal.AsDouble()) - point.TasterRadius);
			}

			// Each point is wrapped so it can carry a tooth index; the index starts at
			// int.MinValue until the loop below assigns it.
			var Points = new List<TIndexedCirclePoint>((_Points as TPointResult[]).Count().GenerateElements((index) =>
				{ return new TIndexedCirclePoint((_Points as TPointResult[])[index]); }));

			#region [Iterate through Circlepoints, calculating Tooth index]
			double Pitch = Nominals.Pitch;

			double InternalExternal = Nominals.InternalExternal.AsDouble();

			foreach (var item in Points)
			{
				// XY is taken relative to fitPosition while the absolute Z is kept, because the
				// counting index depends on both angle and height.
				TVector3D xyz = item.XYZ - fitPosition;
				xyz.Z = item.XYZ.Z;
				int index = Nominals.CalculateCountingIndex(xyz.PolarAngle, xyz.Z, this.CirclePosition);
				// The index is shifted only for root circles. It must end within 0 to Zz rounded
				// up, otherwise evaluation aborts with an exception.
				index = Nominals.DoShiftIndex(index, (this.CirclePosition == TCircleLocation.Root), false);
				if ((index < 0) || (index >= (Nominals.Zz.RoundUp())))
				{ throw new IndexOutOfRangeException(@"{ECE64CEA-8495-4C3B-A76B-E3069D891CBD} Zahnindizierung schlägt fehl"); }
				item.Index = index;
			}

			_Indexed_Points = new Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.TPointResult[Nominals.Zz.RoundUp()];

			// Each tooth is reduced to a single point. A lone point is copied as is. Several
			// points are compressed for the DistanceToAxis, ISO and ConditionGauss modes.
			// CircumscribedCircle takes the point with the largest radius, and InscribedCircle the
			// one with the smallest. ASME takes the last point in measuring order.
			for (int index = 0; index < Nominals.Zz.RoundUp(); ++index)
			{
				var indexFilter = Points.Where((icpoint) => icpoint.Index == index);

				if (indexFilter.Count() != 0)
				{
					if (indexFilter.Count() == 1)
					{
						_Indexed_Points[index] = new
							Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.TPointResult(indexFilter.First());
						continue;
					}

					switch (this.FitMode)
					{
						case TCircleFit.DistanceToAxis:
							_Indexed_Points[index] = GalreriaCircle.CompressCirclePoints(indexFilter, fitPosition);
						break;

						case TCircleFit.CircumscribedCircle:
							_Indexed_Points[index] = indexFilter.OrderBy((p) => p.XYZ.Radius).Last();
						break;

						case TCircleFit.InscribedCircle:
							_Indexed_Points[index] = indexFilter.OrderByDescending((p) => p.XYZ.Radius).Last();
						break;

						case TCircleFit.ISO:
							_Indexed_Points[index] = GalreriaCircle.CompressCirclePoints(indexFilter, fitPosition);
							break;

						case TCircleFit.ConditionGauss:
							_Indexed_Points[index] = GalreriaCircle.CompressCirclePoints(indexFilter, fitPosition);
							break;

						case TCircleFit.ASME:
							_Indexed_Points[index] = indexFilter.Last();
							break;
					}
				}
			}

			#endregion [Iterate through Circlepoints]

			return WorkpieceResult.NoError;
		}

		protected override WorkpieceResult
			DoAdditionalEvaluations()
		{
			// For a gear whose imported MKA data is complete, the first tip or root diameter table
			// and height are loaded instead of measured results. This also sets "mka_data", so the
			// branch below is taken.
			if ((Workpiece as CoGearNX) is CoGearNX gear && gear.MKAData.Complete)
			{
				this.InitialiseWithImportedDeviations(
					(this.CirclePosition == TCircleLocation.Tip) ? gear.MKAData.TipCircle[0] : gear.MKAData.RootCircle[0],
					this.CirclePosition, this.Link, (this.CirclePosition == TCircleLocation.Tip) ?
						gear.MKAData.TipCircleHeight.First() : gear.MKAData.RootCircleHeight.First(),
					gear.MKAData.ProbeDiameterPitch, gear.MKAData.Filename);
			}

		
			if (this.ResultsNode.GetAttributeValue("mka_data", string.Empty).Length > 0)
			{
				// With imported data, every feature is only tagged with the tid of the "calculate
				// diameter" task, or -1 if there is none, and no calculation runs.
				var CalcDiaNodeId = this.EvaluationNode.GetValue("tasks/task[@type='calculate diameter']/@tid", -1);

				foreach (var Feature in this.ResultsNode.GetNodes("feature"))
				{
					Feature.SetAttributeValue("tid", CalcDiaNodeId);
				}

				return WorkpieceResult.NoError;
			}

			// Each enabled task works on the per-tooth array built in DoBasicEvaluation, so that
			// evaluation must have run first.
			foreach (IXMLDOMNode node_Task in this.EvaluationNode.GetNodes("tasks/task[@type='calculate diameter']").WhereIsEnabled())
			{
				GalreriaCircle.DoCalculate_Diameter(Workpiece, this,
					Nominals.RootRadius, Nominals.TipRadius, Nominals.InternalExternal,
					_Indexed_Points,
					node_Task, CirclePosition, FitMode);
			}

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Averages the Z coordinate of the original points. With no points, Z00 keeps its previous
		/// value.
		/// </summary>
		private void DoStoreAveragePosition()
		{
			var totalPoints = _Points.Length;

			if (totalPoints > 0)
			{
				double sumZ = 0;

				for (var i = 0; i < totalPoints; i++)
					sumZ += _Points[i].OriginalXYZ[2];

				this.Z00 = sumZ / totalPoints;
			}
		}

		/// <summary>
		/// The distance between two circles is the difference in their heights; for example, Z00
		/// values of 10 and 12.5 give 2.5. Any object that is not a circle yields NaN.
		/// </summary>
		double IDistancedObject.Dist(IDistancedObject AOtherObject)
		{
			if (AOtherObject is TCommonCircle)
				return Math.Abs(Z00 - (AOtherObject as TCommonCircle).Z00);

			return double.NaN;
		}

		/// <summary>
		/// Writes the probe diameter and three immutable features: D holds the full table, while
		/// D_mean and D_x hold its mean. The reference value is read from the datastore's
		/// nominal_diameter option of the circle evaluation with the same link and direction.
		/// </summary>
		public void InitialiseWithImportedDeviations(double[] ADiameterTable, TCircleLocation ALocation,
			string ALinkname, double AHeight, double AProbeDiameter, string AFilename)
		{
			Z00 = AHeight;

			this.ResultsNode.GetNodeExt("probe_diameters", true, true)
				.SetAttributeValue("immutable", "yes")
				.SetValue("probe_diameter", AProbeDiameter)
				.SetAttributeValue("immutable", "yes");

			var featureDiameterCluster = this.ResultsNode.AddElement("feature");
			featureDiameterCluster.SetAttributeValue("type", "D").SetAttributeValue("name", "D");
			featureDiameterCluster.SetAttributeValue("immutable", "yes");

			var vals1 = featureDiameterCluster.AddElement("values");

			var featureDiameterSyntheticMeanDiameterCustomMessung = this.ResultsNode.AddElement("feature");
			featureDiameterSyntheticMeanDiameterCustomMessung.SetAttributeValue(
				"type", "D_mean").SetAttributeValue("name", "D_mean"
			);
			featureDiameterSyntheticMeanDiameterCustomMessung.SetAttributeValue("immutable", "yes");

			var featureDiameterSyntheticDiameter = ResultsNode.AddElement("feature");
			featureDiameterSyntheticDiameter.SetAttributeValue(
				"type", "D_x").SetAttributeValue("name", "D_x"
			);
			featureDiameterSyntheticDiameter.SetAttributeValue("immutable", "yes");

			var nomD = (Workpiece as TCommonRootStructure).DataStore.GetValue(
				"*/evaluation/circle[@link='" + ALinkname + "' and @direction='" + ALocation.ConvertToString() +
				"']/options/option[@name='nominal_diameter']/@value", double.NaN);

			featureDiameterCluster.SetAttributeValue("reference_value", nomD, false);
			featureDiameterSyntheticMeanDiameterCustomMessung.SetAttributeValue("reference_value", nomD, false);

			var avgDiameter = ADiameterTable.MeanIgnoreNaN();

			// The min and max indices are stored alongside the vector so that the extreme teeth
			// can be located.
			ADiameterTable.MinMaxIndices(out var minIdx, out var maxIdx);

			DOMDatastore.DoStoreVectorND(vals1, ADiameterTable, avgDiameter, minIdx, maxIdx)
				.SetAttributeValue("reference_value", nomD, false);

			featureDiameterSyntheticMeanDiameterCustomMessung.SetAttributeValue("value", avgDiameter, false);

			featureDiameterSyntheticDiameter.SetAttributeValue("value", avgDiameter, false);

			// Only the file name is kept. "dir/part.mka" gives "part.mka", and a name without a
			// separator gives -1, then 0, which keeps the whole string.
			int pos = AFilename.LastIndexOfAny(new[] { '/', '\\' });
			ResultsNode.SetAttributeValue("mka_data", AFilename.Substring(++pos));
		}

		protected override void DoStorePoints(bool AStoreAllPoints)
		{
			// The point count is written even when individual points are not stored.
			IXMLDOMNode lclNode = this.ResultsNode.GetNodeExt("measuring_points", true, true);

			lclNode.SetAttributeValue(@"pointscount", (_Points as TPointResult[]).Count());

			if (AStoreAllPoints == false)
				return;

			for (int indexPn = 0; indexPn < (_Points as TPointResult[]).Count(); indexPn++)
			{
				var pointNode = lclNode.AddElement(@"point");

				pointNode.SetAttributeValue(@"x", (_Points as TPointResult[])[indexPn].XYZ.X);
				pointNode.SetAttributeValue(@"y", (_Points as TPointResult[])[indexPn].XYZ.Y);
				pointNode.SetAttributeValue(@"z", (_Points as TPointResult[])[indexPn].XYZ.Z);
				pointNode.SetAttributeValue(@"rT", (_Points as TPointResult[])[indexPn].TasterRadius);
				// "d" is the XY distance of the nominal point from the coordinate axis, and "f"
				// the deviation F from the basic evaluation.
				pointNode.SetAttributeValue(@"d", CommonMath.Hypot((_Points as TPointResult[])[indexPn].NominalXYZ.X, (_Points as TPointResult[])[indexPn].NominalXYZ.Y).ToString());
				pointNode.SetAttributeValue(@"f", (_Points as TPointResult[])[indexPn].F.ToString());
				pointNode.SetAttributeValue(@"status", ((_Points as TPointResult[])[indexPn] as TPointStatus).Status.ToString());
			}
		}

		#endregion [Evaluation]

		#region [PubFunct]
		/// <summary>
		/// The copy goes through the protected constructor, so it needs initialising again before
		/// it is evaluated.
		/// </summary>
		public IObjectNX CopyObject()
		{
			return new TCommonCircle(this);
		}
		#endregion [PubFunct]

		#region [ProtClasses]
		/// <summary>
		/// A measured point that also records which tooth it was assigned to during the basic
		/// evaluation.
		/// </summary>
		protected class TIndexedCirclePoint : TPointResult
		{
			public int Index;

			public TIndexedCirclePoint(TPointResult ASource)
				: base(ASource)
			{
				Index = int.MinValue;
			}
		}
		#endregion [ProtClasses]
	}
}
