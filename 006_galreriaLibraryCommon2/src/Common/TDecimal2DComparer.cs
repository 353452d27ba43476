/*
 * Adapts a comparison delegate to IComparer<TDecimal2D>, so sorting and ordered collections can
 * use any supplied ordering function.
 */
using System;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class TDecimal2DComparer : IComparer<TDecimal2D>
  {
    private readonly Func<TDecimal2D, TDecimal2D, int> _Compare;

    public TDecimal2DComparer( Func<TDecimal2D, TDecimal2D, int> ACompare )
    {
      _Compare = ACompare;
    }

    public int Compare( TDecimal2D A1, TDecimal2D A2 ) => _Compare( A1, A2 );
  }
}
