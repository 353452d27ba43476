/*
 * Maps 3D vectors forward and back, and carries an ID and a validity flag.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ITransformation
  {
    int ID { get; }

    bool IsValid { get; }

    TVector3D Transform(TVector3D AOrginal);

    TVector3D InversTransform(TVector3D AOrginal);
  }
}
