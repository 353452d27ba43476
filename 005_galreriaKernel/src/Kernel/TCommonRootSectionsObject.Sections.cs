using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel
{
    public abstract partial class TCommonRootSectionsObject<PointResultType>
    {
        /// <summary>
        /// Points is constructed from this list, so the list instance must stay the same for the
        /// object's lifetime and may only be modified.
        /// </summary>
        private readonly List<ICommonSection<PointResultType>> _Sections;

        /// <summary>
        /// the points of all sections, in the order of the sections
        /// </summary>
        public TPointsPooling<PointResultType> Points { get; protected set; }

        /// <summary>
        /// NaN until a derived class sets it; the constructor starts it at NaN.
        /// </summary>
        public double PhiBase { get; protected set; }

        protected bool FixedWorkingPoints { get; set; }

        /// <summary>
        /// Set from the "sort_and_filter" option, false when the option is absent.
        /// </summary>
        protected bool Option_UseFilteredPoints { get; set; }

        /// <summary>
        /// the section that takes the points of a source object (profile, lead...)
        /// </summary>
        protected abstract ICommonSection<PointResultType> DoGenerateSection(TCommonRootPointResultsObject<PointResultType> ABaseObject);
    }
}
