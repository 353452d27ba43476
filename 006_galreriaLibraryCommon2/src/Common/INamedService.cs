/*
 * Extends the service contract with a read-only name that identifies the service.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface INamedService : IService
  {
    string Name { get; }
  }
}
