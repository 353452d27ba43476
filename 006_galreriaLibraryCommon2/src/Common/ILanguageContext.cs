using System;
using System.Globalization;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Provides access to localized strings.
  /// </summary>
  public interface ILanguageContext
  {
    /// <summary>
    /// The culture describing the language of strings 
    /// provided by this context
    /// </summary>
    CultureInfo CultureInfo { get; }

    /// <summary>
    /// Gets a specific string in this context
    /// </summary>
    /// <param name="AResID">the resId of the desired string.</param>
    /// <param name="ADefaultText">this string will be returned if no translation is available.</param>
    /// <returns>the string translated according to this context or ADefaultText</returns>
    string GetString(int AResID, string ADefaultText = "");

    /// <summary>
    /// Is raised when the context of this provider is changed (sometimes called culture) 
    /// </summary>
    event EventHandler<TLanguageContextChangedArgs> ContextChanged;
  }
}
