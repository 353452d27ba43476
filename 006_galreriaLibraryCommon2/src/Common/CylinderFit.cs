using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the cylinder fit enumeration.
	/// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    static public class CylinderFitExtension
	{
		/// <summary>
		/// String variant for outer position fit.
		/// </summary>
		public const string CCircumscribed = "circumscribe";

		/// <summary>
		/// String variant for inner position fit.
		/// </summary>
		public const string CInscribed = "inscribe";

		/// <summary>
		/// String variant for gauss multiplication fit.
		/// </summary>
		public const string CConditionGauss = "condition_gauss";

		/// <summary>
		/// String variant for distance position fit.
		/// </summary>
		public const string CDistanceToAxis = "distance_to_axis";

		/// <summary>
		/// Convert enumeration value into a string.
		/// </summary>
		/// <param name="ACylinderFit">Enumeration value.</param>
		/// <returns>String value.</returns>
		static public string ConvertToString(this TCylinderFit ACylinderFit)
		{
			// Each defined member maps to one string constant. Any other value, such as an integer
			// cast to the enum, falls through to the exception, which carries that value's name.
			switch (ACylinderFit)
			{
				case TCylinderFit.Circumscribed:
					return CCircumscribed;

				case TCylinderFit.Inscribed:
					return CInscribed;

				case TCylinderFit.ConditionGauss:
					return CConditionGauss;

				case TCylinderFit.DistanceToAxis:
					return CDistanceToAxis;
			}
			throw new IndexOutOfRangeException(ACylinderFit.ToString());
		}

		/// <summary>
		/// Construct an enumeration value from a string.
		/// </summary>
		/// <param name="AString">String variant.</param>
		/// <param name="ADefault">Default enumeration value.</param>
		/// <param name="AFallback">Error handler for unknown string variants.</param>
		/// <returns>Enumeration variant.</returns>
		static public TCylinderFit TryConvertToCylinderFit(this string AString, TCylinderFit ADefault, Action<string> AFallback = null)
		{
			// Matching is exact and case-sensitive. A null string matches no case and goes on to
			// the fallback.
			switch (AString)
			{
				case CCircumscribed:
					return TCylinderFit.Circumscribed;

				case CInscribed:
					return TCylinderFit.Inscribed;

				case CConditionGauss:
					return TCylinderFit.ConditionGauss;

				case CDistanceToAxis:
					return TCylinderFit.DistanceToAxis;
			}
			// The handler is only notified. The default is returned whether or not a handler was
			// given.
			if (AFallback != null)
				AFallback(AString);
			return ADefault;
		}
	}
}
