namespace Zenlelio.DortaRa.InvoluteNX.Common
{
	/// <summary>
	/// Dist takes another IDistancedObject, so both operands must implement this interface.
	/// </summary>
	public interface IDistancedObject
	{
		//Abstand zwischen geometrischen Objekten (Kugeln, Alignement-Achsen)
		double Dist(IDistancedObject	AOtherObject);
	}
}
