/*
 * Declares a service that is refreshed from an IStuffProvider, returning an object, and that also
 * has an Update call.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface IService
  {
    object Refresh(IStuffProvider AService);
    void Update();
  }
}
