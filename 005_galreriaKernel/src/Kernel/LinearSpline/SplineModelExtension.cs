using System;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.LinearSpline
{
	public static class SplineModelExtension
	{
		public const string Parallel_key = "parallel_key";
		public const string Serrated_spline = "serrated_spline";

		public static string ConvertToString(this TSplineModel AModel)
		{
            switch (AModel)
            {
				case TSplineModel.Parallel_key: return Parallel_key;
				case TSplineModel.Serrated_spline: return Serrated_spline;
				// Any enum member without a case here throws, so each new TSplineModel value needs
				// its own string.
				default: throw new IndexOutOfRangeException( "{CAF9F3AE-6888-4CFE-81CD-9D0E5D5BEDBA}" + AModel.ToString());
            }
		}

		/// <summary>
		/// Returns the value indicated by the string, or a default value if the string is null or contains 
		/// an non-indicated value. If a Fallback function is provided, the string is passed to it, when no
		/// indicated value is found.
		/// </summary>
		/// <param name="AString">String to be parsed for known values</param>
		/// <param name="ADefault">Default value, if none of the known values could be matched or the string was null (default serrated_spline)</param>
		/// <param name="AFallback">An additional <see cref="Action"/>, called when no match was found, while a string is passed, if provided fallback mode; otherwise default mode</param>
		public static TSplineModel TryConvertToSplineModel(this string AString, TSplineModel ADefault = TSplineModel.Serrated_spline, Action<string> AFallback = null)
		{
            // Input is lowercased first, so matching ignores case against the lowercase constants.
            switch (AString?.ToLower())
            {
				case Serrated_spline: return TSplineModel.Serrated_spline;
				case Parallel_key:
				// "parallel_key_spline" is accepted as an alias for the parallel key model.
				case "parallel_key_spline": return TSplineModel.Parallel_key;
				default:
					{
						// AFallback is called only for a non-null string that matches nothing,
						// while null returns ADefault without calling it.
						if (AString != null)
							AFallback?.Invoke(AString);
                        return ADefault;
                    }
            }
		}
	}
}
