using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the rotor flank direction enumeration.
	/// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    static public class RotorFlankDirectionExtension
	{
		/// <summary>
		/// String variant for right rotor.
		/// </summary>
		public const string Right = "right";

		/// <summary>
		/// String variant for left rotor.
		/// </summary>
		public const string Left = "left";

		/// <summary>
		/// String variant for no rotor.
		/// </summary>
		public const string Default = "default";

		/// <summary>
		/// Convert physical flank side into an enumeration value.
		/// </summary>
		/// <param name="AFlankDirection">Physical flank side.</param>
		/// <returns>Enumeration value.</returns>
		static public TRotorFlankDirection ToRotorFlankDirection(this TFlankDirection AFlankDirection)
		{
			// Only Right and Left have a counterpart. No flank side maps to Default, and any other
			// value throws.
			switch (AFlankDirection)
			{
			case TFlankDirection.Right:
				return TRotorFlankDirection.Right;

			case TFlankDirection.Left:
				return TRotorFlankDirection.Left;
		}
			throw new IndexOutOfRangeException("{507875EC-03F9-4A05-AEB1-4B3B56013ED3} " + AFlankDirection.ToString());
		}

		/// <summary>
		/// Convert enumeration value into a double.
		/// </summary>
		/// <param name="AFlankDirection">Enumeration value.</param>
		/// <returns>Numeric value.</returns>
		static public double AsDouble(this TRotorFlankDirection AFlankDirection)
		{
			// Right gives -1, Left +1 and Default 0. Multiplying a value by the Default result
			// therefore zeroes it.
			switch (AFlankDirection)
			{
			case TRotorFlankDirection.Right:
				return -1.0;

			case TRotorFlankDirection.Left:
				return +1.0;

			case TRotorFlankDirection.Default:
				return  0.0;
			}
			throw new IndexOutOfRangeException("{00E99834-E6FB-4487-8004-2CED0E3FEE77} " + AFlankDirection.ToString());
		}

		/// <summary>
		/// Convert to another enumeration value mirrored left against right.
		/// </summary>
		/// <param name="AFlankDirection">Enumeration value.</param>
		/// <returns>Mirrored enumeration value.</returns>
		static public TRotorFlankDirection AsOpposite(this TRotorFlankDirection AFlankDirection)
		{
			// Consistent with AsDouble, so that AsOpposite().AsDouble() equals the negated
			// AsDouble() for all three members. Default maps to itself because its value is 0.
			switch (AFlankDirection)
			{
			case TRotorFlankDirection.Right:
				return TRotorFlankDirection.Left;

			case TRotorFlankDirection.Left:
				return TRotorFlankDirection.Right;
				
			case TRotorFlankDirection.Default:
				return TRotorFlankDirection.Default;
			}
			throw new IndexOutOfRangeException("{00E99834-E6FB-4487-8004-2CED0E3FEE77} " + AFlankDirection.ToString());
		}

		/// <summary>
		/// String variant.
		/// </summary>
		/// <param name="AFlankDirection">Enumeration value.</param>
		/// <returns>String value.</returns>
		static public string ConvertToString(this TRotorFlankDirection AFlankDirection)
		{
			// The strings must stay equal to the constants used by TryConvertToFlankDirection, so
			// values round-trip.
			switch (AFlankDirection)
			{
				case TRotorFlankDirection.Left:
					return Left;

				case TRotorFlankDirection.Right:
					return Right;

				case TRotorFlankDirection.Default:
					return Default;
			}
			throw new IndexOutOfRangeException("{9EBF5360-2DC0-4BF5-ADE8-EBCA12D1473D} " + AFlankDirection.ToString());
		}

		/// <summary>
		/// Construct an enumeration value from a string value.
		/// </summary>
		/// <param name="AString">String value.</param>
		/// <param name="ADefault">Default enumeration value.</param>
		/// <param name="AFallback">Error handler for unhandled values.</param>
		/// <returns>Enumeration value.</returns>
		static public TRotorFlankDirection TryConvertToFlankDirection(this string AString, TRotorFlankDirection ADefault, Action<string> AFallback = null)
		{
			// "default" is a real variant and maps to Default. It is unrelated to ADefault, which
			// is returned only for unmatched strings.
			switch (AString)
			{
			case Left:
				return TRotorFlankDirection.Left;

			case Right:
				return TRotorFlankDirection.Right;

			case Default:
				return TRotorFlankDirection.Default;
			}
			// The handler is only notified. Null and unknown strings both end here and return
			// ADefault.
			if (AFallback != null)
				AFallback(AString);
			return ADefault;
		}
	}
}
