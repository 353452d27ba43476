/*
 * Enumerates a pooling's points with one running index that climbs from 0 up to its Length,
 * reading each point through the pooling's indexer.
 */
using System.Collections;
using System.Collections.Generic;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    /// <summary>
    /// Walks through the points of all sections of a <see cref="TPointsPooling{PointResultType}"/>.
    /// </summary>
    public class TPointsPoolingEnumerator<PointResultType> : IEnumerator<PointResultType>
    {
        private readonly TPointsPooling<PointResultType> _Pooling;
        private int _Index = -1;

        public TPointsPoolingEnumerator(TPointsPooling<PointResultType> APooling)
        {
            _Pooling = APooling;
        }

        public PointResultType Current => _Pooling[_Index];

        object IEnumerator.Current => Current;

        /// <summary>
        /// Advancing before the test makes the first call move from -1 to index 0; an empty pooling
        /// returns false at once.
        /// </summary>
        public bool MoveNext() => ++_Index < _Pooling.Length;

        public void Reset() => _Index = -1;

        public void Dispose()
        {
        }
    }
}
