using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    /// Tooling for the relief mode enumeration.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    static public class ReliefModeExtension
	{
		/// <summary>
		/// String variant rank regression.
		/// </summary>
		public const string Regression = "regression";

		/// <summary>
		/// String variant virtual tie line.
		/// </summary>
		public const string SlopeAjar = "slope_ajar";

		/// <summary>
		/// String variant last point.
		/// </summary>
		public const string LastMeasuringpoint = "last_measuring_point";

		/// <summary>
		/// Convert an enumeration value to a string.
		/// </summary>
		/// <param name="AReliefMode">Enumeration value.</param>
		/// <returns>String value.</returns>
		static public string ConvertToString(this TReliefMode AReliefMode)
		{
			// Any value outside the three listed members throws, with the value's name after a
			// fixed prefix.
			switch (AReliefMode)
			{
				case TReliefMode.Regression:
					return Regression;

				case TReliefMode.SlopeAjar:
					return SlopeAjar;

				case TReliefMode.LastMeasuringpoint:
					return LastMeasuringpoint;
			}
			throw new IndexOutOfRangeException("{5DC98641-96E6-42D0-A8D6-8D692B18FDB3}" + AReliefMode.ToString());
		}

		/// <summary>
		/// Construct an enumeration value from a string.
		/// </summary>
		/// <param name="AString">String value.</param>
		/// <returns>Enumeration value.</returns>
		static public TReliefMode ConvertToReliefMode(this string AString)
		{
			// Unknown or null strings throw here. TryConvertToReliefMode returns a default
			// instead.
			switch (AString)
			{
				case Regression:
					return TReliefMode.Regression;

				case SlopeAjar:
					return TReliefMode.SlopeAjar;

				case LastMeasuringpoint:
					return TReliefMode.LastMeasuringpoint;
			}
			throw new IndexOutOfRangeException("{EDA783B5-7C14-4E7F-B136-17FECE0263D0}" + AString);
		}

		/// <summary>
		/// Construct an enumeration value from a string.
		/// </summary>
		/// <param name="AString">String value.</param>
		/// <param name="ADefault">Default enumeration value.</param>
		/// <param name="AFallback">Error handler for mysterious string values.</param>
		/// <returns>Enumeration value.</returns>
		static public TReliefMode TryConvertToReliefMode(this string AString, TReliefMode ADefault, Action<string> AFallback = null)
		{
			// Must match the table in ConvertToReliefMode, so both methods accept the same
			// strings.
			switch (AString)
			{
				case Regression:
					return TReliefMode.Regression;

				case SlopeAjar:
					return TReliefMode.SlopeAjar;

				case LastMeasuringpoint:
					return TReliefMode.LastMeasuringpoint;
			}
			// The handler is only notified. ADefault is returned regardless.
			if (AFallback != null)
				AFallback(AString);
			return ADefault;
		}
	}
}
