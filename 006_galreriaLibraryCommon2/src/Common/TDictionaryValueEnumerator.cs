#region UsingDirectives

using System.Collections;
using System.Collections.Generic;

#endregion

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
    /// <summary>
    ///   dreht den default enumerator um, sodass die values der Dictionary-Paare enumeriert werden
    /// </summary>
    public class TDictionaryValueEnumerator<T1, T2> : IEnumerator<T2>
    {
        /// <summary>
        /// The cast selects the interface enumerator, so the dictionary's struct enumerator is
        /// boxed once. MoveNext, Current and Reset then all act on that one instance. Changing the
        /// dictionary during enumeration makes MoveNext throw.
        /// </summary>
        public TDictionaryValueEnumerator(Dictionary<T1, T2> ACollection)
        {
            this._Enumerator = ((IDictionary<T1, T2>)ACollection).GetEnumerator();
        }

        #region IEnumerator<TRes> Member

        /// <summary>
        ///   Movement to the next element in the collection
        /// </summary>
        public bool MoveNext()
        {
            return this._Enumerator.MoveNext();
        }

        /// <summary>
        ///   reset of the enumeration
        /// </summary>
        public void Reset()
        {
            this._Enumerator.Reset();
        }

        void System.IDisposable.Dispose()
        {
        }

        /// <summary>
        ///   gets the value for the actual enumeration state
        /// </summary>
        public T2 Current
        {
            // Only valid after MoveNext has returned true.
            get { return this._Enumerator.Current.Value; }
        }

        #endregion

        private IEnumerator<KeyValuePair<T1, T2>> _Enumerator;

        #region IEnumerator Member

        object IEnumerator.Current
        {
            get { return this._Enumerator.Current.Value; }
        }

        #endregion
    }
}
