/*
 * Evaluates paired left and right flank pitch measurements into tooth thickness, gap width,
 * measurement-over-ball and base tangent length results, which are written as XML feature nodes.
 * Each public evaluation reads its options from the task node and creates its result nodes,
 * returning NoError early when none of them exist. Left and right pitch entries are paired when a
 * left pitch height, shifted by half the plane-angle difference converted to an axial distance,
 * falls inside a gap interval anchored at the right pitch height. CollectAxialGapPitchOffsets does
 * this pairing for the gap width and ball evaluations and also yields the mid plane angle. The
 * tooth thickness and base tangent length evaluations repeat the pairing inline with their own gap
 * offsets.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer
{
	public static class GalreriaAxialPitchPair
	{
		/// <summary>
		/// Computes a ball center for the gap between the given right and left pitch indices, using
		/// the supplied ball diameter and reference height.
		/// </summary>
		public delegate Zenlelio.DortaRa.InvoluteNX.Common.TVector3D BallPosition(int ARightIndex, int ALeftIndex, double ABallDiameter, double AZ00);
		/// <summary>
		/// Variant that derives the ball center from a probe and reports the ball diameter it used
		/// through the out parameter; callers write that value back into their own diameter
		/// variable.
		/// </summary>
		public delegate Zenlelio.DortaRa.InvoluteNX.Common.TVector3D BallPositionByProbe(int ARightIndex, int ALeftIndex, out double ball_diameter);
		public delegate double BaseTangentLength(int i, int j, int ATeeth, double AAngleOffset, double AZ00);
		public delegate double BaseTangentLengthByMicrometer(int i, int j, string AMicrometerPath);

		/// <summary>
		/// Computes one tooth thickness deviation per right pitch and stores the deviations under
		/// As and their span under Rs. The deviations centred on their midrange go below Rs, and
		/// deviation plus nominal thickness goes under Ss with the nominal as reference value.
		/// Returns EvaluationError when either side has no pitch entries.
		/// </summary>
		public static WorkpieceResult DoCalculateTooththickness(
			MSXML2.IXMLDOMNode ATaskNode,
			TCommonRootPair APointObject,
			TNominals ANominals, 
			IGetPitchParameter APitchLeft, IGetPitchParameter APitchRight) {

			// XML result structure ---------------------------------
			MSXML2.IXMLDOMNode lVariationNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Rs"));
			MSXML2.IXMLDOMNode lLongitudinalVariationNode =
				(lVariationNode)
				.AddElement("values");
			MSXML2.IXMLDOMNode lValueNode =
				DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "As"))
				.AddElement("values");
			MSXML2.IXMLDOMNode lProfileFormNode =
				DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Ss"))
				.AddElement("values");
			if(lVariationNode == null && lLongitudinalVariationNode == null && lValueNode == null && lProfileFormNode == null) {
				return WorkpieceResult.NoError;
			}

			// The configured diameter is halved, so every following call receives a radius.
			string diameterString = DOMDatastore.GetOption(ATaskNode, "diameter", "");
			double lDiam = ANominals.GetDiameterFromString(diameterString) / 2;
			double lHeight = DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
			// An unrecognized deviation_direction string falls back to Transverse and logs a
			// warning.
			TDeviationDirection lDevDir = DeviationDirectionExtension.TryConvertToDeviationDirection(DOMDatastore.GetOption(ATaskNode, "deviation_direction", "transverse"),
				TDeviationDirection.Transverse,
				(string dev_string) => APointObject.Parent.Logger?.Warn($"invalid value: '{dev_string}' for deviation_direction {ATaskNode.OnTaskMessage()} / {{C0EDED4B-1A4F-4524-8D41-186A68017878}}"));

			// lConvA scales angular transverse values into the requested deviation direction;
			// every thickness and deviation below is multiplied by it.
			double lConvA = ANominals.GetConversionFactor(lDiam, TDeviationDirection.AngularTransverse, lDevDir);
			double lConvL = ANominals.GetConversionFactor(lDiam, TDeviationDirection.Transverse, lDevDir);

			// Nominal thickness at the configured height; a negative or NaN result only logs a
			// warning and evaluation continues. Each matched pair recomputes it at the pair
			// height, so the reference value stored at the end comes from the last matched pair.
			double ltdsb = ANominals.DoCalculateNominalToothThickness(lHeight, lDiam) * lConvA;
			if(ltdsb < 0 || ltdsb.IsNaN()) {
				APointObject.Parent.Logger?.Warn("tooth thickness calculation on imaginary diameter {E5CB680C-9BC6-4EA1-9E6A-1E1AFD579E8A}");
			}

			if(Math.Min(APitchRight.PitchParamCount(), APitchLeft.PitchParamCount()) == 0) {
				APointObject.Parent.Logger?.Error("no pitch results for tooth thickness calculation / {CC564387-82A5-4463-A89F-02E8FA7BA2AD}");
				return WorkpieceResult.EvaluationError;
			}

			// Converts half the normalized difference of the right and left plane parameters into
			// an axial shift, signed by helix direction; a difference of 0.2 with Zz 2 and Mx 3
			// gives 0.1 * 2 * 3 = 0.6.
			double pitch_offset = ANominals.HelixDirection.AsDouble() *
					CommonMath.NormalizeAngle(APitchRight.GetPitchPlaneParameter() - APitchLeft.GetPitchPlaneParameter(), true) / 2 * ANominals.Zz * ANominals.Mx;

			// Gap interval length of one axial pitch, signed by helix direction and
			// internal/external; gapAt is normalized because this offset can be negative.
			double gap_offset = -ANominals.HelixDirection.AsDouble() * ANominals.InternalExternal.AsDouble() * ANominals.Axialpitch;

			// meanAngle holds deviations and mean holds deviation plus nominal; both stay index
			// aligned through every append and the trailing removal.
			List<double> meanAngle = new List<double>();
			List<double> mean = new List<double>();
			for(int rightIdx = 0, right_pitch_count = APitchRight.PitchParamCount(); rightIdx < right_pitch_count; rightIdx++) {
				double height = APitchRight.GetPitchHeight(rightIdx);
				// This angle only gates the inner search; it is recomputed at the pair height for
				// every left candidate.
				double angle = APitchRight.GetPitchAngleAtRadius(rightIdx, lDiam, height);
				TInterval gapAt = new TInterval(height, height + gap_offset);
				gapAt.Normalize();

				double diffAngle = double.NaN;

				if (!angle.IsNaN()) {
					for (int leftIdx = 0; leftIdx < APitchLeft.PitchParamCount(); leftIdx++) {
						double left_height = APitchLeft.GetPitchHeight(leftIdx);
						// Angles are taken at the midpoint of both pitch heights unless a fixed
						// height option was given.
						double l_height = 0.5 * (left_height + height);
						if (!lHeight.IsNaN()) l_height = lHeight;

						angle = APitchRight.GetPitchAngleAtRadius(rightIdx, lDiam, l_height);
						// The left angle is moved by multiples of 2π next to the right angle, so
						// the difference is not distorted by wrap-around.
						var angleLeft = APitchLeft.GetPitchAngleAtRadius(leftIdx, lDiam, l_height).Normalize2FirstValue(CommonMath.TWO_PI, angle);

						// The search does not stop at a match, so when several left pitches fall
						// inside the gap interval the last one determines the result.
						if (!angleLeft.IsNaN() && (left_height + pitch_offset).IsInInterval(gapAt)) {
							ltdsb = ANominals.DoCalculateNominalToothThickness(l_height, lDiam) * lConvA;
							diffAngle = ANominals.DoCalculateAxialToothThicknessDeviation(angleLeft, angle, l_height, lDiam) * lConvA;
						}
					}
				}

				// Right pitches before the first match are skipped; later unmatched ones are kept
				// as NaN so stored indices stay aligned with the right pitch sequence.
				if(meanAngle.Count > 0 || !diffAngle.IsNaN()) {
					meanAngle.Add(diffAngle);
					mean.Add(diffAngle + ltdsb);
				}
			}

			// remove all trailing nan
			for(int idx = meanAngle.Count - 1; idx >= 0; idx--) {
				// Stops at the last real value, so only the NaN tail is removed and interior NaN
				// entries remain.
				if(!meanAngle[idx].IsNaN()) break;
				meanAngle.RemoveAt(idx);
				mean.RemoveAt(idx);
			}

			GalreriaWorkpiece.DoStoreResults(lValueNode, meanAngle);

			int minIndex = -1;
			int maxIndex = -1;
			// MinMaxIndex succeeds only with a usable value; otherwise neither the span nor the
			// centred values are written.
			if(CommonMath.MinMaxIndex(meanAngle, out minIndex, out maxIndex)) {
				double valMin = meanAngle[minIndex];
				double valMax = meanAngle[maxIndex];
				double mean_value = meanAngle.MeanIgnoreNaN();

				// Span of the deviations; min -4 and max 6 give 10.
				double val = valMax - valMin;
				if(lVariationNode != null) {
					lVariationNode.SetAttributeValue("value", val, false);
				}

				// long. slope
				mean_value = 0.5 * (valMax + valMin);

				// Each deviation is centred on the midrange rather than the arithmetic mean above;
				// with min -4 and max 6 the midrange is 1, so -4 becomes -5.
				List<double> slopeMean = new List<double>(meanAngle.Select((double value) => value - mean_value));
				GalreriaWorkpiece.DoStoreResults(lLongitudinalVariationNode, slopeMean);

			}

			GalreriaWorkpiece.DoStoreResults(lProfileFormNode, mean);

			// The reference value is the last computed nominal thickness.
			lProfileFormNode.SetValue("@reference_value", ltdsb);

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Gap width counterpart of the tooth thickness evaluation: deviations go to AEs, their
		/// span to Re, centred values below Re, and deviation plus nominal gap width to Es.
		/// </summary>
		public static WorkpieceResult DoCalculateGapthickness(
			MSXML2.IXMLDOMNode ATaskNode,
			TCommonRootPair APointObject,
			TNominals ANominals,
			IGetPitchParameter APitchLeft, IGetPitchParameter APitchRight) {

			// XML result structure ---------------------------
			MSXML2.IXMLDOMNode lVariationNode = DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Re"));
			MSXML2.IXMLDOMNode lLongitudinalVariationNode =
				(lVariationNode)
				.AddElement("values");
			MSXML2.IXMLDOMNode lValueNode =
				DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "AEs"))
				.AddElement("values");
			MSXML2.IXMLDOMNode lProfileFormNode =
				DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Es"))
				.AddElement("values");
			if(lVariationNode == null && lLongitudinalVariationNode == null && lValueNode == null && lProfileFormNode == null) {
				return WorkpieceResult.NoError;
			}

			string diameterString = DOMDatastore.GetOption(ATaskNode, "diameter", "");
			double lDiam = ANominals.GetDiameterFromString(diameterString) / 2;
			double lHeight = DOMDatastore.GetOption(ATaskNode, "height", double.NaN);
			TDeviationDirection lDevDir = DeviationDirectionExtension.TryConvertToDeviationDirection(DOMDatastore.GetOption(ATaskNode, "deviation_direction", "transverse"),
				TDeviationDirection.Transverse,
				(string dev_string) => APointObject.Parent.Logger?.Warn($"invalid value: '{dev_string}' for deviation_direction {ATaskNode.OnTaskMessage()} / {{843BC318-9242-4DC1-B019-73BA2AF8E57A}}"));

			double lConvA = ANominals.GetConversionFactor(lDiam, TDeviationDirection.AngularTransverse, lDevDir);
			double lConvL = ANominals.GetConversionFactor(lDiam, TDeviationDirection.Transverse, lDevDir);

			// Nominal gap width is the arc of one pitch at this radius minus the nominal tooth
			// thickness; Pitch 0.1 at radius 50 gives 5, and subtracting a thickness of 2 leaves 3
			// before scaling.
			double ltdeb = ((ANominals.Pitch * lDiam) - ANominals.DoCalculateNominalToothThickness(lHeight, lDiam)) * lConvA;
			if(ltdeb < 0 || ltdeb.IsNaN()) {
				APointObject.Parent.Logger?.Warn("gap width calculation on imaginary diameter {97B9B124-F500-4AD0-8FCA-84C1EF4BDB8A}");
			}


			if(Math.Min(APitchRight.PitchParamCount(), APitchLeft.PitchParamCount()) == 0) {
				APointObject.Parent.Logger?.Error("no pitch results for gap width calculation / {9F8676C0-3E72-4795-B265-02FBDED85E69}");
				return WorkpieceResult.EvaluationError;
			}

			TAxialIndexPair[] gapOffsets;
			double planeAngle;
			// Yields one entry per right pitch from the first to the last matched one; unmatched
			// entries in between carry NaN mean height.
			CollectAxialGapPitchOffsets(ANominals, APitchLeft, APitchRight, out gapOffsets, out planeAngle);
			var n = gapOffsets.Length;
			var mean = new double[n];
			var values = new double[n];

			for(int i = 0; i < n; i++)
			{
				double l_height = lHeight;
				// Without a fixed height, each pair uses the midpoint of its two pitch heights.
				if(l_height.IsNaN()) l_height = gapOffsets[i].MeanHeight;

				var angleR = APitchRight.GetPitchAngleAtRadius(gapOffsets[i].RightIndex, lDiam, l_height);
				var angleL = APitchLeft.GetPitchAngleAtRadius(gapOffsets[i].LeftIndex, lDiam, l_height).Normalize2FirstValue(CommonMath.TWO_PI, angleR);

				// Unmatched or unevaluable pairs store NaN in both arrays, so indices stay
				// aligned.
				if(double.IsNaN(angleR) || double.IsNaN(angleL)) {
					values[i] = double.NaN;
					mean[i] = double.NaN;
					continue;
				}

				// Recomputed per pair, so the reference value stored at the end belongs to the
				// last evaluated pair.
				ltdeb = ((ANominals.Pitch * lDiam) - ANominals.DoCalculateNominalToothThickness(l_height, lDiam)) * lConvA;

				values[i] = ANominals.DoCalculateAxialGapThicknessDeviation(angleL, angleR, l_height, lDiam) * lConvA;

				mean[i] = (values[i] + ltdeb);
			}

			GalreriaWorkpiece.DoStoreResults(lValueNode, values);

			int minIndex = -1;
			int maxIndex = -1;
			if(CommonMath.MinMaxIndex(values, out minIndex, out maxIndex)) {
				double valMin = values[minIndex];
				double valMax = values[maxIndex];
				double mean_value = values.MeanIgnoreNaN();

				var val = valMax - valMin;

				if(lVariationNode != null) lVariationNode.SetAttributeValue("value", val, false);

				// long. slope
				mean_value = 0.5 * (valMax + valMin);

				// Centred on the midrange of the deviations, as in the tooth thickness evaluation.
				List<double> slopeMean = new List<double>(values.Select((double value) => value - mean_value));
				GalreriaWorkpiece.DoStoreResults(lLongitudinalVariationNode, slopeMean);

			}

			GalreriaWorkpiece.DoStoreResults(lProfileFormNode, mean);

			lProfileFormNode.SetValue("@reference_value", ltdeb);

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Calculates the radial measurement over a single ball placed in each gap
		/// </summary>
		public static WorkpieceResult DoCalculateMeasurementOverBallSingle(
			MSXML2.IXMLDOMNode ATaskNode,
			TCommonRootPair APointObject,
			TNominals ANominals,
			IGetPitchParameter APitchLeft, IGetPitchParameter APitchRight,
			BallPosition DoCalculateBallPosition, BallPositionByProbe DoCalculateBallPositionByProbe) {

			// Writes one radial measurement per gap with a valid ball under MrK and their span
			// under RMrK.
			MSXML2.IXMLDOMNode lProfileFormNode =
			DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "MrK"))
			.AddElement("values");
			MSXML2.IXMLDOMNode lValueNode =
			DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "RMrK"));
			if(lProfileFormNode == null && lValueNode == null) {
				return WorkpieceResult.NoError;
			}

			// With pitch_double the ball diameter comes from the probe callback, so the configured
			// diameter is validated only otherwise.
			bool based_on_pitch_double = DOMDatastore.GetOption(ATaskNode, "pitch_double", false);

			double ball_diameter = DOMDatastore.GetOption(ATaskNode, "diameter_of_pin", double.NaN);
			double nominal = ATaskNode.GetValue("feature/nominal/@value", double.NaN);
			string feature = ATaskNode.GetValue("feature/@name", "MrK");

			double z00 = DOMDatastore.GetOption(ATaskNode, "reference_height", 0.0);
			// Turning height correction off makes z00 NaN, which selects the per-pair mean height
			// below.
			if(!DOMDatastore.GetOption(ATaskNode, "height_correction", true)) z00 = double.NaN;

			if(!based_on_pitch_double && (ball_diameter.IsNaN() || ball_diameter <= 0)) {
				return DOMDatastore.SetErrorInfo(
							APointObject.ResultsNode,
							APointObject,
							"invalid nominal_data(ball diameter)",
							"{69D49B39-E341-4669-B2E1-94B76F3A213A}",
							ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}

			TErrorInfo lErr;
			TAxialIndexPair[] gapOffsets;
			double planeAngle;
			// A pairing error is reported on the MrK values node.
			lErr = CollectAxialGapPitchOffsets(ANominals, APitchLeft, APitchRight, out gapOffsets, out planeAngle);
			if(lErr != null) {
				return DOMDatastore.SetErrorInfo(
					lProfileFormNode,
					APointObject,
					lErr.Message,
					lErr.GUID,
					ATaskNode, lErr.WorkpieceResult);
			}

			var n = gapOffsets.Length;
			var balls = new List<TVector3D>();
			// Decided once before the loop because z00 is overwritten with each pair's mean
			// height; testing z00 inside the loop would stop the update after the first gap.
			bool use_mean_height = z00.IsNaN();

			for(int i = 0; i < n; i++)
			{
				var ball = TVector3D.NaN;
				// Placeholder pairs with index -1 produce no ball.
				if(gapOffsets[i].RightIndex >= 0 && gapOffsets[i].LeftIndex >= 0) {
					if(based_on_pitch_double) {
						// Each probe call overwrites ball_diameter, so the measurements and the
						// stored pin diameter use the value from the last call.
						ball = DoCalculateBallPositionByProbe(gapOffsets[i].RightIndex, gapOffsets[i].LeftIndex, out ball_diameter);
					}
					else {
						if(use_mean_height) z00 = gapOffsets[i].MeanHeight;
						ball = DoCalculateBallPosition(
							gapOffsets[i].RightIndex, gapOffsets[i].LeftIndex, ball_diameter, z00);
					}
				}
				// NaN balls are dropped, so measurement indices count only valid balls and need
				// not match gap positions.
				if(!ball.IsNaN) {
					balls.Add(ball);
				}
			}

			// Radius of the ball center plus half the ball diameter, signed by internal/external;
			// center (30, 40) with diameter 6 gives 50 + 3 = 53 for +1 and 47 for -1.
			var measurements = new List<double>(balls.Select(
				(TVector3D item) => CommonMath.Hypot(item[0], item[1]) + ball_diameter / 2 * ANominals.InternalExternal.AsDouble()));
			GalreriaWorkpiece.DoStoreResults(lProfileFormNode, measurements);

			if(based_on_pitch_double) {
				// set location of pins
				lProfileFormNode.GetParentNode()
					.SetAttributeValue("diameter_of_measuring_pin", ball_diameter, false);
				// Pin coordinates are attached to the stored value nodes through their index
				// attribute, which follows the order of balls.
				for(int i = 0; i < balls.Count; i++) {
					var lBallNode = lProfileFormNode.GetNode("value[@index='" + i.ToString() + "']");
					if(lBallNode == null) continue;
					lBallNode.SetAttributeValue("x", balls[i][0], false)
								.SetAttributeValue("y", balls[i][1], false)
							.SetAttributeValue("z", balls[i][2], false);
				}
			}

			int minIndex = -1;
			int maxIndex = -1;
			if(CommonMath.MinMaxIndex(measurements, out minIndex, out maxIndex)) {
				// RMrK holds the span between the largest and smallest measurement.
				lValueNode.SetAttributeValue("value", measurements[maxIndex] - measurements[minIndex], false);
			}

			return WorkpieceResult.NoError;
		}

		/// <summary>
		/// Calculates the ball centers of the pin measurement for each pair of left and right flank pitches.
		/// </summary>
		public static List<TVector3D> BallPositionList(
				TNominals ANominals,
				IGetPitchParameter APitchLeft, IGetPitchParameter APitchRight,
				BallPosition DoCalculateBallPosition, BallPositionByProbe DoCalculateBallPositionByProbe,
				ref double ball_diameter,
				bool based_on_pitch_double,
				double z00,
				out double PlaneAngle) {

			// When pairing fails an empty list is returned and PlaneAngle stays NaN.
			var result = new List<TVector3D>();

			TAxialIndexPair[] gapOffsets;
			if(CollectAxialGapPitchOffsets(ANominals, APitchLeft, APitchRight, out gapOffsets, out PlaneAngle) != null) {
				return result;
			}

			var n = gapOffsets.Length;
			// use_z00 is true when no reference height was given; it is cached because z00 is
			// overwritten with each pair's mean height.
			bool use_z00 = z00.IsNaN();

			for(int i = 0; i < n; i++)
			{
				TVector3D v;
				if(based_on_pitch_double) {
					v = DoCalculateBallPositionByProbe(gapOffsets[i].RightIndex, gapOffsets[i].LeftIndex, out ball_diameter);
				}
				else {
					if(use_z00) z00 = gapOffsets[i].MeanHeight;

					v = DoCalculateBallPosition(gapOffsets[i].RightIndex, gapOffsets[i].LeftIndex, ball_diameter, z00);
					// With a fixed reference height the ball is computed there, but its Z is
					// replaced by the pair's mean height.
					if(!use_z00) v.Z = gapOffsets[i].MeanHeight;
				}
				// Every gap entry adds a vector, including placeholders and NaN results, so the
				// list stays aligned with the gap entries.
				result.Add(v);
			}

			return result;
		}

		/// <summary>
		/// Computes base tangent lengths across no_of_teeth teeth and stores each under Wk and
		/// their span under Rw; the point object's IPitchPair_SingleBaseTangentLength
		/// implementation calculates each length.
		/// </summary>
		public static WorkpieceResult DoCalculateBaseTangentLength(
			MSXML2.IXMLDOMNode ATaskNode,
			TCommonRootPair APointObject,
			TNominals ANominals, IGetPitchParameter APitchLeft, IGetPitchParameter APitchRight) {
			// XML result structure ---------------------------------
			var lVariationNode = (MSXML2.IXMLDOMElement)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Rw"));
			var lProfileFormNode = (MSXML2.IXMLDOMElement)DOMDatastore.CreateResultFeatureNode(ATaskNode, APointObject.ResultsNode, DOMDatastore.GetFeatureNode(ATaskNode, "Wk")).AddElement("values");

			if(lVariationNode == null && lProfileFormNode == null) {
				return WorkpieceResult.NoError;
			}

			double Zz = ANominals.Zz;
			var internExtern = ANominals.InternalExternal.AsDouble();
			var base_diameter = ANominals.ReferenceRadius;
			int no_of_teeth = ATaskNode.GetOption("no_of_teeth", -1);
			int ref_tooth = ATaskNode.GetOption(@"ref_tooth", 0);
			var force = ATaskNode.GetOption("force", "");
			bool allow_virtual_contact = ATaskNode.GetOption("allow_virtual_contact_points", false);

			// The micrometer_based option is rejected for axial pitch pairs.
			if(ATaskNode.GetOptionNode("micrometer_based") != null) {
				return DOMDatastore.SetErrorInfo(
					APointObject.ResultsNode, APointObject,
					"invalid evaluation_option micrometer_based for axial pitch pair",
					"{ 1AA62B93-4E95-4220-B180-F556059C0660}",
					ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}

			// reference height
			double z00 = DOMDatastore.GetOption(ATaskNode, "reference_height", double.NaN);
			if(!DOMDatastore.GetOption(ATaskNode, "height_correction", true)) z00 = double.NaN;

			if(no_of_teeth < 1) {
				return DOMDatastore.SetErrorInfo(
					APointObject.ResultsNode, APointObject,
					"invalid no_of_teeth",
					"{EC7F9B91-44A4-4F9C-9B92-B0A41911A8FF}",
					ATaskNode, WorkpieceResult.InvalidEvaluationInformation);
			}

			// Both sides must have entries; afterwards n becomes the larger count so the loop
			// covers every index either side offers.
			int n = Math.Min(APitchRight.PitchParamCount(), APitchLeft.PitchParamCount());

			if(n == 0) {
				APointObject.Parent.Logger?.Error("no pitch results for "
						+ "base tangent length calculation / "
						+ "{61F0D6E4-6D6F-4E73-BB69-B3043659B05E}");
				return WorkpieceResult.EvaluationError;
			}

			n = Math.Max(APitchLeft.PitchParamCount(), APitchRight.PitchParamCount());
			var pitch_offset = ANominals.HelixDirection.AsDouble() *
					CommonMath.NormalizeAngle(APitchRight.GetPitchPlaneParameter() -
						APitchLeft.GetPitchPlaneParameter(), true) / 2 * ANominals.Zz * ANominals.Mx;
			// Gap length here is Mx times π, signed by helix direction.
			var gap_offset = -ANominals.HelixDirection.AsDouble() * ANominals.Mx * Math.PI;
			int tooth_offset = int.MaxValue;

			// Finds the index offset between matching left and right pitches; each right pitch
			// stops at its first match, but later right pitches overwrite tooth_offset, so the
			// last match decides.
			for(int rightIdx = 0, right_pitch_count = APitchRight.PitchParamCount();
					rightIdx < right_pitch_count;
					rightIdx++) {
				double height = APitchRight.GetPitchHeight(rightIdx);

				double angle = APitchRight.GetPitchAngleAtRadius(rightIdx, base_diameter, 0);
				TInterval gapAt = new TInterval(height, height + gap_offset);
				// With from_gaps the interval end is height - internExtern * gap_offset, which
				// reverses the default direction for internExtern +1 and keeps it for -1.
				if(force == "from_gaps") {
					gapAt = new TInterval(height, height - internExtern * gap_offset);
				}
				gapAt.Normalize();

				if (!angle.IsNaN()) {
					for (int leftIdx = 0; leftIdx < APitchLeft.PitchParamCount(); leftIdx++) {
						double left_height = APitchLeft.GetPitchHeight(leftIdx);

						var angleLeft = APitchLeft.GetPitchAngleAtRadius(leftIdx, base_diameter, 0);
						if(!angleLeft.IsNaN() && (left_height + pitch_offset).IsInInterval(gapAt)) {
							tooth_offset = leftIdx - rightIdx;
							break;
						}
					}
				}
			}

			// Without any matching pair no index offset can be derived.
			if(tooth_offset == int.MaxValue) return WorkpieceResult.EvaluationError;

			double angleOfTooth = 0.0;
			angleOfTooth = KernelMath2.CheckBaseTangentLengthParameters(ANominals, no_of_teeth);
			// Forced modes replace the checked angle with a negated span of half pitches; 3 teeth,
			// internExtern +1 and Zz 20 give -(4π/20) ≈ -0.628 for from_teeth and -(6π/20) ≈
			// -0.942 for from_gaps.
			if(force == "from_teeth") {
				angleOfTooth = ((2 * no_of_teeth - internExtern - 1) * Math.PI / Zz);
				angleOfTooth = -angleOfTooth;
			}
			if(force == "from_gaps") {
				angleOfTooth = ((2 * no_of_teeth + internExtern - 1) * Math.PI / Zz);
				angleOfTooth = -angleOfTooth;
			}

			// Only point objects implementing this interface can compute a single base tangent
			// length.
			var pair = APointObject as IPitchPair_SingleBaseTangentLength;
			if(pair == null) {
				return DOMDatastore.SetErrorInfo(
					new MSXML2.IXMLDOMNode[] { lVariationNode, lProfileFormNode },
					APointObject,
					"interface not found: IPitchPair_SingleBaseTangentLength",
					"{F9B2A34C-F5DC-4BF0-8836-38C37486C834}",
					ATaskNode, WorkpieceResult.GeneralError);
			}

			var base_tangential_length = new List<double>(0);
			for(int i = 0; i < n; i++) {
				int j_offset = i;
				// A positive ref_tooth restricts evaluation to index ref_tooth - 1; zero or a
				// negative value evaluates every index.
				if(!(ref_tooth <= 0 || (i == ref_tooth - 1))) continue;
				if(force == "from_gaps" || force == "from_teeth") {
					j_offset = i + tooth_offset;
				}
				else {
					// Without forcing, the partner index also advances by no_of_teeth - 1 in the
					// angular direction; i 2, offset 1, direction +1 and 3 teeth give 5.
					j_offset = i + tooth_offset + ANominals.AngularDirection * (no_of_teeth - 1);
				}
				// Negative partner indices are skipped.
				if(j_offset < 0) continue;

				TErrorInfo err = pair.CalculateSingleBaseTangentLength(i, j_offset, no_of_teeth, angleOfTooth, z00, allow_virtual_contact,
										out double val);
				// An error is written to both result nodes and ends the loop; values collected
				// before it are still stored and the method still returns NoError.
				if(err.IsNotOK()) {
					DOMDatastore.SetErrorInfo(
						new MSXML2.IXMLDOMNode[] { lProfileFormNode, lVariationNode },
						APointObject,
						err.Message,
						err.GUID,
						ATaskNode, err.WorkpieceResult);
					break;
				}

				// Leading NaN lengths are skipped, so stored indices start at the first real
				// value.
				if(base_tangential_length.Count > 0 || !val.IsNaN()) {
					base_tangential_length.Add(val);
				}
			}

			// remove all trailing nan
			for(int i = base_tangential_length.Count - 1; i >= 0; i--) {
				// Trims only the NaN tail.
				if(!base_tangential_length[i].IsNaN()) break;
				base_tangential_length.RemoveAt(i);
			}

			GalreriaWorkpiece.DoStoreResults(lProfileFormNode, base_tangential_length);

			if(CommonMath.MinMaxIndex(base_tangential_length,
				out int minIndex, out int maxIndex)) {
				((MSXML2.IXMLDOMNode)lVariationNode).SetAttributeValue("value",
					base_tangential_length[maxIndex] - base_tangential_length[minIndex], false);
			}

			return WorkpieceResult.NoError;
		}
		#region help functions

		/// <summary>
		/// Pairs a right and a left pitch index for one gap; -1 indices and NaN mean height mark a
		/// right pitch without a matching left pitch.
		/// </summary>
		private class TAxialIndexPair {
			public TAxialIndexPair() {
				RightIndex = -1;
				LeftIndex = -1;
				MeanHeight = double.NaN;
			}
			public int RightIndex;
			public int LeftIndex;
			public double MeanHeight;
		}

		/// <summary>
		/// Pairs each right pitch with a left pitch whose shifted height lies in a gap interval of
		/// length Mx·π, returning null on success or a TErrorInfo when a side is null or empty.
		/// APlaneAngle is the left plane parameter plus half the normalized right-minus-left
		/// difference. The array spans the first to the last matched right pitch and keeps
		/// unmatched ones in between as placeholders.
		/// </summary>
		private static TErrorInfo CollectAxialGapPitchOffsets(
			TNominals ANominals,
			IGetPitchParameter APitchLeft, IGetPitchParameter APitchRight,
			out TAxialIndexPair[] AGapOffsets, out double APlaneAngle) {
			// result
			AGapOffsets = Array.Empty<TAxialIndexPair>();
			// Set before validation, so every error return leaves it NaN.
			APlaneAngle = double.NaN;
			var lResult = new List<TAxialIndexPair>(0);

			// Change indices of gaps in such way that the height of both pitches fit.
			if(APitchLeft == null || APitchRight == null) {
				return new TErrorInfo("at least one pitch missing",
					"{44F03DD8-3DE1-44A8-9B4C-9E18DFB720CB}",
					WorkpieceResult.EvaluationError);
			}
			if(Math.Min(APitchLeft.PitchParamCount(), APitchRight.PitchParamCount()) == 0) {
				return new TErrorInfo("no corresponding pitches",
							"{A74A2FF2-85B7-4A0B-96B4-248D34D68D72}",
							WorkpieceResult.EvaluationError);
			}

			var pitch_offset = ANominals.HelixDirection.AsDouble() *
				CommonMath.NormalizeAngle(APitchRight.GetPitchPlaneParameter() -
				APitchLeft.GetPitchPlaneParameter(), true) / 2 * ANominals.Zz * ANominals.Mx;

			APlaneAngle = APitchLeft.GetPitchPlaneParameter() +
									0.5 * CommonMath.NormalizeAngle(APitchRight.GetPitchPlaneParameter() -
									APitchLeft.GetPitchPlaneParameter(), true);

			var gap_offset = ANominals.HelixDirection.AsDouble() * ANominals.InternalExternal.AsDouble() * ANominals.Mx * Math.PI;

			for(int rightIdx = 0, right_pitch_count = APitchRight.PitchParamCount();
				 rightIdx < right_pitch_count;
				 rightIdx++) {
				double height = APitchRight.GetPitchHeight(rightIdx);

				// The angles only decide whether a pitch is usable; they are taken at the
				// reference radius and height 0.
				double angle = APitchRight.GetPitchAngleAtRadius(rightIdx, ANominals.ReferenceRadius, 0);
				TInterval gapAt = new TInterval(height, height + gap_offset);
				gapAt.Normalize();

				var pair = new TAxialIndexPair();

				if (!angle.IsNaN()) {
					for(int leftIdx = 0; leftIdx < APitchLeft.PitchParamCount(); leftIdx++) {
						double left_height = APitchLeft.GetPitchHeight(leftIdx);

						var angleLeft = APitchLeft.GetPitchAngleAtRadius(leftIdx, ANominals.ReferenceRadius, 0);
						// No break: the last matching left pitch wins for this right pitch.
						if(!angleLeft.IsNaN() && (left_height + pitch_offset).IsInInterval(gapAt)) {
							pair.RightIndex = rightIdx;
							pair.LeftIndex = leftIdx;
							// Midpoint of both pitch heights, so 12 and 18 give 15; callers use it
							// as the default evaluation height.
							pair.MeanHeight = 0.5 * (left_height + height);
						}
					}
				}

				// remove leading nan
				if(lResult.Count > 0 || !pair.MeanHeight.IsNaN()) {
					lResult.Add(pair);
				}
			}

			// remove all trailing nan
			for(int i = lResult.Count - 1; i >= 0; i--) {
				if(!lResult[i].MeanHeight.IsNaN()) break;
				lResult.RemoveAt(i);
			}

			AGapOffsets = lResult.ToArray();

			// Null signals success to callers.
			return null;
		}

		#endregion help functions
	}
}
