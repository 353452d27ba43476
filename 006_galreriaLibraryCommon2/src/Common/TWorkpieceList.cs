/*
 * Ordered list of workpieces, exposed both as an enumerable and through IWorkpieceListNX. Add and
 * Remove ignore null, and Count, Length and both indexers read the same internal list.
 */
namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    #region Using Directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    #endregion

    [DebuggerStepThrough()]
    public class TWorkpieceList : IWorkpieceListNX, IEnumerable<IWorkpieceNX>
    {
        #region private fields
        private readonly List<IWorkpieceNX> _InternalList = new List<IWorkpieceNX>();
        #endregion

        #region construction

        public TWorkpieceList()
        { }

        /// <summary>
        /// Copies the source's elements into a new internal list, so later changes to the source
        /// list itself do not show here.
        /// </summary>
        public TWorkpieceList(List<IWorkpieceNX> ASourceListe)
        {
            foreach (var itm in ASourceListe)
                _InternalList.Add(itm);
        }


        #endregion

        #region public Methods
        public int Count
        {
            get
            {
                return _InternalList.Count;
            }
        }

        public IWorkpieceNX this[int AIndex]
        {
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException.
            get { return _InternalList[AIndex]; }
        }

        public bool Add(IWorkpieceNX AItem)
        {
            // Null is refused with false; duplicates are accepted.
            if (AItem == null)
                return false;

            _InternalList.Add(AItem);
            return true;
        }

        public bool Remove(IWorkpieceNX AItem)
        {
            if (AItem == null)
                return false;

            // Removes only the first matching occurrence. Returns false when the item is absent or
            // null.
            return _InternalList.Remove(AItem);
        }
        #endregion


        #region IEnumerable implementation
        IEnumerator<IWorkpieceNX> IEnumerable<IWorkpieceNX>.GetEnumerator()
        {
            return _InternalList.GetEnumerator();
        }

        public IEnumerator GetEnumerator()
        {
            return _InternalList.GetEnumerator();
        }
        #endregion

        #region IWorkpieceListNX Members
        int IWorkpieceListNX.Length
        {
            get { return _InternalList.Count(); }
        }

        IWorkpieceNX IWorkpieceListNX.this[int AIndex]
        {
            get { return _InternalList[AIndex]; }
        }
        #endregion
    }
}
