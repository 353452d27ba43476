namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the licence result enumeration.
	/// </summary>
	static public class LicenceResultExtensions
	{
		/// <summary>
		/// Test licence result.
		/// </summary>
		/// <param name="ALicenceCode">Result to test.</param>
		/// <returns>Status.</returns>
		static public bool IsNotOK(this LicenceResult ALicenceCode)
		{
			// Only NoError counts as OK; every other value, including undefined ones, does not.
			return (ALicenceCode != LicenceResult.NoError);
		}
	}

	/// <summary>
	/// Tooling for the common result enumeration.
	/// </summary>
	static public class CommonResultExtensions
	{
		/// <summary>
		/// Test commom result.
		/// </summary>
		/// <param name="ACommonResult">Result to test.</param>
		/// <returns>Status.</returns>
		static public bool IsNotOK(this CommonResult ACommonResult)
		{
			// Any value other than NoError is reported as not OK.
			return (ACommonResult != CommonResult.NoError);
		}

		/// <summary>
		/// Test commom result.
		/// </summary>
		/// <param name="ACommonResult">Result to test.</param>
		/// <returns>Status.</returns>
		static public bool IsOK(this CommonResult ACommonResult)
		{
			// Exact inverse of IsNotOK.
			return (ACommonResult == CommonResult.NoError);
		}
	}
}
