/*
 * Reads and writes user settings in one XML file in the roaming application data folder; each call
 * reloads the file, and a write saves the whole document again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Settings of the user, kept in settings.xml in the user's configuration folder and addressed by XPath-like
  /// paths ("/configuration/userinterface/layout/.../width").
  /// </summary>
  public static class SettingsService
  {
    public static string UserConfigPath
    {
      get
      {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InvoluteNX");
        Directory.CreateDirectory(path);
        // The trailing separator lets a file name be appended directly.
        return path + Path.DirectorySeparatorChar;
      }
    }

    private static string SettingsFile => UserConfigPath + "settings.xml";

    public static T GetSetting<T>(string APath, T ADefault)
    {
      var document = new XmlDocument();
      // A missing or unparsable file gives ADefault for every path.
      if (!File.Exists(SettingsFile) || document.LoadXmlEx(File.ReadAllText(SettingsFile)) != null)
        return ADefault;
      return document.GetValue(APath, ADefault);
    }

    public static void SetSetting<T>(string APath, T AValue)
    {
      var document = new XmlDocument();
      if (File.Exists(SettingsFile))
        document.LoadXmlEx(File.ReadAllText(SettingsFile));
      XmlNode node = document;
      // Path "/a/b/c" walks a, b, c from the document node, reusing the first existing child of
      // each name and appending missing ones.
      foreach (string name in APath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        node = node.GetNode(name) ?? node.AddElement(name);
      node.SetValue(Convert.ToString(AValue, CultureInfo.InvariantCulture));
      document.SaveEx(SettingsFile);
    }
  }
}
