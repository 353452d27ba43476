using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the GaugeFit enumeration.
	/// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    static public class GaugeFitExtension
	{
		/// <summary>
		/// String variant for inner circle fit.
		/// </summary>
		public const string CInscribed = "inscribe";

		/// <summary>
		/// String variant for outer circle fit.
		/// </summary>
		public const string CCircumscribed = "circumscribe";

		/// <summary>
		/// String variant for minimum ring fit.
		/// </summary>
		public const string CConditionMinimumZone = "minimum_zone";

		/// <summary>
		/// String variant for gaussian fit.
		/// </summary>
		public const string CConditionGauss = "gauss";

		/// <summary>
		/// String variant for L1 norm fit.
		/// </summary>
		public const string CConditionL1 = "L1";

		/// <summary>
		/// Convert enumeration into a string.
		/// </summary>
		/// <param name="AGaugeFit">Enumeration value.</param>
		/// <returns>String value.</returns>
		static public string ConvertToString(this TGaugeFit AGaugeFit)
		{
			// Any value outside the five listed members throws, with the value's name as the
			// message.
			switch (AGaugeFit)
			{
				case TGaugeFit.Circumscribed:
					return CCircumscribed;

				case TGaugeFit.Inscribed:
					return CInscribed;

				case TGaugeFit.ConditionGauss:
					return CConditionGauss;

				case TGaugeFit.ConditionL1:
					return CConditionL1;

				case TGaugeFit.ConditionMinimumZone:
					return CConditionMinimumZone;
			}
			throw new IndexOutOfRangeException(AGaugeFit.ToString());
		}

		/// <summary>
		/// Construct an enumeration value from a string.
		/// </summary>
		/// <param name="AString">String value.</param>
		/// <returns>Enumeration value.</returns>
		static public TGaugeFit ConvertToGaugeFit(this string AString)
		{
            // Throws on an unknown or null string instead of falling back. Use
            // TryConvertToGaugeFit when a default is wanted.
            switch (AString)
			{
				case CCircumscribed:
					return TGaugeFit.Circumscribed;

				case CInscribed:
					return TGaugeFit.Inscribed;

				case CConditionGauss:
					return TGaugeFit.ConditionGauss;

				// The match is case-sensitive, so "l1" is rejected. The gauss string here is
				// "gauss", which differs from the cylinder fit's "condition_gauss".
				case CConditionL1:
					return TGaugeFit.ConditionL1;

				case CConditionMinimumZone:
					return TGaugeFit.ConditionMinimumZone;
			}
			// Callers can tell this failure apart from others by the exception type and the fixed
			// prefix.
			throw new IndexOutOfRangeException("{21057953-4916-4DE7-8074-93F31DFBA466}" + AString);
		}

		/// <summary>
		/// Construct an enumeration value from a string.
		/// </summary>
		/// <param name="AString">String value.</param>
		/// <param name="ADefault">Default value.</param>
		/// <param name="AFallback">Error handler for unknown strings.</param>
		/// <returns>Enumeration value.</returns>
		static public TGaugeFit TryConvertToGaugeFit(this string AString, TGaugeFit ADefault, Action<string> AFallback = null)
		{
			// This repeats the table in ConvertToGaugeFit. Both must gain any new variant
			// together, or the two methods will disagree.
			switch (AString)
			{
				case CCircumscribed:
					return TGaugeFit.Circumscribed;

				case CInscribed:
					return TGaugeFit.Inscribed;

				case CConditionGauss:
					return TGaugeFit.ConditionGauss;

				case CConditionL1:
					return TGaugeFit.ConditionL1;

				case CConditionMinimumZone:
					return TGaugeFit.ConditionMinimumZone;
			}
			if (AFallback != null)
			{
				AFallback(AString);
			}
			return ADefault;
		}
	}
}
