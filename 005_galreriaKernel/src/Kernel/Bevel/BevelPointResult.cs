/*
 * Holds one measured bevel flank point with its grid position, nominal geometry and deviation
 * values, and converts it to and from XML point elements. Load builds a point from a measurement
 * element and marks it as a grid point when both line and column are given. Store and
 * StoreValueNode write it back, and StoreValueNode also flags tolerance violations. SetBogen fills
 * cumulative curve lengths along an ordered array. Merge fills only missing coordinates from
 * another point and combines status flags, while Copy overwrites the listed fields and the status
 * outright.
 */
using System;
using System.Globalization;
using MSXML2;

using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel {
    /// DO NOT USE Status = StatusMask.None
    /// Use Status = (StatusMask)1 instead
    /// if you want to reset the status
	public class TBevelPointResult : TPointResult {
		public TVector3D ProfileNormal;
		public TVector3D SpiralNormal;

		public TFlankDirection FlankDirection;

		public Int32 LineIndex;
		public Int32 ColumnIndex;
		public Int32 ToothIndex
		{
			get; set;
		}

		public double Alpha;
		public double R;
		public double FC;
		public double FR;

		public string Mark;

		/// <summary>
		/// Prints column before line, then Alpha, R and F in 12-wide columns with 6, 6 and 9
		/// decimals, followed by the status.
		/// </summary>
		public override string ToString() {
			return String.Format("({0},{1}), ARF:{2,12:F6};{3,12:F6};{4,12:F9} Sts:{5}",
				ColumnIndex, LineIndex, Alpha, R, F, Status);
		}


		/// <summary>
		/// Runs the base copy first, then copies the bevel-specific fields plus F and
		/// CurveLengthPos.
		/// </summary>
		public TBevelPointResult(TBevelPointResult ASource)
			: base(ASource) {
			Alpha = ASource.Alpha;
			R = ASource.R;
			F = ASource.F;
			FC = ASource.FC;
			FR = ASource.FR;
			ToothIndex = ASource.ToothIndex;
			CurveLengthPos = ASource.CurveLengthPos;
			FlankDirection = ASource.FlankDirection;
			LineIndex = ASource.LineIndex;
			ColumnIndex = ASource.ColumnIndex;

			ProfileNormal = ASource.ProfileNormal;
			SpiralNormal = ASource.SpiralNormal;
			Mark = ASource.Mark;
		}
		/// <summary>
		/// Bevel values start as NaN and grid indices as -1, so the point is not placed on the grid
		/// yet.
		/// </summary>
		public TBevelPointResult(TMeasuringPoint ASource)
			: base(ASource) {
			Alpha = Double.NaN;
			R = Double.NaN;
			F = Double.NaN;
			FC = Double.NaN;
			CurveLengthPos = Double.NaN;
			LineIndex = -1;
			ColumnIndex = -1;
		}

		public TBevelPointResult() {
			Alpha = Double.NaN;
			R = Double.NaN;
			F = Double.NaN;
			FC = Double.NaN;
			CurveLengthPos = Double.NaN;
			LineIndex = -1;
			ColumnIndex = -1;
			Status = (StatusMask)1;
		}
		/// <summary>
		/// Only coordinates that are still NaN are taken from AOriginal, so values already set here
		/// win; status flags are OR-ed in and never cleared.
		/// </summary>
		public void Merge(TBevelPointResult AOriginal) {
			if (OriginalXYZ.IsNaN) OriginalXYZ = AOriginal.OriginalXYZ;
			if (OriginalUVW.IsNaN) OriginalUVW = AOriginal.OriginalUVW;
			if (XYZ.IsNaN) XYZ = AOriginal.XYZ;
			if (CommonMath.IsNaN(TasterRadius)) TasterRadius = AOriginal.TasterRadius;
			Status |= AOriginal.Status;
		}

		/// <summary>
		/// The status is overwritten too, so flags set on this point before the call are lost; the
		/// return value is the copied status.
		/// </summary>
		public StatusMask Copy(TBevelPointResult sourcePt) {

			CurveLengthPos = sourcePt.CurveLengthPos;
			F = sourcePt.F;
			FN = sourcePt.FN;
			FC = sourcePt.FC;
			FR = sourcePt.FR;
			SpiralNormal = sourcePt.SpiralNormal;
			NominalUVW = sourcePt.NominalUVW;
			NominalXYZ = sourcePt.NominalXYZ;
			OriginalXYZ = sourcePt.OriginalXYZ;
			LineIndex = sourcePt.LineIndex;
			ColumnIndex = sourcePt.ColumnIndex;
			ProfileNormal = sourcePt.ProfileNormal;
			Status = sourcePt.Status;
			Alpha = sourcePt.Alpha;
			TasterRadius = sourcePt.TasterRadius;
			ToothIndex = sourcePt.ToothIndex;
			UVW = sourcePt.UVW;
			R = sourcePt.R;
			XYZ = sourcePt.XYZ;
			Mark = sourcePt.Mark;

			return Status;
		}

	}

	public static class TBevelPointExtension {

		public static TBevelPointResult Load(this IXMLDOMNode pointnode) {

			TVector3D P = default;
			TVector3D N = default;

			// Missing coordinate or normal attributes become NaN, while a missing probe radius
			// becomes 0.
			P[0] = pointnode.GetValue("@x", double.NaN);
			P[1] = pointnode.GetValue("@y", double.NaN);
			P[2] = pointnode.GetValue("@z", double.NaN);

			N[0] = pointnode.GetValue("@nx", double.NaN);
			N[1] = pointnode.GetValue("@ny", double.NaN);
			N[2] = pointnode.GetValue("@nz", double.NaN);

			var status = StatusMask.None;

			var taster_r = pointnode.GetValue("@r", 0.0);

			// The point starts with no status flags; only the grid flag below can be added.
			var result = new TBevelPointResult(new TMeasuringPoint(P, taster_r, status));

			// The normal read here goes to OriginalUVW, whereas Store writes NominalUVW under the
			// same attribute names.
			result.OriginalUVW = N;

			result.ColumnIndex = pointnode.GetValue("@column", -1);
			result.LineIndex = pointnode.GetValue("@line", -1);



			result.Mark = pointnode.GetAttributeValue("mark", "");

			// Both indices must be non-negative; a point with only a line or only a column is not
			// marked as a grid point.
			if (result.LineIndex >= 0 && result.ColumnIndex >= 0) {
				result.SetFlags(StatusMask.Gridpoint);
			}
			return result;
		}

		public static IXMLDOMNode Store(this TBevelPointResult AMeshPoint, IXMLDOMNode AMeshPointListNode, bool AIsNominal = false) {
			// ==============================================================
			// <point line="0" column="0" x="23.52593" y="2.23451" z="-40.23076"
			// d="12.42" h="32.52" f="-0.02354"/>
			// ==============================================================
			IXMLDOMElement result = AMeshPointListNode.AddElement("point");
			if (result == null || AMeshPoint == null) return null;

			// Writes OriginalXYZ, not XYZ, as the coordinates; normals and alpha use seven
			// decimals in invariant culture so the decimal separator does not depend on the
			// machine locale.
			result.SetAttributeValue("line", AMeshPoint.LineIndex)
				.SetAttributeValue("column", AMeshPoint.ColumnIndex)
				.SetAttributeValue("x", AMeshPoint.OriginalXYZ.X)
				.SetAttributeValue("y", AMeshPoint.OriginalXYZ.Y)
				.SetAttributeValue("z", AMeshPoint.OriginalXYZ.Z)

				.SetAttributeValue("rT", AMeshPoint.TasterRadius)
				.SetAttributeValue("nx", AMeshPoint.NominalUVW.X.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("ny", AMeshPoint.NominalUVW.Y.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("nz", AMeshPoint.NominalUVW.Z.ToString("F7", CultureInfo.InvariantCulture))

				.SetAttributeValue("alpha", AMeshPoint.Alpha.ToString("F7", CultureInfo.InvariantCulture));

			// Measured output carries d, h, the deviation F and the status; nominal output carries
			// R, FN, FR and the normal angle instead.
			if (!AIsNominal) {
				result.SetAttributeValue("d", AMeshPoint.NominalXYZ.ConicalAngle.ToString("F7", CultureInfo.InvariantCulture))
					.SetAttributeValue("h", AMeshPoint.NominalXYZ.Z.ToString("F7", CultureInfo.InvariantCulture))

					.SetAttributeValue("f", AMeshPoint.F.ToString("F7", CultureInfo.InvariantCulture))
					.SetAttributeValue("status", AMeshPoint.Status.ToString());
					

			}else
			{
				// Gives the angle in degrees between the nominal and current normal, assuming unit
				// vectors: a dot product of 1 gives 0 and a dot product of 0 gives 90, while one
				// outside -1..1 makes Math.Acos return NaN.
				double vecnormDiff = CommonMath.RadToDeg(Math.Acos(CommonMath.Dot(AMeshPoint.NominalUVW, AMeshPoint.UVW)));
				result
					.SetAttributeValue("Length", AMeshPoint.R)
					.SetAttributeValue("f", AMeshPoint.FN)
					.SetAttributeValue("fr", AMeshPoint.FR)
					.SetAttributeValue("normals_diff", vecnormDiff);						// VectorsNormalsDifference
			}


			return result;
		}

		public static IXMLDOMNode StoreValueNode(this TBevelPointResult AMeshPoint, IXMLDOMNode AMeshPointListNode, IXMLDOMNode AToleranceNode = null) {
			// ==============================================================
			// <value line="0" column="0" x="23.52593" y="2.23451" z="-40.23076"
			// d="12.42" h="32.52" f="-0.02354"/>
			// ==============================================================
			IXMLDOMElement result = AMeshPointListNode.AddElement("value");
			if (result == null || AMeshPoint == null) return null;

			// Writes the same attributes as a measured point, but the deviation F goes into the
			// element text instead of an f attribute.
			result.SetAttributeValue("line", AMeshPoint.LineIndex)
				.SetAttributeValue("column", AMeshPoint.ColumnIndex)
				.SetAttributeValue("x", AMeshPoint.OriginalXYZ.X)
				.SetAttributeValue("y", AMeshPoint.OriginalXYZ.Y)
				.SetAttributeValue("z", AMeshPoint.OriginalXYZ.Z)
				.SetAttributeValue("rT", AMeshPoint.TasterRadius)

				.SetAttributeValue("nx", AMeshPoint.NominalUVW.X.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("ny", AMeshPoint.NominalUVW.Y.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("nz", AMeshPoint.NominalUVW.Z.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("alpha", AMeshPoint.Alpha.ToString("F7", CultureInfo.InvariantCulture))

				.SetAttributeValue("d", AMeshPoint.NominalXYZ.ConicalAngle.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("h", AMeshPoint.NominalXYZ.Z.ToString("F7", CultureInfo.InvariantCulture))
				.SetValue(AMeshPoint.F.ToString("F7", CultureInfo.InvariantCulture))
				.SetAttributeValue("status", AMeshPoint.Status.ToString());



			if (AToleranceNode != null) {
				// The tolerance entry is matched by line and column, so a point without grid
				// indices (-1) matches only an entry that also uses -1.
				string msk = "point[(@line='" + AMeshPoint.LineIndex + "') and @column='" + AMeshPoint.ColumnIndex + "']";
				IXMLDOMNode ptNode = AToleranceNode.GetNode(msk);
				if (ptNode != null) {
					double upper = ptNode.GetAttributeValue("upper", double.NaN);
					double lower = ptNode.GetAttributeValue("lower", double.NaN);
					bool outOfTolerance = false;

					// A NaN bound is skipped. With upper 0.02 and F 0.03, ooT is set; an F of NaN
					// fails both comparisons and sets nothing. The attribute is only ever added,
					// never written as false.
					if (CommonMath.IsDoubleFinite(upper) && (AMeshPoint.F > upper)) {
						outOfTolerance = true;
					}
					if (CommonMath.IsDoubleFinite(lower) && (AMeshPoint.F < lower)) {
						outOfTolerance = true;
					}
					if (outOfTolerance) {
						result.SetAttributeValue("ooT", true);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Fills CurveLengthPos with the running distance between consecutive nominal points, so
		/// nominal points at x=0, 1 and 3 give 0, 1 and 3. For an empty array or any other mode it
		/// returns false and changes nothing.
		/// </summary>
		public static bool SetBogen(this TBevelPointResult[] AResults, FilterMode AMode) {

			bool result = false;
			if (AResults.Length == 0) return result;
			if (AMode == FilterMode.fmFilterContactPath) {
				AResults[0].CurveLengthPos = 0;
				for (int I = 1; I < AResults.Length; I++) {
					double diff = (AResults[I].NominalXYZ - AResults[I - 1].NominalXYZ).Norm;
					AResults[I].CurveLengthPos = AResults[I - 1].CurveLengthPos + diff;

				}
			}
			else return false;

			return true;
		}

	}
}
