/*
 * A three-component decimal value with a NaN state, plus XML storage for it. Each component has a
 * set flag, and a NaN value stays NaN until all three components have been assigned. Arithmetic
 * carries NaN over from either operand. Store writes x0, x1 and, if needed, x2 children, and
 * LoadRegression reads them back, so a zero C2 round-trips through its absence.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{

[ DebuggerDisplay( "TRegression3D( {C0}, {C1}, {C2} )" ) ]
public struct TRegression3D
{
  /// <summary>
  /// Both are all-zero, and NaN has its set flags cleared and IsNaN true.
  /// </summary>
  public static TRegression3D NaN { get { return new TRegression3D( true ); } }

  public static TRegression3D Zero { get { return new TRegression3D( false ); } }

  public static TRegression3D operator + ( TRegression3D c1, TRegression3D c2 )
  {
    return new TRegression3D( c1.C0 + c2.C0, c1.C1 + c2.C1, c1.C2 + c2.C2, c1.IsNaN || c2.IsNaN );
  }
  public static TRegression3D operator - ( TRegression3D c1, TRegression3D c2 )
  {
    return new TRegression3D( c1.C0 - c2.C0, c1.C1 - c2.C1, c1.C2 - c2.C2, c1.IsNaN || c2.IsNaN );
  }
  /// <summary>
  /// Scaling keeps the NaN state and gives the same result from either side.
  /// </summary>
  public static TRegression3D operator * ( decimal d, TRegression3D c1 )
  {
    return new TRegression3D( d * c1.C0, d * c1.C1, d * c1.C2, c1.IsNaN );
  }
  public static TRegression3D operator * ( TRegression3D c1, decimal d )
  {
    return new TRegression3D( d * c1.C0, d * c1.C1, d * c1.C2, c1.IsNaN );
  }

  /// <summary>
  /// If either side is NaN, both == and != return false, so a NaN value never compares equal or
  /// unequal.
  /// </summary>
  public static bool operator == ( TRegression3D a, TRegression3D b )
  {
    if( a.IsNaN || b.IsNaN )
      return false;
    return a.Equals( b );
  }
  public static bool operator != ( TRegression3D a, TRegression3D b )
  {
    if( a.IsNaN || b.IsNaN )
      return false;
    return !a.Equals( b );
  }

  public decimal C0
  {
    get => _C0;
    set
    {
      _C0 = value;
      _C0set = true;
      // Starting from NaN, setting C0 and C1 still leaves IsNaN true, and setting C2 then clears
      // it. Assignment never sets IsNaN back to true.
      if( _C0set && _C1set && _C2set )
        IsNaN = false;
    }
  }
  private decimal _C0;
  public decimal C1
  {
    get => _C1;
    set
    {
      _C1 = value;
      _C1set = true;
      if( _C0set && _C1set && _C2set )
        IsNaN = false;
    }
  }
  private decimal _C1;
  public decimal C2
  {
    get => _C2;
    set
    {
      _C2 = value;
      _C2set = true;
      if( _C0set && _C1set && _C2set )
        IsNaN = false;
    }
  }
  public bool IsNaN { get; private set; }
  private decimal _C2;

  /// <summary>
  /// Index 0 to 2 maps to C0 to C2. Setting through the indexer updates the set flags as the
  /// properties do.
  /// </summary>
  public decimal this[int AIndex]
  {
    get
    {
      switch( AIndex )
      {
        case 0:
        return C0;
        case 1:
        return C1;
        case 2:
        return C2;
        default:
        throw new IndexOutOfRangeException("{7C27F8BC-2373-407D-898A-F31A59484AD9}");
      }
    }
    set
    {
      switch( AIndex )
      {
        case 0:
        C0 = value;
        break;
        case 1:
        C1 = value;
        break;
        case 2:
        C2 = value;
        break;
        default:
        throw new IndexOutOfRangeException("{8C9A7FB4-6748-41AF-B8FE-FD9569B4989C}");
      }
    }
  }

  /// <summary>
  /// Neither zero test looks at IsNaN, so TRegression3D.NaN also counts as zero.
  /// </summary>
  public bool IsZero => C0 == 0.0M && C1 == 0.0M && C2 == 0.0M;

  public bool IsNearlyZero => Math.Abs( C0 ) < 1.0e-013M && Math.Abs( C1 ) < 1.0e-013M && Math.Abs( C2 ) < 1.0e-013M;

  public bool IsTridimensional
  {
    // True only when the value is not NaN and C2 is at least 1e-13 in magnitude.
    get { return !IsNaN && !( Math.Abs( C2 ) < 1.0e-013M ); }
  }

  private bool _C0set;
  private bool _C1set;
  private bool _C2set;

  public decimal Norm => CommonMath.Sqrt( C0 * C0 + C1 * C1 + C2 * C2, decimal.Zero );

  /// <summary>
  /// Set flags mirror AIsNaN, so a value built as NaN needs all three components set before it
  /// stops being NaN.
  /// </summary>
  internal TRegression3D( decimal AValue1, decimal AValue2, decimal AValue3, bool AIsNaN )
  {
    _C2set = _C1set = _C0set = !AIsNaN;
    _C0 = AValue1;
    _C1 = AValue2;
    _C2 = AValue3;
    IsNaN = AIsNaN;
  }

  private TRegression3D( bool AIsNaN = false )
      : this( decimal.Zero, decimal.Zero, decimal.Zero, AIsNaN ) { }

  public TRegression3D( decimal AValue )
      : this( AValue, AValue, AValue, false ) { }

  public TRegression3D( decimal AValue1, decimal AValue2, decimal AValue3 )
      : this( AValue1, AValue2, AValue3, false ) { }

  public TRegression3D( TVector3D AVector )
  {
    // Non-finite components are left unset and hold decimal.MinValue. IsNaN is copied from the
    // vector rather than derived from these flags.
    if( AVector.X.IsDoubleFinite() )
    {
      _C0set = true;
      _C0 = (decimal) AVector.X;
    }
    else
    {
      _C0set = false;
      _C0 = decimal.MinValue;
    }
    if( AVector.Y.IsDoubleFinite() )
    {
      _C1set = true;
      _C1 = (decimal) AVector.Y;
    }
    else
    {
      _C1set = false;
      _C1 = decimal.MinValue;
    }
    if( AVector.Z.IsDoubleFinite() )
    {
      _C2set = true;
      _C2 = (decimal) AVector.Z;
    }
    else
    {
      _C2set = false;
      _C2 = decimal.MinValue;
    }
    IsNaN = AVector.IsNaN;
  }

  public override bool Equals( object AObject )
  {
    if( AObject == null || !GetType().Equals( AObject.GetType() ) )
      return false;
    if( AObject is TRegression3D )
    {
      TRegression3D v = (TRegression3D) AObject;
      // Unlike IsEqualTo, NaN on either side makes the values unequal.
      return !IsNaN && !v.IsNaN && v.C0 == C0 && v.C1 == C1 && v.C2 == C2;
    }
    return false;
  }

  public override int GetHashCode()
  {
    // FNV-1a over the bytes of the hash codes of IsNaN and of each component, in that order.
    var hash = 2166136261;
    const uint fnvPrime = 16777619;

    foreach( byte b in BitConverter.GetBytes( IsNaN.GetHashCode() ) )
      hash = ( hash ^ b ) * fnvPrime;
    foreach( byte b in BitConverter.GetBytes( C0.GetHashCode() ) )
      hash = ( hash ^ b ) * fnvPrime;
    foreach( byte b in BitConverter.GetBytes( C1.GetHashCode() ) )
      hash = ( hash ^ b ) * fnvPrime;
    foreach( byte b in BitConverter.GetBytes( C2.GetHashCode() ) )
      hash = ( hash ^ b ) * fnvPrime;

    return (int) hash;
  }

  public bool IsEqualTo( TRegression3D APoint )
  {
    // Ignores IsNaN, so two NaN values with equal components count as equal.
    if( C0 == APoint.C0 && C1 == APoint.C1 && C2 == APoint.C2 )
      return true;
    return Math.Abs( C0 - APoint.C0 ) < 1.0e-028M && Math.Abs( C1 - APoint.C1 ) < 1.0e-028M && Math.Abs( C2 - APoint.C2 ) < 1.0e-028M;
  }

  public decimal[] ToArray()
  {
    return new[] { C0, C1, C2 };
  }
}

public static class TRegression3DExtensions
{
  public static bool Store( this TRegression3D ARegression, XmlNode ARootNode )
  {
    if( ARegression.IsNaN )
      return false;
    // Up to 15 fractional digits are written in invariant culture, so finer digits are lost:
    // 0.1234567890123456789 is stored as 0.123456789012346. NaN values write nothing and return
    // false.
    ARootNode.AddElement( "x0", null ).SetValue( ARegression.C0.ToString( "0.###############", System.Globalization.CultureInfo.InvariantCulture ) );
    ARootNode.AddElement( "x1", null ).SetValue( ARegression.C1.ToString( "0.###############", System.Globalization.CultureInfo.InvariantCulture ) );
    // A zero C2 is omitted, and LoadRegression restores it as 0.
    if( ARegression.C2 != 0.0M )
      ARootNode.AddElement( "x2", null ).SetValue( ARegression.C2.ToString( "0.###############", System.Globalization.CultureInfo.InvariantCulture ) );
    return true;
  }

  public static TRegression3D LoadRegression( this XmlNode ARootNode )
  {
    bool flag = true;
    var res = new decimal[3];
    for( int index = 0; index < 3; ++index )
    {
      // Float style accepts exponents such as 1e-3. An unreadable x0 or x1 leaves 0 in place and
      // makes the result NaN, while an unreadable x2 only defaults to 0.
      if( decimal.TryParse( ARootNode.GetValue( "x" + index, null ), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result ) )
        res[index] = result;
      else if( index == 2 )
        res[index] = 0.0M;
      else
        flag = false;
    }
    return new TRegression3D( res[0], res[1], res[2], !flag );
  }

  /// <summary>
  /// Writes the same format as the XmlNode overload, for MSXML nodes.
  /// </summary>
  public static bool Store( this TRegression3D ARegression, MSXML2.IXMLDOMNode ARootNode )
  {
    if( ARegression.IsNaN )
      return false;
    ARootNode.AddElement( "x0", null ).SetValue( ARegression.C0.ToString( "0.###############", System.Globalization.CultureInfo.InvariantCulture ) );
    ARootNode.AddElement( "x1", null ).SetValue( ARegression.C1.ToString( "0.###############", System.Globalization.CultureInfo.InvariantCulture ) );
    if( ARegression.C2 != 0.0M )
      ARootNode.AddElement( "x2", null ).SetValue( ARegression.C2.ToString( "0.###############", System.Globalization.CultureInfo.InvariantCulture ) );
    return true;
  }

  /// <summary>
  /// Reads the MSXML form with the same rules; only the default passed to GetValue differs.
  /// </summary>
  public static TRegression3D LoadRegression( this MSXML2.IXMLDOMNode ARootNode )
  {
    bool flag = true;
    var res = new decimal[3];
    for( int index = 0; index < 3; ++index )
    {
      if( decimal.TryParse( ARootNode.GetValue( "x" + index, "" ), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var result ) )
        res[index] = result;
      else if( index == 2 )
        res[index] = 0.0M;
      else
        flag = false;
    }
    return new TRegression3D( res[0], res[1], res[2], !flag );
  }

}

}
