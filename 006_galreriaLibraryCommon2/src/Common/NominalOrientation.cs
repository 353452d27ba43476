using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the nominal orientation enumeration.
	/// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    static public class NominalOrientationExtension
	{
		/// <summary>
		/// Convert the enumeration to a double.
		/// </summary>
		/// <param name="ANominalOrientation">Enumeration value.</param>
		/// <returns>Numeric value.</returns>
		static public double AsDouble(this TNominalOrientation ANominalOrientation)
		{
			// The result can be used as a sign factor. For example, 2.5 times the value for
			// ReferenceBased gives -2.5.
			switch(ANominalOrientation)
			{
			case TNominalOrientation.ReferenceBased:
				return -1.0;

			case TNominalOrientation.Traditional:
				return +1.0;
			}
			throw new IndexOutOfRangeException("{D62727D8-1592-46A3-967B-81E12D811A09}" + ANominalOrientation.ToString());
		}

		/// <summary>
		/// Convert the enumeration to an integer.
		/// </summary>
		/// <param name="ANominalOrientation">Enumeration value.</param>
		/// <returns>Numeric value.</returns>
		static public int AsInteger(this TNominalOrientation ANominalOrientation)
		{
			// Must return the same signs as AsDouble, so that both forms of one orientation agree.
			switch(ANominalOrientation)
			{
			case TNominalOrientation.ReferenceBased:
				return -1;

			case TNominalOrientation.Traditional:
				return +1;
			}
			throw new IndexOutOfRangeException("{49F21232-45AF-4B42-9FA8-DFEC4F874168}" + ANominalOrientation.ToString());
		}

		/// <summary>
		/// String value of the enumeration.
		/// </summary>
		/// <param name="ANominalOrientation">Enumeration value.</param>
		/// <returns>String value.</returns>
		static public string ConvertToString(this TNominalOrientation ANominalOrientation)
		{
			// These strings must match the cases in TryConvertToNominalOrientation, or a written
			// value will not read back.
			switch(ANominalOrientation)
			{
			case TNominalOrientation.ReferenceBased:
				return "reference_based";

			case TNominalOrientation.Traditional:
				return "traditional";
			}
			throw new IndexOutOfRangeException("{1356EE01-7758-4F69-8FB8-351C10C2B2A8}" + ANominalOrientation.ToString());
		}

		/// <summary>
		/// Construct an enumeration value from a string.
		/// </summary>
		/// <param name="AString">String spec.</param>
		/// <param name="ADefault">Default enumeration.</param>
		/// <param name="AFallback">Errorhandler for unknown values.</param>
		/// <returns>Enumeration value.</returns>
		static public TNominalOrientation TryConvertToNominalOrientation(this string AString, TNominalOrientation ADefault, Action<string> AFallback = null)
		{
			switch(AString)
			{
			case "reference_based":
				return TNominalOrientation.ReferenceBased;

			case "traditional":
				return TNominalOrientation.Traditional;
			}
			// The handler is only notified. ADefault is returned in every unmatched case,
			// including null.
			if (AFallback != null)
			{
				AFallback(AString);
			}
			return ADefault;
		}
	}
}
