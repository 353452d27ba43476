namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Tooth indices are 1-based, so a 30-tooth gear uses 1 to 30. Pitch angles are returned in
	/// radians, while parameter B for cylindrical gears is in degrees, so convert units before
	/// combining them.
	/// </summary>
	public interface IGetPitchParameter
	{
		/// <summary>
		/// The flank direction for which the pitch parameters shall be returned.
		/// </summary>
		TFlankDirection FlankDirection { get; }
		/// <summary>
		/// Returns the pitch angle in radians at a given radius and Z00 (axial referece coordinate) for a given flank direction.
		/// AToothIndex 1-based index of the tooth.
		/// ARadius radius at which the pitch angle shall be interpolated.
		/// AZ00 the current axial reference coordinate of the workpiece.
		/// </summary>
		double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00);

		/// <summary>
		/// Gets the pitch plane parameter for the flank direction.
		///		Cyl gear: 
		///		CHILDEVALUATION_PITCH_PLANE A ... ALPHA_N
		///		CHILDEVALUATION_PITCH_PLANE B ... beta in deg
		///		
		///		Bev gear: 
		///		DEF_CIRCLE_RADIUS_DEFAULT A ... AlphaCone_Top
		///		DEF_CIRCLE_RADIUS_DEFAULT B ... BetaCone_Top
		/// </summary>
		double GetPitchPlaneParameter();

		/// <summary>
		/// Returns the pitch height in length units for a selected tooth index.
		/// AToothIndex 1-based index of the tooth.
		/// </summary>
		double GetPitchHeight(int AToothIndex);

		/// <summary>
		/// Returns the number of radii parameter pairs that can be requested via GetPitchAngleAtRadius.
		/// </summary>
		int PitchParamCount();
	}
}
