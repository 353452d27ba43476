/*
 * Lists result codes for language-context operations: OK, Failed, invalid format or culture,
 * missing directory or file, and Skipped.
 */
using System.Resources;
using System.Xml.Schema;
using System.Xml.XPath;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public enum LanguageContextResults
  {
    OK,
    Failed,
    InvalidFormat,
    InvalidCulture,
    DirectoryNotFound,
    FileNotFound,
    Skipped
  }
}
