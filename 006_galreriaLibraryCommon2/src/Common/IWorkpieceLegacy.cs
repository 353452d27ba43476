/*
 * Exposes an IWorkpieceNX together with Start and Finished calls.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IWorkpieceLegacy
  {
    void Start();
    void Finished();
    IWorkpieceNX WorkpieceNX { get; }
  }
}
