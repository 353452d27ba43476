/*
 * Exposes a read-only, index-addressed collection of sections with its length.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ISections
  {
    int Length { get; }

    ISection this[int AIndex] { get; }
  }
}
