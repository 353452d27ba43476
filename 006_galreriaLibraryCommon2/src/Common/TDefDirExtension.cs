using System;
using MSXML2;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
    /// Tooling for the definition direction enumeration.
    /// </summary>
    static public class TDefDirExtension
    {
		/// <summary>
		/// Convert enumeration value into a double.
		/// </summary>
		/// <param name="ADefDir">Enumeration value.</param>
		/// <returns>Double value.</returns>
		static public double AsDouble(this TDefinitionDirection ADefDir)
        {
            if ((ADefDir == TDefinitionDirection.Clockwise) || (ADefDir == TDefinitionDirection.CounterClockwise))
            {
                // Returns the member's underlying number, so renumbering the enum changes the
                // result. Any member other than the two listed throws.
                return (double)ADefDir;
            }
            throw new Exception("invalid convertion {B966FBB2-6F99-4460-8923-A98EA95F1FD4}" + ADefDir.ToString());
        }

		/// <summary>
		/// Convert enumeration value into an integer.
		/// </summary>
		/// <param name="ADefDir">Enumeration value.</param>
		/// <returns>Integer value.</returns>
		static public int AsInteger(this TDefinitionDirection ADefDir)
        {
            if ((ADefDir == TDefinitionDirection.Clockwise) || (ADefDir == TDefinitionDirection.CounterClockwise))
            {
                // Same rule as AsDouble, so the two forms always carry the same number.
                return (int)ADefDir;
            }
            throw new Exception("invalid convertion {B5E5ECF1-EFBB-479F-8656-9F0597FF00AB}" + ADefDir.ToString());
        }
    }
}
