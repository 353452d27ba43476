using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;

namespace Zenlelio.DortaRa.InvoluteNX.Common

{
	/// <summary>
	/// Representing a measuring point on the tooth flank.
	/// </summary>
	public interface IFitPoint
	{
		/// <summary>
		/// XYZ and UVW are the working values. OriginalXYZ, TransformedXYZ and NominalXYZ below
		/// give the same point in its original, transformed and nominal states.
		/// </summary>
		TVector3D XYZ { get; }
		TVector3D UVW { get; }
		double TasterRadius { get; }
		StatusMask Status { get; }    // (TMeasurementStatus) From CallPoint CallPointStatus (Good/Bad) | (untill now) Not From CallPoint TMeasurementStatus (SubSurfaceData/ExtendetDataExists) | From Tooth Surface(SubSurfaceData/ExtendetDataExists)

		#region Orginal State

		// ToothFlankDescriptionContract is from JCda
		// Access to Original X, Y, Z ToothFlankDescriptionContract.Coordinate
		TVector3D OriginalXYZ { get; }

		#endregion

		#region Manipulated State

		/// <summary>
		/// Position after transformation, as opposed to OriginalXYZ before it.
		/// </summary>
		TVector3D TransformedXYZ { get; }

		#endregion

		#region Nominal State

		// ToothFlankLocalNominal is from JCda.
		// The XYZ-point projected onto the nominal tooth surface
		TVector3D NominalXYZ { get; }
		// The UVW-point projected onto the nominal tooth surface
		TVector3D NominalUVW { get; }

		#endregion

		#region Graph data -> IDataItems
			#region Filtered

		// Filtered normal deviation fn (to select the color or if it is an outlier)
		double FN { get; }
		// Filtered form deviation ff (to select the color or if it is an outlier)
		double F { get; }

			#endregion

			#region Unfiltered
		
		// Unfiltered normal deviation fn (for an overview of the actual fit)
		double FN_unfiltered { get; }
		// Unfiltered form deviation ff (for an overview of the actual fit)
		double F_unfiltered { get; }
 
			#endregion
		#endregion
	}
}
