using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Members 0 to 7 name standards, and 8 and 9 name the two angular conventions. invalid_sign is
	/// 10. New entries added after it keep all existing numbers unchanged.
	/// </summary>
	public enum GearLeadSlopeSign: int
	{
		///DIN 3960:03.87; Definitions of the terms and designations in geared tools and involute gear profiles 
		DIN_3960_1987_03 = 0,
		///DIN 3960:03.87 - GON 0451-2860 Ausgabe: 12.2009
		DIN_3960_1987_03_GON = 1,
		///VDI 2612-1(03.81); Determination of gear size and gear designation 
		VDI_2612_2000_05 = 2,
		///draft DIN 21772; Spur gear drives - Gear nomenclature, nominal gear data, gear inspection; March 1969; withdrawn 
		DIN_21772_2012_07 = 3,
		///DIN ISO 1328-1; Cylindrical gears - ISO system of flank tolerance classification - Part 1: Definitions and allowable values of corresponding flank deviations 
		ISO_1328_1_2013_09 = 4,
		///ANSI/AGMA 2015-1-A01; Accuracy Classification System - Tangential Measurements for Cylindrical Gears 
		ANSI_AGMA_2015_1_A01_2002_08 = 5,
		///DIN ISO 1328-1; Cylindrical gears - ISO system of flank tolerance classification - Part 1: Definitions and allowable values of corresponding flank deviations 
		DIN_ISO_1328_2018 = 6,
		///DIN 3960:12.18 - Gear nomenclature 
		VDI_2612_2018_11 = 7,
		//     Do not change sign
		//     Rule: Torque M and angular speed Omega are expressed by vectors pointing
		//     from negative side to the positive side of status axis x, y, z
		//     Top oriented angular coordinates are tool based and material oriented angular
		//     coordinates are object based which differ for the example of lead deviation F_beta
		//     in inside/outside sign definition
		top_based = 8,
		/// <summary>
		/// Per the rule above, top_based and material_oriented differ in sign for lead deviation
		/// F_beta.
		/// </summary>
		material_oriented = 9,
		invalid_sign = 10, // has been used on receiving side of native code
	}
}
