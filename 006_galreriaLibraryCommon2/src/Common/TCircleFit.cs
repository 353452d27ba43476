/*
 * Chooses a circle fit method, coded 0 to 5, from DistanceToAxis to ASME.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TCircleFit : int
  {
    DistanceToAxis = 0,        
    CircumscribedCircle = 1,
    InscribedCircle = 2,     
    ConditionGauss = 3,   
    ISO = 4,
    ASME = 5
  }
}
