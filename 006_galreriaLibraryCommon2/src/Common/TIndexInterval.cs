namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// closed interval of indices (grid lines or columns); empty until an index is added
  /// </summary>
  public class TIndexInterval
  {
    public int Start { get; set; }
    /// <summary>
    /// Start 0 and End -1 give Length 0, so a new interval is empty.
    /// </summary>
    public int End { get; set; } = -1;

    public TIndexInterval() { }

    public TIndexInterval(int AStart, int AEnd)
    {
      Start = AStart;
      End = AEnd;
    }

    /// <summary>
    /// number of indices, negative for an interval whose end lies before its start
    /// </summary>
    public int Length => End - Start + 1;

    public int MeanIndex => (Start + End) / 2;

    public void Expand(int AIndex)
    {
      // The first index added to an empty or inverted interval sets both ends. For example,
      // Expand(5) gives 5..5, then Expand(2) gives 2..5.
      if (Length <= 0)
        Start = End = AIndex;
      else if (AIndex < Start)
        Start = AIndex;
      else if (AIndex > End)
        End = AIndex;
    }
  }

  public static class IndexIntervalExtension
  {
    /// <summary>
    /// A null interval contains no index, and neither does the empty 0..-1.
    /// </summary>
    public static bool IsInInterval(this int AIndex, TIndexInterval AInterval) => AInterval != null && AIndex >= AInterval.Start && AIndex <= AInterval.End;
  }
}
