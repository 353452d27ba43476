/*
 * A stack of variable containers searched from the most recently pushed downward, so a pushed
 * container shadows same-named variables below it until it is popped. Push and Pop add and remove
 * these layers. Copy duplicates every layer in the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{

  public class TVariableList : IVariableContainer
  {
    private readonly Stack<IVariableContainer> _ContentList = new Stack<IVariableContainer>();

    public TVariableList() { }
    public TVariableList( IVariableContainer ASourceContainer )
    {
      _ContentList.Push( ASourceContainer.Copy() );
    }

    public TVariableList( IVariableContainer ASourceContainer, VariableSource ASourceOfVariable, ILoggerNX ALogger )
    {
      _ContentList.Push( ASourceContainer );
      // The source itself goes at the bottom, and its items whose Source matches are copied on
      // top. They are reversed first so that the top of the stack follows the source's own order.
      foreach( var v in ASourceContainer.Reverse() )
      {
        if( v.Source == ASourceOfVariable )
          _ContentList.Push( v.Copy() );
      }
    }

    public VariableSource Source { get; private set; }

    public TVariable GetVariable( string AName )
    {
      GalreriaMetric.GetVariableCounter++;
      // Stack enumeration runs from top to bottom, and the first container with a match wins.
      foreach( var item in _ContentList )
      {
        TVariable v = item.GetVariable( AName );
        if( v != null )
          return v;
      }
      return null;
    }

    public void CollectAllVariablesVarietiesOf( List<object> AResult, string AVariablenName )
    {
      foreach( var item in _ContentList )
        item.CollectAllVariablesVarietiesOf( AResult, AVariablenName );
    }

    public IVariableContainer Copy()
    {
      var res = new TVariableList();
      // Reversing yields the layers bottom-first, so pushing them again keeps the original layer
      // order.
      foreach( var item in _ContentList.Reverse() )
        res.Push( item.Copy() );
      return res;
    }

    public IEnumerator<IVariableContainer> GetEnumerator()
    {
      return _ContentList.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _ContentList.GetEnumerator();
    }

    public void Push( IVariableContainer AVariable )
    {
      GalreriaMetric.PushCounter++;
      _ContentList.Push( AVariable );
    }

    public bool Pop()
    {
      try
      {
        _ContentList.Pop();
        return true;
      }
      catch( InvalidOperationException ex )
      {
        // Popping an empty list raises a general Exception that carries the stack's message.
        throw new Exception( "variable list stack-underflow with pop ("+ex.Message+") {FDCBDCF4-4BBC-42C4-B912-67C3A8D371FE}" );
      }
    }

    public IVariableContainer TopmostParameterList => _ContentList.Find( item => item.AsGalreriaParameterList()!=null );

  }
}
