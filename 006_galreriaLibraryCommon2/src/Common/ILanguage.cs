/*
 * Exposes the currently active language context through a read-only property.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ILanguage
  {
    ILanguageContext CurrentContext { get; }
  }
}
