/*
 * Bevel flank evaluation object layered on the common point-results object. When evaluation info
 * is read, it first lets the base class read it and then empties its range swatch list. Its basic
 * evaluation step reports success without further work.
 */
using System.Collections.Generic;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    /// <summary>
    /// Collects some basic functionalities of concrete bevel feature evaluations
    /// </summary>
    public class TBevelFlank : TCommonPointResultsObject
    {
        /// <summary>
        /// Range swatches for this flank; emptied on each successful re-read of the evaluation
        /// info, so entries from an earlier read do not carry over.
        /// </summary>
        protected readonly List<TRangeSwatch> _Ranges = new List<TRangeSwatch>();

        public TBevelFlank(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, string AName)
            : base(AWorkpiece, AObjectManager, AName)
        {
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult done;
            // A failing base read is returned unchanged, and the ranges are left as they were.
            if ((done = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return done;
            _Ranges.Clear();
            DOMDocumentExtension.GetNodeExt(EvaluationNode, "ranges", false, false);
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            return WorkpieceResult.NoError;
        }
    }
}
