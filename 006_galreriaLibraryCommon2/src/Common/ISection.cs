/*
 * Describes a section only by its read-only SectionType string.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public interface ISection
  {
    string SectionType { get; }
  }
}
