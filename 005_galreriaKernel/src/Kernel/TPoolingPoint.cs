/*
 * Presents the points of several sections as one indexed, enumerable sequence in section order,
 * without copying the points; the section list is held by reference, so later changes to it show
 * through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public class TPointsPooling<PointResultType> : IEnumerable<PointResultType>
    {
        private readonly IList<ICommonSection<PointResultType>> _Sections;

        #region properties

        /// <summary>
        /// Walks the sections, subtracting each one's length from i until it falls inside one: with
        /// sections of 3 and 5 points, index 4 skips the first (i becomes 1) and returns the second
        /// section's Points[1]. Negative or too large indexes throw ArgumentException.
        /// </summary>
        public PointResultType this[int i]
        {
            get
            {
                if (i < 0)
                    throw new ArgumentException("{A929674D-55CC-402D-A4E3-8A6CA12CD542}");

                foreach (var section in _Sections)
                {
                    if (i < section.Points.Length)
                        return section.Points[i];

                    i -= section.Points.Length;
                }

                throw new ArgumentException("{B21710A7-8401-4BA4-9120-CE0952C389F0}");
            }
        }

        /// <summary>
        /// Summed anew on each read, so it reflects the sections' current point counts.
        /// </summary>
        public int Length
        {
            get
            {
                int result = 0;
                foreach (var section in _Sections)
                    result += section.Points.Length;
                return result;
            }
        }

        #endregion

        #region .ctors

        public TPointsPooling(List<ICommonSection<PointResultType>> ASections)
        {
            _Sections = ASections;
        }

        #endregion

        #region IEnumerable<PointResultType> methods

        public IEnumerator<PointResultType> GetEnumerator()
        {
            return new TPointsPoolingEnumerator<PointResultType>(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
