/*
 * An interval whose two ends each carry a name. Each name stays with its value, and names are
 * carried over when the interval grows.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{

  public class NamedInterval : TInterval
  {
    public string StartName { get; set; }

    public string EndName { get; set; }

    public NamedInterval( string AStartName, double AStart, string AEndName, double AEnd )
        : base( AStart, AEnd )
    {
      Normalize();
      // Names follow their values: ("a", 5, "b", 2) gives StartName "b" and EndName "a".
      if( AStart > AEnd )
      {
        StartName = AEndName;
        EndName = AStartName;
      }
      else
      {
        StartName = AStartName;
        EndName = AEndName;
      }
    }

    public NamedInterval()
        : this( string.Empty, double.NaN, string.Empty, double.NaN ) { }
    public NamedInterval( string AStartName, string AEndName, TInterval AInterval )
        : this( AStartName, AInterval.Start, AEndName, AInterval.End ) { }

    public void Expand( NamedInterval AInterval, bool ATakeNamesIfEmpty = false )
    {
      if( AInterval.IsNaN )
        return;
      // Names are compared against the bounds before base.Expand moves them. A NaN argument
      // changes nothing.
      if( AInterval.Start < Start || ATakeNamesIfEmpty && string.IsNullOrEmpty( StartName ) )
        StartName = AInterval.StartName;
      if( AInterval.End > End || ATakeNamesIfEmpty && string.IsNullOrEmpty( EndName ) )
        EndName = AInterval.EndName;
      base.Expand( AInterval );
    }

  }

}
