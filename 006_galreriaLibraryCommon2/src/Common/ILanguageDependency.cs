/*
 * Lets an object refresh its displayed text from a supplied language context.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ILanguageDependency
  {
    void RefreshText(ILanguageContext ALanguageContext);
  }
}
