/*
 * Keeps the texts of one language as an id-to-text map filled from XML files; LoadFile checks
 * file, XML and culture before touching any state, then replaces or merges the texts and raises
 * ContextChanged so dependents can refresh, while GetString and Modify read and patch single
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Language dependent texts of a module or channel, read from a language file:
  /// &lt;language culture="de-DE"&gt;&lt;text id="210100"&gt;...&lt;/text&gt;...&lt;/language&gt;
  /// </summary>
  public class TLanguageContext : ILanguageContext
  {
    private readonly Dictionary<int, string> _Texts = new Dictionary<int, string>();

    public ILoggerNX Logger { get; set; }

    public CultureInfo CultureInfo { get; private set; }

    public string Filename { get; private set; }

    public event EventHandler<TLanguageContextChangedArgs> ContextChanged;

    public TLanguageContext(CultureInfo ACultureInfo, ILoggerNX ALogger)
    {
      CultureInfo = ACultureInfo;
      Logger = ALogger;
    }

    public string GetString(int AResID, string ADefaultText = "")
    {
      // An id never loaded gives ADefaultText instead of an error.
      return _Texts.TryGetValue(AResID, out string text) ? text : ADefaultText;
    }

    /// <summary>
    /// Reads the texts of a language file; AKeepTexts keeps the texts read before, else they are replaced.
    /// </summary>
    public LanguageContextResults LoadFile(string AFilename, string AType, bool AKeepTexts)
    {
      // Each early return below leaves texts, culture and filename as they were.
      if (string.IsNullOrEmpty(AFilename))
        return LanguageContextResults.Skipped;
      if (!File.Exists(AFilename))
      {
        Logger?.Warn($"{AType} file '{AFilename}' not found");
        return LanguageContextResults.FileNotFound;
      }

      var document = new XmlDocument();
      try
      {
        document.Load(AFilename);
      }
      catch (XmlException e)
      {
        Logger?.Error($"{AType} file '{AFilename}' is invalid: {e.Message}");
        return LanguageContextResults.InvalidFormat;
      }

      CultureInfo culture = CultureInfo;
      // Without a culture attribute the current culture stays.
      string cultureName = document.DocumentElement?.GetAttribute("culture");
      if (!string.IsNullOrEmpty(cultureName))
      {
        try
        {
          culture = CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
          // An unknown culture name rejects the whole file, not just its culture.
          return LanguageContextResults.InvalidCulture;
        }
      }

      // With AKeepTexts a second file overrides only the ids it contains; the others stay from
      // earlier files.
      if (!AKeepTexts)
        _Texts.Clear();
      CultureInfo = culture;
      Filename = AFilename;
      // Only text elements directly under the root with an id attribute are read; of two with the
      // same id the later wins.
      foreach (XmlNode textNode in document.SelectNodes("/*/text[@id]"))
        Modify(textNode);
      ContextChanged?.Invoke(this, new TLanguageContextChangedArgs(this));
      return LanguageContextResults.OK;
    }

    /// <summary>
    /// Replaces the text of the id that a text node names (&lt;text id="..."&gt;new text&lt;/text&gt;).
    /// </summary>
    public void Modify(XmlNode ATextNode)
    {
      // Ids are parsed as invariant integers; "12a" or a missing id attribute skips the node
      // silently.
      if (int.TryParse(ATextNode?.Attributes?["id"]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
        _Texts[id] = ATextNode.InnerText;
    }
  }

  public class TLanguageContextChangedArgs : EventArgs
  {
    public ILanguageContext Context { get; }

    public TLanguageContextChangedArgs(ILanguageContext AContext)
    {
      Context = AContext;
    }
  }
}
