/*
 * Translates documentation field keys between their lowercase string form and the
 * DocumentationItems enum through two extension methods whose switches mirror each other.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public static class DocumentationItem
  {
    /// <summary>
    /// Matching is exact and case-sensitive, so "Company" or null falls to Individual, as does
    /// every unrecognised key, and callers cannot tell an unknown key from an explicit Individual
    /// entry.
    /// </summary>
    public static DocumentationItems ConvertToDocumentationItem(this string AValue)
    {
      switch (AValue)
      {
        case "designation":
          return DocumentationItems.Designation;
        case "company":
          return DocumentationItems.Company;
        case "department":
          return DocumentationItems.Department;
        case "part_no":
          return DocumentationItems.PartNumber;
        case "serial_no":
          return DocumentationItems.SerialNumber;
        case "user":
          return DocumentationItems.User;
        case "comment":
          return DocumentationItems.Comment;
        default:
          return DocumentationItems.Individual;
      }
    }

    public static string ConvertToString(this DocumentationItems AValue)
    {
      switch (AValue)
      {
        case DocumentationItems.Designation:
          return "designation";
        case DocumentationItems.Company:
          return "company";
        case DocumentationItems.Department:
          return "department";
        case DocumentationItems.PartNumber:
          return "part_no";
        case DocumentationItems.SerialNumber:
          return "serial_no";
        case DocumentationItems.User:
          return "user";
        case DocumentationItems.Comment:
          return "comment";
        // Individual and any other unlisted value give an empty string, so Individual does not
        // survive a round trip through both methods.
        default:
          return string.Empty;
      }
    }


  }
}
