/*
 * Evaluates the pitch for one flank direction of a gear. Each measured point is fitted on its own
 * to find its base angle, and that angle assigns it to a tooth. Then all points of each tooth are
 * fitted together to get a base radius, helix angle and base angle, and these per-tooth results
 * feed the enabled pitch and base pitch variation tasks. Calls run in this order:
 * DoPrepareEvaluation reads the harmonic correction option, DoBasicEvaluation computes Z00,
 * indexes the teeth and fills PitchFitResults, and DoAdditionalEvaluations writes the features.
 * With complete imported CoGear data, InitialiseWithImportedDeviations writes Fp, fp, fu and fum
 * directly and sets an mka_data attribute, which makes later basic evaluations and point export
 * return early.
 */
using MSXML2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Zenlelio.DortaRa.InvoluteNX.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.Common;
using Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer;
using static System.Math;
using static Zenlelio.DortaRa.InvoluteNX.Common.CommonMath;
using static Zenlelio.DortaRa.InvoluteNX.Common.CommonResult;
using static Zenlelio.DortaRa.InvoluteNX.Common.CommonResultExtensions;
using static Zenlelio.DortaRa.InvoluteNX.Common.FlankDirectionExtension;
using static Zenlelio.DortaRa.InvoluteNX.Common.InvoluteMath;
using static Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResult;
using static Zenlelio.DortaRa.InvoluteNX.Common.WorkpieceResultExtensions;
using static Zenlelio.DortaRa.InvoluteNX.Common.XMLDOMNamespace;
using static Zenlelio.DortaRa.InvoluteNX.Kernel.KernelMathLayer.PointResultExtension;

namespace Zenlelio.DortaRa.InvoluteNX.Kernel.Gear
{
    /// <summary>
    /// implementation for the pitch evaluation for Gears
    /// </summary>
    public class TGearPitch : TGearFlankEvaluation, ICopyGaugePointsNX, IPointResultsNX, IMeasuringPointsObjectNX, IGetFlankPoints , IGetPitchParameter, IDistancedObject
    {
        #region eigene Variablen     
        /// <summary>
        /// Number of tooth slots, set to Nominals.Zz rounded up in DoBasicEvaluation. It bounds the
        /// loops in Count and GetWorkingPoint and the index checks in GetPhiAtRadius, so it is zero
        /// and Count reports no points until the first basic evaluation.
        /// </summary>
        private int _CheckedPitches;
        // für die Berechnung des gesamten Profils benötigen wir eine Sortierung der Profilpunkte nach den Zähnen + Neuinitialisierung!
        // Bisher waren die Profilpunkte in die entsprechenden Profilklassen eingeteilt. Also in Rechts- und in Linksprofile.
        // Die Liste enthält entsprechend der Zähnezahl MeasuringPoints, also wird intern die fortlaufende Flankennummer behandelt
        private List<TInvolutePointResult>[] ToothedPoints;
        #region harmonic correction
        /// <summary>
        /// Radius at which the per-tooth base angle is shifted into PhiP. It defaults to
        /// FlankNominals.R0, or is half of the diameter given by the harmonic_correction option
        /// when that parses to a number.
        /// </summary>
        private double _Rh;
        /// <summary>
        /// Set from the option in DoPrepareEvaluation and cleared again in DoBasicEvaluation when
        /// neither harmonic curve is valid. When set, every fit is repeated with radius and helix
        /// angle taken from the harmonics.
        /// </summary>
        private bool _IsHarmonicCorrection;
        /// <summary>
        /// Harmonic curves for this flank direction, fetched in DoBasicEvaluation only when
        /// harmonic correction is on. They are evaluated at a fitted base angle to replace the base
        /// radius and helix angle before the second fit.
        /// </summary>
        private TGearHarmonicCache _Harmonics;
        #endregion
        #endregion

        #region eigene Properties
        /// <summary>
        /// One fit per tooth slot, allocated in DoBasicEvaluation with _CheckedPitches entries. A
        /// slot stays null when its tooth received no points, and readers such as GetPitchHeight
        /// and GetPhiAtRadius return NaN for such slots. DoCopyPoints resets the whole array to
        /// null.
        /// </summary>
        public TGearPitchFitResult[] PitchFitResults { get; private set; }

        /// <summary>
        /// Mean z coordinate of all measuring points. It stays NaN when there are none, and is used
        /// as the reference height for PhiP and for Dist.
        /// </summary>
        public double Z00 { get; private set; } = double.NaN;

        /// <summary>
        /// read only access to the resulting list of profile points
        /// </summary>
        /// <return></return>;
        public IList<TInvolutePointResult>[] ToothedPointsResults
        {
            get
            {
                // Hands out the internal per-tooth array itself rather than a copy. It is null
                // before DoEvaluateToothIndex has run and after DoCopyPoints.
                IList<TInvolutePointResult>[] Result = ToothedPoints;

                return Result;
            }
        }
        #endregion

        #region Constructor / Destructor / Code_for_Properties
        /// <summary>
        /// Standardkonstruktor
        /// </summary>
        public TGearPitch(TCommonRootWorkpiece AWorkpiece, TObjectManager<TCommonRootObject> AObjectManager, TGearNominals AGearNominals,
                          string AName = "pitch")
            : base(AWorkpiece, AObjectManager, AGearNominals, AName)
        {
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="ASourceObject"></param>
        /// <return></return>;
        public TGearPitch(TGearPitch ASourceObject)
            : base(ASourceObject)
        {
        }

        // Die erweiterte Kopieroperation
        // der Einfacheit halber lassen wir hier das Mirrorflag in den Kerneloperationen am Leben
        // hier muss allerdings noch das TransformationsFlag (für die Kernelaufrufe (z.B. CalculateProrotionFlag eine Rolle spielen)
        protected override WorkpieceResult DoCopyPoints(ITransformation ATransformation)
        {
            // After the base class has copied or transformed the points, the per-tooth sorting and
            // fits no longer match them, so both are dropped and must be rebuilt by a new basic
            // evaluation.
            WorkpieceResult wr;
            if ((wr= base.DoCopyPoints(ATransformation)).IsNotOK())
                return wr;
            // Profilpunkte zurücksetzen
            ToothedPoints = null;
            PitchFitResults = null;

            return WorkpieceResult.NoError;
        }

        private void DoStoreAveragePosition()
        {
            // With zero points Z00 keeps its previous value (NaN initially) and no z00 value is
            // written to the results.
            int lCount = MeasuringPoints.Count;
            if (lCount > 0)
            {
                double lSum = 0.0;
                for (int i = 0; i < lCount; i++)
                    lSum += MeasuringPoints[i].XYZ[2];
                Z00 = lSum / lCount;
                ResultsNode.SetValue("z00", Z00);
            }
        }

        /// <summary>
        /// Bestimme die Grenzen von Radius und Breite
        /// </summary>
        protected WorkpieceResult DoGetActiveTestRange(out TInterval ARadius, out TInterval AWidth)
        {
            // The radius starts at 0 rather than at negative infinity, and the width is left
            // unbounded, so the fits below are limited only in radius.
            ARadius = new TInterval(0, double.MaxValue);
            AWidth = TInterval.Infinity;

            return WorkpieceResult.NoError;
        }

        protected WorkpieceResult DoEvaluateToothIndex(TInterval ARadius, TInterval AWidth)
        {
            // Stays NoError; the method leaves early only on a first-fit error or by throwing when
            // a tooth index is out of range.
            WorkpieceResult lWorkpieceResult = WorkpieceResult.NoError;

            // Initialise ToothedPointsResults
            ToothedPoints = new List<TInvolutePointResult>[Nominals.Zz.RoundUp()];

            // reset status, clear evaluation info
            _Points.ResetStatus();

            // Parameter aus dem profilspiegeln bestimmen
            for (int i = 0, lCount = _Points.Count(); i < lCount; i++)
            {
                // Each point starts its fit from the nominal base values with an unknown base
                // angle. The ref arguments come back holding this single point's fitted values,
                // and lPhiB is what decides its tooth.
                double lDiameter = FlankNominals.Rb;
                double lBetaB = FlankNominals.Betabn;
                double lPhiB = double.NaN;
                // einzelne Punkte, die nachträglich ausgelesen werden, werden in ein Array gestopft
                // nicht elegant, aber wird in Kauf genommen
                TInvolutePointResult[] mSinglePoint = new TInvolutePointResult[1] { _Points[i] };
                // The array wraps the stored point object itself, so resetting status and fitting
                // here changes the entry in _Points as well.
                mSinglePoint.ResetStatus();
                var errInfo = KernelMathLayer.KernelMath2.EvolventenFlaeche2002(mSinglePoint, ARadius, AWidth,
                                                                            EvalMode.Deviations, FlankDirection,
                                                                            Nominals.InternalExternal,
                                                                            Nominals.NominalOrientation,
                                                                            ref lDiameter, ref lBetaB, ref lPhiB);
                // An error in the first fit aborts the whole indexing and is recorded in the
                // results node.
                if (errInfo != null)
                {
                    return ResultsNode.SetErrorInfo(Workpiece?.Logger, errInfo.Message, errInfo.GUID, errInfo.WorkpieceResult);
                }

                // Radius and helix angle are re-read from the harmonic curves at the base angle
                // just found, then the point is fitted again. If this second fit fails, the point
                // is skipped and never assigned to a tooth.
                if (_IsHarmonicCorrection)
                {
                    if (_Harmonics.Harmonics_RadiusBase.IsValid())
                        lDiameter = _Harmonics.Harmonics_RadiusBase.Value(lPhiB);
                    if (_Harmonics.Harmonics_BetaBase.IsValid())
                        lBetaB = _Harmonics.Harmonics_BetaBase.Value(lPhiB);

                    mSinglePoint.ResetStatus();
                    errInfo = KernelMathLayer.KernelMath2.EvolventenFlaeche2002(mSinglePoint, ARadius, AWidth,
                                                                            EvalMode.Deviations, FlankDirection,
                                                                            Nominals.InternalExternal,
                                                                            Nominals.NominalOrientation,
                                                                            ref lDiameter, ref lBetaB, ref lPhiB);
                    if (errInfo != null)
                    {
                        continue;
                    }
                }

                // Returns -1 when the counting angle is NaN, so a point whose tooth cannot be
                // determined ends the evaluation with the exception below rather than being
                // dropped.
                int lCounting = DoCalculateCountingIndex(lPhiB);
                if ((lCounting < 0) || (CommonMath.RoundUp(Nominals.Zz) <= lCounting))
                    throw new IndexOutOfRangeException("{1DAA8946-8E65-4A62-9B80-7B3150CCCF1A} Zahnindizierung schlägt fehl");

                // Tooth lists are created lazily, so teeth without points keep a null slot. Count,
                // GetWorkingPoint and DoBasicEvaluation all allow for that.
                if (ToothedPoints[lCounting] == null)
                    ToothedPoints[lCounting] = new List<TInvolutePointResult>();

                // wir müssen hier eine Kopie der Punkte mit Korrekturwerten und Konstruktion hinterlegen
                ToothedPoints[lCounting].Add(new TInvolutePointResult(mSinglePoint[0]));
            }

            return lWorkpieceResult;
        }

        /// <summary>
        /// Needs a completed basic evaluation. It returns NaN for an index at or above
        /// _CheckedPitches, before fitting, or for a tooth without a fit; otherwise it evaluates
        /// the involute at ARadius from that tooth's base angle, radius and helix angle at height
        /// AZ00.
        /// </summary>
        internal double GetPhiAtRadius(int AToothIndex, double ARadius, double AZ00)
        {
            if (AToothIndex >= _CheckedPitches)
                return double.NaN;

            if (PitchFitResults == null)
                return double.NaN;

            TGearPitchFitResult ppfr = PitchFitResults[AToothIndex];
            if (ppfr == null)
                return double.NaN;

            return InvoluteMath.GetPhiAtRadius(ARadius, ppfr.PhiBase, ppfr.RadiusBase, ppfr.BetaBase, AZ00, this.FlankDirection, this.Nominals.NominalOrientation);
        }

        /// <summary>
        /// Routine zur flankenbasierten Zählweitenmittelung
        /// </summary>
        /// <param name="APhiBase">Der Zählweitenphiwert</param>
        /// <return></return>;
        protected int DoCalculateCountingIndex(double APhiBase)
        {
            // The nominals turn the base angle into a counting angle for this flank direction, and
            // that angle into a zero-based tooth index. A NaN angle is logged and reported as -1.
            double mCountingAngle = Nominals.DoCalculateTeethCountingAngle(FlankDirection, APhiBase, -1, double.NaN);
            if (double.IsNaN(mCountingAngle))
            {
                Parent.Logger?.Error("invalid counting angle at pitch is: '"+ ID.ToString() + "' {F9A02941-5420-454B-B435-DF1C883495AF}");
                return -1;
            }
            return Nominals.CalculateCountingIndex(mCountingAngle, 0.0);
        }

        protected override WorkpieceResult DoInit_ReadEvaluationInfo()
        {
            // Adds nothing of its own; it only passes on a failing result from the base class.
            WorkpieceResult lResult;
            if ((lResult = base.DoInit_ReadEvaluationInfo()).IsNotOK())
                return lResult;

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoPrepareEvaluation(EvaluationStage AEvaluationStage)
        {
            var mEvalOptions = EvaluationNode.GetNode("options");

            // The harmonic settings are reset on every preparation, so an option that was removed
            // since the last run switches correction off again.
            _IsHarmonicCorrection = false;
            _Rh = FlankNominals.R0;
            // offer to switch on harmonic correction of basecircle by new checkbox feature
            string lHarmonicCorrectionString = DOMDatastore.GetOption(mEvalOptions, "harmonic_correction");
            // Any non-empty option value switches correction on, even one that does not parse as a
            // diameter; in that case _Rh keeps R0. Point results are reset so the next fits start
            // from fresh status.
            if (!string.IsNullOrEmpty(lHarmonicCorrectionString))
            {
                double mHD = FlankNominals.GetDiameterFromString(lHarmonicCorrectionString);
                if (!mHD.IsNaN())
                {
                    _Rh = mHD * 0.5;
                }
                _IsHarmonicCorrection = true;
                DoResetEvaluation(ResetEvaluation.PointResults);
            }
            return base.DoPrepareEvaluation(AEvaluationStage);
        }

        protected override WorkpieceResult DoBasicEvaluation(EvaluationStage AEvaluationStage)
        {
            // Imported CoGear data has already filled the results, so no fit is made.
            if (ResultsNode.GetAttributeValue("mka_data").Length > 0)
                return WorkpieceResult.NoError;

            // Z00 must be known before the tooth loop below, because it enters every PhiP.
            DoStoreAveragePosition();
            _CheckedPitches = Nominals.Zz.RoundUp();
            PitchFitResults = new TGearPitchFitResult[_CheckedPitches];

            WorkpieceResult lWorkpieceResult;
            // Radius and width are normalized here, and the changes carry over to
            // DoEvaluateToothIndex because the interval objects are passed by reference.
            if ((lWorkpieceResult = DoGetActiveTestRange(out TInterval lRadius, out TInterval lWidth)) != WorkpieceResult.NoError)
                return lWorkpieceResult;

            // Normalisiere die Intervalle, die Intervall-Objekte sind Referenztypen
            lRadius.Normalize();
            lWidth.Normalize();

            // The info node is created or reused and starts at "off". It ends as "no" when both
            // curves are invalid, "average_parameter" when either curve lacks an eccentric part,
            // or "yes" otherwise.
            IXMLDOMNode mHarmonicCorrectionInfoNode = ResultsNode.GetNodeExt("info[@name='harmonic_correction']", true, true);
            mHarmonicCorrectionInfoNode.SetAttributeValue("value", "off");

            if (_IsHarmonicCorrection)
            {
                // Harmonics are looked up per flank direction, using the external transformation
                // of this object.
                _Harmonics = this.Nominals.GetHarmonics(this.Workpiece, ExtTransformation)[this.FlankDirection];
                if (_Harmonics.Harmonics_RadiusBase.NoEccentric)
                {
                    Workpiece.Logger.Warn($"Gear-Pitch: 3D-bestfit calculation for radiusbase without eccentric part due to distribution of profile data {{07F1A92E-0580-4187-9911-8CD61801692F}}");
                }
                if (_Harmonics.Harmonics_BetaBase.NoEccentric)
                {
                    Workpiece.Logger.Warn($"Gear-Pitch: 3D-bestfit calculation for helix angle without eccentric part due to distribution of lead data {{8CD7831B-8493-4CD9-8C74-2A80F15DFD6B}}");
                }

                // Correction is kept if at least one of the two curves is valid, and only the
                // valid curve replaces its parameter in the fits. The warning about both being
                // invalid is logged only in a full evaluation stage.
                if ((!_Harmonics.Harmonics_RadiusBase.IsValid()) && (!_Harmonics.Harmonics_BetaBase.IsValid()))
                {
                    _IsHarmonicCorrection = false;
                    mHarmonicCorrectionInfoNode.SetAttributeValue("value", "no");
                    if (AEvaluationStage == EvaluationStage.Full)
                    {
                        Workpiece.Logger?.Warn("pitch id: '" + ID.ToString() + "' harmonic correction is enabled but invalid");
                    }
                }
                else if (this._Harmonics.Harmonics_RadiusBase.NoEccentric || this._Harmonics.Harmonics_BetaBase.NoEccentric)
                {
                    mHarmonicCorrectionInfoNode.SetAttributeValue("value", "average_parameter");
                }
                else
                {
                    mHarmonicCorrectionInfoNode.SetAttributeValue("value", "yes");
                }
            }

            // Sorting the points into teeth must come before the per-tooth fits that follow.
            if ((lWorkpieceResult = DoEvaluateToothIndex(lRadius, lWidth)) != WorkpieceResult.NoError)
                return lWorkpieceResult;

            // Each tooth with points gets one combined fit of all its points, seeded again from
            // the nominal values. Teeth without points keep a null fit result.
            for (int lCountedFlank = 0; lCountedFlank < _CheckedPitches; lCountedFlank++)
            {
                // Prüfe ob in dem aktuellen Profil Punktdaten enthalten sind
                if (ToothedPoints[lCountedFlank] == null)
                    continue;

                double mD = FlankNominals.Rb;
                double mB = FlankNominals.Betabn;
                double mPhiB = double.NaN;
                // ToArray builds a new array on each call, but it holds the same stored point
                // objects, so the reset and the fit both act on the points in ToothedPoints.
                ToothedPoints[lCountedFlank].ToArray().ResetStatus();
                var errInfo = KernelMathLayer.KernelMath2.EvolventenFlaeche2002(ToothedPoints[lCountedFlank].ToArray(), lRadius, lWidth,
                               EvalMode.Deviations, FlankDirection, Nominals.InternalExternal,
                               Nominals.NominalOrientation,
                               ref mD, ref mB, ref mPhiB);
                // Unlike the per-point indexing, a failure of either per-tooth fit aborts the
                // whole evaluation with the error stored in the results node.
                if (errInfo != null)
                {
                    return ResultsNode.SetErrorInfo(Workpiece?.Logger, errInfo.Message, errInfo.GUID, errInfo.WorkpieceResult);
                }

                if (_IsHarmonicCorrection)
                {
                    if (_Harmonics.Harmonics_RadiusBase.IsValid())
                        mD = _Harmonics.Harmonics_RadiusBase.Value(mPhiB);
                    if (_Harmonics.Harmonics_BetaBase.IsValid())
                        mB = _Harmonics.Harmonics_BetaBase.Value(mPhiB);

                    ToothedPoints[lCountedFlank].ToArray().ResetStatus();
                    errInfo = KernelMathLayer.KernelMath2.EvolventenFlaeche2002(ToothedPoints[lCountedFlank].ToArray(), lRadius, lWidth,
                                   EvalMode.Deviations, FlankDirection, Nominals.InternalExternal,
                                   Nominals.NominalOrientation,
                                   ref mD, ref mB, ref mPhiB);
                    if (errInfo != null)
                    {
                        return ResultsNode.SetErrorInfo(Workpiece?.Logger, errInfo.Message, errInfo.GUID, errInfo.WorkpieceResult);
                    }

                }

                // ground level modification based on alignment of theoretical basecircle
                double mR = _Rh;

                // Offset ist eine Evolventenwinkeldrehung um den Wälzkreispunkt
                double mPhiOffset = Evolvence(Acos(Min(1.0 , mD / mR)));

                // Nick ist eine Anpassung der Basiskreisradien
                double mNick = Tan(mB) / mD;

                // Basiskreiswinkel
                double mPhiBase = mPhiB - Nominals.NominalOrientation.AsDouble() * FlankDirection.AsDouble() * mPhiOffset + Z00 * mNick;

                // PhiP holds the shifted angle, while PhiBase keeps the fitted angle only
                // normalized. GetPhiAtRadius and GetPitchAngleAtRadius use PhiBase, RadiusBase and
                // BetaBase.
                PitchFitResults[lCountedFlank] = new TGearPitchFitResult
                {
                    PhiP = mPhiBase,
                    RadiusBase = mD,
                    BetaBase = mB,
                    // normalisiere PhiB innerhalb +/- 30°
                    PhiBase = CommonMath.NormalizeAngle(mPhiB, false)
                };
            }

            return WorkpieceResult.NoError;
        }

        protected override WorkpieceResult DoAdditionalEvaluations()
        {
            // Complete CoGear data is imported for the left flank by default and for the right
            // flank when this object evaluates the right side. The import sets the mka_data
            // attribute tested just below.
            if (Workpiece is CoGearNX IWorkpiece)
            {
                // wenn die CoGear-Messdatenstruktur mathematisch komplett ist, dann übernehmen wir diese genauso direkt, weil die MKA-Datensicht und die Auswertesicht doch sehr verschieden sind.
                if (IWorkpiece.MKAData.Complete)
                {
                    PitchValues[] lPitchData = IWorkpiece.MKAData.PitchLeft.First();
                    if (FlankDirection == TFlankDirection.Right)
                        lPitchData = IWorkpiece.MKAData.PitchRight.First();
                    InitialiseWithImportedDeviations(lPitchData, FlankDirection, Link, IWorkpiece.MKAData);
                }
            }

            // Im CoGear Modus Teilungsdaten noch nicht erzeugen
            if (ResultsNode.GetAttributeValue("mka_data").Length > 0)
            {
                // For imported data the features already exist, so only the task id of the pitch
                // task is written to each of them; it is -1 when no such task is present.
                int lTaskId = EvaluationNode.GetValue("tasks/task[@type='calculate pitch']/@tid", -1);
                foreach (IXMLDOMNode CurrentResultLocalNode in ResultsNode.GetNodes("feature"))
                {
                    CurrentResultLocalNode.SetAttributeValue("tid", lTaskId);
                }
                return WorkpieceResult.NoError;
            }

            // Änderung für Toothroot
            // zuerst zusätzlich erzeugte Strukturen entfernen (hoffentlich immer in der richtigen Reihenfolge in die Messung geschrieben)
            IXMLDOMNodeList lAddedNodes = ResultsNode.selectNodes("feature");
            // Features from a previous run are removed first, so repeated evaluations do not stack
            // duplicate feature nodes.
            for (int i = 0; i < lAddedNodes.length; i++) ResultsNode.removeChild(lAddedNodes[i]);

            // Every enabled pitch task is computed from the per-tooth fits at the nominal R0 and
            // Beta0n, in transverse direction, followed by every enabled base pitch variation
            // task.
            foreach (IXMLDOMNode lTaskNode in EvaluationNode.GetNodes("tasks/task[@type='calculate pitch']").WhereIsEnabled())
                Kernel.KernelMathLayer.GalreriaPitch.DoCalculate_Pitch(Workpiece, this, Nominals, PitchFitResults, FlankNominals.R0, FlankNominals.Beta0n, lTaskNode, TDeviationDirection.Transverse);

            foreach (IXMLDOMNode lTaskNode in EvaluationNode.GetNodes("tasks/task[@type='calculate base_pitch_variation']").WhereIsEnabled())
                Kernel.KernelMathLayer.GalreriaPitch.DoCalculate_BasePitchVariation(Workpiece, this, Nominals.Flanks[FlankDirection], PitchFitResults, lTaskNode);

            return WorkpieceResult.NoError;
        }

        public void InitialiseWithImportedDeviations(PitchValues[] APitchTable, TFlankDirection AFlankDirection, string ALinkname, MKAData AMKAData)
        {
            // copy evaluation info to results, link name, direction etc to have a more consistent data structure and to avoid potential misusing

            ResultsNode.SetAttributeValue("link", ALinkname);
            // Direction is stored both in the results and in FlankDirection, so later queries such
            // as GetFlankPoints use the imported side.
            ResultsNode.SetAttributeValue("direction", AFlankDirection.ConvertToString());

            FlankDirection = AFlankDirection;

            // The imported probe diameter, z00 and r00 are marked immutable so that later
            // evaluation steps keep them.
            ResultsNode.GetNodeExt("probe_diameters", true, true).SetAttributeValue("immutable", "yes").SetValue("probe_diameter", AMKAData.ProbeDiameterPitch).SetAttributeValue("immutable", "yes");
            // die als Punktkollektion sichtbaren Teilungsschwankungswerte rekonstruiert und hinterlegt in Results Struktur
            _Points = new TInvolutePointResult[AMKAData.ZZ];

            ResultsNode.SetValue("z00", AMKAData.Z00).SetAttributeValue("immutable", "yes");
            ResultsNode.SetValue("r00", AMKAData.RPitch).SetAttributeValue("immutable", "yes");

            // Rekonstruiere die Pitchinformationen aus dem am Schnittpunkt mit Wälzkreis extrapolierten Teilungsabstände-Einseitenschwankung
            IList<TPitchResult> lPitchResult = new List<TPitchResult>(FluentInterface.GenerateElements(AMKAData.ZZ, (index) => new TPitchResult()));

            for (int i = 0; i < APitchTable.Length; i++)
            {
                lPitchResult[i].fp = APitchTable[i].fp;
                lPitchResult[i].Fp = APitchTable[i].Fp;
            }

            // The table is expected to hold exactly ZZ entries. fu is the difference of
            // consecutive fp values, and the first tooth wraps around to the last, e.g. fp = [1,
            // 3, -2] gives fu = [3, 2, -5].
            for (int i = 1; i < APitchTable.Length; i++) lPitchResult[i].fu = APitchTable[i].fp - APitchTable[i - 1].fp;
            // Wichtig hier der Übergang fZ - f01
            lPitchResult[0].fu = APitchTable[0].fp - APitchTable[AMKAData.ZZ - 1].fp;

            var lFpNode = ResultsNode.AddElement("feature").SetAttributeValue("type", "Fp").SetAttributeValue("name", "Fp").SetAttributeValue("immutable", "yes");
            var lFpValuesNode = lFpNode.AddElement("values");

            // Missing entries become NaN. Fp is then re-referenced to the last tooth: that entry
            // is subtracted from all others and handled last, so every tooth uses its original
            // value. Fp = [2, 5, 3] becomes [-1, 2, 0] with feature value 2 - (-1) = 3.
            IList<double> lDataVector = lPitchResult.Extract(item => item == null ? double.NaN : item.Fp);

            for (int i = 0; i < lDataVector.Count; i++)
                lDataVector[i] -= lDataVector[AMKAData.ZZ - 1];

            // MinMaxIndex failing, presumably when no usable value exists, marks both Fp nodes
            // with an error instead of storing values.
            if (lDataVector.MinMaxIndex(out int mMinIndex, out int mMaxIndex))
            {
                lFpNode.SetAttributeValue("value", lDataVector[mMaxIndex] - lDataVector[mMinIndex]);
                DOMDatastore.DoStoreVectorND(lFpValuesNode, lDataVector, double.NaN, mMinIndex, mMaxIndex);
            }
            else
                DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lFpNode, lFpValuesNode }, this, "failed calculation", "{F4DA0B02-CF5B-4F76-8D5A-41C311E7D275}");

            var lFmpNode = ResultsNode.AddElement("feature").SetAttributeValue("type", "fp").SetAttributeValue("name", "fp").SetAttributeValue("immutable", "yes");
            var lFmpValuesNode = lFmpNode.AddElement("values");

            if ((lFmpNode != null) || (lFmpValuesNode != null))
            {
                // bei fp ist es einfach die Teilungsabstandsdifferenzen = Iststeigungswerte aus Sicht des Auswertealgorithmus
                lDataVector = lPitchResult.Extract(item => item == null ? double.NaN : item.fp);

                if (lDataVector.MinMaxIndex(out mMinIndex, out mMaxIndex))
                {
                    var lMax = lDataVector[mMaxIndex];
                    var lMin = lDataVector[mMinIndex];

                    // The fp feature value is the largest magnitude on either side, e.g. fp = [-4,
                    // 1, 3] gives 4.
                    lFmpNode.SetAttributeValue("value", Max(Abs(lMax), Abs(lMin)));
                    DOMDatastore.DoStoreVectorND(lFmpValuesNode, lDataVector, double.NaN, mMinIndex, mMaxIndex);
                }
                else
                    DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lFmpNode, lFmpValuesNode }, this, "failed calculation", "{CED9B4C1-8F7D-44F2-BA55-74C0109AB682}");
            }

            var lFuNode = ResultsNode.AddElement("feature").SetAttributeValue("type", "fu").SetAttributeValue("name", "fu").SetAttributeValue("immutable", "yes");
            var lFuValuesNode = lFuNode.AddElement("values");

            var lFumNode = ResultsNode.AddElement("feature").SetAttributeValue("type", "fum").SetAttributeValue("name", "fum");

            // Fixed to false, so fu values are always stored as magnitudes and the minimum index
            // is not marked.
            bool lParameterSearchMode = false;

            // Parameter fu und fum sind berechnet
            if ((lFuNode != null) || (lFuValuesNode != null))
            {
                // messbogenzentrierte mittlere Einflankenabstandsabweichung
                lDataVector = lPitchResult.Extract(item => item == null ? double.NaN : item.fu);
                // fum is the mean magnitude of fu. For fu = [3, 2, -5] it is 10/3 ≈ 3.33, while
                // the fu feature value is 5.
                double lFUM = lDataVector.Select(x => Abs(x)).Average();
                lFumNode.SetAttributeValue("value", lFUM);

                // these values needs to be centered around there mean!!! otherwise there is an artificial 'magic' slope
                

                if (!lParameterSearchMode) // wenn echte fum Parameter mit Vorzeichen gesucht wird, dann Vorzeichen benutzen sonst nicht
                    for (int i = 0; i < lDataVector.Count; i++)
                        lDataVector[i] = Abs(lDataVector[i]);

                if (lDataVector.MinMaxIndex(out mMinIndex, out mMaxIndex))
                {

                    var lMax = lDataVector[mMaxIndex];
                    var lMin = lDataVector[mMinIndex];

                    // Setting the minimum index to -1 stops the bar chart from marking a minimum,
                    // because on magnitudes it carries no meaning.
                    if (!lParameterSearchMode)
                        mMinIndex = -1; // bewusster Abbruch der Index-Suche im Balkendiagramm, wird auf X-Achsen-Nullwert gesetzt

                    lFuNode.SetAttributeValue("value", Math.Max(Abs(lMax), Abs(lMin)));
                    // The values are stored together with their NaN-ignoring mean, so they are
                    // shown centered around it.
                    DOMDatastore.DoStoreVectorND(lFuValuesNode, lDataVector, lDataVector.MeanIgnoreNaN(), mMinIndex, mMaxIndex);
                }
                else
                    DOMDatastore.SetErrorInfo(new IXMLDOMNode[] { lFuNode, lFuValuesNode, lFumNode }, this, "failed calculation", "{54AC35E1-CA0F-490B-B344-8F071DEE0556}");
            }

            // When the name contains no slash or backslash, LastIndexOfAny gives -1 and mPos 0, so
            // the whole name is kept; "a/b.x" becomes "b.x". This attribute is what later makes
            // the evaluation steps skip.
            int mPos = AMKAData.Filename.LastIndexOfAny(new char[] { '/', '\\' }) + 1; // remove path if any exists
            ResultsNode.SetAttributeValue("mka_data", AMKAData.Filename.Substring(mPos));

        }

        /// <summary>
        /// die aus den ermittelten Profilen bestmöglich angepassten Profilparameter werden als Objektbezogene
        /// Merkmale im Dokumentenbaum hinterlegt
        /// Hier sind die Teilungs- und Zahnweitenparameter reserviert.
        /// </summary>
        protected override void DoStorePoints(bool AStoreAllPoints)
        {
            // Für CoGear Auswertung Punkte nicht exportieren (auf Flankenebene aber schon, da diese nach neuer Berechnung wieder neu erzeugt werden, hier ist
            // diese Info aber nur redundant im Flankenobjekt vorhanden
            if (ResultsNode.GetAttributeValue("mka_data").Length > 0)
                return;

            // Exports come from _Points in its own order, not grouped by tooth, and the count is
            // written even when individual points are left out.
            int lPoints = _Points.Length;

            IXMLDOMNode lRootNode = ResultsNode.AddElement("measuring_points").SetAttributeValue("pointscount", lPoints);

            if (AStoreAllPoints)
            {
                // Ausgabe der Wertematrix
                for (int i = 0; i < lPoints; i++)
                {
                    TInvolutePointResult lCurrentPoint = _Points[i];
                    // Each point is written with its original coordinates, the probe radius, the
                    // nominal diameter as twice the nominal radius, Zeta as h, and its status.
                    lRootNode.AddElement("point").SetAttributeValue("x", lCurrentPoint.OriginalXYZ.X).SetAttributeValue("y", lCurrentPoint.OriginalXYZ.Y)
                        .SetAttributeValue("z", lCurrentPoint.OriginalXYZ.Z)
                        .SetAttributeValue("rT", lCurrentPoint.TasterRadius)
                        .SetAttributeValue("d", lCurrentPoint.NominalXYZ.Radius * 2.0)
                        .SetAttributeValue("h", lCurrentPoint.Zeta)
                        .SetAttributeValue("status", lCurrentPoint.Status.ToString());
                }
            }
        }
        #endregion Code_for_Properties

        #region implements_IPointResultsNX
        public override int Count
        {
            get
            {
                // Sums the tooth lists up to _CheckedPitches, counting null slots and a null
                // ToothedPoints as zero, so it is 0 before any evaluation.
                int lResult = 0;
                for (int lGroup = 0; lGroup < _CheckedPitches; lGroup++)
                    lResult += ToothedPoints?[lGroup]?.Count ?? 0;

                return lResult;
            }
        }

        /// <summary>
        /// Maps a flat index over all teeth to a tooth and a position within it. The outputs
        /// default to NaN, Left and -1, and are kept as such for a null stored point, which still
        /// returns NoError.
        /// </summary>
        public CommonResult GetWorkingPoint(int AIndex, out double AX, out double AY, out double AZ, out TFlankDirection AFlankDirection, out int AToothIndex)
        {
            AX = double.NaN;
            AY = double.NaN;
            AZ = double.NaN;
            AFlankDirection = TFlankDirection.Left;
            AToothIndex = -1;

            if (ToothedPoints == null)
                return CommonResult.GeneralError;

            // Walks the teeth and subtracts each tooth's count until the index fits. With counts
            // [3, empty, 2], index 4 becomes 1 after tooth 0, stays 1 after the empty tooth, and
            // lands on tooth 2 at position 1. A negative index stops at tooth 0 and fails the
            // check below.
            var lCountedFlank = 0;
            for (; lCountedFlank < _CheckedPitches; lCountedFlank++)
            {
                // hier kann der Punkte-Array auch mal ganz ohne Einträge und noch null sein
                if (AIndex < (ToothedPoints[lCountedFlank]?.Count ?? 0))
                    break;
                AIndex -= ToothedPoints[lCountedFlank]?.Count ?? 0;
            }

            if (lCountedFlank >= _CheckedPitches || AIndex < 0 || AIndex >= ToothedPoints[lCountedFlank].Count)
                return CommonResult.GeneralError;

            TInvolutePointResult lDataPoint = ToothedPoints[lCountedFlank][AIndex];
            if (lDataPoint == null)
                return CommonResult.NoError;

            AX = lDataPoint.XYZ.X;
            AY = lDataPoint.XYZ.Y;
            AZ = lDataPoint.XYZ.Z;

            AFlankDirection = FlankDirection;
            AToothIndex = lCountedFlank;
            return CommonResult.NoError;
        }
        #endregion implements_IPointResultsNX


        #region implements IGetFlankPoints
        /// <summary>
        /// Only answers for this object's own flank direction; a request for the other side yields
        /// null with NoError rather than an error. ACounting is one-based, so 1 selects
        /// ToothedPoints[0].
        /// </summary>
        public CommonResult GetFlankPoints(int ACounting, TFlankDirection AFlankDirection, out IPointResultsNX ACollectPointsNX, TInterval ADiameterRange, TInterval AHeightRange)
        {
            if (FlankDirection != AFlankDirection)
            {
                ACollectPointsNX = null;
                return CommonResult.NoError;
            }

            if (ACounting <= 0 || ToothedPoints.Count() < ACounting)
            {
                ACollectPointsNX = null;
                return CommonResult.GeneralError;
            }

            ACollectPointsNX = ToothedPoints[ACounting - 1].GetPoints(ADiameterRange, AHeightRange);
            return CommonResult.NoError;
        }
        #endregion implements IGetFlankPoints


        #region implements IGetPitchParameter

        // Public only for better debugging
        public double GetPitchAngleAtRadius(int AToothIndex, double ARadius, double AZ00)
        {
            // Same computation as GetPhiAtRadius, offered through the pitch parameter interface.
            if (AToothIndex >= _CheckedPitches)
               return double.NaN;

            if (PitchFitResults == null)
                return double.NaN;

            TGearPitchFitResult ppfr = PitchFitResults[AToothIndex];
            if (ppfr == null)
                return double.NaN;

            return InvoluteMath.GetPhiAtRadius(ARadius, ppfr.PhiBase, ppfr.RadiusBase, ppfr.BetaBase, AZ00, this.FlankDirection, this.Nominals.NominalOrientation);
        }

        public double GetPitchPlaneParameter()
        {
            // The pitch plane is described only by the average height Z00, which is NaN until
            // points have been averaged.
            return this.Z00;
        }

        public int PitchParamCount()
        {
            // Before the first basic evaluation and after DoCopyPoints there are no fits, so 0 is
            // returned. Otherwise this equals the number of tooth slots.
            if (this.PitchFitResults == null)
                return 0;

            return this.PitchFitResults.Length;
        }

        public double GetPitchHeight(int AToothIndex)
        {
            // Out-of-range indices and teeth without a fit give NaN.
            if (AToothIndex >= PitchParamCount() || AToothIndex < 0 || PitchFitResults[AToothIndex] == null)
                return double.NaN;

            return PitchFitResults[AToothIndex].Height;
        }
        #endregion implements IGetPitchParameter

        #region implements IDistancedObject

        /// <summary>
        /// Distance to another pitch is only the difference of their average heights, e.g. Z00
        /// values of 10 and 12.5 give 2.5. Any other object type, or a NaN height, gives NaN.
        /// </summary>
        double IDistancedObject.Dist(IDistancedObject AOtherObject)
        {
            // nur Radius und Höhenabstand etc. aber nicht Zähnezahl, Radien, Imperfektionen
            if (AOtherObject is TGearPitch lOtherPitch)
                return Abs(this.Z00 - lOtherPitch.Z00);

            return double.NaN;
        }

        #endregion implements IDistancedObject

        #region implements IObjectNX
        /// <summary>
        /// The copy constructor used here sets none of this class's own fields, so the copy starts
        /// without tooth lists or fits and with Z00 NaN until it is evaluated.
        /// </summary>
        public IObjectNX CopyObject()
        {
            return new TGearPitch(this);
        }
        #endregion implements IObjectNX
    }
}
