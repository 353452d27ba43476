/*
 * Names channel kinds, with Undefined as the default value 0.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum TChannelType
  {
    Undefined,
    NominalData,
    MeasuringData,
    Results,
    Export,
    Simulation,
    Quality
  }
}
