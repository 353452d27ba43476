using System;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for the NominalMask enumeration
	/// </summary>
	static public class NominalMaskExtension
	{
		/// <summary>
		/// Test for existence of one bit
		/// </summary>
		/// <param name="ACurrentFlags">Group of bits</param>
		/// <param name="ATestFlags">Bit to check</param>
		/// <returns>Result of the test</returns>
		static public bool TestOneFlag(this NominalMask ACurrentFlags, NominalMask ATestFlags)
		{
			// True if any bit overlaps. For a multi-bit test value, one shared bit is enough.
			return ((ACurrentFlags & ATestFlags) != 0);
		}

		/// <summary>
		/// Write bits as characters.
		/// </summary>
		/// <param name="ACurrentFlags">Enumeration value.</param>
		/// <returns>String value.</returns>
		static public string AsString(this NominalMask ACurrentFlags)
		{
			// Letters appear in the order of these checks, and none when no listed flag is set.
			// For example, Edge together with EndPoint gives "xe".
			string lResultString = "";

			if (ACurrentFlags.TestOneFlag(NominalMask.Edge))
				lResultString += 'x';
			if (ACurrentFlags.TestOneFlag(NominalMask.Pairing))
				lResultString += 'p';
			if (ACurrentFlags.TestOneFlag(NominalMask.NoPlotSection))
				lResultString += 'i';
			if (ACurrentFlags.TestOneFlag(NominalMask.NoFitSection))
				lResultString += 'z';
			if (ACurrentFlags.TestOneFlag(NominalMask.IgnoreFitSection))
				lResultString += 'n';
			if (ACurrentFlags.TestOneFlag(NominalMask.Discontinous))
				lResultString += 'd';
			if (ACurrentFlags.TestOneFlag(NominalMask.CylindricalPoint))
				lResultString += 'c';
			if (ACurrentFlags.TestOneFlag(NominalMask.EndPoint))
				lResultString += 'e';
			if (ACurrentFlags.TestOneFlag(NominalMask.Inserted))
				lResultString += 'a';
			if (ACurrentFlags.TestOneFlag(NominalMask.Ignored))
				lResultString += 't';
			return lResultString;
		}

		/// <summary>
		/// Create an enumeration value from characters.
		/// </summary>
		/// <param name="status_string">String containing flag descriptions.</param>
		/// <returns>Enumeration value.</returns>
		static public NominalMask FromString(string status_string)
		{
			NominalMask lResult = NominalMask.None;

			// An empty string gives None. The letter 'i' sets both NoPlotSection and NoFitSection,
			// so "i" reads back through AsString as "iz". The letters d, c and t, and all other
			// characters, are ignored, so those flags never come from a string.
			for (int iLoop = 0; iLoop < status_string.Length; ++iLoop)
			{
				if (status_string[iLoop] == 'x')
					lResult |= NominalMask.Edge;
				if (status_string[iLoop] == 'p')
					lResult |= NominalMask.Pairing;
				if (status_string[iLoop] == 'i')
					lResult |= NominalMask.NoPlotSection | NominalMask.NoFitSection;
				if (status_string[iLoop] == 'z')
					lResult |= NominalMask.NoFitSection;
				if (status_string[iLoop] == 'n')
					lResult |= NominalMask.IgnoreFitSection;
				if (status_string[iLoop] == 'e')
					lResult |= NominalMask.EndPoint;
				if (status_string[iLoop] == 'a')
					lResult |= NominalMask.Inserted;
			}
			return lResult;
		}
	}
}
