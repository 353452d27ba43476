/*
 * Resolves a service of reference type T from a string identifier.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IStuffProvider
  {
    T GetService<T>(string AIdentifier) where T : class;
  }
}
