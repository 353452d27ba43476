namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the point transformation enumeration. 
	/// </summary>
	static public class PointTransformationStepsExtension
        {
		/// <summary>
		/// Test for all required flags.
		/// </summary>
		/// <param name="ACurrentFlags">Group of flags.</param>
		/// <param name="ATestFlags">Group of flags to test for.</param>
		/// <returns>Test result.</returns>
		static public bool TestFlags(this PointTransformationSteps ACurrentFlags, PointTransformationSteps ATestFlags)
		{
			// Every test bit must be present. An empty test value always passes.
			return ((ACurrentFlags & ATestFlags) == ATestFlags);
		}

		/// <summary>
		/// Test for single flag.
		/// </summary>
		/// <param name="ACurrentFlags">Group of flags.</param>
		/// <param name="ATestFlags">Flag test for.</param>
		/// <returns>Test result.</returns>
		static public bool TestOneFlag(this PointTransformationSteps ACurrentFlags, PointTransformationSteps ATestFlags)
		{
			// One shared bit is enough. An empty test value always fails.
			return ((ACurrentFlags & ATestFlags) != 0);
		}
	}
}
