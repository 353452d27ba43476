/*
 * Evaluates rotor profile and flank measurements that share one procedure. It reads the evaluation
 * options, fits the measured points against the rotor nominals and, if configured, sorts,
 * gap-marks, filters and refits them. It then stores the fitted offset and counting number in the
 * results. DoBasicEvaluation drives this sequence, while derived classes supply the active test
 * range and DoSetBogen, which runs after the first fit and before sorting. The fitted offset is
 * written back into Nominals.Offset, and GetFlankPoints later hands out the points of one tooth
 * and flank that lie within a distance threshold.
 */
using System;
using System.Linq;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Common.Kernel;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Rotor
{
    /// <summary>
    /// Gemeinsame Eigenschaften von Profil & Flanke eines Rotors
    /// </summary>
    public abstract class TRotorSurfacePointObject : TRotorFlankPointResultObject, IGetFlankPoints
    {
        /// <summary>
        /// Gewichtung Regression.
        /// </summary>
        protected bool _RegressionWithWeight;

        /// <summary>
        /// special information area Rotors:
        /// informativer profilbogen
        /// </summary>
        protected abstract void DoSetBogen();

        /// <summary>
        /// Aktiver Prüfbereich (Radius und Höhe).
        /// </summary>
        protected abstract WorkpieceResult DoGetActiveTestRange(out TInterval radius, out TInterval zeta);
                
        /// <summary>
        /// Konstruktor.
        /// </summary>
        /// <param name="AWorkpiece">workpiece of owner</param>
        /// <param name="AObjectManager">referenced ObjectManager</param>
        /// <param name="ARotorNominals">Nominals-Attribute</param>
        /// <param name="AName">Nodename of Results-Node.</param>
        protected TRotorSurfacePointObject(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TRotorNominals ARotorNominals, string AName)
            :
            base(AWorkpiece, AObjectManager, ARotorNominals, AName)
        {
            // Weighted regression stays off unless the options ask for equidistant-point
            // correction; the copy constructor below takes the flag from its source but also
            // leaves _Points null.
            _Points = null;
            _RegressionWithWeight = false;
        }

        /// <summary>
        /// Copy-Konstruktor
        /// </summary>
        protected TRotorSurfacePointObject(TRotorSurfacePointObject ASourceObject)
            : base(ASourceObject)
        {
            _Points = null;
            _RegressionWithWeight = ASourceObject._RegressionWithWeight;
        }
        
        /// special Information:
        /// Options of Evaluation
        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            WorkpieceResult RC;

            if ((RC = base.DoInit_ReadEvaluationInfo()).IsNotOK())
            {
                return RC;
            }

            var OptionsNode = EvaluationNode.GetNode("options");
            // Unknown deviation_direction values fall back to transverse and log a warning when a
            // logger exists; a missing option yields transverse directly.
            DeviationDirection = OptionsNode.GetOption("deviation_direction", "transverse").TryConvertToDeviationDirection(TDeviationDirection.Transverse, item =>
                                                                                                                                    Workpiece.Logger?.Warn("invalid value: '" + item + "' for options.option.deviation_direction. fallback to: 'transverse'"));

            // Only the exact text 'to equidistant points' turns weighting on; any other value
            // leaves the current setting unchanged.
            if (OptionsNode.GetOption("correction", "") == "to equidistant points")
            {
                _RegressionWithWeight = true;
            }


            return RC;
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            TErrorInfo LRC;
            WorkpieceResult RC;
            TInterval LRadiusInterval, LHeightInterval;

            // Any nonzero result from the derived range query ends the evaluation before any point
            // is touched.
            RC = DoGetActiveTestRange(out LRadiusInterval, out LHeightInterval);
            if (RC != 0)
                return RC;

            LRadiusInterval.Normalize();
            LHeightInterval.Normalize();

            // alle Rueckrechnungen
            _Points.ResetStatus(StatusMask.None);
            // A new fit result has Offset NaN, so the default block below always starts the fit
            // from the nominal offset with status Offset.
            TRotorFitResult FitResult = new TRotorFitResult();

            // The mask always requests offset fitting; IgnoreUserSectionFlags is added when that
            // option is set on this object.
            RotorEvaluationMask LMask = RotorEvaluationMask.Offset;
            if (_IgnoreUserSectionFlags)
            {
                LMask |= RotorEvaluationMask.IgnoreUserSectionFlags;
            }

            // Defaults
            if (CommonMath.IsNaN(FitResult.Offset))
            {
                FitResult.Offset = Nominals.Offset;
                FitResult.Status = RotorEvaluationMask.Offset;
            }

            // First fit over all points; a non-null error info is written to the results node and
            // its result is returned.
            LRC = RotorMath.Rotorflaeche2013(
                Nominals, Nominals, LMask, _Points, FitResult, FlankDirection.ToRotorFlankDirection(), LRadiusInterval, LHeightInterval, -1);

            if (LRC != null)
            {
                return ResultsNode.SetErrorInfo(Workpiece?.Logger, LRC.Message, LRC.GUID, LRC.WorkpieceResult);
            }

            // DoSetBogen runs before DoSortPoints, whose default ordering uses CurveLengthPos.
            DoSetBogen();
            // Sorting, filtering and the second fit take place only when the sort_and_filter
            // option exists and is enabled; otherwise gaps are only marked.
            MSXML2.IXMLDOMNode LFilterDataNode = EvaluationNode.GetNode("options/option[@name='sort_and_filter']").WhereIsEnabled();
            if (LFilterDataNode != null)
            {
                var LFilterCfg = LFilterDataNode.GetNode("parameter[@name='filter']").WhereIsEnabled();
                var LOutlierCfg = LFilterDataNode.GetNode("parameter[@name='eliminate_outliers']").WhereIsEnabled();

                DoSortPoints();

                if ((LFilterCfg != null) || (LOutlierCfg != null))
                {

                    var MyProtState = ResultsNode.AddElement("filter");
                    // Filtering and outlier removal run only if gap marking returned no error. An
                    // error is logged, and evaluation stops unless the result is GeneralError, in
                    // which case it continues.
                    LRC = _Points.DoMarkGaps(LFilterCfg, MyProtState);
                    if (LRC == null)
                    {
                        LRC = _Points.DoFilterAndOutlier(LFilterCfg, LOutlierCfg, MyProtState);
                    }

                    if (LRC != null)
                    {
                        ResultsNode.SetErrorInfo(Workpiece?.Logger, LRC.Message, LRC.GUID, LRC.WorkpieceResult);
                        if (LRC.WorkpieceResult != WorkpieceResult.GeneralError)
                            return LRC.WorkpieceResult;
                    }

                    // At least one point must remain free of Outlier, Skip, Temp, Outside and
                    // Invalid, or the evaluation fails.
                    if (_Points.Where(item => !item.Status.TestOneFlag(StatusMask.Outlier | StatusMask.Skip | StatusMask.Temp
                                | StatusMask.Outside | StatusMask.Invalid)).Count() < 1)
                        return WorkpieceResult.EvaluationError;
                }
                else
                {
                    _Points.MarkGaps();
                }

                // Second fit on the sorted and filtered points, so FitResult reflects the reduced
                // point set.
                LRC = RotorMath.Rotorflaeche2013(
                   Nominals, Nominals, LMask, _Points, FitResult, FlankDirection.ToRotorFlankDirection(), LRadiusInterval, LHeightInterval, -1);

                if (LRC != null)
                {
                    return ResultsNode.SetErrorInfo(Workpiece?.Logger, LRC.Message, LRC.GUID, LRC.WorkpieceResult);
                }
            }
            else
            {
                _Points.MarkGaps();
            }

            ResultsNode.SetValue("measuring_points/@validpointscount", FitResult.ValidPoints);

#region Footpoints unfiltered

            // Each point's copy is projected onto the nominal surface with the final fit, and the
            // resulting FN is kept as FN_unfiltered; Footpoint gets the copy, not the stored
            // point.
            for (int i = 0; i < _Points.Length; i++)
            {
                TRotorPointResult TMP = new TRotorPointResult(_Points[i]);

                // Neue Lotpunkte berechnen.
                TRotorPointResult LFootPoint = RotorMath.Footpoint(Nominals, Nominals, TMP, FitResult);
                _Points[i].FN_unfiltered = LFootPoint.FN;
            }

#endregion

            _Points.Set_F_InDeviationDirection(DeviationDirection);

            // Winkellage bzgl. Nominals setzen
            int Counting = ResultsNode.GetAttributeValue("counting_no", -1);
            // A counting number from the results node (1-based, -1 when absent) is shifted
            // backwards into the nominal index scheme and made 1-based again; -1 passes through
            // unchanged.
            if (Counting != -1)
            {
                Counting = Nominals.DoShiftIndex(AInternalIndex: Counting - 1,
                                                 AIsGapIndex: Nominals.TeethCountingGaps == TCountingType.Gaps,
                                                 AShiftBackwards: true) + 1;
            }

            Nominals.DoCalculateRelativeAngle(FitResult, Counting);

            // The reported counting number comes from the nominal polar angle and Z of the middle
            // point, for example index 5 of 11 points, shifted forward and made 1-based.
            int MidIndex = _Points.Length / 2;
            int ResultCountingNo = Nominals.CalculateCountingIndex(_Points[MidIndex].NominalXYZ.PolarAngle, _Points[MidIndex].NominalXYZ[2]);

            ResultsNode.SetValue("counting_no", Nominals.DoShiftIndex(ResultCountingNo,
                                                                      AIsGapIndex: Nominals.TeethCountingGaps == TCountingType.Gaps,
                                                                      AShiftBackwards: false) + 1);

            // aktuellen Achsabstand speichern
            ResultsNode.SetValue("offset", FitResult.Offset);
            // The fitted offset replaces the nominal offset, so later uses of Nominals see the
            // fitted value.
            Nominals.Offset = FitResult.Offset;

            return 0; //WorkpieceResult.NoError;
        }

        /// <summary>
        /// Sortiert die Messpunkte.
        /// </summary>      
        /// <returns>Mögliche Rückgabe: wrWPResultsFilteredOut, ...</returns>
        protected virtual WorkpieceResult DoSortPoints()
        {
            // The default orders by CurveLengthPos, with the method chosen by the acquisition
            // type; derived classes may override it.
            _Points.SortPoints(ElementMode.Spline, Charakteristic);
            return WorkpieceResult.NoError;
        }

        /// special functionality:
        /// CommonResult von IGetFlankPoints, in den Rangeparametern wird davon ausgegangen dass sie normalisiert sind.
        CommonResult IGetFlankPoints.GetFlankPoints(int ACounting, TFlankDirection AFlankDirection, out IPointResultsNX ACollectPointsNX, TInterval ADiameterRange, TInterval AHeightRange)
        {
            // The output stays null unless points match; a null or empty point array returns
            // GeneralError.
            ACollectPointsNX = null;

            if (_Points == null || _Points.Count() == 0)
            {
                return CommonResult.GeneralError;
            }

            // schwelle für die akzeptanz von messpunkten ist entweder der taster radius, der am profil erkannt wird, 
            // oder notfalls ein wert aus Tipp-Radius*Pitch/5 berechnen.
            double threshold = _Points.First().TasterRadius;
            // The first point's probe radius is the distance limit. Below 0.1, including zero,
            // TipRadius × Pitch / 5 is used instead, for example 20 × 0.5 / 5 = 2. A NaN radius
            // fails the comparison and is kept, so no point is accepted.
            if (threshold < .1)
            {
                threshold = Nominals.TipRadius * Nominals.Pitch / 5;
            }

            // Points must match the flank direction and the 1-based counting (ToothIndex is
            // zero-based), and their absolute FN must be under the limit. GetPoints then applies
            // the ranges, which are taken as already normalized. With no match the output stays
            // null, but NoError is returned.
            var valuesToConvert = _Points.Where(item => item.FlankDirection.AsDouble() == AFlankDirection.AsDouble()
                                                                && (item.ToothIndex + 1) == ACounting
                                                                && (Math.Abs(item.FN) < threshold));
            if (valuesToConvert.Count() > 0)
            {
                ACollectPointsNX = valuesToConvert.GetPoints(ADiameterRange, AHeightRange);
            }

            return CommonResult.NoError;
        }
    }
}
