using System;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooling for enumeration.
	/// </summary>
	static public class RotordefinitionPlaneExtension
    {
		/// <summary>
		/// Convert to another enumertion type.
		/// </summary>
		/// <param name="ADefDir">Enumeration value.</param>
		/// <returns>Converted enumeration value.</returns>
		static public TDeviationDirection Convert2DeviationDirection(this RotordefinitionPlane ADefDir)
        {
            // Maps each member to the member of the same name.
            switch (ADefDir)
            {
                case RotordefinitionPlane.Transverse:
                    return TDeviationDirection.Transverse;
                case RotordefinitionPlane.Axial:
                    return TDeviationDirection.Axial;
                case RotordefinitionPlane.Normal:
                    return TDeviationDirection.Normal;
                default:
					// Any other value throws a plain Exception, not the IndexOutOfRangeException
					// used by the sibling converters. A handler catching only that type will miss
					// it.
					throw new Exception("Convert RotordefinitionPlane failed {B182ED61-858E-4925-BEF6-759C7D1CFE39}");
            }
        }
    }
}
