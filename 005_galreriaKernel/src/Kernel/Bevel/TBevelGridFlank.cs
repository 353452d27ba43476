/*
 * Evaluates a bevel flank measured on a grid of line and column indices. After the base class
 * copies the points, per-point "fn" values from the point info cache are written into FN and F.
 * The basic evaluation then assigns grid indices and a start roll angle, which becomes PhiFit. It
 * gathers one point per grid cell into the topography results, derives the tooth counting number
 * from PhiFit and writes it to the results node, and finally stores the average position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using MSXML2;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Bevel
{
    public class TBevelGridFlank : TBevelFlankTopography
    {
        public TBevelGridFlank(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TBevelNominals ANominals, string AName = "grid_flank")
          : base(AWorkpiece, AObjectManager, ANominals, AName)
        {
        }

        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            WorkpieceResult done;
            if ((done = base.DoCopyPoints(ATransformation)).IsNotOK())
                return done;
            List<double> doubleList;
            // The "fn" list must line up index for index with _Points; if it is missing or has a
            // different count, the point values from the base copy are kept and the base result is
            // returned.
            PointInfosCache.TryGetValue("fn", out doubleList);
            if (doubleList == null || _Points.Length != doubleList.Count)
            {
                Workpiece.Logger?.Warn("additional point information ignored due to missmatching count {254618E8-4482-4D4F-88DE-0C037E8BC479}");
                return done;
            }
            for (int index = 0; index < doubleList.Count; ++index)
            {
                // The 524288 flag is read before ResetStatus and set again afterwards if it was
                // present, so this flag survives the reset.
                bool flag = _Points[index].Status.TestOneFlag((StatusMask)524288U);
                _Points[index].FN = doubleList[index];
                _Points[index].F = doubleList[index];
                _Points[index].ResetStatus((StatusMask)131072U);
                if (flag)
                    _Points[index].SetFlags((StatusMask)524288U);
            }
            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // SimpleGridIndices returns null on success; otherwise its message, GUID and result
            // are written as an error into the results node.
            TErrorInfo tgridIndicesErrorInfo = BevelMath.SimpleGridIndices(FlankNominals, _Points, out double AStartRollAngle);
            if (tgridIndicesErrorInfo != null)
                return ResultsNode.SetErrorInfo(Workpiece.Logger, tgridIndicesErrorInfo.Message, tgridIndicesErrorInfo.GUID, tgridIndicesErrorInfo.WorkpieceResult);
            PhiFit = AStartRollAngle;
            TopoResults = CollectTopoMeshPoints(FlankNominals.LineInterval, FlankNominals.ColumnInterval);
            // A missing attribute yields "-1", which is the marker for "no preset counting
            // number".
            string countingNoValue = ResultsNode.GetAttributeValue("counting_no", "-1");
            if (int.TryParse(countingNoValue, out int ACountingNumber))
            {
                // A preset counting number is one-based. It is shifted in zero-based form and
                // converted back; for example, a preset of 3 goes through DoShiftIndex(2, ...) and
                // the result gets 1 added.
                if (ACountingNumber != -1)
                    ACountingNumber = Nominals.DoShiftIndex(ACountingNumber - 1, Nominals.TeethCountingGaps == TCountingType.Gaps, true) + 1;
                // The calculated number comes from PhiFit relative to the preset, or to -1. It is
                // shifted back with the opposite direction flag and made one-based again before it
                // replaces the attribute.
                double ARelativeToBaseAngle = Nominals.DoCalculateRelativeAngle(PhiFit, ACountingNumber);
                CountingNo = Nominals.CalculateCountingIndexRelative(ARelativeToBaseAngle);
                CountingNo = Nominals.DoShiftIndex(CountingNo, Nominals.TeethCountingGaps == TCountingType.Gaps, false) + 1;
                ResultsNode.SetValue("counting_no", CountingNo);
                // A warning is logged only for a positive preset that disagrees with the
                // calculated number; with no preset, nothing is logged.
                if (ACountingNumber > 0 && ACountingNumber != CountingNo)
                    Workpiece.Logger?.Warn("preset counting number (" + ACountingNumber.ToString() + ") does not match calculated counting number (" + CountingNo.ToString() + ")");
            }
            else
                ResultsNode.SetValue("counting_no", countingNoValue);
            DoStoreAveragePosition();
            return WorkpieceResult.NoError;
        }

        protected override TBevelPointResult[] CollectTopoMeshPoints(
          TIndexInterval ALines,
          TIndexInterval AColumns)
        {
            List<TBevelPointResult> bevelPointResultList = new List<TBevelPointResult>();
            for (int line = ALines.Start; line <= ALines.End; ++line)
            {
                for (int col = AColumns.Start; col <= AColumns.End; ++col)
                {
                    IEnumerable<TBevelPointResult> source = _Points.Where<TBevelPointResult>(pt => pt.LineIndex == line && pt.ColumnIndex == col && !pt.Status.TestOneFlag((StatusMask)16777249U));
                    switch (source.Count<TBevelPointResult>())
                    {
                        // An empty cell is logged and skipped; "continue" here advances the column
                        // loop, so nothing is added for that cell.
                        case 0:
                            Workpiece.Logger.Warn("Bevel grid flank " + ResultsNode.GetAttributeValue("name", "") + " no measuring point for column: " + col.ToString() + " line: " + line.ToString() + " found! {8C1AFC07-911B-4095-98F4-7213B2BC2B97}");
                            continue;
                        case 1:
                            break;
                        // With several candidates, only the first is used after the warning.
                        default:
                            Workpiece.Logger.Warn("Bevel grid flank " + ResultsNode.GetAttributeValue("name", "") + " multiple measuring points for column: " + col.ToString() + " line: " + line.ToString() + " found! {9276A5FF-CE45-46FE-B7D3-B93DDE52D6D7}");
                            break;
                    }
                    bevelPointResultList.Add(source.First<TBevelPointResult>());
                    // PitchResult is set only when the reference cell has a point; otherwise it
                    // keeps whatever value it had before.
                    if (col == FlankNominals.ReferenceColumnIndex && line == FlankNominals.ReferenceLineIndex)
                        PitchResult = source.First<TBevelPointResult>();
                }
            }
            return bevelPointResultList.ToArray();
        }
    }
}
