/*
 * Typed list of IObjectNX items that can be filled from a sequence or appended to, then read by
 * index and enumerated, but it offers no removal or replacement. The explicit IObjectListNX
 * members give the same items under the base interface.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Generische TObjectListe<T> analog zur
  ///  <see cref="System.Collections.Generic.List{T}"/>
  /// </summary>
  [DebuggerStepThrough]
  public class TObjectList<T> : IObjectListNX, IEnumerable<T>
      where T : class, IObjectNX
  {
    private readonly List<T> _InternalList = new List<T>();

    public int Count
    {
      get { return _InternalList.Count; }
    }

    int IObjectListNX.Length
    {
      get { return _InternalList.Count(); }
    }

    public T this[int AIndex]
    {
      get { return _InternalList[AIndex]; }
    }

    IObjectNX IObjectListNX.this[int AIndex]
    {
      get { return _InternalList[AIndex]; }
    }

    public TObjectList()
    {
    }

    public TObjectList(IEnumerable<T> ASourceListe)
    {
      // Items are copied once into the internal list, so later changes to the source sequence do
      // not show up here.
      foreach (var item in ASourceListe)
      {
        _InternalList.Add(item);
      }
    }

    public void AddObject(T AItem)
    {
      _InternalList.Add(AItem);
    }

    public IEnumerator<T> GetEnumerator()
    {
      return _InternalList.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return _InternalList.GetEnumerator();
    }
  }
}
